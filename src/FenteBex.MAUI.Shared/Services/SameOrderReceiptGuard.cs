using FenteBex.MAUI.Shared.Data;
using FenteBex.Printers;
using FenteBex.Printers.Models;

namespace FenteBex.MAUI.Shared.Services;

/// <summary>Zamówienie ma już paragon — szczegóły dla wywołującego.</summary>
public sealed record SameOrderReceiptBlock(string OrderNumber, string ExistingReceiptId,
    string ExistingFiscalId, string CustomerMessage);

/// <summary>
/// Blokada drugiego paragonu do tego samego zamówienia (ustawienie BlockSecondReceiptForSameOrder).
/// </summary>
public static class SameOrderReceiptGuard
{
    public static async Task<SameOrderReceiptBlock?> CheckAsync(DatabaseTools db, FiscalUserSettings settings,
        Receipt receipt, bool ignoreSetting, CancellationToken ct)
    {
        if (!ignoreSetting && !settings.BlockSecondReceiptForSameOrder)
            return null;

        var existing = await db.FindFiscalizedReceiptForOrder(receipt.OrderNumber, receipt.ReceiptId, ct)
            .ConfigureAwait(false);
        if (existing is null)
            return null;

        var order = receipt.OrderNumber.Trim();
        var (existingId, fiscalId) = existing.Value;
        return new SameOrderReceiptBlock(order, existingId, fiscalId,
            $"Zamówienie {order} ma już paragon nr {fiscalId} — nie drukuję drugiego.");
    }
}
