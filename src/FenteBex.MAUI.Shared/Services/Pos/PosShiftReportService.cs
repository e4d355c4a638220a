/*
 * Builds a one-day summary of receipts whose source is "KASA". It loads each receipt with its
 * lines for the local day and keeps only receipts that have a fiscal id. It works out each kept
 * receipt's total and discount, then groups them by cashier and by payment method.
 */
using FenteBex.MAUI.Shared.Data;
using Microsoft.EntityFrameworkCore;

namespace FenteBex.MAUI.Shared.Services.Pos;

/// <summary>
/// Zestawienie kasjera/operatora za wskazaną dobę ZE WSZYSTKICH stacji — z
/// dokumentów KASY, czyli z <c>Receipts</c>/<c>ReceiptProducts</c>
/// z <see cref="ApplicationDbContext"/>.
/// </summary>
public sealed class PosShiftReportService
{
    private readonly IDbContextFactory<ApplicationDbContext> _dbFactory;
    private readonly TimeProvider _time;

    public PosShiftReportService(IDbContextFactory<ApplicationDbContext> dbFactory, TimeProvider time)
    {
        _dbFactory = dbFactory;
        _time = time;
    }

    /// <summary>
    /// Dzisiejsza data lokalna według wstrzykiwanego <see cref="TimeProvider"/>.
    /// </summary>
    public DateOnly Today => DateOnly.FromDateTime(_time.GetLocalNow().DateTime);

    /// <summary>
    /// Zestawienie za jedną dobę lokalną [day 00:00, day+1 00:00).
    /// </summary>
    public async Task<PosShiftReport> ForDayAsync(DateOnly day, CancellationToken ct)
    {
        // The range is half-open, so a receipt stamped exactly at the next midnight belongs to the
        // next day.
        var from = day.ToDateTime(TimeOnly.MinValue);
        var to = from.AddDays(1);

        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var receipts = await db.Receipts.AsNoTracking()
            .Where(r => r.Source == "KASA" && r.DateAdd >= from && r.DateAdd < to)
            .Select(r => new
            {
                r.FiscalId,
                r.CashierName,
                r.PaymentMethod,
                Lines = r.Products
                    .Select(p => new { p.Name, p.PriceBrutto, p.Quantity, p.IsPackaging })
                    .ToList()
            })
            .ToListAsync(ct).ConfigureAwait(false);

        // Receipts with an empty fiscal id are left out of every sum and only counted, as
        // receipts.Count minus kasowe.Count.
        var kasowe = receipts
            .Where(r => !string.IsNullOrEmpty(r.FiscalId))
            .Select(r =>
            {
                // Only lines named "Rabat" with a negative price and not packaging count, and
                // their sum is negated so the discount is positive: lines summing to -5 give rabat
                // 5.
                var rabat = -r.Lines
                    .Where(l => l.Name == "Rabat" && l.PriceBrutto < 0 && !l.IsPackaging)
                    .Sum(l => PosCartCalculator.LineValue(l.PriceBrutto, l.Quantity));
                // All lines are summed, the discount lines too, so the total already has the
                // discount taken off.
                var total = r.Lines.Sum(l => PosCartCalculator.LineValue(l.PriceBrutto, l.Quantity));
                var cashier = string.IsNullOrWhiteSpace(r.CashierName) ? null : r.CashierName.Trim();
                // A blank payment method is reported as "gotówka".
                var payment = string.IsNullOrWhiteSpace(r.PaymentMethod) ? "gotówka" : r.PaymentMethod.Trim();

                return (cashier, payment, total, rabat);
            })
            .ToList();

        // Cashier names are grouped ignoring case, and null cashiers share the "" group. Each row
        // takes its name from the group's first entry, which may be null.
        var cashiers = kasowe
            .GroupBy(x => x.cashier ?? "", StringComparer.CurrentCultureIgnoreCase)
            .Select(g => new PosShiftCashierRow(
                g.First().cashier, g.Count(), g.Sum(x => x.total), g.Sum(x => x.rabat), PosShiftReportService.PaymentsOf(g)))
            .OrderByDescending(c => c.Total)
            .ToList();

        return new PosShiftReport(
            day,
            cashiers,
            kasowe.Count,
            kasowe.Sum(x => x.total),
            kasowe.Sum(x => x.rabat),
            PosShiftReportService.PaymentsOf(kasowe),
            receipts.Count - kasowe.Count);
    }

    /// <summary>
    /// Payment methods are grouped ignoring case and labelled by their first entry. Groups are
    /// ordered by total, largest first.
    /// </summary>
    internal static List<PosShiftPayment> PaymentsOf(IEnumerable<(string? cashier, string payment, decimal total, decimal rabat)> list)
        => list.GroupBy(x => x.payment, StringComparer.CurrentCultureIgnoreCase)
            .Select(g => new PosShiftPayment(g.First().payment, g.Count(), g.Sum(x => x.total)))
            .OrderByDescending(p => p.Total)
            .ToList();
}
