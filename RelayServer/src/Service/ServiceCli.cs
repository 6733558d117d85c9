/*
 * Runs the non-GUI command modes. ServiceHost builds a generic host with Windows-service support
 * and the RelayWorker. Install, uninstall, start and stop hand off to ServiceManager and report
 * through the exit code and an optional result file. The host logs to the Windows event log when
 * the service control manager launched it, and to a single-line console otherwise.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.EventLog;
using Shared;

namespace RelayServer.Service;

internal static class ServiceCli
{
    public static int Execute(StartupOptions options)
    {
        if (options.Mode == StartupMode.ServiceHost)
        {
            return RunHost(options);
        }

        // Any other mode yields a failed result, so the process exits with 1.
        var result = options.Mode switch
        {
            StartupMode.InstallService => ServiceManager.Install(options.ResolvedPort, options.ResolvedDataDirectory, !options.NoFirewall, !options.NoMigrate),
            StartupMode.UninstallService => ServiceManager.Uninstall(removeFirewall: true),
            StartupMode.StartService => ServiceManager.StartService(),
            StartupMode.StopService => ServiceManager.StopService(),
            _ => new ServiceActionResult(false, L.T("svc.unknownMode")),
        };
        // The message is written before returning, so a caller that passed a result file can read
        // it after checking the exit code.
        WriteResult(options.ResultFile, result.Message);
        return result.Success ? 0 : 1;
    }

    private static int RunHost(StartupOptions options)
    {
        var windowsService = WindowsServiceHelpers.IsWindowsService();
        // Args is empty, so the command-line switches never reach host configuration; the worker
        // gets them from the options singleton registered below.
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            ContentRootPath = AppContext.BaseDirectory,
            Args = Array.Empty<string>(),
        });

        // When not running as a service this registration has no effect, so the same host also
        // runs in a console.
        builder.Services.AddWindowsService(service => service.ServiceName = ServiceManager.Name);
        if (windowsService)
        {
            TryAddEventLog(builder.Logging);
        }
        else
        {
            builder.Logging.AddSimpleConsole(console =>
            {
                console.SingleLine = true;
                console.TimestampFormat = "HH:mm:ss ";
            });
        }

        // Twenty seconds bounds how long the worker's finally block may take to stop the engine
        // and monitor.
        builder.Services.Configure<HostOptions>(host => host.ShutdownTimeout = TimeSpan.FromSeconds(20));
        builder.Services.AddSingleton(options);
        builder.Services.AddHostedService<RelayWorker>();

        using var host = builder.Build();
        // Run blocks until the host stops; the exit code is 0 however it stopped.
        host.Run();
        return 0;
    }

    private static void TryAddEventLog(ILoggingBuilder logging)
    {
        try
        {
            // Creating an event source can fail, for example without administrative rights. Any
            // failure is swallowed so the host still starts.
            if (!EventLog.SourceExists(ServiceManager.EventSource))
                EventLog.CreateEventSource(ServiceManager.EventSource, "Application");
            // The host has already added the event-log provider, so only its settings are set here.
            logging.Services.Configure<EventLogSettings>(settings =>
            {
                settings.SourceName = ServiceManager.EventSource;
                settings.LogName = "Application";
            });
        }
        catch
        {
        }
    }

    private static void WriteResult(string? path, string message)
    {
        // A null or blank path means no result file was requested.
        if (string.IsNullOrWhiteSpace(path))
            return;

        try
        {
            File.WriteAllText(path, message);
        }
        catch
        {
        }
    }
}

internal sealed record ServiceActionResult(bool Success, string Message);
