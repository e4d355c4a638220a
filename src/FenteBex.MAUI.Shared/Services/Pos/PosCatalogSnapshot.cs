/*
 * Captures the POS catalog into detached in-memory lists and later writes it back so the database
 * matches the capture. The catalog covers products, their codes, categories, modifier groups with
 * their options, and product-to-group links. Restore runs in a fixed order: categories, then
 * modifier groups with options, then products, then codes and links. Each stage saves before the
 * next so that re-inserted rows have database-generated Ids. Those Ids are recorded in
 * snapshot-Id-to-live-Id maps, which the later stages use to rewrite their foreign keys.
 */
using Microsoft.EntityFrameworkCore;
using FenteBex.MAUI.Shared.Data;

namespace FenteBex.MAUI.Shared.Services.Pos;

public sealed class PosCatalogSnapshot
{
    public List<PosProduct> Products { get; set; } = new();
    public List<PosProductCode> Codes { get; set; } = new();
    public List<PosCategory> Categories { get; set; } = new();
    public List<PosModifierGroup> Groups { get; set; } = new();
    public List<PosProductModifierGroup> Links { get; set; } = new();

    /// <summary>
    /// Loads every table with AsNoTracking, so the snapshot entities are not attached to db. The
    /// awaits run one after another on the same context. Groups include Options because
    /// RestoreAsync compares option sets per group.
    /// </summary>
    public static async Task<PosCatalogSnapshot> CaptureAsync(
        ApplicationDbContext db, CancellationToken ct)
    {
        return new PosCatalogSnapshot
        {
            Products = await db.PosProducts.AsNoTracking().ToListAsync(ct).ConfigureAwait(false),
            Codes = await db.PosProductCodes.AsNoTracking().ToListAsync(ct).ConfigureAwait(false),
            Categories = await db.PosCategories.AsNoTracking().ToListAsync(ct).ConfigureAwait(false),
            Groups = await db.PosModifierGroups.AsNoTracking()
                .Include(g => g.Options).ToListAsync(ct).ConfigureAwait(false),
            Links = await db.PosProductModifierGroups.AsNoTracking().ToListAsync(ct).ConfigureAwait(false)
        };
    }

