using System.Windows;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using RelayServer.Service;
using Shared;

namespace RelayServer;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        StartupOptions options;
        try
        {
            options = StartupOptions.Parse(args);

            // LocalSystem background hosting must not show the GUI. Installer and
            // diagnostic commands may still be run deliberately from the command
            // line, so the SCM mode is decided by the actual process context and
            // the requested mode together.
            if (options.Mode == StartupMode.Gui && WindowsServiceHelpers.IsWindowsService())
                options = StartupOptions.ForServiceHost();
        }
        catch (Exception failure)
        {
            MessageDialog.Show(failure.Message, "ZENMEVEL Relay", MessageBoxButton.OK, MessageBoxImage.Warning);
            // Parse failures exit with 2, apart from ServiceCli's 0 and 1, so a bad command line
            // can be told from a failed service action.
            return 2;
        }

        if (options.Mode != StartupMode.Gui)
        {
            // Only non-GUI modes set the language here. It comes from the resolved data directory
            // first, then the user data directory, then the system language.
            L.Use(LanguageChoice.Resolve(
                RelaySettingsFile.ReadLanguage(options.ResolvedDataDirectory) ?? RelaySettingsFile.ReadLanguage(ServiceManager.UserDataDirectory),
                LanguageChoice.System));
            return ServiceCli.Execute(options);
        }

        var application = new App(options);
        application.InitializeComponent();
        return application.Run();
    }
}
