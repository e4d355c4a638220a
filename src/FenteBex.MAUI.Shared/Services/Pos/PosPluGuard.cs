using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FenteBex.MAUI.Shared.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace FenteBex.MAUI.Shared.Services.Pos;

/// <summary>
/// Świadomość stawek VAT względem PAMIĘCI drukarki. Drukarka fiskalna pamięta stawkę sprzedanego
/// towaru aż do raportu dobowego; sprzedaż tego samego towaru z inną stawką przed tym raportem
/// zostanie odrzucona. Kasa ma się o tym dowiedzieć, ZANIM spróbuje wysłać wydruk.
///
/// To ostrzeżenie, nie blokada: obsługa wie, kiedy robiono raport i zmienia stawkę świadomie.
/// </summary>
[MidaDex.LogSource("Kasa")]
public sealed class PosPluGuard
{
    readonly IDbContextFactory<ApplicationDbContext> _dbFactory;
    readonly TimeProvider _time;
    readonly ILogger<PosPluGuard> _log;

    // Nie skanujemy całej tabeli sprzedaży — liczba wczytywanych wierszy jest ograniczona.
    internal const int SalesRowLimit = 50000;

    public PosPluGuard(IDbContextFactory<ApplicationDbContext> dbFactory, TimeProvider time, ILogger<PosPluGuard> log)
    {
        _dbFactory = dbFactory;
        _time = time;
        _log = log;
    }

    /// <summary>
    /// Od ostatniego raportu dobowego: bierzemy najnowszy udany raport ZLECONY przez nas
    /// (DailyReportHistory) albo zapisany raport z drukarki (DailyReport). Brak obu → początek dnia.
    /// </summary>
    public async Task<DateTime> SinceLastDailyReportAsync(CancellationToken ct = default)
    {
        var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        await using (db.ConfigureAwait(false))
        {
            // Only successful reports we ordered count; failed attempts did not clear the printer
            // memory.
            var fromProgram = await db.DailyReportHistory.AsNoTracking().Where(x => x.Success).MaxAsync(x => (DateTime?)x.PrintedAt, ct).ConfigureAwait(false);
            var anyReport = await db.DailyReports.AsNoTracking().MaxAsync(x => (DateTime?)x.ReportAt, ct).ConfigureAwait(false);
            // Max over nullable DateTime skips nulls, so whichever source has a report wins, and
            // the result is null only if both are empty.
            var lastReport = new[] { fromProgram, anyReport }.Max();
            // With no report at all, the window starts at local midnight, so earlier sales are not
            // counted.
            return lastReport ?? _time.GetLocalNow().Date;
        }
    }

    /// <summary>
    /// Towar(y) sprzedane od ostatniego raportu dobowego → jego(ich) stawki (klucz nazwy).
    /// Grupowane po nazwie: dwa wpisy z tą samą nazwą i dwiema stawkami to dwie stawki w pamięci drukarki.
    /// </summary>
    /// <remarks>
    /// Liczą się tylko sfiskalizowane paragony (FiscalId) — stawki paragonu w trakcie sprawdza
    /// CheckLinesAsync po koszyku. Opakowania i pozycje z ceną nie większą od zera są pomijane.
    /// </remarks>
    public async Task<IReadOnlyDictionary<string, HashSet<decimal>>> SoldRatesSinceLastReportAsync(CancellationToken ct = default)
    {
        // The report time is read with its own context, so it is read before, not together with,
        // the sales query.
        var since = await SinceLastDailyReportAsync(ct).ConfigureAwait(false);
        var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        await using (db.ConfigureAwait(false))
        {
            var rows = await db.ReceiptProducts.AsNoTracking()
                                .Where(p => p.Receipt.FiscalId != null && p.Receipt.FiscalizationDate >= since && !p.IsPackaging
                                            && p.PriceBrutto > 0)
                                .Select(p => new { p.Name, p.TaxRate })
                                .Take(SalesRowLimit + 1)
                                .ToListAsync(ct).ConfigureAwait(false);
            // Fetching one row beyond the limit is the only way to tell that the limit was hit;
            // only the first SalesRowLimit rows are used below.
            if (rows.Count > SalesRowLimit)
                _log.LogWarning("Kasa|Sprawdzenie stawek: ponad {Limit} pozycji od ostatniego raportu dobowego ({Since}) — sprawdzam pierwsze {Limit}. Zrób raport dobowy.", SalesRowLimit, since, SalesRowLimit);
            var byName = new Dictionary<string, HashSet<decimal>>(StringComparer.Ordinal);
            foreach (var r in rows.Take(SalesRowLimit))
            {
                var key = PosNames.Key(r.Name);
                // An empty key cannot be matched to a cart line, so such rows are dropped rather
                // than grouped together.
                if (key.Length == 0) continue;
                if (!byName.TryGetValue(key, out var set)) byName[key] = set = new();
                set.Add(r.TaxRate);
            }
            return byName;
        }
    }

