/*
 * Turns a parsed POS import sheet into plans and applies the parts that touch the catalog.
 * MarkDuplicates flags rows that share a code, EAN, name or existing catalog product. Diff lists
 * the field changes an update would make. MapHeaders and Header connect file columns to known
 * ones. EvaluateModifierSheet builds upsert plans for the "Dodatki" sheet, which
 * ApplyModifierGroupsAsync saves and turns into a name-to-Id map. EnsureDepositProductsAsync finds
 * or creates one packaging product per deposit amount.
 */
using FenteBex.MAUI.Shared.Data;
using FenteBex.Printers;
using Microsoft.EntityFrameworkCore;

namespace FenteBex.MAUI.Shared.Services.Pos;

public sealed partial class PosImportService
{
    // ------- Wykrywanie duplikatów -------
    // Dwa wiersze o tym samym kodzie, kodzie EAN albo nazwie → informacja o obu wierszach, żaden
    // import go nie zapisuje — nie zgadujemy, który wpis jest właściwy.
    private static void MarkDuplicates(List<RowPlan> plans, PosImportSheet sheet, Dictionary<Col, int> map)
    {
        // The valid set is taken once, before any scan, so a row flagged by the code scan still
        // takes part in the EAN, name and catalog checks and can collect several messages.
        var valid = plans.Where(p => p.Row.Status != PosImportRowStatus.Error).ToList();
        void Scan(IEnumerable<IGrouping<string, RowPlan>> groups, Col col, string what)
        {
            // Groups with an empty key are skipped, so blank codes never clash with each other; a
            // value that only one row has is no duplicate.
            foreach (var g in groups.Where(g => g.Key.Length > 0 && g.Count() > 1).ToList())
            {
                // Every row in the group lists all of the group's row numbers, its own included.
                // For example, rows 3 and 7 with the same code both get "Wiersze 3, 7 …".
                var others = string.Join(", ", g.Select(p => p.RowNo));
                foreach (var p in g)
                {
                    p.Row.Messages.Add(new PosImportMessage(PosImportSeverity.Error, Header(map, sheet, col),
                        $"Wiersze {others} dotyczą tego samego towaru w katalogu."));
                    p.Row.Status = PosImportRowStatus.Error;
                }
            }
        }
        // Grouping uses default string equality, so codes and names that differ only in letter
        // case do not clash.
        Scan(valid.Where(p => !string.IsNullOrEmpty(p.Target.Sku)).GroupBy(p => p.Target.Sku), Col.Code, "Kod");
        // A row with extra codes takes part with all of those codes instead of its EAN, so one
        // code on two rows clashes even when it is not either row's main EAN. Only rows with a
        // non-empty EAN are scanned here.
        Scan(valid.Where(p => !string.IsNullOrEmpty(p.Target.Ean))
                  .SelectMany(p => (p.Target.ExtraCodes ?? [p.Target.Ean]).Select(code => (Code: code, Plan: p)))
                  .GroupBy(x => x.Code, x => x.Plan), Col.Ean, "Kod EAN");
        Scan(valid.Where(p => p.Target.Name.Length > 0).GroupBy(p => p.Target.Name), Col.Name, "Nazwa");
        // Several rows resolved to one existing product are a clash, but only the rows in Update
        // mode get the error. The message has no column header because it comes from no single
        // cell.
        foreach (var g in valid.Where(p => p.ExistingId != null).GroupBy(p => p.ExistingId!.Value).Where(g => g.Count() > 1))
        {
            var others = string.Join(", ", g.Select(p => p.RowNo));
            foreach (var p in g.Where(p => p.Mode == PosImportMode.Update))
            {
                // A null column means the message belongs to the whole row.
                p.Row.Messages.Add(new PosImportMessage(PosImportSeverity.Error, null,
                    $"Wiersze {others} dotyczą tego samego towaru w katalogu."));
                p.Row.Status = PosImportRowStatus.Error;
            }
        }
    }

