using Shared;

namespace RelayServer.Service;

/// <summary>A registered device group and its certificate identities.</summary>
public sealed class CertGroup
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public DateTimeOffset IssuedAt { get; set; }
    public DateTimeOffset NotAfter { get; set; }
    public bool Revoked { get; set; }
    /// <summary>This group's relay address, printed into the member setup.</summary>
    public string? ServerAddress { get; set; }
    /// <summary>How members of the group create passwords.</summary>
    public PasswordMode PasswordMode { get; set; }
    public bool AllowUnattended { get; set; }
    public bool ListEnabled { get; set; } = true;
    /// <summary>Certificate thumbprints belonging to the group.</summary>
    public List<string> Thumbprints { get; set; } = new();

    public CertGroup Clone()
    {
        var copy = (CertGroup)MemberwiseClone();
        // MemberwiseClone shares the list, so the clone gets its own copy; edits to its
        // thumbprints never reach the original.
        copy.Thumbprints = Thumbprints.ToList();
        return copy;
    }

    /// <summary>The group's settings, built from the group itself.</summary>
    public GroupSettings ToSettings() => new(Name, PasswordMode, ListEnabled, AllowUnattended);

    /// <summary>
    /// Revocation takes precedence over expiry. A group whose NotAfter equals the current time
    /// still reads as active, because the comparison is strict.
    /// </summary>
    public string Status =>
        Revoked ? L.T("relay.group.revoked") :
        NotAfter < DateTimeOffset.Now ? L.T("relay.group.expired") :
        L.T("relay.group.active");

    public string PasswordText => PasswordMode switch
    {
        PasswordMode.Own => L.T("relay.group.pwOwn"),
        PasswordMode.Auto => L.T("relay.group.pwAuto"),
        _ => L.T("relay.group.pwNone"),
    };

    public string ListText => L.T(ListEnabled ? "relay.group.visible" : "relay.group.hidden");
    public string UnattendedText => L.T(AllowUnattended ? "common.yesLower" : "common.noLower");
    /// <summary>
    /// The date is shown in local time, so it can differ by a day from the UTC date.
    /// </summary>
    public string ExpiresText => NotAfter.LocalDateTime.ToString("yyyy-MM-dd");
}
