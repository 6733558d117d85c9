/*
 * Runs the relay's certificate authority. It loads or creates a CA certificate and a relay server
 * certificate, each stored as a protected PKCS#12 blob in the data directory, and it issues client
 * certificates whose protected PFX files go into the "issued" subdirectory. Metadata for issued
 * certificates (name, expiry, revocation, optional password) lives in issued.json through a
 * JsonFileStore, so each query re-reads the index and each change is a locked read-modify-write.
 * The constructor order matters: directories first, then the CA, then the relay certificate signed
 * by it, then the index.
 */
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Shared;

namespace RelayServer.Service;

/// <summary>
/// Access settings that PolicyFor copies out of an index entry; Default is listed and has no
/// password.
/// </summary>
public sealed record LegacyPolicy(
    bool VisibleInList,
    string? PasswordHash,
    string? PasswordSalt,
    int PasswordIterations)
{
    public static LegacyPolicy Default { get; } = new(true, null, null, 0);
    public bool RequiresPassword => !string.IsNullOrEmpty(PasswordHash);
}

/// <summary>
/// One entry of issued.json; RequiresPassword and the text properties are computed from the stored
/// fields.
/// </summary>
public sealed class IssuedCert
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Thumbprint { get; set; } = string.Empty;
    public bool VisibleInList { get; set; } = true;
    public DateTimeOffset IssuedAt { get; set; }
    public DateTimeOffset NotAfter { get; set; }
    public bool Revoked { get; set; }
    public string? PasswordHash { get; set; }
    public string? PasswordSalt { get; set; }
    public int PasswordIterations { get; set; }
    public string? ProtectedPassword { get; set; }

    [System.Text.Json.Serialization.JsonIgnore]
    public bool RequiresPassword => !string.IsNullOrEmpty(PasswordHash);
    public string DisplayId => Format.PeerId(Id);
    /// <summary>
    /// Revocation takes precedence over expiry, and expiry is checked against the current time on
    /// each read.
    /// </summary>
    public string Status => L.T(Revoked ? "relay.cert.revoked"
        : NotAfter < DateTimeOffset.Now ? "relay.cert.expired" : "relay.cert.active");
    public string AccessText => L.T(RequiresPassword ? "relay.cert.password" : "relay.cert.noPassword");
    public string ListText => L.T(VisibleInList ? "relay.cert.visible" : "relay.cert.hidden");
    public string IssuedText => IssuedAt.LocalDateTime.ToString("yyyy-MM-dd");
    public string ExpiresText => NotAfter.LocalDateTime.ToString("yyyy-MM-dd");
    /// <summary>
    /// A revoked certificate stays listed until it expires, because IsRevoked only knows
    /// thumbprints that are still in the index; for example, revoked with NotAfter next year gives
    /// false.
    /// </summary>
    public bool CanRemoveFromList(DateTimeOffset now)
        => !Revoked || NotAfter <= now;
    /// <summary>
    /// A shallow copy is enough because every field is a string or a value type, so callers cannot
    /// change the store's list through it.
    /// </summary>
    public IssuedCert Clone() => (IssuedCert)MemberwiseClone();
}

public sealed class RelayCertificateAuthority
{
    private const string CaFileName = "ca.bin";
    private const string RelayFileName = "relay.bin";
    private const string IndexFileName = "issued.json";
    private const string Entropy = "ZENMEVEL";
    private const string MachineEntropy = "ZENMEVEL machine";

    private readonly string _issuedDirectory;
    private readonly JsonFileStore<List<IssuedCert>> _index;

    public string DataDirectory { get; }
    public bool MachineProtection { get; }
    public X509Certificate2 Ca { get; private set; } = null!;
    public X509Certificate2 RelayCertificate { get; private set; } = null!;
    /// <summary>
    /// Each access re-reads the index and returns clones, not the cached entries.
    /// </summary>
    public IReadOnlyList<IssuedCert> Issued
        => _index.Read(list => list.Select(c => c.Clone()).ToArray());
    public IEnumerable<string> LegacyIds => Issued.Select(c => c.Id);
    public string CaFingerprint => Ca.Thumbprint;
    public string RelayFingerprint => RelayCertificate.Thumbprint;

    /// <summary>
    /// The lambda does nothing; the call only forces the store to re-check the file.
    /// </summary>
    public void Refresh() => _index.Read<int>(_ => 0);

    public bool IndexFaulted => _index.Faulted;

    public RelayCertificateAuthority(string? dataDirectory = null, bool machineProtection = false)
    {
        DataDirectory = dataDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZENMEVEL", "Relay");
        MachineProtection = machineProtection;
        _issuedDirectory = Path.Combine(DataDirectory, "issued");
        Directory.CreateDirectory(DataDirectory);
        Directory.CreateDirectory(_issuedDirectory);

        LoadOrCreateCa();
        LoadOrCreateRelayCertificate();
        _index = new JsonFileStore<List<IssuedCert>>(IndexPath);
    }

