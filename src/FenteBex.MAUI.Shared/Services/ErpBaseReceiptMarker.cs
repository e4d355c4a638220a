/*
 * Marks receipts as issued in BaseLinker once their marking deadline stored in the database has
 * passed. ProcessDueAsync reads up to MaxPerCycle due rows, takes the processing gate for each
 * receipt and calls MarkOneAsync, ending the pass at the first row that is postponed or throws.
 * MarkOneAsync gets the order id from the ERP key, looks up the order's receipt through the
 * document API, writes the external number through the OMS API and then clears the deadline. When
 * a lookup or write fails, the deadline moves forward by RetryDelay. The static helpers decide
 * whether marking is enabled and when a freshly fiscalized receipt becomes due.
 */
using FenteBex.MAUI.Shared.Data;
using FenteBex.MAUI.Shared.ExternalApi.Interfaces;
using FenteBex.Printers;
using FenteBex.Printers.Models;
using MidaDex;
using CalmeZa.Shared.Baselinker.Models;
using Microsoft.Extensions.Logging;

namespace FenteBex.MAUI.Shared.Services;

/// <summary>
/// Oznacza paragony w BaseLinkerze jako wystawione. Wpisywany numer to
/// <see cref="BaselinkerReceiptFileUploader.BuildExternalReceiptNumber"/>.
/// </summary>
[LogSource("OMS: Baselinker")]
public sealed class ErpBaseReceiptMarker
{
    private readonly DatabaseTools _db;
    /// <summary>
    /// This gate is shared with other receipt processing and keyed by receipt id. A row whose id is
    /// already held is skipped, not waited on.
    /// </summary>
    private readonly ReceiptProcessingGate _gate;
    private readonly TimeProvider _time;
    private readonly ILogger<ErpBaseReceiptMarker> _log;

    public ErpBaseReceiptMarker(DatabaseTools db, ReceiptProcessingGate gate,
        TimeProvider time, ILogger<ErpBaseReceiptMarker> log)
    {
        _db = db;
        _gate = gate;
        _time = time;
        _log = log;
    }

    /// <summary>
    /// Czy aplikacja działa z ERP w trybie BaseLinkera.
    /// </summary>
    public static bool IsErpWithBaselinker(FiscalUserSettings settings) =>
        settings.ErpProvider != ErpProviderType.None
        && settings.ApplicationType == ApplicationType.Baselinker;

    /// <summary>Czy oznaczanie paragonów w BaseLinkerze jest włączone.</summary>
    public static bool IsEnabled(FiscalUserSettings settings) =>
        settings.BaselinkerMarkErpReceipts && IsErpWithBaselinker(settings);

    /// <summary>
    /// This is added to the current UTC time when a mark is postponed, so a failed row becomes due
    /// again no sooner than one minute later.
    /// </summary>
    public static readonly TimeSpan RetryDelay = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Termin oznaczenia po fiskalizacji: gdy paragon elektroniczny trafia do BaseLinkera przez
    /// wysyłkę pliku, termin odsuwa się o karencję; w pozostałych przypadkach obowiązuje od razu.
    /// </summary>
    public static DateTime DueAfterFiscalization(FiscalUserSettings settings, Receipt receipt,
        bool isElectronic, DateTime utcNow)
    {
        // The grace period applies only to electronic receipts without email delivery while the
        // file uploader is enabled. Example: with ERPSkipOmsUploadForInvoices on and a receipt
        // carrying a NIP, the last condition is false, so the receipt is due at utcNow.
        var capturedByOms = isElectronic && !receipt.EmailDelivery
            && BaselinkerReceiptFileUploader.IsEnabled(settings)
            && !(settings.ERPSkipOmsUploadForInvoices && !string.IsNullOrWhiteSpace(receipt.Nip));
        return capturedByOms ? utcNow + PendingOmsReceiptMarks.GracePeriod : utcNow;
    }

    /// <summary>
    /// Maksymalna liczba paragonów przetworzonych w jednym przebiegu.
    /// </summary>
    public const int MaxPerCycle = 10;

