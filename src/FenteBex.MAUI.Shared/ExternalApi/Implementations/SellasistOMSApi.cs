/*
 * Adapts the shop's order-management API to the program's OMS interfaces. It turns listed receipt
 * documents into printer Receipt models and writes print results, order statuses and order fields
 * back to the shop. The constructor reads the fiscal settings, sets the API credentials and
 * configures the optional rate limiter; ThrotleRequest then records each throttled request under a
 * pool key built in SetApiDetails. GetOMSRecepits lists pending documents, drops the ones already
 * being handled, fetches each one with up to three attempts and converts it. Documents that keep
 * failing are marked in the shop so the others still go through. The bulk helpers walk the pending
 * or suspended lists one document at a time, counting successes and logging failures without
 * stopping.
 */
using MidaDex;
using FenteBex.MAUI.Shared.ExternalApi.Interfaces;
using FenteBex.MAUI.Shared.FiscalHelper;
using FenteBex.Printers;
using FenteBex.Printers.Converters;
using FenteBex.Printers.Models;
using CalmeZa.Shared.Baselinker.Models;
using CalmeZa.Shared.Sellasist;
using CalmeZa.Shared.Sellasist.Models;
using Microsoft.Extensions.Logging;

namespace FenteBex.MAUI.Shared.ExternalApi.Implementations;

[LogSource("OMS: Sellasist")]
internal class SellasistOMSApi : SellasistApi, IOmsAPI, IOmsOrderFieldReader
{
    /// <summary>
    /// Each method asks the resolver again instead of caching the settings, so it always uses the
    /// settings current at call time.
    /// </summary>
    private readonly FiscalSettingsResolver _fiscalSettingsResolver;
    /// <summary>
    /// Optional and null when not injected; every use is null-conditional, so the class also works
    /// without shared rate accounting.
    /// </summary>
    private readonly Services.Pos.Oms.PosOmsRateLimiter _requestLimiter;
    private readonly ILogger<SellasistApi> _logger;
    private readonly ILogger<SellasistOMSApi> _log;

    /// <summary>
    /// Empty until SetApiDetails runs. The constructor calls it before returning, so requests made
    /// afterwards are recorded under a real key.
    /// </summary>
    private string _receiptPoolKey = "";

    /// <summary>
    /// Od tylu paragonów do druku postęp pobierania jest logowany na poziomie Information, poniżej — na poziomie Debug.
    /// </summary>
    internal const int ProgressInfoThreshold = 10;

    /// <summary>
    /// The same settings object supplies the token, the per-minute limit and the base URL here, and
    /// is also passed to the limiter's Configure.
    /// </summary>
    public SellasistOMSApi(ILogger<SellasistApi> logger, ILogger<SellasistOMSApi> log, FiscalSettingsResolver fiscalSettingsResolver, Services.Pos.Oms.PosOmsRateLimiter requestLimiter = null)
        : base(logger)
    {
        var settings = fiscalSettingsResolver.GetFiscalUserSettings();
        // Without a cast this resolves to the `new` SetApiDetails below, not the base one, so the
        // pool key is computed as well.
        SetApiDetails(settings.TokenAPI, settings.ApiLimitPerMinute, "EParagon", settings.ApiBaseUrl);
        _fiscalSettingsResolver = fiscalSettingsResolver;
        _requestLimiter = requestLimiter;
        requestLimiter?.Configure(settings);
        _logger = logger;
        _log = log;
    }

    /// <summary>
    /// Klucz puli limitu jest składany ze źródła (adres sklepu + token), więc każdy sklep ma własną pulę.
    /// </summary>
    public new void SetApiDetails(string tokenApi, int callsPerMinute = 60, string apiName = "EParagon", string _baseUrl = "", bool extendedLogs = false)
    {
        // The base is configured first; the pool key then uses the same URL and token, so both
        // stay consistent after any later reconfiguration.
        base.SetApiDetails(tokenApi, callsPerMinute, apiName, _baseUrl, extendedLogs);
        // The key combines a fixed source name, the API root derived from the base URL, and the
        // token. Two shops, or two tokens on one shop, therefore count against separate pools.
        _receiptPoolKey = Services.Pos.Oms.PosOmsRateLimiter.Key("sellasist",
            Services.Pos.Oms.SellasistPosOmsGateway.ApiRoot(_baseUrl), tokenApi);
    }

