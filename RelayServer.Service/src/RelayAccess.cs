/*
 * Decides who a client certificate belongs to and what that peer may do, drawing on three sources:
 * the CA's issued legacy certificates, the group store and the device registry. Resolve validates
 * a certificate against the CA and then branches on the kind written in it. IsStillAllowed runs
 * Resolve again on the same certificate, so later blocks, revocations and group deletions take
 * effect for peers that are already connected. Group edits go to the group store first and then to
 * the registry, so the two stay in step. Policy, password reads, password changes and session
 * completion all check for the fixed legacy group ID first; for any other group, both the group
 * and the device's membership must exist.
 */
using System.Security.Cryptography.X509Certificates;
using Shared;

namespace RelayServer.Service;

/// <summary>Who a client certificate belongs to; the certificate is kept so the sweep can resolve it again.</summary>
public sealed record PeerContext(string Id, string Name, string GroupId, string GroupName, CertKind Kind, X509Certificate2 Certificate);

/// <summary>What a device allows: listing, unattended access, its password verifier, and why it can't be
/// reached (null when it can).</summary>
public sealed record AccessPolicy(
    bool ListEnabled,
    bool VisibleInList,
    bool AllowUnattended,
    string? Unavailable,
    string? PasswordHash = null,
    string? PasswordSalt = null,
    int PasswordIterations = 0)
{
    /// <summary>
    /// A policy counts as password-protected only when a hash is present; salt and iterations are
    /// not looked at here.
    /// </summary>
    public bool RequiresPassword => !string.IsNullOrEmpty(PasswordHash);

    /// <summary>
    /// With no hash, every password is accepted, null included; otherwise null is compared as an
    /// empty string against the stored hash, salt and iteration count.
    /// </summary>
    public bool VerifyPassword(string? password) =>
        !RequiresPassword || DevicePassword.Verify(password ?? "", PasswordHash!, PasswordSalt!, PasswordIterations);
}

/// <summary>
/// The relay's access rules over the legacy issued certificates (group "legacy"), the device groups and
/// the registered devices.
/// </summary>
public sealed class RelayAccess : IAccessStore
{
    /// <summary>
    /// Pseudo group ID used to report legacy certificates; it is always compared through Same, so
    /// the comparison ignores case.
    /// </summary>
    private const string LegacyGroupId = "legacy";
    private readonly RelayCertificateAuthority _ca;
    private readonly GroupStore _groups;
    private readonly DeviceRegistry _devices;

    public RelayAccess(RelayCertificateAuthority ca, GroupStore groups, DeviceRegistry devices)
    {
        _ca = ca;
        _groups = groups;
        _devices = devices;
    }

    /// <summary>
    /// Read afresh on every access rather than stored.
    /// </summary>
    public static string LegacyGroupName => L.T("relay.group.legacyName");

    public IReadOnlyList<CertGroup> AllGroups() => _groups.All;
    public CertGroup? FindGroup(string groupId) => _groups.Find(groupId);
    public IReadOnlyList<(DeviceRecord Device, Membership Member)> GroupMembers(string groupId) => _devices.Members(groupId);

    public CertGroup CreateGroup(GroupSettings settings, int validityDays, string? serverAddress) =>
        _groups.Create(settings, validityDays, serverAddress);

    public void UpdateGroup(string groupId, GroupSettings settings)
    {
        // The store returns the mode before and after the update, and the registry gets both so it
        // can apply the change to the group's members.
        var (old, mode) = _groups.Update(groupId, settings);
        _devices.ApplyModeChange(groupId, old, mode);
    }

    public CertGroup RenewGroup(string groupId, int validityDays) => _groups.Renew(groupId, validityDays);
    /// <summary>
    /// Revoke and restore are the same store call with the flag flipped; the group is kept, so
    /// unlike DeleteGroup this can be undone.
    /// </summary>
    public void RevokeGroup(string groupId) => _groups.Revoke(groupId, true);
    public void RestoreGroup(string groupId) => _groups.Revoke(groupId, false);

    public void DeleteGroup(string groupId)
    {
        // The group is removed before its memberships; if the store's Delete throws, the registry
        // keeps its members.
        _groups.Delete(groupId);
        _devices.RemoveGroup(groupId);
    }

    public void BlockDevice(string groupId, string deviceId) => _devices.SetBlocked(groupId, deviceId, true);
    public void UnblockDevice(string groupId, string deviceId) => _devices.SetBlocked(groupId, deviceId, false);
    public void ExportGroupPfx(string groupId, string path) => _groups.ExportPfx(groupId, path);

