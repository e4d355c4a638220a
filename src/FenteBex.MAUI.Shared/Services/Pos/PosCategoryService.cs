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
/// Słownik kategorii towarów (§14.2.5) — kafelki kolumny 2, chipy na kafelkach, etykiety na paragonie, przyszłe raporty.
/// </summary>
[MidaDex.LogSource("Kasa")]
public sealed class PosCategoryService
{
    public const string DefaultCategoryName = "Inne";

    private readonly IDbContextFactory<ApplicationDbContext> _dbFactory;
    private readonly ILogger<PosCategoryService> _log;

    public PosCategoryService(IDbContextFactory<ApplicationDbContext> dbFactory, ILogger<PosCategoryService> log)
    {
        _dbFactory = dbFactory;
        _log = log;
    }

    public async Task<List<PosCategory>> ListAsync(bool includeArchived, CancellationToken ct)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var q = db.PosCategories.AsNoTracking();
        if (!includeArchived) q = q.Where(c => !c.IsArchived);
        var list = await q.ToListAsync(ct).ConfigureAwait(false);
        // Sorting happens in memory so names can use a culture-aware, case-insensitive order,
        // which a database query would not guarantee. When archived rows are included, they always
        // come after the active ones.
        return list.OrderBy(c => c.IsArchived).ThenBy(c => c.SortOrder).ThenBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>Dodaje albo zmienia kategorię. Odrzuca pustą/za długą nazwę, nieznany kolor i duplikat nazwy (bez rozróżniania wielkości liter).</summary>
    public async Task<PosResult<PosCategory>> SaveAsync(PosCategoryInput input, CancellationToken ct)
    {
        var name = (input.Name ?? "").Trim();
        if (name.Length == 0) return PosResult<PosCategory>.Fail("Podaj nazwę kategorii.");
        if (name.Length > 60) return PosResult<PosCategory>.Fail("Nazwa kategorii może mieć najwyżej 60 znaków.");

        string color = null;
        if (!string.IsNullOrWhiteSpace(input.Color))
        {
            color = PosColors.Parse(input.Color);
            if (color == null) return PosResult<PosCategory>.Fail("Nie rozpoznaję koloru — wybierz z listy albo podaj #rrggbb.");
        }

        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

        // Only active names count as taken, so an archived category's name can be reused. The
        // row's own Id is excluded so an edit can keep its name. Names are compared in memory for
        // the same culture-aware rule used when listing.
        var taken = await db.PosCategories.Where(c => !c.IsArchived && c.Id != (input.Id ?? 0)).Select(c => c.Name).ToListAsync(ct).ConfigureAwait(false);
        if (taken.Any(n => string.Equals(n, name, StringComparison.CurrentCultureIgnoreCase)))
            return PosResult<PosCategory>.Fail("Kategoria o tej nazwie już jest.");

        PosCategory category;
        if (input.Id is { } id)
        {
            // An Id that no longer exists throws instead of returning Fail, so the caller has to
            // handle the exception.
            category = await db.PosCategories.FirstOrDefaultAsync(c => c.Id == id, ct).ConfigureAwait(false)
                       ?? throw new InvalidOperationException("Kategoria nie istnieje.");
        }
        else
        {
            // A new category goes to the end: for example, with SortOrder values 1, 2 and 5 it
            // gets 6. On an empty table the null max becomes 0, so the first category gets 1.
            category = new PosCategory { SortOrder = (await db.PosCategories.MaxAsync(c => (int?)c.SortOrder, ct).ConfigureAwait(false) ?? 0) + 1 };
            db.PosCategories.Add(category);
        }
        category.Name = name;
        category.Color = color;
        // The icon is trimmed and cut to 40 characters, so "  abc  " is stored as "abc". A blank
        // icon is stored as null.
        category.Icon = string.IsNullOrWhiteSpace(input.Icon) ? null : input.Icon.Trim()[..Math.Min(40, input.Icon.Trim().Length)];

        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        _log.LogInformation("Kasa|Zapisano kategorię {Name} ({Id})", category.Name, category.Id);
        return PosResult<PosCategory>.Success(category);
    }

