/*
 * Keeps an in-memory copy of a JSON file of type T and rewrites that file under a lock file that
 * other processes also respect. Every public member first takes the instance gate, so calls within
 * one process run one at a time. Read and Faulted call TryRefresh first, so they see writes made
 * by other processes. Write ignores the cache: it takes the ".lock" file, re-reads and validates
 * the disk contents, mutates a freshly deserialized copy, and replaces the file through a ".tmp"
 * file and a move, then adopts that copy as the cache.
 */
using Shared;
using System.Text.Json;

namespace RelayServer.Service;

/// <summary>
/// Magazyn JSON z ochroną międzyprocesową i wykrywaniem zmian.
/// </summary>
public sealed class JsonFileStore<T> where T : class, new()
{
    /// <summary>
    /// With LockRetryMs between tries, AcquireLock makes roughly 100 attempts before giving up.
    /// </summary>
    private static readonly TimeSpan LockTimeout = TimeSpan.FromSeconds(5);
    private const int LockRetryMs = 50;
    private const int ReadAttempts = 5;
    private const int RefreshAttempts = 3;
    private const int RefreshRetryMs = 20;
    private readonly string _path;
    private readonly object _gate = new();
    private T _data = new();
    /// <summary>
    /// Exact bytes last parsed or written; TryRefresh skips deserializing when the file still holds
    /// them, and null forces the first parse.
    /// </summary>
    private byte[]? _loaded;
    /// <summary>
    /// While set, _data still holds the last good state; a successful refresh, a missing file or a
    /// successful Write clears it.
    /// </summary>
    private bool _faulted;

    public JsonFileStore(string path)
    {
        _path = path;
        // A missing file leaves an empty new T, and an unreadable one sets Faulted instead of
        // throwing.
        lock (_gate) TryRefresh();
    }

    public TResult Read<TResult>(Func<T, TResult> read)
    {
        lock (_gate)
        {
            TryRefresh();
            return read(_data);
        }
    }

    public bool Faulted
    {
        get
        {
            lock (_gate)
            {
                TryRefresh();
                return _faulted;
            }
        }
    }

    public TResult Write<TResult>(Func<T, TResult> mutate)
    {
        lock (_gate)
        {
            // Holding the lock file across read, mutate and replace stops two processes from both
            // starting from the same version; disposing guard deletes the lock file.
            using var guard = AcquireLock();
            // ReadStrict throws after its retries rather than faulting, so a corrupt file aborts
            // the write instead of being overwritten with an empty T.
            var disk = ReadStrict();
            var copy = disk is { }
                ? JsonSerializer.Deserialize<T>(disk, Json.Options) ?? new T()
                : new T();
            // If mutate throws, nothing has been written, and both the file and the cache stay as
            // they were.
            var result = mutate(copy);
            var bytes = JsonSerializer.SerializeToUtf8Bytes(copy, Json.Options);
            var tmp = _path + ".tmp";
            File.WriteAllBytes(tmp, bytes);
            // Readers see either the old or the new full contents, never a partly written file.
            File.Move(tmp, _path, true);
            _data = copy;
            // Caching the written bytes lets the next TryRefresh find them equal and skip parsing.
            _loaded = bytes;
            _faulted = false;
            return result;
        }
    }

    private void TryRefresh()
    {
        // IO and access errors get three attempts 20 ms apart; on the last attempt the filter
        // fails, so the general catch marks the store faulted.
        for (var attempt = 1; attempt <= RefreshAttempts; attempt++)
        {
            try
            {
                if (!File.Exists(_path))
                {
                    _faulted = false;
                    return;
                }
                var bytes = File.ReadAllBytes(_path);
                if (_loaded is null || !bytes.AsSpan().SequenceEqual(_loaded))
                {
                    // A file holding the JSON literal null is treated as an error; _loaded stays
                    // unchanged, so the next refresh parses again.
                    _data = JsonSerializer.Deserialize<T>(bytes, Json.Options)
                            ?? throw new JsonException("Plik danych jest pusty.");
                    _loaded = bytes;
                }
                _faulted = false;
                return;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                              && attempt < RefreshAttempts)
            {
                Thread.Sleep(RefreshRetryMs);
            }
            catch
            {
                _faulted = true;
                return;
            }
        }
    }

    private byte[]? ReadStrict()
    {
        for (var attempt = 1; attempt <= ReadAttempts; attempt++)
        {
            try
            {
                if (!File.Exists(_path)) return null;
                var bytes = File.ReadAllBytes(_path);
                // The result is discarded and only validates the bytes; a file caught mid-replace
                // fails here and is retried.
                JsonSerializer.Deserialize<T>(bytes, Json.Options);
                return bytes;
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
            {
                if (attempt >= ReadAttempts)
                    throw new IOException(L.T("store.error.cantRead", ("file", Path.GetFileName(_path))), ex);
                Thread.Sleep(LockRetryMs);
            }
        }
        return null;
    }

    private FileStream AcquireLock()
    {
        var lockPath = _path + ".lock";
        var deadline = DateTime.UtcNow + LockTimeout;
        while (true)
        {
            try
            {
                // FileShare.None makes this open fail while any other handle is open, which is
                // what acts as the lock, and DeleteOnClose removes the file on dispose.
                return new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite,
                    FileShare.None, 1, FileOptions.DeleteOnClose);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                if (DateTime.UtcNow >= deadline)
                    throw new IOException(L.T("store.error.busy"), ex);
                Thread.Sleep(LockRetryMs);
            }
        }
    }
}