    public PeerContext? Resolve(X509Certificate2 cert, out string error)
    {
        // The error starts as the not-issued reason. Branches that simply return null (unknown
        // thumbprint, thumbprint not in the group, key mismatch, unknown kind) report that reason;
        // only validation problems, revocation, blocking and unusable groups overwrite it.
        error = L.T("reason.certNotIssued");
        // Checks the certificate against this relay's CA for the client role; if the validator
        // gives a problem text, that text replaces the default.
        if (!Certificates.Validate(cert, _ca.Ca, "client", out var problem))
        {
            error = problem ?? error;
            return null;
        }
        var identity = Certificates.Describe(cert);
        // Parsing ignores case. A missing or unparsable kind becomes null, matches no case and
        // falls through to the final return null.
        switch (Enum.TryParse<CertKind>(identity.Kind, true, out var kind) ? kind : (CertKind?)null)
        {
            case CertKind.Legacy:
                // Legacy certificates are recognised only by thumbprint among the CA's issued
                // list; the peer's Id and Name come from that record, not from the certificate.
                var issued = _ca.Issued.FirstOrDefault(c => Same(c.Thumbprint, identity.Thumbprint));
                if (issued is null) return null;
                if (issued.Revoked) { error = L.T("reason.accessRevoked"); return null; }
                return new PeerContext(issued.Id, issued.Name, LegacyGroupId, LegacyGroupName, CertKind.Legacy, cert);
            case CertKind.Group:
                var group = _groups.Find(identity.GroupId);
                // A group certificate must name a known group and also be one of that group's
                // recorded thumbprints; failing either is treated as not issued.
                if (group is null || !group.Thumbprints.Any(t => Same(t, identity.Thumbprint))) return null;
                if (!_groups.IsUsable(group.Id)) { error = L.T("reason.accessRevoked"); return null; }
                // For a group certificate the group is both the peer and its group, so Id and
                // GroupId hold the same value.
                return new PeerContext(group.Id, group.Name, group.Id, group.Name, CertKind.Group, cert);
            case CertKind.Device:
                var device = _devices.FindDevice(identity.Id);
                var member = device?.Memberships.FirstOrDefault(m => Same(m.GroupId, identity.GroupId));
                // The device is bound by public-key fingerprint, not by thumbprint, so a reissued
                // certificate with the registered key still resolves.
                if (device is null || member is null || !Same(device.KeyFingerprint, Certificates.KeyFingerprint(cert))) return null;
                // Blocking is checked before the group, so a blocked member of an unusable group
                // reports blocked rather than revoked.
                if (member.Blocked) { error = L.T("reason.blocked"); return null; }
                var home = _groups.Find(member.GroupId);
                if (home is null || !_groups.IsUsable(home.Id)) { error = L.T("reason.accessRevoked"); return null; }
                return new PeerContext(device.Id, device.Name, home.Id, home.Name, CertKind.Device, cert);
        }
        return null;
    }

    /// <summary>Only a group certificate registers; a legacy certificate of this CA keeps the device's legacy ID.</summary>
    public RegistrationResult Register(PeerContext groupPeer, PublicKey key, string name, X509Certificate2? legacyCertificate)
    {
        // A device or legacy peer gets a null group here and is rejected, as is a group deleted
        // since the peer resolved.
        var group = groupPeer.Kind == CertKind.Group ? _groups.Find(groupPeer.GroupId) : null;
        if (group is null) return RegistrationResult.Rejected("reason.registerRejected");
        IssuedCert? legacy = null;
        if (legacyCertificate is not null)
        {
            // The legacy certificate must validate as a client of this CA and match a non-revoked
            // issued record by thumbprint; any failure rejects the registration instead of falling
            // back to a new ID.
            var thumbprint = Certificates.Validate(legacyCertificate, _ca.Ca, "client", out _)
                ? Certificates.Describe(legacyCertificate).Thumbprint : null;
            legacy = _ca.Issued.FirstOrDefault(c => Same(c.Thumbprint, thumbprint) && !c.Revoked);
            if (legacy is null) return RegistrationResult.Rejected("reason.badLegacyCert");
        }
        // The group's current password mode is passed so the new device starts under it; the
        // legacy ID and thumbprint are null when no legacy certificate was given.
        return _devices.Register(group.Id, group.PasswordMode, Certificates.KeyFingerprint(key), name, legacy?.Id, legacy?.Thumbprint);
    }

    /// <summary>The device certificate for the key, valid as long as its group.</summary>
    public X509Certificate2 IssueDeviceCertificate(string groupId, string deviceId, PublicKey key)
    {
        var group = _groups.Find(groupId);
        var device = _devices.FindDevice(deviceId);
        if (group is null || device is null) throw new InvalidOperationException(L.T("reason.registerRejected"));
        // Expiry is the group's NotAfter, so only renewing the group extends device certificates;
        // the legacy thumbprint stored at registration is written into the certificate.
        return Certificates.IssueDeviceCertificate(_ca.Ca, device.Id, device.Name, group.Id, key, group.NotAfter, device.LegacyThumbprint);
    }