    private string CaPath => Path.Combine(DataDirectory, CaFileName);
    private string RelayPath => Path.Combine(DataDirectory, RelayFileName);
    private string IndexPath => Path.Combine(DataDirectory, IndexFileName);
    private string PfxPath(string id) => Path.Combine(_issuedDirectory, id + ".bin");

    /// <summary>
    /// An existing CA without a private key is fatal because no certificate can be issued without
    /// it; decode errors propagate too.
    /// </summary>
    private void LoadOrCreateCa()
    {
        if (File.Exists(CaPath))
        {
            var der = Dpapi.UnprotectAny(File.ReadAllBytes(CaPath));
            Ca = Certificates.LoadPkcs12Single(der, string.Empty);
            if (!Ca.HasPrivateKey) throw new InvalidOperationException(L.T("relay.error.caKeyUnavailable"));
            return;
        }
        Ca = Certificates.CreateCa("ZENMEVEL Relay CA", 10);
        SaveProtected(CaPath, Certificates.ExportPfxSingle(Ca, string.Empty));
    }

    /// <summary>
    /// The relay certificate is re-issued when it is missing, unreadable, has no key, or expires
    /// within 30 days; the new one is valid for 3650 days.
    /// </summary>
    private void LoadOrCreateRelayCertificate()
    {
        if (File.Exists(RelayPath))
        {
            try
            {
                var der = Dpapi.UnprotectAny(File.ReadAllBytes(RelayPath));
                RelayCertificate = Certificates.LoadPkcs12Single(der, string.Empty);
                if (RelayCertificate.HasPrivateKey
                    && RelayCertificate.NotAfter > DateTime.Now.AddDays(30)) return;
            }
            catch { /* Certyfikat będzie odnowiony. */ }
        }

        using var fresh = Certificates.IssuePeerCertificate(
            Ca, RelayIdValue, "Serwer pośredniczący", 3650, RelayOuValue);
        var pfx = Certificates.ExportPfxSingle(fresh, string.Empty);
        SaveProtected(RelayPath, pfx);
        // Reloading from the exported bytes gives a certificate that matches the stored file and
        // lets fresh be disposed.
        RelayCertificate = Certificates.LoadPkcs12Single(pfx, string.Empty);
    }

    private string RelayIdValue => "RELAY";

    private string RelayOuValue => "relay";

    private string ClientOuValue => "client";

    private string ClientPasswordValue => "zenmevel";

    public IssuedCert Issue(
        string peerName,
        int validityDays,
        string? serverAddress = null,
        bool requirePassword = false,
        string? password = null,
        bool visibleInList = true)
    {
        // The password check runs before the index lock, so invalid input never touches the files.
        var name = string.IsNullOrWhiteSpace(peerName) ? L.T("relay.defaultDeviceName") : peerName.Trim();
        if (requirePassword && string.IsNullOrWhiteSpace(password))
            throw new ArgumentException(L.T("relay.error.enterPassword"), nameof(password));

        return _index.Write(list =>
        {
            string id;
            // Ids are regenerated until none matches an existing id, ignoring case.
            do { id = Certificates.NewPeerId(); }
            while (list.Any(c => SameId(c.Id, id)));
            using var cert = Certificates.IssuePeerCertificate(Ca, id, name, validityDays, ClientOuValue, serverAddress);
            var pfx = Certificates.ExportPfx(cert, Ca, ClientPasswordValue);
            SaveProtected(PfxPath(id), pfx);
            var issued = new IssuedCert
            {
                Id = id,
                Name = name,
                Thumbprint = cert.Thumbprint,
                IssuedAt = DateTimeOffset.Now,
                NotAfter = cert.NotAfter,
                Revoked = false,
                VisibleInList = visibleInList
            };
            // The stored hash and protected copy use the trimmed password.
            if (requirePassword) ApplyPassword(issued, password!.Trim());
            list.Add(issued);
            // A clone is returned, so the caller's object is separate from the one written into
            // the index.
            return issued.Clone();
        });
    }

    public LegacyPolicy? PolicyFor(string id)
        => _index.Read(list =>
        {
            var cert = list.FirstOrDefault(c => SameId(c.Id, id));
            return cert is null ? null : new LegacyPolicy(cert.VisibleInList,
                cert.PasswordHash, cert.PasswordSalt, cert.PasswordIterations);
        });

