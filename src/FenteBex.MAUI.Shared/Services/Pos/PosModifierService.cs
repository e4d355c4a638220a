/*
 * Manages modifier groups (named sets of priced options) and which groups each product carries,
 * with every public method opening its own short-lived database context from the factory. Reads
 * return untracked entities whose options are sorted by SortOrder, then Id. SaveGroupAsync
 * validates the editor input, rejects duplicate group names, then hands off to the static
 * SaveAsync, which reconciles the option list and saves at once. The static SaveAsync and
 * AssignAsync take a caller-supplied context; the static AssignAsync only stages link changes, so
 * its caller must call SaveChangesAsync.
 */
using FenteBex.MAUI.Shared.Data;
using MidaDex;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace FenteBex.MAUI.Shared.Services.Pos;

/// <summary>
/// Grupy dodatków (np. sosy, cukier) przypinane do produktów: edycja grup i ich opcji
/// oraz przypisanie grup do produktów.
/// </summary>
[MidaDex.LogSource("Kasa")]
public sealed class PosModifierService
{
    /// <summary>
    /// Each call creates and disposes its own context, so no tracked entities are shared between
    /// calls.
    /// </summary>
    private readonly IDbContextFactory<ApplicationDbContext> _dbFactory;
    private readonly ILogger<PosModifierService> _log;

    public PosModifierService(IDbContextFactory<ApplicationDbContext> dbFactory, ILogger<PosModifierService> log)
    {
        _dbFactory = dbFactory;
        _log = log;
    }

    /// <summary>Najwięcej opcji w jednej grupie.</summary>
    public const int MaxOptionsPerGroup = 30;

    /// <summary>Wszystkie grupy z opcjami, wg kolejności.</summary>
    public async Task<List<PosModifierGroup>> ListGroupsAsync(CancellationToken ct)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var groups = await db.PosModifierGroups.AsNoTracking()
            .Include(g => g.Options)
            .ToListAsync(ct).ConfigureAwait(false);
        // Options are sorted in memory after loading, with Id as a tie-breaker so equal SortOrder
        // values still come out in a stable order.
        foreach (var g in groups)
            g.Options = g.Options.OrderBy(o => o.SortOrder).ThenBy(o => o.Id).ToList();
        return groups.OrderBy(g => g.SortOrder).ThenBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>Grupy przypięte do produktu, we właściwej kolejności (z opcjami). Puste – produkt żadnych dodatków nie ma.</summary>
    public async Task<List<PosModifierGroup>> GroupsForProductAsync(int productId, CancellationToken ct)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // The position of each link in this ordered list, not its stored SortOrder, becomes the
        // group's order for this product.
        var links = await db.PosProductModifierGroups.AsNoTracking()
            .Where(l => l.ProductId == productId).OrderBy(l => l.SortOrder)
            .ToListAsync(ct).ConfigureAwait(false);
        if (links.Count == 0) return new List<PosModifierGroup>();

        // The id list is sent to the query as a Contains filter, so all linked groups load in one
        // round trip.
        var ids = links.Select(l => l.GroupId).ToList();
        var groups = await db.PosModifierGroups.AsNoTracking()
            .Include(g => g.Options)
            .Where(g => ids.Contains(g.Id))
            .ToListAsync(ct).ConfigureAwait(false);

