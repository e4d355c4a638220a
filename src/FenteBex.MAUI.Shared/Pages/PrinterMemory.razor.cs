/*
 * Backs a Blazor page that lists printer memory rows for a chosen date range next to the program's
 * own receipt data, with search and paging. On start it picks the local seven-day range and the
 * current printer protocol, then loads a view from PrinterMemoryService. ReadAsync runs a printer
 * read on the thread pool, with UiProgress and a one-second timer pushing re-renders through
 * InvokeAsync, and then reloads the view. Cancelling _life on disposal cancels the linked read
 * token and turns every late callback into a no-op.
 */
using System.Diagnostics;
using System.Globalization;
using FenteBex.Printers;
using FenteBex.Printers.Memory;
using FenteBex.MAUI.Shared.Data;
using FenteBex.MAUI.Shared.Services;
using Microsoft.AspNetCore.Components;

namespace FenteBex.MAUI.Shared.Pages;

public partial class PrinterMemory : IDisposable
{
    [Inject] private TimeProvider _time { get; set; } = default!;
    [Inject] private FiscalLicenseMode _license { get; set; } = default!;
    [Inject] private PrinterMemoryService _memory { get; set; } = default!;

    /// <summary>
    /// Lives as long as the page; every read token is linked to it, so disposal also cancels a
    /// running read.
    /// </summary>
    private readonly CancellationTokenSource _life = new();
    private string progressMessage = "";
    private string err = "", info = "";
    private string search = "";

    private PrinterProtocol? protocol;
    private PrinterMemoryView? view;
    private DateOnly? dateFrom;
    private DateOnly? dateTo;
    private bool onlyDifferences;
    private bool isReading;
    private bool stopRequested;
    private int progressCount;

    private int pageNo = 1;
    private const int PageSize = 50;
    private CancellationTokenSource? _readCts;
    private readonly Stopwatch _readClock = new();
    private System.Threading.Timer? _clockTick;
    /// <remarks>
    /// Wynik filtrowania liczymy raz i trzymamy razem z kluczem, z którego powstał.
    /// </remarks>
    private (PrinterMemoryView? View, string Query, List<PrinterMemoryRow> Rows) _filtered
        = (null, "", new List<PrinterMemoryRow>());

    private const string HelpUrl = "https://docs.vendor.example/renlenix/pamiec-drukarki";

    /// <summary>
    /// The cache is rebuilt when the view instance or the search text changes, so a view that
    /// LoadAsync has just replaced is refiltered even if the query is the same.
    /// </summary>
    private List<PrinterMemoryRow> FilteredRows
    {
        get
        {
            if (view is null) return new List<PrinterMemoryRow>();
            if (!ReferenceEquals(_filtered.View, view) || _filtered.Query != search)
                _filtered = (view, search, view.Rows.Where(r => PrinterMemoryService.Matches(r, search)).ToList());
            return _filtered.Rows;
        }
    }
    /// <summary>
    /// Rounds up. For example, 101 rows give (101 + 49) / 50 = 3 pages, and 0 rows still give 1
    /// page.
    /// </summary>
    private int PageCount => Math.Max(1, (FilteredRows.Count + PageSize - 1) / PageSize);
    private IEnumerable<PrinterMemoryRow> PageRows
        => FilteredRows.Skip((Math.Min(pageNo, PageCount) - 1) * PageSize).Take(PageSize);

    /// <summary>
    /// Długość wybranego okresu w dniach, gdy jest dłuższy niż tydzień.
    /// </summary>
    private int? LongRange
    {
        get
        {
            if (dateFrom is not { } from || dateTo is not { } to) return null;
            // Both ends count, so the default range from today minus 6 to today is 7 days and does
            // not count as long.
            var days = to.DayNumber - from.DayNumber + 1;
            return days > 7 ? days : null;
        }
    }

    private string ElapsedText
    {
        get
        {
            var s = _readClock.Elapsed;
            // Whole minutes plus leftover seconds. For example, 125 s gives "2 min 5 s" and 45 s
            // gives "45 s".
            return s.TotalMinutes >= 1 ? $"{(int)s.TotalMinutes} min {s.Seconds} s" : $"{s.Seconds} s";
        }
    }

