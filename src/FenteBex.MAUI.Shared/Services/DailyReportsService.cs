/*
 * Stores and queries daily reports kept per printer, opening a fresh database context from the
 * factory in every method, so calls share no state but the factory itself. Reads use no-tracking
 * queries and filter in one of two ways. One takes an inclusive calendar-day range checked by
 * DailyReportDateRange. The other takes a whole-month window built from a nullable month start,
 * where null means no filter. Saving treats printer unique number plus report number as the
 * identity of a report, so storing the same report again does not add a second row.
 */
using FenteBex.MAUI.Shared.Data;
using FenteBex.Printers.Models;
using Microsoft.EntityFrameworkCore;

namespace FenteBex.MAUI.Shared.Services;

public sealed class DailyReportsService
{
    public const string PaperNotice =
        "Na niektórych drukarkach raport może mimo to wydrukować się na papierze — " +
        "zależy to od modelu i oprogramowania drukarki.";

    private readonly IDbContextFactory<ApplicationDbContext> _factory;

    public DailyReportsService(IDbContextFactory<ApplicationDbContext> factory) => _factory = factory;
    
    public async Task<int> GetHighestReportNumberAsync(string printerUniqueNumber,
        CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Casting to int? makes MaxAsync yield null instead of throwing when the printer has no
        // reports, and the coalesce turns that into 0.
        return await db.DailyReports.AsNoTracking()
            .Where(r => r.PrinterUniqueNumber == printerUniqueNumber)
            .Select(r => (int?)r.ReportNumber).MaxAsync(ct) ?? 0;
    }

    public async Task<HashSet<int>> GetStoredNumbersAsync(string printerUniqueNumber,
        int from, int to, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        var list = await db.DailyReports.AsNoTracking()
            .Where(r => r.PrinterUniqueNumber == printerUniqueNumber
                        && r.ReportNumber >= from && r.ReportNumber <= to)
            .Select(r => r.ReportNumber)
            .ToListAsync(ct);
        // The set is meant for membership checks on report numbers, and any repeated numbers
        // collapse into one entry.
        return list.ToHashSet();
    }

    public async Task<IReadOnlyDictionary<int, DateTime>> GetStoredDatesAsync(
        string printerUniqueNumber, int from, int to, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // ToDictionaryAsync throws if two rows share a report number within the range. SaveAsync's
        // check on printer and number is what keeps one row per pair.
        return await db.DailyReports.AsNoTracking()
            .Where(r => r.PrinterUniqueNumber == printerUniqueNumber
                        && r.ReportNumber >= from && r.ReportNumber <= to)
            .ToDictionaryAsync(r => r.ReportNumber, r => r.ReportAt, ct);
    }

    public async Task<int> CountAsync(DateOnly from, DateOnly to,
        CancellationToken ct = default)
    {
        // The range is checked before a context is opened, so a range that DailyReportDateRange
        // rejects fails without touching the database.
        new DailyReportDateRange(from, to).Validate();
        await using var db = await _factory.CreateDbContextAsync(ct);
        return await FilterRange(db.DailyReports.AsNoTracking(), from, to).CountAsync(ct);
    }

    public async Task<IReadOnlyList<DailyReportListItem>> GetPageAsync(DateOnly from, DateOnly to,
        int skip, int take, CancellationToken ct = default)
    {
        new DailyReportDateRange(from, to).Validate();
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Id is the last tie-break so the order is fully stable. Without it, rows with equal time
        // and number could shift between Skip/Take pages and be repeated or skipped.
        return await FilterRange(db.DailyReports.AsNoTracking(), from, to)
            .OrderByDescending(r => r.ReportAt)
            .ThenByDescending(r => r.ReportNumber)
            .ThenByDescending(r => r.Id)
            .Skip(skip).Take(take)
            .Select(r => new DailyReportListItem(r.Id, r.ReportNumber, r.ReportAt, r.GrossTotal,
                r.TaxTotal, r.TaxComputed, r.ReceiptCount, r.CancelledCount, r.Source,
                r.PaperPrinted, r.Protocol, r.PrinterUniqueNumber))
            .ToListAsync(ct);
    }

    public async Task<IReadOnlyList<DailyReport>> GetRangeAsync(DateOnly from, DateOnly to,
        CancellationToken ct = default)
    {
        new DailyReportDateRange(from, to).Validate();
        await using var db = await _factory.CreateDbContextAsync(ct);
        return await FilterRange(db.DailyReports.AsNoTracking(), from, to)
            .OrderBy(r => r.ReportAt)
            .ThenBy(r => r.ReportNumber)
            .ThenBy(r => r.Id)
            .ToListAsync(ct);
    }

