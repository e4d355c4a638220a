/*
 * Builds an import plan from a product spreadsheet and writes nothing. It maps the header row to
 * known columns and loads the whole catalogue untracked through one context: products, extra
 * codes, modifier-group links, categories and modifier groups. It then indexes products by code,
 * EAN and name key. Each sheet row is matched to an existing product and its target state is
 * seeded from that product. Every recognised column is then validated and applied onto the target,
 * and errors and warnings are collected per column. In most columns a cell holding just "-" clears
 * or resets the field, while an empty cell leaves the matched product's value as it is.
 */
using System.Globalization;
using FenteBex.MAUI.Shared.Data;
using FenteBex.MAUI.Shared.Services.Pos;
using FenteBex.Printers;
using Microsoft.EntityFrameworkCore;

namespace FenteBex.MAUI.Shared.Services.Pos;

/// <summary>
/// Import produktów z arkusza.
/// </summary>
public sealed partial class PosImportService
{
    /// <summary>Czyta arkusz produktów, dopasowuje wiersze do katalogu i sprawdza każdą kolumnę.
    /// Nic nie zapisuje — zwraca plan.</summary>
    private async Task<Plan> EvaluateAsync(PosImportPreview preview, int maxNameLength, CancellationToken ct)
    {
        var sheet = preview.Products;
        // These lists are emptied so that evaluating the same preview a second time starts from
        // nothing. MapHeaders, which receives the preview, runs right after.
        preview.RecognizedColumns.Clear();
        preview.IgnoredColumns.Clear();
        preview.FileWarnings.Clear();
        var map = MapHeaders(sheet.Headers, preview);

        // Without a Name column no row can be matched or validated, so an empty plan is returned
        // with a file-level error. An over-long sheet is rejected the same way, and both checks
        // happen before any database access.
        if (!map.ContainsKey(Col.Name))
        {
            preview.FileErrors.Add("Brak kolumny „Nazwa” — pierwszy wiersz arkusza musi mieć nagłówki (zobacz szablon).");
            return new Plan(new List<RowPlan>(), new List<GroupPlan>());
        }
        if (sheet.Rows.Count > MaxRows)
        {
            preview.FileErrors.Add($"Plik ma więcej niż {MaxRows} wierszy — podziel go na mniejsze.");
            return new Plan(new List<RowPlan>(), new List<GroupPlan>());
        }

        // Returns the trimmed text only when the column was mapped, the row has that many cells
        // and the cell is not blank. Short rows and blank cells both give null, so null means "no
        // value given", which is distinct from the "-" marker.
        string? Cell(string[] cells, Col col) =>
            map.TryGetValue(col, out int index) && index < cells.Length && !string.IsNullOrWhiteSpace(cells[index])
                ? cells[index].Trim()
                : null;

        // The context lives until the method ends. Every query is AsNoTracking because this pass
        // only reads.
        await using ApplicationDbContext db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

        List<PosProduct> products = await db.PosProducts.AsNoTracking().ToListAsync(ct).ConfigureAwait(false);

        List<PosProductCode> codeRows = await db.PosProductCodes.AsNoTracking().ToListAsync(ct).ConfigureAwait(false);
        // Products with no extra codes get no key here, which is why lookups below fall back to an
        // empty list.
        Dictionary<int, List<string>> codes = codeRows
            .GroupBy(c => c.ProductId)
            .ToDictionary(g => g.Key, g => g.Select(c => c.Code).ToList());

        List<PosProductModifierGroup> linkRows = await db.PosProductModifierGroups.AsNoTracking().ToListAsync(ct).ConfigureAwait(false);
        // Group ids are ordered by SortOrder, so the group names a product shows keep its
        // configured order.
        Dictionary<int, List<int>> links = linkRows
            .GroupBy(l => l.ProductId)
            .ToDictionary(g => g.Key, g => g.OrderBy(l => l.SortOrder).Select(l => l.GroupId).ToList());

        Dictionary<int, string> categories = await db.PosCategories.AsNoTracking()
            .ToDictionaryAsync(c => c.Id, c => c.Name, ct).ConfigureAwait(false);

        List<PosModifierGroup> groups = await db.PosModifierGroups.AsNoTracking()
            .Include(g => g.Options)
            .ToListAsync(ct).ConfigureAwait(false);
        // ToExisting translates link ids into names through this map and drops ids that are not
        // among the loaded groups.
        Dictionary<int, string> groupNameById = groups.ToDictionary(g => g.Id, g => g.Name);

        // For a product, ToExisting uses the gross price of the product its DepositProductId
        // points to as its deposit. The deposit is null when that product is missing or not marked
        // as packaging.
        Dictionary<int, decimal> depositPrices = products
            .Where(p => p.IsPackaging)
            .ToDictionary(p => p.Id, p => p.PriceBrutto);

        ExistingProduct ToExisting(PosProduct p) => new(
            Product: p,
            Codes: codes.GetValueOrDefault(p.Id) ?? [],
            Groups: (links.GetValueOrDefault(p.Id) ?? [])
                .Where(groupNameById.ContainsKey)
                .Select(id => groupNameById[id])
                .ToList(),
            Category: p.CategoryId is { } categoryId ? categories.GetValueOrDefault(categoryId) : null,
            Deposit: p.DepositProductId is { } depositId && depositPrices.TryGetValue(depositId, out decimal depositPrice)
                ? depositPrice
                : null);

        // The matched ids below come only from indexes built from this same product list, so the
        // existing[...] lookups cannot miss.
        Dictionary<int, ExistingProduct> existing = products.ToDictionary(p => p.Id, ToExisting);

        // Codes compare case-insensitively, so "ab12" finds "AB12", while EANs and name keys
        // compare ordinally. TryAdd keeps the first product seen for a key, so a later product
        // sharing a code, EAN or name key is never found through it. Each product's own EAN is
        // added before its extra codes.
        var bySku = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var byEan = new Dictionary<string, int>(StringComparer.Ordinal);
        var byName = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (PosProduct p in products)
        {
            if (!string.IsNullOrEmpty(p.Sku)) bySku.TryAdd(p.Sku, p.Id);
            if (!string.IsNullOrEmpty(p.Ean)) byEan.TryAdd(p.Ean, p.Id);
            foreach (string extra in codes.GetValueOrDefault(p.Id) ?? [])
                byEan.TryAdd(extra, p.Id);
            byName.TryAdd(p.NameKey, p.Id);
        }

        // Groups defined in the modifier sheet of the same file count as known, so a row may
        // reference a group that this import creates. The comparison ignores case under the
        // current culture.
        List<GroupPlan> groupPlans = EvaluateModifierSheet(preview, groups);
        HashSet<string> knownGroups = groups.Select(g => g.Name)
            .Concat(groupPlans.Select(g => g.Name))
            .ToHashSet(StringComparer.CurrentCultureIgnoreCase);

        // These rates are looked up by the name key of each row's final name in the rate-conflict
        // check at the end of the loop.
        IReadOnlyDictionary<string, HashSet<decimal>> soldRates = await pluGuard.SoldRatesSinceLastReportAsync(ct).ConfigureAwait(false);

        List<RowPlan> rowPlans = new();
        // Every row gets a RowPlan in the list straight away, including rows that later turn out
        // to have errors.
        foreach ((int number, string[] cells) in sheet.Rows)
        {
            string? rawName = Cell(cells, Col.Name);
            PosImportRow row = new() { RowNumber = number, Name = rawName ?? "" };
            Target target = new();
            RowPlan rowPlan = new() { Row = row, Target = target };
            rowPlans.Add(rowPlan);

            // The column's enum name tags the message. A null column gives a row-level message.
            void Error(Col? column, string message) => row.AddError(column?.ToString(), message);
            void Warn(Col? column, string message) => row.AddWarning(column?.ToString(), message);

            // dopasowanie: kod, potem EAN, na końcu nazwa
            string? sku = Cell(cells, Col.Code);
            // In the code column "-" means clear the code, so it must not be used to find a
            // product.
            if (sku == "-") sku = null;
            string? eanCell = Cell(cells, Col.Ean);
            // A "-" in the EAN column likewise clears codes and takes no part in matching.
            List<string> eans = eanCell == "-" ? new List<string>() : PosImportText.SplitCodes(eanCell);
            string cleanName = PrinterText.Clean(rawName);
            // The cleaned name is cut to maxNameLength and trailing spaces are removed. With a
            // limit of 15, "Kawa mrożona z lodem" becomes "Kawa mrożona z". Name matching uses
            // this short form, so it can hit a name that was truncated on an earlier import.
            string shortName = cleanName.Length > maxNameLength ? cleanName.Substring(0, maxNameLength).TrimEnd() : cleanName;

            int? matchedId = null;
            if (!string.IsNullOrEmpty(sku) && bySku.TryGetValue(sku, out int skuId))
            {
                matchedId = skuId;
                row.MatchedBy = "Kod";
            }
            if (matchedId is null)
            {
                // Codes are tried in sheet order and the first hit wins. A row whose codes belong
                // to two products therefore matches the owner of the earlier code.
                foreach (string ean in eans)
                {
                    if (byEan.TryGetValue(ean, out int eanId))
                    {
                        matchedId = eanId;
                        row.MatchedBy = "EAN";
                        break;
                    }
                }
            }
            // The name is only a fallback. It is skipped when the cleaned name is empty and is
            // compared through the same key form as NameKey.
            if (matchedId is null && shortName.Length > 0 && byName.TryGetValue(PosNames.Key(shortName), out int nameId))
            {
                matchedId = nameId;
                row.MatchedBy = "Nazwa";
            }
            row.ProductId = matchedId;
            ExistingProduct? current = matchedId is { } matched ? existing[matched] : null;

            // The target starts as a copy of the matched product, so any column that is absent or
            // blank keeps the catalogue value. KeepCategory is recomputed later.
            if (current is not null)
            {
                PosProduct product = current.Product;
                target.Name = product.Name;
                target.DisplayName = product.DisplayName;
                target.TaxRate = product.TaxRate;
                target.Price = product.PriceBrutto;
                target.PriceAtSale = product.PriceAtSale;
                target.Sku = product.Sku;
                target.Ean = product.Ean;
                target.CategoryName = current.Category;
                target.Color = product.Color;
                target.Unit = product.Unit;
                target.IsPackaging = product.IsPackaging;
                target.DepositAmount = current.Deposit;
                target.KeepCategory = true;
                target.AllowFractional = product.AllowFractionalQuantity;
                target.IsFavorite = product.IsFavorite;
                target.VariantGroup = product.VariantGroup;
                target.IsArchived = product.IsArchived;
            }

            // nazwa
            if (rawName is null || rawName == "-" || cleanName.Length == 0)
            {
                Error(Col.Name, "Brak nazwy.");
            }
            else
            {
                // The cleaned name is compared with the raw name after whitespace runs are
                // collapsed to single spaces and the ends trimmed. The warning fires when the
                // cleaned name differs from that form.
                if (cleanName != string.Join(' ', rawName.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)))
                    Warn(Col.Name, "Niektóre znaki zostaną zamienione (drukarka ich nie drukuje): „" + cleanName + "”.");
                if (cleanName.Length > maxNameLength)
                    Warn(Col.Name, $"Nazwa zostanie skrócona do {maxNameLength} znaków: „{shortName}”.");
                // The stored name is the truncated form. The display name takes the full raw name,
                // up to 200 characters, only for new products or products whose display name still
                // equals their name, so a custom display name survives a rename.
                target.Name = shortName;
                if (current is null || current.Product.DisplayName == current.Product.Name)
                {
                    string trimmed = rawName.Trim();
                    target.DisplayName = trimmed.Length > 200 ? trimmed.Substring(0, 200) : trimmed;
                }
            }

            // An explicit display name overrides the value above. "-" ties it back to the name,
            // and a blank result also falls back to the name.
            string? displayName = Cell(cells, Col.DisplayName);
            if (displayName == "-")
                target.DisplayName = target.Name;
            else if (displayName is not null)
                target.DisplayName = displayName.Length > 200 ? displayName.Substring(0, 200) : displayName;
            if (string.IsNullOrWhiteSpace(target.DisplayName))
                target.DisplayName = target.Name;

            // VAT
            string? vat = Cell(cells, Col.Vat);
            // A blank or "-" VAT cell keeps the matched product's rate. A new product must have
            // one.
            if (vat is not null && vat != "-")
            {
                if (PosImportText.ParseVat(vat) is { } rate)
                    target.TaxRate = rate;
                else
                    Error(Col.Vat, "Zła stawka VAT „" + vat + "” — wpisz 23, 8, 5, 0 albo zw.");
            }
            else if (current is null)
            {
                Error(Col.Vat, "Brak stawki VAT (23, 8, 5, 0 albo zw).");
            }

            // cena
            string? price = Cell(cells, Col.Price);
            // A price of "-" means the cashier enters the price at sale, and the stored price
            // becomes 0.
            if (price == "-")
            {
                target.PriceAtSale = true;
                target.Price = 0m;
            }
            else if (price is not null)
            {
                if (!PosImportText.TryParseDecimal(price, out decimal priceValue))
                    Error(Col.Price, "„" + price + "” to nie jest cena — wpisz kwotę, np. 12,50.");
                else if (PosCartCalculator.ValidatePrice(Math.Round(priceValue, 2, MidpointRounding.AwayFromZero)) is not null || priceValue <= 0m)
                    Error(Col.Price, "Cena musi być większa od zera (najwyżej 99 999,99 zł).");
                else
                {
                    target.Price = Math.Round(priceValue, 2, MidpointRounding.AwayFromZero);
                    target.PriceAtSale = false;
                }
            }
            else if (current is null)
            {
                target.PriceAtSale = true;
                Warn(Col.Price, "Brak ceny — kasjer wpisze cenę przy sprzedaży.");
            }

            // kod
            if (map.ContainsKey(Col.Code))
            {
                // This column is applied only when the sheet has it. A code over 50 characters is
                // an error and leaves the previous code on the target. Matching above used the raw
                // cell before this check.
                string? skuCell = Cell(cells, Col.Code);
                if (skuCell == "-")
                    target.Sku = null;
                else if (skuCell is not null)
                {
                    if (skuCell.Length > 50)
                        Error(Col.Code, "Kod może mieć najwyżej 50 znaków.");
                    else
                        target.Sku = skuCell;
                }
            }

            // EAN
            if (map.ContainsKey(Col.Ean) && eanCell is not null)
            {
                // "-" clears the primary EAN and all extra codes. A blank cell skips this block,
                // so existing codes stay.
                if (eanCell == "-")
                {
                    target.Ean = null;
                    target.ExtraCodes = new List<string>();
                }
                else
                {
                    foreach (string ean in eans)
                    {
                        // Every code is limited to 50 characters, and the Substring is within
                        // bounds because the code is longer than that. EanChecksumOk returns a
                        // nullable result, and only an explicit false raises the typo warning.
                        if (ean.Length > 50)
                            Error(Col.Ean, "Kod „" + ean.Substring(0, 20) + "…” jest za długi (najwyżej 50 znaków).");
                        else if (PosImportText.EanChecksumOk(ean) == false)
                            Warn(Col.Ean, "Kod " + ean + ": zła suma kontrolna EAN — sprawdź, czy nie ma literówki.");
                    }
                    // The first code becomes the primary EAN, limited to 20 characters, and the
                    // rest become extra codes in sheet order.
                    if (eans.Count > 0 && eans[0].Length > 20)
                        Error(Col.Ean, "Pierwszy kod EAN może mieć najwyżej 20 znaków.");
                    target.Ean = eans.FirstOrDefault();
                    target.ExtraCodes = eans.Skip(1).ToList();
                }
            }

            // kategoria
            string? category = Cell(cells, Col.Category);
            // The category before this column is applied is kept, so that KeepCategory is true
            // only for a matched product whose category name is unchanged, ignoring case. "-" and
            // a new product without a category both land in "Inne". Names are cut to 60
            // characters.
            string? previousCategory = target.CategoryName;
            if (category == "-")
                target.CategoryName = "Inne";
            else if (category is not null)
                target.CategoryName = category.Length > 60 ? category.Substring(0, 60) : category;
            else if (current is null)
                target.CategoryName = "Inne";
            target.KeepCategory = current is not null
                && string.Equals(previousCategory, target.CategoryName, StringComparison.CurrentCultureIgnoreCase);

            // kolor
            string? colorCell = Cell(cells, Col.Color);
            if (colorCell == "-")
                target.Color = null;
            else if (colorCell is not null)
            {
                // An unknown colour only warns. The target keeps its previous colour: the
                // product's own colour, or the default for a new row.
                string? color = PosColors.Parse(colorCell);
                if (color is not null)
                    target.Color = color;
                else
                    Warn(Col.Color, "Nie znam koloru „" + colorCell + "” — kafelek dostanie kolor kategorii.");
            }

            // zdjęcie
            string? image = Cell(cells, Col.Image);
            if (image == "-")
            {
                // "-" is passed on as the image source itself, as a marker in the plan.
                rowPlan.ImageSource = "-";
            }
            else if (image is not null)
            {
                if (image.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || image.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    // A URL becomes the source only when it differs from the stored URL or the
                    // product has no stored image path yet. An unchanged URL with a path therefore
                    // produces no image source.
                    if (current?.Product.ImageUrl != image || current.Product.ImagePath is null)
                        rowPlan.ImageSource = image;
                }
                else
                {
                    // Any other value is treated as a file name inside the uploaded ZIP. If the
                    // name is not there, or there is no ZIP, the row only warns.
                    string? zipEntry = preview.Images?.Find(image);
                    if (zipEntry is not null)
                    {
                        rowPlan.ImageSource = zipEntry;
                        rowPlan.ImageFromZip = true;
                    }
                    else
                    {
                        Warn(Col.Image, preview.Images is null
                            ? "Zdjęcie: wpisz adres https://… albo wgraj plik ZIP z arkuszem i folderem „zdjecia”."
                            : "W paczce ZIP nie ma pliku „" + image + "”.");
                    }
                }
            }
            else if (!map.ContainsKey(Col.Image) && preview.Images is not null)
            {
                // When the sheet has no Image column at all, ZIP files are looked up by this row's
                // final code, then its final EAN, both as set by the columns above.
                string? byKey = preview.Images.FindByKey(target.Sku) ?? preview.Images.FindByKey(target.Ean);
                if (byKey is not null)
                {
                    rowPlan.ImageSource = byKey;
                    rowPlan.ImageFromZip = true;
                }
            }

            // jednostka
            string? unit = Cell(cells, Col.Unit);
            // "-" resets the unit to "szt.". A unit over 10 characters is an error and keeps the
            // previous unit.
            if (unit == "-")
                target.Unit = "szt.";
            else if (unit is not null)
            {
                if (unit.Length > 10)
                    Error(Col.Unit, "Jednostka może mieć najwyżej 10 znaków.");
                else
                    target.Unit = unit;
            }
            // Fractional quantities are re-derived from the unit only for new products or when the
            // unit changes. Otherwise the product's own setting stays.
            if (current is null || !string.Equals(current.Product.Unit, target.Unit, StringComparison.Ordinal))
                target.AllowFractional = PosCatalogService.DefaultFractional(target.Unit);

            // kaucja
            string? deposit = Cell(cells, Col.Deposit);
            // The deposit cell accepts either a yes/no value or an amount. Yes marks this product
            // as a packaging, which has no deposit of its own. An amount above 0 and up to 1000 is
            // the deposit of its packaging, so 0.505 becomes 0.51.
            if (deposit == "-")
            {
                target.IsPackaging = false;
                target.DepositAmount = null;
            }
            else if (deposit is not null)
            {
                bool? isPackaging = PosImportText.ParseBool(deposit);
                if (isPackaging == true)
                {
                    target.IsPackaging = true;
                    target.DepositAmount = null;
                }
                else if (isPackaging == false)
                {
                    target.IsPackaging = false;
                    target.DepositAmount = null;
                }
                else if (PosImportText.TryParseDecimal(deposit, out decimal amount) && amount > 0m && amount <= 1000m)
                {
                    target.IsPackaging = false;
                    target.DepositAmount = Math.Round(amount, 2, MidpointRounding.AwayFromZero);
                }
                else
                {
                    Error(Col.Deposit, "Kaucja: wpisz TAK (towar jest opakowaniem) albo kwotę opakowania, np. 0,50 — nie „" + deposit + "”.");
                }
            }
            // A packaging's gross price serves as the deposit of products pointing to it, so it
            // cannot be price-at-sale. This check runs after both the price and deposit columns,
            // so it also catches a packaging whose price-at-sale came from the catalogue.
            if (target.IsPackaging && target.PriceAtSale)
                Error(Col.Price, "Opakowanie zwrotne musi mieć cenę (kwotę kaucji).");

            // ulubione
            string? favorite = Cell(cells, Col.Favorite);
            if (favorite == "-")
                target.IsFavorite = false;
            else if (favorite is not null)
            {
                // An unrecognised value only warns and keeps the previous favourite flag.
                if (PosImportText.ParseBool(favorite) is { } isFavorite)
                    target.IsFavorite = isFavorite;
                else
                    Warn(Col.Favorite, "„" + favorite + "” — wpisz TAK albo zostaw puste.");
            }

            // kolejność
            string? order = Cell(cells, Col.Order);
            if (order is not null && order != "-")
            {
                // A plain integer is tried first, with spaces removed, so "1 000" gives 1000.
                // Otherwise a whole decimal within int range is accepted, and the assignment
                // inside the condition sets sortOrder on that path: "12,0" gives 12, while "2,5"
                // is warned and skipped.
                if (int.TryParse(order.Replace(" ", ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out int sortOrder)
                    || PosImportText.TryParseDecimal(order, out decimal orderValue)
                       && orderValue == decimal.Truncate(orderValue)
                       && orderValue >= int.MinValue && orderValue <= int.MaxValue
                       && (sortOrder = (int)orderValue) == orderValue)
                    target.SortOrder = sortOrder;
                else
                    Warn(Col.Order, "Kolejność „" + order + "” to nie liczba — pominięta.");
            }

            // grupa wariantów
            string? variantGroup = Cell(cells, Col.VariantGroup);
            // "-" clears the variant group. Longer values are cut to 100 characters.
            if (variantGroup == "-")
                target.VariantGroup = null;
            else if (variantGroup is not null)
                target.VariantGroup = variantGroup.Length > 100 ? variantGroup.Substring(0, 100) : variantGroup;

            // aktywny
            string? active = Cell(cells, Col.Active);
            if (active is not null && active != "-")
            {
                // The Active column is stored inverted as IsArchived. "-" or an unrecognised value
                // leaves the current state.
                if (PosImportText.ParseBool(active) is { } isActive)
                    target.IsArchived = !isActive;
                else
                    Warn(Col.Active, "„" + active + "” — wpisz TAK albo NIE.");
            }

            // dodatki
            string? modifiers = Cell(cells, Col.Modifiers);
            if (modifiers == "-")
            {
                target.ModifierGroups = new List<string>();
            }
            else if (modifiers is not null)
            {
                // Names are split on ";" or "," and trimmed. Unknown names are warned about and
                // dropped. Known ones keep the spelling and order given in the sheet, and "-"
                // removes all groups.
                List<string> names = modifiers
                    .Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .ToList();
                foreach (string unknown in names.Where(n => !knownGroups.Contains(n)))
                    Warn(Col.Modifiers, "Nie ma grupy dodatków „" + unknown + "” — dodaj ją w arkuszu „Dodatki” albo w programie (pominięta).");
                target.ModifierGroups = names.Where(knownGroups.Contains).ToList();
            }

            // ta sama nazwa nie może mieć dwóch stawek
            if (!row.HasErrors && target.Name.Length > 0)
            {
                // This runs only for rows still free of errors. byName holds catalogue names only,
                // so rows of the sheet are not compared with each other here. A different product
                // with the same name key is an error. Failing that, a new product, a changed rate
                // or a changed name key is blocked when this name was sold at another rate since
                // the last report. Failing that, a rate change on the matched product only warns.
                string key = PosNames.Key(target.Name);
                if (byName.TryGetValue(key, out int otherId) && otherId != matchedId)
                {
                    PosProduct other = existing[otherId].Product;
                    Error(Col.Name, other.TaxRate != target.TaxRate
                        ? $"W katalogu jest już „{other.Name}” ze stawką {PosCartCalculator.RateLabel(other.TaxRate)} — ta sama nazwa nie może mieć dwóch stawek."
                        : $"Nazwę „{other.Name}” ma już inny towar w katalogu (kod {other.Sku ?? "—"}).");
                }
                else if ((current is null || current.Product.TaxRate != target.TaxRate || current.Product.NameKey != key)
                         && soldRates.TryGetValue(key, out HashSet<decimal>? rates)
                         && rates.Any(r => r != target.TaxRate))
                {
                    Error(Col.Vat, PosPluGuard.SoldWithOtherRateMessage(rates.First(r => r != target.TaxRate)));
                }
                else if (current is not null && current.Product.TaxRate != target.TaxRate)
                {
                    Warn(Col.Vat, $"Zmieni się stawka VAT: {PosCartCalculator.RateLabel(current.Product.TaxRate)} → {PosCartCalculator.RateLabel(target.TaxRate)}.");
                }
            }

            // Only an error-free matched row is compared with its product. Diff fills the row's
            // changes, and their count decides between Changed and Unchanged.
            if (row.HasErrors)
            {
                row.Status = PosImportRowStatus.Error;
            }
            else if (current is null)
            {
                row.Status = PosImportRowStatus.New;
            }
            else
            {
                Diff(row, current, target, rowPlan);
                row.Status = row.Changes.Count > 0 ? PosImportRowStatus.Changed : PosImportRowStatus.Unchanged;
            }
        }

        // Runs once after every row has been evaluated, over the whole row list together with the
        // sheet and the column map.
        MarkDuplicates(rowPlans, sheet, map);
        return new Plan(rowPlans, groupPlans);
    }
}
