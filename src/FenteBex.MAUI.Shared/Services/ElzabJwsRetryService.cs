/*
 * Runs a hosted background loop that retries fetching the ELZAB e-receipt for receipts printed
 * without one. After a 30-second start delay it checks the database once a minute and takes up to
 * 20 due receipts per pass, one at a time. ScheduleAsync puts a receipt into the loop by storing
 * the printer's numbers, the expected total, the printer identity and the next retry time.
 * SkipAsync, ResumeAsync and FetchNowAsync let an operator stop, restart or force a receipt. The
 * manual calls and the background pass go through the same per-receipt gate, so work on one
 * receipt never overlaps. Giving up depends on both the receipt's age and how long the service has
 * been active without a break.
 */
using System.Runtime.ExceptionServices;

using FenteBex.MAUI.Shared.Data;
using FenteBex.MAUI.Shared.ExternalApi.Factories;
using FenteBex.MAUI.Shared.ExternalApi.Interfaces;
using FenteBex.Printers;
using FenteBex.Printers.Elzab;
using FenteBex.Printers.Models;
using FenteBex.Printers.Printers;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

using MidaDex;
using FenteBex.MAUI.Shared.FiscalHelper;

namespace FenteBex.MAUI.Shared.Services;

/// <summary>
/// Dociąga w tle e-paragony ELZAB dla paragonów, które drukarka wystawiła bez nich: ponawia pobieranie
/// co minutę, a po dobie oczekiwania rezygnuje. Paragon pozostaje przy tym zafiskalizowany.
/// </summary>
[LogSource("eParagony ELZAB")]
public sealed partial class ElzabJwsRetryService : BackgroundService
{
    /// <summary>
    /// IsConfirmedFiscalized compares ElzabLastError with this exact text. If the wording changes,
    /// receipts already stored with the old text would count as confirmed.
    /// </summary>
    internal const string AmountMismatchMessage = "Kwota e-paragonu niezgodna z wystawionym paragonem lub nieczytelna — nie podpinam dokumentu.";

    /// <summary>
    /// Serves both as the delay between background passes and as the offset of the first retry set
    /// in ScheduleAsync.
    /// </summary>
    internal static readonly TimeSpan Interval = TimeSpan.FromMinutes(1);

    /// <summary>
    /// In GivesUp this age is measured from ElzabFirstPendingAt.
    /// </summary>
    internal static readonly TimeSpan MaxAge = TimeSpan.FromHours(24);

    /// <summary>
    /// The shortest active period required before GivesUp can return true. After downtime, receipts
    /// older than MaxAge still get at least this long of retries.
    /// </summary>
    internal static readonly TimeSpan CatchUpWindow = TimeSpan.FromMinutes(15);

    /// <summary>
    /// If more than this gap passes between the end of one pass and the start of the next,
    /// RunOnceAsync resets _activeSince.
    /// </summary>
    private static readonly TimeSpan IdleGap = TimeSpan.FromMinutes(10);

    private readonly IDbContextFactory<ApplicationDbContext> dbFactory;

    private readonly FiscalSettingsResolver resolver;

    private readonly ReceiptWebSocketListener listener;

    private readonly ApiServiceFactory apiFactory;

    private readonly ErpApiFactory erpFactory;

    /// <summary>
    /// Uses a non-blocking TryEnter/Exit per receipt id, and every entry point here releases it in
    /// a finally block.
    /// </summary>
    private readonly ReceiptProcessingGate receiptGate;

    /// <summary>
    /// While IsActive is true, the background loop skips the whole pass.
    /// </summary>
    private readonly SqlQuietWindowState quiet;

    private readonly TimeProvider time;

    private readonly ILogger<ElzabJwsRetryService> log;

    private readonly ILogger<ParagonBezEparagonu> brakLog;

    // Koniec ostatniego przebiegu. Po przerwie dłuższej niż IdleGap okno nadrabiania liczy się od nowa.
    private DateTime? _lastRunEnd;

    /// <summary>
    /// Start of the current unbroken stretch of passes, used by GivesUp.
    /// </summary>
    private DateTime _activeSince;

