/*
 * Runs the relay's management window. It starts the in-process relay engine or defers to an
 * installed Windows service, and lets the operator issue, renew, revoke and delete certificate
 * groups, block devices within a group, and manage legacy issued certificates. A 700 ms dispatcher
 * timer calls Refresh. Refresh takes peers, sessions and byte totals from a monitor snapshot when
 * one arrived in the last five seconds, and otherwise from the local engine. It rebuilds grids
 * only when a signature string changes and feeds a two-line traffic chart. The CA, access and
 * engine objects are shared by every handler and are replaced together once the service store is
 * adopted after installing the service.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using RelayServer.Service;
using Shared;
using ServiceControllerStatus = System.ServiceProcess.ServiceControllerStatus;

namespace RelayServer;

public partial class MainWindow : Window
{
    /// <summary>
    /// Upper bound in days for group validity. TryParseDays accepts 1 to this value, and the same
    /// number is passed to the issue dialog and the renew prompt.
    /// </summary>
    private const int MaxValidityDays = 3650;

    /// <summary>与列表里加载到编辑框的内容做比对——判断放在手上的副本有没有被碰过。</summary>
    private string? _editorGroupId;
    /// <summary>
    /// Baseline captured by LoadEditor. UpdateGroupDetails and SaveGroup_Click compare it with the
    /// editor's current content and the stored group to choose reload, keep or conflict. While it
    /// is null, or while _editorGroupId names another group, the editor is simply reloaded.
    /// </summary>
    private GroupSettings? _editorLoaded;
    /// <summary>
    /// Samples kept per chart line. At one sample per 700 ms tick this is roughly 84 seconds of
    /// history, and BuildPoints spaces points as if the buffer were full.
    /// </summary>
    private const int ChartSamples = 120;

    /// <summary>
    /// Not readonly because SwitchToServiceStore replaces all three with objects opened on the
    /// service's data directory, and every handler reads them afresh.
    /// </summary>
    private RelayCertificateAuthority _ca;
    private RelayAccess _access;
    private RelayEngine _engine;
    /// <summary>
    /// Bound to GroupsGrid. RefreshGroups clears and refills it only when the newly built rows
    /// differ, so the selected row object survives unchanged ticks.
    /// </summary>
    private readonly ObservableCollection<GroupRow> _groupRows = new();
    private readonly ObservableCollection<GroupDeviceRow> _deviceRows = new();

    /// <summary>
    /// 手抄的公网地址。留空等于认定"没有公网入口"。
    /// </summary>
    private string _publicAddress = "";

    /// <summary>
    /// 托管设备上文导出的那张表。组设备状态变了得和这张表缝上，所以缓存在这里——
    /// 而不是让 RefreshDevices 自己去要：RefreshDevices 可能先跑（切组、按钮），
    /// 那一刻 peers 还是旧的或者没有。
    /// </summary>
    private IReadOnlyList<RelayPeerRow> _lastPeers = Array.Empty<RelayPeerRow>();
    /// <summary>
    /// These collections back their grids. Refresh replaces their content only when the matching
    /// signature string changes.
    /// </summary>
    private readonly ObservableCollection<RelayPeerRow> _peerRows = new();
    private readonly ObservableCollection<RelaySessionRow> _sessionRows = new();
    private readonly ObservableCollection<IssuedCert> _issuedRows = new();
    /// <summary>
    /// Log lines shown in LogList. AppendLog drops the oldest entries beyond 1000.
    /// </summary>
    private readonly ObservableCollection<string> _log = new();
    /// <summary>
    /// Drives Refresh every 700 ms on the UI thread.
    /// </summary>
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Hides the notice bar after 8 seconds. ShowNotice starts it only for non-error notices.
    /// </summary>
    private readonly DispatcherTimer _noticeTimer;
    /// <summary>
    /// Rate histories in bytes per second for each direction. PushChartSample trims each to
    /// ChartSamples entries.
    /// </summary>
    private readonly List<double> _downSamples = new();
    private readonly List<double> _upSamples = new();
    /// <summary>
    /// Time and byte totals of the previous rate sample. Refresh divides the growth in totals by
    /// the elapsed seconds.
    /// </summary>
    private DateTime _lastSampleAt = DateTime.UtcNow;
    /// <summary>
    /// Vertical scale of the chart, never below 1024, so near-idle traffic is not stretched to full
    /// height.
    /// </summary>
    private double _maxSample = 1024;
    private long _lastHostToViewer;
    private long _lastViewerToHost;

    /// <summary>
    /// Last signature shown in each grid. An equal signature means the grid is not cleared and
    /// refilled on that tick.
    /// </summary>
    private string _peerSignature = string.Empty;
    private string _sessionSignature = string.Empty;
    private string _issuedSignature = string.Empty;
    /// <summary>
    /// Install state last seen by RefreshServiceUi. A change triggers UpdateServerState so the
    /// start button and port box follow it.
    /// </summary>
    private bool _serviceInstalled;
    /// <summary>
    /// Set once OnClosing has stopped the engine, so the re-posted Close call is allowed through.
    /// </summary>
    private bool _relayStopped;
    /// <summary>
    /// Throttle for RefreshServiceUi, which queries the service at most once per second.
    /// </summary>
    private DateTime _lastServiceCheck = DateTime.MinValue;

    /// <summary>
    /// Receives snapshots from a separately running listener. It is disposed in OnClosing.
    /// </summary>
    private readonly RelayMonitorClient _monitor;
    // 两个线程都摸：监视器的线程写、这边的刷新读，所以别用 readonly、别做成属性——
    // 字段上才能加内存屏障。
    private RelayMonitorSnapshot? _remoteSnapshot;
    /// <summary>
    /// Highest log sequence already appended from the remote listener. It is only meaningful
    /// together with _remoteInstanceId.
    /// </summary>
    private long _lastRemoteLogSequence;
    /// <summary>
    /// Identifies which listener the sequence watermark belongs to. An empty string matches no real
    /// instance, so the first snapshot resets the watermark.
    /// </summary>
    private string _remoteInstanceId = string.Empty;

    /// <summary>
    /// Binds the grids, fills the CA info lines, subscribes to engine logs and starts the monitor
    /// and refresh timer. Service status, saved settings and auto-start are deferred to the Loaded
    /// event.
    /// </summary>
    public MainWindow(RelayCertificateAuthority ca, RelayAccess access,
        RelayEngine engine)
    {
        InitializeComponent();
        WindowTheme.ApplyDarkTitleBar(this);
        _ca = ca;
        _access = access;
        _engine = engine;

        // 监视器先开着：管理器先启动的时候它连不上、会等；
        // 监听器比它先退的时候这边的连接断了、它会接着连。
        _monitor = new RelayMonitorClient();
        // The handler only stores the latest snapshot with a volatile write. No control is touched
        // from the monitor's thread, and the UI thread picks it up in FreshRemoteSnapshot.
        _monitor.SnapshotReceived += snapshot => Volatile.Write(ref _remoteSnapshot, snapshot);
        _monitor.Start();
        PeersGrid.ItemsSource = _peerRows;
        SessionsGrid.ItemsSource = _sessionRows;
        IssuedGrid.ItemsSource = _issuedRows;
        LogList.ItemsSource = _log;

        // The range [..16] on RelayFingerprint needs at least 16 characters, or it throws.
        CaSubjectText.Text = L.T("relay.ui.caSubject", ("subject", _ca.Ca.Subject));
        CaFingerprintText.Text = L.T("relay.ui.caFingerprint", ("fingerprint", _ca.CaFingerprint));
        CaValidityText.Text = L.T("relay.ui.caValidity",
            ("date", _ca.Ca.NotAfter.ToString("yyyy-MM-dd")),
            ("fingerprint", _ca.RelayFingerprint[..16]));
        DataFolderText.Text = L.T("relay.ui.dataFolder", ("dir", _ca.DataDirectory));

        // Engine log events may be raised off the UI thread. OnEngineLog passes through AppendLog,
        // which marshals to the dispatcher.
        _engine.Log += OnEngineLog;
        RefreshIssued();
        InitGroups();
        // Service status, settings and auto-start run once the window is loaded. AutoStart may
        // show notices and reads controls filled here.
        Loaded += (_, _) =>
        {
            RefreshServiceUi();
            AutoStart();
            UpdateServerState();
        };

        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
        _timer.Tick += (_, _) => Refresh();
        _timer.Start();

        // Created stopped. ShowNotice decides whether to start it.
        _noticeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
        _noticeTimer.Tick += (_, _) => HideNotice();
    }

    /// <summary>
    /// Binds the group and device grids and the password mode choices, then loads the groups once.
    /// </summary>
    private void InitGroups()
    {
        GroupsGrid.ItemsSource = _groupRows;
        DevicesGrid.ItemsSource = _deviceRows;
        EditPasswordCombo.ItemsSource = GroupView.PasswordModes;
        RefreshGroups();
    }

    private GroupRow? SelectedGroup => GroupsGrid.SelectedItem as GroupRow;

    /// <summary>
    /// Rebuilds the group list and keeps a selection. The requested id wins, then the current
    /// selection, then the first row. For example, RefreshGroups(group.Id) after issuing selects
    /// the new group, and an id with no matching row falls back to the first row.
    /// </summary>
    private void RefreshGroups(string? select = null)
    {
        var rows = GroupView.BuildGroupRows(_access.AllGroups(), _ca.Issued.Count);
        var keep = select ?? SelectedGroup?.Id;
        // Comparison uses the row type's equality. When nothing changed, the collection and its
        // selected instance are left untouched.
        if (!rows.SequenceEqual(_groupRows))
        {
            _groupRows.Clear();
            foreach (var row in rows) _groupRows.Add(row);
        }

        var target = _groupRows.FirstOrDefault(r => SameId(r.Id, keep)) ?? _groupRows.FirstOrDefault();
        // No groups at all: both cards are hidden, the editor session is dropped and the device
        // list is emptied.
        if (target is null)
        {
            LegacyCard.Visibility = Visibility.Collapsed;
            GroupDetailsCard.Visibility = Visibility.Collapsed;
            _editorGroupId = null;
            if (_deviceRows.Count > 0) _deviceRows.Clear();
            return;
        }
        // Setting SelectedItem raises SelectionChanged, whose handler runs UpdateGroupDetails, so
        // returning here avoids running it twice.
        if (!ReferenceEquals(GroupsGrid.SelectedItem, target))
        {
            GroupsGrid.SelectedItem = target;
            return;
        }
        // The same row is still selected, which happens on every tick while the groups tab is
        // open, so details are refreshed in place.
        UpdateGroupDetails();
    }

    private void GroupsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection becomes null while the grid is cleared. There is nothing to show until a row
        // is selected again.
        if (SelectedGroup is null) return;
        UpdateGroupDetails();
    }

    /// <summary>
    /// Shows either the legacy card or the details of the selected group. Because this runs on
    /// every refresh tick, the editor is reloaded only when it belongs to another group, has no
    /// baseline, or EditorAction returns Reload. On Conflict the operator's typing stays and the
    /// conflict text is shown.
    /// </summary>
    private void UpdateGroupDetails()
    {
        var row = SelectedGroup;
        if (row is null) return;

        LegacyCard.Visibility = row.IsLegacy ? Visibility.Visible : Visibility.Collapsed;
        GroupDetailsCard.Visibility = row.IsLegacy ? Visibility.Collapsed : Visibility.Visible;
        // Legacy rows have no editor or device list, so the editor session is dropped.
        if (row.IsLegacy)
        {
            _editorGroupId = null;
            if (_deviceRows.Count > 0) _deviceRows.Clear();
            return;
        }

        var group = _access.FindGroup(row.Id);
        // The group vanished between building the list and this lookup. The details are left as
        // they were.
        if (group is null) return;

        var action = SameId(_editorGroupId, group.Id) && _editorLoaded is not null
            ? GroupView.EditorAction(_editorLoaded, ReadEditor(), group.ToSettings())
            : GroupEditorAction.Reload;
        if (action == GroupEditorAction.Reload)
            LoadEditor(group);
        EditorConflictText.Visibility = action == GroupEditorAction.Conflict ? Visibility.Visible : Visibility.Collapsed;

        GroupDetailsTitle.Text = L.T("relay.group.detailsTitle", ("name", group.Name));
        GroupDetailsInfo.Text = L.T("relay.group.detailsInfo",
            ("id", group.Id),
            ("status", group.Status),
            ("date", group.ExpiresText),
            ("address", string.IsNullOrEmpty(group.ServerAddress) ? L.T("relay.group.noAddress") : group.ServerAddress));
        RevokeGroupButton.Content = L.T(group.Revoked ? "relay.legacy.restore" : "relay.ui.revoke");
        RenewGroupButton.IsEnabled = !group.Revoked;
        RefreshDevices();
    }

    /// <summary>
    /// Copies the group into the editor and records it as the baseline. It hides the conflict text
    /// because the editor and the store now agree.
    /// </summary>
    private void LoadEditor(CertGroup group)
    {
        _editorGroupId = group.Id;
        _editorLoaded = group.ToSettings();
        EditGroupNameBox.Text = group.Name;
        EditPasswordCombo.SelectedItem = GroupView.OptionFor(group.PasswordMode);
        EditListCheck.IsChecked = group.ListEnabled;
        EditUnattendedCheck.IsChecked = group.AllowUnattended;
        EditorConflictText.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// The name is trimmed, so a whitespace-only name reads as empty. With no password option
    /// selected, the mode falls back to the enum's default value.
    /// </summary>
    private GroupSettings ReadEditor()
        => new(EditGroupNameBox.Text.Trim(),
            (EditPasswordCombo.SelectedItem as PasswordModeOption)?.Mode ?? default,
            EditListCheck.IsChecked == true,
            EditUnattendedCheck.IsChecked == true);

    /// <summary>
    /// Combines the group's members with _lastPeers, so online state comes from whichever source
    /// the last Refresh used. The grid is refilled only when the rows differ, and the previously
    /// selected device is reselected by id.
    /// </summary>
    private void RefreshDevices()
    {
        var group = SelectedGroup;
        if (group is null || group.IsLegacy) return;

        var rows = GroupView.BuildDeviceRows(_access.GroupMembers(group.Id), group.Id, _lastPeers);
        if (rows.SequenceEqual(_deviceRows)) return;

        var keep = (DevicesGrid.SelectedItem as GroupDeviceRow)?.Id;
        _deviceRows.Clear();
        foreach (var row in rows) _deviceRows.Add(row);
        // Null when the previously selected device is gone, which clears the selection.
        DevicesGrid.SelectedItem = _deviceRows.FirstOrDefault(r => SameId(r.Id, keep));
        UpdateDeviceButtons();
    }

    private void DevicesGrid_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateDeviceButtons();

    /// <summary>
    /// Enables the block button only with a device selected. Its label shows unblock for an already
    /// blocked device.
    /// </summary>
    private void UpdateDeviceButtons()
    {
        var device = DevicesGrid.SelectedItem as GroupDeviceRow;
        BlockDeviceButton.IsEnabled = device is not null;
        BlockDeviceButton.Content = L.T(device is not null && device.Blocked ? "relay.ui.unblock" : "relay.ui.block");
    }

    /// <summary>
    /// Creates a group from the dialog, persists the public address with the current port, then
    /// offers to save the group's PFX. A creation failure stops before anything is saved. A save
    /// failure is only reported, because the group already exists and can be exported later.
    /// </summary>
    private void IssueGroup_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new IssueGroupWindow(_publicAddress, MaxValidityDays) { Owner = this };
        if (dialog.ShowDialog() != true || dialog.Settings is not { } settings) return;

        var days = dialog.Days;
        var address = dialog.PublicAddress;
        // Kept in memory before creation is attempted, so the next issue dialog is prefilled with
        // it even if creation fails.
        _publicAddress = address;

        CertGroup group;
        try
        {
            group = _access.CreateGroup(settings, days, address);
        }
        catch (Exception ex)
        {
            ShowNotice(L.T("relay.group.issueFailed") + " " + ex.Message, NoticeKind.Error);
            return;
        }

        // An unparsable port box falls back to the default port, so the public address is still
        // written.
        SaveSettings(int.TryParse(PortBox.Text.Trim(), out var port) ? port : RelaySettingsFile.DefaultPort);
        AppendLog($"{DateTime.Now:HH:mm:ss}  " + L.T("relay.group.log.issued",
            ("name", group.Name), ("id", group.Id), ("date", group.ExpiresText)));
        RefreshGroups(group.Id);

        // An empty address gets its own note, telling the operator the certificate carries no
        // address.
        var addressNote = address.Length == 0
            ? L.T("relay.group.certNoAddress")
            : L.T("relay.group.certAddress", ("address", address));
        var saveLater = L.T("relay.group.saveLater") + " " + addressNote;
        try
        {
            var file = SaveGroupPfx(group, L.T("relay.group.saveTitle"));
            var message = file is not null
                ? L.T("relay.group.issuedSaved", ("name", group.Name), ("file", file)) + " " + addressNote
                : L.T("relay.group.issued", ("name", group.Name)) + " " + saveLater;
            ShowNotice(message, NoticeKind.Success);
            if (file is not null)
                AppendLog($"{DateTime.Now:HH:mm:ss}  " + L.T("relay.group.log.saved", ("name", group.Name), ("file", file)));
        }
        catch (Exception ex)
        {
            ShowNotice(L.T("relay.group.issuedNotSaved", ("name", group.Name)) + " " + ex.Message + " " + saveLater, NoticeKind.Error);
        }
    }

    /// <summary>
    /// Writes the editor's settings to the selected group after validating the name. If the stored
    /// group changed since the editor was loaded in a conflicting way, the operator must confirm.
    /// Answering no discards the local edits by reloading the editor from the store.
    /// </summary>
    private void SaveGroup_Click(object sender, RoutedEventArgs e)
    {
        var row = SelectedGroup;
        if (row is null || row.IsLegacy) return;

        var settings = ReadEditor();
        var name = settings.Name;
        var passwordMode = settings.PasswordMode;
        if (name.Length == 0)
        {
            ShowNotice(L.T("relay.issue.enterName"), NoticeKind.Error);
            return;
        }

        var group = _access.FindGroup(row.Id);
        if (group is null)
        {
            ShowNotice(L.T("relay.group.deleted"), NoticeKind.Error);
            return;
        }

        if (_editorLoaded is not null &&
            GroupView.EditorAction(_editorLoaded, settings, group.ToSettings()) == GroupEditorAction.Conflict &&
            MessageDialog.Show(this, L.T("relay.group.conflictConfirm", ("name", group.Name)),
                "ZENMEVEL Relay", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            LoadEditor(group);
            return;
        }

        try
        {
            _access.UpdateGroup(row.Id, settings);
            AppendLog($"{DateTime.Now:HH:mm:ss}  " + L.T("relay.group.log.settings",
                ("name", name),
                ("password", GroupView.OptionFor(passwordMode).Label),
                ("list", L.T(settings.ListEnabled ? "relay.group.visible" : "relay.group.hidden")),
                ("unattended", L.T(settings.AllowUnattended ? "common.yesLower" : "common.noLower"))));
            ShowNotice(L.T("relay.group.settingsSaved", ("name", name)), NoticeKind.Success);
            // Clearing the editor id makes the next UpdateGroupDetails reload from the store, so
            // the new baseline is what was actually saved.
            _editorGroupId = null;
            RefreshGroups(row.Id);
        }
        catch (Exception ex)
        {
            ShowNotice(L.T("relay.group.settingsFailed") + " " + ex.Message, NoticeKind.Error);
        }
    }

    /// <summary>
    /// Exports the selected group's PFX. A cancelled dialog shows nothing, and export errors are
    /// reported as a notice.
    /// </summary>
    private void ExportGroupPfx_Click(object sender, RoutedEventArgs e)
    {
        var row = SelectedGroup;
        if (row is null || row.IsLegacy) return;
        var group = _access.FindGroup(row.Id);
        if (group is null) return;

        try
        {
            if (SaveGroupPfx(group, L.T("relay.group.saveTitle")) is not null)
                ShowNotice(L.T("relay.group.pfxSaved", ("name", group.Name)), NoticeKind.Success);
        }
        catch (Exception ex)
        {
            ShowNotice(L.T("relay.ui.saveFailed") + " " + ex.Message, NoticeKind.Error);
        }
    }

    /// <summary>
    /// Asks for a day count, prefilled with 365, renews the group, then offers to save the new PFX.
    /// TryParseDays reports an invalid count itself, and nothing is renewed in that case.
    /// </summary>
    private void RenewGroup_Click(object sender, RoutedEventArgs e)
    {
        var row = SelectedGroup;
        if (row is null || row.IsLegacy) return;

        var prompt = new PromptWindow(L.T("relay.group.renewPrompt", ("name", row.Name), ("max", MaxValidityDays)), "365")
        {
            Owner = this
        };
        if (prompt.ShowDialog() != true) return;
        if (!TryParseDays(prompt.Value, out var days)) return;

        CertGroup group;
        try
        {
            group = _access.RenewGroup(row.Id, days);
        }
        catch (Exception ex)
        {
            ShowNotice(L.T("relay.group.renewFailed") + " " + ex.Message, NoticeKind.Error);
            return;
        }

        AppendLog($"{DateTime.Now:HH:mm:ss}  " + L.T("relay.group.log.renewed",
            ("name", group.Name), ("id", group.Id), ("date", group.ExpiresText)));
        RefreshGroups(group.Id);

        var renewed = L.T("relay.group.renewed", ("name", group.Name), ("date", group.ExpiresText)) + " ";
        var membersInfo = L.T("relay.group.membersInfo");
        try
        {
            var file = SaveGroupPfx(group, L.T("relay.group.renewSaveTitle"));
            ShowNotice(renewed + (file is not null
                    ? L.T("relay.group.renewSaved", ("file", file))
                    : L.T("relay.group.renewSaveLater")) + " " + membersInfo,
                NoticeKind.Success);
        }
        catch (Exception ex)
        {
            ShowNotice(renewed + L.T("relay.group.saveFileFailed", ("error", ex.Message)), NoticeKind.Error);
        }
    }

    /// <summary>
    /// Toggles between revoke and restore from the row's current state. Only revoking uses the
    /// warning icon.
    /// </summary>
    private void RevokeGroup_Click(object sender, RoutedEventArgs e)
    {
        var row = SelectedGroup;
        if (row is null || row.IsLegacy) return;

        var revoke = !row.Revoked;
        var question = revoke
            ? L.T("relay.group.revokeConfirm", ("name", row.Name))
            : L.T("relay.group.restoreConfirm", ("name", row.Name));
        if (MessageDialog.Show(this, question, "ZENMEVEL Relay", MessageBoxButton.YesNo,
                revoke ? MessageBoxImage.Warning : MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        try
        {
            if (revoke) _access.RevokeGroup(row.Id);
            else _access.RestoreGroup(row.Id);
            AppendLog($"{DateTime.Now:HH:mm:ss}  " + L.T(revoke ? "relay.group.log.revoked" : "relay.group.log.restored",
                ("name", row.Name)));
            RefreshGroups(row.Id);
        }
        catch (Exception ex)
        {
            ShowNotice(L.T("relay.group.stateFailed") + " " + ex.Message, NoticeKind.Error);
        }
    }

    /// <summary>
    /// Deletes after confirmation, then drops the editor session so nothing refers to the removed
    /// id. RefreshGroups("legacy") selects a row with that id if one exists, else the first row.
    /// </summary>
    private void DeleteGroup_Click(object sender, RoutedEventArgs e)
    {
        var row = SelectedGroup;
        if (row is null || row.IsLegacy) return;

        if (MessageDialog.Show(this, L.T("relay.group.deleteConfirm", ("name", row.Name)),
                "ZENMEVEL Relay", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        try
        {
            _access.DeleteGroup(row.Id);
            AppendLog($"{DateTime.Now:HH:mm:ss}  " + L.T("relay.group.log.deleted", ("name", row.Name), ("id", row.Id)));
            _editorGroupId = null;
            RefreshGroups("legacy");
        }
        catch (Exception ex)
        {
            ShowNotice(L.T("relay.group.deleteFailed") + " " + ex.Message, NoticeKind.Error);
        }
    }

    /// <summary>
    /// Only blocking asks for confirmation, and unblocking is applied at once. Afterwards only the
    /// device list is rebuilt, not the group list.
    /// </summary>
    private void BlockDevice_Click(object sender, RoutedEventArgs e)
    {
        var group = SelectedGroup;
        if (group is null || group.IsLegacy) return;
        if (DevicesGrid.SelectedItem is not GroupDeviceRow device) return;

        var block = !device.Blocked;
        if (block && MessageDialog.Show(this,
                L.T("relay.group.blockConfirm", ("id", device.DisplayId), ("name", device.Name), ("group", group.Name)),
                "ZENMEVEL Relay", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        try
        {
            if (block) _access.BlockDevice(group.Id, device.Id);
            else _access.UnblockDevice(group.Id, device.Id);
            AppendLog($"{DateTime.Now:HH:mm:ss}  " + L.T(block ? "relay.group.log.blocked" : "relay.group.log.unblocked",
                ("id", device.DisplayId), ("name", device.Name), ("group", group.Name)));
            RefreshDevices();
        }
        catch (Exception ex)
        {
            ShowNotice(L.T("relay.group.blockFailed") + " " + ex.Message, NoticeKind.Error);
        }
    }

    /// <summary>
    /// Returns the chosen path, or null when the dialog is cancelled. Export exceptions propagate
    /// to the caller, which words the error itself.
    /// </summary>
    private string? SaveGroupPfx(CertGroup group, string title)
    {
        var dialog = new SaveFileDialog
        {
            Title = title,
            FileName = GroupView.PfxFileName(group.Name),
            Filter = L.T("relay.group.pfxFilter"),
            DefaultExt = ".pfx"
        };
        if (dialog.ShowDialog(this) != true) return null;
        _access.ExportGroupPfx(group.Id, dialog.FileName);
        return dialog.FileName;
    }

    /// <summary>
    /// Accepts a trimmed integer from 1 to MaxValidityDays. For example, "0" or "4000" fail and
    /// show the range notice before returning false.
    /// </summary>
    private bool TryParseDays(string text, out int days)
    {
        if (int.TryParse(text.Trim(), out days) && days is >= 1 and <= MaxValidityDays)
            return true;
        ShowNotice(L.T("relay.issue.badDays", ("max", MaxValidityDays)), NoticeKind.Error);
        return false;
    }

    /// <summary>
    /// Ordinal comparison that ignores case. Two nulls compare equal.
    /// </summary>
    private static bool SameId(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private static string DeleteTooltip => L.T("relay.legacy.deleteTip");

    /// <summary>
    /// Reloads the CA index and rebuilds the legacy grid newest first. It stores the signature so
    /// RefreshIssuedIfChanged can skip unchanged ticks, and restores the selection by id,
    /// defaulting to the current one.
    /// </summary>
    private void RefreshIssued(string? selectId = null)
    {
        _ca.Refresh();
        selectId ??= (IssuedGrid.SelectedItem as IssuedCert)?.Id;

        var certs = _ca.Issued.OrderByDescending(c => c.IssuedAt).ToArray();
        _issuedRows.Clear();
        foreach (var cert in certs) _issuedRows.Add(cert);
        _issuedSignature = IssuedSignature(certs);
        ShowLegacyFault();

        IssuedGrid.SelectedItem = _issuedRows.FirstOrDefault(c =>
            string.Equals(c.Id, selectId, StringComparison.OrdinalIgnoreCase));
        UpdateIssuedButtons();
    }

    /// <summary>
    /// Runs every tick. The index is reloaded and the fault text updated, but rows are rebuilt only
    /// when the signature differs.
    /// </summary>
    private void RefreshIssuedIfChanged()
    {
        _ca.Refresh();
        ShowLegacyFault();
        if (IssuedSignature(_ca.Issued) == _issuedSignature) return;
        RefreshIssued();
    }

    private void ShowLegacyFault()
        => LegacyFaultText.Visibility = _ca.IndexFaulted ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Sorted by id, so the signature does not depend on the order Issued returns. Any change to
    /// id, name, revocation, password, visibility or expiry produces a different string and
    /// triggers a rebuild.
    /// </summary>
    private static string IssuedSignature(IEnumerable<IssuedCert> certs)
        => string.Join(";", certs
            .OrderBy(c => c.Id, StringComparer.OrdinalIgnoreCase)
            .Select(c => $"{c.Id}|{c.Name}|{c.Revoked}|{c.RequiresPassword}|{c.VisibleInList}|{c.NotAfter:O}"));

    /// <summary>
    /// Saves the selected legacy certificate as a PFX named after its display id. Failures become
    /// an error notice.
    /// </summary>
    private void ExportPfx_Click(object sender, RoutedEventArgs e)
    {
        if (IssuedGrid.SelectedItem is not IssuedCert cert) return;

        var dialog = new SaveFileDialog
        {
            Title = L.T("relay.legacy.saveTitle"),
            FileName = "ZENMEVEL-" + cert.DisplayId + ".pfx",
            Filter = L.T("relay.group.pfxFilter"),
            DefaultExt = ".pfx"
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            _ca.ExportPfx(cert, dialog.FileName);
            ShowNotice(L.T("relay.legacy.saved", ("id", cert.DisplayId)), NoticeKind.Success);
        }
        catch (Exception ex)
        {
            ShowNotice(L.T("relay.ui.saveFailed") + " " + ex.Message, NoticeKind.Error);
        }
    }

    /// <summary>
    /// RefreshIssued runs even after a failure, so the grid shows whatever state the store is in.
    /// </summary>
    private void Revoke_Click(object sender, RoutedEventArgs e)
    {
        if (IssuedGrid.SelectedItem is not IssuedCert cert) return;

        var revoke = !cert.Revoked;
        var question = revoke
            ? L.T("relay.legacy.revokeConfirm", ("id", cert.DisplayId), ("name", cert.Name))
            : L.T("relay.legacy.restoreConfirm", ("id", cert.DisplayId), ("name", cert.Name));
        if (MessageDialog.Show(this, question, "ZENMEVEL Relay", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        try
        {
            _ca.Revoke(cert.Id, revoke);
            AppendLog(L.T(revoke ? "relay.legacy.logRevoked" : "relay.legacy.logRestored", ("id", cert.DisplayId)));
        }
        catch (Exception ex)
        {
            ShowNotice(L.T("relay.legacy.stateFailed") + " " + ex.Message, NoticeKind.Error);
        }
        RefreshIssued(cert.Id);
    }

    /// <summary>
    /// Removal is allowed only when CanRemoveFromList permits it at the current time. Otherwise the
    /// expiry tooltip text is shown as an error. The grid is reloaded even when deletion throws.
    /// </summary>
    private void DeleteCert_Click(object sender, RoutedEventArgs e)
    {
        if (IssuedGrid.SelectedItem is not IssuedCert cert) return;

        if (!cert.CanRemoveFromList(DateTimeOffset.Now))
        {
            ShowNotice(RevokedTooltip(cert), NoticeKind.Error);
            return;
        }

        var question = L.T("relay.legacy.removeConfirm", ("id", cert.DisplayId), ("name", cert.Name));
        if (MessageDialog.Show(this, question, "ZENMEVEL Relay", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        try
        {
            _ca.Delete(cert.Id);
        }
        catch (Exception ex)
        {
            ShowNotice(L.T("relay.legacy.removeFailed") + " " + ex.Message, NoticeKind.Error);
        }
        RefreshIssued();
    }

    private void IssuedGrid_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateIssuedButtons();

    /// <summary>
    /// Export and revoke need any selection. Delete also needs CanRemoveFromList, and its tooltip
    /// explains the expiry date when removal is refused.
    /// </summary>
    private void UpdateIssuedButtons()
    {
        var cert = IssuedGrid.SelectedItem as IssuedCert;
        ExportPfxButton.IsEnabled = cert is not null;
        RevokeButton.IsEnabled = cert is not null;
        var canRemove = cert?.CanRemoveFromList(DateTimeOffset.Now) ?? false;
        DeleteButton.IsEnabled = canRemove;
        DeleteButton.ToolTip = cert is not null && !canRemove ? RevokedTooltip(cert) : DeleteTooltip;
        if (cert is not null)
            RevokeButton.Content = L.T(cert.Revoked ? "relay.legacy.restore" : "relay.ui.revoke");
    }

    private static string RevokedTooltip(IssuedCert cert)
        => L.T("relay.legacy.revokedTip", ("date", cert.ExpiresText));

    /// <summary>
    /// 打开就把中继器跑起来：服务装过就指望它跑着、没装就自己开。
    /// 端口用上次的、头一回没有就用默认。
    /// </summary>
    private void AutoStart()
    {
        // Read from the settings file in the current data directory. When the service is
        // installed, UpdateServerState later replaces the box with the service's port.
        var (port, publicAddress) = LoadSettings();
        PortBox.Text = port.ToString();
        _publicAddress = publicAddress;
        LanguageCombo.ItemsSource = LanguageChoice.Options
            .Select(o => new LanguageOption(o.Code, o.Name)).ToList();
        // With no saved language this is the empty code, which selects the default option.
        LanguageCombo.SelectedValue = RelaySettingsFile.ReadLanguage(_ca.DataDirectory) ?? "";

        // With the service installed, no local engine is started. Live data then arrives through
        // the monitor.
        if (ServiceManager.IsInstalled())
        {
            AppendLog(L.T("relay.log.runsAsService"));
            AppendLog(L.T("relay.log.serviceStore", ("dir", _ca.DataDirectory)));
            UpdateServerState();
            return;
        }
        try
        {
            // A failed start is logged and shown, and the window stays usable with the relay
            // stopped.
            _engine.Start(port);
        }
        catch (Exception ex)
        {
            AppendLog(L.T("relay.log.startFailed", ("port", port), ("error", ex.Message)));
            ShowNotice(L.T("relay.ui.cantStart", ("port", port)) + " " + ex.Message, NoticeKind.Error);
        }
        UpdateServerState();
    }

    /// <summary>
    /// Stops the engine when it is running. Otherwise it checks the port is 1 to 65535, starts, and
    /// saves the port. The button stays disabled across the await, and the finally block re-enables
    /// it and refreshes state on every path, including the early returns.
    /// </summary>
    private async void ToggleServer_Click(object sender, RoutedEventArgs e)
    {
        ToggleServerButton.IsEnabled = false;
        try
        {
            if (_engine.Running)
            {
                await _engine.StopAsync();
                return;
            }

            if (!int.TryParse(PortBox.Text.Trim(), out var port) || port is < 1 or > 65535)
            {
                ShowNotice(L.T("relay.ui.badPort"), NoticeKind.Error);
                return;
            }
            try
            {
                _engine.Start(port);
                // The port is saved only after a successful start.
                SaveSettings(port);
            }
            catch (Exception ex)
            {
                ShowNotice(L.T("relay.ui.cantStart", ("port", port)) + "\n" + ex.Message, NoticeKind.Error);
            }
        }
        finally
        {
            ToggleServerButton.IsEnabled = true;
            UpdateServerState();
        }
    }

    private (int Port, string PublicAddress) LoadSettings()
        => (RelaySettingsFile.ReadPort(_ca.DataDirectory),
            RelaySettingsFile.ReadPublicAddress(_ca.DataDirectory));

    /// <summary>
    /// Ignored before the window is loaded, and when the choice equals the saved value. That
    /// comparison also keeps AutoStart's initial assignment from writing the file.
    /// </summary>
    private void LanguageCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded || LanguageCombo.SelectedValue is not string code ||
            code == (RelaySettingsFile.ReadLanguage(_ca.DataDirectory) ?? ""))
            return;

        try
        {
            RelaySettingsFile.Update(_ca.DataDirectory, settings => settings["language"] = code);
            ShowNotice(L.T("settings.language.restart"), NoticeKind.Info);
        }
        catch (Exception ex)
        {
            ShowNotice(ex.Message, NoticeKind.Error);
        }
    }

    /// <summary>
    /// Writes the port and the remembered public address. A failure is both logged and shown,
    /// because it can happen during issuing as well as starting.
    /// </summary>
    private void SaveSettings(int port)
    {
        // 写回原文件、只改这两个键：文件里其余的键要原样留着。
        try
        {
            RelaySettingsFile.Update(_ca.DataDirectory, settings =>
            {
                settings["port"] = port;
                settings["publicAddress"] = _publicAddress;
            });
        }
        catch (Exception ex)
        {
            AppendLog($"{DateTime.Now:HH:mm:ss}  " + L.T("relay.ui.saveFailed") + " " + ex.Message);
            ShowNotice(L.T("relay.ui.saveFailed") + " " + ex.Message, NoticeKind.Error);
        }
    }

    private enum NoticeKind { Info, Success, Error }

    /// <summary>
    /// Shows the message with a colour resource per kind. FindResource throws if Good, Bad or
    /// Accent is missing from the resources.
    /// </summary>
    private void ShowNotice(string message, NoticeKind kind = NoticeKind.Info)
    {
        NoticeText.Text = message.Trim();
        var brush = (Brush)FindResource(kind switch
        {
            NoticeKind.Success => "Good",
            NoticeKind.Error => "Bad",
            _ => "Accent"
        });
        NoticeDot.Fill = brush;
        NoticeBar.BorderBrush = brush;
        NoticeBar.Visibility = Visibility.Visible;

        // 默认 8 秒自动走，错误的不自动走
        _noticeTimer.Stop();
        // Errors stay until closed by hand. Other kinds restart the 8 second timer, so a new
        // notice gets its full time.
        if (kind != NoticeKind.Error)
        {
            _noticeTimer.Interval = TimeSpan.FromSeconds(8);
            _noticeTimer.Start();
        }
    }

    private void HideNotice()
    {
        _noticeTimer.Stop();
        NoticeBar.Visibility = Visibility.Collapsed;
    }

    private void NoticeClose_Click(object sender, RoutedEventArgs e) => HideNotice();

    /// <summary>
    /// With the service installed, the local start button and port box are disabled and the box
    /// shows the service's port. The status dot is Good when the service runs and Warn otherwise.
    /// Without the service, everything follows the in-process engine.
    /// </summary>
    private void UpdateServerState()
    {
        if (ServiceManager.IsInstalled())
        {
            var runningAsService = ServiceManager.TryGetStatus() == ServiceControllerStatus.Running;
            StatusDot.Fill = (Brush)FindResource(runningAsService ? "Good" : "Warn");
            StatusText.Text = L.T(runningAsService ? "relay.ui.stateService" : "relay.ui.stateServiceStopped");
            ToggleServerButton.Content = L.T("relay.ui.start");
            ToggleServerButton.IsEnabled = false;
            PortBox.IsEnabled = false;
            PortBox.Text = ServiceManager.ReadServicePort().ToString();
            return;
        }
        ToggleServerButton.IsEnabled = true;
        var running = _engine.Running;
        StatusDot.Fill = (Brush)FindResource(running ? "Good" : "Bad");
        StatusText.Text = running ? L.T("relay.ui.stateRunning", ("port", _engine.Port)) : L.T("relay.ui.stopped");
        ToggleServerButton.Content = L.T(running ? "relay.ui.stop" : "relay.ui.start");
        PortBox.IsEnabled = !running;
    }

    /// <summary>
    /// Called every tick, so it returns early unless a second has passed since the last service
    /// query.
    /// </summary>
    private void RefreshServiceUi()
    {
        if ((DateTime.UtcNow - _lastServiceCheck).TotalSeconds < 1) return;
        _lastServiceCheck = DateTime.UtcNow;

        var installed = ServiceManager.IsInstalled();
        // Status is null when the service is not installed, and may also be null when TryGetStatus
        // cannot read it.
        var status = installed ? ServiceManager.TryGetStatus() : null;
        InstallServiceButton.Visibility = installed ? Visibility.Collapsed : Visibility.Visible;
        ServiceToggleButton.Visibility = installed ? Visibility.Visible : Visibility.Collapsed;
        UninstallServiceButton.Visibility = installed ? Visibility.Visible : Visibility.Collapsed;
        if (!installed)
        {
            ServiceDot.Fill = (Brush)FindResource("Muted");
            ServiceStatusText.Text = L.T("relay.ui.svcNotInstalled");
        }
        else
        {
            ServiceDot.Fill = (Brush)FindResource(status == ServiceControllerStatus.Running ? "Good" : "Warn");
            ServiceStatusText.Text = status switch
            {
                ServiceControllerStatus.Running => L.T("relay.ui.svcRunning", ("port", ServiceManager.ReadServicePort())),
                ServiceControllerStatus.Stopped => L.T("relay.ui.svcStopped"),
                ServiceControllerStatus.StartPending => L.T("relay.ui.svcStarting"),
                ServiceControllerStatus.StopPending => L.T("relay.ui.svcStopping"),
                var other => other is not null ? L.T("relay.ui.svcOther", ("status", other)) : L.T("relay.ui.svcInstalled")
            };
            ServiceToggleButton.Content = status == ServiceControllerStatus.Running
                ? L.T("relay.ui.stopService")
                : L.T("relay.ui.startService");
        }

        // The server controls depend on the install state, so they are refreshed only when it
        // flips.
        if (installed != _serviceInstalled)
        {
            _serviceInstalled = installed;
            UpdateServerState();
        }
    }

    /// <summary>
    /// Validates the port, stops the local engine, and runs the elevated installer with that port.
    /// On success it adopts the service's data store. A failure to switch stores is reported on its
    /// own, since the service is already installed by then.
    /// </summary>
    private async void InstallService_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(PortBox.Text.Trim(), out var port) || port is < 1 or > 65535)
        {
            ShowNotice(L.T("relay.ui.badPort"), NoticeKind.Error);
            return;
        }
        if (MessageDialog.Show(this,
                L.T("relay.ui.installConfirm", ("port", port), ("dir", ServiceManager.DefaultDataDirectory)),
                L.T("relay.ui.installTitle"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        InstallServiceButton.IsEnabled = false;
        ToggleServerButton.IsEnabled = false;
        try
        {
            // 装服务就是交给服务跑，所以先停掉自己的监听器再装
            if (_engine.Running)
                await _engine.StopAsync();

            var result = await ServiceManager.RunElevatedAsync($"--service-install --port {port}");
            AppendLog(result.Message);
            ShowNotice(result.Message, result.Success ? NoticeKind.Success : NoticeKind.Error);
            if (result.Success)
            {
                // 服务从自己的账户目录读库，这边也跟着换过去
                try { SwitchToServiceStore(); }
                catch (Exception ex) { ShowNotice(L.T("relay.ui.storeSwitchFailed", ("error", ex.Message)), NoticeKind.Error); }
            }
        }
        finally
        {
            InstallServiceButton.IsEnabled = true;
            RefreshServiceUi();
            UpdateServerState();
        }
    }

    /// <summary>
    /// Runs the elevated uninstall and reports its message. The service and server controls are
    /// refreshed whether or not it succeeded.
    /// </summary>
    private async void UninstallService_Click(object sender, RoutedEventArgs e)
    {
        if (MessageDialog.Show(this,
                L.T("relay.ui.uninstallConfirm"),
                L.T("relay.ui.uninstallTitle"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        UninstallServiceButton.IsEnabled = false;
        try
        {
            var result = await ServiceManager.RunElevatedAsync("--service-uninstall");
            AppendLog(result.Message);
            ShowNotice(result.Message, result.Success ? NoticeKind.Success : NoticeKind.Error);
        }
        finally
        {
            UninstallServiceButton.IsEnabled = true;
            RefreshServiceUi();
            UpdateServerState();
        }
    }

    /// <summary>
    /// The direction comes from the status read before the click. Any state other than Running
    /// sends a start.
    /// </summary>
    private async void ToggleService_Click(object sender, RoutedEventArgs e)
    {
        var running = ServiceManager.TryGetStatus() == ServiceControllerStatus.Running;
        ServiceToggleButton.IsEnabled = false;
        try
        {
            var result = await ServiceManager.RunElevatedAsync(running ? "--service-stop" : "--service-start");
            AppendLog(result.Message);
            ShowNotice(result.Message, result.Success ? NoticeKind.Success : NoticeKind.Error);
        }
        finally
        {
            ServiceToggleButton.IsEnabled = true;
            RefreshServiceUi();
            UpdateServerState();
        }
    }

    /// <summary>
    /// 装好服务后把上下文换到服务的账户库上，档案和 CA 一起换。
    /// </summary>
    private void SwitchToServiceStore()
    {
        // Without ca.bin in the service directory nothing is switched, and the window keeps its
        // current store.
        var serviceDir = ServiceManager.DefaultDataDirectory;
        if (!File.Exists(Path.Combine(serviceDir, "ca.bin"))) return;
        
        // The handler is removed from the old engine before the field is replaced, so the old
        // engine keeps no reference to this window.
        _engine.Log -= OnEngineLog;

        // CA, access and engine are rebuilt together, so the access rules and the engine use the
        // service's keys and group data. The new engine is not started here.
        _ca = new RelayCertificateAuthority(serviceDir, true);
        _access = new RelayAccess(_ca,
            new GroupStore(_ca),
            new DeviceRegistry(_ca.DataDirectory, _ca.MachineProtection, () => _ca.LegacyIds));
        _engine = new RelayEngine(_ca.Ca, _ca.RelayCertificate, _access);
        
        _engine.Log += OnEngineLog;

        CaSubjectText.Text = L.T("relay.ui.caSubject", ("subject", _ca.Ca.Subject));
        CaFingerprintText.Text = L.T("relay.ui.caFingerprint", ("fingerprint", _ca.CaFingerprint));
        CaValidityText.Text = L.T("relay.ui.caValidity",
            ("date", _ca.Ca.NotAfter.ToString("yyyy-MM-dd")),
            ("fingerprint", _ca.RelayFingerprint[..16]));
        DataFolderText.Text = L.T("relay.ui.dataFolder", ("dir", _ca.DataDirectory));
        PortBox.Text = ServiceManager.ReadServicePort().ToString();
        // 头行"上次公网地址"也跟着换库——否则下一次发证的提示还指着管理员自己的账户目录
        _publicAddress = LoadSettings().PublicAddress;

        // The legacy grid, the group list and the server state are reloaded from the new store.
        RefreshIssued();
        // 档案和 CA 一起换了：组列表是从旧库缓存来的，编辑会话也跟着作废
        _editorGroupId = null;
        _editorLoaded = null;
        RefreshGroups();
        UpdateServerState();
    }

    /// <summary>
    /// Per-tick update. It takes data from the fresh remote snapshot or the local engine, and
    /// rebuilds grids only on signature change. It refreshes the groups tab while it is selected,
    /// and turns byte totals into rates for the text and chart.
    /// </summary>
    private void Refresh()
    {
        RefreshServiceUi();
        RefreshIssuedIfChanged();

        var remote = FreshRemoteSnapshot();
        IReadOnlyList<RelayPeerRow> peers;
        IReadOnlyList<RelaySessionRow> sessions;
        long hostToViewer, viewerToHost;
        if (remote is not null)
        {
            ApplyRemoteLogs(remote);
            peers = remote.Peers;
            sessions = remote.Sessions;
            hostToViewer = remote.TotalHostToViewer;
            viewerToHost = remote.TotalViewerToHost;
        }
        else
        {
            (peers, sessions) = _engine.Snapshot();
            // Interlocked.Read gives a whole 64-bit value of counters that engine threads keep
            // updating.
            hostToViewer = Interlocked.Read(in _engine.TotalHostToViewer);
            viewerToHost = Interlocked.Read(in _engine.TotalViewerToHost);
        }

        var peerSignature = string.Join(";", peers.Select(p => $"{p.Id}|{p.Name}|{p.Busy}|{p.Remote}|{p.GroupId}|{p.Group}"));
        if (peerSignature != _peerSignature)
        {
            _peerSignature = peerSignature;
            _peerRows.Clear();
            foreach (var p in peers) _peerRows.Add(p);
        }

        // The session signature covers only id and state, so traffic counters alone never trigger
        // a full rebuild.
        var sessionSignature = string.Join(";", sessions.Select(s => $"{s.Id}|{s.State}"));
        if (sessionSignature != _sessionSignature)
        {
            _sessionSignature = sessionSignature;
            _sessionRows.Clear();
            foreach (var s in sessions) _sessionRows.Add(s);
        }
        else
        {
            // Same ids and states: each row is replaced by index, which updates its figures
            // without clearing the grid.
            for (var i = 0; i < sessions.Count && i < _sessionRows.Count; i++)
                _sessionRows[i] = sessions[i];
        }

        // Cached before RefreshGroups, so RefreshDevices merges against this tick's peers.
        _lastPeers = peers;
        if (GroupsTab.IsSelected)
            RefreshGroups();

        HostCountText.Text = peers.Count(p => p.IsHost).ToString();
        var active = sessions.Count(s => s.IsActive);
        SessionCountText.Text = sessions.Count.ToString();
        SessionHintText.Text = active == 0 ? L.T("relay.ui.noneActive")
            : L.Plural("relay.ui.activeSessions", active);

        var now = DateTime.UtcNow;
        var seconds = (now - _lastSampleAt).TotalSeconds;
        // Rates are skipped when less than 0.2 seconds passed, so a tiny divisor cannot inflate
        // them. The previous sample is kept for the next tick.
        if (seconds < 0.2) return;

        // Math.Max clamps negative rates to 0, for example when totals drop after switching
        // between remote and local data. Example: totals 7,000,000 bytes higher after 0.7 s give
        // 10,000,000 bytes per second.
        var hostToViewerRate = Math.Max(0, (hostToViewer - _lastHostToViewer) / seconds);
        var viewerToHostRate = Math.Max(0, (viewerToHost - _lastViewerToHost) / seconds);
        _lastHostToViewer = hostToViewer;
        _lastViewerToHost = viewerToHost;
        _lastSampleAt = now;

        DownText.Text = Format.Bytes(hostToViewer);
        UpText.Text = Format.Bytes(viewerToHost);
        DownRateText.Text = Format.Rate((long)hostToViewerRate);
        UpRateText.Text = Format.Rate((long)viewerToHostRate);
        PushChartSample(hostToViewerRate, viewerToHostRate);
    }

    /// <summary>
    /// 独立服务运行时的运行数据来自监视器连接——监视器是监听器自己给的定时快照。
    /// 超过 5 秒没续上就当没有，退回这边的状态，
    /// 免得监听器退出以后界面永远停在它最后一次送达的内容上
    /// </summary>
    private RelayMonitorSnapshot? FreshRemoteSnapshot()
    {
        // The volatile read pairs with the write in the SnapshotReceived handler.
        var snapshot = Volatile.Read(ref _remoteSnapshot);
        if (snapshot is null) return null;
        if (DateTime.UtcNow - snapshot.Timestamp > TimeSpan.FromSeconds(5)) return null;
        return snapshot;
    }

    private void ApplyRemoteLogs(RelayMonitorSnapshot snapshot)
    {
        // 换了个监听器：它的序号归零，按老水位会一直收不到
        if (!string.Equals(snapshot.InstanceId, _remoteInstanceId, StringComparison.Ordinal))
        {
            _remoteInstanceId = snapshot.InstanceId;
            _lastRemoteLogSequence = 0;
        }

        // Sorted by sequence so the watermark only moves forward, and entries at or below it are
        // skipped. Example: with watermark 5 and entries 4, 5, 6 and 7, only 6 and 7 are appended
        // and the watermark becomes 7.
        foreach (var entry in snapshot.Logs.OrderBy(e => e.Sequence))
        {
            if (entry.Sequence <= _lastRemoteLogSequence) continue;
            _lastRemoteLogSequence = entry.Sequence;
            AppendLog($"{entry.At:HH:mm:ss}  {entry.Message}");
        }
    }

    /// <summary>
    /// Adds one sample per direction, drops the oldest beyond ChartSamples, and rescales to the
    /// largest sample with a floor of 1024. Drawing is skipped while the canvas is under 20 pixels
    /// either way, but samples still accumulate.
    /// </summary>
    private void PushChartSample(double down, double up)
    {
        _downSamples.Add(down);
        _upSamples.Add(up);
        if (_downSamples.Count > ChartSamples) _downSamples.RemoveAt(0);
        if (_upSamples.Count > ChartSamples) _upSamples.RemoveAt(0);
        _maxSample = Math.Max(1024, _downSamples.Concat(_upSamples).DefaultIfEmpty(0).Max());

        var width = ChartCanvas.ActualWidth;
        var height = ChartCanvas.ActualHeight;
        if (width < 20 || height < 20) return;

        DownLine.Points = BuildPoints(_downSamples, width, height);
        UpLine.Points = BuildPoints(_upSamples, width, height);
    }

    /// <summary>
    /// Right-aligns the line: step splits the width into ChartSamples-1 gaps, and offsetX pushes a
    /// short history to the right edge. Example: width 238 with 10 samples gives step 2 and offsetX
    /// 220, so the last point sits at 238. y maps 0 to height-2 and _maxSample to 6.
    /// </summary>
    private PointCollection BuildPoints(List<double> samples, double width, double height)
    {
        var points = new PointCollection(samples.Count);
        if (samples.Count == 0) return points;
        var step = width / (ChartSamples - 1);
        var offsetX = width - (samples.Count - 1) * step;
        for (var i = 0; i < samples.Count; i++)
        {
            // Values above the scale are capped so a point never goes above the top margin.
            var value = Math.Min(samples[i], _maxSample);
            var x = offsetX + i * step;
            var y = height - 2 - (value / _maxSample) * (height - 8);
            points.Add(new Point(Math.Max(0, x), y));
        }
        return points;
    }

    private void OnEngineLog(string message) => AppendLog($"{DateTime.Now:HH:mm:ss}  {message}");

    /// <summary>
    /// Can be called from engine threads, because off-thread calls are re-posted to the dispatcher.
    /// It keeps at most 1000 lines and scrolls to the newest one when auto-scroll is ticked.
    /// </summary>
    private void AppendLog(string line)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => AppendLog(line));
            return;
        }
        _log.Add(line);
        while (_log.Count > 1000) _log.RemoveAt(0);
        if (AutoScrollCheck.IsChecked == true && _log.Count > 0)
            LogList.ScrollIntoView(_log[^1]);
    }

    /// <summary>
    /// Saves the CA certificate as a .cer file. Failures become an error notice.
    /// </summary>
    private void ExportCa_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Title = L.T("relay.ui.saveCaTitle"),
            FileName = "zenmevel-ca.cer",
            Filter = L.T("relay.ui.cerFilter"),
            DefaultExt = ".cer"
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            _ca.ExportCa(dialog.FileName);
            ShowNotice(L.T("relay.ui.caSaved", ("file", dialog.FileName)), NoticeKind.Success);
        }
        catch (Exception ex)
        {
            ShowNotice(L.T("relay.ui.saveFailed") + " " + ex.Message, NoticeKind.Error);
        }
    }

    protected override async void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        // The close is held until the relay has stopped; then the window is closed again.
        if (e.Cancel || _relayStopped) return;
        // Cancelling this first close lets the asynchronous stop finish. The timers and the
        // monitor are stopped first, so no refresh runs against a stopping engine.
        e.Cancel = true;
        _timer.Stop();
        _noticeTimer.Stop();
        _monitor.Dispose();
        _engine.Log -= OnEngineLog;
        // Stop errors are swallowed, so the window still closes.
        try { await _engine.StopAsync(); } catch { }
        _relayStopped = true;
        // Posting Close calls OnClosing again after this handler has returned. _relayStopped now
        // lets that close pass.
        Dispatcher.BeginInvoke(() => Close());
    }

    /// <param name="Code">写进设置用的代码；空串表示默认（沿用系统语言）。</param>
    /// <param name="Name">下拉框里显示的那一行。</param>
    private sealed record LanguageOption(string Code, string Name);
}
