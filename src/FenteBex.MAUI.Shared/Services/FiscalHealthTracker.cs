namespace FenteBex.MAUI.Shared.Services;

/// <summary>
/// Śledzi niedostępność drukarki i trwałość błędów cyklu. Pojedynczy nieudany cykl nie jest
/// jeszcze błędem trwałym — staje się nim dopiero, gdy cykle zawodzą nieprzerwanie przez
/// <see cref="PersistentAfter"/>.
/// </summary>
public sealed class FiscalHealthTracker
{
    public static readonly TimeSpan PersistentAfter = TimeSpan.FromMinutes(2);

    private readonly TimeProvider _time;
    private readonly object _lock = new();
    private DateTimeOffset? _failingSince;
    private string? _failure;
    private string? _printerUnreachable;

    public FiscalHealthTracker(TimeProvider time) => _time = time;

    public void CycleSucceeded()
    {
        // Any success resets the failure window, so a later failure starts a new two-minute count.
        lock (_lock) { _failingSince = null; _failure = null; }
    }

    public void CycleFailed(string reason)
    {
        lock (_lock)
        {
            // Only the first failure in a row sets the start time; later ones just replace the
            // reason.
            _failingSince ??= _time.GetUtcNow();
            _failure = reason;
        }
    }

    public void SetPrinterUnreachable(string? reason)
    {
        lock (_lock)
        {
            _printerUnreachable = reason;
        }
    }

    public string? PrinterUnreachable { get { lock (_lock) return _printerUnreachable; } }

    /// <summary>
    /// Null until failures have lasted at least PersistentAfter, e.g. first failure at 10:00
    /// reports from 10:02 on, with the latest reason.
    /// </summary>
    public string? PersistentFailure
    {
        get
        {
            lock (_lock)
                return _failingSince is { } since && _time.GetUtcNow() - since >= PersistentAfter
                    ? _failure
                    : null;
        }
    }
}
