/*
 * Hosted relay worker: it resolves the data directory, language and port, opens a daily log file,
 * then builds the certificate authority, device registry, group store, access rules and relay
 * engine, and runs a monitor server beside the engine. It waits until the host cancels it. A
 * finally block then stops both the engine and the monitor, whether startup succeeded or not. Each
 * message goes to the host logger and, once the path is set, is appended to the log file under a
 * lock.
 */
using System.IO;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Shared;

namespace RelayServer.Service;

/// <summary>
/// Background host. Owns the TLS listener, the listen port and its own log
/// directory, independent of whether a GUI session exists (GUI can come and
/// go, service keeps relaying).
/// </summary>
internal sealed class RelayWorker : BackgroundService
{
    private readonly StartupOptions _options;
    private readonly ILogger<RelayWorker> _logger;
    private readonly object _logGate = new();
    private string _dataDirectory = string.Empty;
    private string _logFile = string.Empty;

    public RelayWorker(StartupOptions options, ILogger<RelayWorker> logger)
    {
        _options = options;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _dataDirectory = _options.ResolvedDataDirectory;
        L.Use(LanguageChoice.Resolve(RelaySettingsFile.ReadLanguage(_dataDirectory), LanguageChoice.System));
        // A port given in the options wins over the saved one, and ReadPort falls back to 7443
        // when no valid value is saved.
        var port = _options.Port ?? RelaySettingsFile.ReadPort(_dataDirectory);

        Directory.CreateDirectory(_dataDirectory);
        var logDirectory = System.IO.Path.Combine(_dataDirectory, "logs");
        Directory.CreateDirectory(logDirectory);
        // Named by the local start date and fixed for the worker's lifetime, so a run that crosses
        // midnight keeps writing to the first day's file.
        _logFile = System.IO.Path.Combine(logDirectory, $"relay-{DateTime.Now:yyyyMMdd}.log");
        Log(L.T("relay.svc.log.start"));
        Log(L.T("relay.svc.log.dataDir", ("dir", _dataDirectory)));
        Log(L.T("relay.svc.log.port", ("port", port)));

        var authority = new RelayCertificateAuthority(_dataDirectory, machineProtection: true);
        Log("CA: " + authority.Ca.Subject + " / " + authority.CaFingerprint);
        Log(L.T("relay.svc.log.serverCert", ("fingerprint", authority.RelayFingerprint)));
        Log(L.T("relay.svc.log.issued", ("count", authority.Issued.Count)));
        var roster = new DeviceRegistry(authority.DataDirectory, authority.MachineProtection, () => authority.LegacyIds);
        var access = new RelayAccess(authority, new GroupStore(authority), roster);
        var engine = new RelayEngine(authority.Ca, authority.RelayCertificate, access);
        engine.Log += Log;
        var monitor = new RelayMonitorServer(engine);
        // The monitor starts before the engine, so if engine.Start throws, the finally block still
        // stops and disposes it.
        monitor.Start();
        try
        {
            try
            {
                engine.Start(port);
            }
            catch (Exception ex)
            {
                Log(L.T("relay.svc.log.startFailed", ("port", port), ("error", ex.Message)));
                // Rethrowing after logging makes the start failure end ExecuteAsync, after the
                // finally block has run.
                throw;
            }

            Log(L.T("relay.svc.log.listening", ("port", port)));
            // Cancellation ends the wait, and the finally block below then shuts
            // the engine and monitor down cleanly within the host's shutdown timeout.
            try
            {
                await Task.Delay(Timeout.Infinite, stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
        }
        finally
        {
            Log(L.T("relay.svc.log.stopping"));
            // Each stop is guarded separately, so a failing engine stop cannot keep the monitor
            // from being stopped and disposed.
            try { await engine.StopAsync().ConfigureAwait(false); } catch { }
            try { await monitor.StopAsync().ConfigureAwait(false); } catch { }
            monitor.Dispose();
            Log(L.T("relay.svc.log.stopped"));
        }
    }

    private void Log(string message)
    {
        _logger.LogInformation("{Message}", message);
        try
        {
            lock (_logGate)
            {
                // Messages logged before ExecuteAsync sets the path reach only the host logger.
                if (_logFile.Length == 0)
                    return;

                File.AppendAllText(_logFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {message}{Environment.NewLine}");
            }
        }
        catch
        {
        }
    }
}