    // ------- Podgląd → plan towarów -------
    private static void Diff(PosImportRow row, ExistingProduct current, Target t, RowPlan plan)
    {
        // Each label gets a change entry only when the current and new values differ after blank
        // values are treated as null.
        var v = current.Product;
        void DiffText(string label, string? now, string? next)
        {
            // Blank and whitespace values both count as null, so an empty cell does not show as a
            // change against a missing value.
            if (string.IsNullOrWhiteSpace(now)) now = null;
            if (string.IsNullOrWhiteSpace(next)) next = null;
            if (now != next)
                row.Changes.Add(new PosImportChange(label, now, next));
        }

        DiffText("Nazwa", v.Name, t.Name);
        DiffText("Pełna nazwa", v.DisplayName, t.DisplayName);
        DiffText("VAT", PosCartCalculator.RateLabel(v.TaxRate), PosCartCalculator.RateLabel(t.TaxRate));
        // Both sides are compared as display text. A product priced at sale shows a label instead
        // of an amount, so switching to or from that mode shows as a change.
        DiffText("Cena brutto", v.PriceAtSale ? "przy sprzedaży" : PosFormat.Money(v.PriceBrutto),
            t.PriceAtSale ? "przy sprzedaży" : PosFormat.Money(t.Price));
        DiffText("Kod", v.Sku, t.Sku);
        DiffText("EAN", v.Ean, t.Ean);
        // Extra codes are compared only when the target has a list. With no list, the current
        // codes are not compared at all.
        if (t.ExtraCodes != null)
            DiffText("Kody dodatkowe", string.Join("; ", current.Codes), string.Join("; ", t.ExtraCodes));
        DiffText("Kategoria", current.Category, t.CategoryName);
        DiffText("Kolor", v.Color, t.Color);
        // The "-" marker can only remove a photo, so a product with no photo shows no change. Any
        // other source always counts as a new photo, even if it is the same file.
        if (plan.ImageSource == "-")
            DiffText("Zdjęcie", v.ImagePath == null ? null : "jest", null); // „-” usuwa zdjęcie
        else if (plan.ImageSource != null) // plik z katalogu ustawień lub Google Drive albo adres URL
            row.Changes.Add(new PosImportChange("Zdjęcie", v.ImagePath == null ? null : "jest", "nowe"));
        DiffText("Jednostka", v.Unit, t.Unit);
        // Kaucja opakowania: opakowanie kaucji ma ją z założenia, w kolumnie nie ma kwoty.
        DiffText("Kaucja", v.IsPackaging ? "TAK"
            : current.Deposit is { } d ? d.ToString("0.00", Pl) : null,
            t.IsPackaging ? "TAK" : t.DepositAmount is { } d2 ? d2.ToString("0.00", Pl) : null);
        DiffText("Ulubiony", v.IsFavorite ? "TAK" : "NIE", t.IsFavorite ? "TAK" : "NIE");
        // The invariant culture keeps sort numbers free of culture-specific formatting on both
        // sides.
        if (t.SortOrder is { } so) DiffText("Kolejność", v.SortOrder.ToString(System.Globalization.CultureInfo.InvariantCulture), so.ToString(System.Globalization.CultureInfo.InvariantCulture));
        if (t.ModifierGroups != null)
            DiffText(ModifiersSheet, string.Join("; ", current.Groups), string.Join("; ", t.ModifierGroups));
        DiffText("Grupa wariantów", v.VariantGroup, t.VariantGroup);
        DiffText("Aktywny", v.IsArchived ? "NIE" : "TAK", t.IsArchived ? "NIE" : "TAK");
    }

    // ------- Nagłówki + mapowanie kolumn -------
    private static Dictionary<Col, int> MapHeaders(List<string> headers, PosImportPreview preview)
    {
        var map = new Dictionary<Col, int>();
        for (var i = 0; i < headers.Count; i++)
        {
            // Headers match by their normalized key. A column whose key is empty is skipped and is
            // not listed as recognized or ignored.
            var key = PosImportText.HeaderKey(headers[i]);
            if (key.Length == 0) continue;
            var hit = Columns.FirstOrDefault(c =>
                PosImportText.HeaderKey(c.Header) == key || c.Aliases.Any(a => PosImportText.HeaderKey(a) == key));
            // A default entry with a null Header means no known column matched. If two file
            // columns map to the same known column, the first one is kept and the later one is
            // ignored.
            if (hit.Header != null && !map.ContainsKey(hit.Key))
            {
                map[hit.Key] = i;
                // When the file's text differs from the standard name, the rename is shown, for
                // example "Cena → Cena brutto".
                preview.RecognizedColumns.Add(headers[i] == hit.Header ? hit.Header : $"{headers[i]} → {hit.Header}");
            }
            else
                preview.IgnoredColumns.Add(headers[i]);
        }
        return map;
    }

