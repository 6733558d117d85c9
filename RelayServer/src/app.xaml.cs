using System;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using RelayServer.Service;
using Shared;

namespace RelayServer;

/// <summary>
/// Поднимает ядро сертификации для окна: выбирает хранилище, язык интерфейса, доступ и движок ретранслятора
/// и открывает главное окно.
/// </summary>
public partial class App : System.Windows.Application
{
    private readonly StartupOptions _options;

    public App() : this(new StartupOptions()) { }

    internal App(StartupOptions options)
    {
        _options = options;
    }

    protected override void OnStartup(System.Windows.StartupEventArgs e)
    {
        base.OnStartup(e);
        DispatcherUnhandledException += OnUnhandledException;
        try
        {
            // Once the core is built, any later exception from a window handler is shown as a
            // message rather than ending the process.
            var (dir, machineProtected) = ResolveStore();
            // With no store folder chosen, the language is read from the user's data folder
            // instead.
            L.Use(LanguageChoice.Resolve(RelaySettingsFile.ReadLanguage(dir ?? ServiceManager.UserDataDirectory), LanguageChoice.System));
            var authority = new RelayCertificateAuthority(dir, machineProtected);
            var access = new RelayAccess(authority,
                new GroupStore(authority),
                new DeviceRegistry(authority.DataDirectory, authority.MachineProtection, () => authority.LegacyIds));
            var engine = new RelayEngine(authority.Ca, authority.RelayCertificate, access);
            var window = new MainWindow(authority, access, engine);
            MainWindow = window;
            window.Show();
        }
        catch (Exception ex)
        {
            MessageDialog.Show($"{L.T("relay.app.startFailed")}\n\n{ex.Message}", "ZENMEVEL Relay", MessageBoxButton.OK, MessageBoxImage.Error);
            // Exit code 1 marks a failed start; no window is shown.
            Shutdown(1);
        }
    }

    /// <summary>
    /// Где разворачивать ядро для этого окна. Заданный каталог берётся как есть. Иначе: есть хранилище
    /// в каталоге службы → оно и берётся; хранилища нет, но служба установлена → каталог службы с защитой
    /// ключом машины; нет ни того, ни другого → каталог не задан.
    /// </summary>
    private (string? dir, bool machineProtected) ResolveStore()
    {
        if (_options.DataDirectory is { } custom)
        {
            // Та же проверка, что и для каталога службы: хранилище защищено ключом машины.
            var caFile = Path.Combine(custom, "ca.bin");
            // A folder without ca.bin counts as not protected by the machine key.
            return (custom, File.Exists(caFile) && Dpapi.IsMachineProtected(File.ReadAllBytes(caFile)));
        }

        var serviceDir = ServiceManager.DefaultDataDirectory;
        var serviceCa = Path.Combine(serviceDir, "ca.bin");
        if (File.Exists(serviceCa))
            return (serviceDir, Dpapi.IsMachineProtected(File.ReadAllBytes(serviceCa)));
        if (ServiceManager.IsInstalled())
            return (serviceDir, true);
        return (null, false);
    }

    /// <summary>Необработанное исключение обработчика окна — сообщение вместо обрушения программы.</summary>
    private void OnUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        MessageDialog.Show(e.Exception.Message, L.T("relay.app.errorTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
        e.Handled = true;
    }
}