    /// <summary>
    /// Termin niemożliwy do osiągnięcia — paragon czeka na dostarczenie.
    /// </summary>
    public static readonly DateTime AwaitingElzabDelivery =
        new(9999, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Oznacza zaległe paragony. Zwraca liczbę obsłużonych; przerywa przy pierwszym
    /// niepowodzeniu.
    /// </summary>
    public async Task<int> ProcessDueAsync(FiscalUserSettings settings, IOmsAPI oms,
        IOmsReceiptFileApi documents, CancellationToken ct = default)
    {
        List<DueOmsMark> due;
        try
        {
            // The due rows are selected against the current UTC time and capped at MaxPerCycle
            // (10). If reading fails, the pass returns 0. If cancellation was requested, the
            // exception propagates instead.
            due = await _db.GetDueOmsMarks(_time.GetUtcNow().UtcDateTime, MaxPerCycle, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _log.LogWarning(ex, "Nie mogę odczytać paragonów do oznaczenia w BaseLinkerze: {Msg}", ex.Message);
            return 0;
        }
        var handled = 0;
        foreach (var row in due)
        {
            // Paragon zajęty przez inne przetwarzanie — zostaje na kolejny przebieg.
            if (!_gate.TryEnter(row.ReceiptId))
                continue;
            try
            {
                // A false result means the row was postponed. The loop then stops, and the
                // remaining due rows wait for the next pass. Skipped rows do not count toward
                // handled.
                if (await MarkOneAsync(settings, row, oms, documents, ct).ConfigureAwait(false))
                    handled++;
                else
                    break;
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                _log.LogWarning(ex, "{Order}|Nie udało się obsłużyć oznaczenia paragonu {Id} w BaseLinkerze: {Msg}",
                    row.OrderNumber, row.ReceiptId, ex.Message);
                break;
            }
            finally
            {
                // The gate is released only after a successful TryEnter, and it is released on
                // every exit, including break and cancellation.
                _gate.Exit(row.ReceiptId);
            }
        }
        return handled;
    }

    /// <returns>false, gdy oznaczenie odłożono do ponowienia.</returns>
    private async Task<bool> MarkOneAsync(FiscalUserSettings settings, DueOmsMark row,
        IOmsAPI oms, IOmsReceiptFileApi documents, CancellationToken ct)
    {
        // An unreadable key is recorded with a user-facing message and reported as handled. This
        // lets the pass go on to the next row instead of stopping.
        if (!ErpOrderNumber.TryGetBaseOrderId(row.ErpOrderKey, out var orderId))
        {
            _log.LogError("{Order}|Dokument {Id}: pole z numerem zamówienia nie jest numerem z BaseLinkera — nie oznaczam paragonu. Oznacz go ręcznie.",
                row.OrderNumber, row.ReceiptId);
            await _db.RecordInvalidOmsOrderKey(row.ReceiptId, ErpBaseOrderKey.InvalidKeyMessage(row.ErpOrderKey), ct).ConfigureAwait(false);
            return true;
        }
        try
        {
            var lookup = await documents.FindReceiptByOrderId(orderId, ct).ConfigureAwait(false);
            // The order has no receipt in BaseLinker, so the deadline is cleared without writing
            // anything.
            if (lookup.Status == BaselinkerReceiptLookupStatus.NotFound)
            {
                _log.LogInformation("{Order}|Zamówienie nie ma paragonu w BaseLinkerze — nie ma czego oznaczyć (dokument {Id}).",
                    row.OrderNumber, row.ReceiptId);
                await _db.ClearOmsMarkDue(row.ReceiptId, ct).ConfigureAwait(false);
                return true;
            }
            // Any other status, or a receipt id of zero or below, is treated as a failed check and
            // postponed.
            if (lookup.Status != BaselinkerReceiptLookupStatus.Found || lookup.ReceiptId <= 0)
            {
                _log.LogWarning("{Order}|Nie udało się sprawdzić paragonu w BaseLinkerze ({ErrorCode} {ErrorMessage}) — ponowię.",
                    row.OrderNumber, lookup.ErrorCode, lookup.ErrorMessage);
                await PostponeAsync(row, ct).ConfigureAwait(false);
                return false;
            }
            // Only FiscalId and ReceiptFullNr from the row are set on this temporary Receipt.
            var number = BaselinkerReceiptFileUploader.BuildExternalReceiptNumber(
                new Receipt { FiscalId = row.FiscalId, ReceiptFullNr = row.ReceiptFullNr });
            await oms.SetOMSReceipt(lookup.ReceiptId.ToString(), number,
                _time.GetLocalNow().DateTime, false, ct).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            _log.LogInformation("{Order}|Paragon {ReceiptId} oznaczony w BaseLinkerze jako wystawiony (numer {Number}).",
                row.OrderNumber, lookup.ReceiptId, number);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            // A failure in the lookup or the write, other than cancellation, postpones the row and
            // returns false, which ends the current pass.
            _log.LogWarning(ex, "{Order}|Nie udało się oznaczyć paragonu w BaseLinkerze — ponowię: {Msg}",
                row.OrderNumber, ex.Message);
            await PostponeAsync(row, ct).ConfigureAwait(false);
            return false;
        }
        // Bez anulowania: paragonu, który BaseLinker już przyjął, nie wolno zostawić
        // z nadal wymagalnym terminem oznaczenia.
        await _db.ClearOmsMarkDue(row.ReceiptId, CancellationToken.None).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Example: a failure at 12:00:30 UTC sets the next due time to 12:01:30 UTC.
    /// </summary>
    private Task PostponeAsync(DueOmsMark row, CancellationToken ct) =>
        _db.PostponeOmsMark(row.ReceiptId, _time.GetUtcNow().UtcDateTime + RetryDelay, ct);
}