    /// <summary>
    /// Messages name the column as the user's file spells it. The standard header is used when the
    /// column is missing or its index is past the sheet's headers.
    /// </summary>
    private static string Header(Dictionary<Col, int> map, PosImportSheet sheet, Col col) =>
        map.TryGetValue(col, out var i) && i < sheet.Headers.Count
            ? sheet.Headers[i]
            : Columns.First(c => c.Key == col).Header; // kolumny brak w pliku — nazwa ogólna

    // ------- Arkusz „Dodatki” -------
    // Nazwa grupy jest kluczem, wiersz = opcja. Grupy pasują do istniejących po nazwie bez względu na
    // wielkość liter. Zastosowanie to upsert po nazwie, więc powtórne czytanie tego samego pliku
    // nie mnoży grup ani opcji; grupy i opcje nieujęte w pliku zostają.
    private static List<GroupPlan> EvaluateModifierSheet(PosImportPreview preview, List<PosModifierGroup> existing)
    {
        var sheet = preview.Modifiers;
        if (sheet == null || sheet.Rows.Count == 0) return [];
        var map = new Dictionary<ModCol, int>();
        string? Cell(string[] cells, ModCol col) =>
            map.TryGetValue(col, out var idx) && idx < cells.Length ? cells[idx] : null;
        for (var i = 0; i < sheet.Headers.Count; i++)
        {
            var key = PosImportText.HeaderKey(sheet.Headers[i]);
            var hit = ModifierColumns.FirstOrDefault(c =>
                PosImportText.HeaderKey(c.Header) == key || c.Aliases.Any(a => PosImportText.HeaderKey(a) == key));
            // TryAdd keeps the first column that matches, as MapHeaders does.
            if (hit.Header != null) map.TryAdd(hit.Key, i);
        }
        if (!map.ContainsKey(ModCol.Group) || !map.ContainsKey(ModCol.Option))
        {
            preview.FileWarnings.Add("Arkusz „Dodatki” pominięty — potrzebne kolumny „Grupa” i „Opcja”.");
            return [];
        }

        var plans = new List<GroupPlan>();
        foreach (var g in sheet.Rows
                     .Where(r => !string.IsNullOrWhiteSpace(Cell(r.Cells, ModCol.Group)))
                     .GroupBy(r => PosImportText.Clean(Cell(r.Cells, ModCol.Group)) ?? string.Empty, StringComparer.CurrentCultureIgnoreCase))
        {
            var sample = g.First().Cells;
            // Group settings come only from the group's first row. Later rows only add options.
            var required = PosImportText.ParseBool(Cell(sample, ModCol.Required)) == true;
            // A missing or non-numeric Min is 1 for a required group and 0 otherwise. A missing
            // Max is 1. For example, a required group with empty Min and Max gets 1..1.
            var min = int.TryParse(Cell(sample, ModCol.Min), out var mn) ? mn : required ? 1 : 0;
            var max = int.TryParse(Cell(sample, ModCol.Max), out var mx) ? mx : 1;
            var current = existing.FirstOrDefault(x => string.Equals(x.Name, g.Key, StringComparison.CurrentCultureIgnoreCase));

            var input = new PosModifierGroupInput
            {
                Id = current?.Id,
                Name = g.Key.Trim(),
                Required = required,
                Min = min,
                Max = max,
                Options = g.Select(r => new PosModifierOptionInput
                {
                    Name = PosImportText.Clean(Cell(r.Cells, ModCol.Option)) ?? string.Empty,
                    PriceDelta = PosImportText.ParseMoney(Cell(r.Cells, ModCol.Price)) ?? 0,
                    IsDefault = PosImportText.ParseBool(Cell(r.Cells, ModCol.Default)) == true,
                }).ToList(),
            };
            // Id istniejącej opcji po nazwie, bez tego każde zastosowanie tworzyłoby kopie.
            foreach (var o in input.Options)
                o.Id = current?.Options.FirstOrDefault(x => string.Equals(x.Name, o.Name, StringComparison.CurrentCultureIgnoreCase))?.Id;
            // Opcje już istniejące, których w pliku nie ma, zostają na końcu listy — nie znikają po
            // ponownym czytaniu tego samego pliku.
            if (current != null)
                input.Options.AddRange(current.Options
                    .Where(co => !input.Options.Any(o => o.Id == co.Id))
                    .Select(co => new PosModifierOptionInput { Id = co.Id, Name = co.Name, ShortName = co.ShortName, PriceDelta = co.PriceDelta, IsDefault = co.IsDefault }));

            // A group that fails validation is left out of the plan with a file warning, so the
            // rest of the sheet still goes through.
            var problem = PosModifierService.Validate(input);
            if (problem != null)
            {
                preview.FileWarnings.Add($"Arkusz „Dodatki”, grupa „{g.Key}”: {problem} — grupa pominięta.");
                continue;
            }
            // A new group, any option without an Id, or a different price, default flag or short
            // name marks the group as changed. The current Min is compared with the effective
            // minimum, which is at least 1 for a required group.
            var changed = current is null || current.Required != input.Required
                || current.Min != Math.Max(input.Min, input.Required ? 1 : 0) || current.Max != input.Max
                || input.Options.Any(o => o.Id is not { } id
                    ? true
                    : current.Options.First(x => x.Id == id) is var co && (co.PriceDelta != o.PriceDelta || co.IsDefault != o.IsDefault || co.ShortName != PosModifierService.ShortNameFor(o)));
            plans.Add(new GroupPlan { Name = input.Name, ExistingId = current?.Id, Changed = changed, Input = input });
        }
        return plans;
    }

