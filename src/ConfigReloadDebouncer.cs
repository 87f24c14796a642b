namespace PelteNo;

/// <summary>
/// A debounced watcher waits for its quiet interval to elapse before consuming
/// an event.  Every further event in a burst restarts the quiet interval.
/// </summary>
internal sealed class ConfigReloadDebouncer
{
    /// <summary>
    /// All timestamps and the delay must use the same clock and units.
    /// </summary>
    private readonly long _delay;
    private readonly object _sync = new();
    private long _lastRequest;
    private bool _pending;
    private bool _hasRevision;
    private long _revision;

    internal ConfigReloadDebouncer(long delay) => _delay = delay;

    internal bool Pending { get { lock (_sync) return _pending; } }

    /// <summary>A new decoded configuration restarts the quiet interval.</summary>
    internal void ObserveRevision(long revision, long now)
    {
        lock (_sync)
        {
            // A revision seen while nothing is pending is ignored, so it cannot start a reload on
            // its own.
            if (!_pending)
            {
                return;
            }

            // Only a changed revision restarts the interval. For example, with delay 500, a
            // request at 1000 and a new revision at 1300, TryTake succeeds from 1800.
            if (!_hasRevision || _revision != revision)
            {
                _revision = revision;
                _hasRevision = true;
                _lastRequest = now;
            }
        }
    }

    /// <summary>Record a monotone watcher event and restart the quiet interval.</summary>
    internal void Request(long now)
    {
        lock (_sync)
        {
            _lastRequest = now;
            _pending = true;
        }
    }

    internal bool TryTake(long now)
    {
        lock (_sync)
        {
            if (!_pending || now - _lastRequest < _delay)
            {
                return false;
            }

            // Only the pending flag is cleared. The last revision is kept, so a later report of
            // that same revision does not restart the interval.
            _pending = false;
            return true;
        }
    }
}
