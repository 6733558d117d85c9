using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Shared;

namespace RelayServer.Service;

/// <summary>
/// Everything the relay window wants to know about a group or a row, derived from the
/// stored state — so it can be checked without a window attached.
/// </summary>
public static class GroupView
{
    public static IReadOnlyList<PasswordModeOption> PasswordModes { get; } =
    [
        new(PasswordMode.None, L.T("relay.group.pwNone")),
        new(PasswordMode.Own, L.T("relay.group.pwOwnOption")),
        new(PasswordMode.Auto, L.T("relay.group.pwAutoOption")),
    ];

    public static PasswordModeOption OptionFor(PasswordMode mode)
        => PasswordModes.FirstOrDefault(o => o.Mode == mode) ?? PasswordModes[0];

    public static string CertificateCount(int count)
        => L.Plural("relay.group.certCount", count);

    /// <summary>
    /// Every group the relay knows, sorted by name. When certificates without a group
    /// record are in use, a row for them comes first.
    /// </summary>
    public static IReadOnlyList<GroupRow> BuildGroupRows(IEnumerable<CertGroup> groups, int legacyCount)
    {
        var rows = new List<GroupRow>();
        // The legacy row appears only when the count is above zero. It has dashes for both dates
        // and is never marked revoked.
        if (legacyCount > 0)
            rows.Add(new GroupRow("legacy", RelayAccess.LegacyGroupName, "—", "—",
                                  L.T("relay.group.byCertificate"), L.T("relay.group.byCertificate"),
                                  L.T("common.yesLower"), CertificateCount(legacyCount), false));
        rows.AddRange(
            groups.OrderBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase)
                  .ThenBy(g => g.Id, StringComparer.OrdinalIgnoreCase)
                  .Select(g => new GroupRow(
                      g.Id, g.Name, g.IssuedAt.LocalDateTime.ToString("yyyy-MM-dd"), g.ExpiresText,
                      g.PasswordText, g.ListText, g.UnattendedText, g.Status, g.Revoked)));
        return rows;
    }

    /// <summary>One device per line, for the group being shown.</summary>
    public static IReadOnlyList<GroupDeviceRow> BuildDeviceRows(
        IEnumerable<(DeviceRecord Device, Membership Membership)> members,
        string groupId, IEnumerable<RelayPeerRow> peers)
    {
        // Devices are checked against this set by their Format.PeerId form, so a peer Id only
        // matches if it is written in that same form.
        var online = peers.Where(p => string.Equals(p.GroupId, groupId, StringComparison.OrdinalIgnoreCase))
                          .Select(p => p.Id)
                          .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return members
            .OrderBy(m => m.Device.Name, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(m => m.Device.Id, StringComparer.OrdinalIgnoreCase)
            .Select(m =>
            {
                var id = Format.PeerId(m.Device.Id);
                return new GroupDeviceRow(
                    m.Device.Id, id, m.Device.Name,
                    m.Membership.LastSeen == default ? "—" : m.Membership.LastSeen.LocalDateTime.ToString("yyyy-MM-dd HH:mm"),
                    online.Contains(id), m.Membership.Blocked);
            })
            .ToArray();
    }

    /// <summary>
    /// Choose what happens to the editor when the stored settings may have changed — no prompt.
    /// Keeps the editor when the stored state is still the one that was loaded, reloads when
    /// the editor holds no edits of its own or already matches the stored state, and reports
    /// a conflict otherwise.
    /// </summary>
    public static GroupEditorAction EditorAction(GroupSettings loaded, GroupSettings editor, GroupSettings stored)
    {
        // Order matters. If stored equals loaded, the editor is kept even if it holds edits. With
        // loaded A and stored C: editor A or C gives Reload, editor B gives Conflict.
        if (stored == loaded)
            return GroupEditorAction.Keep;
        if (editor == loaded || editor == stored)
            return GroupEditorAction.Reload;
        return GroupEditorAction.Conflict;
    }

    /// <summary>The suggested file name for a group's .pfx handout.</summary>
    public static string PfxFileName(string groupName)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Each character not allowed in a file name becomes '_'. For example "a/b" gives
        // "ZENMEVEL-grupa-a_b.pfx". A blank name gives the fallback name.
        var safe = new string(groupName.Trim().Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        return safe.Length == 0 ? "ZENMEVEL-grupa.pfx" : "ZENMEVEL-grupa-" + safe + ".pfx";
    }
}
