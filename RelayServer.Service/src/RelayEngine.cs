/*
 * Runs a TLS relay that authenticates every TCP client by its certificate, then either registers a
 * device key or keeps a framed JSON control loop for the connection. It also answers STUN requests
 * on the UDP socket of the same port. Start launches the accept, sweep and STUN loops on one
 * cancellation token, and each accepted socket goes through HandleClientAsync, which hands
 * admitted peers to ControlLoopAsync. A viewer's connect request creates a Session that is
 * reserved in _busy, listed in _sessions and linked from both Peer objects. Once the host accepts,
 * both control loops stop reading JSON and RunSessionAsync copies raw bytes in each direction.
 * EndSession and ClosePeer are the teardown points; atomic flags make each run its work only once,
 * even when the sweep, the timeout, a rejection, the pump or StopAsync race to end the same
 * session or connection.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Shared;

namespace RelayServer.Service;

/// <summary>
/// The relay core. Listens on a single TCP port (TLS) and answers STUN requests on the same UDP port:
/// 1. Every connection must present a client certificate that the access store resolves to a device context.
/// 2. A device can register its RSA public key (RegisterDeviceMessage); the relay assigns a device ID and
///    returns a device certificate issued by the access store.
/// 3. A viewer asks for a host via ConnectMessage (8-digit ID + password); the relay then sends the
///    IncomingMessage to the host.
/// 4. Once the host accepts, the relay forwards the bytes between the two control connections until one side ends.
/// Access is re-checked periodically; revoked devices are disconnected.
/// </summary>
public sealed class RelayEngine
{
    /// <summary>The CA certificate.</summary>
    private readonly X509Certificate2 _ca;
    /// <summary>
    /// Presented as the server certificate in every TLS handshake in HandleClientAsync.
    /// </summary>
    private readonly X509Certificate2 _relayCertificate;
    /// <summary>
    /// Decides who may connect (Resolve, IsStillAllowed), holds device policy and passwords, and
    /// issues device certificates. It is called from the TLS callback, the handshake, the sweep
    /// task and every connect path, so calls reach it from several tasks at once.
    /// </summary>
    private readonly IAccessStore _access;

    /// <summary>How often the access of connected devices is re-checked.</summary>
    internal TimeSpan SweepInterval { get; set; } = TimeSpan.FromSeconds(5);
    /// <summary>How long the host gets for an incoming connection before the session automatically expires.</summary>
    internal TimeSpan PendingTimeout { get; set; } = TimeSpan.FromSeconds(60);
    /// <summary>The common rejection delay that hides whether the device or password was wrong.</summary>
    internal TimeSpan FailureDelay { get; set; } = TimeSpan.FromMilliseconds(500);
    /// <summary>Locks a source out after repeated failed connection attempts.</summary>
    internal ConnectThrottle Throttle { get; set; } = new(5);
    /// <summary>Deadline for the registration request.</summary>
    private static readonly TimeSpan RegisterTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Set by Start and cleared by StopAsync. Running reports whether it is non-null, so Start
    /// refuses a second call until a stop has happened.
    /// </summary>
    private TcpListener? _listener;
    /// <summary>
    /// Stays null when the UDP port could not be bound; the TCP relay still runs without it.
    /// </summary>
    private UdpClient? _stun;
    /// <summary>
    /// One token source for the three loops and for every client handler that the accept loop
    /// starts; cancelling it in StopAsync ends them all.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Loop tasks are kept so StopAsync can await them after cancelling. Client handler tasks are
    /// not stored here.
    /// </summary>
    private Task? _acceptTask;
    private Task? _stunTask;
    private Task? _sweepTask;

    /// <summary>Total relayed traffic across all sessions (relay statistics).</summary>
    public long TotalHostToViewer;
    /// <summary>
    /// PumpAsync adds to these with Interlocked.Add, next to the matching per-session counter. They
    /// are plain fields because Interlocked needs them by reference.
    /// </summary>
    public long TotalViewerToHost;

    /// <summary>
    /// Expression-bodied, so each access calls LocalizedText.Of again and builds a fresh value.
    /// </summary>
    static LocalizedText AccessRevoked => LocalizedText.Of("reason.accessRevoked");
    static LocalizedText Busy => LocalizedText.Of("reason.busy");
    static LocalizedText Locked => LocalizedText.Of("reason.locked");
    static LocalizedText RegisterFailed => LocalizedText.Of("reason.registerFailed");

    /// <summary>Test hook: runs between reserving "busy" and assigning the session.</summary>
    internal Action<string>? AfterBusyReserved { get; set; }

    /// <summary>
    /// Only the TCP listener counts; a missing STUN socket does not make this false.
    /// </summary>
    public bool Running => _listener != null;
    public int Port { get; private set; }
    public string MachineName => Environment.MachineName;

    /// <summary>
    /// Raised for every line through WriteLog, which swallows exceptions from handlers. Handlers
    /// run on whichever task is logging, often several at once.
    /// </summary>
    public event Action<string>? Log;

    /// <summary>All live connections.</summary>
    private readonly ConcurrentDictionary<Guid, Peer> _peers = new();
    /// <summary>Controlled devices by group and ID.</summary>
    private readonly ConcurrentDictionary<string, Peer> _hosts = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Controlled device (group and ID) -> session reservation (one control at a time).</summary>
    private readonly ConcurrentDictionary<string, Session> _busy = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Active/pending session ID -> session.</summary>
    private readonly ConcurrentDictionary<string, Session> _sessions = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Only stores its dependencies; nothing listens until Start.
    /// </summary>
    public RelayEngine(X509Certificate2 ca, X509Certificate2 relayCertificate, IAccessStore access)
    {
        _ca = ca;
        _relayCertificate = relayCertificate;
        _access = access;
    }

    public void Start(int port)
    {
        // A second Start without StopAsync is refused, because the fields below would otherwise be
        // replaced while the old loops still run.
        if (Running) throw new InvalidOperationException(L.T("relay.error.alreadyRunning"));

        var listener = new TcpListener(IPAddress.Any, port);
        // Backlog of 64 pending connections waiting to be accepted.
        listener.Start(64);

        // The same token is handed to the accept and sweep loops here, and to the STUN loop below.
        _cts = new CancellationTokenSource();
        _listener = listener;
        Port = port;
        // The loop receives the local listener, so it keeps working on this instance even after
        // StopAsync clears the field.
        _acceptTask = Task.Run(() => AcceptLoopAsync(listener, _cts.Token));
        _sweepTask = Task.Run(() => SweepLoopAsync(_cts.Token));
        WriteLog(L.T("relay.log.started", ("port", port)));

        // Public peer address discovery speaks STUN on the relay port's UDP socket.
        try
        {
            // UDP binding on the same port number can fail on its own. Only SocketException is
            // caught, and the relay then keeps running TCP-only.
            var stun = new UdpClient(new IPEndPoint(IPAddress.Any, port));
            Stun.IgnoreConnectionReset(stun.Client);
            _stun = stun;
            // Started only after the UDP client is bound, using the same token as the other loops.
            _stunTask = Task.Run(() => StunLoopAsync(stun, _cts.Token));
        }
        catch (SocketException ex)
        {
            WriteLog(L.T("relay.log.udpUnavailable", ("port", port), ("error", ex.Message)));
        }
    }

    public async Task StopAsync()
    {
        // The fields are taken into locals and set to null first, so Running turns false at once
        // and a later Start finds clean state.
        var cts = _cts;
        var listener = _listener;
        var stun = _stun;
        _cts = null; _listener = null; _stun = null;

        // Cancelling, stopping the listener and disposing the UDP client unblock the pending
        // accept and receive calls, so the loops can exit.
        try { cts?.Cancel(); } catch { }
        try { listener?.Stop(); } catch { }
        try { stun?.Dispose(); } catch { }

        // Close active sessions and the control connection of each device.
        foreach (var session in _sessions.Values.ToList())
            EndSession(session, L.T("relay.log.stopped"));
        // Closes peers that were not in a session, including hosts kept by earlier rejections.
        foreach (var peer in _peers.Values.ToList())
            ClosePeer(peer, L.T("relay.log.stopped"));

        // Each wait swallows its own exception so a faulted loop cannot stop the rest of the
        // shutdown. Client handler tasks are not awaited; closing their sockets above ends them.
        try { if (_acceptTask != null) await _acceptTask.ConfigureAwait(false); } catch { }
        _acceptTask = null;
        try { if (_stunTask != null) await _stunTask.ConfigureAwait(false); } catch { }
        _stunTask = null;
        try { if (_sweepTask != null) await _sweepTask.ConfigureAwait(false); } catch { }
        _sweepTask = null;
        // Disposed only after every loop has finished with its token.
        cts?.Dispose();
        WriteLog(L.T("relay.log.stopped"));
    }

    /// <summary>Device and session listing (for administration and the web UI).</summary>
    public (IReadOnlyList<RelayPeerRow> Peers, IReadOnlyList<RelaySessionRow> Sessions) Snapshot()
    {
        // Newest connection first. A peer without a session gets an empty session ID in its row.
        var peers = _peers.Values
            .OrderByDescending(p => p.ConnectedAt)
            .Select(p => new RelayPeerRow(
                Format.PeerId(p.Id), p.Name, p.IsHost, p.Session != null,
                p.Remote, p.ConnectedAt, p.Session?.Id ?? "", p.GroupName, p.GroupId))
            .ToList();
        // Byte counters are read with Interlocked.Read because pump tasks update them at the same
        // time. A session is reported as waiting until the host accepts.
        var sessions = _sessions.Values
            .OrderByDescending(s => s.Started)
            .Select(s => new RelaySessionRow(
                s.Id,
                Format.PeerId(s.Host.Id), s.Host.Name, Format.PeerId(s.Viewer.Id), s.Viewer.Name,
                s.Started,
                Interlocked.Read(ref s.HostToViewer), Interlocked.Read(ref s.ViewerToHost),
                s.IsActive ? RelaySessionRow.ActiveState : RelaySessionRow.WaitingState,
                s.AllowInput, s.Host.GroupName))
            .ToList();
        return (peers, sessions);
    }

    private async Task AcceptLoopAsync(TcpListener listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient tcp;
            // Cancellation or a disposed listener ends the loop. Any other socket error is logged
            // and accepting goes on.
            try { tcp = await listener.AcceptTcpClientAsync(ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException ex) { WriteLog(L.T("relay.log.listenerError", ("error", ex.Message))); continue; }

            // NoDelay sends small control frames without Nagle buffering. Keep-alive is best
            // effort, and a failure to set it is ignored.
            tcp.NoDelay = true;
            try { tcp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true); }
            catch { }
            // Not awaited, so a slow TLS handshake does not hold up the next accept.
            _ = HandleClientAsync(tcp, ct);
        }
    }

    private async Task StunLoopAsync(UdpClient udp, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            UdpReceiveResult received;
            // Receive errors other than cancellation or disposal are skipped, so one bad datagram
            // or ICMP reset does not stop STUN.
            try { received = await udp.ReceiveAsync(ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException) { continue; }

            var transactionId = Stun.ParseRequest(received.Buffer);
            // ParseRequest yields null for anything it does not accept as a request, and such
            // datagrams get no reply.
            if (transactionId is null) continue;
            try
            {
                // The reply is built for the sender's endpoint as the relay sees it, which is the
                // address discovery the comment in Start refers to. Send failures are ignored.
                await udp.SendAsync(Stun.CreateResponse(transactionId, received.RemoteEndPoint), received.RemoteEndPoint, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is SocketException or OperationCanceledException or ObjectDisposedException) { }
        }
    }

    // ---------------------------------------------------------------- accept & handshake

    private async Task HandleClientAsync(TcpClient tcp, CancellationToken ct)
    {
        // Handles one connection from handshake to close. The finally always disposes the stream
        // and calls ClosePeer, so rejected, registering and failed connections are all cleaned up.
        SslStream? ssl = null;
        // The Peer is created before the handshake so every log line can name the remote endpoint.
        // Its Guid key is unique for each connection.
        var peer = new Peer { Key = Guid.NewGuid(), Tcp = tcp, Remote = tcp.Client.RemoteEndPoint?.ToString() ?? "" };
        try
        {
            // Disposing this stream also closes the network stream under it.
            ssl = new SslStream(tcp.GetStream(), leaveInnerStreamOpen: false);
            // Clients must present a certificate that the access store accepts.
            await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
            {
                ServerCertificate = _relayCertificate,
                ClientCertificateRequired = true,
                EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
                RemoteCertificateValidationCallback = (_, remoteCertificate, _, _) =>
                    remoteCertificate is X509Certificate2 certificate && AcceptClientCertificate(certificate)
            }, ct).ConfigureAwait(false);
            // Not null, because the handshake requires a client certificate and the callback
            // accepts only X509Certificate2 instances.
            var cert = (X509Certificate2)ssl.RemoteCertificate!;

            // The hello is read before the second Resolve, so a denied client receives its denial
            // after sending the hello.
            var hello = await Frame.ReadJsonAsync<HelloMessage>(ssl, ct).ConfigureAwait(false);

            // Resolve runs again after the callback's check, and this result is the one used for
            // the connection's identity.
            var context = _access.Resolve(cert, out var denial);
            if (context == null)
            {
                WriteLog(L.T("relay.log.tlsRejected", ("remote", peer.Remote), ("reason", denial ?? L.T("relay.log.defaultDenial"))));
                try
                {
                    await WriteDirectAsync(ssl, new HelloDeniedMessage(L.T("relay.log.helloDenied", ("reason", denial ?? L.T("relay.log.defaultDenial")))), ct).ConfigureAwait(false);
                }
                catch { }
                return;
            }

            // A registration connection only exchanges the registration request and response.
            if (hello.Role == ClientRole.RegisterDevice)
            {
                // A registration connection never enters _peers or _hosts. It returns after one
                // request and response, and the finally closes it.
                await HandleRegisterAsync(ssl, context, cert, peer.Remote, ct).ConfigureAwait(false);
                return;
            }

            // The ID claimed in the hello must equal the identity the certificate resolves to; a group
            // certificate serves only to register devices.
            if (hello.Id != context.Id || context.Kind == CertKind.Group)
            {
                // Rejected either because the hello's ID differs from the certificate's identity,
                // or because the certificate is a group certificate.
                WriteLog(L.T("relay.log.sessionKeyRejected", ("group", context.GroupName), ("hello", Format.PeerId(hello.Id)), ("certificate", Format.PeerId(context.Id)), ("remote", peer.Remote)));
                try { await WriteDirectAsync(ssl, new HelloDeniedMessage(L.T("reason.sessionKeyMismatch")), ct).ConfigureAwait(false); } catch { }
                return;
            }

            // The peer's identity comes from the resolved context, not from the hello; only
            // Machine, Computer and the role are taken from the client.
            peer.Context = context;
            peer.Id = context.Id;
            peer.Name = context.Name;
            peer.GroupId = context.GroupId;
            peer.GroupName = context.GroupName;
            peer.IsHost = hello.Role == ClientRole.Host;
            peer.Machine = hello.Machine;
            peer.Computer = hello.Computer;
            peer.Thumbprint = Certificates.Fingerprint(cert);

            // Written with WriteDirectAsync because peer.Ssl is still null and no other task can
            // write yet. Write errors are swallowed there, so a dead connection shows up only at
            // the control loop's first read.
            await WriteDirectAsync(ssl, new HelloOkMessage(context.Id, context.Name, MachineName, context.GroupId, context.GroupName), ct).ConfigureAwait(false);
            _access.Touch(context.GroupId, context.Id);
            // Hosts receive their current policy and password right after the hello reply, before
            // they become visible in _hosts.
            if (peer.IsHost) await WriteDirectAsync(ssl, HostPolicyFor(peer), ct).ConfigureAwait(false);
            WriteLog(L.T("relay.log.device", ("group", context.GroupName), ("role", L.T(hello.Role.ResourceKey())), ("name", context.Name), ("id", Format.PeerId(context.Id)), ("computer", hello.Computer), ("machine", hello.Machine), ("remote", peer.Remote)));

            // Ssl is assigned before the peer is published in the dictionaries, so other tasks
            // calling SendAsync always find a stream.
            peer.Ssl = ssl;
            _peers[peer.Key] = peer;
            if (peer.IsHost) _hosts[peer.HostKey] = peer;
            // Returns only when the connection ends, which includes the byte pump of any session
            // the peer took part in.
            await ControlLoopAsync(peer, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is AuthenticationException or IOException or OperationCanceledException or
                                       JsonException or CryptographicException or EndOfStreamException or
                                       ArgumentException or FormatException or NullReferenceException or InvalidDataException)
        {
            // Only the listed exception types are logged here. In every case the connection is
            // then closed by the finally.
            WriteLog(L.T("relay.log.connectionError", ("remote", peer.Remote), ("error", ex.GetType().Name + ": " + ex.Message)));
        }
        finally
        {
            try { ssl?.Dispose(); }
            catch { }
            // A no-op if EndSession or the sweep already closed this peer.
            ClosePeer(peer, L.T("relay.log.connectionEnded"));
        }
    }

    /// <summary>Accepts a client certificate if it is not a relay certificate and the access store resolves it.</summary>
    private bool AcceptClientCertificate(X509Certificate2 cert)
    {
        // A certificate that Certificates.Describe marks as a relay certificate is never accepted
        // from a client.
        if (Certificates.Describe(cert).IsRelay) return false;
        if (_access.Resolve(cert, out var denial) != null) return true;
        // Runs inside the TLS handshake, so a denial here makes the handshake fail and only this
        // log line records the reason.
        WriteLog("TLS: " + denial);
        return false;
    }

    /// <summary>
    /// Handles a registration connection: reads the request within <see cref="RegisterTimeout"/>, registers the
    /// public key and sends the result back.
    /// </summary>
    private async Task HandleRegisterAsync(SslStream ssl, PeerContext context, X509Certificate2 certificate, string remote, CancellationToken ct)
    {
        // Registration clients receive the same hello reply as other connections before they send
        // their request.
        await WriteDirectAsync(ssl, new HelloOkMessage(context.Id, context.Name, MachineName, context.GroupId, context.GroupName), ct).ConfigureAwait(false);
        // The linked token fires after 30 seconds or when the engine stops, whichever comes first.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(RegisterTimeout);
        // Only this read is bounded by the deadline; the reply below is written with the engine
        // token.
        var request = await Frame.ReadJsonAsync<RegisterDeviceMessage>(ssl, deadline.Token).ConfigureAwait(false);
        // The sanitized name is what gets logged. Register sanitizes it again, which changes
        // nothing the second time.
        request = request with { DeviceName = SanitizeName(request.DeviceName) };
        RegisterDeviceResponseMessage response;
        // Any failure other than cancellation becomes a generic refusal sent to the client.
        // Cancellation propagates to HandleClientAsync and ends the connection without a reply.
        try { response = Register(context, certificate, request); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            WriteLog(L.T("relay.log.registerError", ("group", context.GroupName), ("remote", remote), ("error", ex.Message)));
            response = RegisterDeviceResponseMessage.Failed(RegisterFailed);
        }
        WriteLog(response.Ok
            ? L.T("relay.log.registered", ("group", context.GroupName), ("name", request.DeviceName), ("id", Format.PeerId(response.DeviceId)), ("remote", remote))
            : L.T("relay.log.registerRejected", ("group", context.GroupName), ("remote", remote), ("reason", response.Reason)));
        await WriteDirectAsync(ssl, response, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Validates the submitted RSA public key, determines the device ID and returns the device certificate
    /// issued for that key by the access store.
    /// </summary>
    private RegisterDeviceResponseMessage Register(PeerContext context, X509Certificate2 certificate, RegisterDeviceMessage request)
    {
        // Wraps a reason key in a failed response, keeping the key for localization on the client.
        RegisterDeviceResponseMessage Fail(string key) => RegisterDeviceResponseMessage.Failed(LocalizedText.Of(key));

        // Validate the key by parsing it: it must be an RSA public key (SPKI DER).
        PublicKey publicKey;
        try
        {
            // The key is base64 of a DER SubjectPublicKeyInfo. Invalid base64 or DER lands in the
            // catch below as badPublicKey.
            publicKey = PublicKey.CreateFromSubjectPublicKeyInfo(
                Convert.FromBase64String(request.PublicKey ?? string.Empty), out _);
            using var rsa = publicKey.GetRSAPublicKey();
            // Non-RSA keys (GetRSAPublicKey returns null) and RSA keys under 2048 bits are
            // refused; for example, a 1024-bit key gets keyNotRsa.
            if (rsa == null || rsa.KeySize < 2048) return Fail("reason.keyNotRsa");
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or ArgumentException)
        {
            return Fail("reason.badPublicKey");
        }

        var deviceName = SanitizeName(request.DeviceName);
        try
        {
            // An issued certificate may only register its own key; otherwise the access store assigns the ID.
            string deviceId;
            // A device certificate can only renew itself: the submitted key must match the key in
            // the connecting certificate, and the ID stays the certificate's own.
            if (context.Kind == CertKind.Device)
            {
                if (!string.Equals(Certificates.KeyFingerprint(publicKey), Certificates.KeyFingerprint(certificate), StringComparison.OrdinalIgnoreCase))
                    return Fail("reason.keyNotThisComputer");
                deviceId = context.Id;
            }
            else
            {
                // Any other certificate kind lets the store assign the ID. An optional base64
                // legacy certificate is passed along, and an unreadable one fails with
                // badLegacyCert.
                X509Certificate2? existingCertificate = null;
                if (!string.IsNullOrEmpty(request.LegacyCertificate))
                {
                    try { existingCertificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(request.LegacyCertificate)); }
                    catch (Exception ex) when (ex is FormatException or CryptographicException or ArgumentException)
                    { return Fail("reason.badLegacyCert"); }
                }
                // A using on null is allowed, so the same block covers requests with and without a
                // legacy certificate; a loaded one is disposed after the store call.
                using (existingCertificate)
                {
                    var outcome = _access.Register(context, publicKey, deviceName, existingCertificate);
                    // A failure prefers the store's reason key for localization, then its plain
                    // reason, then a default text.
                    if (!outcome.Ok || outcome.DeviceId == null)
                        return outcome.ReasonKey is { } failureKey ? Fail(failureKey)
                            : new RegisterDeviceResponseMessage(false, null, null, outcome.Reason ?? L.T("reason.registerRejected"));
                    if (outcome.Note != null)
                        WriteLog(L.T("relay.log.registerNote", ("group", context.GroupName), ("name", deviceName), ("id", Format.PeerId(outcome.DeviceId)), ("note", outcome.Note)));
                    deviceId = outcome.DeviceId;
                }
            }

            // Issue the device certificate for that identity.
            using var issued = _access.IssueDeviceCertificate(context.GroupId, deviceId, publicKey);
            return new RegisterDeviceResponseMessage(true, deviceId,
                Convert.ToBase64String(issued.RawData), null);
        }
        catch (InvalidOperationException ex)
        {
            // Refusals the store signals with InvalidOperationException reach the client with
            // their message as the reason.
            return new RegisterDeviceResponseMessage(false, null, null, ex.Message);
        }
    }

    /// <summary>Cleans a self-reported display name: removes control characters and limits its length.</summary>
    static string SanitizeName(string? name)
    {
        var clean = new string((name ?? string.Empty).Where(c =>
            !char.IsControl(c) &&
            char.GetUnicodeCategory(c) is not (UnicodeCategory.LineSeparator or
                                               UnicodeCategory.ParagraphSeparator or UnicodeCategory.Format)).ToArray()).Trim();
        // Capped at 64 characters, then trimmed at the end again so the cut cannot leave trailing
        // spaces.
        return clean.Length > 64 ? clean[..64].TrimEnd() : clean;
    }

    private HostPolicyMessage HostPolicyFor(Peer host)
    {
        // Combines the host's group policy with its password entry. The password itself goes to
        // the host in the message.
        var policy = _access.PolicyFor(host.GroupId, host.Id);
        var (_, mode, password) = _access.PasswordFor(host.GroupId, host.Id);
        return new HostPolicyMessage(host.GroupId, host.GroupName, ModeText(mode), policy.ListEnabled, policy.AllowUnattended, password);
    }

    /// <summary>
    /// Any mode other than Own or Auto maps to "none".
    /// </summary>
    private static string ModeText(PasswordMode mode) => mode switch
    {
        PasswordMode.Own => "own",
        PasswordMode.Auto => "auto",
        _ => "none"
    };

    // ---------------------------------------------------------------- rights review

    /// <summary>
    /// Periodically re-checks the access of connected devices. A device that is no longer allowed loses its
    /// session and its connection.
    /// </summary>
    private async Task SweepLoopAsync(CancellationToken ct)
    {
        // The delay comes first, so the first check happens one SweepInterval after Start.
        while (!ct.IsCancellationRequested)
        {
            try { await Task.Delay(SweepInterval, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }

            // Works on a snapshot because ClosePeer removes entries while the loop runs.
            foreach (var peer in _peers.Values.ToList())
            {
                if (peer.Closed) continue;
                bool stillAllowed;
                // If the store throws, the error is logged and the peer is kept until the next
                // round.
                try { stillAllowed = _access.IsStillAllowed(peer.Context); }
                catch (Exception ex) { WriteLog(L.T("relay.log.accessCheckError", ("name", peer.Name), ("error", ex.Message))); continue; }
                if (stillAllowed) continue;

                WriteLog(L.T("relay.log.accessRevoked", ("name", peer.Name), ("id", Format.PeerId(peer.Id)), ("group", peer.GroupName)));
                // The session is read before closing. EndSession with the default keepHost closes
                // both sides, so a revoked viewer also disconnects its host and a revoked host
                // also disconnects its viewer.
                var revokedSession = peer.Session;
                if (revokedSession != null) EndSession(revokedSession, AccessRevoked.Text);
                // Already a no-op when EndSession just closed this peer as part of its session.
                ClosePeer(peer, AccessRevoked.Text);
            }
        }
    }

    // ---------------------------------------------------------------- control loop

    private async Task ControlLoopAsync(Peer peer, CancellationToken ct)
    {
        Session? activeSession = null;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // Only JSON frames are valid in the control phase. Any other frame type raises
                // InvalidDataException, which the general catch logs before the connection ends.
                var (type, payload) = await Frame.ReadAsync(peer.Ssl!, ct).ConfigureAwait(false);
                if (type != FrameType.Json)
                    throw new InvalidDataException(L.T("relay.error.expectedControl"));

                // Kinds not handled below are ignored, and a kind sent by the wrong role (connect
                // from a host, incoming-response from a viewer) is ignored too.
                var kind = Frame.PeekKind(payload);
                if (kind == "incoming-response" && peer.IsHost)
                {
                    var response = Json.Deserialize<IncomingResponseMessage>(payload);
                    var session = peer.Session;
                    // Stale or duplicate answers are dropped: no session, a different session ID,
                    // or a session that is already active.
                    if (session == null || session.Id != response.SessionId || session.IsActive) continue;
                    // When the host accepts, this host loop activates the session, and the check
                    // below then sends the host into the pump.
                    if (response.Accept) await ActivateSessionAsync(session).ConfigureAwait(false);
                    else await RejectSessionAsync(session, response).ConfigureAwait(false);
                }
                else if (kind == "connect" && !peer.IsHost)
                {
                    // Connect requests are accepted only from viewers.
                    var request = Json.Deserialize<ConnectMessage>(payload);
                    await HandleConnectRequestAsync(peer, request).ConfigureAwait(false);
                    // Until the session is activated (or ended), the viewer's loop waits; status and incoming
                    // messages are sent by the relay directly.
                    var session = peer.Session;
                    // Waiting here instead of reading means no frame read is in progress on the
                    // viewer's stream when the host accepts, so the bytes after activation go to
                    // the pump. If the session ends instead, the viewer's connection has already
                    // been closed and the next read fails.
                    if (session != null) await Task.WhenAny(session.Activated.Task, session.Completion.Task).ConfigureAwait(false);
                }
                else if (kind == "ping")
                {
                    // Answered with a fresh PingMessage carrying the relay's current UTC ticks.
                    await SendAsync(peer, new PingMessage(DateTime.UtcNow.Ticks), ct).ConfigureAwait(false);
                }
                else if (kind == "peer-list-request")
                {
                    await SendPeerListAsync(peer).ConfigureAwait(false);
                }
                else if (kind == "device-password-request")
                {
                    await SendDevicePasswordAsync(peer).ConfigureAwait(false);
                }
                else if (kind == "set-device-password")
                {
                    await HandleSetDevicePasswordAsync(peer, Json.Deserialize<SetDevicePasswordMessage>(payload)).ConfigureAwait(false);
                }

                // Runs after every message. A session becomes active only through the host's
                // accept, so both loops leave here: the host right after its accept, the viewer
                // after its wait.
                var current = peer.Session;
                if (current != null && current.IsActive)
                {
                    activeSession = current;
                    break;
                }
            }
        }
        catch (Exception ex) when (ex is EndOfStreamException or IOException or OperationCanceledException or
                                       ObjectDisposedException or AuthenticationException or SocketException)
        {
            // The control path closed: clean end handled in the outer finally.
        }
        catch (Exception ex)
        {
            // Unexpected errors are logged. The connection then ends as usual in
            // HandleClientAsync's finally.
            WriteLog(L.T("relay.log.controlLoopError", ("name", peer.Name), ("error", ex.Message)));
        }

        // The pump runs outside the try above; PumpAsync handles its own errors.
        if (activeSession != null)
            await RunSessionAsync(peer, activeSession, ct).ConfigureAwait(false);
    }

    private async Task HandleConnectRequestAsync(Peer viewer, ConnectMessage request)
    {
        // The checks run in a fixed order: existing session, lockout, ID format, self, host
        // presence, busy, policy block, password. Only an unknown host and a wrong password count
        // toward the lockout.
        if (viewer.Session != null)
        {
            await SendAsync(viewer, FailedMessage.Of(LocalizedText.Of("reason.alreadyInSession")), default).ConfigureAwait(false);
            return;
        }
        // The lockout key is the viewer's group and ID, not its network address.
        var sourceKey = viewer.Context.GroupId + "/" + viewer.Context.Id;
        if (Throttle.IsLocked(sourceKey))
        {
            await SendAsync(viewer, FailedMessage.Of(Locked), default).ConfigureAwait(false);
            return;
        }

        var target = Format.NormalizePeerId(request.Target);
        // After normalizing, the target must be exactly eight characters long.
        if (target.Length != 8)
        {
            await SendAsync(viewer, FailedMessage.Of(LocalizedText.Of("reason.badId")), default).ConfigureAwait(false);
            return;
        }
        // Connecting to one's own ID is refused, with a separate text for legacy certificates.
        if (string.Equals(target, viewer.Id, StringComparison.OrdinalIgnoreCase))
        {
            await SendAsync(viewer, FailedMessage.Of(LocalizedText.Of(viewer.Context.Kind == CertKind.Legacy ? "reason.selfLegacy" : "reason.self", ("id", Format.PeerId(target)))), default).ConfigureAwait(false);
            return;
        }

        var notConnected = RelayTexts.NotConnected(target);
        // Hosts are looked up only within the viewer's group, so the same ID in another group is
        // reported as not connected.
        if (!_hosts.TryGetValue(HostKey(viewer.GroupId, target), out var host) || host.Closed)
        {
            // Goes through FailConnectAsync, like the wrong password, so both get the same delay
            // and reply timing and neither shows whether the device exists.
            await FailConnectAsync(viewer, sourceKey, notConnected).ConfigureAwait(false);
            return;
        }
        // Busy means the host is either in a session or reserved by another pending request. The
        // answer is immediate and not counted as a failure.
        if (host.Session != null || _busy.ContainsKey(host.HostKey))
        {
            await SendAsync(viewer, FailedMessage.Of(Busy), default).ConfigureAwait(false);
            return;
        }

        var policy = _access.PolicyFor(host.GroupId, host.Id);
        // A non-null Unavailable text is a policy block, sent to the viewer as it stands.
        var blocked = policy.Unavailable;
        if (blocked != null)
        {
            WriteLog(L.T("relay.log.connectRejected", ("viewer", viewer.Name), ("viewerId", Format.PeerId(viewer.Id)), ("host", host.Name), ("hostId", Format.PeerId(host.Id)), ("reason", blocked)));
            await SendAsync(viewer, new FailedMessage(blocked), default).ConfigureAwait(false);
            return;
        }
        if (!policy.VerifyPassword(request.Password))
        {
            WriteLog(L.T("relay.log.connectRejected", ("viewer", viewer.Name), ("viewerId", Format.PeerId(viewer.Id)), ("host", host.Name), ("hostId", Format.PeerId(host.Id)), ("reason", L.T("relay.log.wrongPassword"))));
            await FailConnectAsync(viewer, sourceKey, LocalizedText.Of("reason.passwordRequired", ("id", Format.PeerId(host.Id)))).ConfigureAwait(false);
            return;
        }

        // The session object is built before the reservation. If two viewers both pass the busy
        // check above, TryAdd lets only one win and the other receives Busy.
        var session = new Session(host, viewer, request.AllowInput);
        if (host.Closed || !_busy.TryAdd(host.HostKey, session))
        {
            await SendAsync(viewer, FailedMessage.Of(host.Closed ? notConnected : Busy), default).ConfigureAwait(false);
            return;
        }
        // Test hook: a pause here lets tests provoke the disconnect race that the "Closed" recheck below handles.
        AfterBusyReserved?.Invoke(host.Id);
        // The links are set only after the reservation succeeded.
        host.Session = session;
        viewer.Session = session;
        _sessions[session.Id] = session;

        // The host may have disconnected between the presence check and reservation. Recheck its live
        // connection before sending the request; the unconditional Completion.TrySetResult releases the
        // viewer wait on every end path, so no Task leaks.
        if (host.Closed)
        {
            // The viewer is told first because EndSession then closes the viewer's connection too;
            // keepHost spares only the host.
            await SendAsync(viewer, FailedMessage.Of(notConnected), default).ConfigureAwait(false);
            EndSession(session, L.T("relay.log.hostDisconnected"), keepHost: true);
            return;
        }
        WriteLog(L.T("relay.log.sessionRequest", ("session", session.Id), ("group", host.GroupName), ("viewer", viewer.Name), ("host", host.Name), ("control", L.T(request.AllowInput ? "relay.log.withControl" : "relay.log.withoutControl"))));

        // The viewer learns it is waiting. The host receives the session ID it must echo in its
        // incoming-response.
        await SendAsync(viewer, new StatusMessage("waiting", L.T("reason.waiting")), default).ConfigureAwait(false);
        await SendAsync(host, new IncomingMessage(session.Id, viewer.Id, viewer.Name, request.AllowInput, host.GroupId, host.GroupName, policy.AllowUnattended), default).ConfigureAwait(false);

        // Not awaited. The timer is cancelled through TimeoutCts when the session is activated or
        // ended.
        _ = ExpirePendingSessionAsync(session);
    }

    /// <summary>Rejects an unknown-host/wrong-password viewer after the shared timing delay.</summary>
    private async Task FailConnectAsync(Peer viewer, string throttleKey, LocalizedText reason)
    {
        // The failure is recorded before the delay, so a lockout applies to the next request even
        // while this reply is still pending. The viewer's control loop is blocked for the whole
        // delay.
        Throttle.Failure(throttleKey);
        await Task.Delay(FailureDelay).ConfigureAwait(false);
        await SendAsync(viewer, FailedMessage.Of(reason), default).ConfigureAwait(false);
    }

    /// <summary>Directory query: lists the visible hosts of the requester's group.</summary>
    private async Task SendPeerListAsync(Peer requester)
    {
        // The requester's own ListEnabled policy decides whether it may list at all. If not, it
        // gets an empty list flagged as disabled.
        var requesterPolicy = _access.PolicyFor(requester.GroupId, requester.Id);
        if (!requesterPolicy.ListEnabled)
        {
            await SendAsync(requester, new PeerListResponseMessage(Array.Empty<PeerListItem>(), true), default).ConfigureAwait(false);
            return;
        }
        var items = new List<PeerListItem>();
        foreach (var host in _hosts.Values)
        {
            // Listed only if the host is open, in the requester's group, not the requester itself,
            // and visible by policy.
            if (host.Closed || !string.Equals(host.GroupId, requester.GroupId, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(host.Id, requester.Id, StringComparison.OrdinalIgnoreCase)) continue;
            var policy = _access.PolicyFor(host.GroupId, host.Id);
            if (!policy.VisibleInList) continue;
            // The busy flag uses the same test as the connect path: a session or a pending
            // reservation.
            items.Add(new PeerListItem(host.Id, host.Name, policy.RequiresPassword, host.Session != null || _busy.ContainsKey(host.HostKey)));
        }
        // Sorted by name with current-culture case-insensitive comparison.
        items.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
        await SendAsync(requester, new PeerListResponseMessage(items, false), default).ConfigureAwait(false);
    }

    /// <summary>Sends a device its current password and password mode.</summary>
    private async Task SendDevicePasswordAsync(Peer peer)
    {
        // Returns the store's entry as is, including whether the password is readable.
        var (readable, mode, password) = _access.PasswordFor(peer.GroupId, peer.Id);
        await SendAsync(peer, new DevicePasswordResponseMessage(readable, password, ModeText(mode)), default).ConfigureAwait(false);
    }

    private async Task HandleSetDevicePasswordAsync(Peer peer, SetDevicePasswordMessage request)
    {
        // Null or whitespace means turning the password off. Other values are trimmed before the
        // length check, so "  abc " becomes "abc" (3 characters) and is refused.
        var password = string.IsNullOrWhiteSpace(request.Password) ? null : request.Password.Trim();
        if (password != null && (password.Length < 4 || password.Length > 128))
        {
            var failure = LocalizedText.Of("reason.passwordLength");
            await SendAsync(peer, new SetDevicePasswordResponseMessage(false, _access.PolicyFor(peer.GroupId, peer.Id).RequiresPassword, failure.Text, failure.Key), default).ConfigureAwait(false);
            return;
        }
        // The store can still refuse a valid length, depending on group rules and how passwords
        // are managed.
        var status = _access.SetPassword(peer.GroupId, peer.Id, password);
        if (status != SetPasswordStatus.Ok)
        {
            // A server-managed refusal splits by mode: groups whose mode is None get
            // groupNoPasswords, the others passwordServerManaged. Any other status maps to
            // certNotIssued.
            var failureKey = status switch
            {
                SetPasswordStatus.Required => "reason.passwordRequiredInGroup",
                SetPasswordStatus.ManagedByServer => _access.PasswordFor(peer.GroupId, peer.Id).Mode == PasswordMode.None
                    ? "reason.groupNoPasswords" : "reason.passwordServerManaged",
                _ => "reason.certNotIssued"
            };
            var failure = LocalizedText.Of(failureKey);
            await SendAsync(peer, new SetDevicePasswordResponseMessage(false, _access.PolicyFor(peer.GroupId, peer.Id).RequiresPassword, failure.Text, failure.Key), default).ConfigureAwait(false);
            return;
        }
        WriteLog(password == null ? L.T("relay.log.passwordDisabled", ("name", peer.Name), ("id", Format.PeerId(peer.Id))) : L.T("relay.log.passwordChanged", ("name", peer.Name), ("id", Format.PeerId(peer.Id))));
        // The second value tells the device whether a password is now required, which is true
        // exactly when one was set.
        await SendAsync(peer, new SetDevicePasswordResponseMessage(true, password != null), default).ConfigureAwait(false);
    }
    private async Task ActivateSessionAsync(Session session)
    {
        // Moves the session only from waiting to active. It fails if the session already ended,
        // for example through the timeout or a revocation.
        if (!session.TryActivate()) return;
        try { session.TimeoutCts.Cancel(); } catch { }
        // Both sides learn the other's identity. These frames go out before either pump starts, so
        // they come ahead of any relayed bytes.
        await SendAsync(session.Host, new ConnectedMessage(session.Id, session.Viewer.Id, session.Viewer.Name), default).ConfigureAwait(false);
        await SendAsync(session.Viewer, new ConnectedMessage(session.Id, session.Host.Id, session.Host.Name), default).ConfigureAwait(false);
        // Wakes the viewer's control loop, which then finds the session active and enters the
        // pump.
        session.Activated.TrySetResult();
        WriteLog(L.T("relay.log.sessionActive", ("session", session.Id), ("viewer", session.Viewer.Name), ("host", session.Host.Name)));
    }

    private async Task RejectSessionAsync(Session session, IncomingResponseMessage response)
    {
        // A host-supplied reason is passed on with its key and arguments. Otherwise a generic
        // rejection is sent.
        var failed = string.IsNullOrWhiteSpace(response.Reason)
            ? FailedMessage.Of(LocalizedText.Of("reason.rejected"))
            : new FailedMessage(response.Reason, response.ReasonKey, response.ReasonArgs);
        await SendAsync(session.Viewer, failed, default).ConfigureAwait(false);
        // The host stays connected and can take new requests; the viewer's connection is closed.
        EndSession(session, failed.Display, keepHost: true);
    }

    /// <summary>Expires requests the host never saw (or never accepted).</summary>
    private async Task ExpirePendingSessionAsync(Session session)
    {
        // Cancellation means the session was activated or ended in the meantime, so there is
        // nothing to expire.
        try { await Task.Delay(PendingTimeout, session.TimeoutCts.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }
        catch (ObjectDisposedException) { return; }
        // Checked again because the session can change state between the end of the delay and this
        // line.
        if (session.IsActive || session.Ended) return;

        // The seconds shown are rounded up; for example, 90.5 seconds is shown as 91.
        await SendAsync(session.Viewer, FailedMessage.Of(LocalizedText.Of("reason.hostTimeout", ("seconds", (int)Math.Ceiling(PendingTimeout.TotalSeconds)))), default).ConfigureAwait(false);
        EndSession(session, L.T("relay.log.noHostResponse"), keepHost: true);
    }

    // ---------------------------------------------------------------- byte pump

    private async Task RunSessionAsync(Peer peer, Session session, CancellationToken ct)
    {
        // Called from both control loops. Each one pumps from its own stream to the other side, so
        // a session runs two pumps.
        bool hostToViewer = ReferenceEquals(peer, session.Host);
        var otherSide = hostToViewer ? session.Viewer : session.Host;
        await PumpAsync(peer, otherSide, session, hostToViewer, ct).ConfigureAwait(false);
        // Whichever pump ends first closes both connections through EndSession. That makes the
        // other pump's read fail, and its own EndSession call is then a no-op.
        EndSession(session, L.T("relay.log.transferEnded"));
    }

    private async Task PumpAsync(Peer from, Peer to, Session session, bool hostToViewer, CancellationToken ct)
    {
        // A 64 KiB buffer for each direction.
        var buffer = new byte[64 * 1024];
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var read = await from.Ssl!.ReadAsync(buffer, ct).ConfigureAwait(false);
                // A zero-byte read means the sending side closed its stream.
                if (read <= 0) break;
                // The destination's write lock keeps these raw bytes from interleaving with JSON
                // frames that SendAsync writes to the same stream from other tasks.
                await to.WriteLock.WaitAsync(ct).ConfigureAwait(false);
                try { await to.Ssl!.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false); }
                finally { to.WriteLock.Release(); }

                // Counts only bytes that were written successfully.
                if (hostToViewer)
                {
                    Interlocked.Add(ref session.HostToViewer, read);
                    Interlocked.Add(ref TotalHostToViewer, read);
                }
                else
                {
                    Interlocked.Add(ref session.ViewerToHost, read);
                    Interlocked.Add(ref TotalViewerToHost, read);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException or
                                       System.Net.Sockets.SocketException or AuthenticationException)
        {
            // A fatal error of one of the two sides ends the session; the clean end is in RunSessionAsync's EndSession.
        }
    }

    // ---------------------------------------------------------------- closing

    /// <summary>
    /// Ends a session: releases "busy", closes the viewer's connection and the host's connection (unless
    /// <paramref name="keepHost"/> is given). Idempotent.
    /// </summary>
    private void EndSession(Session session, string reason, bool keepHost = false)
    {
        // TryEnd lets only the first caller run the teardown; later callers return at once.
        if (!session.TryEnd(out var wasActive)) return;
        // Stops a pending expiry timer.
        try { session.TimeoutCts.Cancel(); } catch { }

        // Only sessions that became active are reported to the store; declined and expired
        // requests are not.
        if (wasActive)
        {
            // Report the completed session to the access store.
            try { _access.SessionCompleted(session.Host.GroupId, session.Host.Id); }
            catch (Exception ex) { WriteLog(L.T("relay.log.passwordRefreshFailed", ("name", session.Host.Name), ("id", Format.PeerId(session.Host.Id)), ("error", ex.Message))); }
        }

        _sessions.TryRemove(session.Id, out _);
        // Removing the exact key and session pair frees the host's reservation only if this
        // session holds it.
        _busy.TryRemove(new KeyValuePair<string, Session>(session.Host.HostKey, session));
        // Clearing the links lets a kept host take new requests and ends the viewer's waiting
        // state.
        session.Host.Session = null;
        session.Viewer.Session = null;

        if (!keepHost) ClosePeer(session.Host, reason);
        ClosePeer(session.Viewer, reason);

        WriteLog(L.T("relay.log.sessionClosed", ("session", session.Id), ("reason", reason), ("up", Format.Bytes(Interlocked.Read(ref session.HostToViewer))), ("down", Format.Bytes(Interlocked.Read(ref session.ViewerToHost)))));
        // Released last, so the viewer's loop waiting in WhenAny wakes up only after the session
        // has been fully torn down.
        session.Completion.TrySetResult();
    }

    private void ClosePeer(Peer peer, string reason)
    {
        // TryClose lets only the first caller remove and close the peer.
        if (!peer.TryClose()) return;
        _peers.TryRemove(peer.Key, out _);
        // Pair removal keeps a newer host connection with the same key registered.
        if (peer.IsHost) _hosts.TryRemove(new KeyValuePair<string, Peer>(peer.HostKey, peer));
        // Closing the socket makes pending reads and writes on this peer's stream fail, which ends
        // its control loop or pump.
        try { peer.Tcp.Close(); } catch { }
        WriteLog(L.T("relay.log.peerClosed", ("name", peer.Name), ("id", Format.PeerId(peer.Id)), ("reason", reason)));
    }

    /// <summary>Sends a JSON control message to a connection (serialized with the lock).</summary>
    private async Task SendAsync<T>(Peer peer, T message, CancellationToken ct)
    {
        // Messages to a closed peer are dropped silently.
        if (peer.Closed) return;
        try
        {
            var payload = Json.Serialize(message);
            // Most callers pass no token, so this waits for the lock without a way to cancel. A
            // failed write closes the peer.
            await peer.WriteLock.WaitAsync(ct).ConfigureAwait(false);
            try { await Frame.WriteAsync(peer.Ssl!, FrameType.Json, payload, ct).ConfigureAwait(false); }
            finally { peer.WriteLock.Release(); }
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException or
                                       System.Net.Sockets.SocketException or AuthenticationException)
        {
            ClosePeer(peer, L.T("relay.log.writeError"));
        }
    }

    /// <summary>Sends a control message on a connection that is not registered (handshake, registration).</summary>
    private static async Task WriteDirectAsync<T>(SslStream ssl, T message, CancellationToken ct)
    {
        // Write errors are swallowed. A dead connection is then noticed by the next read or by the
        // caller returning.
        try { await Frame.WriteJsonAsync(ssl, message, ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException or
                                       System.Net.Sockets.SocketException or AuthenticationException)
        {
        }
    }

    /// <summary>
    /// For example, group "grp" and ID "12345678" give "grp/12345678".
    /// </summary>
    private static string HostKey(string groupId, string id) => groupId + "/" + id;

    private void WriteLog(string message)
    {
        // A throwing Log handler must not break the relay path that logged.
        try { Log?.Invoke(message); }
        catch { }
    }

    // ---------------------------------------------------------------- inner types

    private sealed class Peer
    {
        public Guid Key;                     // Internal relay connection key.
        /// <summary>
        /// Set in HandleClientAsync before the peer joins _peers, so the sweep, which iterates
        /// _peers, always finds it set.
        /// </summary>
        public PeerContext Context = default!;
        public string Id = "";                  // Public device ID for display/routing.
        public string Name = "";
        public bool IsHost;
        public string GroupId = "", GroupName = "";
        public string? Machine, Computer;
        public string Thumbprint = "";
        public string Remote = "";
        public TcpClient Tcp = default!;
        /// <summary>
        /// Null until the handshake checks pass. SendAsync and PumpAsync are only used after it is
        /// set.
        /// </summary>
        public SslStream? Ssl;
        public Session? Session;             // Set as soon as the device is in a session
        /// <summary>
        /// Serializes all writes to Ssl, which does not allow writes from several tasks at once;
        /// both SendAsync and the pumps take it.
        /// </summary>
        public readonly SemaphoreSlim WriteLock = new(1, 1);
        /// <summary>
        /// Taken when the Peer is constructed, which is at accept time, before TLS.
        /// </summary>
        public readonly DateTime ConnectedAt = DateTime.UtcNow;
        public string HostKey => RelayEngine.HostKey(GroupId, Id);

        private int _closed;
        public bool Closed => Volatile.Read(ref _closed) != 0;
        /// <summary>
        /// Returns true only for the caller that flips the flag from 0 to 1.
        /// </summary>
        public bool TryClose() => Interlocked.Exchange(ref _closed, 1) == 0;
    }

    /// <summary>
    /// Session state: Active - the host accepted; Ended - closed at least once
    /// (atomically via Interlocked, so the end is handled by exactly one path).
    /// </summary>
    private sealed class Session
    {
        public Session(Peer host, Peer viewer, bool allowInput)
        {
            Host = host;
            Viewer = viewer;
            AllowInput = allowInput;
        }

        /// <summary>
        /// The first eight hex digits of a new GUID in upper case, for example "3F2A9C1B".
        /// </summary>
        public string Id { get; } = Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
        public Peer Host { get; }
        public Peer Viewer { get; }
        public bool AllowInput { get; }
        public DateTime Started { get; } = DateTime.UtcNow;
        public long HostToViewer;            // byte counter
        public long ViewerToHost;            // byte counter

        // RunContinuationsAsynchronously: completing a TCS never runs the waiting code inline on the completing thread.
        public readonly TaskCompletionSource Completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public readonly TaskCompletionSource Activated = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Cancelled on activation and on end to stop the expiry timer.
        /// </summary>
        public readonly CancellationTokenSource TimeoutCts = new();

        private int _state;                  // 0 = waiting, 1 = active, 2 = ended
        public bool IsActive => Volatile.Read(ref _state) == 1;
        public bool Ended => Volatile.Read(ref _state) == 2;
        /// <summary>
        /// Succeeds only from waiting; an ended session can never become active.
        /// </summary>
        public bool TryActivate() => Interlocked.CompareExchange(ref _state, 1, 0) == 0;
        public bool TryEnd(out bool wasActive)
        {
            // For example, ending an active session returns true with wasActive true. A second
            // call sees 2 and returns false.
            var old = Interlocked.Exchange(ref _state, 2);
            wasActive = old == 1;
            return old != 2;
        }
    }
}