    /// <summary>
    /// Każde zapytanie do sklepu jest po odczekaniu odstępu odnotowywane w puli limitu.
    /// </summary>
    protected override async Task ThrotleRequest(CancellationToken ct = default)
    {
        // The request is recorded only after the base wait has finished, so the pool sees the
        // moment the request actually goes out. A cancelled wait throws before anything is
        // recorded.
        await base.ThrotleRequest(ct).ConfigureAwait(false);
        _requestLimiter?.RecordReceipt(_receiptPoolKey);
    }
    public async Task AddOrderFileField(string orderNumber, int fieldId, string base64String, string fileName, CancellationToken ct = default)
    {
        // The order number must be numeric: long.Parse throws FormatException on any other text
        // before any request is sent.
        await base.AddOrderFileField(long.Parse(orderNumber), fieldId, base64String, ct);
    }

    public async Task ChangeOrderStatus(string orderNumber, long errorStatus, CancellationToken ct = default)
    {
        await base.ChangeOrderStatus(long.Parse(orderNumber), errorStatus, ct);
    }

    public async Task<OMSConfigurationData> GetOMSConfigurationData()
    {
        // Statuses are mandatory and a null result aborts the whole call. Custom fields may be
        // null and fall back to an empty dictionary below.
        var statuses = await GetStatuses() ?? throw new Exception("Błąd przy pobieraniu statusów z Sellasist");
        var customFields = await GetOrderFields();
        var allSeries = await GetSeries();
        // Only series with an id of 1000 or more are listed, labelled or offered in the Series
        // dictionary.
        var series = allSeries.Where(x => x.Id >= 1000).ToList();
        var settings = _fiscalSettingsResolver.GetFiscalUserSettings();
        // A series-field error from the shop is rethrown with the "save the series" message, so it
        // stops the configuration load. A null list counts as 0.
        int pendingFiscalizationCount = (await TranslateSellasistSeriesError(() => GetNewRecepitsNewDocs(settings.SeriesId)))?.Count ?? 0;

        string messege;
        // A series id of zero or less means no series is selected, and the message counts pending
        // receipts across all series.
        if (settings.SeriesId <= 0)
        {
            messege = "Ilość niezafiskalizowanych paragonów we wszystkich seriach: " + pendingFiscalizationCount;
        }
        else
        {
            // If the configured series is not in the filtered list, for example id 500, the raw id
            // is shown. The label is built before the translation loop, so it uses the shop's raw
            // type, e.g. "receipts PAR".
            var selectedSeria = series.FirstOrDefault(s => s.Id == settings.SeriesId);
            var seriaLabel = selectedSeria == null
                ? settings.SeriesId.ToString()
                : (selectedSeria.DocumentType + " " + selectedSeria.Prefix).Trim();
            messege = "Ilość niezafiskalizowanych paragonów w serii " + seriaLabel + ": " + pendingFiscalizationCount;
        }
        // Renames singular and plural type codes in place to Polish display names, e.g. "invoice"
        // and "invoices" both become "Faktura". Unknown types keep their value.
        foreach (var item in series)
        {
            switch (item.DocumentType)
            {
                case "invoices":
                    item.DocumentType = "Faktura";
                    break;
                case "invoice":
                    item.DocumentType = "Faktura";
                    break;
                case "receipts":
                    item.DocumentType = "Paragon";
                    break;
                case "receipt":
                    item.DocumentType = "Paragon";
                    break;
                case "corrects":
                    item.DocumentType = "Korekta";
                    break;
                case "correction":
                    item.DocumentType = "Korekta";
                    break;
                default:
                    item.DocumentType = item.DocumentType;
                    break;

            }
        }
        // ToDictionary throws on duplicate ids in the status, field or series lists.
        return new OMSConfigurationData()
        {
            Statuses = statuses.ToDictionary(x => x.Id, x => x.Name),
            CustomFields = customFields?.ToDictionary(x => x.Id, x => x.Name) ?? [],
            Series = series.ToDictionary(x => x.Id, x => x.DocumentType + " " + x.Prefix),
            PendingFiscalizationCount = pendingFiscalizationCount,
            Messege = messege,
        };
    }