    public AccessPolicy PolicyFor(string groupId, string deviceId)
    {
        var revoked = L.T("reason.accessRevoked");
        if (Same(groupId, LegacyGroupId))
        {
            // Legacy devices are looked up by ID. Listing and unattended access are always on for
            // them; only visibility and the password come from the CA's per-device policy, or from
            // the default when none is stored.
            var cert = _ca.Issued.FirstOrDefault(c => Same(c.Id, deviceId));
            var legacy = _ca.PolicyFor(deviceId) ?? LegacyPolicy.Default;
            // Unavailable when the certificate is unknown, revoked or past its NotAfter, compared
            // with local now.
            return new AccessPolicy(true, legacy.VisibleInList, true,
                cert is null || cert.Revoked || cert.NotAfter < DateTimeOffset.Now ? revoked : null,
                legacy.PasswordHash, legacy.PasswordSalt, legacy.PasswordIterations);
        }
        var group = _groups.Find(groupId);
        var member = _devices.Find(groupId, deviceId);
        // A missing group or membership denies everything and reports revoked.
        if (group is null || member is null) return new AccessPolicy(false, false, false, revoked);
        // ListEnabled drives both the list flag and visibility; a block takes precedence over an
        // unusable group.
        return new AccessPolicy(group.ListEnabled, group.ListEnabled, group.AllowUnattended,
            member.Blocked ? L.T("reason.blocked") : _groups.IsUsable(groupId) ? null : revoked,
            member.PasswordHash, member.PasswordSalt, member.PasswordIterations);
    }

    public (bool Ok, PasswordMode Mode, string Password) PasswordFor(string groupId, string deviceId)
    {
        if (Same(groupId, LegacyGroupId))
        {
            // Legacy devices always report Own mode; Ok is whatever the CA returns, even when a
            // null secret becomes empty.
            var (requires, secret) = _ca.PasswordFor(deviceId);
            return (requires, PasswordMode.Own, secret ?? "");
        }
        var group = _groups.Find(groupId);
        if (group is null || _devices.Find(groupId, deviceId) is null) return (false, PasswordMode.None, "");
        // Mode None returns before the registry is read.
        if (group.PasswordMode == PasswordMode.None) return (false, PasswordMode.None, "");
        var password = _devices.GetPassword(groupId, deviceId);
        // Ok is false only when the registry holds no password for this member.
        return (password is not null, group.PasswordMode, password ?? "");
    }

    public SetPasswordStatus SetPassword(string groupId, string deviceId, string? password)
    {
        // Legacy passwords go straight to the CA with no mode or emptiness check; a false result
        // maps to NotFound.
        if (Same(groupId, LegacyGroupId))
            return _ca.SetPassword(deviceId, password) ? SetPasswordStatus.Ok : SetPasswordStatus.NotFound;
        var group = _groups.Find(groupId);
        if (group is null || _devices.Find(groupId, deviceId) is null) return SetPasswordStatus.NotFound;
        // Only Own groups accept a password from the device; None and Auto both answer
        // ManagedByServer.
        if (group.PasswordMode != PasswordMode.Own) return SetPasswordStatus.ManagedByServer;
        // Null and empty are refused; other text, whitespace included, is passed to the registry.
        if (string.IsNullOrEmpty(password)) return SetPasswordStatus.Required;
        return _devices.SetPassword(groupId, deviceId, password) ? SetPasswordStatus.Ok : SetPasswordStatus.NotFound;
    }

    /// <summary>A device of an Auto group gets a new password after each session.</summary>
    public void SessionCompleted(string groupId, string deviceId)
    {
        // Legacy devices and non-Auto groups are left alone; a deleted group yields a null mode
        // and also does nothing.
        if (!Same(groupId, LegacyGroupId) && _groups.Find(groupId)?.PasswordMode == PasswordMode.Auto)
            _devices.RotatePassword(groupId, deviceId);
    }

    public void Touch(string groupId, string deviceId) => _devices.Touch(groupId, deviceId);

    /// <summary>
    /// Runs full resolution again on the stored certificate and throws away the reason.
    /// </summary>
    public bool IsStillAllowed(PeerContext peer) => Resolve(peer.Certificate, out _) is not null;

    /// <summary>
    /// Ordinal and case-insensitive; used for every ID, thumbprint and fingerprint comparison in
    /// this class.
    /// </summary>
    private static bool Same(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
