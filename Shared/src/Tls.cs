using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace Shared;

/// <summary>
/// Canal mTLS entre l'hôte et le relais : TLS 1.2+, certificat client obligatoire, chaîne
/// vérifiée sur l'AC d'entreprise.
/// </summary>
public static class Tls
{
    /// <summary>
    /// Options mTLS côté serveur. La politique de révocation est volontairement NoCheck : nos
    /// certificats n'ont pas de point de distribution de liste de révocation. La sécurité
    /// repose sur la chaîne vérifiée par Certificates.Validate, pas sur OCSP.
    /// </summary>
    public static SslServerAuthenticationOptions CreateServerOptions(
        X509Certificate2 serverCertificate, X509Certificate2 ca,
        Action<string>? log = null, Func<X509Certificate2, bool>? extraCheck = null) => new()
        {
            ServerCertificate = serverCertificate,
            ClientCertificateRequired = true,
            EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
            CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
            RemoteCertificateValidationCallback = (_, remote, _, sslPolicyErrors) =>
            {
                // The callback's return decides the handshake, so a missing client certificate is
                // refused here.
                if (remote is null)
                {
                    log?.Invoke(L.T("tls.log.noClientCert"));
                    return false;
                }
                // Reloads the raw certificate bytes so that Validate and extraCheck receive an
                // X509Certificate2 built from what the peer sent.
                var cert = X509CertificateLoader.LoadCertificate(remote.GetRawCertData());
                // Acceptance depends on Validate against ca with role "client"; sslPolicyErrors does
                // not affect the result.
                if (!Certificates.Validate(cert, ca, "client", out var error))
                {
                    log?.Invoke(L.T("tls.log.clientCertRejected", ("subject", cert.Subject), ("error", error!)));
                    return false;
                }
                // Contrôle additionnel exécuté dans le callback, pendant le handshake : un
                // rejet ici ferme la connexion pendant la négociation.
                if (extraCheck is not null && !extraCheck(cert))
                {
                    // Reached only for a certificate that already passed Validate; it is logged by
                    // DisplayId.
                    log?.Invoke(L.T("tls.log.rejectedByServer", ("id", Certificates.Describe(cert).DisplayId)));
                    return false;
                }
                return true;
            },
        };

    /// <summary>
    /// Uses the same protocols and revocation mode as the server side; targetHost is the name sent
    /// to the relay in the handshake.
    /// </summary>
    public static SslClientAuthenticationOptions CreateClientOptions(
        X509Certificate2 clientCertificate, X509Certificate2 ca, string targetHost,
        Action<string>? log = null) => new()
        {
            TargetHost = targetHost,
            ClientCertificates = [clientCertificate],
            EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
            CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
            RemoteCertificateValidationCallback = (_, remote, _, _) =>
            {
                if (remote is null)
                {
                    log?.Invoke(L.T("tls.log.noServerCert"));
                    return false;
                }
                var cert = X509CertificateLoader.LoadCertificate(remote.GetRawCertData());
                // The relay must present a certificate that passes Validate under the same ca with
                // role "relay".
                if (!Certificates.Validate(cert, ca, "relay", out var error))
                {
                    log?.Invoke(L.T("tls.log.serverCertRejected", ("error", error!)));
                    return false;
                }
                return true;
            },
        };

    /// <summary>Établit un canal TLS côté client au-dessus d'un flux déjà ouvert.</summary>
    public static async Task<SslStream> ConnectAsync(
        Stream inner, X509Certificate2 clientCertificate, X509Certificate2 ca,
        string host, int port, Action<string>? log = null, CancellationToken ct = default)
    {
        // Because leaveInnerStreamOpen is false, disposing the returned SslStream also closes
        // inner.
        var ssl = new SslStream(inner, leaveInnerStreamOpen: false);
        await ssl.AuthenticateAsClientAsync(CreateClientOptions(clientCertificate, ca, host, log), ct)
            .ConfigureAwait(false);
        return ssl;
    }
}