    /// <summary>
    /// Uses the older receipt endpoints. It returns null when nothing is listed, and a receipt that
    /// fails or comes back null is only logged and skipped, never marked in the shop.
    /// </summary>
    public async Task<List<Receipt>> GetOMSRecepitsOld(int seriesId, CancellationToken ct)
    {
        var settings = _fiscalSettingsResolver.GetFiscalUserSettings();
        List<SellasistReceipt> receipts = await GetNewRecepits(seriesId, ct);
        if (receipts is null || receipts.Count == 0)
            return null;

        if (settings.PrintOnlyOneReceipt)
            receipts = receipts.Take(1).ToList();

        var result = new List<Receipt>();
        foreach (var receipt in receipts)
        {
            try
            {
                var fullReceipt = await GetReceiptByReceiptId(receipt.Id, ct);
                if (fullReceipt is null)
                    continue;

                var convertedReceipt = ReceiptConverters.FromSellasistReceipt(fullReceipt);
                result.Add(convertedReceipt);
            }
            catch (Exception ex)
            {
                _logger.LogError($"Error while processing receipt with ID {receipt.Id}: {ex.Message}");
            }
        }
        return result;
    }

    // Wywołanie bez pomijanych paragonów — pusty zbiór.
    public Task<List<Receipt>> GetOMSRecepits(int seriesId, CancellationToken ct)
        => GetOMSRecepits(seriesId, new HashSet<string>(), ct);

    /// <summary>
    /// Returns null when the shop lists nothing or everything is skipped. Otherwise it returns the
    /// fetched receipts, which may be fewer than listed or none at all.
    /// </summary>
    public async Task<List<Receipt>> GetOMSRecepits(int seriesId, IReadOnlySet<string> skipReceiptIds, CancellationToken ct = default)
    {
        var settings = _fiscalSettingsResolver.GetFiscalUserSettings();
        var newDocFormatList = await TranslateSellasistSeriesError(() => GetNewRecepitsNewDocs(seriesId, ct));
        if (newDocFormatList is null || newDocFormatList.Count == 0)
            return null;
        var totalListed = newDocFormatList.Count;
        // Counted before filtering, only so the progress log can report how many were skipped.
        var skipped = newDocFormatList.Count(r => skipReceiptIds.Contains(r.Id.ToString()));
        // The list goes through OmsReceiptPick.Select, keyed by the id as a string. onlyOne is
        // false because the "one at a time" setting is applied inside the loop instead.
        newDocFormatList = OmsReceiptPick.Select(newDocFormatList, r => r.Id.ToString(), skipReceiptIds, onlyOne: false);
        if (newDocFormatList.Count == 0)
        {
            _log.LogDebug("Sellasist: na liście {OnList} paragonów do druku — wszystkie program już obsługuje (czekają na e-paragon albo na oznaczenie w sklepie), w tym obiegu nic nie pobieram.", totalListed);
            return null;
        }

        // Example: 25 receipts with a limit of 10 per minute log at Information level (25 ≥ 10)
        // with an estimate of ceil(2.5) = 3 minutes. Math.Max keeps a limit of 0 from dividing by
        // zero.
        var planned = settings.PrintOnlyOneReceipt ? 1 : newDocFormatList.Count;
        var progressLevel = planned >= ProgressInfoThreshold ? LogLevel.Information : LogLevel.Debug;
        var perMinute = Math.Max(1, settings.ApiLimitPerMinute);
        _log.Log(progressLevel,
            "Sellasist: pobieram szczegóły {Count} paragonów do druku (na liście {OnList}, pomijam {Skipped} już obsługiwanych{OneByOne}). Limit {PerMinute} zapytań do sklepu na minutę — druk ruszy po pobraniu, ok. {Minutes} min.",
            planned, totalListed, skipped, settings.PrintOnlyOneReceipt ? ", „Pobieraj po jednym”" : "", perMinute, Math.Max(1, (int)Math.Ceiling(planned / (double)perMinute)));

        var started = DateTime.UtcNow;

        var index = 0;
        var result = new List<Receipt>();
        foreach (var receipt in newDocFormatList)
        {
            index++;
            _log.LogDebug("Sellasist: pobieram paragon {Index}/{Count} — dokument {Id} ({Number}).", index, planned, receipt.Id, receipt.Number);

            Exception lastEx = null;
            // Makes up to three attempts per document, waiting 4 s before the second and 6 s
            // before the third.
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                try
                {
                    if (attempt > 1) await Task.Delay(TimeSpan.FromSeconds(attempt * 2), ct);

                    var docs = await GetNewDocsById(receipt.Id, ct);
                    // An empty answer is not retried and not marked as an error, because lastEx
                    // stays null; the document simply stays listed for a later cycle.
                    if (docs is null || docs.Count == 0)
                    {
                        _log.LogWarning("Sellasist: sklep nie oddał dokumentu {Id} ({Number}) z listy do druku — pomijam go w tym obiegu.", receipt.Id, receipt.Number);
                        break;
                    }

                    // Only the first returned document is used.
                    var doc = docs[0];
                    // A currency conversion failure does not throw here. It yields a rejected
                    // receipt, which the printing side can report back instead of blocking the
                    // queue.
                    result.Add(ConvertForFiscalization(doc));
                    lastEx = null;
                    break;
                }
                catch (Exception ex)
                {
                    lastEx = ex;
                    _logger.LogWarning($"Próba {attempt}/3 dla paragonu id: {receipt.Id}: {ex.Message}");
                }
            }

            // Reached only when all three attempts threw. The document is then flagged in the shop
            // with an empty receipt number and the printer-error flag set.
            if (lastEx is not null)
            {
                _logger.LogError($"Błąd dla paragonu id: {receipt.Id}: {lastEx.Message}");
                // Oznaczenie błędu nie może przerwać pobierania reszty paragonów.
                try { await SetOMSReceipt(receipt.Id.ToString(), "", DateTime.Now, true, ct); }
                catch (Exception setEx) when (setEx is not OperationCanceledException)
                { _log.LogWarning(setEx, "Sellasist: nie udało się oznaczyć błędu dokumentu {Id}.", receipt.Id); }
            }

            // In one-at-a-time mode the loop stops after the first successful receipt. Failed
            // documents do not count, so the next one is tried.
            if (settings.PrintOnlyOneReceipt && result.Count > 0)
                break;
            lastEx = null;
        }

