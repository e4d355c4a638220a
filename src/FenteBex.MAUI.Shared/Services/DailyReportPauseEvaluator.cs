using FenteBex.MAUI.Shared.Data;
using FenteBex.Printers;
using FenteBex.Printers.Models;

namespace FenteBex.MAUI.Shared.Services;

/// <summary>
/// Stan pauzy sprzedaży po wydrukowaniu raportu dobowego: kiedy raport wydrukowano,
/// kiedy sprzedaż zostanie wznowiona i czy raport zakończył się komunikatem błędu.
/// </summary>
public sealed record DailyReportPauseInfo(
    DateTime ReportPrintedAt,
    DateTime ResumeAt,
    bool ReportSkippedAsEmpty);

/// <summary>
/// Współdzielona decyzja pauzy po raporcie dobowym. Wynik zapytania o raport jest
/// buforowany przez <c>CacheDuration</c> dla tego samego progu; zmiana stanu jest
/// zgłaszana zdarzeniem <see cref="Changed"/>.
/// </summary>
public sealed class DailyReportPauseEvaluator
{
    /// <summary>
    /// Okres zachowania wyniku zapytania o raport.
    /// </summary>
    public static readonly TimeSpan CacheDuration = TimeSpan.FromSeconds(5);

    private readonly DatabaseTools _databaseTools;
    private readonly SqlQuietWindowState _quietWindow;
    private readonly TimeProvider _time;
    private readonly object _gate = new();

    public DailyReportPauseEvaluator(
        DatabaseTools databaseTools,
        SqlQuietWindowState quietWindow,
        TimeProvider time)
    {
        _databaseTools = databaseTools;
        _quietWindow = quietWindow;
        _time = time;
    }

    /// <summary>
    /// Ostatnio wyznaczony stan, bez nowego zapytania.
    /// </summary>
    public DailyReportPauseInfo? Current
    {
        get { lock (_gate) { return _current; } }
    }

    private DailyReportPauseInfo? _current;

    /// <summary>
    /// Ostatni wynik zapytania: próg, moment zapytania i znaleziony raport.
    /// </summary>
    private (DateTime Threshold, DateTimeOffset At, DailyReportHistory? Report)? _cache;

    public event Action? Changed;

    /// <summary>
    /// Wyznacza stan pauzy na podstawie ustawień i bieżącego czasu z <c>TimeProvider</c>.
    /// </summary>
    public async Task<DailyReportPauseInfo?> GetCurrentAsync(
        FiscalUserSettings settings,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(settings);

        // W oknie ciszy SQL zwracany jest ostatni znany stan bez odpytywania bazy.
        if (_quietWindow.IsActive)
        {
            // Returns without calling Publish, so Changed is not raised while the quiet window is
            // active.
            return Current;
        }

        var now = _time.GetLocalNow().DateTime;
        DailyReportPauseInfo? result = null;

        if (settings.GetDailyReportPauseWindow(now) is { } window)
        {
            // A report found after the threshold starts the pause; no window or no report gives a
            // null result, which ends any pause.
            var report = await FindReportAsync(window.Threshold, ct).ConfigureAwait(false);
            if (report is not null)
            {
                result = new DailyReportPauseInfo(
                    report.PrintedAt,
                    window.ResumeAt,
                    ReportSkippedAsEmpty: report.ErrorMessage is not null);
            }
        }

        Publish(result);
        return result;
    }

    /// <summary>
    /// Zwraca buforowany raport dla tego samego progu, jeśli nie minął <c>CacheDuration</c>;
    /// w przeciwnym razie odpytuje bazę i zapamiętuje wynik.
    /// </summary>
    private async Task<DailyReportHistory?> FindReportAsync(DateTime threshold, CancellationToken ct)
    {
        var now = _time.GetUtcNow();
        lock (_gate)
        {
            // A hit needs the same threshold and an age under CacheDuration; a new threshold, such
            // as after the pause window moves to another day, always queries the database.
            if (_cache is { } cached && cached.Threshold == threshold && now - cached.At < CacheDuration)
            {
                return cached.Report;
            }
        }

        // The query runs outside the lock, so concurrent callers can each query and the last one
        // to finish overwrites the cache.
        var report = await _databaseTools.GetFirstSuccessfulDailyReportSince(threshold, ct).ConfigureAwait(false);

        lock (_gate)
        {
            // The stored time is taken before the query, so a slow query shortens how long its
            // result stays cached.
            _cache = (threshold, now, report);
        }

        return report;
    }

    private void Publish(DailyReportPauseInfo? result)
    {
        bool changed;
        lock (_gate)
        {
            // Records compare by value, so re-deriving the same pause state does not raise
            // Changed.
            changed = !Equals(_current, result);
            _current = result;
        }

        if (!changed)
        {
            return;
        }

        try
        {
            // Invoked outside the lock so handlers can read Current without deadlocking.
            Changed?.Invoke();
        }
        catch
        {
            // Błąd subskrybenta nie przerywa publikacji stanu.
        }
    }
}