        var ordered = new List<PosModifierGroup>();
        // Example: links with SortOrder 1, 3 and 7 give the groups SortOrder 0, 1 and 2.
        foreach (var (link, i) in links.Select((l, i) => (l, i)))
        {
            var g = groups.FirstOrDefault(x => x.Id == link.GroupId);
            // A link whose group no longer exists is skipped, but the index still advances, so
            // SortOrder values can have gaps while keeping their relative order.
            if (g == null) continue;
            g.Options = g.Options.OrderBy(o => o.SortOrder).ThenBy(o => o.Id).ToList();
            g.SortOrder = i;   // kolejność obowiązuje per produkt – nadpisujemy na wczytanej encji (nie trafia do bazy)
            ordered.Add(g);
        }
        return ordered;
    }

    /// <summary>Id produktów, którym przypięto jakąkolwiek grupę dodatków (podgląd w katalogu).</summary>
    public async Task<HashSet<int>> ProductsWithModifiersAsync(CancellationToken ct)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // Distinct runs in the query; the set gives fast membership checks per product.
        var ids = await db.PosProductModifierGroups.AsNoTracking()
            .Select(l => l.ProductId).Distinct().ToListAsync(ct).ConfigureAwait(false);
        return ids.ToHashSet();
    }

    /// <summary>
    /// Zapisuje grupę i jej opcje (tworzy lub aktualizuje). Przyjmuje kompletną postać edytora.
    /// Zwraca zapisaną grupę albo powód odmowy.
    /// </summary>
    public async Task<PosResult<PosModifierGroup>> SaveGroupAsync(PosModifierGroupInput input, CancellationToken ct)
    {
        // Validation runs before any context is opened, so invalid input costs no database call.
        var problem = Validate(input);
        if (problem != null) return PosResult<PosModifierGroup>.Fail(problem);

        var name = input.Name.Trim();

        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

        // Names are compared in memory using current culture and ignoring case. For a new group,
        // Id falls back to 0, so no stored group is excluded unless one has Id 0.
        var nameTaken = await db.PosModifierGroups
            .Where(g => g.Id != (input.Id ?? 0))
            .Select(g => g.Name).ToListAsync(ct).ConfigureAwait(false);
        if (nameTaken.Any(n => string.Equals(n, name, StringComparison.CurrentCultureIgnoreCase)))
            return PosResult<PosModifierGroup>.Fail("Grupa dodatków o tej nazwie już jest.");

        var group = await SaveAsync(db, input, ct).ConfigureAwait(false);
        _log.LogInformation("Kasa|Zapisano grupę dodatków {Name} ({Id}), opcji {Count}",
            group.Name, group.Id, group.Options.Count);
        return PosResult<PosModifierGroup>.Success(group);
    }

    /// <summary>
    /// Zapisuje grupę i jej opcje w podanym kontekście (także import). Wejście musi już przejść
    /// <see cref="Validate"/>; zapisuje od razu, żeby kolejna nowa grupa dostała następny SortOrder.
    /// </summary>
    internal static async Task<PosModifierGroup> SaveAsync(ApplicationDbContext db, PosModifierGroupInput input, CancellationToken ct)
    {
        PosModifierGroup group;
        // An existing group is loaded tracked, with its options, so edits below become updates; an
        // unknown Id throws instead of returning a failure result.
        if (input.Id is int groupId)
        {
            group = await db.PosModifierGroups
                             .Include(g => g.Options)
                             .FirstOrDefaultAsync(g => g.Id == groupId, ct).ConfigureAwait(false)
                    ?? throw new InvalidOperationException("Grupa dodatków nie istnieje.");
        }
        else
        {
            // A new group goes after all others: with a current maximum of 4 it gets 5, and on an
            // empty table null becomes 0, giving 1.
            group = new PosModifierGroup { SortOrder = (await db.PosModifierGroups.MaxAsync(g => (int?)g.SortOrder, ct).ConfigureAwait(false) ?? 0) + 1 };
            db.PosModifierGroups.Add(group);
        }

        group.Name = input.Name.Trim();
        group.Required = input.Required;
        // Required forces Min to at least 1: Required with Min 0 stores 1, while not required with
        // Min 2 stays 2.
        group.Min = Math.Max(input.Min, input.Required ? 1 : 0);
        group.Max = input.Max;

        // Stored options whose Id is absent from the input are dropped; an input Id that belongs
        // to no option of this group finds no match below and becomes a new option.
        var keep = input.Options.Where(o => o.Id != null).Select(o => o.Id!.Value).ToHashSet();
        foreach (var o in group.Options.Where(o => !keep.Contains(o.Id)).ToList())
            group.Options.Remove(o);

        for (var i = 0; i < input.Options.Count; i++)
        {
            var o = input.Options[i];
            PosModifierOption? existing = o.Id is int oid ? group.Options.FirstOrDefault(x => x.Id == oid) : null;
            var opt = existing ?? new PosModifierOption();
            if (existing == null) group.Options.Add(opt);

            opt.Name = o.Name.Trim();
            opt.ShortName = ShortNameFor(o);
            opt.PriceDelta = o.PriceDelta;
            opt.IsDefault = o.IsDefault;
            // Order comes from the position in the input, 1-based, so the third option gets 3.
            opt.SortOrder = i + 1;
        }

        // One save covers the group, removed options and added or changed ones.
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        return group;
    }

    /// <summary>Usuwa grupę dodatków.</summary>
    public async Task DeleteGroupAsync(int id, CancellationToken ct)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var group = await db.PosModifierGroups.FirstOrDefaultAsync(g => g.Id == id, ct).ConfigureAwait(false);
        // An unknown id is a silent no-op and nothing is logged.
        if (group == null) return;
        db.PosModifierGroups.Remove(group);
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        _log.LogInformation("Kasa|Usunięto grupę dodatków {Name} ({Id})", group.Name, id);
    }

    /// <summary>Ustawia, które grupy dodatków ma produkt (w podanej kolejności). Zastępuje poprzednie.</summary>
    public async Task AssignAsync(int productId, IReadOnlyList<int> groupIds, CancellationToken ct)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // The static overload only stages changes; this wrapper commits them in one save.
        await AssignAsync(db, productId, groupIds, ct).ConfigureAwait(false);
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    internal static async Task AssignAsync(ApplicationDbContext db, int productId, IReadOnlyList<int> groupIds, CancellationToken ct)
    {
        // All current links are removed and rebuilt, so an empty list clears the product's groups.
        var old = await db.PosProductModifierGroups.Where(l => l.ProductId == productId).ToListAsync(ct).ConfigureAwait(false);
        db.PosProductModifierGroups.RemoveRange(old);
        // Duplicates keep their first position: [5, 2, 5] gives group 5 order 1 and group 2 order
        // 2.
        var ids = groupIds.Distinct().ToList();
        for (var i = 0; i < ids.Count; i++)
            db.PosProductModifierGroups.Add(new PosProductModifierGroup { ProductId = productId, GroupId = ids[i], SortOrder = i + 1 });
    }

    /// <summary>Spójność danych edytora (powody widoczne klientowi — po polsku, zwięźle).</summary>
    internal static string? Validate(PosModifierGroupInput input)
    {
        // Checks run in order and the first failing rule's message is returned.
        var name = (input.Name ?? "").Trim();
        if (name.Length == 0) return "Podaj nazwę grupy dodatków.";
        if (name.Length > 60) return "Nazwa grupy może mieć najwyżej 60 znaków.";

        if (input.Options.Count == 0) return "Dodaj co najmniej jedną opcję.";
        if (input.Options.Count > MaxOptionsPerGroup) return $"Grupa może mieć najwyżej {MaxOptionsPerGroup} opcji.";

        // Example: Min 3 with Max 2 fails the next rule, and Min 2 with a single option fails the
        // one after it.
        if (input.Max < 1) return "„Najwięcej” musi wynosić co najmniej 1.";
        if (input.Min < 0 || input.Min > input.Max) return "„Najmniej” musi być od 0 do „najwięcej”.";
        if (input.Min > input.Options.Count) return "„Najmniej” nie może być większe od liczby opcji.";

        foreach (var o in input.Options)
        {
            var oName = (o.Name ?? "").Trim();
            if (oName.Length == 0) return "Podaj nazwę każdej opcji.";
            // The 20-character slice cannot overrun, since this branch only runs for names longer
            // than 60.
            if (oName.Length > 60) return $"Nazwa opcji „{oName[..20]}…” jest za długa (najwyżej 60 znaków).";
            if ((o.ShortName?.Trim().Length ?? 0) > 20) return $"Krótka nazwa opcji „{oName}” może mieć najwyżej 20 znaków.";
            // Amounts must be within ±99999.99 with at most two decimals: 1.505 rounds to 1.50,
            // which differs, so it is rejected, while 2.000 equals 2.00 and passes.
            if (Math.Abs(o.PriceDelta) > 99999.99m || decimal.Round(o.PriceDelta, 2) != o.PriceDelta)
                return $"Dopłata opcji „{oName}”: podaj kwotę w złotych (np. 2,00 albo -1,50).";
        }

        // Nazwy opcji w grupie muszą się różnić, bez względu na wielkość liter.
        if (input.Options.GroupBy(o => o.Name.Trim(), StringComparer.CurrentCultureIgnoreCase).Any(g => g.Count() > 1))
            return "Opcje w grupie muszą mieć różne nazwy.";

        // Domyślnie zaznaczonych nie więcej niż maksimum.
        if (input.Options.Count(o => o.IsDefault) > input.Max)
            return $"Domyślnie zaznaczonych może być najwyżej {input.Max}.";

        // Null means the input passed every rule.
        return null;
    }

    /// <summary>
    /// Krótka nazwa (≤ 20 znaków). Gdy podana – ufamy jej; gdy nie, bierze nazwę małymi literami,
    /// z pojedynczymi spacjami, uciętą do 20 znaków.
    /// </summary>
    internal static string ShortNameFor(PosModifierOptionInput o)
    {
        // A given short name is used as trimmed; Validate already capped it at 20 characters.
        if (!string.IsNullOrWhiteSpace(o.ShortName)) return o.ShortName.Trim();
        // Only spaces are collapsed, then the text is lowercased with Polish culture: "  Sos
        // Czosnkowy " becomes "sos czosnkowy".
        var full = string.Join(' ', o.Name.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries)).ToLower(System.Globalization.CultureInfo.GetCultureInfo("pl-PL"));
        // Trimming after the cut removes a trailing space: "sos czosnkowy extra mocny" is cut to
        // "sos czosnkowy extra " and stored as "sos czosnkowy extra".
        return full.Length <= 20 ? full : full[..20].TrimEnd();
    }
}