        _log.Log(progressLevel, "Sellasist: pobrano {Fetched} z {Count} paragonów w {Seconds:0} s — przekazuję do druku.", result.Count, planned, (DateTime.UtcNow - started).TotalSeconds);
        return result;
    }

    /// <summary>
    /// Jeden zły paragon (np. obca waluta bez kursu) nie może zapchać kolejki druków —
    /// zwraca odrzucony paragon do oznaczenia w Sellasist zamiast rzucać wyjątek.
    /// </summary>
    internal static Receipt ConvertForFiscalization(SellasistNewDocument document)
    {
        // Only PlnConversionException is turned into a rejection; any other converter exception
        // still propagates to the retry loop in GetOMSRecepits.
        try
        {
            return ReceiptConverters.FromSellasistNewDocument(document);
        }
        catch (FenteBex.Printers.Currency.PlnConversionException ex)
        {
            // The rejected receipt keeps the document id, number, order, issue date and series, so
            // it can still be matched and marked in the shop; null text fields become empty
            // strings.
            return ReceiptConverters.Rejected(
                document.Id.ToString(),
                document.Number ?? "",
                document.Order ?? "",
                document.IssueDate,
                document.NormalizedSeriesId.ToString(),
                ex.Message);
        }
    }

    public async Task SetOMSReceiptOld(string receiptId, string receiptNumber, DateTime date, bool printerError, CancellationToken ct = default)
    {
        await base.SetOrderReceipt(long.Parse(receiptId), receiptNumber, date, printerError, ct);
    }

    /// <summary>
    /// Unlike SetOMSReceiptOld, this writes through the new-documents endpoint; GetOMSRecepits uses
    /// it to flag failed downloads.
    /// </summary>
    public async Task SetOMSReceipt(string receiptId, string receiptNumber, DateTime date, bool printerError, CancellationToken ct = default)
    {
        await base.SetOrderReceiptNewDocs(long.Parse(receiptId), receiptNumber, date, printerError, ct);
    }

    public async Task SetOrderCustomTextField(string orderNumber, int errorTextFieldId, string msg, CancellationToken ct = default)
    {
        // ct is passed by name because the base method has other optional parameters before it.
        await base.SetOrderTextField(long.Parse(orderNumber), msg, errorTextFieldId, ct: ct);
    }

    public async Task<OmsOrderFieldValue> GetOrderTextField(string orderNumber, int fieldId, CancellationToken ct = default)
    {
        // Products are not fetched because only the additional fields are read.
        var order = await base.GetOrderById(long.Parse(orderNumber), fetchProducts: false, ct: ct);
        // A missing order (OrderFound false) is kept apart from an order whose field is absent or
        // empty (OrderFound true, Value null).
        if (order is null)
            return new OmsOrderFieldValue(OrderFound: false, Value: null);

        var value = order.AdditionalFields?.FirstOrDefault(f => f.FieldId == fieldId)?.FieldValue;
        return new OmsOrderFieldValue(OrderFound: true, Value: value);
    }

    public async Task<List<OmsReceiptRef>> GetSuspendedReceiptInfos(int seriesId, DateTime fromDate, CancellationToken ct = default)
    {
        var docs = await GetSuspendedReceiptsNewDocs(seriesId, fromDate, ct);
        return ToRefs(docs);
    }

    public async Task<int> ClearSuspendedReceipts(int seriesId, DateTime fromDate, CancellationToken ct = default)
    {
        var docs = await GetSuspendedReceiptsNewDocs(seriesId, fromDate, ct);
        // Assumes the suspended list is never null; an empty list returns 0 without logging.
        if (docs.Count == 0)
            return 0;

        int cleared = 0;
        foreach (var d in docs)
        {
            // Cancellation is checked between documents. A failure on one document is logged and
            // the loop moves on, so the count returned covers successes only.
            ct.ThrowIfCancellationRequested();
            try
            {
                await ClearPrintSuspendedNewDocs(d.Id, ct);
                cleared++;
                _logger.LogInformation("Zdjęto wstrzymanie druku z paragonu {Number} (id {Id}, wystawiony {IssueDate:yyyy-MM-dd}).",
                    d.Number, d.Id, d.IssueDate);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Nie udało się zdjąć wstrzymania z paragonu id {Id}: {Message}", d.Id, ex.Message);
            }
        }
        _logger.LogInformation("Czyszczenie wstrzymanych: zdjęto {Cleared} z {Total} paragonów (od {FromDate:yyyy-MM-dd}).",
            cleared, docs.Count, fromDate);
        return cleared;
    }

    public async Task<List<OmsReceiptRef>> GetPendingReceiptInfos(int seriesId, CancellationToken ct = default)
    {
        var docs = await GetPendingReceiptsNewDocs(seriesId, ct);
        return ToRefs(docs);
    }

    private static List<OmsReceiptRef> ToRefs(List<SellasistNewDocument> docs)
    {
        // Keeps only the number, issue date and total; a null list would throw here.
        return docs.Select(d => new OmsReceiptRef(d.Number, d.IssueDate, d.Total)).ToList();
    }

    // Grupowe reset-y różnią się tylko wywołaniem — wspólna pętla (cancel, try/catch per paragon, licznik, log).
    public Task<int> MarkAllReceiptsSuspended(int seriesId, CancellationToken ct = default)
        => BulkUpdatePending(seriesId, "wstrzymano", (id, c) => SuspendPrintNewDocs(id, c), ct);

    public Task<int> MarkAllReceiptsPrinted(int seriesId, CancellationToken ct = default)
        => BulkUpdatePending(seriesId, "oznaczono jako wydrukowane", (id, c) => MarkReceiptPrintedNewDocs(id, c), ct);

    /// <summary>
    /// Shared loop for bulk resets. For example, 5 pending documents with one failing return 4, and
    /// the log shows "4 z 5". The label is used only in log messages.
    /// </summary>
    private async Task<int> BulkUpdatePending(int seriesId, string actionLabel, Func<long, CancellationToken, Task> action, CancellationToken ct)
    {
        var pending = await GetPendingReceiptsNewDocs(seriesId, ct);
        if (pending.Count == 0)
            return 0;

        int done = 0;
        foreach (var d in pending)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                await action(d.Id, ct);
                done++;
                _logger.LogInformation("Reset paragonu {Number} (id {Id}, {IssueDate:yyyy-MM-dd}): {Action}.",
                    d.Number, d.Id, d.IssueDate, actionLabel);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Nie udało się zresetować paragonu id {Id} ({Action}): {Message}", d.Id, actionLabel, ex.Message);
            }
        }
        _logger.LogInformation("Reset paragonów ({Action}): {Done} z {Total}.", actionLabel, done, pending.Count);
        return done;
    }

    /// <summary>
    /// Błąd Sellasist dotyczący pól dokumentu w serii paragonów ("document_codes" / "dynamic_fields")
    /// jest zamieniany na komunikat z poleceniem ponownego zapisania serii.
    /// </summary>
    private static async Task<T> TranslateSellasistSeriesError<T>(Func<Task<T>> action)
    {
        try
        {
            return await action();
        }
        catch (Exception ex) when (IsSellasistDocumentFieldsError(ex))
        {
            throw new Exception("Zapisz serię paragonów w Sellasist, żeby zresetować ustawienia.", ex);
        }
    }

    private static bool IsSellasistDocumentFieldsError(Exception ex)
    {
        // Walks the whole InnerException chain, so a wrapped HTTP error still matches. The
        // comparison ignores case, and a null message is treated as empty.
        for (var current = ex; current is not null; current = current.InnerException)
        {
            var message = current.Message ?? "";
            if (message.IndexOf("document_codes", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("dynamic_fields", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
        }
        return false;
    }
}