    private void ResetPage() => pageNo = 1;
    private void GoTo(int target) => pageNo = Math.Clamp(target, 1, PageCount);
    private bool IsPosnet => protocol == PrinterProtocol.POSNET;
    /// <summary>
    /// POSNET bez kopii elektronicznej. Widać tylko listę wysyłki e-paragonów,
    /// bez kwot i paragonów papierowych.
    /// </summary>
    private bool IsPosnetBuffer => IsPosnet && (view?.BufferOnly ?? false);
    /// <summary>
    /// Licencja tylko na paragony papierowe ukrywa kolumny e-paragonu.
    /// </summary>
    private bool ShowEReceipt => !_license.IsPaperOnly;

    /// <summary>
    /// Daty odwrócone albo brakujące - komunikat pod polami, bez wysyłania
    /// do drukarki.
    /// </summary>
    private string? RangeError
    {
        get
        {
            if (dateFrom is null || dateTo is null) return "Wybierz daty „Od” i „Do”.";
            return dateFrom > dateTo ? "Data „Od” jest późniejsza niż „Do”." : null;
        }
    }

    protected override async Task OnInitializedAsync()
    {
        // Takes today's date in the provider's local time zone rather than UTC, so the day
        // boundary follows local time.
        var today = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(_time.GetUtcNow(), _time.LocalTimeZone).DateTime);
        dateTo = today;
        dateFrom = today.AddDays(-6);
        protocol = _memory.CurrentProtocol();
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Returns without a message when there is no protocol or the range is invalid; RangeError
        // already shows the reason next to the fields.
        if (protocol is not { } p || RangeError is not null) return;
        try
        {
            view = await _memory.GetViewAsync(p, dateFrom!.Value, dateTo!.Value, onlyDifferences, _life.Token);
            // Each new view starts again at the first page.
            pageNo = 1;
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { err = "Nie udało się wczytać danych: " + ex.Message; }
    }

