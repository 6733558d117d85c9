namespace Shared;

/// <summary>Wire frame types for stream channel messages.</summary>
public enum FrameType : byte
{
    /// <summary>
    /// These byte values travel on the wire. Add a new type under an unused number and keep
    /// existing numbers unchanged. The byte base type caps values at 255.
    /// </summary>
    Json        = 1,
    Screen      = 10,
    Input       = 11,
    File        = 12,
    Screenshot  = 13,
    Tunnel      = 14,
    Terminal    = 15,
    FrameAck    = 16,
    Cursor      = 17,
    /// <summary>
    /// ScreenTiles, ScreenVideo and Audio go with the Tiles, H264 and Audio names in
    /// StreamFeatures.
    /// </summary>
    ScreenTiles = 18,
    ScreenVideo = 19,
    Audio       = 20,
    PathSwitch  = 30,
    /// <summary>RelayMonitor pipe: one JSON snapshot of the relay's state.</summary>
    Snapshot    = 40,
}

/// <summary>JSON signaling and control message kinds. Extensible: add new `kind` strings freely.</summary>
public static class MessageKinds
{
    // Client <-> relay control stream
    public const string Hello             = "hello";            // client -> relay
    /// <summary>
    /// Both ends match kind strings literally, so renaming one breaks peers that still send or
    /// expect the old string.
    /// </summary>
    public const string HelloOk           = "hello-ok";         // relay -> client
    public const string RegisterDevice         = "register-device";
    public const string RegisterDeviceResponse = "register-device-response";
    public const string HostPolicy             = "host-policy";
    public const string Connect           = "connect";          // viewer -> relay: { targetDeviceId }
    public const string Incoming      = "incoming";             // relay -> host
    public const string IncomingResponse  = "incoming-response"; // host -> relay
    public const string Connected         = "connected";        // relay -> both, after accept
    public const string Failed            = "failed";            // backward compatibility (not produced by post-Hello relays)
    public const string Status            = "status";
    public const string SessionEnd        = "session-end";
    public const string Ping             = "ping";

    // Control messages (sent over the session control stream once established)
    public const string PeerListRequest      = "peer-list-request";
    public const string PeerListResponse     = "peer-list-response";
    public const string DevicePasswordRequest  = "device-password-request";    // viewer -> relay
    public const string DevicePasswordResponse  = "device-password-response";   // relay -> viewer
    public const string SetDevicePassword      = "set-device-password";    // viewer -> relay
    public const string SetDevicePasswordResponse = "set-device-password-response"; // relay -> viewer
    public const string ScreenInfo        = "screen-info";        // host -> viewer: { monitors: [...], streamCodecs: [...], streamFeatures: { tiles, frameAck, cursor, h264?, audio? } }
    public const string SelectMonitor     = "select-monitor";     // viewer -> host: { index }
    public const string SecureAttention   = "secure-attention";   // viewer -> host: ctrl+alt+del
    /// <summary>Compatibility message. New viewers choose the exact stream
    /// capabilities in viewer-options before the host emits screen traffic.</summary>
    public const string E2eHello = "e2e-hello";
    /// <summary>Direct connection candidate offer; on failure the relay path remains usable.</summary>
    public const string DirectOffer = "direct-offer";
    /// <summary>relay -> viewer: the result of the offer.
    /// The requester awaits the answer to this message before launching the probe.</summary>
    public const string DirectResult = "direct-result";
    /// <summary>relay -> host only (never to the viewer): the target's candidates and connection id,
    /// to hole-punch toward them.</summary>
    public const string DirectPunch = "direct-punch";
    public const string StreamSettings    = "stream-settings";    // viewer -> host: { quality, fps }
    /// <summary>
    /// Sent before the host emits screen traffic; the viewer chooses among the capabilities the
    /// host listed in screen-info.
    /// </summary>
    public const string ViewerOptions     = "viewer-options";     // viewer -> host: { screen, keyframeInterval?, video? }
    public const string ViewerFeatures    = "viewer-features";    // host -> viewer: { control, terminal, files, notice }
    public const string Clipboard         = "clipboard";          // viewer -> host / host -> viewer
    public const string PowerAction       = "power-action";       // viewer -> host: { action: "logoff"|"restart"|"shutdown" }
    public const string ScreenshotRequest  = "screenshot-request"; // viewer -> host
    public const string SetResolution     = "set-resolution";     // viewer -> host
    public const string HostNotice        = "host-notice";        // viewer -> host: text banner on screen

