namespace RelayServer.Service;

/// <summary>A group's settings: how its members create passwords, whether it is listed
/// and whether unattended access is allowed.</summary>
public sealed record GroupSettings(
    string Name,
    PasswordMode PasswordMode,
    bool ListEnabled,
    bool AllowUnattended);