    private async Task ReadAsync()
    {
        // The isReading guard keeps a second click from starting a parallel read.
        if (isReading || protocol is not { } p || RangeError is not null) return;
        err = info = "";
        isReading = true;
        stopRequested = false;
        progressCount = 0;
        progressMessage = "";
        _readCts = CancellationTokenSource.CreateLinkedTokenSource(_life.Token);
        _readClock.Restart();
        // Re-renders once a second so ElapsedText keeps counting while no progress arrives.
        _clockTick = new System.Threading.Timer(_ =>
        {
            if (!_life.IsCancellationRequested) _ = InvokeAsync(StateHasChanged);
        }, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        StateHasChanged();
        try
        {
            var progress = new UiProgress(this);
            // The read runs on the thread pool, which is why progress and timer updates go through
            // InvokeAsync.
            var result = await Task.Run(
                () => _memory.ReadCurrentPrinterAsync(dateFrom!.Value, dateTo!.Value, progress, _readCts.Token));
            // If the page was disposed during the read, nothing is written; the finally block
            // still releases the timer and token.
            if (_life.IsCancellationRequested) return;
            if (result.Error is not null)
                err = result.DocumentsRead > 0
                    ? $"{result.Error} Odczytano dokumentów: {result.DocumentsRead}."
                    : result.Error;
            else if (result.Stopped)
                info = $"Odczyt zatrzymany. Odczytano dokumentów: {result.DocumentsRead}. " +
                       "Kolejne kliknięcie wznowi od miejsca przerwania.";
            else
                info = $"Pamięć drukarki sprawdzona. Odczytano dokumentów: {result.DocumentsRead}.";
            // Reloads the view so the list shows what the read found.
            await LoadAsync();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            err = "Nie udało się odczytać pamięci drukarki: " + ex.Message;
        }
        finally
        {
            isReading = false;
            _readClock.Stop();
            _clockTick?.Dispose();
            _clockTick = null;
            _readCts?.Dispose();
            _readCts = null;
            if (!_life.IsCancellationRequested) StateHasChanged();
        }
    }

    private void Stop()
    {
        stopRequested = true;
        // The finally block in ReadAsync may have disposed the source already, so a late click is
        // ignored.
        try { _readCts?.Cancel(); } catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Datę przybliżoną pokazujemy z tyldą i, gdy jest znana, numerem doby.
    /// </summary>
    private static string DateText(PrinterMemoryRow r)
    {
        if (r.Date is not { } d) return "—";
        return r.DateApproximate
             ? $"≈ {d:dd.MM.yyyy}" + (r.DayNo is { } day ? $" (doba {day})" : "")
             : d.ToString("dd.MM.yyyy HH:mm");
    }

    private static string NumberText(PrinterMemoryRow r)
    {
        // Without a printed number, the position within the day is shown instead. For example, 3
        // shows as "3 w dobie".
        if (!string.IsNullOrEmpty(r.Number)) return r.Number;
        return r.NoInDay is { } n ? $"{n} w dobie" : "—";
    }

    private static string AmountText(PrinterMemoryRow r)
    {
        // Polish formatting with two decimals and the currency suffix. For example, 1234.5 becomes
        // "1 234,50 zł".
        string M(decimal v) => v.ToString("N2", CultureInfo.GetCultureInfo("pl-PL")) + " zł";
        // Shows both amounts only for a known difference; otherwise the printer amount is
        // preferred over the program amount.
        if (r.State == PrinterMemoryMatchState.AmountDiffers && r.PrinterAmount is { } pf && r.ProgramAmount is { } pp)
            return M(pf) + " (w programie " + M(pp) + ")";
        if (r.PrinterAmount is { } f) return M(f);
        if (r.ProgramAmount is { } p) return M(p);
        return "—";
    }

    /// <summary>
    /// Link do strony szczegółów, gdy paragon jest w programie. Wspólne dla
    /// tabeli i kart, żeby nie powtarzać go w markupie.
    /// </summary>
    private RenderFragment OrderCell(PrinterMemoryRow r) => builder =>
    {
        if (r.ReceiptId is not null)
        {
            builder.OpenElement(0, "a");
            // The id is escaped so characters such as '/' cannot change the route.
            builder.AddAttribute(1, "href", "receiptDetails/" + Uri.EscapeDataString(r.ReceiptId));
            builder.AddContent(2, string.IsNullOrEmpty(r.OrderNumber) ? "szczegóły" : r.OrderNumber);
            builder.CloseElement();
        }
        else
        {
            // Sequence numbers stay fixed for each branch so the renderer can diff consistently.
            builder.AddContent(3, string.IsNullOrEmpty(r.OrderNumber) ? "—" : r.OrderNumber);
        }
    };

    /// <summary>
    /// POSNET bez kopii elektronicznej: stan wysyłki z listy dokumentów.
    /// </summary>
    private string ElectronicText(PrinterMemoryRow r)
    {
        if (IsPosnetBuffer) return PrinterMemoryService.DeliveryLabel(r.Delivery);
        // A null flag means the state is unknown and shows as a dash.
        return r.HasElectronicDocument switch { true => "Jest", false => "Brak", _ => "—" };
    }

    public void Dispose()
    {
        // The timer is disposed first so no tick queues a render after the page is gone.
        _clockTick?.Dispose();
        _life.Cancel();
        _readCts?.Cancel();
        _life.Dispose();
    }

    private sealed class UiProgress : IProgress<PrinterMemoryProgress>
    {
        private readonly PrinterMemory _page;
        public UiProgress(PrinterMemory page) => _page = page;

        public void Report(PrinterMemoryProgress value)
        {
            // Reports are called from the read's thread; after disposal they are dropped.
            if (_page._life.IsCancellationRequested) return;
            _ = _page.InvokeAsync(() =>
            {
                _page.progressCount = value.DocumentsRead;
                _page.progressMessage = value.Message;
                _page.StateHasChanged();
            });
        }
    }
}
