using FenteBex.MAUI.Shared.Data;
using FenteBex.MAUI.Shared.ExternalApi.Interfaces;
using FenteBex.Printers;
using FenteBex.Printers.Models;
using MidaDex;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace FenteBex.MAUI.Shared.Services.Pos.Oms;

/// <summary>
/// Zanim drukarka wydrukuje paragon sklepowy, sprawdza, czy kasa nie wydała
/// już paragonu na TO zamówienie. Najpierw patrzy we własną tabelę
/// <see cref="PosOmsOrder"/> (W2). Jeśli kasa właśnie zakłada zamówienie w
/// sklepie, czeka. Gdy ustawione jest pole znacznika (<c>MarkerFieldId &gt; 0</c>),
/// a API sklepu umie je odczytać, pyta sklep o to pole (W3). Bez pola czeka
/// tylko wtedy, gdy niedawno kasa nie wiedziała, czy założyła zamówienie.
/// </summary>
[LogSource("Kasa")]
public sealed class PosOmsOrderGuard
{
    /// <summary>
    /// Jak daleko wstecz patrzę na zamówienia w stanie <c>Unknown</c>.
    /// </summary>
    public static readonly TimeSpan UncertainWindow = TimeSpan.FromMinutes(30);

    private readonly IDbContextFactory<ApplicationDbContext> _dbFactory;
    private readonly PosSettingsService _posSettings;
    private readonly PosOmsGate _gate;
    private readonly TimeProvider _time;
    private readonly ILogger<PosOmsOrderGuard> _log;

    public PosOmsOrderGuard(
        IDbContextFactory<ApplicationDbContext> dbFactory,
        PosSettingsService posSettings,
        PosOmsGate gate,
        TimeProvider time,
        ILogger<PosOmsOrderGuard> log)
    {
        _dbFactory = dbFactory;
        _posSettings = posSettings;
        _gate = gate;
        _time = time;
        _log = log;
    }

