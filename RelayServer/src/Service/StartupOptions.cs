/*
 * Turns command-line arguments into a StartupOptions object that selects how the relay runs: as
 * the GUI, as the service host or as one service-management operation. Parse walks the arguments
 * once. The Resolved properties fill in the data directory and port from ServiceManager's default
 * store and the settings file when they were not given.
 */
using System.IO;

namespace RelayServer.Service;

/// Как запущен relay: само-приложение (GUI) или операция управления службой.
internal enum StartupMode
{
    Gui,
    ServiceHost,
    InstallService,
    UninstallService,
    StartService,
    StopService
}

/// Параметры запуска. Аргументы без них = прежний GUI-режим (обратная
/// совместимость с ярлыками и привычками пользователя).
internal sealed class StartupOptions
{
    /// <summary>
    /// Gui when no mode flag is given; with several mode flags the last one wins.
    /// </summary>
    public StartupMode Mode { get; private init; }

    /// Каталог хранилища назначен явно (--data-dir).
    public string? DataDirectory { get; private init; }

    public int? Port { get; private init; }

    public bool NoFirewall { get; private init; }

    public bool NoMigrate { get; private init; }

    /// Файл для передачи результата в повышенный экземпляр (по stdout нельзя:
    /// GUI-приложение не наследует дескрипторы консоли).
    public string? ResultFile { get; private init; }

    /// <summary>
    /// Falls back to the machine-wide store, so ResolvedPort also reads that store unless
    /// --data-dir was given.
    /// </summary>
    public string ResolvedDataDirectory => DataDirectory ?? ServiceManager.DefaultDataDirectory;

    /// <summary>
    /// An explicit --port wins; otherwise the port is read from the resolved directory's settings
    /// on every access.
    /// </summary>
    public int ResolvedPort => Port ?? RelaySettingsFile.ReadPort(ResolvedDataDirectory);

    /// <summary>
    /// Only the mode is set, so the data directory and port resolve to their defaults.
    /// </summary>
    public static StartupOptions ForServiceHost() => new() { Mode = StartupMode.ServiceHost };

    public static StartupOptions Parse(string[] args)
    {
        var mode = StartupMode.Gui;
        string? dataDir = null;
        int? port = null;
        var noFirewall = false;
        var noMigrate = false;
        string? resultFile = null;

        for (var i = 0; i < args.Length; i++)
        {
            var arg = args[i];
            // Options match case-insensitively, while error messages keep the argument as typed.
            switch (arg.ToLowerInvariant())
            {
                case "--service":
                    mode = StartupMode.ServiceHost;
                    break;
                case "--service-install":
                    mode = StartupMode.InstallService;
                    break;
                case "--service-uninstall":
                    mode = StartupMode.UninstallService;
                    break;
                case "--service-start":
                    mode = StartupMode.StartService;
                    break;
                case "--service-stop":
                    mode = StartupMode.StopService;
                    break;
                case "--data-dir":
                    // Value options consume the next argument whatever it is, so "--data-dir
                    // --port" takes --port as the directory.
                    dataDir = RequireValue(args, ref i, arg);
                    break;
                case "--port":
                    port = ParsePort(RequireValue(args, ref i, arg));
                    break;
                case "--no-firewall":
                    noFirewall = true;
                    break;
                case "--no-migrate":
                    noMigrate = true;
                    break;
                case "--result":
                    resultFile = RequireValue(args, ref i, arg);
                    break;
                default:
                    // Any unrecognised argument, including a stray value, ends parsing with an
                    // ArgumentException.
                    throw new ArgumentException(Shared.L.T("relay.cli.unknownArg", ("arg", arg)));
            }
        }

        return new StartupOptions
        {
            Mode = mode,
            DataDirectory = string.IsNullOrWhiteSpace(dataDir) ? null : Path.GetFullPath(dataDir),
            Port = port,
            NoFirewall = noFirewall,
            NoMigrate = noMigrate,
            ResultFile = resultFile
        };
    }

    private static string RequireValue(string[] args, ref int index, string option)
    {
        // Throws when the option is the last argument, so it has no value.
        if (index + 1 >= args.Length)
        {
            throw new ArgumentException(Shared.L.T("relay.cli.needsValue", ("option", option)));
        }

        return args[++index];
    }

    private static int ParsePort(string value)
    {
        // For example, 8443 is accepted, while 0, 70000 or abc throw.
        if (!int.TryParse(value, out var port) || port is < 1 or > 65535)
        {
            throw new ArgumentException(Shared.L.T("relay.cli.badPort", ("value", value)));
        }

        return port;
    }
}
