/*
 * Lists stored daily reports for a chosen date range, one page of 31 at a time, and lets the user
 * read reports from the printer, build a PDF summary of the range, or open one report with its own
 * PDF in a modal. It starts on the current month and loads the first page; range changes, paging
 * and sync all go through LoadPage. The three busy flags together form IsWorking, which blocks
 * paging, sync and the range PDF while any of them runs. One cancellation source feeds every
 * service call and is cancelled on dispose; cancellations are swallowed, not reported.
 */
using FenteBex.MAUI.Shared.Services;
using FenteBex.Printers.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace FenteBex.MAUI.Shared.Components.Pages.DailyReports;

public partial class DailyReports : ComponentBase, IDisposable
{
    [Inject] private TimeProvider _time { get; set; } = default!;
    [Inject] private DailyReportReaderService _reader { get; set; } = default!;
    [Inject] private DailyReportsService _reports { get; set; } = default!;

    /// <summary>
    /// Used both as the page length and to compute the skip offset for GetPageAsync.
    /// </summary>
    private const int PageSize = 31;

    private readonly CancellationTokenSource _cts = new();

    private DateOnly? dateFrom;
    private DateOnly? dateTo;

    private IReadOnlyList<DailyReportListItem> pageItems = [];
    private int totalCount;
    private int currentPage = 1;

    private bool isLoading;
    private bool isSyncing;
    private bool isBuildingPdf;

    private string rangePdfB64;
    private string err = "", info = "";

    private DailyReport selected;
    private string selectedPdfB64;
    private bool showFullSignature;
    private bool focusModal;
    private ElementReference modalRef;

    /// <summary>
    /// Never below 1, even with no reports; 62 reports give 2 pages, 63 give 3.
    /// </summary>
    private int totalPages => Math.Max(1, (int)Math.Ceiling(totalCount / (double)PageSize));
    private bool IsWorking => isLoading || isSyncing || isBuildingPdf;

    /// <summary>
    /// Null only when both dates are set and From is not after To; any message blocks loading, sync
    /// and the range PDF.
    /// </summary>
    private string RangeError => dateFrom is null || dateTo is null
        ? "Wybierz daty „Od” i „Do”."
        : dateFrom > dateTo ? "Data „Od” nie może być późniejsza niż data „Do”." : null;

    protected override async Task OnInitializedAsync()
    {
        var range = DailyReportDateRange.CurrentMonth(_time);
        dateFrom = range.From;
        dateTo = range.To;
        await LoadPage();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The flag is cleared before focusing, so focus moves to the modal only once per opening
        // and later renders leave it alone.
        if (!focusModal || selected is null) return;
        focusModal = false;
        try { await modalRef.FocusAsync(); } catch { /* komponent zniknął */ }
    }

    private async Task OnRangeChanged()
    {
        // A prepared summary belongs to the old range, so it is dropped.
        rangePdfB64 = null;
        err = info = "";
        currentPage = 1;
        await LoadPage();
    }

    private async Task GoToPage(int page)
    {
        if (IsWorking || page < 1 || page > totalPages) return;
        currentPage = page;
        await LoadPage();
    }

