/*
 * Exposes certificate-authority work and certificate inspection that run in native code. Its
 * methods create a CA; issue peer, group and device certificates; describe, validate and test
 * certificates; read extensions and key fingerprints; and pack or unpack PKCS#12 containers. Each
 * method pins its spans with fixed, passes pointer and length pairs to ZenmevelNative, and runs
 * the returned code through ZenmevelException.Check. Validate is the exception: it splits negative
 * codes itself. Buffers filled by the native side become managed arrays through
 * ZenmevelNative.TakeBuffer, and structured results arrive as JSON parsed with the shared options.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Shared;

/// <summary>
/// Infrastruktura X.509: CA, certyfikaty peerów/serwera/urządzeń, walidacja,
/// odczyt tożsamości i kontenery PKCS#12. Logika żyje w bibliotece natywnej.
/// </summary>
public static class ZenmevelPki
{
    /// <summary>
    /// Codes at or below -100 are validation problems: -100 gives CertProblem 0 and -103 gives 3.
    /// Other negative codes are negated into ZenmevelStatus, so -2 gives status 2.
    /// </summary>
    private const int ValidationBase = 100;

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive matching, so the JSON fields from the
    /// native side bind to the PascalCase properties of Identity and Pkcs12Json. WritePkcs12 emits
    /// the same camelCase names that ReadPkcs12 expects.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>Odczytane dane certyfikatu.</summary>
    public sealed record Identity(
        string Id,
        string Name,
        long NotAfterUnix,
        string Thumbprint,
        bool IsRelay,
        string Kind,
        string GroupId,
        string LegacyThumbprint)
    {
        /// <summary>
        /// Uses the same identifier formatting that RelayTexts puts into its messages.
        /// </summary>
        public string DisplayId => Format.PeerId(Id);
    }

    /// <summary>Wynik issuera: certyfikat i klucz.</summary>
    public readonly record struct Issued(byte[] Cert, byte[] Key);

    /// <summary>
    /// Shared tail of the four issuers: the status is checked first, then the certificate and key
    /// buffers filled by the native call are each turned into a managed array.
    /// </summary>
    private static Issued Take(int result, ZenmevelNative.ZenmevelBufferNative cert, ZenmevelNative.ZenmevelBufferNative key)
    {
        ZenmevelException.Check(result);
        return new Issued(ZenmevelNative.TakeBuffer(cert), ZenmevelNative.TakeBuffer(key));
    }

    /// <summary>
    /// Lets the native side write a JSON description of the DER bytes and deserializes it into
    /// Identity; a JSON literal null is reported as BadCertificate instead of being returned.
    /// </summary>
    public static Identity Describe(ReadOnlySpan<byte> der)
    {
        ZenmevelNative.ZenmevelBufferNative json = default;
        unsafe
        {
            fixed (byte* p = der)
            {
                ZenmevelException.Check(ZenmevelNative.zenmevel_cert_describe(p, (nuint)der.Length, &json));
            }
        }

        return JsonSerializer.Deserialize<Identity>(ZenmevelNative.TakeBuffer(json), JsonOptions)
            ?? throw new ZenmevelException(ZenmevelStatus.BadCertificate);
    }

    public static string KeyFingerprint(ReadOnlySpan<byte> der)
    {
        // The native call gets no length for this buffer, and all 64 bytes become the returned
        // ASCII string, so the fingerprint is always 64 characters.
        Span<byte> hex = stackalloc byte[64];
        unsafe
        {
            fixed (byte* p = der)
            fixed (byte* h = hex)
            {
                ZenmevelException.Check(ZenmevelNative.zenmevel_cert_key_fingerprint(p, (nuint)der.Length, h));
            }
        }
        return Encoding.ASCII.GetString(hex);
    }

    /// <summary>Wartość rozszerzenia X.509 po OID albo null, gdy go nie ma.</summary>
    public static string? Extension(ReadOnlySpan<byte> der, string oid)
    {
        ZenmevelNative.ZenmevelBufferNative value = default;
        int result;
        unsafe
        {
            fixed (byte* p = der)
            {
                // The value returned by Check signals presence: 0 means the extension is absent,
                // and any other accepted value means a value was written.
                result = ZenmevelException.Check(
                    ZenmevelNative.zenmevel_cert_extension(p, (nuint)der.Length, oid, &value));
            }
        }
        // The buffer is taken before the result is inspected, so it is collected on both the
        // absent and the present path.
        var bytes = ZenmevelNative.TakeBuffer(value);
        return result == 0 ? null : Encoding.UTF8.GetString(bytes);
    }

    /// <summary>
    /// Walidacja certyfikatu względem CA. null oznacza sukces; -100 i mniej
    /// to CertProblem; pozostałe kody rzucają ZenmevelException.
    /// </summary>
    public static CertProblem? Validate(ReadOnlySpan<byte> cert, ReadOnlySpan<byte> ca,
        bool isRelay, long nowUnix)
    {
        // The raw code is kept instead of going through Check because validation failures must
        // become a CertProblem value rather than an exception.
        int result;
        unsafe
        {
            fixed (byte* c = cert)
            fixed (byte* a = ca)
            {
                result = ZenmevelNative.zenmevel_cert_validate(
                    c, (nuint)cert.Length,
                    a, (nuint)ca.Length,
                    isRelay, nowUnix);
            }
        }
        if (result == 0)
        {
            return null;
        }

        // Boundary example: -100 maps to CertProblem 0, while -99 is above the threshold and is
        // thrown as ZenmevelStatus 99.
        return result <= -ValidationBase
            ? (CertProblem)(-result - ValidationBase)
            : throw new ZenmevelException((ZenmevelStatus)(-result));
    }

    /// <summary>
    /// Passes the common name, validity in years and current time together with the caller's key
    /// bytes, and returns the certificate and key buffers through Take.
    /// </summary>
    public static Issued CreateCa(
        string commonName,
        int validityYears,
        long nowUnix,
        ReadOnlySpan<byte> newKey)
    {
        ZenmevelNative.ZenmevelBufferNative cert = default;
        ZenmevelNative.ZenmevelBufferNative key = default;
        int result;
        unsafe
        {
            fixed (byte* k = newKey)
            {
                result = ZenmevelNative.zenmevel_ca_create(
                    commonName, validityYears, nowUnix,
                    k, (nuint)newKey.Length,
                    &cert, &key);
            }
        }

        return Take(result, cert, key);
    }

    /// <summary>Wydaje certyfikat peera.</summary>
    public static Issued IssuePeer(
        ReadOnlySpan<byte> caCert,
        ReadOnlySpan<byte> caKey,
        string peerId,
        string displayName,
        int validityDays,
        bool isRelay,
        string serverAddress,
        long nowUnix,
        ReadOnlySpan<byte> newKey)
    {
        ZenmevelNative.ZenmevelBufferNative cert = default;
        ZenmevelNative.ZenmevelBufferNative key = default;
        int result;
        unsafe
        {
            fixed (byte* ca = caCert)
            fixed (byte* ck = caKey)
            fixed (byte* k = newKey)
            {
                // All three spans stay pinned for the whole native call; caCert and caKey identify
                // the issuing CA, and lifetime is given in days from nowUnix.
                result = ZenmevelNative.zenmevel_ca_issue_peer(
                    ca, (nuint)caCert.Length,
                    ck, (nuint)caKey.Length,
                    peerId,
                    displayName,
                    validityDays,
                    isRelay,
                    serverAddress,
                    nowUnix,
                    k, (nuint)newKey.Length,
                    &cert, &key);
            }
        }

        return Take(result, cert, key);
    }

    /// <summary>Wydaje certyfikat członkostwa w grupie.</summary>
    public static Issued IssueGroup(
        ReadOnlySpan<byte> caCert,
        ReadOnlySpan<byte> caKey,
        string groupId,
        string groupName,
        long notAfterUnix,
        string serverAddress,
        long nowUnix,
        ReadOnlySpan<byte> newKey)
    {
        ZenmevelNative.ZenmevelBufferNative cert = default;
        ZenmevelNative.ZenmevelBufferNative key = default;
        int result;
        unsafe
        {
            fixed (byte* ca = caCert)
            fixed (byte* ck = caKey)
            fixed (byte* k = newKey)
            {
                // Unlike IssuePeer, lifetime here is an absolute notAfterUnix timestamp rather
                // than a count of days, so the caller computes the expiry.
                result = ZenmevelNative.zenmevel_ca_issue_group(
                    ca, (nuint)caCert.Length,
                    ck, (nuint)caKey.Length,
                    groupId,
                    groupName,
                    notAfterUnix,
                    serverAddress,
                    nowUnix,
                    k, (nuint)newKey.Length,
                    &cert, &key);
            }
        }

        return Take(result, cert, key);
    }

    /// <summary>Wydaje certyfikat urządzenia dla podanego SPKI.</summary>
    public static Issued IssueDevice(
        ReadOnlySpan<byte> caCert,
        ReadOnlySpan<byte> caKey,
        string deviceId,
        string deviceName,
        string groupId,
        ReadOnlySpan<byte> spki,
        long notAfterUnix,
        string legacyThumbprint,
        long nowUnix)
    {
        ZenmevelNative.ZenmevelBufferNative cert = default;
        ZenmevelNative.ZenmevelBufferNative key = default;
        int result;
        unsafe
        {
            fixed (byte* ca = caCert)
            fixed (byte* ck = caKey)
            fixed (byte* k = spki)
            {
                // The SPKI takes the pointer and length slot that the other issuers use for
                // newKey, yet a key buffer is still requested and returned by Take.
                result = ZenmevelNative.zenmevel_ca_issue_device(
                    ca,
                    (nuint)caCert.Length,
                    ck,
                    (nuint)caKey.Length,
                    deviceId,
                    deviceName,
                    groupId,
                    k,
                    (nuint)spki.Length,
                    notAfterUnix,
                    legacyThumbprint,
                    nowUnix,
                    &cert,
                    &key);
            }
        }

        return Take(result, cert, key);
    }

    /// <summary>Key równy null oznacza wpis bez klucza prywatnego.</summary>
    public sealed record Pkcs12Entry(byte[] Cert, byte[]? Key);

    /// <summary>
    /// Shape used for the native PKCS#12 JSON: the certificate and optional key as Base64 strings,
    /// where a null Key marks an entry without a private key.
    /// </summary>
    private sealed record Pkcs12Json(
        string Cert,
        string? Key);

    public static IReadOnlyList<Pkcs12Entry> ReadPkcs12(ReadOnlySpan<byte> data, string password)
    {
        ZenmevelNative.ZenmevelBufferNative raw = default;
        unsafe
        {
            fixed (byte* p = data)
            {
                ZenmevelException.Check(ZenmevelNative.zenmevel_pkcs12_read(p, (nuint)data.Length, password, &raw));
            }
        }

        byte[] json = ZenmevelNative.TakeBuffer(raw);
        // A JSON null yields an empty list, so the method returns no entries rather than failing.
        var items = JsonSerializer.Deserialize<List<Pkcs12Json>>(json, JsonOptions) ?? [];
        // Wipes the JSON bytes once they are parsed, since they can hold private keys in Base64.
        CryptographicOperations.ZeroMemory(json);
        // Entries keep the native order; a malformed Base64 string makes Convert throw
        // FormatException.
        return items.Select(e => new Pkcs12Entry(
            Convert.FromBase64String(e.Cert),
            e.Key is null ? null : Convert.FromBase64String(e.Key))).ToList();
    }

    public static byte[] WritePkcs12(IEnumerable<Pkcs12Entry> entries, string password)
    {
        // Builds a JSON array of cert and key objects mirroring Pkcs12Json, with null keys written
        // as null.
        var json = JsonSerializer.Serialize(
            entries.Select(e => new Pkcs12Json(
                Convert.ToBase64String(e.Cert),
                e.Key is null ? null : Convert.ToBase64String(e.Key))),
            JsonOptions);

        ZenmevelNative.ZenmevelBufferNative raw = default;
        unsafe
        {
            ZenmevelException.Check(ZenmevelNative.zenmevel_pkcs12_write(json, password, &raw));
        }

        return ZenmevelNative.TakeBuffer(raw);
    }

    /// <summary>Sprawdza, czy certyfikat jest certyfikatem CA.</summary>
    public static bool IsCa(ReadOnlySpan<byte> der)
    {
        unsafe
        {
            fixed (byte* p = der)
            {
                // Only a checked result of exactly 1 means CA; 0 or any other accepted value gives
                // false.
                return ZenmevelException.Check(ZenmevelNative.zenmevel_cert_is_ca(p, (nuint)der.Length)) == 1;
            }
        }
    }
}
