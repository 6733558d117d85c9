/*
 * Runs a real RelayEngine on a loopback port, with RelayAccess over a fresh data directory, and
 * drives it with TLS clients joined as the program joins it. Each test creates groups, registers
 * devices through the group certificate, brings them online and then checks one behaviour:
 * acceptance, registration, relaying and byte counts, refusals and lockout, listing, device
 * passwords, ping, STUN or the sweep. The helpers build on each other. Hello connects and sends
 * the hello. Online also checks hello-ok and waits for a ping answer. Register and Device use the
 * register-device role. Next, Read, Exchange and Ask read framed JSON, each frame with a
 * ten-second limit.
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

/// <summary>The relay over loopback TLS, joined as the program joins it, with certificates it issued itself.</summary>
public sealed class RelayTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own temporary directory,
    /// engine and port.
    /// </summary>
    private readonly RelayCertificateAuthority _authority = new(Directory.CreateTempSubdirectory("relay-").FullName);
    private readonly RelayAccess _access;
    private readonly RelayEngine _engine;
    private readonly int _port;

    public RelayTests()
    {
        // The registry gets a delegate, so it reads the authority's legacy IDs at the moment it
        // asks.
        _access = new RelayAccess(_authority, new GroupStore(_authority), new DeviceRegistry(_authority.DataDirectory, _authority.MachineProtection, () => _authority.LegacyIds));
        // The 100 ms sweep is what lets SweepDisconnectsABlockedDevice see the connection closed
        // quickly.
        _engine = new RelayEngine(_authority.Ca, _authority.RelayCertificate, _access)
        {
            SweepInterval = TimeSpan.FromMilliseconds(100),
            FailureDelay = TimeSpan.Zero,
            Throttle = new ConnectThrottle(3),
        };
        // A free port number is found by binding to port 0 and stopping the listener; the engine
        // then starts on that number.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _engine.Start(_port);
    }

    public void Dispose()
    {
        // Dispose is synchronous, so it blocks on StopAsync; a directory still in use is left
        // behind.
        _engine.StopAsync().GetAwaiter().GetResult();
        try { Directory.Delete(_authority.DataDirectory, true); } catch (IOException) { }
    }

    private (CertGroup Group, X509Certificate2 Cert) Group(PasswordMode mode, bool list = true)
    {
        // The list flag goes in as the third setting; the group is valid for 30 days with no
        // server address.
        var group = _access.CreateGroup(new GroupSettings("Team", mode, list, false), 30, null);
        var path = Path.Combine(_authority.DataDirectory, group.Id + ".pfx");
        _access.ExportGroupPfx(group.Id, path);
        // The group's PFX is written to disk and read back with the password the store exports it
        // under.
        return (group, Certificates.LoadPkcs12Single(File.ReadAllBytes(path), "zenmevel"));
    }

    /// <summary>Connects with the certificate, says hello and returns the relay's first answer.</summary>
    private async Task<(SslStream Ssl, byte[] Reply)> Hello(X509Certificate2 cert, ClientRole role, string? id)
    {
        var tcp = new TcpClient();
        await tcp.ConnectAsync(IPAddress.Loopback, _port);
        // The relay's name is checked as localhost against this relay's own CA.
        var ssl = await Tls.ConnectAsync(tcp.GetStream(), cert, _authority.Ca, "localhost", _port);
        await Frame.WriteJsonAsync(ssl, new HelloMessage(role, "1", "PC", Id: id));
        return (ssl, await Next(ssl));
    }

    /// <summary>A device online: hello-ok checked, a host's policy read, and a ping answered once the relay has published it.</summary>
    private async Task<(SslStream Ssl, HostPolicyMessage? Policy)> Online(X509Certificate2 cert, string id, ClientRole role)
    {
        var (ssl, reply) = await Hello(cert, role, id);
        Assert.Equal("hello-ok", Frame.PeekKind(reply));
        Assert.Equal(id, Json.Deserialize<HelloOkMessage>(reply).PeerId);
        // Only a host gets a host-policy frame, and it arrives before the ping answer.
        var policy = role == ClientRole.Host ? await Read<HostPolicyMessage>(ssl, "host-policy") : null;
        await Exchange<PingMessage>(ssl, new PingMessage(0), "ping");
        return (ssl, policy);
    }

    private async Task<RegisterDeviceResponseMessage> Register(X509Certificate2 via, RSA key, X509Certificate2? legacy = null)
    {
        var (ssl, reply) = await Hello(via, ClientRole.RegisterDevice, null);
        using (ssl)
        {
            Assert.Equal("hello-ok", Frame.PeekKind(reply));
            // The key goes as base64 SubjectPublicKeyInfo, the optional legacy certificate as
            // base64 DER.
            var request = new RegisterDeviceMessage(Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()), "PC", legacy == null ? null : Convert.ToBase64String(legacy.RawData));
            return await Exchange<RegisterDeviceResponseMessage>(ssl, request, "register-device-response");
        }
    }

    /// <summary>Registers a new RSA 2048 device through the group certificate; its certificate comes back with the key joined.</summary>
    private async Task<(string Id, X509Certificate2 Cert)> Device(X509Certificate2 group)
    {
        using var rsa = RSA.Create(2048);
        var response = await Register(group, rsa);
        Assert.True(response.Ok, response.Reason);
        // The returned certificate holds only the public key. It is joined with rsa and
        // round-tripped through PKCS#12, so the result does not depend on the rsa object that is
        // disposed at the end of this method.
        using var joined = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(response.Certificate!)).CopyWithPrivateKey(rsa);
        return (response.DeviceId!, X509CertificateLoader.LoadPkcs12(joined.Export(X509ContentType.Pkcs12), null));
    }

    private static async Task<byte[]> Next(Stream stream)
    {
        // Each read gives up after ten seconds, so a missing frame fails the test instead of
        // hanging.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        return (await Frame.ReadAsync(stream, cts.Token)).Payload;
    }

    private static async Task<T> Read<T>(Stream stream, string kind)
    {
        var payload = await Next(stream);
        Assert.Equal(kind, Frame.PeekKind(payload));
        return Json.Deserialize<T>(payload);
    }

    private static async Task<T> Exchange<T>(Stream stream, object request, string kind)
    {
        await Frame.WriteJsonAsync(stream, request);
        return await Read<T>(stream, kind);
    }

    /// <summary>Asks for a host: the reason key of a refusal, else the answer's kind.</summary>
    private static async Task<string?> Ask(Stream viewer, string target, string? password = null)
    {
        await Frame.WriteJsonAsync(viewer, new ConnectMessage(target, true, password));
        var payload = await Next(viewer);
        var kind = Frame.PeekKind(payload);
        // A failed answer gives its reason key; any other answer gives its kind, for example
        // status.
        return kind == "failed" ? Json.Deserialize<FailedMessage>(payload).ReasonKey : kind;
    }

    /// <summary>Waits until the relay has closed the connection.</summary>
    private static async Task Closed(Stream stream)
    {
        // Anything other than an IOException fails, including a read that timed out.
        var error = await Record.ExceptionAsync(() => Next(stream));
        Assert.True(error is IOException, error?.ToString());
    }

    private static async Task Until(Func<bool> condition)
    {
        // Polls up to 200 times at 50 ms, about ten seconds, then asserts once more.
        for (var i = 0; i < 200 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }

    [Fact]
    public async Task AcceptsOnlyResolvedCertificatesAndHellosThatMatchThem()
    {
        using var other = Certificates.CreateCa("Other CA", 1);
        using var foreign = Certificates.IssuePeerCertificate(other, "12345678", "X", 10, "client");
        // Either a TLS failure or a dropped connection counts as refused.
        var refused = await Record.ExceptionAsync(() => Hello(foreign, ClientRole.Host, "12345678"));
        Assert.True(refused is AuthenticationException or IOException, refused?.ToString());

        var (group, groupCert) = Group(PasswordMode.Own);
        var (id, cert) = await Device(groupCert);
        var (_, policy) = await Online(cert, id, ClientRole.Host);
        // The host policy carries the group ID, the mode as lowercase text and the same password
        // PasswordFor returns.
        Assert.Equal((group.Id, "own", _access.PasswordFor(group.Id, id).Password), (policy!.GroupId, policy.PasswordMode, policy.Password));
        // The next eight-digit ID, wrapping at 100 000 000: for 12345678 this is 12345679, and
        // claiming it with this certificate is denied.
        var wrongId = ((int.Parse(id) + 1) % 100_000_000).ToString("D8");
        Assert.Equal("hello-denied", Frame.PeekKind((await Hello(cert, ClientRole.Controller, wrongId)).Reply));
        // A group certificate may not join as a host.
        Assert.Equal("hello-denied", Frame.PeekKind((await Hello(groupCert, ClientRole.Host, group.Id)).Reply));
    }

    [Fact]
    public async Task RegistersDevicesThroughTheGroupCertificate()
    {
        var (group, groupCert) = Group(PasswordMode.None);
        var (id, cert) = await Device(groupCert);
        var issued = Certificates.Describe(cert);
        Assert.Equal((id, "Device", group.Id), (issued.Id, issued.Kind, issued.GroupId));
        // A 1024-bit key is refused.
        using (var small = RSA.Create(1024))
            Assert.Equal("reason.keyNotRsa", (await Register(groupCert, small)).ReasonKey);
        // Registering with one of this CA's legacy certificates reuses that certificate's ID as
        // the device ID.
        var legacy = _authority.Issue("Old PC", 30);
        using (var rsa = RSA.Create(2048))
            Assert.Equal(legacy.Id, (await Register(groupCert, rsa, Certificates.LoadPkcs12Single(_authority.GetPfx(legacy), "zenmevel"))).DeviceId);

        // Re-registering through the device certificate with the same key returns the same ID;
        // once the device is blocked, even the group certificate cannot register that key.
        var renewed = await Register(cert, cert.GetRSAPrivateKey()!);
        Assert.Equal((true, id), (renewed.Ok, renewed.DeviceId));
        _access.BlockDevice(group.Id, id);
        Assert.Equal("reason.blocked", (await Register(groupCert, cert.GetRSAPrivateKey()!)).ReasonKey);
    }

    [Fact]
    public async Task ConnectsAViewerRelaysAndCountsBytesThenRotatesAnAutoPassword()
    {
        var (group, groupCert) = Group(PasswordMode.Auto);
        var (hostId, hostCert) = await Device(groupCert);
        var (viewerId, viewerCert) = await Device(groupCert);
        var (host, policy) = await Online(hostCert, hostId, ClientRole.Host);
        var (viewer, _) = await Online(viewerCert, viewerId, ClientRole.Controller);

        // The exchange runs: waiting for the viewer, incoming on the host, the host's accept, then
        // connected on both sides.
        await Frame.WriteJsonAsync(viewer, new ConnectMessage(hostId, true, policy!.Password));
        Assert.Equal("waiting", (await Read<StatusMessage>(viewer, "status")).State);
        var incoming = await Read<IncomingMessage>(host, "incoming");
        Assert.Equal(viewerId, incoming.ViewerId);
        await Frame.WriteJsonAsync(host, new IncomingResponseMessage(incoming.SessionId, true));
        Assert.Equal(viewerId, (await Read<ConnectedMessage>(host, "connected")).PeerId);
        Assert.Equal(hostId, (await Read<ConnectedMessage>(viewer, "connected")).PeerId);

        // After connected, the streams carry raw bytes, not frames: 3 bytes host to viewer and 5
        // viewer to host.
        await host.WriteAsync("abc"u8.ToArray());
        await viewer.WriteAsync("defgh"u8.ToArray());
        var toViewer = new byte[3];
        var toHost = new byte[5];
        await viewer.ReadExactlyAsync(toViewer);
        await host.ReadExactlyAsync(toHost);
        Assert.Equal(("abc", "defgh"), (System.Text.Encoding.ASCII.GetString(toViewer), System.Text.Encoding.ASCII.GetString(toHost)));
        // The counters update asynchronously, so the test polls for them.
        await Until(() => _engine.TotalHostToViewer == 3 && _engine.TotalViewerToHost == 5);
        var session = Assert.Single(_engine.Snapshot().Sessions);
        Assert.Equal((incoming.SessionId, 3L, 5L, "active"), (session.Id, session.HostToViewer, session.ViewerToHost, session.State));

        // Closing the viewer ends the session, and in an Auto group that rotates the host's
        // password, which the poll waits for.
        viewer.Dispose();
        await Until(() => _access.PasswordFor(group.Id, hostId).Password != policy.Password);
    }

    [Fact]
    public async Task RefusesConnectionsAndLocksOutAfterRepeatedFailures()
    {
        var (_, groupCert) = Group(PasswordMode.Own);
        var (hostId, hostCert) = await Device(groupCert);
        var (aId, aCert) = await Device(groupCert);
        var (bId, bCert) = await Device(groupCert);
        var (host, policy) = await Online(hostCert, hostId, ClientRole.Host);
        var (a, _) = await Online(aCert, aId, ClientRole.Controller);
        var (b, _) = await Online(bCert, bId, ClientRole.Controller);
        var password = policy!.Password;

        // Refusals in order: malformed ID, the viewer's own ID, a device that is not online as a
        // host, and a wrong password.
        Assert.Equal("reason.badId", await Ask(a, "12"));
        Assert.Equal("reason.self", await Ask(a, aId));
        Assert.Equal("reason.notConnected", await Ask(a, bId));
        Assert.Equal("reason.passwordRequired", await Ask(a, hostId, "wrong"));

        // The right password gets a status frame while the host is asked; meanwhile the second
        // viewer finds the host busy.
        Assert.Equal("status", await Ask(a, hostId, password));
        var incoming = await Read<IncomingMessage>(host, "incoming");
        Assert.Equal("reason.busy", await Ask(b, hostId, password));
        // The host's own text and key are relayed to the viewer unchanged, and then the viewer is
        // disconnected.
        await Frame.WriteJsonAsync(host, new IncomingResponseMessage(incoming.SessionId, false, "Not now", "custom.notNow"));
        var rejected = await Read<FailedMessage>(a, "failed");
        Assert.Equal(("Not now", "custom.notNow"), (rejected.Reason, rejected.ReasonKey));
        await Closed(a);

        // Shortened so that an unanswered request times out quickly.
        _engine.PendingTimeout = TimeSpan.FromMilliseconds(200);
        Assert.Equal("status", await Ask(b, hostId, password));
        await Read<IncomingMessage>(host, "incoming");
        Assert.Equal("reason.hostTimeout", (await Read<FailedMessage>(b, "failed")).ReasonKey);
        await Closed(b);

        (a, _) = await Online(aCert, aId, ClientRole.Controller);
        Assert.Equal("reason.passwordRequired", await Ask(a, hostId, "wrong"));
        // The failures so far add up to a lockout, so even the correct password is refused.
        Assert.Equal("reason.locked", await Ask(a, hostId, password));
    }

    [Fact]
    public async Task ListsTheVisibleHostsOfTheRequestersGroupOnly()
    {
        var (group, groupCert) = Group(PasswordMode.None);
        var (_, otherCert) = Group(PasswordMode.None);
        var (hostId, hostCert) = await Device(groupCert);
        var (viewerId, viewerCert) = await Device(groupCert);
        var (otherId, otherHostCert) = await Device(otherCert);
        await Online(hostCert, hostId, ClientRole.Host);
        await Online(otherHostCert, otherId, ClientRole.Host);
        var (viewer, _) = await Online(viewerCert, viewerId, ClientRole.Controller);

        // Only the host from the viewer's own group is listed.
        var list = await Exchange<PeerListResponseMessage>(viewer, new PeerListRequestMessage(), "peer-list-response");
        Assert.Equal((hostId, false), (Assert.Single(list.Peers).Id, list.ListDisabled));
        // Turning listing off sets ListDisabled and empties the list.
        _access.UpdateGroup(group.Id, new GroupSettings("Team", PasswordMode.None, false, false));
        list = await Exchange<PeerListResponseMessage>(viewer, new PeerListRequestMessage(), "peer-list-response");
        Assert.True(list.ListDisabled);
        Assert.Empty(list.Peers);
    }

    [Fact]
    public async Task ReadsAndSetsTheDevicePasswordByTheGroupsMode()
    {
        var (group, ownCert) = Group(PasswordMode.Own);
        var (_, noneCert) = Group(PasswordMode.None);
        var (id, cert) = await Device(ownCert);
        var (noneId, noneDeviceCert) = await Device(noneCert);
        var (device, _) = await Online(cert, id, ClientRole.Controller);
        Task<SetDevicePasswordResponseMessage> Set(Stream s, string password) =>
            Exchange<SetDevicePasswordResponseMessage>(s, new SetDevicePasswordMessage(password), "set-device-password-response");

        var read = await Exchange<DevicePasswordResponseMessage>(device, new DevicePasswordRequestMessage(), "device-password-response");
        Assert.Equal((true, "own", _access.PasswordFor(group.Id, id).Password), (read.RequiresPassword, read.PasswordMode, read.Password));
        // ' abc ' trims to three characters and fails the length check, as 129 characters do; a
        // lone space counts as empty, and ' new pass ' is stored trimmed.
        foreach (var bad in new[] { " abc ", new string('x', 129) })
            Assert.Equal("reason.passwordLength", (await Set(device, bad)).ReasonKey);
        Assert.Equal("reason.passwordRequiredInGroup", (await Set(device, " ")).ReasonKey);
        Assert.True((await Set(device, " new pass ")).Ok);
        Assert.Equal("new pass", (await Exchange<DevicePasswordResponseMessage>(device, new DevicePasswordRequestMessage(), "device-password-response")).Password);

        var (other, _) = await Online(noneDeviceCert, noneId, ClientRole.Controller);
        var none = await Exchange<DevicePasswordResponseMessage>(other, new DevicePasswordRequestMessage(), "device-password-response");
        Assert.Equal((false, "none"), (none.RequiresPassword, none.PasswordMode));
        // A device of a None group reads no requirement and cannot set a password.
        Assert.Equal("reason.groupNoPasswords", (await Set(other, "abcd")).ReasonKey);
    }

    [Fact]
    public async Task AnswersAPing()
    {
        var (_, groupCert) = Group(PasswordMode.None);
        var (id, cert) = await Device(groupCert);
        var (device, _) = await Online(cert, id, ClientRole.Controller);
        // The answer carries a positive Ticks value although 0 was sent.
        Assert.True((await Exchange<PingMessage>(device, new PingMessage(0), "ping")).Ticks > 0);
    }

    [Fact]
    public async Task StunOnTheRelayPortGivesTheObservedAddress()
    {
        using var udp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        udp.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // The relay answers STUN over UDP on its TCP port number and reports the address the
        // socket is bound to.
        Assert.Equal(udp.LocalEndPoint, await Stun.QueryAsync(udp, new IPEndPoint(IPAddress.Loopback, _port), cts.Token));
    }

    [Fact]
    public async Task SweepDisconnectsABlockedDevice()
    {
        var (group, groupCert) = Group(PasswordMode.None);
        var (id, cert) = await Device(groupCert);
        var (device, _) = await Online(cert, id, ClientRole.Host);
        // Only the block changes, and the sweep's recheck then closes the connection and removes
        // the peer from the snapshot.
        _access.BlockDevice(group.Id, id);
        await Closed(device);
        Assert.Empty(_engine.Snapshot().Peers);
    }
}
