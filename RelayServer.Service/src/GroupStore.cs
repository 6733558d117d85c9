using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Shared;

namespace RelayServer.Service;

/// <summary>
/// Relay groups — each is a certificate issued by the relay's CA (its CN is the group
/// identifier). Apart from the certificate itself, every setting here lives in the relay
/// and can be changed: the name, the password mode, whether devices are listed, unattended
/// access and revocation. Renewing issues a new certificate with a later expiry date.
/// A group can be deleted.
///
/// The groups are kept in a JSON file in the CA's data directory; each group's .pfx is
/// stored protected in the "groups" folder next to it.
/// </summary>
public sealed class GroupStore
{
    /// <summary>
    /// Anchored at both ends, so only ids of exactly 12 hex digits pass, and nothing else can
    /// follow or precede them.
    /// </summary>
    private static readonly Regex IdPattern = new("^[0-9a-fA-F]{12}$");

    private readonly RelayCertificateAuthority _ca;
    private readonly string _groupsDirectory;
    private readonly JsonFileStore<List<CertGroup>> _store;

    public GroupStore(RelayCertificateAuthority ca)
    {
        _ca = ca;
        _groupsDirectory = Path.Combine(ca.DataDirectory, "groups");
        Directory.CreateDirectory(_groupsDirectory);
        _store = new JsonFileStore<List<CertGroup>>(Path.Combine(ca.DataDirectory, "groups.json"));
    }

    public bool Faulted => _store.Faulted;

    public IReadOnlyList<CertGroup> All => _store.Read(list => list.Select(g => g.Clone()).ToArray());

    public CertGroup? Find(string groupId) => _store.Read(list =>
        list.FirstOrDefault(g => SameId(g.Id, groupId))?.Clone());

    /// <summary>True if a certificate in this group should still be admitted.</summary>
    public bool IsUsable(string groupId)
    {
        var group = Find(groupId);
        // An unknown id gives false instead of throwing. DateTimeOffset comparison is by instant,
        // so the local offset of Now does not matter.
        return group is not null && !group.Revoked && group.NotAfter > DateTimeOffset.Now;
    }

    /// <summary>
    /// The certificate is issued and saved <i>first</i>, and only then is the group
    /// recorded — so a failure while issuing leaves no group behind without a usable .pfx.
    /// </summary>
    public CertGroup Create(GroupSettings settings, int validityDays, string? serverAddress)
    {
        var name = CleanName(settings.Name);
        ValidateDays(validityDays);
        return _store.Write(list =>
        {
            string id;
            // Draw again until no existing group has the id, compared case-insensitively like
            // every other lookup here.
            do
            {
                id = Certificates.NewGroupId();
            } while (list.Any(g => SameId(g.Id, id)));

            // Runs before list.Add, so if issuing or saving throws, no group record is added.
            var thumbprint = IssueAndSave(id, name, validityDays, serverAddress, out var notAfter);

            var group = new CertGroup
            {
                Id = id,
                Name = name,
                IssuedAt = DateTimeOffset.Now,
                NotAfter = notAfter,
                ServerAddress = string.IsNullOrWhiteSpace(serverAddress) ? null : serverAddress.Trim(),
                Thumbprints = [thumbprint],
                PasswordMode = settings.PasswordMode,
                ListEnabled = settings.ListEnabled,
                AllowUnattended = settings.AllowUnattended,
            };
            list.Add(group);
            return group.Clone();
        });
    }

    /// <summary>Returns (previous, new) password modes so the caller can tell whether they changed.</summary>
    public (PasswordMode Old, PasswordMode New) Update(string groupId, GroupSettings settings)
    {
        var name = CleanName(settings.Name);
        return _store.Write(list =>
        {
            var group = Require(list, groupId);
            // Read before it is overwritten, so the caller gets the value from before this update.
            var old = group.PasswordMode;
            group.Name = name;
            group.PasswordMode = settings.PasswordMode;
            group.ListEnabled = settings.ListEnabled;
            group.AllowUnattended = settings.AllowUnattended;
            return (old, group.PasswordMode);
        });
    }

