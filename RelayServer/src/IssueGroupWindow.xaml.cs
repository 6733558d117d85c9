using System;
using System.Windows;
using RelayServer.Service;
using Shared;

namespace RelayServer;

/// <summary>
/// Выдача ссылки на группу: название, срок жизни ссылки в сутках, способ защиты и устройства группы.
/// Срок ограничен переданным пределом — за ним ссылка не выдаётся. По умолчанию группа защищена паролем.
/// </summary>
public partial class IssueGroupWindow : Window
{
    private readonly int _maxDays;

    public IssueGroupWindow(string publicAddress, int maxDays)
    {
        InitializeComponent();
        WindowTheme.ApplyDarkTitleBar(this);
        _maxDays = maxDays;
        PublicAddressBox.Text = publicAddress;
        GroupPasswordCombo.ItemsSource = GroupView.PasswordModes;
        GroupPasswordCombo.SelectedItem = GroupView.OptionFor(PasswordMode.Own);
        // Focus is set on Loaded because the box cannot take focus before the window is shown.
        Loaded += (_, _) =>
        {
            GroupNameBox.Focus();
            GroupNameBox.SelectAll();
        };
    }

    /// <summary>Что выбрали в диалоге: название группы, способ защиты и допуски устройств.</summary>
    public GroupSettings Settings { get; private set; } = null!;

    /// <summary>На сколько суток выдавать ссылку.</summary>
    public int Days { get; private set; }

    /// <summary>Где компьютер представляется в сети — подставляется в выдаваемую ссылку.</summary>
    public string PublicAddress => PublicAddressBox.Text.Trim();

    private void Issue_Click(object sender, RoutedEventArgs e)
    {
        var name = GroupNameBox.Text.Trim();
        if (name.Length == 0)
        {
            ShowError(L.T("relay.issue.enterName"));
            GroupNameBox.Focus();
            return;
        }
        // Only whole days from 1 to _maxDays inclusive are accepted; with _maxDays 30, "0", "31"
        // and "ten" are all rejected.
        if (!int.TryParse(GroupDaysBox.Text.Trim(), out var days) || days < 1 || days > _maxDays)
        {
            ShowError(L.T("relay.issue.badDays", ("max", _maxDays)));
            GroupDaysBox.Focus();
            return;
        }
        // With nothing selected, the group falls back to password protection, the same as the
        // default.
        var mode = (GroupPasswordCombo.SelectedItem as PasswordModeOption)?.Mode ?? PasswordMode.Own;
        // Settings and Days are set only here, just before DialogResult closes the dialog, so read
        // them only after it returns true.
        Settings = new GroupSettings(name, mode, GroupListCheck.IsChecked == true, GroupUnattendedCheck.IsChecked == true);
        Days = days;
        DialogResult = true;
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }
}