    private static async Task<Dictionary<string, int>> ApplyModifierGroupsAsync(ApplicationDbContext db, List<GroupPlan> plans, CancellationToken ct)
    {
        var result = new Dictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);
        foreach (var p in plans)
        {
            // Groups are saved one at a time in plan order. The returned map lets product rows
            // find the group Id by name in any letter case.
            var modified = await PosModifierService.SaveAsync(db, p.Input, ct).ConfigureAwait(false);
            result[p.Name] = modified.Id;
        }
        return result;
    }

    // ------- Towary kaucji -------
    // Jeden towar opakowania na każdą kwotę kaucji; przy kilku pasujących bierzemy najmniejszy Id.
    // Nazwa idzie przez PrinterText.Clean, kwota ma dokładnie dwa miejsca po przecinku.
    private static async Task<Dictionary<decimal, int>> EnsureDepositProductsAsync(
        ApplicationDbContext db, List<RowPlan> rows, DateTime now, CancellationToken ct)
    {
        // Only non-packaging rows with a positive deposit need a deposit product. Equal amounts
        // are merged, so each amount is handled once.
        var amounts = rows
            .Where(r => !r.Target.IsPackaging && r.Target.DepositAmount is > 0)
            .Select(r => r.Target.DepositAmount!.Value).Distinct().ToList();
        var result = new Dictionary<decimal, int>();
        if (amounts.Count == 0) return result;
        // Only active packaging products are loaded. They are matched by exact gross price, and
        // the lowest Id wins when several match.
        var packaging = await db.PosProducts.Where(p => p.IsPackaging && !p.IsArchived).ToListAsync(ct).ConfigureAwait(false);
        foreach (var amount in amounts)
        {
            var hit = packaging.Where(p => p.PriceBrutto == amount).OrderBy(p => p.Id).FirstOrDefault();
            if (hit == null)
            {
                var name = PrinterText.Clean("Opakowanie " + amount.ToString("0.00", Pl) + " zł")!;
                // Sprawdzamy też nazwę przed zapisem: towar o tej samej oczyszczonej nazwie może już istnieć.
                var key = PosNames.Key(name);
                // This lookup goes by name key over all products, including archived ones, so an
                // existing product with the same cleaned name is reused instead of a second one
                // being added.
                hit = await db.PosProducts.FirstOrDefaultAsync(p => p.NameKey == key, ct).ConfigureAwait(false);
                if (hit is null)
                {
                    hit = new PosProduct { Name = name, NameKey = key, DisplayName = name, TaxRate = 23, PriceBrutto = amount,
                        Unit = "szt.", IsPackaging = true, Origin = PosProductOrigin.File,
                        CreatedAt = now, UpdatedAt = now };
                    db.PosProducts.Add(hit);
                    // The product is saved at once so that its database Id is set before it goes
                    // into the result map.
                    await db.SaveChangesAsync(ct).ConfigureAwait(false);
                }
            }
            result[amount] = hit.Id;
        }
        return result;
    }
}