    /// <param name="log">Ogólny dziennik usługi; brak paragonu w systemie sprzedażowym trafia do <see cref="ParagonBezEparagonu"/>.</param>
    public ElzabJwsRetryService(
        IDbContextFactory<ApplicationDbContext> dbFactory,
        FiscalSettingsResolver resolver,
        ReceiptWebSocketListener listener,
        ApiServiceFactory apiFactory,
        ErpApiFactory erpFactory,
        ReceiptProcessingGate receiptGate,
        SqlQuietWindowState quiet,
        TimeProvider time,
        ILogger<ElzabJwsRetryService> log,
        ILogger<ParagonBezEparagonu> brakLog)
    {
        this.dbFactory = dbFactory;
        this.resolver = resolver;
        this.listener = listener;
        this.apiFactory = apiFactory;
        this.erpFactory = erpFactory;
        this.receiptGate = receiptGate;
        this.quiet = quiet;
        this.time = time;
        this.log = log;
        this.brakLog = brakLog;
    }

    /// <summary>
    /// Paragon jest potwierdzony dopiero, gdy ma numer fiskalny, numery z drukarki i ZWERYFIKOWANĄ kwotę e-paragonu.
    /// </summary>
    // Paragon z błędem kwoty nie jest poprawny.
    internal static bool IsConfirmedFiscalized(Receipt r) =>
        !string.IsNullOrWhiteSpace(r.FiscalId)
        && r.ElzabReceiptNo is > 0
        && r.ElzfenteBexDay is > 0
        && r.ElzabExpectedTotal != null
        && r.OutcomeUnknownMarkPendingAt == null
        && r.ElzabLastError != AmountMismatchMessage;

    /// <summary>
    /// Identyfikator drukarki: protokół, rodzaj połączenia, adres IP z portem albo port szeregowy oraz numer seryjny.
    /// </summary>
    internal static string Identity(PrinterConnectionDetails d) =>
        $"{d.PrinterProtocol}|{d.ConnectionType}|{(d.ConnectionType == ConnectionType.Ip ? d.IpAddress.Trim().ToLowerInvariant() + ":" + d.IpPort : d.SerialPort.Trim().ToUpperInvariant())}|{d.SerialNumber}";

    /// <summary>
    /// Rezygnuje ze ścigania e-paragonu na żądanie. Paragon fiskalny pozostaje zafiskalizowany.
    /// </summary>
    public async Task SkipAsync(string receiptId, CancellationToken ct = default)
    {
        // Throws instead of waiting, so the operator sees a message while the background pass or
        // another manual call holds the receipt.
        if (!receiptGate.TryEnter(receiptId))
            throw new InvalidOperationException("Ten paragon jest teraz obsługiwany. Spróbuj ponownie za chwilę.");
        try
        {
            await using var db = await dbFactory.CreateDbContextAsync(ct);
            var r = await db.Receipts.SingleAsync(r => r.ReceiptId == receiptId, ct);
            // A receipt that is already skipped is left unchanged, so calling this twice is
            // harmless.
            if (r.ElzabJwsSkippedAt != null)
                return;
            // Only a receipt that is still scheduled or has already expired can be skipped.
            if (r.ElzabNextRetryAt == null && r.ElzabExpiredAt == null)
                throw new InvalidOperationException("Ten paragon nie oczekuje na pobranie e-paragonu.");
            r.ElzabJwsSkippedAt = time.GetUtcNow().UtcDateTime;
            // Clearing the next retry time removes the receipt from the due query in RunDueAsync.
            r.ElzabNextRetryAt = null;
            // Passes the current OMS due value, so only a mark still set to the awaiting-ELZAB
            // value is moved to the skip time.
            ReleaseOmsMark(r, r.OmsMarkDueAt, r.ElzabJwsSkippedAt.Value);
            await db.SaveChangesAsync(ct);
            log.LogWarning("{Order}|Pominięto pobieranie e-paragonu ELZAB na żądanie użytkownika (ID {Id}, numer w dobie {J}, doba {Day}). Paragon pozostaje zafiskalizowany. Ostatni błąd: {Reason}",
                r.OrderNumber, r.ReceiptId, r.ElzabReceiptNo, r.ElzfenteBexDay, r.ElzabLastError);
            brakLog.LogWarning("{Order}|Paragon bez e-paragonu — pobieranie pominięte na żądanie. Numer w dobie {ReceiptNo}, doba {Day}, dokument {Dokument}. Ostatni błąd: {Powod}",
                r.OrderNumber, r.ElzabReceiptNo, r.ElzfenteBexDay, r.FiscalId ?? "-", r.ElzabLastError);
        }
        finally
        {
            receiptGate.Exit(receiptId);
        }
    }

