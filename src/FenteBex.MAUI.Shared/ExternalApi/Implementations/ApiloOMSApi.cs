/*
 * Pulls receipt documents (type 5) of one Apilo series for printing, then writes a marker back on
 * each Apilo document with the printed receipt number or an error status. PullReceiptsAsync loads
 * every page of the series and drops documents already fiscalized in the local database or
 * remembered in this process as printed but unmarked. It retries outstanding markers first, and
 * only then converts the remaining documents, oldest first. When Apilo refuses a marker,
 * SetOMSReceipt keeps the number so the next poll does not reprint; a permission refusal sets
 * MarkBlockedAt, halting printing until a marker succeeds.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FenteBex.MAUI.Shared.Data;
using FenteBex.MAUI.Shared.ExternalApi.Interfaces;
using FenteBex.MAUI.Shared.FiscalHelper;
using FenteBex.MAUI.Shared.Services.Apilo;
using FenteBex.Printers.Models;
using CalmeZa.Shared.Apilo;
using CalmeZa.Shared.Baselinker.Models;
using Microsoft.Extensions.Logging;

namespace FenteBex.MAUI.Shared.ExternalApi.Implementations;

/// <summary>
/// Apilo (apilo.com) — system ERP. Program czyta z Apilo dokumenty typu 5 z wybranej serii
/// (<c>documentConfig</c>), utworzone nie wcześniej niż data <c>ApiloStartDate</c>, i oznacza je
/// w Apilo jako wydrukowane albo błędne.
/// </summary>
[MidaDex.LogSource("OMS: Apilo")]
internal sealed class ApiloOMSApi : IOmsAPI, IOmsOrderDocumentApi, IOmsPrintBlocker
{
    /// <summary>
    /// Sent as the limit of every list request. When a page has no integer totalCount, HasMore
    /// treats a page shorter than 512 rows as the last one.
    /// </summary>
    private const int PageSize = 512;
    /// <summary>
    /// Together with PageSize this caps a listing at 200 × 512 = 102,400 rows; reaching the cap
    /// throws instead of returning a partial list.
    /// </summary>
    private const int MaxPages = 200;
    /// <summary>
    /// Marker number sent when a print failed or no number was given, and for documents rejected
    /// before printing.
    /// </summary>
    private const string ErrorMarkerNumber = "BLAD";
    /// <summary>
    /// Key searched for in the orders/documents/map dictionary to pick the default document type
    /// for e-receipt uploads and for the configuration screen.
    /// </summary>
    private const string ReceiptDocumentKey = "E_RECEIPT";
    private readonly ApiloClient _client;
    private readonly IApiloConnectionStore _store;
    private readonly ApiloIssueBoard _issues;
    private readonly DatabaseTools _db;
    /// <summary>
    /// A delegate rather than a snapshot, so each call reads the current settings; the public
    /// constructor passes a lambda that asks the resolver again every time.
    /// </summary>
    private readonly Func<Printers.FiscalUserSettings> _settings;
    /// <summary>
    /// Every timestamp, retry deadline and cache age is read from this provider, so replacing it
    /// shifts all intervals together.
    /// </summary>
    private readonly TimeProvider _time;
    private readonly Microsoft.Extensions.Logging.ILogger<ApiloOMSApi> _log;
    /// <summary>Chwila ostatniego pobrania nazw form płatności.</summary>
    private DateTimeOffset _paymentNamesAt;
    /// <summary>
    /// Starts empty with _paymentNamesAt at its default value, so the first GetPaymentNamesAsync
    /// call is always older than the lifetime and fetches. If that fetch fails, this empty map is
    /// what the caller gets.
    /// </summary>
    private IReadOnlyDictionary<string, string> _paymentNames = new Dictionary<string, string>();
    /// <summary>
    /// E-mail nabywcy zamówienia z Apilo, z datą pobrania. <c>null</c> trzymane celowo: zamówienie bez
    /// adresu e-mail jest odpytywane ponownie dopiero po wygaśnięciu wpisu.
    /// </summary>
    private readonly ConcurrentDictionary<string, (string? Email, DateTimeOffset At)> _buyerEmails = new();
    /// <summary>
    /// Dokumenty wydrukowane, których oznaczenia Apilo nie przyjęło, z numerem paragonu.
    /// Bez tej pamięci kolejny pomiar listy wydrukowałby je ponownie. Gaśnie razem z procesem.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _printedUnmarked = new();
    /// <summary>Najwcześniejsza chwila kolejnej próby oznaczenia dokumentu.</summary>
    private readonly ConcurrentDictionary<string, DateTimeOffset> _nextMarkAttempt = new();
    /// <summary>Ile dokumentów najwyżej próbuje się ponownie oznaczyć w jednym pomiarze.</summary>
    private const int MaxMarkRetriesPerCycle = 10;
    /// <summary>Minimalny odstęp między próbami oznaczania tego samego dokumentu.</summary>
    internal static readonly TimeSpan MarkRetryInterval = TimeSpan.FromMinutes(5);
    /// <summary>Margines wstecz przy filtrze <c>invoiceAfter</c>.</summary>
    private static readonly TimeSpan StartDateMargin = TimeSpan.FromDays(7);
    /// <summary>Jak długo trzymana jest tabela form płatności i ich nazw.</summary>
    private static readonly TimeSpan PaymentNamesLifetime = TimeSpan.FromMinutes(10);
    /// <summary>
    /// GetBuyerEmailAsync removes entries at least this old at the start of every lookup, including
    /// cached nulls.
    /// </summary>
    private static readonly TimeSpan BuyerEmailLifetime = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Order matters: the first of these order addresses with an e-mail accepted by
    /// ErpBuyerEmail.FromField wins.
    /// </summary>
    private static readonly string[] BuyerAddresses = ["addressCustomer", "addressInvoice", "addressDelivery"];

    /// <summary>
    /// Chains to the internal constructor with a lambda that re-resolves settings on each use, then
    /// applies the per-minute call limit once from the settings current at construction.
    /// </summary>
    public ApiloOMSApi(
        ApiloClient client,
        IApiloConnectionStore store,
        ApiloIssueBoard issues,
        DatabaseTools db,
        FiscalSettingsResolver resolver,
        TimeProvider time,
        Microsoft.Extensions.Logging.ILogger<ApiloOMSApi> log)
        : this(client, store, issues, db, () => resolver.GetFiscalUserSettings(false), time, log)
    {
        // Only the initial limit; SetApiDetails can change it later through the same client.
        client.SetLimit(resolver.GetFiscalUserSettings(false).ApiLimitPerMinute);
    }

    /// <summary>
    /// Only stores its dependencies; no network or database call happens here, and no limit is set
    /// on the client.
    /// </summary>
    internal ApiloOMSApi(
        ApiloClient client,
        IApiloConnectionStore store,
        ApiloIssueBoard issues,
        DatabaseTools db,
        Func<Printers.FiscalUserSettings> settings,
        TimeProvider time,
        Microsoft.Extensions.Logging.ILogger<ApiloOMSApi> log)
    {
        _client = client;
        _store = store;
        _issues = issues;
        _db = db;
        _settings = settings;
        _time = time;
        _log = log;
    }

    /// <summary>
    /// Apilo nie używa osobnego klucza API: połączenie i jego token siedzą w <c>ApiloConnectionData</c>.
    /// Ustawiany jest tylko limit wywołań na minutę.
    /// </summary>
    public void SetApiDetails(string tokenApi, int callsPerMinute, string apiName, string _baseUrl, bool extendedLogs = false)
    {
        _client.SetLimit(callsPerMinute);
    }

    /// <summary>
    /// Builds the configuration screen data from three Apilo dictionaries, the active receipt
    /// series and a count of documents still waiting to print. GetOkAsync throws on any non-200
    /// answer, so one failing dictionary fails the whole call.
    /// </summary>
    public async Task<OMSConfigurationData> GetOMSConfigurationData()
    {
        var settings = _settings();
        var get = await GetOkAsync("orders/status/map/", default).ConfigureAwait(false);
        var statuses = Rows(get.Json());
        get = await GetOkAsync("orders/payment/map/", default).ConfigureAwait(false);
        var payments = Rows(get.Json());
        get = await GetOkAsync("orders/documents/map/", default).ConfigureAwait(false);
        var documentTypes = Rows(get.Json());
        var series = await GetSeriesAsync(default).ConfigureAwait(false);
        int pending = 0;
        // Pending stays 0 until both a series and a start date are set, matching the conditions
        // under which PullReceiptsAsync prints anything.
        if (settings.SeriesId > 0 && settings.ApiloStartDate is { } start)
        {
            var docs = await LoadDocumentsAsync(settings.SeriesId, start, default).ConfigureAwait(false);
            // DocumentId turns a non-numeric or non-positive id into an empty string; those are
            // filtered out before the database lookup.
            var fiscalized = await _db.GetFiscalizedReceiptIds(docs.Select(DocumentId).Where(x => x.Length > 0).ToList(), default).ConfigureAwait(false);
            // LoadDocumentsAsync returns documents up to seven days before the start date, so
            // IsAfterStart is still needed here. A document created three days before start is
            // fetched but not counted.
            pending = docs.Count(d => !fiscalized.Contains(DocumentId(d)) && IsAfterStart(d, start) && !ApiloReceiptConverter.IsCancelled(d));
        }
        // When no row has the E_RECEIPT key, FirstOrDefault yields a default JsonElement whose
        // ValueKind is Undefined, and the default type id becomes 0.
        var defaultType = documentTypes.FirstOrDefault(x => ApiloReceiptConverter.Text(x, "key") == ReceiptDocumentKey);
        // Status keys are parsed as long and document type keys as int, while payment methods keep
        // the raw id string; for duplicate ids ToMap keeps the first row's name.
        return new OMSConfigurationData
        {
            Statuses = ToMap(statuses, x => long.Parse(x, System.Globalization.CultureInfo.InvariantCulture)),
            Series = series,
            CustomFields = new Dictionary<int, string>(),
            OrderSources = new Dictionary<string, string>(),
            PaymentMethods = ToMap(payments, x => x),
            OrderDocumentTypes = ToMap(documentTypes, x => int.Parse(x, System.Globalization.CultureInfo.InvariantCulture)),
            DefaultOrderDocumentTypeId = defaultType.ValueKind == JsonValueKind.Object
                ? int.Parse(ApiloReceiptConverter.Text(defaultType, "id"), System.Globalization.CultureInfo.InvariantCulture) : 0,
            PendingFiscalizationCount = pending,
            Messege = $"Paragonów z Apilo czekających na druk (od ustawionej daty): {pending}"
        };
    }

    /// <summary>
    /// Convenience overload with nothing to skip.
    /// </summary>
    public Task<List<Receipt>> GetOMSRecepits(int seriesId, CancellationToken ct = default)
        => GetOMSRecepits(seriesId, new HashSet<string>(), ct);

    /// <summary>
    /// Turns the two connection-level exceptions into a panel message and a null result. Any other
    /// exception propagates to the caller.
    /// </summary>
    public async Task<List<Receipt>> GetOMSRecepits(int seriesId, IReadOnlySet<string> skipReceiptIds, CancellationToken ct = default)
    {
        try
        {
            return await PullReceiptsAsync(seriesId, skipReceiptIds, ct).ConfigureAwait(false);
        }
        catch (ApiloReconnectRequiredException ex)
        {
            return ReportGeneral(ex.Message);
        }
        catch (ApiloPermissionException)
        {
            return ReportGeneral("Apilo odmówiło dostępu do paragonów. Połącz program ponownie: załóż aplikację przez link z ustawień i podaj nowy kod autoryzacji.");
        }
    }

    /// <returns>Paragony do wydruku albo <c>null</c>, gdy nie ma czego wydrukować (po komunikacie w panelu).</returns>
    private async Task<List<Receipt>?> PullReceiptsAsync(int seriesId, IReadOnlySet<string> skipReceiptIds, CancellationToken ct)
    {
        // Read once, so the whole pass uses one settings snapshot even if they change mid-way.
        var settings = _settings();
        var connection = _store.Load();
        if (connection is null)
            return ReportGeneral("Program nie jest połączony z Apilo. Kliknij „Połącz z Apilo” w ustawieniach.");
        // The seriesId argument is checked here, not settings.SeriesId.
        if (seriesId <= 0)
            return ReportGeneral("Wybierz w ustawieniach serię paragonów z Apilo. Do tego czasu program nic nie drukuje.");
        if (settings.ApiloStartDate is not { } start)
            return ReportGeneral("Brak daty, od której program ma drukować paragony z Apilo. Połącz program ponownie albo ustaw datę w ustawieniach.");

        var documents = await LoadDocumentsAsync(seriesId, start, ct).ConfigureAwait(false);
        var ids = documents.Select(DocumentId).Where(x => x.Length > 0).ToHashSet();
        // The issue board receives the full current id set before any document of this pass is
        // reported or cleared.
        _issues.Retain(ids);
        // Retry deadlines of documents that no longer come back from Apilo are dropped, so the map
        // only holds ids from the latest listing.
        foreach (var gone in _nextMarkAttempt.Keys)
            if (!ids.Contains(gone)) _nextMarkAttempt.TryRemove(gone, out _);
        // Ids that already have a receipt in the local database; the set is extended below and
        // then drives both the retries and the skip test.
        var fiscalized = await _db.GetFiscalizedReceiptIds(ids, ct).ConfigureAwait(false);
        // Wydrukowane, ale nieoznaczone w Apilo i zapamiętane w tym procesie — bez tego pomiar listy
        // odczytałby je ponownie, a program utworzyłby kolejny paragon.
        fiscalized.UnionWith(_printedUnmarked.Keys.Where(ids.Contains));
        // Ponowienie oznaczeń dokumentów wydrukowanych, których Apilo jeszcze nie oznaczyło.
        await RetryMarksAsync(documents, fiscalized, ct).ConfigureAwait(false);
        // Połączenie mogło zostać zmienione przy oznaczaniu wyżej.
        connection = _store.Load();
        if (connection is null)
            return ReportGeneral("Program nie jest połączony z Apilo. Kliknij „Połącz z Apilo” w ustawieniach.");
        // Checked only after RetryMarksAsync, so a successful retry in the same pass can clear the
        // block before this test.
        if (connection.MarkBlockedAt is not null)
        {
            // Druk zatrzymany, dopóki Apilo nie przyjmuje oznaczeń paragonów.
            _issues.SetGeneral(ApiloMessages.MarkDenied(connection.AccountUrl));
            // Null means nothing to print in this pass. Within this class, MarkBlockedAt is
            // cleared only by MarkAcceptedAsync after a printed marker succeeds.
            return null;
        }
        // Connection, series, start date and marking are all in order here, so any earlier general
        // message is withdrawn.
        _issues.SetGeneral(null);
        // Documents with a persisted print error (SetApiloErrorStop) are never pulled again.
        var stopped = await _db.GetApiloErrorStopIds(ct).ConfigureAwait(false);
        // May be stale or empty if refreshing failed; conversion still proceeds with whatever
        // names are held.
        var names = await GetPaymentNamesAsync(ct).ConfigureAwait(false);

        // The start date is treated as UTC whatever its Kind, the same way LoadDocumentsAsync and
        // IsAfterStart treat it.
        var startUtc = DateTime.SpecifyKind(start, DateTimeKind.Utc);
        var result = new List<Receipt>();
        // Od najstarszego dokumentu.
        foreach (var document in documents.OrderBy(CreatedAtOrMax).ThenBy(DocumentIdNumber))
        {
            var id = DocumentId(document);
            // A document is skipped when its id is unusable, the caller asked to skip it, it is
            // already fiscalized or printed-but-unmarked, it carries a print-error stop, or it is
            // cancelled.
            if (id.Length == 0 || skipReceiptIds.Contains(id) || fiscalized.Contains(id) || stopped.Contains(id)
                || ApiloReceiptConverter.IsCancelled(document)) continue;
            var number = ApiloReceiptConverter.Text(document, "documentNumber");
            // Dokumentu bez czytelnej daty nie można potwierdzić jako nowego — nie blokuje on jednak kolejnych.
            if (ApiloDates.TryParse(ApiloReceiptConverter.Text(document, "createdAt")) is not { } created)
            {
                // The issue is reported and the loop moves on, so one undated document does not
                // hold back newer ones.
                ReportDocument(id, number, "Dokument nie ma czytelnej daty utworzenia, więc program nie wie, czy wolno go wydrukować.");
                continue;
            }
            // Drops documents that came in only through the seven-day margin of the invoiceAfter
            // filter.
            if (created.UtcDateTime < startUtc) continue;

            try
            {
                // Documents the converter cannot turn into a receipt raise
                // ApiloDocumentRejectedException, handled below.
                var receipt = ApiloReceiptConverter.Convert(document, seriesId, names);
                // Failures of the e-mail lookup are absorbed inside it unless the token is
                // cancelled, so a missing address never stops a receipt from printing.
                await ApplyEmailDeliveryAsync(receipt, settings, ct).ConfigureAwait(false);
                result.Add(receipt);
                // A document that now converts has any earlier reported issue removed.
                _issues.Clear(id);
            }
            catch (ApiloDocumentRejectedException ex)
            {
                ReportDocument(id, number, ex.Message);
                // Marks the document in Apilo with the error number and status 4; repeated
                // rejections of the same id are throttled by _nextMarkAttempt.
                await MarkRejectedAsync(id, ex.Message, ct).ConfigureAwait(false);
                continue;
            }
            // Stops after the first successfully converted document; rejected and skipped
            // documents do not count because they continue earlier.
            if (settings.PrintOnlyOneReceipt) break;
        }
        // An empty list is reported as null, the same as every other nothing-to-print outcome.
        return result.Count == 0 ? null : result;
    }

    /// <summary>
    /// Called after printing to mark the Apilo document with the receipt number, or with an error
    /// status when printerError is set. Whenever the marker is not confirmed, the number is kept so
    /// the document is not printed twice, and the exception reaches the caller.
    /// </summary>
    public async Task SetOMSReceipt(string receiptId, string number, DateTime date, bool printerError, CancellationToken ct = default)
    {
        // With a warehouse ERP provider selected, documents do not come from Apilo, so nothing is
        // marked and nothing is thrown.
        if (_settings().ErpProvider != Printers.ErpProviderType.None)
        {
            // Przy pracy z programem magazynowym dokumenty nie pochodzą z Apilo.
            _log.LogWarning("Pominięto oznaczenie dokumentu {ReceiptId} w Apilo: paragony pochodzą z programu magazynowego.", receiptId);
            return;
        }
        // NumberStyles.None rejects signs, spaces and separators, so "-5", " 5" and "1,000" all
        // throw, as does 0.
        if (!long.TryParse(receiptId, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var id) || id <= 0)
            throw new ApiloException($"Niepoprawny identyfikator dokumentu Apilo: {receiptId}.");
        // A successful print must carry a number; only the error path may send an empty one, which
        // becomes the error marker number.
        if (!printerError && string.IsNullOrWhiteSpace(number))
            throw new ApiloException($"Brak numeru paragonu dla dokumentu Apilo {receiptId}.");
        // Written with CancellationToken.None so cancelling the caller cannot lose the stop that
        // keeps the document from being pulled again.
        if (printerError)
            // Trwałe zapamiętanie błędu wydruku: dokument nie jest już pobierany do druku.
            await _db.SetApiloErrorStop(receiptId, _time.GetUtcNow().UtcDateTime, System.Threading.CancellationToken.None).ConfigureAwait(false);
        // Kolejna próba oznaczenia tego dokumentu najwcześniej po odstępie.
        _nextMarkAttempt[receiptId] = _time.GetUtcNow() + MarkRetryInterval;
        // Status 4 marks an error and 1 a printed receipt; the number is trimmed, so " P 17 " is
        // sent as "P 17".
        var body = new Dictionary<string, object?>
        {
            ["idExternal"] = id,
            ["number"] = string.IsNullOrWhiteSpace(number)
                ? ErrorMarkerNumber : number.Trim(),
            ["status"] = printerError ? 4 : 1,
            ["type"] = 1,
            ["preferences"] = new Dictionary<string, string> { ["message"] = printerError ? "Błąd fiskalizacji — sprawdź w programie AB eParagon." : "" }
        };
        ApiloResponse response;
        try
        {
            response = await _client.PostAsync($"finance/documents/{id}/documents/", body, ct).ConfigureAwait(false);
        }
        catch (ApiloPermissionException)
        {
            // For a printed receipt the number is kept first, then printing is blocked through
            // MarkBlockedAt. The rethrow lets RetryMarksAsync stop its loop on the same refusal.
            if (!printerError) await KeepPrintedNumberAsync(receiptId, number).ConfigureAwait(false);
            await RecordMarkDeniedAsync(receiptId).ConfigureAwait(false);
            throw;
        }
        catch (ApiloException ex)
        {
            // Wydruk już jest; oznaczenie zostanie ponowione w kolejnym pomiarze
            if (!printerError)
            {
                // The receipt is already printed, so its number is kept in memory and the database
                // and the failure is stored; RetryMarksAsync later re-sends it using that number.
                await KeepPrintedNumberAsync(receiptId, number).ConfigureAwait(false);
                await RecordMarkFailedAsync(receiptId, ex.Message).ConfigureAwait(false);
            }
            throw;
        }

        switch (response.Code)
        {
            case 201: // 201 Created — oznaczenie dodane
                // 201 is the only code that counts as the marker being created.
                await MarkAcceptedAsync(receiptId, printerError).ConfigureAwait(false);
                break;
            case 409: // 409 Conflict — oznaczenie istnieje
                // On the error path an existing marker is left untouched and nothing is recorded
                // as accepted.
                if (printerError)
                {
                    _log.LogInformation("Dokument Apilo {Id} ma już znacznik — nie zmieniam go przy oznaczaniu błędu.", receiptId);
                    break;
                }
                // Paragon tego dokumentu jest już w bazie programu — znacznik pochodzi z wcześniejszego oznaczenia.
                if (await _db.ReceiptExists(receiptId).ConfigureAwait(false))
                {
                    // A receipt already in the local database shows the existing marker came from
                    // an earlier attempt of this program, so it is treated as success.
                    _log.LogInformation("Dokument Apilo {Id} jest już oznaczony, a paragon ma numer w programie — przyjmuję.", receiptId);
                    await MarkAcceptedAsync(receiptId, false).ConfigureAwait(false);
                    break;
                }
                // Without a local receipt the existing marker cannot be matched to a print, so the
                // failure is stored and the caller gets an exception.
                await RecordMarkFailedAsync(receiptId, "Apilo ma już znacznik tego dokumentu, a program nie ma jego numeru").ConfigureAwait(false);
                throw new ApiloException($"Dokument Apilo {receiptId} ma już znacznik, a program nie ma numeru tego paragonu.");
            default: // inny kod — wydruk już jest; ponowienie w następnym pomiarze
                // A 200 answer means Apilo replied without creating a marker; other codes include
                // Apilo's message when present, e.g. code 500 with message "x" gives "kod 500: x".
                var reason = response.Code == 200 ? "Apilo nie utworzyło znacznika" : $"kod {response.Code}{(response.ApiMessage is null ? "" : ": " + response.ApiMessage)}";
                // Numer wydrukowanego paragonu zostaje zapamiętany, żeby dokument nie został wydrukowany ponownie.
                if (!printerError)
                {
                    await KeepPrintedNumberAsync(receiptId, number).ConfigureAwait(false);
                    await RecordMarkFailedAsync(receiptId, reason).ConfigureAwait(false);
                }
                // Thrown on the error path as well, after the print-error stop was already saved.
                throw new ApiloException($"Nie udało się oznaczyć dokumentu Apilo {receiptId} ({reason}).");
        }
    }

    /// <summary>
    /// Zapamiętuje udane oznaczenie i czyści ewentualny ślad wcześniejszej nieudanej próby.
    /// </summary>
    private async Task MarkAcceptedAsync(string receiptId, bool printerError)
    {
        // Only the printed-receipt path changes stored state.
        if (printerError) return; // znacznik błędu nie dowodzi, że Apilo przyjęło oznaczenie wydruku
        _printedUnmarked.TryRemove(receiptId, out _);
        // Uses CancellationToken.None so the marked flag is stored even if the caller is
        // cancelled.
        await _db.SetApiloMarked(receiptId, System.Threading.CancellationToken.None).ConfigureAwait(false);
        // Udane oznaczenie znosi blokadę druku po wcześniejszej odmowie uprawnień.
        var stoppedConnection = _store.Load();
        // The first accepted marker after a permission refusal lifts the print block and withdraws
        // the general message.
        if (stoppedConnection?.MarkBlockedAt is not null)
        {
            stoppedConnection.MarkBlockedAt = null;
            _store.Save(stoppedConnection);
            _issues.SetGeneral(null);
            _log.LogInformation("Apilo znów przyjmuje oznaczenia paragonów — wznawiam druk.");
        }
    }

    /// <summary>
    /// Ponawia oznaczenie w Apilo dokumentów już wydrukowanych, a nieoznaczonych —
    /// najwyżej <see cref="MaxMarkRetriesPerCycle"/> w jednym pomiarze.
    /// </summary>
    private async Task RetryMarksAsync(List<JsonElement> documents, HashSet<string> fiscalized, CancellationToken ct)
    {
        // With nothing fiscalized there is nothing to re-mark, and the database query for pending
        // deliveries is skipped.
        if (fiscalized.Count == 0) return;
        // Documents whose e-receipt delivery is still pending are left unmarked until delivery
        // completes.
        var elzabPending = await _db.GetElzabDeliveryPendingIds(ct).ConfigureAwait(false);
        var now = _time.GetUtcNow();
        var attempts = 0;
        foreach (var document in documents)
        {
            var id = DocumentId(document);
            if (!fiscalized.Contains(id) || elzabPending.Contains(id)) continue; // e-paragon jeszcze nie dostarczony
            // SetOMSReceipt and MarkRejectedAsync set this deadline before each POST, so a
            // document that keeps failing is re-sent at most once every five minutes.
            if (_nextMarkAttempt.TryGetValue(id, out var next) && next > now) continue;
            // Counted before the number lookup, so documents without a number also use up slots;
            // with 12 eligible documents the first 10 are tried and the 11th ends the pass.
            if (attempts++ >= MaxMarkRetriesPerCycle) return;
            // Numer z bazy albo z pamięci procesu
            var number = await _db.GetPrinterReceiptNumber(id).ConfigureAwait(false);
            // The database number wins; the in-process number covers the case where storing it in
            // the database failed.
            if (string.IsNullOrWhiteSpace(number)) _printedUnmarked.TryGetValue(id, out number);
            if (string.IsNullOrWhiteSpace(number)) continue; // bez danych nie ma czego ponawiać
            try
            {
                // Re-uses the full marking path, so a failure here again keeps the number and
                // records the error.
                await SetOMSReceipt(id, number, _time.GetLocalNow().DateTime, false, ct).ConfigureAwait(false);
                _log.LogInformation("Dokument Apilo {Id}: ponowione oznaczenie numerem {Number} przyjęte.", id, number);
            }
            catch (ApiloPermissionException)
            {
                return; // brak uprawnień — kolejne dokumenty dostałyby tę samą odmowę w tym pomiarze
            }
            catch (ApiloException ex)
            {
                // Any other failure is logged and the loop continues with the next document.
                _log.LogWarning("Dokument Apilo {Id}: ponowne oznaczenie nieudane, spróbuję później: {Reason}", id, ex.Message);
            }
        }
    }

    /// <summary>
    /// Oznacza w Apilo dokument, którego program nie może wydrukować. Kolejna próba najwcześniej
    /// po <see cref="MarkRetryInterval"/>.
    /// </summary>
    private async Task MarkRejectedAsync(string receiptId, string reason, CancellationToken ct)
    {
        // Invalid ids are ignored quietly, since this is called from inside the pull loop.
        if (!long.TryParse(receiptId, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var id) || id <= 0) return;
        var now = _time.GetUtcNow();
        // Throttled by the same deadline map as printed markers, so a document rejected on every
        // pull is re-marked at most once every five minutes.
        if (_nextMarkAttempt.TryGetValue(receiptId, out var next) && next > now) return;
        // Set before the POST, so a failed request also waits the full interval.
        _nextMarkAttempt[receiptId] = now + MarkRetryInterval;
        var body = new Dictionary<string, object?>
        {
            ["idExternal"] = id,
            ["number"] = ErrorMarkerNumber,
            ["status"] = 4,
            ["type"] = 1,
            ["preferences"] = new Dictionary<string, string> { ["message"] = ApiloMessages.RejectedMarker(reason) }
        };
        try
        {
            var response = await _client.PostAsync($"finance/documents/{id}/documents/", body, ct).ConfigureAwait(false);
            // 409 means a marker already exists, which counts as marked here.
            if (response.Code is 201 or 409)
                _log.LogInformation("Dokument Apilo {Id}: oznaczony w Apilo jako niewydrukowany ({Reason}).", receiptId, reason);
            else
                _log.LogWarning("Dokument Apilo {Id}: Apilo nie przyjęło oznaczenia „niewydrukowany” (kod {Code}). Ponowię później.", receiptId, response.Code);
        }
        catch (ApiloException ex)
        {
            // Errors are only logged, so one failed marker does not stop the pull loop.
            _log.LogWarning("Dokument Apilo {Id}: nie udało się oznaczyć go w Apilo jako niewydrukowany: {Reason}", receiptId, ex.Message);
        }
    }

    /// <summary>
    /// Sets an Apilo order's status after printing; every failure is logged and swallowed.
    /// </summary>
    public async Task ChangeOrderStatus(string orderNumber, long status, CancellationToken ct = default)
    {
        // Non-positive statuses and order numbers that IsRealOrder rejects are ignored without a
        // request.
        if (status <= 0 || !ApiloReceiptConverter.IsRealOrder(orderNumber)) return;
        try
        {
            var response = await _client.PutAsync(
                $"orders/{Uri.EscapeDataString(orderNumber)}/status/",
                new Dictionary<string, long> { ["status"] = status }, ct).ConfigureAwait(false);
            // 304 and any 2xx code count as success.
            if (response.Status == System.Net.HttpStatusCode.NotModified || response.Code is >= 200 and < 300)
                return; // 304 Not Modified — status już ustawiony
            _log.LogWarning("{Order}|Apilo nie zmieniło statusu zamówienia na {Status} (kod {Code}).", orderNumber, status, response.Code);
        }
        catch (ApiloException ex)
        {
            _log.LogWarning("{Order}|Nie udało się zmienić statusu zamówienia w Apilo na {Status}: {Reason}",
                orderNumber, status, ex.Message);
        }
    }

    // Własne pola zamówienia w Apilo nie są używane: e-paragon trafia do zamówienia jako dokument.
    public Task SetOrderCustomTextField(string orderNumber, int errorTextFieldId, string msg, CancellationToken ct = default)
        => Task.CompletedTask;
    /// <summary>
    /// Nothing is sent; the method only completes.
    /// </summary>
    public Task AddOrderFileField(string orderNumber, int fieldId, string base64String, string fileName, CancellationToken ct = default)
        => Task.CompletedTask;

    /// <summary>E-paragon w PDF jako dokument zamówienia w Apilo.</summary>
    public async Task<OmsOrderDocumentResult> UploadReceiptDocumentAsync(Receipt receipt, string pdfBase64, CancellationToken ct = default)
    {
        // Receipts that OrderNumberFor maps to no order end with NoOrder and no request.
        var orderNumber = ApiloOrderTarget.OrderNumberFor(receipt);
        if (orderNumber is null)
            return new OmsOrderDocumentResult(OmsOrderDocumentOutcome.NoOrder, null);
        try
        {
            var connection = _store.Load()
                ?? throw new ApiloReconnectRequiredException("Program nie jest połączony z Apilo. Kliknij „Połącz z Apilo” w ustawieniach.");
            // A setting above zero wins; otherwise the E_RECEIPT entry of the Apilo dictionary is
            // used, and 0 means neither gave a type.
            var documentType = await ResolveDocumentTypeAsync(ct).ConfigureAwait(false);
            if (documentType <= 0) return FailedResult("nie wybrano typu dokumentu w ustawieniach Apilo");

            byte[] pdf;
            // Invalid base64 ends with a failed result instead of an exception.
            try { pdf = Convert.FromBase64String(pdfBase64); }
            catch (FormatException) { return FailedResult("plik e-paragonu jest uszkodzony"); }
            // Checks the five-byte "%PDF-" header; anything shorter or different is refused before
            // upload.
            if (pdf.Length < 5 || Encoding.ASCII.GetString(pdf, 0, 5) != "%PDF-")
                return FailedResult("plik e-paragonu nie jest plikiem PDF");

            var upload = await _client.UploadPdfAsync(pdf, "e-paragon-" + receipt.ReceiptId + ".pdf", ct).ConfigureAwait(false);
            // Only 201 means the file was stored; any other code ends the upload.
            if (upload.Code != 201) return FailedResult($"Apilo nie przyjęło pliku (kod {upload.Code})");
            // The uuid Apilo gives the uploaded file is what the order document refers to as its
            // media.
            var media = ApiloReceiptConverter.Text(upload.Json(), "uuid");
            if (media.Length == 0) return FailedResult("Apilo nie potwierdziło przyjęcia pliku");

            // Numer dokumentu przycięty do 64 znaków.
            var document = receipt.ReceiptFullNr ?? "";
            // idExternal is derived deterministically from the account and the receipt key, so
            // repeating an upload sends the same id; a 200 answer is reported as AlreadyThere.
            var body = new Dictionary<string, object?>
            {
                ["idExternal"] = DocumentExternalId(connection.AccountUrl, ApiloOrderTarget.ExternalKey(receipt)),
                ["type"] = documentType,
                ["media"] = media,
                ["number"] = document.Length > 64 ? document[..64] : document
            };
            var add = await _client.PostAsync($"orders/{Uri.EscapeDataString(orderNumber)}/documents/", body, ct).ConfigureAwait(false);
            // 404 is reported as an unknown order, and every code other than 200 or 201 as a
            // failure carrying the code.
            return add.Code switch
            {
                201 => new OmsOrderDocumentResult(OmsOrderDocumentOutcome.Uploaded, null),
                200 => new OmsOrderDocumentResult(OmsOrderDocumentOutcome.AlreadyThere, null),
                404 => FailedResult("Apilo nie zna tego zamówienia"),
                _ => FailedResult($"Apilo nie dodało dokumentu (kod {add.Code})")
            };
        }
        catch (ApiloPermissionException)
        {
            // A permission refusal gets its own message built from the stored account address, or
            // from null when no connection is stored.
            return new OmsOrderDocumentResult(OmsOrderDocumentOutcome.Failed,
                ApiloMessages.FileDenied(_store.Load()?.AccountUrl));
        }
        catch (ApiloException ex)
        {
            return FailedResult(ex.Message);
        }
    }

    /// <summary>
    /// Wraps a reason into a Failed outcome.
    /// </summary>
    internal static OmsOrderDocumentResult FailedResult(string reason)
        => new OmsOrderDocumentResult(OmsOrderDocumentOutcome.Failed, reason);

    /// <summary>
    /// Stały identyfikator zewnętrzny dokumentu e-paragonu, wyliczony z adresu konta Apilo i klucza paragonu.
    /// </summary>
    internal static string DocumentExternalId(string accountUrl, string receiptId)
    {
        // The lower-cased account address, the receipt key and a fixed suffix are joined with "|"
        // and hashed with SHA-256, giving 64 hex characters; the first 31 are kept, so the result
        // is always "abfe-" plus 31 lowercase hex digits, 36 characters in all.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8
            .GetBytes(accountUrl.ToLowerInvariant() + "|" + receiptId + "|paragon")))[..31];
        return "abfe-" + hash.ToLowerInvariant();
    }

    /// <summary>
    /// Usuwa znacznik dokumentu w Apilo.
    /// </summary>
    internal async Task RemoveMarkerAsync(string receiptId, CancellationToken ct)
    {
        // Refused outright with a warehouse ERP provider, matching the skip in SetOMSReceipt.
        if (_settings().ErpProvider != Printers.ErpProviderType.None)
            throw new ApiloException("przy pracy z programem magazynowym program nie zmienia znaczników dokumentów w Apilo");
        // Same id rule as SetOMSReceipt: digits only and greater than zero.
        if (!long.TryParse(receiptId, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var id) || id <= 0)
            throw new ApiloException($"Niepoprawny identyfikator dokumentu Apilo: {receiptId}.");
        var response = await _client.DeleteAsync($"finance/documents/{id}/documents/{id}/", ct).ConfigureAwait(false);
        // 404 is accepted, so removing a marker that is already gone still counts as success.
        if (response.Code is not (200 or 204 or 404))
            throw new ApiloException($"Apilo nie usunęło znacznika dokumentu (kod {response.Code}).");
    }

    private void ReportDocument(string id, string? number, string reason)
    {
        // Logging happens only when the board's Report returns true.
        if (_issues.Report(id, number, reason, _time.GetUtcNow()))
            _log.LogError("Dokument Apilo {Id} ({Number}) NIE został wydrukowany: {Reason}", id, number, reason);
    }

    /// <summary>
    /// Stores the number in memory first, so the protection against reprinting holds for the
    /// process lifetime even if the database write below fails.
    /// </summary>
    private async Task KeepPrintedNumberAsync(string receiptId, string number)
    {
        _printedUnmarked[receiptId] = number.Trim();
        try
        {
            // The number is written to the database only when ReceiptExists returns false for this
            // document.
            if (!await _db.ReceiptExists(receiptId).ConfigureAwait(false))
                await _db.AssignPrinterReceiptNumber(receiptId, number.Trim()).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Every failure is swallowed, since the caller is already handling a marking error and
            // the receipt is printed.
            _log.LogError(ex, "Dokument Apilo {Id}: nie mogę zapisać numeru {Number}. Ochrona przed drugim wydrukiem działa tylko do restartu programu.",
                receiptId, number);
        }
    }

    private async Task RecordMarkDeniedAsync(string receiptId)
    {
        // Sets MarkBlockedAt once; a later refusal keeps the time of the first one. The message is
        // shown and stored even when no connection is stored.
        var connection = _store.Load();
        var message = ApiloMessages.MarkDenied(connection?.AccountUrl);
        if (connection is not null && connection.MarkBlockedAt is null)
        {
            connection.MarkBlockedAt = _time.GetUtcNow();
            _store.Save(connection);
        }
        _issues.SetGeneral(message);
        _log.LogError("Dokument Apilo {Id}: {Message}", receiptId, message);
        // The message is also stored with the receipt, so it can be shown for that specific
        // document.
        await SaveMarkErrorAsync(receiptId, message).ConfigureAwait(false);
    }

    /// <summary>
    /// Unlike a denial, a plain failure neither blocks printing nor changes the general message.
    /// </summary>
    private async Task RecordMarkFailedAsync(string receiptId, string reason)
    {
        var message = ApiloMessages.MarkFailed(reason);
        _log.LogError("Dokument Apilo {Id}: {Message}", receiptId, message);
        await SaveMarkErrorAsync(receiptId, message).ConfigureAwait(false);
    }

    private async Task SaveMarkErrorAsync(string receiptId, string message)
    {
        try
        {
            // Written with CancellationToken.None; a failed write is only logged as a warning.
            await _db.SetApiloMarkFailed(receiptId, message, _time.GetUtcNow().UtcDateTime, System.Threading.CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Dokument Apilo {Id}: nie mogę zapisać komunikatu o oznaczeniu przy paragonie.", receiptId);
        }
    }

    /// <summary>
    /// Returns 0 when the setting is unset and the dictionary has no E_RECEIPT row or its id is not
    /// a plain positive-form number; the caller reports 0 as no type selected.
    /// </summary>
    private async Task<int> ResolveDocumentTypeAsync(CancellationToken ct)
    {
        var settings = _settings();
        if (settings.ApiloReceiptDocumentTypeId > 0)
            return settings.ApiloReceiptDocumentTypeId;
        var get = await GetOkAsync("orders/documents/map/", ct).ConfigureAwait(false);
        var type = Rows(get.Json()).FirstOrDefault(x => ApiloReceiptConverter.Text(x, "key") == ReceiptDocumentKey);
        return type.ValueKind == JsonValueKind.Object
               && int.TryParse(ApiloReceiptConverter.Text(type, "id"),
                   System.Globalization.NumberStyles.None,
                   System.Globalization.CultureInfo.InvariantCulture, out var id)
            ? id : 0;
    }

    /// <summary>
    /// Collects active (status "1") type-5 document configurations, page by page, as id → display
    /// name.
    /// </summary>
    private async Task<Dictionary<long, string>> GetSeriesAsync(CancellationToken ct)
    {
        var result = new Dictionary<long, string>();
        var offset = 0;
        for (var pageNumber = 0; pageNumber < MaxPages; pageNumber++)
        {
            var page = (await GetOkAsync($"finance/document-configs/?type=5&limit={PageSize}&offset={offset}", ct).ConfigureAwait(false)).Json();
            var rows = Collection(page, "documentConfigs");
            foreach (var row in rows)
            {
                if (ApiloReceiptConverter.Text(row, "type") != "5"
                    || ApiloReceiptConverter.Text(row, "status") != "1") continue;
                var name = ApiloReceiptConverter.Text(row, "name");
                // Names are prefixed unless they already start with "Paragon" in any case: "Sklep"
                // becomes "Paragon Sklep", "paragon web" stays. A repeated id overwrites the
                // earlier name.
                result[long.Parse(ApiloReceiptConverter.Text(row, "id"), System.Globalization.CultureInfo.InvariantCulture)] =
                    name.StartsWith("Paragon", StringComparison.OrdinalIgnoreCase) ? name : "Paragon " + name;
            }
            // The offset advances by the rows actually returned, so a short page still moves
            // forward correctly.
            offset += rows.Count;
            if (rows.Count == 0 || !HasMore(page, offset, rows.Count)) return result;
        }
        // Reached only after 200 pages still reported more rows.
        throw new ApiloException("Lista serii paragonów z Apilo jest zbyt długa.");
    }

    /// <summary>
    /// Loads every type-5 document of the series created after start minus seven days; later
    /// filters drop the margin documents.
    /// </summary>
    private async Task<List<JsonElement>> LoadDocumentsAsync(int seriesId, DateTime startUtc, CancellationToken ct)
    {
        // The start is treated as UTC, and the subtraction gives the invoiceAfter value, formatted
        // with a literal Z suffix.
        var from = new DateTimeOffset(DateTime.SpecifyKind(startUtc, DateTimeKind.Utc)) - StartDateMargin;
        // documentConfig%5B%5D is the URL-encoded form of documentConfig[].
        var query = $"finance/documents/?type=5&documentConfig%5B%5D={seriesId.ToString(System.Globalization.CultureInfo.InvariantCulture)}"
            + $"&hasNotDocumentDocumentType=1&invoiceAfter={Uri.EscapeDataString(from.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture))}";
        var result = new List<JsonElement>();
        // A row whose id was already seen on an earlier page is dropped, so each id appears once
        // in the result even if offsets shift between pages; rows without an id are kept once as a
        // group.
        var seen = new HashSet<string>();
        var offset = 0;
        for (var pageNumber = 0; pageNumber < MaxPages; pageNumber++)
        {
            var page = (await GetOkAsync($"{query}&limit={PageSize}&offset={offset}", ct).ConfigureAwait(false)).Json();
            var rows = Collection(page, "documents");
            foreach (var row in rows)
                if (seen.Add(ApiloReceiptConverter.Text(row, "id"))) result.Add(row);
            offset += rows.Count;
            // Ends on an empty page or when HasMore says the total is reached.
            if (rows.Count == 0 || !HasMore(page, offset, rows.Count)) return result;
        }
        // Thrown after 200 full pages rather than returning a partial list that could miss
        // documents.
        throw new ApiloException("Lista paragonów z Apilo jest zbyt długa, żeby pobrać ją w całości.");
    }

    /// <summary>
    /// With an integer totalCount, paging continues while offset is below it: totalCount 1030 gives
    /// pages of 512, 512 and 6, ending at offset 1030. Without it, a page of 300 rows ends paging.
    /// </summary>
    private static bool HasMore(JsonElement page, int offset, int pageCount)
        => page.TryGetProperty("totalCount", out var total) && total.TryGetInt32(out var totalCount)
            ? offset < totalCount : pageCount >= PageSize;

    /// <summary>
    /// Any status other than 200, including other 2xx codes, becomes an ApiloException carrying the
    /// code.
    /// </summary>
    private async Task<ApiloResponse> GetOkAsync(string path, CancellationToken ct)
    {
        var response = await _client.GetAsync(path, ct).ConfigureAwait(false);
        if (response.Status != System.Net.HttpStatusCode.OK)
            throw new ApiloException($"Apilo nie oddało danych (kod {response.Code}).");
        return response;
    }

    /// <summary>
    /// Przy włączonej e-wysyłce i skonfigurowanym serwerze poczty uzupełnia e-mail nabywcy
    /// z zamówienia Apilo; paragon jest wysyłany e-mailem tylko, gdy adres się znalazł.
    /// </summary>
    private async Task ApplyEmailDeliveryAsync(Receipt receipt, Printers.FiscalUserSettings settings, CancellationToken ct)
    {
        // E-mail delivery needs the option enabled, an order that IsRealOrder accepts, and both an
        // SMTP host and a sender address; otherwise the receipt is left as is.
        if (!settings.ApiloEmailDelivery || !ApiloReceiptConverter.IsRealOrder(receipt.OrderNumber)
            || string.IsNullOrWhiteSpace(settings.EmailSmtpHost) || string.IsNullOrWhiteSpace(settings.EmailFromAddress))
            return; // bez zamówienia albo skonfigurowanej poczty e-paragon nie jest wysyłany e-mailem
        // A null result switches e-mail delivery off for this receipt, so it goes to the order
        // instead.
        receipt.BuyerEmail = await GetBuyerEmailAsync(receipt.OrderNumber, ct).ConfigureAwait(false);
        receipt.EmailDelivery = receipt.BuyerEmail is not null;
    }

    /// <summary>
    /// E-mail nabywcy z zamówienia Apilo, zapamiętywany na <see cref="BuyerEmailLifetime"/>.
    /// </summary>
    private async Task<string?> GetBuyerEmailAsync(string orderNumber, CancellationToken ct)
    {
        // Expired entries are swept on every call, so the cache holds only orders looked up within
        // the last ten minutes.
        var now = _time.GetUtcNow();
        foreach (var (key, entry) in _buyerEmails)
            if (now - entry.At >= BuyerEmailLifetime) _buyerEmails.TryRemove(key, out _);
        // A cached null is returned as well, so an order without an address is not asked again
        // until its entry expires.
        if (_buyerEmails.TryGetValue(orderNumber, out var remembered))
            return remembered.Email;
        try
        {
            var get = await GetOkAsync($"orders/{Uri.EscapeDataString(orderNumber)}/", ct).ConfigureAwait(false);
            var order = get.Json();
            // Checks the customer, invoice and delivery addresses in that order and takes the
            // first e-mail that FromField accepts; a non-object response yields null.
            var email = BuyerAddresses
                .Select(name => order.ValueKind == JsonValueKind.Object && order.TryGetProperty(name, out var a) ? FenteBex.Printers.ErpBuyerEmail.FromField(ApiloReceiptConverter.Text(a, "email")) : null)
                .FirstOrDefault(x => x is not null);
            // Stored even when null, with the time of this lookup.
            _buyerEmails[orderNumber] = (email, now);
            if (email is null)
                _log.LogInformation("{Order}|Zamówienie w Apilo nie ma adresu e-mail — e-paragon trafi do zamówienia.", orderNumber);
            return email;
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            // Druk ważniejszy niż e-wysyłka: bez adresu e-paragon zostaje w zamówieniu
            _log.LogWarning("{Order}|Nie udało się pobrać adresu e-mail z zamówienia w Apilo ({Reason}) — e-paragon trafi do zamówienia.",
                orderNumber, ex.Message);
            // Failures are not cached, so the next call asks Apilo again; cancellation is rethrown
            // because of the filter.
            return null;
        }
    }

    /// <summary>
    /// Nazwy form płatności z mapy Apilo, buforowane na <see cref="PaymentNamesLifetime"/>.
    /// </summary>
    private async Task<IReadOnlyDictionary<string, string>> GetPaymentNamesAsync(CancellationToken ct)
    {
        // Cached for ten minutes from the last successful fetch.
        var now = _time.GetUtcNow();
        if (now - _paymentNamesAt < PaymentNamesLifetime)
            return _paymentNames;
        try
        {
            var get = await GetOkAsync("orders/payment/map/", ct).ConfigureAwait(false);
            _paymentNames = ToMap(Rows(get.Json()), x => x);
            _paymentNamesAt = now;
        }
        catch (ApiloException ex)
        {
            // The timestamp is left unchanged on failure, so the next call tries again while this
            // one returns the previous or empty map.
            _log.LogDebug("Nie udało się odświeżyć nazw form płatności z Apilo: {Reason}", ex.Message);
        }
        return _paymentNames;
    }

    /// <summary>
    /// Shows a message in the panel and returns null as the nothing-to-print result; it is logged
    /// only when SetGeneral returns true.
    /// </summary>
    private List<Receipt>? ReportGeneral(string message)
    {
        if (_issues.SetGeneral(message))
            _log.LogError("{Message}", message);
        return null;
    }

    /// <summary>
    /// Rows are grouped by the parsed id and the first row's name is kept, so duplicate ids do not
    /// make ToDictionary throw.
    /// </summary>
    private static Dictionary<TKey, string> ToMap<TKey>(IEnumerable<JsonElement> rows, Func<string, TKey> key)
        => rows.GroupBy(x => key(ApiloReceiptConverter.Text(x, "id"))).ToDictionary(g => g.Key, g => ApiloReceiptConverter.Text(g.First(), "name"));

    private static string DocumentId(JsonElement document)
    {
        // Tylko dodatni identyfikator liczbowy; każdy inny daje pusty tekst.
        var text = ApiloReceiptConverter.Text(document, "id");
        // NumberStyles.None rejects signs and spaces: "17" stays "17", while " 17", "-3", "0" and
        // "abc" all become "".
        return long.TryParse(text, System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out var id) && id > 0 ? text : "";
    }

    /// <summary>
    /// Sort key for documents with equal creation time; an unparsable id such as "-3" sorts last as
    /// long.MaxValue, while "0" sorts first.
    /// </summary>
    private static long DocumentIdNumber(JsonElement document)
        => long.TryParse(ApiloReceiptConverter.Text(document, "id"), System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out var id) ? id : long.MaxValue;

    /// <summary>
    /// Documents without a readable creation date sort after all dated ones; the pull loop then
    /// reports them instead of printing.
    /// </summary>
    private static DateTimeOffset CreatedAtOrMax(JsonElement document)
        => ApiloDates.TryParse(ApiloReceiptConverter.Text(document, "createdAt")) ?? DateTimeOffset.MaxValue;

    /// <summary>
    /// Inclusive: a document created exactly at the start instant counts as after it.
    /// </summary>
    private static bool IsAfterStart(JsonElement document, DateTime startUtc)
        => ApiloDates.TryParse(ApiloReceiptConverter.Text(document, "createdAt")) is { } created
           && created.UtcDateTime >= DateTime.SpecifyKind(startUtc, DateTimeKind.Utc);

    /// <summary>
    /// Requires an object with an array under the given property; anything else throws. Each
    /// element is cloned so it can be used independently of the page's document.
    /// </summary>
    private static List<JsonElement> Collection(JsonElement page, string property)
    {
        if (page.ValueKind != JsonValueKind.Object || !page.TryGetProperty(property, out var value) || value.ValueKind != JsonValueKind.Array)
            throw new ApiloException("Apilo zwróciło listę w nieznanym formacie.");
        return value.EnumerateArray().Select(x => x.Clone()).ToList();
    }

    /// <summary>
    /// Accepts either a bare array or an object, taking the first array-valued property, so
    /// {"data":[…]} yields the items of data. Anything else throws.
    /// </summary>
    private static List<JsonElement> Rows(JsonElement root)
    {
        if (root.ValueKind == JsonValueKind.Array) return root.EnumerateArray().Select(x => x.Clone()).ToList();
        if (root.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in root.EnumerateObject())
                if (property.Value.ValueKind == JsonValueKind.Array)
                    return property.Value.EnumerateArray().Select(x => x.Clone()).ToList();
        }
        throw new ApiloException("Apilo zwróciło słownik w nieznanym formacie.");
    }
}
