using System;
using Shared;

namespace RelayServer.Service;

public sealed record PasswordModeOption(PasswordMode Mode, string Label)
{
    /// <summary>
    /// Returns Label, so a list that shows items by ToString displays the label, not the enum
    /// value.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>A group as one line: which, until when, what the password is, whether anyone can get in.</summary>
public sealed record GroupRow(string Id, string Name, string IssuedText, string ExpiresText,
                              string PasswordText, string ListText, string UnattendedText,
                              string Status, bool Revoked)
{
    /// <summary>The certificate predates groups — there is no group record, only a name.</summary>
    public bool IsLegacy => string.Equals(Id, "legacy", StringComparison.OrdinalIgnoreCase);
}

public sealed record GroupDeviceRow(string Id, string DisplayId, string Name, string LastSeenText,
                                    bool Online, bool Blocked)
{
    /// <summary>
    /// Both texts use the lowercase yes/no strings, matching the group rows.
    /// </summary>
    public string OnlineText => (Online ? L.T("common.yesLower") : L.T("common.noLower"));
    public string BlockedText => (Blocked ? L.T("common.yesLower") : L.T("common.noLower"));
}
