using System.Windows;

namespace RelayServer;

/// <summary>The program's message box: hands on to the standard WPF one.</summary>
internal static class MessageDialog
{
    public static MessageBoxResult Show(string text, string caption, MessageBoxButton buttons, MessageBoxImage image)
        => MessageBox.Show(text, caption, buttons, image);

    public static MessageBoxResult Show(Window owner, string text, string caption, MessageBoxButton buttons, MessageBoxImage image)
        => MessageBox.Show(owner, text, caption, buttons, image);
}