    /// <summary>
    /// Wznawia zatrzymane lub wygasłe pobieranie e-paragonu; doba oczekiwania liczy się od nowa.
    /// </summary>
    public async Task ResumeAsync(string receiptId, CancellationToken ct = default)
    {
        if (!receiptGate.TryEnter(receiptId))
            throw new InvalidOperationException("Ten paragon jest teraz obsługiwany. Spróbuj ponownie za chwilę.");
        try
        {
            await using var db = await dbFactory.CreateDbContextAsync(ct);
            var r = await db.Receipts.SingleAsync(r => r.ReceiptId == receiptId, ct);
            // Resuming applies only to receipts that were skipped or expired.
            if (r.ElzabJwsSkippedAt == null && r.ElzabExpiredAt == null)
                throw new InvalidOperationException("Pobieranie tego e-paragonu nie jest zatrzymane.");
            r.ElzabJwsSkippedAt = null;
            r.ElzabExpiredAt = null;
            r.ElzabErrorReportedAt = null;
            // Resetting the first-pending time starts MaxAge again from now.
            r.ElzabFirstPendingAt = time.GetUtcNow().UtcDateTime;
            // Setting the next retry to now makes the receipt due, because the due query uses <=
            // now.
            r.ElzabNextRetryAt = r.ElzabFirstPendingAt;
            await db.SaveChangesAsync(ct);
            log.LogInformation("{Order}|Wznowiono pobieranie e-paragonu ELZAB (ID {Id}).", r.OrderNumber, r.ReceiptId);
        }
        finally
        {
            receiptGate.Exit(receiptId);
        }
    }

    /// <summary>
    /// Od razu próbuje pobrać i podpiąć e-paragon dla wskazanego paragonu.
    /// </summary>
    /// <exception cref="InvalidOperationException">Wyjątek rzucany, gdy ten sam paragon jest akurat w obsłudze przez tło usługi lub inną próbę ręczną.
    /// Komunikat trafia wprost do operatora.</exception>
    public async Task FetchNowAsync(string receiptId, CancellationToken ct = default)
    {
        if (!receiptGate.TryEnter(receiptId))
            throw new InvalidOperationException("Ten paragon jest teraz obsługiwany. Spróbuj ponownie za chwilę.");
        try
        {
            // Runs RetryAsync with force set, inside the same gate that the background pass uses.
            await RetryAsync(resolver.GetFiscalUserSettings(false), receiptId, ct, force: true);
        }
        finally
        {
            receiptGate.Exit(receiptId);
        }
    }

    /// <summary>
    /// Wstawia paragon bez e-paragonu do pętli dociągania. <c>false</c>, gdy drukarka nie jest drukarką ELZAB,
    /// paragon nie został wydrukowany, e-paragon jest pominięty lub wyłączony albo drukarka już go oddała.
    /// </summary>
    public async Task<bool> ScheduleAsync(FiscalUserSettings settings, Receipt receipt, PrintReceiptResponse result, CancellationToken ct = default)
    {
        if (settings.PrinterConnectionDetails.PrinterProtocol != PrinterProtocol.ELZAB ||
            result.EffectiveOutcome != PrintOutcome.Printed ||
            receipt.BypassEParagon || !settings.PrinterConnectionDetails.eParagonActive || !string.IsNullOrEmpty(result.ElzrenleNixJson))
            return false;

        // Numery z drukarki muszą trafić do bazy także po anulowaniu.
        ct = CancellationToken.None;

        // From here on the token is CancellationToken.None, so the load and save still finish if
        // the caller cancels.
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var stored = await db.Receipts.SingleAsync(r => r.ReceiptId == receipt.ReceiptId, ct);
        stored.FiscalId = result.ReceiptNumber;
        stored.FiscalizationDate = time.GetLocalNow().DateTime;
        stored.ElzabReceiptNo = result.ElzabReceiptNo;
        stored.ElzfenteBexDay = result.ElzfenteBexDay;
        stored.ElzabExpectedTotal = result.ElzabExpectedTotal;
        stored.ElzabPrinterIdentity = Identity(settings.PrinterConnectionDetails);
        // The ??= keeps an existing start of waiting, so scheduling a receipt again does not
        // extend its 24 hours.
        stored.ElzabFirstPendingAt ??= time.GetUtcNow().UtcDateTime;
        // The first retry comes one Interval after printing, not in the current pass.
        stored.ElzabNextRetryAt = time.GetUtcNow().UtcDateTime + Interval;
        stored.ElzabLastError = "Czeka na e-paragon z drukarki — program pobierze go automatycznie.";
        // The OMS mark is set to the awaiting-ELZAB value only when the marker is enabled and the
        // receipt was not issued in the app. ReleaseOmsMark later replaces only that value.
        if (ErpBaseReceiptMarker.IsEnabled(settings) && !ReceiptSources.IsIssuedInApp(stored.Source))
            stored.OmsMarkDueAt = ErpBaseReceiptMarker.AwaitingElzabDelivery;
        await db.SaveChangesAsync(ct);
        log.LogWarning("{Order}|Paragon został wystawiony. Czeka na e-paragon z drukarki; program pobierze go automatycznie później (numer w dobie {J}, doba {Day}).",
            receipt.OrderNumber, stored.ElzabReceiptNo, stored.ElzfenteBexDay);
        return true;
    }

