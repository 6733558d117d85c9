/*
 * Modal one-line text prompt: it shows the given title and initial text, focuses and selects the
 * box once loaded, and closes with a true result only when OK is pressed with non-empty trimmed
 * text.
 */
using System.Windows;
using System.Windows.Controls;
using Shared;

namespace RelayServer;

/// <summary>One-line text prompt (new group name, rename …) that follows the app theme.</summary>
public partial class PromptWindow : Window
{
    public PromptWindow(string title, string initial)
    {
        InitializeComponent();
        WindowTheme.ApplyDarkTitleBar(this);
        Title = title;
        TitleText.Text = title;
        ValueBox.Text = initial;
        Loaded += (_, _) =>
        {
            ValueBox.Focus();
            ValueBox.SelectAll();
        };
    }

    public string Value => ValueBox.Text.Trim();

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Blank or whitespace-only input leaves the dialog open with no result set.
        if (Value.Length == 0) return;
        DialogResult = true;
    }
}