    private async Task LoadPage()
    {
        // An invalid range empties the list without calling the service.
        if (RangeError is not null)
        {
            totalCount = 0;
            pageItems = [];
            return;
        }

        // Old rows are cleared first so they are not shown under the new range while loading.
        pageItems = [];
        totalCount = 0;
        isLoading = true;
        StateHasChanged();
        try
        {
            totalCount = await _reports.CountAsync(dateFrom!.Value, dateTo!.Value, _cts.Token);
            // Clamps the page when the count shrank: on page 3 with only 40 reports left, the page
            // becomes 2 and the offset 31.
            if (currentPage > totalPages) currentPage = totalPages;
            pageItems = await _reports.GetPageAsync(dateFrom!.Value, dateTo!.Value, (currentPage - 1) * PageSize, PageSize, _cts.Token);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { err = "Nie udało się wczytać raportów: " + ex.Message; }
        finally
        {
            isLoading = false;
            StateHasChanged();
        }
    }

    /// <summary>Odczyt z drukarki. Sama nic nie wstrzymuje — serwis czeka,
    /// aż drukarka skończy wystawiać paragon.</summary>
    private async Task SyncAsync()
    {
        if (IsWorking || RangeError is not null) return;
        err = info = "";
        isSyncing = true;
        StateHasChanged();
        try
        {
            var result = await _reader.SyncCurrentPrinterRangeAsync(dateFrom!.Value, dateTo!.Value, _cts.Token);
            if (result.Error is not null)
                err = "Odczyt z drukarki: " + result.Error;
            else
                info = $"Odczytano raportów: {result.Read}. Zapisano nowych: {result.Saved}. " + (result.LimitReached ? "Odczytano 400 raportów wstecz; starszych program nie pobiera" : result.ReachedStart ? "Sprawdzono historię do początku wybranego zakresu." : "");
            // Sync may have saved new reports, so the old summary is invalidated and the page
            // reloaded.
            rangePdfB64 = null;
            await LoadPage();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { err = "Nie udało się odczytać raportów: " + ex.Message; }
        finally
        {
            isSyncing = false;
            StateHasChanged();
        }
    }

    private async Task BuildRangePdfAsync()
    {
        if (IsWorking || RangeError is not null) return;
        // The dates are copied before any await so the PDF covers exactly the range that was
        // queried, even if the inputs change meanwhile.
        var from = dateFrom!.Value;
        var to = dateTo!.Value;
        err = info = "";
        isBuildingPdf = true;
        StateHasChanged();
        try
        {
            var rows = await _reports.GetRangeAsync(from, to, _cts.Token);
            // The PDF is built on the thread pool so the UI stays responsive.
            var bytes = await Task.Run(() => DailyReportPdf.BuildRange(from, to, rows, InstanceInfo.IsNamed ? InstanceInfo.Name : null));
            rangePdfB64 = Convert.ToBase64String(bytes);
            info = "Zestawienie za okres gotowe — kliknij „Pobierz zestawienie”.";
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { err = "Nie udało się przygotować PDF: " + ex.Message; }
        finally
        {
            isBuildingPdf = false;
            StateHasChanged();
        }
    }

    private async Task OpenAsync(int id)
    {
        err = "";
        try
        {
            selected = await _reports.GetAsync(id, _cts.Token);
            showFullSignature = false;
            selectedPdfB64 = null;
            if (selected is null)
            {
                err = "Nie znaleziono raportu.";
                return;
            }

            // Renders the modal with the report before its PDF is ready.
            focusModal = true;
            StateHasChanged();

            // The PDF is kept only if the same report is still open, since the user may close it
            // or open another while it builds.
            var report = selected;
            var bytes = await Task.Run(() => DailyReportPdf.BuildSingle(report, InstanceInfo.IsNamed ? InstanceInfo.Name : null));
            if (selected?.Id == report.Id)
                selectedPdfB64 = Convert.ToBase64String(bytes);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { err = "Nie udało się otworzyć raportu: " + ex.Message; }
    }

    private void Close()
    {
        selected = null;
        selectedPdfB64 = null;
    }

    private void OnModalKeyDown(KeyboardEventArgs e)
    {
        if (e.Key == "Escape") Close();
    }

    /// <summary>
    /// Signatures over 24 characters show the first 12, an ellipsis and the last 12; a 40-character
    /// one becomes 25 characters.
    /// </summary>
    private static string ShortSignature(string s) => s.Length > 24 ? s[..12] + "…" + s[^12..] : s;

    public void Dispose()
    {
        // Cancelling first makes pending service calls stop before the source is disposed.
        _cts.Cancel();
        _cts.Dispose();
    }
}
