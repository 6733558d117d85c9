/*
 * Publishes relay state to local readers over a named pipe. The server subscribes to the engine's
 * log in its constructor and keeps a bounded, lock-guarded queue of entries. Its accept loop
 * creates pipe instances and starts a separate pump task for each connected client, and each pump
 * writes a serialized snapshot frame on every interval. Running pumps are tracked in a shared
 * dictionary so that StopAsync can wait for them. The client connects, reads snapshot frames,
 * raises an event for each one and reconnects after a one-second pause when anything fails.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Shared;

namespace RelayServer.Service;

/// <summary>Pipe de monitor do relay. O Server publica um snapshot periódico do
/// estado do relay (peers, sessões com caminho real, totais). Read-only — nada
/// no monitor altera o relay.</summary>
public static class RelayMonitor
{
    public const string PipeName = "ZENMEVEL-Relay-Monitor";
    /// <summary>
    /// Each pump waits this long after every write, so a client gets a frame roughly every 700 ms
    /// plus serialization and write time.
    /// </summary>
    public const int SnapshotIntervalMs = 700;
    /// <summary>
    /// OnEngineLog drops the oldest entries once the queue passes this count, so a snapshot carries
    /// at most 200 log lines.
    /// </summary>
    public const int MaxLogEntries = 200;
}

/// <summary>
/// Sequence starts at 1 and rises by one per engine log line within a server instance. At is local
/// time, while the snapshot Timestamp is UTC.
/// </summary>
public sealed record RelayMonitorLogEntry(long Sequence, DateTime At, string Message);

public sealed record RelayMonitorSnapshot(
    DateTime Timestamp,
    string InstanceId,
    IReadOnlyList<RelayPeerRow> Peers,
    IReadOnlyList<RelaySessionRow> Sessions,
    long TotalHostToViewer,
    long TotalViewerToHost,
    int Port,
    string MachineName,
    IReadOnlyList<RelayMonitorLogEntry> Logs);

/// <summary>Implementa o pipe de monitor do Server: aceita até N clientes em
/// paralelo, cada um recebendo o snapshot periódico até desconectar.</summary>
public sealed class RelayMonitorServer : IDisposable
{
    /// <summary>
    /// A new id is created for each server object, so snapshots carrying different ids come from
    /// different instances.
    /// </summary>
    private readonly string _instanceId = Guid.NewGuid().ToString("N");
    private readonly RelayEngine _engine;
    private readonly string _pipeName;
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Used as a concurrent set of running pump tasks, and the byte value is ignored. Each pump is
    /// removed by its continuation when it ends.
    /// </summary>
    private readonly ConcurrentDictionary<Task, byte> _pumps = new();
    private readonly Queue<RelayMonitorLogEntry> _logs = [];
    private readonly object _logGate = new();
    private long _logSequence;
    private Task? _acceptLoop;

    public RelayMonitorServer(RelayEngine engine, string? pipeName = null)
    {
        _engine = engine;
        _pipeName = pipeName ?? RelayMonitor.PipeName;
        // Log lines are collected from construction onward, even before Start. Dispose removes
        // this handler.
        _engine.Log += OnEngineLog;
    }

    public void Start()
    {
        if (_acceptLoop is not null) return;
        // If a loop already exists, a second call returns without starting another.
        _acceptLoop = Task.Run(() => AcceptLoopAsync(_cts.Token));
    }

    public async Task StopAsync()
    {
        // Cancelling first ends WaitForConnectionAsync in the accept loop and the Delay inside
        // each pump.
        try { _cts.Cancel(); } catch { }
        if (_acceptLoop is not null)
        {
            try { await _acceptLoop.ConfigureAwait(false); } catch { }
            _acceptLoop = null;
        }
        // Espera os pumps terminarem
        var pumps = _pumps.Keys.ToArray();
        // Pumps get at most two seconds. The timeout exception is swallowed, so StopAsync returns
        // even if a pump is still running.
        if (pumps.Length > 0)
            try { await Task.WhenAll(pumps).WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false); }
            catch { }
    }

    private void OnEngineLog(string message)
    {
        // The sequence is taken outside the lock, so under concurrent logging the entries can be
        // enqueued out of sequence order.
        var entry = new RelayMonitorLogEntry(Interlocked.Increment(ref _logSequence), DateTime.Now, message);
        lock (_logGate)
        {
            _logs.Enqueue(entry);
            // For example, enqueuing the 201st entry makes the count 201, and one dequeue brings
            // it back to 200.
            while (_logs.Count > RelayMonitor.MaxLogEntries)
                _logs.Dequeue();
        }
    }

    private RelayMonitorSnapshot BuildSnapshot()
    {
        var (peers, sessions) = _engine.Snapshot();
        RelayMonitorLogEntry[] logs;
        lock (_logGate)
            logs = [.. _logs];
        return new RelayMonitorSnapshot(
            DateTime.UtcNow,
            _instanceId,
            peers,
            sessions,
            Interlocked.Read(ref _engine.TotalHostToViewer),
            Interlocked.Read(ref _engine.TotalViewerToHost),
            _engine.Port,
            _engine.MachineName,
            logs);
    }

    private NamedPipeServerStream CreatePipe()
    {
        // ACL: SYSTEM e Administrators com controle total, usuários
        // autenticados com leitura/escrita.
        var sec = new PipeSecurity();
        sec.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        sec.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        sec.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            PipeAccessRights.ReadWrite, AccessControlType.Allow));
        // Out-only, so clients can only read. At most 4 instances can exist at once, and creating
        // a fifth throws, which the accept loop absorbs by retrying after a second.
        return NamedPipeServerStreamAcl.Create(
            _pipeName,
            PipeDirection.Out,
            4,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous,
            inBufferSize: 0,
            outBufferSize: 0,
            pipeSecurity: sec);
    }

    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            NamedPipeServerStream? pipe = null;
            try { pipe = CreatePipe(); }
            catch (Exception) when (!ct.IsCancellationRequested) { }
            if (pipe is null)
            {
                try { await Task.Delay(1000, ct).ConfigureAwait(false); } catch { break; }
                continue;
            }

            bool connected = false;
            try
            {
                await pipe.WaitForConnectionAsync(ct).ConfigureAwait(false);
                connected = true;
            }
            catch (OperationCanceledException) { try { pipe.Dispose(); } catch { } break; }
            catch (Exception) { }

            if (!connected)
            {
                try { pipe.Dispose(); } catch { }
                try { await Task.Delay(250, ct).ConfigureAwait(false); } catch { break; }
                continue;
            }

            // The pump is not awaited, so the loop immediately offers the next instance and
            // several clients are served in parallel.
            var pumpTask = PumpAsync(pipe, ct);
            _pumps.TryAdd(pumpTask, 0);
            // Reading Exception marks a faulted pump as observed.
            pumpTask.ContinueWith((Task t) =>
            {
                _pumps.TryRemove(t, out _);
                _ = t.Exception; // observa
            }, TaskScheduler.Default);
            // The pump now owns the pipe and disposes it in its finally block.
            pipe = null;
        }
    }

    private async Task PumpAsync(NamedPipeServerStream pipe, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested && pipe.IsConnected)
            {
                var payload = Json.Serialize(BuildSnapshot());
                await Frame.WriteAsync(pipe, FrameType.Snapshot, payload, ct).ConfigureAwait(false);
                await Task.Delay(RelayMonitor.SnapshotIntervalMs, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
        catch (System.IO.IOException) { return; }
        catch (ObjectDisposedException) { return; }
        catch (InvalidOperationException) { return; }
        finally { try { await pipe.DisposeAsync(); } catch { } }
    }

    public void Dispose()
    {
        _engine.Log -= OnEngineLog;
        // This cancels without waiting for the pumps. Awaiting StopAsync beforehand is what gives
        // them time to finish.
        try { _cts.Cancel(); } catch { }
        _cts.Dispose();
    }
}

/// <summary>Cliente do monitor — Host executa pra ler o snapshot. Retries
/// silenciosos se o service tá fora.</summary>
public sealed class RelayMonitorClient : IDisposable
{
    private readonly CancellationTokenSource _cts = new();
    private readonly string _pipeName;
    private Task? _loop;

    public event Action<RelayMonitorSnapshot>? SnapshotReceived;
    /// <summary>
    /// The default name matches the server's default, so both sides meet without configuration.
    /// </summary>
    public RelayMonitorClient(string? pipeName = null) => _pipeName = pipeName ?? RelayMonitor.PipeName;

    public void Start()
    {
        if (_loop is not null) return;
        _loop = Task.Run(() => LoopAsync(_cts.Token));
    }

    private async Task LoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // A fresh stream is created for each attempt, and await using disposes it before
                // the retry delay.
                await using var pipe = new NamedPipeClientStream(".", _pipeName, PipeDirection.In, PipeOptions.Asynchronous);
                // When no server is listening, the one-second timeout falls into the catch-all, so
                // attempts recur about every two seconds.
                await pipe.ConnectAsync(1000, ct).ConfigureAwait(false);
                while (!ct.IsCancellationRequested)
                {
                    var (type, payload) = await Frame.ReadAsync(pipe, ct).ConfigureAwait(false);
                    if (type != FrameType.Snapshot) continue;
                    var snap = Json.Deserialize<RelayMonitorSnapshot>(payload);
                    // Handler exceptions are swallowed so that a faulty subscriber does not drop
                    // the connection. Handlers run on the loop's thread-pool thread.
                    try { SnapshotReceived?.Invoke(snap); } catch { }
                }
            }
            catch (OperationCanceledException) { break; }
            catch { }
            try { await Task.Delay(1000, ct).ConfigureAwait(false); } catch { break; }
        }
    }

    public void Dispose()
    {
        try { _cts.Cancel(); } catch { }
        // Waits at most one second, then disposes the token source even if the loop has not yet
        // ended.
        try { _loop?.Wait(TimeSpan.FromSeconds(1)); } catch { }
        _cts.Dispose();
    }
}
