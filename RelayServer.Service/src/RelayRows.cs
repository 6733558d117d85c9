using Shared;

namespace RelayServer.Service;

/// Peern widoczny w sekcji Przekaźnik panelu.
public sealed record RelayPeerRow(string Id, string Name, bool IsHost, bool Busy, string Remote,
    DateTime ConnectedAt, string SessionId, string Group, string GroupId = "") {

    public string RoleText => L.T(IsHost ? "relay.role.host" : "relay.role.viewer");
    /// <summary>
    /// Unspecified-kind times are treated as UTC and shown in the server's local zone.
    /// </summary>
    public string ConnectedText => ConnectedAt.ToLocalTime().ToString("HH:mm:ss");
}

/// Sesja przekaźnika widoczna w panelu. State: waiting = peer jeszcze niepołączony.
public sealed record RelaySessionRow(
    string Id, string HostId, string HostName, string ViewerId, string ViewerName,
    DateTime Started, long HostToViewer, long ViewerToHost, string State, bool AllowInput, string Group) {
    public const string ActiveState = "active";
    public const string WaitingState = "waiting";

    public string HostToViewerText => Format.Bytes(HostToViewer);
    public string ViewerToHostText => Format.Bytes(ViewerToHost);
    /// <summary>
    /// Started must be UTC to match UtcNow. The value is recomputed on each read, so it grows while
    /// the row is shown.
    /// </summary>
    public string DurationText => Format.Duration(DateTime.UtcNow - Started);
    // Zgodność wsteczna: rozpoznajemy też starą nazwę stanu "aktywna".
    public bool IsActive => State == ActiveState || State == "aktywna";
    /// <summary>
    /// Any state not recognised as active, including unknown strings, shows as waiting.
    /// </summary>
    public string StateText => L.T(IsActive ? "relay.session.active" : "relay.session.waiting");
}
