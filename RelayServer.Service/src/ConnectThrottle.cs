namespace RelayServer.Service;

/// <summary>
/// Brute-force brake for the directory password: repeated failures for a key lock that
/// key out for a while.
/// </summary>
public sealed class ConnectThrottle
{
    /// <summary>
    /// Holds the failures inside the window in arrival order, oldest first. MinValue in LockedUntil
    /// means the key was never locked.
    /// </summary>
    private sealed class Entry
    {
        public readonly Queue<DateTime> Failures = new();
        public DateTime LockedUntil = DateTime.MinValue;
    }

    private readonly int _maxFailures;
    private readonly TimeSpan _window;
    private readonly TimeSpan _lockout;
    private readonly Func<DateTime> _clock;
    private readonly Dictionary<string, Entry> _entries;
    private readonly object _gate;

    public ConnectThrottle(
        int maxFailures = 5,
        TimeSpan? window = null,
        TimeSpan? lockout = null,
        Func<DateTime>? clock = null)
    {
        _maxFailures = maxFailures;
        _window = window ?? TimeSpan.FromMinutes(10);
        _lockout = lockout ?? TimeSpan.FromMinutes(10);
        _clock = clock ?? (() => DateTime.UtcNow);
        // Keys are matched without regard to case, so differently cased forms of one key share one
        // count and one lockout.
        _entries = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        _gate = new object();
    }

    public bool IsLocked(string key)
    {
        lock (_gate)
        {
            if (!_entries.TryGetValue(key, out var entry))
            {
                return false;
            }

            var now = _clock();
            // A locked entry is kept even with an empty queue, because Failure clears the queue
            // when it locks.
            if (entry.LockedUntil > now)
            {
                return true;
            }

            Prune(entry, now);
            if (entry.Failures.Count == 0)
            {
                // An entry with no lock and no recent failures is dropped, which keeps the table
                // from growing.
                _entries.Remove(key);
            }

            return false;
        }
    }

    /// <summary>
    /// Records one failure for the key. While the key is locked the failure is ignored, so
    /// a flood that starts during an active lockout cannot extend it — the lockout window
    /// is fixed from its start.
    /// </summary>
    public void Failure(string key)
    {
        lock (_gate)
        {
            var now = _clock();
            // Stale entries are swept only past 1024 entries, before the new key is added. Locked
            // entries survive the sweep.
            if (_entries.Count > 1024)
            {
                // Attacker-chosen keys: sweep stale entries once the table gets big.
                Sweep(now);
            }

            if (!_entries.TryGetValue(key, out var entry))
            {
                _entries[key] = entry = new Entry();
            }

            if (entry.LockedUntil > now)
            {
                return;
            }

            Prune(entry, now);
            entry.Failures.Enqueue(now);
            // With the defaults, the fifth failure within 10 minutes locks the key for 10 minutes.
            // Clearing the queue makes counting restart from zero after the lock. A maxFailures of
            // 1 or less locks on the first failure.
            if (entry.Failures.Count >= _maxFailures)
            {
                entry.LockedUntil = now + _lockout;
                entry.Failures.Clear();
            }
        }
    }

    private void Prune(Entry entry, DateTime now)
    {
        // A failure exactly one window old is still counted, because the comparison is strict.
        while (entry.Failures.Count > 0 && now - entry.Failures.Peek() > _window)
        {
            entry.Failures.Dequeue();
        }
    }

    private void Sweep(DateTime now)
    {
        foreach (var (key, entry) in _entries.ToList())
        {
            if (entry.LockedUntil > now)
            {
                continue;
            }

            Prune(entry, now);
            if (entry.Failures.Count == 0)
            {
                _entries.Remove(key);
            }
        }
    }
}
