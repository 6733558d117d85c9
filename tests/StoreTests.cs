/*
 * Runs the relay's access stores end to end in fresh temp folders: a certificate authority, a
 * device registry and a group store, joined under RelayAccess. The tests create groups, export
 * their certificates and resolve certificates back to peer contexts. They also register device
 * keys and issue device certificates. Each test then checks how revoking, blocking, deleting and
 * password modes change what resolves and what verifies. Every test builds its own Stores, so no
 * state is shared between tests.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using RelayServer.Service;
using Shared;
using Xunit;

namespace RelayServer.Tests;

public class StoreTests
{
    /// <summary>A relay's stores in a fresh temp folder, joined as the program joins them.</summary>
    private sealed class Stores
    {
        public readonly string Dir = Directory.CreateTempSubdirectory("access-").FullName;
        public readonly RelayCertificateAuthority Ca;
        public readonly DeviceRegistry Devices;
        public readonly RelayAccess Access;

        public Stores()
        {
            Ca = new RelayCertificateAuthority(Dir);
            // The registry shares the CA's data folder and machine protection, and reads the CA's
            // legacy IDs through a callback at each use rather than once here.
            Devices = new DeviceRegistry(Ca.DataDirectory, Ca.MachineProtection, () => Ca.LegacyIds);
            Access = new RelayAccess(Ca, new GroupStore(Ca), Devices);
        }

        public X509Certificate2 GroupCert(string groupId)
        {
            var path = Path.Combine(Dir, groupId + ".pfx");
            // Goes through an exported PFX, so tests resolve the same certificate that the export
            // produces.
            Access.ExportGroupPfx(groupId, path);
            return Certificates.LoadPkcs12Single(File.ReadAllBytes(path), "zenmevel");
        }

        public PeerContext Group(PasswordMode mode)
        {
            var group = Access.CreateGroup(new GroupSettings("Team", mode, true, false), 30, "relay.test:7443");
            // Resolve signals failure with null and an error text; the ! assumes a freshly created
            // group always resolves.
            return Access.Resolve(GroupCert(group.Id), out _)!;
        }

        public RegistrationResult Register(PeerContext group, out PublicKey key, X509Certificate2? legacy = null)
        {
            using var rsa = RSA.Create(2048);
            key = new PublicKey(rsa);
            // Only the public half goes to Register; the RSA object is disposed when the method
            // returns.
            return Access.Register(group, key, "PC", legacy);
        }

        public (string Id, X509Certificate2 Cert) Device(PeerContext group)
        {
            var result = Register(group, out var key);
            Assert.True(result.Ok, result.Reason);
            // The device certificate is issued for the very key just registered, which Resolve
            // later requires.
            return (result.DeviceId!, Access.IssueDeviceCertificate(group.GroupId, result.DeviceId!, key));
        }

        public X509Certificate2 LegacyCert(IssuedCert issued) => Certificates.LoadPkcs12Single(Ca.GetPfx(issued), "zenmevel");
    }

    private static void AssertNoCaKey(byte[] pfx)
    {
        // The PFX must hold the CA certificate without its private key, never with one, plus a
        // non-CA certificate with its key.
        var entries = ZenmevelPki.ReadPkcs12(pfx, "zenmevel");
        Assert.Contains(entries, e => ZenmevelPki.IsCa(e.Cert) && e.Key is null);
        Assert.DoesNotContain(entries, e => ZenmevelPki.IsCa(e.Cert) && e.Key is not null);
        Assert.Contains(entries, e => !ZenmevelPki.IsCa(e.Cert) && e.Key is not null);
    }

    [Fact]
    public void Groups_CreateUpdateRenewRevokeDeleteAndExport()
    {
        var s = new Stores();
        // The padded name is stored trimmed, as "Team", and no address is given.
        var group = s.Access.CreateGroup(new GroupSettings(" Team ", PasswordMode.Own, true, false), 30, null);
        Assert.Equal("Team", s.Access.FindGroup(group.Id)!.Name);
        var groupCert = s.GroupCert(group.Id);
        var context = s.Access.Resolve(groupCert, out _)!;
        Assert.Equal((CertKind.Group, group.Id), (context.Kind, context.GroupId));
        var (id, _) = s.Device(context);
        // In Own mode, registration stores a password hash, and switching the group to None clears
        // it.
        var ownHash = s.Devices.Find(group.Id, id)!.PasswordHash;
        Assert.NotNull(ownHash);

        s.Access.UpdateGroup(group.Id, new GroupSettings("Team", PasswordMode.None, true, false));
        Assert.Null(s.Devices.Find(group.Id, id)!.PasswordHash);
        // Auto mode gives an 8-character password, and the third settings value set to false shows
        // up as ListEnabled false in the policy.
        s.Access.UpdateGroup(group.Id, new GroupSettings("Team", PasswordMode.Auto, false, true));
        var (ok, mode, password) = s.Access.PasswordFor(group.Id, id);
        Assert.True(ok && mode == PasswordMode.Auto && password.Length == 8);
        Assert.False(s.Access.PolicyFor(group.Id, id).ListEnabled);

        // Renewing keeps the old thumbprint beside the new one, 2 in all, so the certificate
        // exported before renewal still resolves after it.
        var renewed = s.Access.RenewGroup(group.Id, 60);
        Assert.Equal(2, renewed.Thumbprints.Count);
        Assert.True(renewed.NotAfter > group.NotAfter);
        Assert.NotNull(s.Access.Resolve(s.GroupCert(group.Id), out _));

        // A revoked group's certificate stops resolving and gives a non-empty error; restoring the
        // group brings it back.
        s.Access.RevokeGroup(group.Id);
        Assert.Null(s.Access.Resolve(groupCert, out var error));
        Assert.False(string.IsNullOrEmpty(error));
        s.Access.RestoreGroup(group.Id);
        Assert.NotNull(s.Access.Resolve(groupCert, out _));

        var path = Path.Combine(s.Dir, "out.pfx");
        s.Access.ExportGroupPfx(group.Id, path);
        AssertNoCaKey(File.ReadAllBytes(path));

        // Deleting drops the group and its members and stops the old certificate resolving. The
        // device record stays, with no memberships.
        s.Access.DeleteGroup(group.Id);
        Assert.Null(s.Access.FindGroup(group.Id));
        Assert.Empty(s.Access.GroupMembers(group.Id));
        Assert.Empty(s.Devices.FindDevice(id)!.Memberships);
        Assert.Null(s.Access.Resolve(groupCert, out _));
    }

    [Fact]
    public void LegacyCertificates_IssueResolvePasswordRevokeDeleteAndExport()
    {
        var s = new Stores();
        // The password is trimmed when the certificate is issued, so " secret1 " becomes
        // "secret1".
        var issued = s.Ca.Issue("Old PC", 30, requirePassword: true, password: " secret1 ");
        Assert.Equal((true, "secret1"), s.Ca.PasswordFor(issued.Id));
        AssertNoCaKey(s.Ca.GetPfx(issued));

        var cert = s.LegacyCert(issued);
        var context = s.Access.Resolve(cert, out _)!;
        // Legacy certificates resolve under the fixed group ID "legacy", with the issued ID as the
        // device ID.
        Assert.Equal((CertKind.Legacy, "legacy", issued.Id), (context.Kind, context.GroupId, context.Id));
        var policy = s.Access.PolicyFor("legacy", issued.Id);
        Assert.True(policy.VerifyPassword("secret1"));
        Assert.False(policy.VerifyPassword("secret2"));

        // A null password turns the requirement off, after which VerifyPassword accepts null.
        Assert.Equal(SetPasswordStatus.Ok, s.Access.SetPassword("legacy", issued.Id, null));
        Assert.Equal((false, (string?)null), s.Ca.PasswordFor(issued.Id));
        Assert.True(s.Access.PolicyFor("legacy", issued.Id).VerifyPassword(null));
        Assert.Equal(SetPasswordStatus.Ok, s.Access.SetPassword("legacy", issued.Id, "newpass"));
        Assert.Equal("newpass", s.Access.PasswordFor("legacy", issued.Id).Password);

        s.Ca.Revoke(issued.Id, true);
        Assert.Null(s.Access.Resolve(cert, out _));
        Assert.NotNull(s.Access.PolicyFor("legacy", issued.Id).Unavailable);
        // Delete throws while the certificate is revoked and succeeds once it is restored; after
        // deletion the certificate no longer resolves.
        Assert.Throws<InvalidOperationException>(() => s.Ca.Delete(issued.Id));
        s.Ca.Revoke(issued.Id, false);
        Assert.NotNull(s.Access.Resolve(cert, out _));
        s.Ca.Delete(issued.Id);
        Assert.Empty(s.Ca.Issued);
        Assert.Null(s.Access.Resolve(cert, out _));
    }

    [Fact]
    public void JsonFileStore_SharesOneFileAndNeverOverwritesADamagedOne()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("store-").FullName, "data.json");
        var first = new JsonFileStore<List<string>>(path);
        var second = new JsonFileStore<List<string>>(path);
        // The two stores share one file, so each sees the other's additions; each Write callback
        // returns a value.
        first.Write(list => { list.Add("a"); return 0; });
        second.Write(list => { list.Add("b"); return 0; });
        Assert.Equal(new[] { "a", "b" }, first.Read(list => list.ToArray()));

        // Once the file is damaged by hand, the stores report Faulted and refuse to write, and the
        // damaged contents are left as they are.
        File.WriteAllText(path, "{ damaged");
        Assert.True(first.Faulted);
        Assert.Throws<IOException>(() => second.Write(list => { list.Add("c"); return 0; }));
        Assert.Equal("{ damaged", File.ReadAllText(path));
    }

    [Fact]
    public void ResolveAndRegister_FollowTheCertificateKinds()
    {
        var s = new Stores();
        var group = s.Group(PasswordMode.None);
        var (id, cert) = s.Device(group);
        var device = s.Access.Resolve(cert, out _)!;
        Assert.Equal((CertKind.Device, id, group.GroupId), (device.Kind, device.Id, device.GroupId));
        // The device certificate expires with its group; comparing Unix seconds drops sub-second
        // parts, since certificate times carry whole seconds.
        Assert.Equal(s.Access.FindGroup(group.GroupId)!.NotAfter.ToUnixTimeSeconds(), new DateTimeOffset(cert.NotAfter).ToUnixTimeSeconds());

        // A device certificate must carry the registered key; a foreign CA's certificate never resolves.
        using (var other = RSA.Create(2048))
            Assert.Null(s.Access.Resolve(s.Access.IssueDeviceCertificate(group.GroupId, id, new PublicKey(other)), out _));
        // A second Stores has its own CA, so the certificate it issues does not resolve here.
        var foreign = new Stores();
        Assert.Null(s.Access.Resolve(foreign.LegacyCert(foreign.Ca.Issue("X", 30)), out _));

        // Only a group certificate registers.
        Assert.False(s.Access.Register(device, new PublicKey(RSA.Create(2048)), "PC", null).Ok);

        // A legacy certificate keeps its ID once; a second key can't take it.
        var issued = s.Ca.Issue("Old PC", 30);
        var legacy = s.LegacyCert(issued);
        // The first registration with a legacy certificate takes its ID. A second key then gets
        // reason.idTaken, and after the certificate is revoked, reason.badLegacyCert.
        Assert.Equal(issued.Id, s.Register(group, out _, legacy).DeviceId);
        Assert.Equal("reason.idTaken", s.Register(group, out _, legacy).ReasonKey);
        s.Ca.Revoke(issued.Id, true);
        Assert.Equal("reason.badLegacyCert", s.Register(group, out _, legacy).ReasonKey);

        // Blocking stops the certificate resolving, makes an existing context no longer allowed
        // and marks the policy unavailable. It also rejects a fresh registration of the same key
        // fingerprint with reason.blocked. Unblocking restores the context and the policy.
        s.Access.BlockDevice(group.GroupId, id);
        Assert.Null(s.Access.Resolve(cert, out var error));
        Assert.False(string.IsNullOrEmpty(error));
        Assert.False(s.Access.IsStillAllowed(device));
        Assert.NotNull(s.Access.PolicyFor(group.GroupId, id).Unavailable);
        var key = s.Devices.FindDevice(id)!.KeyFingerprint;
        Assert.Equal("reason.blocked", s.Devices.Register(group.GroupId, PasswordMode.None, key, "PC", null, null).ReasonKey);
        s.Access.UnblockDevice(group.GroupId, id);
        Assert.True(s.Access.IsStillAllowed(device));
        Assert.Null(s.Access.PolicyFor(group.GroupId, id).Unavailable);
    }

    [Fact]
    public void Passwords_FollowTheGroupMode()
    {
        var s = new Stores();
        var none = s.Group(PasswordMode.None);
        var (noneId, _) = s.Device(none);
        // In None mode the server manages passwords: setting one is refused, and VerifyPassword
        // accepts null.
        Assert.Equal(SetPasswordStatus.ManagedByServer, s.Access.SetPassword(none.GroupId, noneId, "abcd"));
        Assert.True(s.Access.PolicyFor(none.GroupId, noneId).VerifyPassword(null));

        var own = s.Group(PasswordMode.Own);
        var (ownId, _) = s.Device(own);
        // In Own mode a null password gives Required, an unknown device ID gives NotFound, and a
        // completed session keeps the password.
        Assert.Equal(SetPasswordStatus.Required, s.Access.SetPassword(own.GroupId, ownId, null));
        Assert.Equal(SetPasswordStatus.Ok, s.Access.SetPassword(own.GroupId, ownId, "abcd"));
        Assert.Equal(SetPasswordStatus.NotFound, s.Access.SetPassword(own.GroupId, "00000000", "abcd"));
        s.Access.SessionCompleted(own.GroupId, ownId);
        var ownPolicy = s.Access.PolicyFor(own.GroupId, ownId);
        Assert.True(ownPolicy.RequiresPassword && ownPolicy.VerifyPassword("abcd"));
        Assert.False(ownPolicy.VerifyPassword("abce"));

        var auto = s.Group(PasswordMode.Auto);
        var (autoId, _) = s.Device(auto);
        // In Auto mode the server replaces the password after a completed session, so the previous
        // password stops verifying.
        Assert.Equal(SetPasswordStatus.ManagedByServer, s.Access.SetPassword(auto.GroupId, autoId, "abcd"));
        var before = s.Access.PasswordFor(auto.GroupId, autoId).Password;
        Assert.True(s.Access.PolicyFor(auto.GroupId, autoId).VerifyPassword(before));
        s.Access.SessionCompleted(auto.GroupId, autoId);
        var after = s.Access.PasswordFor(auto.GroupId, autoId).Password;
        Assert.NotEqual(before, after);
        Assert.False(s.Access.PolicyFor(auto.GroupId, autoId).VerifyPassword(before));
        Assert.True(s.Access.PolicyFor(auto.GroupId, autoId).VerifyPassword(after));
    }
}