    /// <inheritdoc />
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Chwila luzu po starcie.
        try
        {
            // The delays go through TimeProvider, so an injected clock controls both the start
            // delay and the loop interval.
            await Task.Delay(TimeSpan.FromSeconds(30), time, stoppingToken);
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // During a quiet window the pass is skipped, but the delay below still runs,
                    // so the check repeats a minute later.
                    if (!quiet.IsActive)
                        await RunOnceAsync(stoppingToken);
                }
                catch (Exception ex) when (ex is not OperationCanceledException || !stoppingToken.IsCancellationRequested)
                {
                    log.LogWarning(ex, "Dociąganie e-paragonów ELZAB przerwane — ponowię za minutę.");
                }

                await Task.Delay(Interval, time, stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    // Zwraca, ile paragonów czekało w tym przebiegu.
    internal async Task<int> RunOnceAsync(CancellationToken ct = default)
    {
        var now = time.GetUtcNow().UtcDateTime;
        // For example, if the service was off overnight, a first pass at 08:00 finds the last end
        // more than 10 minutes ago and sets _activeSince to 08:00. Back-to-back passes keep the
        // earlier value.
        if (_lastRunEnd is not { } end || now - end > IdleGap) _activeSince = now;
        try { return await RunDueAsync(now, ct); }
        finally { _lastRunEnd = time.GetUtcNow().UtcDateTime; }
    }

    /// <summary>
    /// All three conditions must hold, and a null ElzabFirstPendingAt or ElzabNextRetryAt makes the
    /// comparison false. For example, take a receipt pending since 07:00 yesterday with activity
    /// resuming at 08:00: at 08:10 it is past MaxAge but inside CatchUpWindow, so retries continue.
    /// From 08:15 it gives up if its next retry lies after 08:00.
    /// </summary>
    private bool GivesUp(Receipt r, DateTime now) =>
        now - r.ElzabFirstPendingAt >= MaxAge &&
        now - _activeSince >= CatchUpWindow &&
        r.ElzabNextRetryAt > _activeSince;

    private async Task<int> RunDueAsync(DateTime now, CancellationToken ct)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        // Only ids are read, without tracking. The oldest due receipts come first, skipped ones
        // are left out, and anything past 20 waits for a later pass.
        var due = await db.Receipts.AsNoTracking()
            .Where(r => r.ElzabJwsSkippedAt == null &&
                        r.ElzabNextRetryAt != null && r.ElzabNextRetryAt <= now)
            .OrderBy(r => r.ElzabNextRetryAt)
            .Select(r => r.ReceiptId)
            .Take(20)
            .ToListAsync(ct);
        if (due.Count == 0) return 0;

        // Settings are resolved once and shared by every receipt in the pass.
        var settings = resolver.GetFiscalUserSettings(false);
        // Sekwencyjnie: drukarka to jedno urządzenie. Paragony obsługiwane w tej chwili gdzie indziej są pomijane.
        foreach (var id in due)
        {
            ct.ThrowIfCancellationRequested();
            // A receipt held elsewhere is left untouched in this pass, so its next retry time
            // stays due for a later pass.
            if (!receiptGate.TryEnter(id)) continue;
            try { await RetryAsync(settings, id, ct); }
            finally { receiptGate.Exit(id); }
        }
        // The count includes receipts that were skipped because they were held elsewhere.
        return due.Count;
    }

