using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Shared;

/// <summary>Certificates of the relay over ZenmevelPki: RSA 2048 keys made here, certificates made by the native core.</summary>
public static class Certificates
{
    private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>Checks cert against ca for the role "client" or "relay"; error is the CertProblem as text.</summary>
    public static bool Validate(X509Certificate2 cert, X509Certificate2 ca, string role, out string? error)
    {
        error = ZenmevelPki.Validate(cert.RawData, ca.RawData, role == "relay", Now)?.ToString();
        return error is null;
    }

    public static ZenmevelPki.Identity Describe(X509Certificate2 cert) => ZenmevelPki.Describe(cert.RawData);

    public static string NewPeerId() => RandomNumberGenerator.GetInt32(100_000_000).ToString("D8");

    public static string NewGroupId() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(6));

    public static X509Certificate2 CreateCa(string name, int years)
    {
        using var rsa = RSA.Create(2048);
        return Join(ZenmevelPki.CreateCa(name, years, Now, rsa.ExportPkcs8PrivateKey()));
    }

    public static X509Certificate2 IssuePeerCertificate(X509Certificate2 ca, string id, string name, int days, string role, string? serverAddress = null)
    {
        using var rsa = RSA.Create(2048);
        return Join(ZenmevelPki.IssuePeer(ca.RawData, Key(ca), id, name, days, role == "relay", serverAddress ?? "", Now, rsa.ExportPkcs8PrivateKey()));
    }

    public static X509Certificate2 IssueGroupCertificate(X509Certificate2 ca, string id, string name, DateTimeOffset notAfter, string? serverAddress)
    {
        using var rsa = RSA.Create(2048);
        return Join(ZenmevelPki.IssueGroup(ca.RawData, Key(ca), id, name, notAfter.ToUnixTimeSeconds(), serverAddress ?? "", Now, rsa.ExportPkcs8PrivateKey()));
    }

    /// <summary>Certificate for a device's own key; no private key comes back.</summary>
    public static X509Certificate2 IssueDeviceCertificate(X509Certificate2 ca, string deviceId, string deviceName, string groupId, PublicKey key, DateTimeOffset notAfter, string? legacyThumbprint = null)
        => X509CertificateLoader.LoadCertificate(ZenmevelPki.IssueDevice(ca.RawData, Key(ca), deviceId, deviceName, groupId,
            key.ExportSubjectPublicKeyInfo(), notAfter.ToUnixTimeSeconds(), legacyThumbprint ?? "", Now).Cert);

    /// <summary>The certificate with its key, plus the CA certificate without its key.</summary>
    public static byte[] ExportPfx(X509Certificate2 cert, X509Certificate2 ca, string password)
        => ZenmevelPki.WritePkcs12([Entry(cert), new(ca.RawData, null)], password);

    public static byte[] ExportPfxSingle(X509Certificate2 cert, string password) => ZenmevelPki.WritePkcs12([Entry(cert)], password);

    /// <summary>The first entry with a key (or the first at all) of a PKCS#12.</summary>
    public static X509Certificate2 LoadPkcs12Single(byte[] data, string password)
    {
        var entries = ZenmevelPki.ReadPkcs12(data, password);
        var entry = entries.FirstOrDefault(e => e.Key is not null) ?? entries[0];
        return entry.Key is null ? X509CertificateLoader.LoadCertificate(entry.Cert) : Join(new(entry.Cert, entry.Key));
    }

    /// <summary>The same PKCS#12 with the private key of any CA entry left out.</summary>
    public static byte[] WithoutCaKey(byte[] pfx, string password)
        => ZenmevelPki.WritePkcs12(ZenmevelPki.ReadPkcs12(pfx, password).Select(e => ZenmevelPki.IsCa(e.Cert) ? e with { Key = null } : e), password);

    public static string Fingerprint(X509Certificate2 cert) => cert.Thumbprint;

    /// <summary>Lower-case hex SHA-256 of the SubjectPublicKeyInfo.</summary>
    public static string KeyFingerprint(PublicKey key) => Convert.ToHexStringLower(SHA256.HashData(key.ExportSubjectPublicKeyInfo()));

    public static string KeyFingerprint(X509Certificate2 cert) => ZenmevelPki.KeyFingerprint(cert.RawData);

    private static byte[] Key(X509Certificate2 cert) => cert.GetRSAPrivateKey()!.ExportPkcs8PrivateKey();

    private static ZenmevelPki.Pkcs12Entry Entry(X509Certificate2 cert) => new(cert.RawData, cert.HasPrivateKey ? Key(cert) : null);

    /// <summary>Joins certificate and PKCS#8 key; the PKCS#12 round trip gives an exportable key that SslStream can use on Windows too.</summary>
    private static X509Certificate2 Join(ZenmevelPki.Issued issued)
    {
        using var cert = X509CertificateLoader.LoadCertificate(issued.Cert);
        using var rsa = RSA.Create();
        rsa.ImportPkcs8PrivateKey(issued.Key, out _);
        using var joined = cert.CopyWithPrivateKey(rsa);
        return X509CertificateLoader.LoadPkcs12(joined.Export(X509ContentType.Pkcs12), null, X509KeyStorageFlags.Exportable);
    }
}
