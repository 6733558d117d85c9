/*
 * Exercises the certificate layer: TLS between relay and client certificates of one CA, issuing
 * and describing the three certificate kinds, validation by role, PKCS#12 export and import, Dpapi
 * protection scopes, and how RelayCertificateAuthority persists to its data directory. The TLS
 * helper runs both ends over a loopback socket and reports whether one byte got through, so a
 * refused client shows up as false rather than as an exception.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using RelayServer.Service;
using Shared;
using Xunit;

namespace RelayServer.Tests;

public class PkiTests
{
    /// <summary>
    /// Extension read from group certificates for the server address; device certificates lack it.
    /// </summary>
    private const string ServerAddressOid = "1.3.6.1.4.1.99999.7.4";

    [Fact]
    public async Task TlsConnectsWithCertificatesOfTheCaAndRefusesAForeignClient()
    {
        using var ca = Certificates.CreateCa("Test CA", 1);
        using var other = Certificates.CreateCa("Other CA", 1);
        using var relay = Certificates.IssuePeerCertificate(ca, "RELAY", "Relay", 10, "relay");
        using var client = Certificates.IssuePeerCertificate(ca, Certificates.NewPeerId(), "Client", 10, "client");
        using var foreign = Certificates.IssuePeerCertificate(other, Certificates.NewPeerId(), "Foreign", 10, "client");
        Assert.True(await Handshake(relay, client, ca));
        // A client certificate from another CA must fail even though the server certificate is
        // good.
        Assert.False(await Handshake(relay, foreign, ca));
    }

    private static async Task<bool> Handshake(X509Certificate2 serverCert, X509Certificate2 clientCert, X509Certificate2 ca)
    {
        // Port 0 picks a free port; the listener is stopped in finally whatever the outcome.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // Accept is started before Connect and awaited after it.
            var accept = listener.AcceptTcpClientAsync();
            using var tcp = new TcpClient();
            await tcp.ConnectAsync(IPAddress.Loopback, port);
            using var served = await accept;
            using var server = new SslStream(served.GetStream());
            // The server handshake runs concurrently and is only awaited once the client side has
            // finished.
            var serving = server.AuthenticateAsServerAsync(Tls.CreateServerOptions(serverCert, ca));
            try
            {
                // The client may fail when the server refuses its certificate; those errors are
                // swallowed so the outcome is judged on the server side.
                using var ssl = await Tls.ConnectAsync(tcp.GetStream(), clientCert, ca, "relay", port);
                await ssl.WriteAsync(new byte[] { 7 });
            }
            catch (Exception e) when (e is IOException or AuthenticationException) { }
            try
            {
                await serving;
                var b = new byte[1];
                await server.ReadExactlyAsync(b);
                // Success means the server authenticated and read the byte 7 the client wrote.
                return b[0] == 7;
            }
            catch (AuthenticationException) { return false; }
        }
        finally { listener.Stop(); }
    }

    [Fact]
    public void PkiIssuesDescribesValidatesAndPacksCertificates()
    {
        using var ca = Certificates.CreateCa("Test CA", 1);
        using var other = Certificates.CreateCa("Other CA", 1);
        using var relay = Certificates.IssuePeerCertificate(ca, "RELAY", "Relay", 10, "relay");
        var groupId = Certificates.NewGroupId();
        // The quotes and non-ASCII letters check that Describe returns the name unchanged.
        using var group = Certificates.IssueGroupCertificate(ca, groupId, "Grupa \"zażółć\"", DateTimeOffset.UtcNow.AddDays(5), "relay.example:443");
        using var rsa = RSA.Create(2048);
        var key = new PublicKey(rsa);
        // Issued for a public key only, and records the relay's thumbprint as its legacy
        // thumbprint.
        using var device = Certificates.IssueDeviceCertificate(ca, "12345678", "PC", groupId, key, DateTimeOffset.UtcNow.AddDays(5), relay.Thumbprint);

        var r = Certificates.Describe(relay);
        // The relay certificate is described as kind Legacy with IsRelay set.
        Assert.Equal(("RELAY", "Relay", true, "Legacy", relay.Thumbprint), (r.Id, r.Name, r.IsRelay, r.Kind, r.Thumbprint));
        var g = Certificates.Describe(group);
        // For a group certificate Id and GroupId are the same value.
        Assert.Equal((groupId, "Grupa \"zażółć\"", false, "Group", groupId), (g.Id, g.Name, g.IsRelay, g.Kind, g.GroupId));
        Assert.Equal(new DateTimeOffset(group.NotAfter).ToUnixTimeSeconds(), g.NotAfterUnix);
        var d = Certificates.Describe(device);
        Assert.Equal(("12345678", "PC", "Device", groupId, relay.Thumbprint), (d.Id, d.Name, d.Kind, d.GroupId, d.LegacyThumbprint));
        Assert.Equal("relay.example:443", ZenmevelPki.Extension(group.RawData, ServerAddressOid));
        Assert.Null(ZenmevelPki.Extension(device.RawData, ServerAddressOid));
        Assert.False(device.HasPrivateKey);
        // The fingerprint is the same from the public key and from the issued certificate;
        // RelayAccess relies on this to match devices by key.
        Assert.Equal(Certificates.KeyFingerprint(key), Certificates.KeyFingerprint(device));
        Assert.Equal((true, false), (ZenmevelPki.IsCa(ca.RawData), ZenmevelPki.IsCa(group.RawData)));

        Assert.True(Certificates.Validate(relay, ca, "relay", out _));
        Assert.True(Certificates.Validate(device, ca, "client", out _));
        string? e1, e2, e3;
        // Validation problems come back as short codes: a group certificate lacks the relay role,
        // the relay certificate lacks client usage, and a certificate of another CA fails on the
        // issuer.
        Assert.False(Certificates.Validate(group, ca, "relay", out e1));
        Assert.False(Certificates.Validate(relay, ca, "client", out e2));
        Assert.False(Certificates.Validate(group, other, "client", out e3));
        Assert.Equal(("MissingRole", "Usage", "Issuer"), (e1, e2, e3));

        // The exported PFX holds two certificates; the single loaded one is the group certificate
        // with its key.
        var pfx = Certificates.ExportPfx(group, ca, "pw");
        using var loaded = Certificates.LoadPkcs12Single(pfx, "pw");
        Assert.True(loaded.HasPrivateKey);
        Assert.Equal(group.Thumbprint, loaded.Thumbprint);
        Assert.Equal(2, X509CertificateLoader.LoadPkcs12Collection(pfx, "pw").Count);
        Assert.Equal(ZenmevelStatus.BadPassword, Assert.Throws<ZenmevelException>(() => ZenmevelPki.ReadPkcs12(pfx, "bad")).Status);
        // Three entries, all with keys; WithoutCaKey keeps every certificate in order and drops
        // only the CA entry's private key.
        var several = ZenmevelPki.WritePkcs12(
            new[] { group, relay, ca }.Select(c => new ZenmevelPki.Pkcs12Entry(c.RawData, c.GetRSAPrivateKey()!.ExportPkcs8PrivateKey())), "pw");
        Assert.Equal([true, true, true], ZenmevelPki.ReadPkcs12(several, "pw").Select(e => e.Key is not null));
        var entries = ZenmevelPki.ReadPkcs12(Certificates.WithoutCaKey(several, "pw"), "pw");
        Assert.Equal([group.RawData, relay.RawData, ca.RawData], entries.Select(e => e.Cert));
        Assert.Equal([true, true, false], entries.Select(e => e.Key is not null));
    }

    [Fact]
    public void CoreReportsItsVersion() => Assert.False(string.IsNullOrEmpty(ZenmevelCore.Version));

    [Fact]
    public void DpapiProtectsPerScopeAndRefusesATamperedBlob()
    {
        var data = "secret"u8.ToArray();
        // UnprotectAny opens blobs of either scope without being told which.
        var user = Dpapi.Protect(data, "ZENMEVEL");
        var machine = Dpapi.ProtectMachine(data, "ZENMEVEL machine");
        Assert.Equal((false, true), (Dpapi.IsMachineProtected(user), Dpapi.IsMachineProtected(machine)));
        Assert.Equal(data, Dpapi.UnprotectAny(user));
        Assert.Equal(data, Dpapi.UnprotectAny(machine));
        // One flipped last byte makes unprotecting fail as Tampered.
        user[^1] ^= 1;
        Assert.Equal(ZenmevelStatus.Tampered, Assert.Throws<ZenmevelException>(() => Dpapi.UnprotectAny(user)).Status);
    }

    [Fact]
    public void AuthorityCreatesCaAndRelayCertificateOnceAndProtectsThem()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        try
        {
            // A second authority on the same directory loads what the first one created, so both
            // fingerprints match.
            var first = new RelayCertificateAuthority(dir);
            var second = new RelayCertificateAuthority(dir);
            Assert.Equal((first.CaFingerprint, first.RelayFingerprint), (second.CaFingerprint, second.RelayFingerprint));
            Assert.True(second.Ca.HasPrivateKey);
            Assert.True(Certificates.Validate(second.RelayCertificate, second.Ca, "relay", out _));
            // Files are user-scope protected by default; machineProtection switches both ca.bin
            // and relay.bin to machine scope.
            Assert.False(Dpapi.IsMachineProtected(File.ReadAllBytes(Path.Combine(dir, "ca.bin"))));
            var machineDir = Path.Combine(dir, "machine");
            _ = new RelayCertificateAuthority(machineDir, machineProtection: true);
            Assert.All(new[] { "ca.bin", "relay.bin" }, f => Assert.True(Dpapi.IsMachineProtected(File.ReadAllBytes(Path.Combine(machineDir, f)))));
        }
        finally { Directory.Delete(dir, true); }
    }
}
