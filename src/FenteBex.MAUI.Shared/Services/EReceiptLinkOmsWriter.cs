/*
 * Writes a receipt's e-receipt link into a chosen custom text field of the matching Sellasist or
 * BaseLinker order and records the result on the receipt row. WriteAsync stops two runs for the
 * same receipt id from overlapping, and WriteCoreAsync does the work: it loads the receipt, checks
 * settings and source, works out the order number, reads the field, and writes only if the field
 * is empty or holds an earlier link of ours. Final outcomes go through FinishAsync, which clears
 * LinkOmsNextRetryAt. Shop errors go through ScheduleRetryAsync, which sets the next attempt time.
 * A receipt is only processed while LinkOmsNextRetryAt is non-null, and each database step opens
 * its own short-lived context from the factory.
 */
using System.Collections.Concurrent;
using System.Globalization;
using FenteBex.MAUI.Shared.Data;
using FenteBex.MAUI.Shared.ExternalApi.Interfaces;
using FenteBex.MAUI.Shared.FiscalHelper;
using FenteBex.MAUI.Shared.Services.Pos.Oms;
using FenteBex.Printers;
using FenteBex.Printers.Models;
using MidaDex;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
namespace FenteBex.MAUI.Shared.Services;
///
/// Wpisuje link do e-paragonu w wybranym polu zamówienia w sklepie (Sellasist, BaseLinker).
///
[LogSource("Link do e-paragonu")]
public sealed class EReceiptLinkOmsWriter
{
    private readonly EReceiptLinkService _link;
    private readonly FiscalSettingsResolver _settings;
    private readonly IDbContextFactory<ApplicationDbContext> _dbFactory;
    private readonly IEReceiptLinkOmsApiSource _apis;
    private readonly TimeProvider _time;
    private readonly ILogger<EReceiptLinkOmsWriter> _log;
    ///
    /// Paragony, których wpis właśnie trwa.
    ///
    private readonly ConcurrentDictionary<string, byte> _inProgress = new(StringComparer.Ordinal);
    public EReceiptLinkOmsWriter(EReceiptLinkService link, FiscalSettingsResolver settings,
        IDbContextFactory<ApplicationDbContext> dbFactory, IEReceiptLinkOmsApiSource apis,
        TimeProvider time, ILogger<EReceiptLinkOmsWriter> log)
    {
        _link = link;
        _settings = settings;
        _dbFactory = dbFactory;
        _apis = apis;
        _time = time;
        _log = log;
    }
    /// Sklepy, w których zamówieniach da się wpisać link: Sellasist i BaseLinker.
    public static bool Supports(ApplicationType type) =>
        type is ApplicationType.Sellasist or ApplicationType.Baselinker;
    ///
    /// Sama konfiguracja z ustawień: link włączony, wpis do sklepu włączony, wybrane pole i obsługiwany sklep.
    ///
    public static bool IsConfigured(FiscalUserSettings s) =>
        s.EReceiptLinkEnabled && s.EReceiptLinkOmsWriteEnabled && s.EReceiptLinkOmsFieldId > 0 && Supports(s.ApplicationType);
    ///
    /// Konfiguracja i warunek działania samego linku.
    /// 
    public bool IsEnabled(FiscalUserSettings s) =>
        IsConfigured(s) && _link.IsActive(s);
    ///
    /// Wpisuje link w zamówieniu, którego dotyczy dany paragon.
    ///
    public async Task<EReceiptLinkOmsWriteOutcome> WriteAsync(string receiptId, CancellationToken ct = default)
    {
        // The key is compared ordinally. If another call already holds this receipt id, the method
        // returns NotDue and leaves the row to that call. The finally block removes the key on
        // every exit, so a later call can run.
        if (!_inProgress.TryAdd(receiptId, 0)) return EReceiptLinkOmsWriteOutcome.NotDue;
        // When the caller's token is cancelled, the result is NotDue and nothing is written, so
        // the stored retry time stays and the receipt remains due.
        try { return await WriteCoreAsync(receiptId, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return EReceiptLinkOmsWriteOutcome.NotDue; }
        catch (Exception ex)
        {
            // Any other exception escaping WriteCoreAsync, such as a failed database read, is
            // logged by type name only. It returns Retry without touching the row, so
            // LinkOmsNextRetryAt keeps its previous value.
            _log.LogWarning("Wpis linku do e-paragonu do sklepu (paragon {ReceiptId}): nieoczekiwany błąd {Error}.",
                receiptId, ex.GetType().Name);
            return EReceiptLinkOmsWriteOutcome.Retry;
        }
        finally { _inProgress.TryRemove(receiptId, out _); }
    }
    private async Task<EReceiptLinkOmsWriteOutcome> WriteCoreAsync(string receiptId, CancellationToken ct)
    {
        Receipt? receipt;
        // The receipt is read untracked and the context is disposed at once. Every later change
        // therefore uses ExecuteUpdateAsync on a fresh context rather than SaveChanges.
        await using (var first = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false))
            receipt = await first.Receipts.AsNoTracking().FirstOrDefaultAsync(r => r.ReceiptId == receiptId, ct).ConfigureAwait(false);
        // Paragonu nie ma albo nie ma zaplanowanego wpisu — nie ma czego robić.
        if (receipt?.LinkOmsNextRetryAt is null) return EReceiptLinkOmsWriteOutcome.NotDue;
        // Settings are read on each call, so turning the feature off takes effect on the next due
        // receipt; the skip then clears its pending retry.
        var settings = _settings.GetFiscalUserSettings();
        if (!IsEnabled(settings))
            return await SkipAsync(receipt, "Wpis linku do zamówienia w sklepie jest wyłączony.").ConfigureAwait(false);
        // Receipts whose Source is "API" are always skipped, whatever the settings.
        if (receipt.Source == "API")
            return await SkipAsync(receipt, "Paragon z REST API nie trafia do sklepu.").ConfigureAwait(false);
        // Paragon kasy dostaje numer zamówienia, które kasa zakłada w sklepie. Dopóki tego zamówienia
        // jeszcze nie ma, wpis czeka minutę (bez liczenia prób); po PosOmsOrderService.GiveUpAfter
        // zostaje pominięty.
        string orderNumber = receipt.OrderNumber;
        if (receipt.Source == "KASA")
        {
            PosOmsOrder? posOrder;
            // This context lives until the end of the KASA block and is also used for the
            // one-minute postponement below.
            await using var second = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
            posOrder = await second.PosOmsOrders.AsNoTracking()
                .FirstOrDefaultAsync(o => o.KasaReceiptId == receipt.ReceiptId, ct).ConfigureAwait(false);
            if (posOrder is null)
                return await SkipAsync(receipt, "Paragon kasy nie ma zamówienia w sklepie.").ConfigureAwait(false);
            // Any application type other than Baselinker maps to "Sellasist"; IsEnabled has
            // already limited the type to these two.
            var settingsOms = settings.ApplicationType == ApplicationType.Baselinker ? "BaseLinker" : "Sellasist";
            if (posOrder.Oms != settingsOms)
                return await SkipAsync(receipt, "Zamówienie kasy pochodzi z innego sklepu.").ConfigureAwait(false);
            // Only a Created POS order with a non-blank OmsOrderId supplies the number. Any other
            // state leads to either giving up or waiting.
            if (posOrder.State == PosOmsOrderState.Created && !string.IsNullOrWhiteSpace(posOrder.OmsOrderId))
            {
                orderNumber = posOrder.OmsOrderId;
            }
            else
            {
                // Example: if GiveUpAfter were one hour and the POS order was created at 10:00, a
                // run at 11:05 skips the receipt for good, while a run at 10:30 waits.
                if (posOrder.CreatedAt < _time.GetUtcNow().UtcDateTime - PosOmsOrderService.GiveUpAfter)
                    return await SkipAsync(receipt, "Minął czas zakładania zamówienia kasy w sklepie.").ConfigureAwait(false);
                // The wait moves only LinkOmsNextRetryAt and the message. LinkOmsRetryCount and
                // LinkOmsFirstFailedAt stay unchanged, so waiting for the POS order does not use
                // up the failure budget.
                var next = _time.GetUtcNow().UtcDateTime.AddMinutes(1);
                await second.Receipts.Where(r => r.ReceiptId == receipt.ReceiptId)
                    .ExecuteUpdateAsync(set => set.SetProperty(r => r.LinkOmsNextRetryAt, next)
                        .SetProperty(r => r.LinkOmsError, "Zamówienie kasy w sklepie jest jeszcze przygotowywane."), ct).ConfigureAwait(false);
                _log.LogDebug("Wpis linku paragonu kasy {ReceiptId} czeka na zamówienie w sklepie.", receipt.ReceiptId);
                return EReceiptLinkOmsWriteOutcome.Retry;
            }
        }
        // This applies with any ERP provider, as long as the option is on and the receipt carries
        // a non-blank NIP.
        if (settings.ErpProvider != ErpProviderType.None && settings.ERPSkipOmsUploadForInvoices
            && !string.IsNullOrWhiteSpace(receipt.Nip))
            return await SkipAsync(receipt, "Faktura z ERP — zamówienie w sklepie zostaje nietknięte (opcja: nie wysyłaj faktur do sklepu).").ConfigureAwait(false);
        // Unieważniony link → sklep „zostawiamy jak jest” — wpisywać adres, który już nie działa, nie ma sensu.
        if (receipt.LinkRevokedAt.HasValue)
            return await SkipAsync(receipt, "Link unieważniony.").ConfigureAwait(false);
        // When GetLink returns null, the receipt is skipped for good rather than retried.
        var link = _link.GetLink(receipt);
        if (link is null)
            return await SkipAsync(receipt, "Link nie jest gotowy albo nie da się go odczytać na tym komputerze.").ConfigureAwait(false);
        // Dokument z ERP może wskazywać zamówienie BaseLinkera w polu dokumentu — wtedy link idzie
        // do zamówienia o tym numerze.
        if (ErpBaseOrderKey.Applies(settings, receipt))
        {
            // An ERP key that is not a BaseLinker order id also writes OmsMarkError and clears
            // OmsMarkDueAt, which stops the separate order-marking step as well. The link write
            // then ends as GaveUp.
            if (!ErpOrderNumber.TryGetBaseOrderId(receipt.ErpOrderKey, out long erpOrderId))
            {
                _log.LogError("{Order}|Dokument {Id}: pole z numerem zamówienia nie jest numerem z BaseLinkera — nie wpisuję linku.",
                    receipt.OrderNumber, receipt.ReceiptId);
                await using (var write = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false))
                    await write.Receipts.Where(r => r.ReceiptId == receipt.ReceiptId).ExecuteUpdateAsync(set => set
                        .SetProperty(r => r.OmsMarkError, ErpBaseOrderKey.InvalidKeyMessage(receipt.ErpOrderKey))
                        .SetProperty(r => r.OmsMarkDueAt, (DateTime?)null), ct).ConfigureAwait(false);
                return await FinishAsync(receipt, false, "Pole dokumentu nie jest numerem zamówienia.", EReceiptLinkOmsWriteOutcome.GaveUp).ConfigureAwait(false);
            }
            // The invariant culture keeps the number as plain digits whatever the machine's
            // culture is.
            orderNumber = erpOrderId.ToString(CultureInfo.InvariantCulture);
        }
        var app = settings.ApplicationType;
        var fieldId = settings.EReceiptLinkOmsFieldId;
        // The number must parse as a long. For example, "12345" passes, while "A-12" ends the
        // write as GaveUp, which clears the retry time.
        if (!long.TryParse(orderNumber, out _))
        {
            _log.LogWarning("Linku do e-paragonu nie wpisano do zamówienia {Order} w {App}: to nie jest numer zamówienia ze sklepu.", orderNumber, app);
            return await FinishAsync(receipt, false, "Numer zamówienia nie pochodzi ze sklepu.", EReceiptLinkOmsWriteOutcome.GaveUp).ConfigureAwait(false);
        }
        // The field can only be written if the API can read it first; an API without
        // IOmsOrderFieldReader ends as GaveUp.
        var api = _apis.Get(app);
        // Pole trzeba najpierw odczytać — bez tego nie wiadomo, czy nie nadpisalibyśmy cudzej wartości.
        if (api is not IOmsOrderFieldReader reader)
        {
            _log.LogWarning("Linku do e-paragonu nie wpisano do zamówienia {Order}: {App} nie ma pól zamówienia, które program obsługuje.", orderNumber, app);
            return await FinishAsync(receipt, false, "Sklep nie ma obsługiwanych pól zamówienia.", EReceiptLinkOmsWriteOutcome.GaveUp).ConfigureAwait(false);
        }
        try
        {
            // Exceptions from here through the status change are caught below and turned into a
            // scheduled retry.
            var field = await reader.GetOrderTextField(orderNumber, fieldId, ct).ConfigureAwait(false);
            // An unknown order is final (GaveUp), not retried.
            if (!field.OrderFound)
            {
                _log.LogWarning("Linku do e-paragonu nie wpisano: {App} nie zna zamówienia {Order}.", app, orderNumber);
                return await FinishAsync(receipt, false, "Sklep nie zna zamówienia.", EReceiptLinkOmsWriteOutcome.GaveUp).ConfigureAwait(false);
            }
            // The value is trimmed before an exact, case-sensitive comparison. A null or
            // whitespace-only field ends up null or empty and counts as free.
            var value = field.Value?.Trim();
            if (value == link)
            {
                _log.LogDebug("Link do e-paragonu już jest w zamówieniu {Order} w {App} (pole {FieldId}).", orderNumber, app, fieldId);
                // AlreadyThere still goes through CompleteWriteAsync, so the success status and
                // LinkOmsWrittenAt are set just as for a fresh write.
                return await CompleteWriteAsync(api, settings, receipt, orderNumber, EReceiptLinkOmsWriteOutcome.AlreadyThere, ct).ConfigureAwait(false);
            }
            // W polu może już być nasz wcześniejszy link do tego zamówienia — wolno zastąpić tylko własny, nigdy cudzy.
            if (!string.IsNullOrEmpty(value) && !await IsOurEarlierLinkAsync(receipt, orderNumber, value, ct).ConfigureAwait(false))
            {
                // The receipt ends as ForeignValue and its retry time is cleared, so it is not
                // tried again automatically after the field is cleared.
                _log.LogWarning("Linku do e-paragonu nie wpisano do zamówienia {Order} w {App}: pole {FieldId} ma już inną wartość — nie nadpisuję. Wybierz w Personalizacji puste pole albo wyczyść je w zamówieniu.", orderNumber, app, fieldId);
                return await FinishAsync(receipt, false, "Pole w zamówieniu ma już inną wartość — nie nadpisano.", EReceiptLinkOmsWriteOutcome.ForeignValue).ConfigureAwait(false);
            }
            // This overwrites whatever is in the field. That happens only when the field is empty
            // or holds a sibling receipt's link to this order.
            await api.SetOrderCustomTextField(orderNumber, fieldId, link, ct).ConfigureAwait(false);
            _log.LogInformation("Wpisano link do e-paragonu do zamówienia {Order} w {App} (pole {FieldId}){Replaced}.",
                orderNumber, app, fieldId, string.IsNullOrEmpty(value) ? "" : " — zastąpił wcześniejszy link do tego zamówienia");
            return await CompleteWriteAsync(api, settings, receipt, orderNumber, EReceiptLinkOmsWriteOutcome.Written, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // The filter sends cancellation by the caller on to WriteAsync. Every other exception,
            // including an OperationCanceledException raised while the token is not cancelled,
            // becomes a scheduled retry.
            return await ScheduleRetryAsync(receipt, app, ex).ConfigureAwait(false);
        }
    }
    /// <summary>
    /// The order status is changed only when nothing else delivers the receipt file. That means a
    /// non-KASA receipt, unassigned files skipped, no JSON or visualisation field, the BaseLinker
    /// uploader off and no email delivery. If ChangeOrderStatus throws, the field is already
    /// written, the error reaches the retry handler, and the next attempt finds the link as
    /// AlreadyThere.
    /// </summary>
    private async Task<EReceiptLinkOmsWriteOutcome> CompleteWriteAsync(IOmsAPI api, FiscalUserSettings settings, Receipt receipt, string orderNumber, EReceiptLinkOmsWriteOutcome outcome, CancellationToken ct)
    {
        // Gdy plik paragonu nie trafia do zamówienia żadną inną drogą, status sukcesu ustawia wpis linku.
        bool fileStillAutomatic = receipt.Source == "KASA" || !OmsReceiptFileDelivery.SkipUnassigned(settings)
            || settings.FileExtraFieldIdForJSON > 0 || settings.FileExtraFieldIdForVisualisation > 0
            || BaselinkerReceiptFileUploader.IsEnabled(settings) || receipt.EmailDelivery;
        // A SuccessStatus of zero or less means no status change.
        if (!fileStillAutomatic && settings.SuccessStatus > 0)
            await api.ChangeOrderStatus(orderNumber, settings.SuccessStatus, ct).ConfigureAwait(false);
        return await FinishAsync(receipt, true, null, outcome).ConfigureAwait(false);
    }
    ///
    /// Czy wartość w polu to link innego naszego paragonu do tego samego zamówienia.
    ///
    private async Task<bool> IsOurEarlierLinkAsync(Receipt receipt, string orderNumber, string value, CancellationToken ct)
    {
        // Siblings are other receipts with an uploaded link, secret and object key. For KASA
        // receipts they are KASA receipts whose Created POS order has the same OmsOrderId in the
        // same shop; for other receipts they are receipts sharing receipt.OrderNumber.
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var settingsOms = _settings.GetFiscalUserSettings().ApplicationType == ApplicationType.Baselinker ? "BaseLinker" : "Sellasist";
        var siblings = await db.Receipts.AsNoTracking()
            .Where(r => (receipt.Source == "KASA"
                    ? r.Source == "KASA" && db.PosOmsOrders.Any(o => o.KasaReceiptId == r.ReceiptId && o.State == PosOmsOrderState.Created
                        && o.OmsOrderId == orderNumber && o.Oms == settingsOms)
                    : r.OrderNumber == receipt.OrderNumber)
                && r.ReceiptId != receipt.ReceiptId && r.LinkUploadedAt != null
                && r.LinkSecret != null && r.LinkObjectKey != null)
            .Select(r => new Receipt { ReceiptId = r.ReceiptId, LinkSecret = r.LinkSecret, LinkObjectKey = r.LinkObjectKey, LinkUploadedAt = r.LinkUploadedAt })
            .ToListAsync(ct).ConfigureAwait(false);
        // Each sibling link is rebuilt from the four loaded columns and compared with the field
        // exactly. If no sibling matches, the field is treated as someone else's value.
        return siblings.Any(r => _link.GetLink(r) == value);
    }
    /// <summary>
    /// Example: a receipt with LinkOmsRetryCount 2 that fails again gets failures 3 and keeps its
    /// original LinkOmsFirstFailedAt. The next time is then taken from
    /// EReceiptLinkService.NextRetryAt. A null result means the retry window is over, and the
    /// receipt ends as GaveUp with the failure count stored.
    /// </summary>
    private async Task<EReceiptLinkOmsWriteOutcome> ScheduleRetryAsync(Receipt receipt, ApplicationType app, Exception ex)
    {
        var now = _time.GetUtcNow().UtcDateTime;
        var failures = receipt.LinkOmsRetryCount + 1;
        var first = receipt.LinkOmsFirstFailedAt ?? now;
        var next = EReceiptLinkService.NextRetryAt(failures, first, now);
        var reason = "Sklep nie odpowiedział poprawnie (" + ex.GetType().Name + ").";
        if (next is null)
        {
            _log.LogWarning("Linku do e-paragonu nie wpisano do zamówienia {Order} w {App} przez 24 h (prób: {Attempts}) — koniec prób. Ostatni błąd: {Error}.",
                receipt.OrderNumber, app, failures, ex.GetType().Name);
            return await FinishAsync(receipt, false, $"Nie udało się wpisać linku przez 24 h (prób: {failures}). {reason}",
                EReceiptLinkOmsWriteOutcome.GaveUp, failures).ConfigureAwait(false);
        }
        // Pierwszy błąd trafia do dziennika jako ostrzeżenie, kolejne ponowienia tylko na poziomie debug.
        if (failures == 1)
            _log.LogWarning("Nie udało się wpisać linku do e-paragonu do zamówienia {Order} w {App} ({Error}) — program spróbuje ponownie w tle (najwyżej przez 24 h).",
                receipt.OrderNumber, app, ex.GetType().Name);
        else
            _log.LogDebug("Ponowienie wpisu linku do zamówienia {Order} w {App} nieudane (próba {Attempt}, {Error}). Następna próba {Next:u}.",
                receipt.OrderNumber, app, failures, ex.GetType().Name, next);
        try
        {
            // CancellationToken.None keeps the caller's token out of this write. If the write
            // fails it is only logged, and the row keeps its earlier retry time and count.
            await using var db = await _dbFactory.CreateDbContextAsync(CancellationToken.None).ConfigureAwait(false);
            await db.Receipts.Where(r => r.ReceiptId == receipt.ReceiptId)
                .ExecuteUpdateAsync(set => set
                    .SetProperty(r => r.LinkOmsRetryCount, failures)
                    .SetProperty(r => r.LinkOmsFirstFailedAt, first)
                    .SetProperty(r => r.LinkOmsNextRetryAt, next)
                    .SetProperty(r => r.LinkOmsError, reason)).ConfigureAwait(false);
        }
        catch (Exception persistEx) { _log.LogDebug(persistEx, "Nie zapisano terminu ponowienia wpisu linku przy paragonie {ReceiptId}.", receipt.ReceiptId); }
        return EReceiptLinkOmsWriteOutcome.Retry;
    }
    /// <summary>
    /// Skipped is final: FinishAsync clears LinkOmsNextRetryAt and keeps the stored retry count.
    /// </summary>
    private async Task<EReceiptLinkOmsWriteOutcome> SkipAsync(Receipt receipt, string reason)
    {
        _log.LogDebug("Wpis linku do e-paragonu do sklepu pominięty (paragon {ReceiptId}): {Reason}", receipt.ReceiptId, reason);
        return await FinishAsync(receipt, false, reason, EReceiptLinkOmsWriteOutcome.Skipped).ConfigureAwait(false);
    }
    private async Task<EReceiptLinkOmsWriteOutcome> FinishAsync(Receipt receipt, bool written, string? error, EReceiptLinkOmsWriteOutcome outcome, int? failures = null)
    {
        try
        {
            // LinkOmsWrittenAt is set only on success; otherwise the update writes the column's
            // current value back, so an earlier success timestamp survives.
            var writtenAt = written ? _time.GetUtcNow().UtcDateTime : (DateTime?)null;
            // The failures override comes from ScheduleRetryAsync when it gives up; otherwise the
            // count read at the start of the run is written back.
            var count = failures ?? receipt.LinkOmsRetryCount;
            await using var db = await _dbFactory.CreateDbContextAsync(CancellationToken.None).ConfigureAwait(false);
            await db.Receipts.Where(r => r.ReceiptId == receipt.ReceiptId)
                .ExecuteUpdateAsync(set => set
                    .SetProperty(r => r.LinkOmsNextRetryAt, (DateTime?)null)
                    .SetProperty(r => r.LinkOmsWrittenAt, r => written ? writtenAt : r.LinkOmsWrittenAt)
                    .SetProperty(r => r.LinkOmsRetryCount, count)
                    .SetProperty(r => r.LinkOmsError, error)).ConfigureAwait(false);
        }
        catch (Exception ex) { _log.LogDebug(ex, "Nie zapisano wyniku wpisu linku przy paragonie {ReceiptId}.", receipt.ReceiptId); }
        // The outcome is returned even if saving it failed, so the caller and the database row can
        // disagree.
        return outcome;
    }
}