    /// <summary>
    /// Reissue the certificate with a new validity period. The new thumbprint is added to
    /// the ones already recorded for the group, not put in their place.
    /// </summary>
    public CertGroup Renew(string groupId, int validityDays)
    {
        ValidateDays(validityDays);
        return _store.Write(list =>
        {
            var group = Require(list, groupId);
            // A revoked group has to be un-revoked with Revoke(id, false) before it can be
            // renewed.
            if (group.Revoked)
                throw new InvalidOperationException(L.T("relay.error.cantRenewRevoked"));

            // Name and address come from the record, so a renewal uses a name changed by Update.
            // The .pfx is written to the same path as the previous one.
            var thumbprint = IssueAndSave(group.Id, group.Name, validityDays, group.ServerAddress, out var notAfter);
            group.Thumbprints.Add(thumbprint);
            // The expiry always follows the newest certificate, even if it ends sooner than the
            // old one.
            group.NotAfter = notAfter;
            return group.Clone();
        });
    }

    public void Revoke(string groupId, bool revoked)
    {
        _store.Write(list =>
        {
            Require(list, groupId).Revoked = revoked;
            return true;
        });
    }

    public void Delete(string groupId)
    {
        _store.Write(list =>
        {
            list.Remove(Require(list, groupId));
            return true;
        });
        // Runs only after the record is gone. An unknown id throws in Require, and then the file
        // is left alone. IO and access errors are ignored, so the deletion stands even if the file
        // stays.
        try { File.Delete(PfxPath(groupId)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    public byte[] GetPfx(string groupId)
    {
        var path = PfxPath(groupId);
        if (!File.Exists(path))
            throw new FileNotFoundException("Brak zapisanego pliku PFX dla tej grupy.", path);
        // The stored bytes are DPAPI-protected and are unprotected before
        // Certificates.WithoutCaKey gets them. A group without a file, for example after Delete,
        // throws FileNotFoundException.
        return Certificates.WithoutCaKey(Dpapi.UnprotectAny(File.ReadAllBytes(path)), "zenmevel");
    }

    public void ExportPfx(string groupId, string path) => File.WriteAllBytes(path, GetPfx(groupId));

    private string IssueAndSave(string id, string name, int validityDays, string? serverAddress, out DateTimeOffset notAfter)
    {
        // Expiry is counted from UTC now. With validityDays = 1 it is about 24 hours from issuing.
        // notAfter is read back from the certificate, so the record holds what was actually
        // issued.
        using var cert = Certificates.IssueGroupCertificate(
            _ca.Ca, id, name, DateTimeOffset.UtcNow.AddDays(validityDays), serverAddress);
        _ca.SaveProtected(PfxPath(id), Certificates.ExportPfx(cert, _ca.Ca, "zenmevel"));
        notAfter = cert.NotAfter;
        return cert.Thumbprint; // the CLIENT's thumbprint, so it can look itself up later
    }

    private string PfxPath(string id)
    {
        // An id becomes a file name; reject anything that isn't one of ours, before it ever
        // reaches Path.Combine.
        if (!IdPattern.IsMatch(id))
            throw new ArgumentException(L.T("relay.error.badGroupId"), nameof(id));
        return Path.Combine(_groupsDirectory, id + ".bin");
    }

    private static void ValidateDays(int validityDays)
    {
        // Zero is rejected along with negative values. No upper limit is checked here.
        if (validityDays <= 0)
            throw new ArgumentOutOfRangeException(nameof(validityDays), L.T("relay.error.validityPositive"));
    }

    private static CertGroup Require(List<CertGroup> list, string groupId)
        => list.FirstOrDefault(g => SameId(g.Id, groupId)) ?? throw new InvalidOperationException("Nie znaleziono grupy.");

    /// <summary>
    /// A blank or whitespace name gets the default name. Any other name is trimmed.
    /// </summary>
    private static string CleanName(string name) => string.IsNullOrWhiteSpace(name) ? "Grupa" : name.Trim();

    /// <summary>
    /// Group ids differ only in case are the same group everywhere in this store.
    /// </summary>
    private static bool SameId(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