    /// <summary>(wymaga tajnego, tajne)</summary>
    public (bool Requires, string? Secret) PasswordFor(string id)
        => _index.Read(list =>
        {
            var cert = list.FirstOrDefault(c => SameId(c.Id, id));
            if (cert is null || !cert.RequiresPassword) return (false, null);
            // If the protected copy cannot be unwrapped, the result is (true, null).
            return (true, UnprotectPassword(cert.ProtectedPassword));
        });

    /// <summary>
    /// Null or empty clears the password; the index file is rewritten even when the id is unknown
    /// and false is returned.
    /// </summary>
    public bool SetPassword(string id, string? password)
        => _index.Write(list =>
        {
            var cert = list.FirstOrDefault(c => SameId(c.Id, id));
            if (cert is null) return false;
            if (string.IsNullOrEmpty(password)) ClearPassword(cert);
            else ApplyPassword(cert, password);
            return true;
        });

    /// <summary>
    /// The hash serves verification, and the reversible protected copy serves PasswordFor.
    /// </summary>
    private void ApplyPassword(IssuedCert cert, string password)
    {
        var (hash, salt, iterations) = DevicePassword.Create(password);
        cert.PasswordHash = hash;
        cert.PasswordSalt = salt;
        cert.PasswordIterations = iterations;
        cert.ProtectedPassword = ProtectPassword(password);
    }

    private static void ClearPassword(IssuedCert cert)
    {
        cert.PasswordHash = null;
        cert.PasswordSalt = null;
        cert.PasswordIterations = 0;
        cert.ProtectedPassword = null;
    }

    private string ProtectPassword(string password)
    {
        var raw = System.Text.Encoding.UTF8.GetBytes(password);
        var wrapped = MachineProtection ? Dpapi.ProtectMachine(raw, MachineEntropy) : Dpapi.Protect(raw, Entropy);
        return Convert.ToBase64String(wrapped);
    }

    private static string? UnprotectPassword(string? protectedPassword)
    {
        // Any decoding or unprotect failure yields null instead of throwing.
        if (string.IsNullOrEmpty(protectedPassword)) return null;
        try
        {
            var raw = Dpapi.UnprotectAny(Convert.FromBase64String(protectedPassword));
            return System.Text.Encoding.UTF8.GetString(raw);
        }
        catch { return null; }
    }

    public byte[] GetPfx(IssuedCert cert)
    {
        var path = PfxPath(cert.Id);
        if (!File.Exists(path)) throw new FileNotFoundException("Brak zapisanego pliku PFX dla tego certyfikatu.", path);
        var pfx = Dpapi.UnprotectAny(File.ReadAllBytes(path));
        // The stored PFX is unwrapped and passed through Certificates.WithoutCaKey with the fixed
        // client PFX password before it is handed out.
        return Certificates.WithoutCaKey(pfx, ClientPasswordValue);
    }

    public void ExportPfx(IssuedCert cert, string targetPath)
        => File.WriteAllBytes(targetPath, GetPfx(cert));

    public void ExportCa(string targetPath)
        => File.WriteAllBytes(targetPath, Ca.Export(X509ContentType.Cert));

    public void Revoke(IssuedCert cert, bool revoked) => Revoke(cert.Id, revoked);

    public void Revoke(string id, bool revoked)
        => _index.Write(list =>
        {
            (list.FirstOrDefault(c => SameId(c.Id, id))
                ?? throw new InvalidOperationException(L.T("relay.error.certNotFound"))).Revoked = revoked;
            return true;
        });

    public void Delete(IssuedCert cert) => Delete(cert.Id);

    public void Delete(string id)
    {
        // The index entry is removed first; if deleting the PFX file then fails, the error is
        // ignored and the file remains.
        _index.Write(list =>
        {
            var cert = list.FirstOrDefault(c => SameId(c.Id, id))
                ?? throw new InvalidOperationException(L.T("relay.error.certNotFound"));
            if (!cert.CanRemoveFromList(DateTimeOffset.Now))
                throw new InvalidOperationException(L.T("relay.error.revokedCantRemove"));
            list.Remove(cert);
            return true;
        });
        try { File.Delete(PfxPath(id)); }
        catch { }
    }

    public bool IsRevoked(string thumbprint)
        => _index.Read(list => list.Any(c => c.Revoked && SameId(c.Thumbprint, thumbprint)));

    private static bool SameId(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Data is wrapped with the machine or user variant according to MachineProtection, then
    /// written through a temporary file and a move, so an interrupted write leaves the previous
    /// file intact.
    /// </summary>
    public void SaveProtected(string path, byte[] data)
    {
        var wrapped = MachineProtection ? Dpapi.ProtectMachine(data, MachineEntropy) : Dpapi.Protect(data, Entropy);
        var tmp = path + ".tmp";
        File.WriteAllBytes(tmp, wrapped);
        File.Move(tmp, path, true);
    }
}