    /// <summary>
    /// Komunikat, gdy towar <paramref name="name"/> sprzedano od ostatniego raportu dobowego
    /// ze stawką inną niż <paramref name="newRate"/> — inaczej null.
    /// </summary>
    public async Task<string?> CheckRateChangeAsync(string name, decimal newRate, CancellationToken ct = default)
    {
        var rates = await SoldRatesSinceLastReportAsync(ct).ConfigureAwait(false);
        // Any sold rate other than the new one is a conflict; the message names only the first of
        // them, so with several rates the choice among them is arbitrary.
        return rates.TryGetValue(PosNames.Key(name), out var set) && set.Any(r => r != newRate)
            ? SoldWithOtherRateMessage(set.First(r => r != newRate))
            : null;
    }

    internal static string SoldWithOtherRateMessage(decimal soldRate) =>
        "Ten towar był dziś sprzedany ze stawką " + PosCartCalculator.RateLabel(soldRate)
        + ". Drukarka nie pozwoli sprzedać go z inną stawką przed raportem dobowym."
        + " Zmień stawkę po raporcie albo dodaj towar pod inną nazwą.";

    /// <summary>
    /// Komunikaty dla pozycji koszyka (bez opakowań) o stawce rozjazdnej:
    /// — ta sama nazwa z dwiema różnymi stawkami na tym samym paragonie,
    /// — ta sama nazwa w katalogu POS z inną stawką,
    /// — ta sama nazwa sprzedana od ostatniego raportu dobowego z inną stawką.
    /// </summary>
    public async Task<IReadOnlyList<string>> CheckLinesAsync(IEnumerable<PosCartLine> lines, CancellationToken ct = default)
    {
        var regular = lines.Where(l => !l.IsPackaging).ToList();
        // A cart of only packaging, or an empty cart, skips all database queries.
        if (regular.Count == 0) return Array.Empty<string>();

        var msgs = new List<string>();
        // Grouping uses the name key, not the raw name, so two spellings with the same key and
        // different rates are reported as one conflict.
        foreach (var g in regular.GroupBy(l => PosNames.Key(l.Name)))
            if (g.Select(l => l.TaxRate).Distinct().Count() > 1)
                msgs.Add($"„{g.First().Name}” jest na paragonie z dwiema różnymi stawkami — zostaw jedną albo zmień nazwę.");

        // Pozycje, których nazwa jest w katalogu POS z inną stawką.
        var keys = regular.Select(l => PosNames.Key(l.Name)).Distinct().ToList();
        await using (var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false))
        {
            var cat = await db.PosProducts.AsNoTracking()
                .Where(p => keys.Contains(p.NameKey))
                .Select(p => new { NameKey = p.NameKey, Name = p.Name, p.TaxRate })
                .ToListAsync(ct).ConfigureAwait(false);
            foreach (var line in regular)
            {
                // The key is compared, not the display name, which keeps the catalog check
                // consistent with the grouping above.
                var c = cat.FirstOrDefault(p => p.NameKey == PosNames.Key(line.Name));
                if (c != null && c.TaxRate != line.TaxRate)
                    msgs.Add($"W katalogu „{c.Name}” ma stawkę {PosCartCalculator.RateLabel(c.TaxRate)} — użyj towaru z katalogu albo zmień nazwę.");
            }
        }

        var sold = await SoldRatesSinceLastReportAsync(ct).ConfigureAwait(false);
        // The pair of key and rate is taken once, so repeated lines with the same rate give one
        // message; two rates for one key still give two.
        foreach (var line in regular.DistinctBy(l => (PosNames.Key(l.Name), l.TaxRate)))
            if (sold.TryGetValue(PosNames.Key(line.Name), out var set) && set.Any(r => r != line.TaxRate))
                msgs.Add($"„{line.Name}”: {SoldWithOtherRateMessage(set.First(r => r != line.TaxRate))}");
        // The catalog loop adds one message per line, so duplicate lines would repeat the text
        // without this Distinct.
        return msgs.Distinct().ToList();
    }
}