    private static IQueryable<DailyReport> FilterRange(IQueryable<DailyReport> query,
        DateOnly from, DateOnly to)
    {
        // Using TimeOnly.MaxValue for the end covers the whole last day. With from equal to to,
        // the filter spans that day from 00:00:00 to 23:59:59.9999999.
        var start = from.ToDateTime(TimeOnly.MinValue);
        var end = to.ToDateTime(TimeOnly.MaxValue);
        return query.Where(r => r.ReportAt >= start && r.ReportAt <= end);
    }
    
    public async Task<DailyReportSaveOutcome> SaveAsync(DailyReport report,
        CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);

        // This query is tracked, unlike the reads, so changes made to existing below are written
        // by SaveChangesAsync.
        var existing = await db.DailyReports.FirstOrDefaultAsync(r =>
            r.PrinterUniqueNumber == report.PrinterUniqueNumber
            && r.ReportNumber == report.ReportNumber, ct);

        if (existing is not null)
        {
            // An existing row is only ever promoted to Printer source, never demoted. A
            // non-Printer report that hits an existing row leaves that row unchanged, and both
            // cases return AlreadyStored.
            if (report.Source == DailyReportSource.Printer
                && existing.Source != DailyReportSource.Printer)
            {
                existing.Source = DailyReportSource.Printer;
                // An existing PaperPrinted value is kept, and only a null one is filled from the
                // incoming report.
                existing.PaperPrinted ??= report.PaperPrinted;
                await db.SaveChangesAsync(ct);
            }
            return DailyReportSaveOutcome.AlreadyStored;
        }

        db.DailyReports.Add(report);
        try
        {
            await db.SaveChangesAsync(ct);
            return DailyReportSaveOutcome.Inserted;
        }
        catch (DbUpdateException)
        {
            // A new context is used because the failed one still tracks the added entity. If a
            // concurrent insert created the same printer and number meanwhile, the call counts as
            // AlreadyStored; otherwise the original exception is rethrown.
            await using var check = await _factory.CreateDbContextAsync(ct);
            var race = await check.DailyReports.AnyAsync(r =>
                r.PrinterUniqueNumber == report.PrinterUniqueNumber
                && r.ReportNumber == report.ReportNumber, ct);

            if (race) return DailyReportSaveOutcome.AlreadyStored;
            throw;
        }
    }

    public async Task<int> CountAsync(DateTime? monthStart, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        return await Filter(db.DailyReports.AsNoTracking(), monthStart).CountAsync(ct);
    }

    public async Task<IReadOnlyList<DailyReportListItem>> GetPageAsync(DateTime? monthStart, int skip,
        int take, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // This ordering has no Id tie-break, unlike the date-range overload.
        return await Filter(db.DailyReports.AsNoTracking(), monthStart)
            .OrderByDescending(r => r.ReportAt)
            .ThenByDescending(r => r.ReportNumber)
            .Skip(skip).Take(take)
            .Select(r => new DailyReportListItem(r.Id, r.ReportNumber, r.ReportAt, r.GrossTotal,
                r.TaxTotal, r.TaxComputed, r.ReceiptCount, r.CancelledCount, r.Source,
                r.PaperPrinted, r.Protocol, r.PrinterUniqueNumber))
            .ToListAsync(ct);
    }

    public async Task<DailyReport?> GetAsync(int id, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        return await db.DailyReports.AsNoTracking().FirstOrDefaultAsync(r => r.Id == id, ct);
    }

    public async Task<IReadOnlyList<DailyReport>> GetMonthAsync(int year, int month, CancellationToken ct = default)
    {
        // new DateTime throws for a month outside 1–12 before any database work. Filter then spans
        // the month from this first day up to the next month's first.
        var start = new DateTime(year, month, 1);
        await using var db = await _factory.CreateDbContextAsync(ct);
        return await Filter(db.DailyReports.AsNoTracking(), start)
            .OrderBy(r => r.ReportAt).ThenBy(r => r.ReportNumber).ToListAsync(ct);
    }

    public async Task<IReadOnlyList<DateTime>> GetMonthsAsync(CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Every ReportAt value is loaded and grouped in memory. Reports on the 5th and 20th of one
        // month both become that month's 1st, appear once, and the list comes out newest first.
        var dates = await db.DailyReports.AsNoTracking().Select(r => r.ReportAt).ToListAsync(ct);

        return dates.Select(d => new DateTime(d.Year, d.Month, 1))
            .Distinct().OrderByDescending(d => d).ToList();
    }

    private static IQueryable<DailyReport> Filter(IQueryable<DailyReport> q, DateTime? monthStart)
    {
        // A null month start returns the query unfiltered, so counts and pages cover all reports.
        if (monthStart is not { } start) return q;

        // Any day or time is normalised to the month's first day, and the window is half-open up
        // to the next month's first. A start on the 17th at 14:00 still covers the whole month,
        // and AddMonths rolls December into the next January.
        var from = new DateTime(start.Year, start.Month, 1);
        var to = from.AddMonths(1);

        return q.Where(r => r.ReportAt >= from && r.ReportAt < to);
    }
}
