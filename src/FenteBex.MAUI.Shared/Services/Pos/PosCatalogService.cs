/*
 * Keeps the point-of-sale product catalogue: it lists and looks up products, searches them, saves
 * them with validation, archives them and orders the till tiles and favourites. Each public method
 * opens its own short-lived context from the factory, so no tracked entity outlives a call. Reads
 * use AsNoTracking, while writes either load tracked entities or run bulk updates and deletes.
 * Search ranks lightweight candidates in memory through Rank, which compares names folded by Fold
 * and cached in FoldName, then reloads the winners as full entities. SaveAsync validates input,
 * checks name-key duplicates and the PLU guard, then saves in two steps so a new product has an Id
 * before its extra codes and modifier links are replaced.
 */
using FenteBex.MAUI.Shared.Data;
using MidaDex;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace FenteBex.MAUI.Shared.Services.Pos;

/// <summary>
/// Baza towarów POS: CRUD, ulubione z kolejnością, kafle kasy (z grupami wariantów),
/// wyszukiwarka (nazwa, SKU, EAN, rozmyte „Wless" → „Włessa").
/// </summary>
[LogSource("Kasa")]
public sealed class PosCatalogService(
	IDbContextFactory<ApplicationDbContext> dbFactory,
	PosPluGuard pluGuard,
	TimeProvider time,
	ILogger<PosCatalogService> log)
{
	/// <summary>
	/// Fixed list of unit labels; SaveAsync itself accepts any non-blank unit of up to 10
	/// characters, not only these.
	/// </summary>
	public static readonly IReadOnlyList<string> Units = ["szt.", "kg", "l", "m", "usł.", "opak."];

	/// <summary>
	/// Only these three units get fractional quantities by default; every other unit, "szt."
	/// included, is counted in whole pieces.
	/// </summary>
	public static bool DefaultFractional(string unit) => unit is "kg" or "l" or "m";

	/// <summary>
	/// Archived rows are filtered in the database only when excluded. Sorting happens after loading
	/// so names compare with the current culture, and active items come first because false sorts
	/// before true.
	/// </summary>
	public async Task<List<PosProduct>> ListAsync(bool includeArchived, CancellationToken ct)
	{
		await using var db = await dbFactory.CreateDbContextAsync(ct);
		IQueryable<PosProduct> q = db.PosProducts.AsNoTracking();
		if (!includeArchived)
			q = q.Where(p => !p.IsArchived);
		var list = await q.ToListAsync(ct);
		return list.OrderBy(p => p.IsArchived).ThenBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
	}

	/// <summary>
	/// Loads one product together with its extra codes and modifier groups; an unknown id gives
	/// null.
	/// </summary>
	public async Task<PosProduct?> GetAsync(int id, CancellationToken ct)
	{
		await using var db = await dbFactory.CreateDbContextAsync(ct);
		return await db.PosProducts
			.AsNoTracking()
			.Include(p => p.Codes)
			.Include(p => p.ModifierGroups)
			.FirstOrDefaultAsync(p => p.Id == id, ct);
	}

	/// <summary>
	/// Only active favourites are returned, ordered by FavoriteOrder, with ties broken by name so
	/// products sharing an order value still come out in a stable order.
	/// </summary>
	public async Task<List<PosProduct>> FavoritesAsync(CancellationToken ct)
	{
		await using var db = await dbFactory.CreateDbContextAsync(ct);
		var list = await db.PosProducts
			.AsNoTracking()
			.Where(p => p.IsFavorite && !p.IsArchived)
			.ToListAsync(ct);
		return list.OrderBy(p => p.FavoriteOrder).ThenBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
	}

	/// <summary>
	/// The group match runs in the database, so its case sensitivity follows the database
	/// collation, while TilesAsync groups case-insensitively in memory.
	/// </summary>
	public async Task<List<PosProduct>> VariantsAsync(string variantGroup, CancellationToken ct)
	{
		await using var db = await dbFactory.CreateDbContextAsync(ct);
		var list = await db.PosProducts
			.AsNoTracking()
			.Where(p => p.VariantGroup == variantGroup && !p.IsArchived)
			.ToListAsync(ct);
		return list.OrderBy(p => p.SortOrder).ThenBy(p => p.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList();
	}

	/// <summary>
	/// Kafle kasy: pojedynczy towar albo jeden kafel na grupę wariantów.
	/// favoritesOnly — tylko ulubione; w przeciwnym razie opcjonalny filtr kategorii.
	/// </summary>
	public async Task<List<PosTile>> TilesAsync(int? categoryId, bool favoritesOnly, CancellationToken ct)
	{
		await using var db = await dbFactory.CreateDbContextAsync(ct);
		// Packaging items never get a tile. When favoritesOnly is set, categoryId is ignored.
		IQueryable<PosProduct> q = db.PosProducts.AsNoTracking().Where(p => !p.IsArchived && !p.IsPackaging);
		if (favoritesOnly)
			q = q.Where(p => p.IsFavorite);
		else if (categoryId is { } cid)
			q = q.Where(p => p.CategoryId == cid);

		// Archived categories are filtered after loading, so a product in an archived category
		// stays hidden even when that category id was requested. Products with no category always
		// stay.
		var products = await q.ToListAsync(ct);

		// towary z archiwalną kategorią ukrywamy
		var archivedCategories = await db.PosCategories.AsNoTracking().Where(c => c.IsArchived).Select(c => c.Id).ToListAsync(ct);
		// The favourites view orders by FavoriteOrder and the normal view by SortOrder; this order
		// also decides which variant represents its group.
		var visible = products
			.Where(p => p.CategoryId is not { } c || !archivedCategories.Contains(c))
			.OrderBy(p => favoritesOnly ? p.FavoriteOrder : p.SortOrder)
			.ThenBy(p => p.DisplayName, StringComparer.CurrentCultureIgnoreCase)
			.ToList();

		// towary z przypisanymi grupami dodatków
		var upgradable = (await db.PosProductModifierGroups.AsNoTracking().Select(l => l.ProductId).Distinct().ToListAsync(ct)).ToHashSet();

		// upgradable holds every product id with at least one modifier group link. It sets the
		// flag for single-product tiles only; grouped tiles always get false.
		var tiles = new List<PosTile>();
		// seen lets the first visible member of each variant group emit the tile, compared
		// case-insensitively. Example: visible A (group "Cola"), B (no group), C (group "cola")
		// gives a group tile for A with members [A, C], then a single tile for B.
		var seen = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
		foreach (var p in visible)
		{
			if (string.IsNullOrWhiteSpace(p.VariantGroup))
			{
				tiles.Add(new PosTile(p, null, [], upgradable.Contains(p.Id)));
				continue;
			}
			// grupa wariantów — jeden kafel z całej grupy
			if (!seen.Add(p.VariantGroup)) continue;
			// Members come from the already filtered and sorted visible list, so archived or
			// hidden variants are left out and the member order matches the tile order.
			var members = visible.Where(v => string.Equals(v.VariantGroup, p.VariantGroup, StringComparison.CurrentCultureIgnoreCase)).ToList();
			// A group with only one visible member is shown as a plain product tile and keeps its
			// modifier flag.
			if (members.Count == 1)
				tiles.Add(new PosTile(p, null, [], upgradable.Contains(p.Id)));
			else
				tiles.Add(new PosTile(p, p.VariantGroup, members, false));
		}
		return tiles;
	}

	/// <summary>Szybka wyszukiwarka: EAN i indeks — dokładnie, bez rozmycia.</summary>
	public async Task<PosProduct?> FindByCodeAsync(string code, CancellationToken ct)
	{
		// Blank input returns null without opening a context. Lookup goes main EAN, then extra
		// scanner codes, then exact SKU, and the first tier with a match wins, so an EAN hit beats
		// a SKU on another product.
		var c = code.Trim();
		if (c.Length == 0) return null;

		// EAN: 13-cyfrowy i jego wariant UPC-A (12) — skaner bywa zaprogramowany na jeden z nich.
		var variants = CodeVariants(c);
		await using var db = await dbFactory.CreateDbContextAsync(ct);
		// variants holds the raw code plus at most one alternate form; Contains becomes an IN list
		// in the query.
		var found = await db.PosProducts.AsNoTracking()
			.Where(p => !p.IsArchived && p.Ean != null && variants.Contains(p.Ean))
			.FirstOrDefaultAsync(ct);
		if (found is not null)
			return found;

		// dodatkowe kody skanera
		var viaCode = await db.PosProductCodes.AsNoTracking()
			.Where(x => variants.Contains(x.Code))
			.Join(db.PosProducts.AsNoTracking().Where(p => !p.IsArchived), x => x.ProductId, p => p.Id, (x, p) => p)
			.FirstOrDefaultAsync(ct);
		// The SKU step compares only the trimmed input, not the EAN variants, using database
		// string equality.
		if (viaCode is not null)
			return viaCode;

		// indeks (SKU)
		return await db.PosProducts.AsNoTracking()
			.Where(p => !p.IsArchived && p.Sku == c)
			.FirstOrDefaultAsync(ct);
	}

	/// <summary>
	/// An alternate is added only for all-ASCII-digit codes. Example: 12-digit "012345678905" also
	/// yields "0012345678905", and 13-digit "0123456789012" also yields "123456789012". A 13-digit
	/// code not starting with 0, or any code with letters, stays a single entry.
	/// </summary>
	internal static List<string> CodeVariants(string code)
	{
		var list = new List<string> { code };
		if (code.All(char.IsAsciiDigit))
		{
			if (code.Length == 12) list.Add("0" + code);                                  // UPC-A → EAN‑13
			if (code.Length == 13 && code[0] == '0') list.Add(code[1..]);                 // EAN‑13 z prefiksem 0 → UPC-A
		}
		return list;
	}

	/// <summary>
	/// Projection holding only the fields Rank needs, so search does not materialise full entities
	/// for the whole catalogue.
	/// </summary>
	private sealed record SearchCandidate(int Id, string Name, string DisplayName, string? Sku, string? Ean);

	/// <summary>
	/// Szukaj towaru po nazwie (także rozmyta: „Wless" → „Włessa"),
	/// SKU lub EAN. Trafienia w nazwie wyżej niż w kodach. Dla skanera najlepiej
	/// <see cref="FindByCodeAsync"/> — szybszy punktowy lookup.
	/// </summary>
	public async Task<List<PosProduct>> SearchAsync(string query, int take, CancellationToken ct)
	{
		// Whitespace-only queries return an empty list. The whole active catalogue and all extra
		// codes are loaded and ranked in memory, and take limits only the number of hits returned.
		var q = query.Trim();
		if (q.Length == 0) return [];

		await using var db = await dbFactory.CreateDbContextAsync(ct);

		// Do rankingu wystarczą nazwa, SKU i EAN — bez śledzenia i bez pełnych encji.
		var all = await db.PosProducts.AsNoTracking()
			.Where(p => !p.IsArchived)
			.Select(p => new SearchCandidate(p.Id, p.Name, p.DisplayName, p.Sku, p.Ean))
			.ToListAsync(ct);

		// kody dodatkowe pogrupowane wg towaru
		var codes = await db.PosProductCodes.AsNoTracking().ToListAsync(ct);
		// Extra codes are grouped per product id. Codes of archived products are loaded too but
		// never read, because candidates exclude archived products.
		var codesByProduct = codes
			.GroupBy(c => c.ProductId)
			.ToDictionary(g => g.Key, g => g.Select(c => c.Code).ToList());

		// digitsOnly enables rank 4, a substring match inside codes. The folded query is computed
		// once here and compared against folded names.
		bool digitsOnly = q.All(char.IsAsciiDigit);
		var foldedQ = Fold(q);
		// Each candidate is ranked and misses (int.MaxValue) are dropped; the rest are sorted by
		// rank, then display name, and the first take ids kept. Example: "Wless" folds to "wless",
		// and a product named "Włessa" folds to "wlessa", which ranks 1.
		var hits = all
			.Select(p => (Product: p,
				Rank: Rank(p, codesByProduct.GetValueOrDefault(p.Id) ?? [], q, foldedQ, digitsOnly)))
			.Where(x => x.Rank < int.MaxValue)
			.OrderBy(x => x.Rank)
			.ThenBy(x => x.Product.DisplayName, StringComparer.CurrentCultureIgnoreCase)
			.Take(take)
			.Select(x => x.Product.Id)
			.ToArray();

		// Full entities are fetched by id, then emitted again in the ranked order of hits, because
		// the database returns them in no set order.
		var byId = await db.PosProducts.AsNoTracking().Where(p => hits.Contains(p.Id)).ToDictionaryAsync(p => p.Id, ct);
		return hits.Select(id => byId[id]).ToList();
	}

	/// <summary>
	/// Ranga trafienia towaru: 0 = dokładny kod, 1 = nazwa zaczyna się od zapytania
	/// (także rozmyta — „wless" → „włessa..."), 2 = nazwa zawiera,
	/// 3 = SKU/EAN/kod dodatkowy zaczyna się od zapytania, 4 = EAN/kod zawiera cyfry,
	/// int.MaxValue = brak trafienia.
	/// </summary>
	private int Rank(SearchCandidate p, IReadOnlyList<string> extraCodes, string q, string folded, bool digitsOnly)
	{
		// dokładny kod / indeks (bez rozmywania)
		if (string.Equals(p.Ean, q, StringComparison.Ordinal) || string.Equals(p.Sku, q, StringComparison.OrdinalIgnoreCase))
			return 0;
		// Extra codes also count as exact hits, compared ordinally so case matters, while the SKU
		// check above ignores case.
		foreach (var c in extraCodes)
			if (string.Equals(c, q, StringComparison.Ordinal)) return 0;

		// Names go through the cache; DisplayName is folded separately only when it differs from
		// Name.
		var name = FoldName(p.Name);
		var display = string.Equals(p.Name, p.DisplayName, StringComparison.Ordinal) ? name : FoldName(p.DisplayName);
		// Both name checks use folded forms, so case, diacritics and ł are ignored, but any other
		// spelling difference still misses.
		if (name.StartsWith(folded, StringComparison.Ordinal) || display.StartsWith(folded, StringComparison.Ordinal)) return 1;
		if (name.Contains(folded, StringComparison.Ordinal) || display.Contains(folded, StringComparison.Ordinal)) return 2;
		// Code prefix checks use the raw trimmed query, not the folded one.
		if (p.Sku?.StartsWith(q, StringComparison.OrdinalIgnoreCase) == true
			|| p.Ean?.StartsWith(q, StringComparison.Ordinal) == true) return 3;
		foreach (var c in extraCodes)
			if (c.StartsWith(q, StringComparison.Ordinal)) return 3;
		// A substring match inside EAN or extra codes needs an all-digit query of at least 3
		// characters, so "12" matches codes only by prefix. SKU is never matched by substring.
		if (digitsOnly && q.Length >= 3)
		{
			if (p.Ean?.Contains(q, StringComparison.Ordinal) == true) return 4;
			foreach (var c in extraCodes)
				if (c.Contains(q, StringComparison.Ordinal)) return 4;
		}
		return int.MaxValue;
	}

	/// <summary>
	/// Składanka (<see cref="System.Collections.Concurrent.ConcurrentDictionary{TKey, TValue}"/>) cache'owana na nazwach towarów:
	/// po-znakowa iteracja nie jest tania, a nazw jest tyle co
	/// produktów. Bezpieczne dla null i pustych.
	/// </summary>
	private readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> _foldedNames = new(StringComparer.Ordinal);

	/// <summary>
	/// Returns the cached folding when there is one. Once the cache holds 8192 names, new names are
	/// folded on every call without being stored, so the cache stops growing at about that size. It
	/// lives as long as this service instance.
	/// </summary>
	private string FoldName(string? name)
	{
		if (string.IsNullOrEmpty(name)) return "";
		if (_foldedNames.TryGetValue(name, out var cached)) return cached;
		// Strażnik na zbyt dużą liczbę unikatowych nazw — powyżej limitu nie cache'ujemy.
		if (_foldedNames.Count >= 8192)
			return Fold(name);
		return _foldedNames.GetOrAdd(name, Fold);
	}

	/// <summary>
	/// „Wless" → „wless", „Włessa" → „wlessa" — postać do rozmytego porównywania:
	/// małe litery, bez znaków diakrytycznych, ł → l.
	/// </summary>
	internal static string Fold(string? text)
	{
		if (string.IsNullOrEmpty(text)) return "";
		var sb = new System.Text.StringBuilder(text.Length);
		// FormD splits an accented letter into its base letter and a combining mark, and the marks
		// are dropped, so "ó" becomes "o". ł has no decomposition, so it is mapped to l
		// explicitly; every other character is lower-cased invariantly.
		var decomposed = text.Normalize(System.Text.NormalizationForm.FormD);
		foreach (var ch in decomposed)
		{
			if (char.GetUnicodeCategory(ch) == System.Globalization.UnicodeCategory.NonSpacingMark) continue;
			sb.Append(ch switch { 'ł' or 'Ł' => 'l', _ => char.ToLowerInvariant(ch) });
		}
		return sb.ToString();
	}

	/// <summary>Dodaje nowy towar lub zapisuje zmiany istniejącego. Walidacje biznesowe.</summary>
	public async Task<PosSaveResult> SaveAsync(PosProductInput input, int maxNameLength, CancellationToken ct)
	{
		// Name, price and tax rate are validated in that order; the first message found is
		// returned and nothing is written. A zero price skips price validation when PriceAtSale is
		// set.
		var name = PosNames.Clean(input.Name);
		var priceError = input.PriceAtSale && input.PriceBrutto == 0 ? null : PosCartCalculator.ValidatePrice(input.PriceBrutto);
		var error = PosCartCalculator.ValidateName(name, maxNameLength)
			?? priceError
			?? (PosCartCalculator.IsKnownRate(input.TaxRate) ? null : "Wybierz stawkę VAT.");
		if (error is not null)
			return new PosSaveResult(null, error);

		// A blank unit defaults to "szt."; a unit longer than 10 characters is rejected.
		var unit = string.IsNullOrWhiteSpace(input.Unit) ? "szt." : input.Unit.Trim();
		if (unit.Length > 10) return new PosSaveResult(null, "Jednostka może mieć najwyżej 10 znaków.");

		// Blank SKU and EAN are stored as null; their lengths are checked after trimming.
		var sku = string.IsNullOrWhiteSpace(input.Sku) ? null : input.Sku.Trim();
		var ean = string.IsNullOrWhiteSpace(input.Ean) ? null : input.Ean.Trim();
		if (sku?.Length > 50) return new PosSaveResult(null, "Indeks może mieć najwyżej 50 znaków.");
		if (ean?.Length > 20) return new PosSaveResult(null, "Kod kreskowy może mieć najwyżej 20 znaków.");
		// An empty display name falls back to the cleaned name.
		var displayName = string.IsNullOrWhiteSpace(input.DisplayName) ? name : input.DisplayName.Trim();
		if (displayName.Length > 200) return new PosSaveResult(null, "Pełna nazwa może mieć najwyżej 200 znaków.");
		string? color = null;
		if (!string.IsNullOrWhiteSpace(input.Color))
		{
			color = PosColors.Parse(input.Color);
			if (color is null) return new PosSaveResult(null, "Nie rozpoznaję koloru — wybierz z listy albo podaj #rrggbb.");
		}
		var variantGroup = string.IsNullOrWhiteSpace(input.VariantGroup) ? null : input.VariantGroup.Trim();
		if (variantGroup?.Length > 100) return new PosSaveResult(null, "Grupa wariantów może mieć najwyżej 100 znaków.");
		// Codes are trimmed, blanks dropped and duplicates removed case-sensitively. A null list
		// keeps the existing codes, while an empty list later clears them.
		var extraCodes = input.ExtraCodes?
			.Select(c => c.Trim())
			.Where(c => c.Length > 0)
			.Distinct(StringComparer.Ordinal)
			.ToList();
		if (extraCodes?.Any(c => c.Length > 50) == true)
			return new PosSaveResult(null, "Kod dodatkowy może mieć najwyżej 50 znaków.");
		// NameKey is the uniqueness key; the duplicate check compares keys, not raw names.
		var key = PosNames.Key(name);

		await using var db = await dbFactory.CreateDbContextAsync(ct);

		// For a new product input.Id is null, so the Id != 0 test matches every row. Archived
		// products count as duplicates too, and the message then asks for a restore instead.
		var duplicate = await db.PosProducts.FirstOrDefaultAsync(p => p.NameKey == key && p.Id != (input.Id ?? 0), ct);
		if (duplicate is not null)
			return new PosSaveResult(null, duplicate.IsArchived
				? $"Towar o tej nazwie jest w archiwum (stawka {PosCartCalculator.RateLabel(duplicate.TaxRate)}) — przywróć go zamiast dodawać nowy."
				: $"Towar o tej nazwie już jest w katalogu (stawka {PosCartCalculator.RateLabel(duplicate.TaxRate)}).");

		// A deposit must point to an existing packaging product other than the product itself.
		if (input.DepositProductId is { } depId)
		{
			var deposit = await db.PosProducts.AsNoTracking().FirstOrDefaultAsync(p => p.Id == depId, ct);
			if (deposit is null || !deposit.IsPackaging || depId == input.Id)
				return new PosSaveResult(null, "Jako kaucję wybierz opakowanie zwrotne z katalogu.");
		}

		var now = time.GetUtcNow().UtcDateTime;
		PosProduct product;
		if (input.Id is { } id)
		{
			// An id that no longer exists throws instead of returning an error result.
			product = await db.PosProducts.FirstOrDefaultAsync(p => p.Id == id, ct)
				?? throw new InvalidOperationException("Towar nie istnieje.");
			// nazwa wyświetlana była równa nazwie — zmiana nazwy ją podąża
			if (product.DisplayName == product.Name && displayName == product.DisplayName)
				displayName = name;
			// sprawdzenie PLU tylko gdy zmienia się stawka lub nazwa
			if (product.TaxRate != input.TaxRate || product.NameKey != key)
			{
				// On edit the PLU guard runs only when the rate or the name key changes; for new
				// products it always runs.
				var pluError = await pluGuard.CheckRateChangeAsync(name, input.TaxRate, ct);
				if (pluError is not null) return new PosSaveResult(null, pluError);
			}

			// towar ze sklepu zmieniony lokalnie — oznaczamy lokalne nadpisanie
			if (product.Origin is PosProductOrigin.BaseLinker or PosProductOrigin.Sellasist
				&& (product.Name != name || product.PriceBrutto != input.PriceBrutto || product.DisplayName != displayName))
				product.LocalOverride = true;
		}
		else
		{
			var pluError = await pluGuard.CheckRateChangeAsync(name, input.TaxRate, ct);
			if (pluError is not null) return new PosSaveResult(null, pluError);

			// New products go to the end of the main order: the highest SortOrder plus one, or 1
			// on an empty table. CreatedAt is set only here.
			product = new PosProduct { CreatedAt = now, SortOrder = (await db.PosProducts.MaxAsync(p => (int?)p.SortOrder, ct) ?? 0) + 1 };
			db.PosProducts.Add(product);
		}

		// Only a product that becomes a favourite gets the next FavoriteOrder. One that stays a
		// favourite keeps its place, and unfavouriting leaves the old number as it is.
		if (input.IsFavorite && !product.IsFavorite)
			product.FavoriteOrder = (await db.PosProducts.Where(p => p.IsFavorite).MaxAsync(p => (int?)p.FavoriteOrder, ct) ?? 0) + 1;

		product.Name = name;
		product.NameKey = key;
		product.DisplayName = displayName;
		product.TaxRate = input.TaxRate;
		product.PriceBrutto = input.PriceBrutto;
		// Packaging can never be priced at sale, sold in fractions or carry its own deposit,
		// whatever the input says.
		product.PriceAtSale = input.PriceAtSale && !input.IsPackaging;
		product.Unit = unit;
		product.AllowFractionalQuantity = !input.IsPackaging && input.AllowFractionalQuantity;
		product.Sku = sku;
		product.Ean = ean;
		product.IsPackaging = input.IsPackaging;
		product.IsFavorite = input.IsFavorite;
		product.CategoryId = input.CategoryId;
		product.Color = color;
		// SortOrder is overwritten only when given, so an edit without it keeps the product's
		// position.
		if (input.SortOrder is { } sort)
			product.SortOrder = sort;
		product.VariantGroup = variantGroup;
		product.DepositProductId = input.IsPackaging ? null : input.DepositProductId;
		product.UpdatedAt = now;

		try
		{
			// The first save assigns a new product's Id, which the code replacement and modifier
			// assignment need.
			await db.SaveChangesAsync(ct);

			// dodatkowe kody: pełna wymiana całej kolekcji (DELETE + INSERT)
			if (extraCodes is not null)
			{
				// ExecuteDeleteAsync runs immediately, outside the change tracker. Codes equal to
				// the main EAN are not added again.
				await db.PosProductCodes.Where(c => c.ProductId == product.Id).ExecuteDeleteAsync(ct);
				db.PosProductCodes.AddRange(extraCodes.Where(c => c != ean)
					.Select(c => new PosProductCode { ProductId = product.Id, Code = c }));
			}
			// pełna wymiana przypisań dodatków
			if (input.ModifierGroupIds is not null)
				await PosModifierService.AssignAsync(db, product.Id, input.ModifierGroupIds, ct);
			await db.SaveChangesAsync(ct);
		}
		catch (DbUpdateException ex)
		{
			// Any DbUpdateException from either save is logged with the exception and reported to
			// the user as a duplicate name.
			log.LogWarning(ex, "Kasa|Nie zapisano towaru {Name}", name);
			return new PosSaveResult(null, "Towar o tej nazwie już jest w katalogu.");
		}

		log.LogInformation("Kasa|Zapisano towar {Name} (stawka {Rate}, cena {Price})", product.Name, product.TaxRate, product.PriceBrutto);
		return new PosSaveResult(product, null);
	}

	/// <summary>
	/// A single UPDATE runs without loading the row; an unknown id updates nothing and raises no
	/// error. Archiving does not clear IsFavorite.
	/// </summary>
	public async Task SetArchivedAsync(int id, bool archived, CancellationToken ct)
	{
		await using var db = await dbFactory.CreateDbContextAsync(ct);
		var now = time.GetUtcNow().UtcDateTime;
		await db.PosProducts.Where(p => p.Id == id).ExecuteUpdateAsync(
			s => s.SetProperty(p => p.IsArchived, archived).SetProperty(p => p.UpdatedAt, now), ct);
	}

	/// <summary>
	/// Nothing happens for an unknown id or when the flag already matches; a new favourite goes to
	/// the end of the favourite order.
	/// </summary>
	public async Task SetFavoriteAsync(int id, bool favorite, CancellationToken ct)
	{
		await using var db = await dbFactory.CreateDbContextAsync(ct);
		var p = await db.PosProducts.FirstOrDefaultAsync(x => x.Id == id, ct);
		if (p is null || p.IsFavorite == favorite) return;

		if (favorite)
			p.FavoriteOrder = (await db.PosProducts.Where(x => x.IsFavorite).MaxAsync(x => (int?)x.FavoriteOrder, ct) ?? 0) + 1;
		p.IsFavorite = favorite;
		p.UpdatedAt = time.GetUtcNow().UtcDateTime;
		await db.SaveChangesAsync(ct);
	}

	/// <summary>Przesuwa ulubiony o jeden w górę (-1) lub w dół (+1) i numeruje kolejność od nowa.</summary>
	public async Task MoveFavoriteAsync(int id, int direction, CancellationToken ct)
	{
		// Works on active favourites in the same order as FavoritesAsync, then renumbers the whole
		// list from 1, which also removes gaps and ties. Example: A=1, B=5, C=5 sorts as A, B, C;
		// moving C up (-1) gives A, C, B saved as 1, 2, 3.
		await using var db = await dbFactory.CreateDbContextAsync(ct);
		var list = (await db.PosProducts.Where(p => p.IsFavorite && !p.IsArchived).ToListAsync(ct))
			.OrderBy(p => p.FavoriteOrder).ThenBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).ToList();

		var from = list.FindIndex(p => p.Id == id);
		// Only the sign of direction counts, so +5 still moves one step; direction 0 leaves the
		// product in place and only renumbers.
		var to = from + Math.Sign(direction);
		// An unknown id, or a move past either end, returns without saving.
		if (from < 0 || to < 0 || to >= list.Count) return;

		(list[from], list[to]) = (list[to], list[from]);
		for (var i = 0; i < list.Count; i++)
			list[i].FavoriteOrder = i + 1;
		await db.SaveChangesAsync(ct);
	}

	/// <summary>Zapisuje nową kolejność ulubionych (lista id w nowej kolejności).</summary>
	public Task ReorderFavoritesAsync(IReadOnlyList<int> orderedIds, CancellationToken ct)
		=> ReorderCoreAsync(orderedIds, (p, i) => p.FavoriteOrder = i, ct);

	/// <summary>Zapisuje nową kolejność głównego widoku kasy (lista id w nowej kolejności).</summary>
	public Task ReorderAsync(IReadOnlyList<int> orderedIds, CancellationToken ct)
		=> ReorderCoreAsync(orderedIds, (p, i) => p.SortOrder = i, ct);

	/// <summary>
	/// Assigns 1-based positions in the order of orderedIds. Ids that are not found are skipped but
	/// still use up their position, products not listed keep their old value, and a repeated id
	/// ends with its last position.
	/// </summary>
	private async Task ReorderCoreAsync(IReadOnlyList<int> orderedIds, Action<PosProduct, int> set, CancellationToken ct)
	{
		await using var db = await dbFactory.CreateDbContextAsync(ct);
		var byId = (await db.PosProducts.Where(p => orderedIds.Contains(p.Id)).ToListAsync(ct)).ToDictionary(p => p.Id);
		for (var i = 0; i < orderedIds.Count; i++)
			if (byId.TryGetValue(orderedIds[i], out var p))
				set(p, i + 1);
		await db.SaveChangesAsync(ct);
	}
}