    /// <summary>
    /// Guard dla dokumentu OMS, który właśnie ma być wydrukowany.
    /// </summary>
    /// <returns>
    /// <see cref="PosOmsGuardResult.Proceed"/> gdy można drukować,
    /// <c>Defer</c> gdy trzeba zaczekać do następnej próby,
    /// <c>MarkIssued</c> gdy zamówienie ma już paragon z kasy.
    /// </returns>
    public async Task<PosOmsGuardResult> CheckOmsDocumentAsync(
        ApplicationType applicationType,
        IOmsAPI api,
        Receipt receipt,
        CancellationToken ct)
    {
        // A missing kind means the document type is not a shop order, so no order lookup applies
        // and printing goes ahead.
        PosOmsKind? kind = PosOmsKinds.FromApplicationType(applicationType);
        if (kind is null || string.IsNullOrWhiteSpace(receipt.OrderNumber))
        {
            // Paragon kasowy / wydruk testowy nie jest zamówieniem,
            // a paragon bez numeru zamówienia nie ma z czym dopasowania W2.
            return PosOmsGuardResult.Proceed;
        }

        string order = receipt.OrderNumber.Trim();

        // Najpierw tabela tej kasy.
        PosOmsGuardResult localResult = await CheckLocalAsync(kind.Value, order, ct)
            .ConfigureAwait(false);
        // Any local hit, either MarkIssued or Defer for a missing fiscal number, wins before the
        // shop is asked; the local table is checked first and needs no network.
        if (localResult.Action != PosOmsGuardAction.Proceed)
        {
            return localResult;
        }

        // While the till is creating an order at the shop, neither the local table nor the marker
        // field can yet be trusted, so the document waits for the next attempt.
        if (_gate.IsBusy)
        {
            return new PosOmsGuardResult(PosOmsGuardAction.Defer, null, "W2b", "kasa zakłada właśnie zamówienie w sklepie");
        }

        int markerFieldId = (await _posSettings.GetAsync(ct).ConfigureAwait(false)).MarkerFieldId;
        // The marker field is consulted only when it is configured and the API can read order
        // fields; otherwise control falls through to the check for uncertain orders.
        if (markerFieldId > 0 && api is IOmsOrderFieldReader reader)
        {
            OmsOrderFieldValue field;
            try
            {
                field = await reader.GetOrderTextField(order, markerFieldId, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                _log.LogWarning(
                    "Kasa|{Order}|Nie udało się sprawdzić znacznika kasy w zamówieniu ({Reason}) — dokument {Id} czeka do następnej próby, nie drukuję",
                    order, ex.Message, receipt.ReceiptId);
                return new PosOmsGuardResult(PosOmsGuardAction.Defer, null, "W3", "nie udało się odczytać pola zamówienia");
            }

            if (field.OrderFound && PosOmsMarker.IsKasaMarker(field.Value))
            {
                string? fiscalId = PosOmsMarker.FiscalId(field.Value);
                // A till marker without a fiscal number means a receipt was probably issued but
                // cannot be recorded, so printing again is refused until someone checks the order.
                if (fiscalId == null)
                {
                    _log.LogError(
                        "Kasa|{Order}|Zamówienie ma znacznik kasy, ale bez numeru paragonu ({Value}) — nie drukuję. Sprawdź zamówienie w sklepie.",
                        order, field.Value);
                    return new PosOmsGuardResult(PosOmsGuardAction.Defer, null, "W3", "znacznik kasy bez numeru paragonu");
                }

                return new PosOmsGuardResult(PosOmsGuardAction.MarkIssued, fiscalId, "W3", "znacznik kasy w polu zamówienia");
            }

            // With a readable field, an absent order or a non-till value means the till did not
            // issue a receipt, so the uncertain-orders check is skipped.
            return PosOmsGuardResult.Proceed;
        }

        // Pole puste: czekam tylko, gdy kasa niedawno nie wiedziała,
        // czy założyła zamówienie.
        if (await HasUncertainOrdersAsync(kind.Value, ct).ConfigureAwait(false))
        {
            return new PosOmsGuardResult(PosOmsGuardAction.Defer, null, "W2b", "kasa nie wie jeszcze, czy założyła zamówienie, a pole znacznika nie jest ustawione");
        }

        return PosOmsGuardResult.Proceed;
    }

    /// <summary>
    /// W2: czy zamówienie jest w tabeli tej kasy, a jeśli tak — z jakim
    /// numerem paragonu.
    /// </summary>
    public async Task<PosOmsGuardResult> CheckLocalAsync(PosOmsKind kind, string orderNumber, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(orderNumber))
        {
            return PosOmsGuardResult.Proceed;
        }

        string order = orderNumber.Trim();
        string oms = PosOmsKinds.Name(kind);

        await using ApplicationDbContext db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

        var hit = await db.PosOmsOrders
            .AsNoTracking()
            .Where(o => o.Oms == oms && o.OmsOrderId == order)
            .Select(o => new { o.KasaReceiptId, o.Marker })
            .FirstOrDefaultAsync(ct)
            .ConfigureAwait(false);
        if (hit == null)
        {
            return PosOmsGuardResult.Proceed;
        }

        // The fiscal number stored in the marker is preferred; the receipt table is read only when
        // the marker yields none.
        string? fiscalId = PosOmsMarker.FiscalId(hit.Marker)
            ?? await db.Receipts
                .AsNoTracking()
                .Where(r => r.ReceiptId == hit.KasaReceiptId)
                .Select(r => r.FiscalId)
                .FirstOrDefaultAsync(ct)
                .ConfigureAwait(false);

        // A till-created order without a fiscal number returns Defer, not Proceed, so a second
        // receipt is never printed for an order the till already handled.
        if (string.IsNullOrWhiteSpace(fiscalId))
        {
            _log.LogError(
                "Kasa|{Order}|Zamówienie pochodzi z kasy (paragon {KasaReceiptId}), ale nie znam numeru paragonu — nie drukuję.",
                order, hit.KasaReceiptId);
            return new PosOmsGuardResult(PosOmsGuardAction.Defer, null, "W2", "zamówienie z kasy bez numeru paragonu");
        }

        return new PosOmsGuardResult(PosOmsGuardAction.MarkIssued, fiscalId, "W2", $"zamówienie z kasy (paragon {hit.KasaReceiptId})");
    }

    private async Task<bool> HasUncertainOrdersAsync(PosOmsKind kind, CancellationToken ct)
    {
        string oms = PosOmsKinds.Name(kind);
        // For example, at 12:00 UTC with a 30 minute window, Unknown rows updated at 11:30 or
        // later still count.
        DateTime since = _time.GetUtcNow().UtcDateTime - UncertainWindow;

        await using ApplicationDbContext db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        return await db.PosOmsOrders
            .AsNoTracking()
            .AnyAsync(o => o.Oms == oms && o.State == PosOmsOrderState.Unknown && o.UpdatedAt >= since, ct)
            .ConfigureAwait(false);
    }
}