    // Reverse TCP tunnel. Viewer side listens on loopback and
    // bridges each accepted TCP connection through the already-authenticated channel;
    // the host dials target.host:target.port from its own network and sends tunnel
    // data over the FrameType.Tunnel stream channel (connIds are host-assigned).
    public const string TunnelOpen   = "tunnel-open";   // viewer -> host: { tunnelId, target:{host,port}, connIds?:[uint32] }
    /// <summary>
    /// result is a numeric code from 0 to 3. The same tunnelId as the tunnel-open it answers.
    /// </summary>
    public const string TunnelOpened = "tunnel-opened"; // host -> viewer: { tunnelId, result:0|1|2|3, message }
    /// <summary>
    /// Credit is returned only after the viewer's TCP write completes, so the local socket paces
    /// the host's sending on that connection.
    /// </summary>
    public const string TunnelAck    = "tunnel-ack";    // viewer -> host: { tunnelId, connId, credit } on viewer to TCP write completion
    public const string TunnelClose  = "tunnel-close";  // either way: { tunnelId, connId? } (absent connId = kill the whole tunnel)

    // Remote shell. One shell per device: the host accepts a second
    // terminal-open from a new channel only after closing the previous shell.
    public const string TerminalOpen   = "terminal-open";   // viewer -> host: { cwd, cols, rows }
    public const string TerminalOpened = "terminal-opened"; // host -> viewer: { configured, ready, code?, message? }
    public const string TerminalInput  = "terminal-input";  // viewer -> host: { data: base64 }
    public const string TerminalInterrupt = "terminal-interrupt"; // viewer -> host: { }, Ctrl+C console group on Windows
    public const string TerminalClose  = "terminal-close";  // either way: { }
    public const string TerminalExited = "terminal-exited"; // host -> viewer: { code, reason }

    // File browser. The host only answers within its configured roots.
    // Each operation is answered by exactly one message, correlated by opId.
    public const string FileRootsRequest     = "file-roots-request";     // viewer -> host: { }
    public const string FileRootsResponse    = "file-roots-response";    // host -> viewer: { roots:[{path,name,maxDepth}] }
    public const string FileListRequest      = "file-list-request";      // viewer -> host: { opId, path }
    /// <summary>
    /// Carries the request's opId and path so the viewer can match it. truncated marks a listing
    /// that was cut short. time may be null.
    /// </summary>
    public const string FileListResponse     = "file-list-response";     // host -> viewer: { opId, path, entries:[{name,dir,size,time:unixMs|null}],
                                                                         //                   truncated, result:0|1|2|3|4|5|6, message }
    public const string FileDownloadRequest  = "file-download-request";  // viewer -> host: { transferId, path }
    /// <summary>
    /// After this message, FrameType.File chunks for the same transferId follow.
    /// </summary>
    public const string FileDownloadStart    = "file-download-start";    // host -> viewer: { transferId, result:0|1|2|3|4|5|6, size, message } then Frame.File chunks
    public const string FileUploadRequest    = "file-upload-request";    // viewer -> host: { transferId, dir, name, size } followed by Frame.File chunks
    /// <summary>host -> viewer: { transferId, result:0|1|2|3|6, message } after creating the temporary file (or rejection).</summary>
    public const string FileUploadReady      = "file-upload-ready";
    /// <summary>viewer -> host after the last chunk; the host verifies the size and finalizes the file:
    /// host -> viewer { transferId, result, message }.</summary>
    public const string FileUploadComplete   = "file-upload-complete";
    /// <summary>
    /// Carries the final result for a transferId.
    /// </summary>
    public const string FileTransferEnd      = "file-transfer-end";      // host -> viewer: { transferId, result:0|1|2|3|4|5|6, message }
    public const string FileMkdirRequest     = "file-mkdir-request";     // viewer -> host: { opId, dir, name }
    public const string FileDeleteRequest    = "file-delete-request";    // viewer -> host: { opId, path }
    /// <summary>
    /// Answers mkdir and delete, which are matched by opId.
    /// </summary>
    public const string FileOperationResponse = "file-operation-response"; // host -> viewer: { opId, result:0|1|2|3|4|5|6, message }
    /// <summary>
    /// Only transfers can be cancelled, and they are identified by transferId. Operations matched
    /// by opId have no cancel message.
    /// </summary>
    public const string FileCancel            = "file-cancel";            // viewer -> host: { transferId }: ends a transfer in progress
}

/// <summary>Capability names advertised by a host screen stream.</summary>
public static class StreamFeatures
{
    /// <summary>Host accepts viewer-to-stream Frame.FrameAck media flow control.</summary>
    public const string FrameAck = "frame-ack";
    /// <summary>Host supports Frame.Cursor separately from primary screen media.</summary>
    public const string Cursor = "cursor";
    /// <summary>Host supports Frame.ScreenTiles as a primary stream mode.</summary>
    public const string Tiles = "tiles";
    /// <summary>Host supports Frame.ScreenVideo persistent H.264 access units.</summary>
    public const string H264 = "h264";
    /// <summary>Host may publish Frame.Audio after its mixer produces captured desktop audio.</summary>
    public const string Audio = "audio";
}