    public async Task RestoreAsync(ApplicationDbContext db, CancellationToken ct)
    {
        // 1. Kategorie (wszystkie produkty wskazujące na kategorię wrócą)
        var categoryMap = new Dictionary<int, int>(); // snapshot.Id -> realId
        var restoredCategories = new List<(PosCategory Snap, PosCategory Category)>();
        var currentCategories = await db.PosCategories.ToListAsync(ct).ConfigureAwait(false);
        // Categories whose Id is absent from the snapshot are deleted. A snapshot category that no
        // longer exists is re-added and gets a fresh Id, so snapshot category 7 may come back as
        // 12.
        foreach (var c in currentCategories.Where(c => Categories.All(s => s.Id != c.Id)))
            db.PosCategories.Remove(c);
        foreach (var s in Categories)
        {
            var c = currentCategories.FirstOrDefault(x => x.Id == s.Id) ?? db.PosCategories.Add(new PosCategory()).Entity;
            // A freshly added entity is not in currentCategories, so it is paired with its
            // snapshot entry for the Id lookup after saving.
            if (!currentCategories.Contains(c)) restoredCategories.Add((s, c));
            c.Name = s.Name; c.Color = s.Color; c.Icon = s.Icon; c.SortOrder = s.SortOrder; c.IsArchived = s.IsArchived;
        }
        // Must save here so that re-added categories have their generated Ids before categoryMap
        // is filled.
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        // Re-added categories are matched to their snapshot entry by reference.
        foreach (var s in Categories)
            categoryMap[s.Id] = currentCategories.FirstOrDefault(x => x.Id == s.Id)?.Id
                ?? restoredCategories.First(x => x.Snap == s).Category.Id;

        // 2. Grupy modyfikatorów + opcje
        var groupMap = new Dictionary<int, int>();
        var restoredGroups = new List<(PosModifierGroup Snap, PosModifierGroup Group)>();
        var currentGroups = await db.PosModifierGroups.Include(g => g.Options).ToListAsync(ct).ConfigureAwait(false);
        foreach (var g in currentGroups.Where(g => Groups.All(s => s.Id != g.Id)))
            db.PosModifierGroups.Remove(g);
        foreach (var s in Groups)
        {
            var g = currentGroups.FirstOrDefault(x => x.Id == s.Id) ?? db.PosModifierGroups.Add(new PosModifierGroup()).Entity;
            if (!currentGroups.Contains(g)) restoredGroups.Add((s, g));
            g.Name = s.Name; g.Required = s.Required; g.Min = s.Min; g.Max = s.Max; g.SortOrder = s.SortOrder;
            // ToList copies the matches first, because removing from g.Options while enumerating
            // it would throw.
            foreach (var o in g.Options.Where(o => s.Options.All(so => so.Id != o.Id)).ToList())
                g.Options.Remove(o);
            foreach (var so in s.Options)
            {
                // The so.Id != 0 check makes an option with Id 0 never match an existing one, so
                // it is always added as a new option.
                var o = g.Options.FirstOrDefault(x => x.Id == so.Id && so.Id != 0);
                if (o == null) g.Options.Add(o = new PosModifierOption());
                o.Name = so.Name; o.ShortName = so.ShortName; o.PriceDelta = so.PriceDelta; o.IsDefault = so.IsDefault; o.SortOrder = so.SortOrder;
            }
            // This value is overwritten by the loop after the next save.
            groupMap[s.Id] = 0; // placeholder, za chwilę
        }
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        // Re-added groups are matched to their snapshot entry by reference.
        foreach (var s in Groups)
            groupMap[s.Id] = currentGroups.FirstOrDefault(x => x.Id == s.Id)?.Id
                ?? restoredGroups.First(x => x.Snap == s).Group.Id;

        // 3. Produkty (nowe dostają nowe Id!)
        var productMap = new Dictionary<int, int>();
        var currentProducts = await db.PosProducts.ToListAsync(ct).ConfigureAwait(false);
        foreach (var p in currentProducts.Where(p => Products.All(s => s.Id != p.Id)))
            db.PosProducts.Remove(p);
        // Deletions of products missing from the snapshot are saved before any product is updated
        // or inserted.
        await db.SaveChangesAsync(ct).ConfigureAwait(false);

        var restoredNew = new List<(PosProduct Snap, PosProduct Product)>();
        foreach (var s in Products)
        {
            var p = currentProducts.FirstOrDefault(x => x.Id == s.Id);
            if (p == null)
            {
                p = db.PosProducts.Add(new PosProduct()).Entity;
                restoredNew.Add((s, p));
            }
            Copy(s, p);
            // The category is resolved through categoryMap. If the product had no category, or its
            // category is not in the snapshot, the product ends up with none.
            p.CategoryId = s.CategoryId.HasValue && categoryMap.TryGetValue(s.CategoryId.Value, out var nc) ? nc : null;
        }
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        foreach (var s in Products)
            productMap[s.Id] = currentProducts.FirstOrDefault(x => x.Id == s.Id)?.Id
                ?? restoredNew.First(x => x.Snap == s).Product.Id;
        // Kaucja wskazuje na opakowanie: mapujemy DepositProductId
        foreach (var (s, p) in Products.Select(s => (s,
                 currentProducts.FirstOrDefault(x => x.Id == s.Id) ?? restoredNew.First(x => x.Snap == s).Product)))
        {
            // Deposit links are set only after productMap exists, because the referenced packaging
            // product may itself have been re-added with a new Id. These changes stay pending
            // until the final save.
            p.DepositProductId = s.DepositProductId.HasValue && productMap.TryGetValue(s.DepositProductId.Value, out var dk) ? dk : null;
        }

        // 4. Kody + linki (usuwamy wszystko od nowa, Id produktów zmieniły się)
        await db.PosProductCodes.ExecuteDeleteAsync(ct).ConfigureAwait(false);
        // ExecuteDeleteAsync deletes in the database immediately, without going through the change
        // tracker. Both tables are therefore emptied before the rebuilt rows are added.
        await db.PosProductModifierGroups.ExecuteDeleteAsync(ct).ConfigureAwait(false);
        // Codes whose product is not in the snapshot are dropped. The others are re-created
        // pointing at the product's live Id.
        db.PosProductCodes.AddRange(Codes
            .Where(c => productMap.ContainsKey(c.ProductId))
            .Select(c => new PosProductCode { ProductId = productMap[c.ProductId], Code = c.Code }));
        // A link is kept only when both its product and its group were restored.
        db.PosProductModifierGroups.AddRange(Links
            .Where(l => productMap.ContainsKey(l.ProductId) && groupMap.ContainsKey(l.GroupId))
            .Select(l => new PosProductModifierGroup
            { ProductId = productMap[l.ProductId], GroupId = groupMap[l.GroupId], SortOrder = l.SortOrder }));
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Copies every scalar field except Id, CategoryId and DepositProductId, which RestoreAsync
    /// remaps separately.
    /// </summary>
    private static void Copy(PosProduct s, PosProduct p)
    {
        p.Name = s.Name; p.NameKey = s.NameKey; p.TaxRate = s.TaxRate; p.PriceBrutto = s.PriceBrutto;
        p.Unit = s.Unit; p.AllowFractionalQuantity = s.AllowFractionalQuantity; p.Sku = s.Sku; p.Ean = s.Ean;
        p.IsPackaging = s.IsPackaging; p.IsFavorite = s.IsFavorite; p.FavoriteOrder = s.FavoriteOrder;
        p.IsArchived = s.IsArchived; p.CreatedAt = s.CreatedAt; p.UpdatedAt = s.UpdatedAt;
        p.DisplayName = s.DisplayName; p.Color = s.Color; p.ImagePath = s.ImagePath; p.ImageUrl = s.ImageUrl;
        p.SortOrder = s.SortOrder; p.VariantGroup = s.VariantGroup; p.Origin = s.Origin;
        p.ExternalId = s.ExternalId; p.ExternalVariantId = s.ExternalVariantId; p.Stock = s.Stock;
        p.SyncedAt = s.SyncedAt; p.LocalOverride = s.LocalOverride; p.PriceAtSale = s.PriceAtSale;
    }
}