    /// <summary>
    /// Zwalnia oznaczenie w OMS, o ile wciąż czeka ono na e-paragon ELZAB.
    /// </summary>
    private static void ReleaseOmsMark(Receipt r, DateTime? currentDue, DateTime nowUtc)
    {
        // Any other due value, such as an already scheduled time, is kept.
        if (currentDue == ErpBaseReceiptMarker.AwaitingElzabDelivery)
            r.OmsMarkDueAt = nowUtc;
    }

    /// <summary>
    /// Krótki, zrozumiały dla operatora powód nieudanej próby pobrania e-paragonu.
    /// </summary>
    internal static string RetryFailureReason(Exception error)
    {
        var ex = error;
        PrinterConnectionException? conn = null;
        while (true)
        {
            // The ??= keeps the outermost PrinterConnectionException, while ex keeps moving down
            // to the innermost exception.
            conn ??= ex as PrinterConnectionException;
            if (ex.InnerException == null) break;
            ex = ex.InnerException;
        }
        // Adds the known description of the protocol code when ElzabErrors lists it, otherwise
        // shows only the code.
        if (ex is ElzabProtocolException proto)
            return $"drukarka nie oddała e-paragonu (kod {proto.ErrorCode})"
                + (ElzabErrors.ErrorCodeToMessage.TryGetValue(proto.ErrorCode, out var msg) ? ": " + msg : "");
        if (ex is PrinterBusyException)
            return "drukarka jest zajęta inną operacją — spróbuj za chwilę";
        if (conn != null)
        {
            // Only the first line of a multi-line connection message is used.
            var m = conn.Message.Split('\r', '\n')[0].Trim();
            if (m.StartsWith("Brak drukarki pod", StringComparison.Ordinal))
                return $"{m} — sprawdź, czy jest włączona i podłączona";
            // If the innermost exception is a timeout, its own message is shown; otherwise a
            // generic broken-connection text is used.
            return ex is TimeoutException
                ? ex.Message
                : "połączenie z drukarką zostało przerwane";
        }
        // Falls back to the innermost message, except that one containing "dJR" is shown as an
        // incomplete e-receipt.
        return ex.Message.Contains("dJR", StringComparison.Ordinal)
            ? "drukarka oddała niepełny e-paragon"
            : ex.Message;
    }

    /// <summary>
    /// Komunikat najgłębszego wyjątku, przycięty do 500 znaków.
    /// </summary>
    private static string DeepestMessage(Exception error)
    {
        while (error.InnerException != null)
            error = error.InnerException;
        // For example, an 800-character message becomes its first 500 characters.
        return error.Message.Length > 500 ? error.Message[..500] : error.Message;
    }

    private async Task ReportFailureAsync(FiscalUserSettings settings, Receipt r, CancellationToken ct)
    {
        // Paragony wystawione w aplikacji nie są zgłaszane do systemu sprzedażowego.
        if (ReceiptSources.IsIssuedInApp(r.Source))
            return;

        if (settings.ErpProvider != ErpProviderType.None)
        {
            // On the ERP path, the error flag is the opposite of IsConfirmedFiscalized and a null
            // FiscalId is sent as an empty string.
            await erpFactory.GetApiService(settings.ErpProvider)
                .SetReceipt(r.ReceiptId, r.FiscalId ?? "", r.FiscalizationDate, !IsConfirmedFiscalized(r), ct);
            return;
        }

        var omsApi = apiFactory.GetApiService(settings.ApplicationType);
        // A confirmed receipt goes to the OMS without the error flag and gets the
        // without-e-receipt text. An unconfirmed one is flagged and also gets the error status.
        // Settings of zero or less turn off the status and text-field updates.
        if (IsConfirmedFiscalized(r))
        {
            await omsApi.SetOMSReceipt(r.ReceiptId, r.FiscalId, r.FiscalizationDate, false, ct);
            if (settings.ErrorTextFieldId > 0)
                await omsApi.SetOrderCustomTextField(r.OrderNumber, settings.ErrorTextFieldId,
                    r.ElzfenteBexizedWithoutEReceiptMessage, ct);
            return;
        }
        await omsApi.SetOMSReceipt(r.ReceiptId, r.FiscalId ?? "", r.FiscalizationDate, true, ct);
        if (settings.ErrorStatus > 0)
            await omsApi.ChangeOrderStatus(r.OrderNumber, settings.ErrorStatus, ct);
        if (settings.ErrorTextFieldId > 0)
            await omsApi.SetOrderCustomTextField(r.OrderNumber, settings.ErrorTextFieldId,
                r.ElzabDeliveryStatus, ct);
    }
}
