/*
 * Reads till receipts from the database for the POS screens. RecentAsync lists the newest receipts
 * with source "KASA" and their totals. StatusAsync returns the e-receipt and e-mail delivery state
 * of one receipt. Each call opens and disposes its own untracked context, so the reader keeps no
 * state beyond the factory.
 */
using FenteBex.MAUI.Shared.Data;
using FenteBex.Printers.Models;
using Microsoft.EntityFrameworkCore;

namespace FenteBex.MAUI.Shared.Services.Pos;

/// <summary>
/// Odczyt paragonów konsumenckich (source = "KASA"): lista ostatnich paragonów
/// oraz status pojedynczego paragonu.
/// </summary>
public sealed class PosReceiptReader
{
    /// <summary>
    /// A factory rather than a shared context, so concurrent calls never share one context.
    /// </summary>
    private readonly IDbContextFactory<ApplicationDbContext> _dbFactory;
    public PosReceiptReader(IDbContextFactory<ApplicationDbContext> dbFactory) { _dbFactory = dbFactory; }

    /// <summary>Pozycja listy "Ostatnie paragony" — bez rozbijania na pozycje.</summary>
    public async Task<List<PosRecentReceipt>> RecentAsync(int take, CancellationToken ct)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // The projection loads only price and quantity per line, and the e-receipt flag becomes a
        // null check in SQL, so the response payload is never fetched.
        var rows = await db.Receipts.AsNoTracking()
            .Where(r => r.Source == "KASA")
            .OrderByDescending(r => r.DateAdd)
            .Take(take)
            .Select(r => new
            {
                r.ReceiptId,
                r.OrderNumber,
                r.FiscalId,
                r.DateAdd,
                r.PaymentMethod,
                r.BypassEParagon,
                HasEReceipt = r.PrinterEreceiptResponse != null,
                Lines = r.Products
                    .Select(p => new { p.PriceBrutto, p.Quantity })
                    .ToList()
            })
            .ToListAsync(ct).ConfigureAwait(false);
        // Totals are summed in memory through PosCartCalculator.LineValue, so a receipt with no
        // products gets a total of 0.
        return rows.Select(r => new PosRecentReceipt(
                r.ReceiptId, r.OrderNumber, r.FiscalId, r.DateAdd,
                r.Lines.Sum(l => PosCartCalculator.LineValue(l.PriceBrutto, l.Quantity)),
                r.PaymentMethod, r.HasEReceipt, r.BypassEParagon))
            .ToList();
    }

    /// <summary>
    /// Status e-paragonu i wysyłki e-mail pojedynczego paragonu.
    /// </summary>
    public async Task<PosReceiptStatus?> StatusAsync(string receiptId, CancellationToken ct)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // Returns null when no receipt has this id; the source is not filtered here, unlike
        // RecentAsync.
        return await db.Receipts.AsNoTracking()
            .Where(r => r.ReceiptId == receiptId)
            .Select(r => new PosReceiptStatus(
                r.FiscalId,
                r.PrinterEreceiptResponse != null,
                r.BypassEParagon,
                r.EmailDelivery,
                r.BuyerEmail,
                r.EmailSentAt,
                r.EmailSentError))
            .FirstOrDefaultAsync(ct).ConfigureAwait(false);
    }
}