    /// <summary>Archiwizuje kategorię (nie pojawia się na kafelkach ani w nowym towarze) albo przywraca. Towary keep their reference.</summary>
    public async Task SetArchivedAsync(int id, bool archived, CancellationToken ct)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // This runs as a single UPDATE with no tracking or load. An unknown id changes nothing and
        // raises no error.
        await db.PosCategories.Where(c => c.Id == id).ExecuteUpdateAsync(s => s.SetProperty(c => c.IsArchived, archived), ct).ConfigureAwait(false);
    }

    /// <summary>Kolejność kafelków kolumny 2 — ustawia SortOrder wg podanej kolejności identyfikatorów.</summary>
    public async Task ReorderAsync(IReadOnlyList<int> orderedIds, CancellationToken ct)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // Ids not found in the database are skipped, but they still use up their position. For ids
        // [7, 99, 3], 7 gets 1 and 3 gets 3.
        var all = await db.PosCategories.Where(c => orderedIds.Contains(c.Id)).ToListAsync(ct).ConfigureAwait(false);
        for (var i = 0; i < orderedIds.Count; i++)
        {
            var c = all.FirstOrDefault(x => x.Id == orderedIds[i]);
            if (c != null) c.SortOrder = i + 1;
        }
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Znajduje/tworzy kategorię o danej nazwie w <i>bieżącym kontekście bez zapisu</i> (dodaje do <c>ChangeTracker</c>) — do masowego „Wpisz towary w partii”, gdzie ten sam <c>Name</c> wpisywany jest setki razy w jednym kontekście.</summary>
    /// <remarks>Sprawdza najpierw <c>ChangeTracker</c> (już dodane, niezapisane), potem zapisaną bazę; w razie braku tworzy nowy, niezapisany wpis z <c>SortOrder</c> = (największy z bazy i z bieżących wpisów) + 1 i dodaje go do śledzenia. Nie zapisuje — caller woła <c>SaveChangesAsync</c> sam.</remarks>
    public static async Task<PosCategory> GetOrCreateAsync(ApplicationDbContext db, string name, CancellationToken ct)
    {
        var trimmed = name.Trim();
        // Input longer than 60 characters is cut rather than rejected. The trailing space left by
        // the cut is removed so the name matches what a trimmed save would produce.
        if (trimmed.Length > 60) trimmed = trimmed[..60].TrimEnd(); // ten sam limit co popup „Nowa kategoria"
        // The Local collection is checked first so that repeated names in one batch reuse the same
        // unsaved entity. Without this check, each row would add a duplicate.
        var inMemory = db.PosCategories.Local.FirstOrDefault(c => !c.IsArchived && string.Equals(c.Name, trimmed, StringComparison.CurrentCultureIgnoreCase));
        if (inMemory != null) return inMemory;
        var existing = (await db.PosCategories.Where(c => !c.IsArchived).ToListAsync(ct).ConfigureAwait(false))
            .FirstOrDefault(c => string.Equals(c.Name, trimmed, StringComparison.CurrentCultureIgnoreCase));
        if (existing != null) return existing;
        var maxInDb = await db.PosCategories.MaxAsync(c => (int?)c.SortOrder, ct).ConfigureAwait(false) ?? 0;
        // The maximum also has to include unsaved local entries, because several categories
        // created in one batch would otherwise all get the same database max + 1.
        var maxUsed = System.Math.Max(maxInDb, db.PosCategories.Local.Select(c => c.SortOrder).DefaultIfEmpty(0).Max());
        var created = new PosCategory { Name = trimmed, SortOrder = maxUsed + 1 };
        db.PosCategories.Add(created);
        return created;
    }
}
