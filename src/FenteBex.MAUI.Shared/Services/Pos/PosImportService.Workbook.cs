/*
 * Builds, exports and reads the spreadsheet workbooks used for bulk POS product import. The
 * template and the export both produce rows as dictionaries keyed by column header, and
 * WriteWorkbook saves them as three sheets: products, modifier options and an instructions sheet
 * built from Columns. The products sheet lists each product's modifier groups by name, separated
 * by "; ". Reading matches sheet names by PosImportText.HeaderKey and returns PosImportSheet
 * objects, with CSV decoded using a detected encoding and separator.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FenteBex.MAUI.Shared.Data;
using MiniExcelLibs;
using MiniExcelLibs.Csv;
using Microsoft.EntityFrameworkCore;

namespace FenteBex.MAUI.Shared.Services.Pos;

public sealed partial class PosImportService
{
    // ───── szablon ─────

    /// <summary>Szablon z przykładowymi pozycjami i opcjami menu.</summary>
    public static void WriteTemplate(Stream output)
    {
        // Three sample products show different cases: one with modifier groups, one with EAN and
        // deposit, and one sold in kg with an empty sort order. The ModifiersSheet column names
        // groups that must match the Grupa values in the modifiers list below.
        var products = new List<Dictionary<string, object?>>
        {
            Row(("Nazwa", "Latte"), ("Pełna nazwa", "Latte"),
                ("Cena brutto", 14m), ("VAT", "23"), ("Kod", "LAT-01"),
                ("EAN", ""), ("Kategoria", "Kawa"), ("Kolor", "zielony"),
                ("Zdjęcie", ""), ("Jednostka", "szt."), ("Kaucja", ""),
                ("Ulubiony", "TAK"), ("Kolejność", 10), (ModifiersSheet, "Rozmiar; Mleko"),
                ("Grupa wariantów", ""), ("Aktywny", "TAK")),
            Row(("Nazwa", "Woda 0,5l"), ("Pełna nazwa", "Woda mineralna 0,5 l"),
                ("Cena brutto", 4.5m), ("VAT", "8"), ("Kod", "WOD-05"),
                ("EAN", "5901234123457"), ("Kategoria", "Napoje"), ("Kolor", ""),
                ("Zdjęcie", ""), ("Jednostka", "szt."), ("Kaucja", "0,50"),
                ("Ulubiony", ""), ("Kolejność", 20), (ModifiersSheet, ""),
                ("Grupa wariantów", ""), ("Aktywny", "TAK")),
            Row(("Nazwa", "Ser na wagę"), ("Pełna nazwa", ""),
                ("Cena brutto", 39.9m), ("VAT", "5"), ("Kod", "SER-01"),
                ("EAN", ""), ("Kategoria", "Sklep"), ("Kolor", ""),
                ("Zdjęcie", ""), ("Jednostka", "kg"), ("Kaucja", ""),
                ("Ulubiony", ""), ("Kolejność", ""), (ModifiersSheet, ""),
                ("Grupa wariantów", ""), ("Aktywny", "TAK")),
        };
        // One row per option, so group settings (required, min 1, max 1) repeat on every row of
        // the same group, and "TAK" in Domyślna marks that group's default option.
        var modifiers = new List<Dictionary<string, object?>>
        {
            ModRow("Rozmiar", "TAK", 1, 1, "Małe", "małe", -2m, ""),
            ModRow("Rozmiar", "TAK", 1, 1, "Średnie", "", 0m, "TAK"),
            ModRow("Rozmiar", "TAK", 1, 1, "Duże", "duże", 2m, ""),
            ModRow("Mleko", "TAK", 1, 1, "Krowie", "", 0m, "TAK"),
            ModRow("Mleko", "TAK", 1, 1, "Owsiane", "owsiane", 2m, ""),
        };
        WriteWorkbook(output, products, modifiers);
    }

    /// <summary>
    /// Uses the indexer instead of Add, so a repeated header keeps its last value instead of
    /// throwing.
    /// </summary>
    private static Dictionary<string, object?> Row(params (string, object?)[] cells)
    {
        var d = new Dictionary<string, object?>();
        foreach (var (k, v) in cells) d[k] = v;
        return d;
    }

    /// <summary>
    /// The order of pairs here sets the column order of each modifiers row.
    /// </summary>
    private static Dictionary<string, object?> ModRow(string group, string required, int min, int max,
        string option, string shortName, decimal price, string isDefault)
        => Row(("Grupa", group), ("Wymagana", required), ("Min", min), ("Max", max), ("Opcja", option),
            ("Krótka nazwa", shortName), ("Dopłata", price), ("Domyślna", isDefault));

    /// <summary>Zapisuje skoroszyt: arkusz „Towary", „Dodatki" i opisowe „Instrukcja".</summary>
    private static void WriteWorkbook(Stream output, List<Dictionary<string, object?>> products,
        List<Dictionary<string, object?>> modifiers)
    {
        // A sheet with no rows gets one row holding every header from Columns or ModifierColumns
        // with null values, which gives the saved sheet its header names.
        if (products.Count == 0)
            products.Add(Columns.ToDictionary(c => c.Header, _ => (object?)null));
        if (modifiers.Count == 0)
            modifiers.Add(ModifierColumns.ToDictionary(c => c.Header, _ => (object?)null));

        // One instruction row per product column, then a blank spacer row and fixed rows with
        // general rules.
        var instructions = Columns.Select(c => Row(
            ("Kolumna", c.Header), ("Co wpisać", c.Help), ("Przykład", c.Example))).ToList();
        instructions.Add(Row(("Kolumna", ""), ("Co wpisać", ""), ("Przykład", "")));
        instructions.Add(Row(("Kolumna", "Zasady"),
            ("Co wpisać", "Kolejność kolumn dowolna. Pusta komórka = bez zmiany, „-” = wyczyść. Program rozpoznaje towar po kodzie, potem po EAN, potem po nazwie."),
            ("Przykład", "")));
        instructions.Add(Row(("Kolumna", "Zasady"),
            ("Co wpisać", "Przed zapisem zobaczysz podgląd: nowe, zmienione, bez zmian i błędy. Ostatni import można cofnąć przez 24 godziny."),
            ("Przykład", "")));
        instructions.Add(Row(("Kolumna", "Zdjęcia"),
            ("Co wpisać", "Spakuj ten plik razem z folderem „zdjecia” do jednego pliku ZIP i wgraj ZIP."),
            ("Przykład", "zdjecia/latte.jpg")));
        instructions.Add(Row(("Kolumna", ModifiersSheet),
            ("Co wpisać", "Arkusz „Dodatki”: jedna opcja w wierszu (Grupa, Wymagana TAK/NIE, Min, Max, Opcja, Krótka nazwa na paragon, Dopłata, Domyślna TAK)."),
            ("Przykład", "Mleko | TAK | 1 | 1 | Owsiane | owsiane | 2,00")));

        var sheets = new Dictionary<string, object?>
        {
            [ProductsSheet] = products,
            [ModifiersSheet] = modifiers,
            [InstructionSheet] = instructions,
        };
        // printHeader writes the dictionary keys as each sheet's first row; the outer dictionary
        // keys become the sheet names.
        MiniExcel.SaveAs(output, sheets, printHeader: true);
    }

    // ───── eksport ─────

    private async Task<(List<Dictionary<string, object?>> products, List<Dictionary<string, object?>> modifiers)> ExportRowsAsync(
        bool includeArchived, bool imageFileNames, CancellationToken ct)
    {
        // A fresh context per call, disposed when the method returns.
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var pq = db.PosProducts.AsNoTracking()
            .Include(p => p.Codes)
            .Include(p => p.ModifierGroups);
        // Archived products are filtered in the database query unless includeArchived is set.
        IQueryable<PosProduct> q = includeArchived ? pq : pq.Where(x => !x.IsArchived);
        // Sorting runs in memory after loading, so the culture-aware, case-insensitive name
        // comparer can be used; archived products go last because false sorts before true.
        var products = (await q.ToListAsync(ct))
            .OrderBy(x => x.IsArchived).ThenBy(x => x.SortOrder).ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        var categories = await db.PosCategories.AsNoTracking().ToDictionaryAsync(c => c.Id, c => c.Name, ct);
        var groups = await db.PosModifierGroups.AsNoTracking().Include(g => g.Options).ToListAsync(ct);
        var groupNames = groups.ToDictionary(g => g.Id, g => g.Name);
        // Maps each packaging product's id to its gross price, so a product's deposit can be
        // written as an amount instead of an id.
        var deposits = await db.PosProducts.AsNoTracking().Where(p => p.IsPackaging)
            .ToDictionaryAsync(p => p.Id, p => p.PriceBrutto, ct);

        // Cells follow the import format. Pełna nazwa is empty when it equals Nazwa, and price is
        // null when the product is priced at sale with price 0. EAN joins the main EAN and extra
        // codes with "; " and skips empty ones. Zdjęcie holds the stored image path only when
        // images.GetPath finds it, otherwise the image URL. Kaucja is "TAK" for packaging itself,
        // or the deposit product's price with pattern 0.00. Group ids with no matching group are
        // dropped.
        var productRows = products.Select(p => Row(
                ("Nazwa", p.Name),
                ("Pełna nazwa", p.DisplayName == p.Name ? "" : p.DisplayName),
                ("Cena brutto", p.PriceAtSale && p.PriceBrutto == 0 ? null : (object?)p.PriceBrutto),
                ("VAT", VatText(p.TaxRate)),
                ("Kod", p.Sku ?? ""),
                ("EAN", string.Join("; ", new[] { p.Ean }.Concat(p.Codes.Select(c => c.Code)).Where(c => !string.IsNullOrEmpty(c)))),
                ("Kategoria", p.CategoryId is int cid && categories.TryGetValue(cid, out var cn) ? cn : ""),
                ("Kolor", p.Color ?? ""),
                ("Zdjęcie", imageFileNames ? (images.GetPath(p.ImagePath) is not null ? p.ImagePath : "") : (p.ImageUrl ?? "")),
                ("Jednostka", p.Unit),
                ("Kaucja", p.IsPackaging ? "TAK" : p.DepositProductId is int did && deposits.TryGetValue(did, out var dep) ? dep.ToString("0.00", Pl) : ""),
                ("Ulubiony", p.IsFavorite ? "TAK" : ""),
                ("Kolejność", p.SortOrder),
                (ModifiersSheet, string.Join("; ", p.ModifierGroups.OrderBy(m => m.SortOrder)
                    .Select(m => groupNames.GetValueOrDefault(m.GroupId)).Where(n => n != null))),
                ("Grupa wariantów", p.VariantGroup ?? ""),
                ("Aktywny", p.IsArchived ? "NIE" : "TAK"))).ToList();

        // Flattens groups into one row per option, ordered by group then option; a group with no
        // options yields no rows.
        var modifierRows = groups.OrderBy(g => g.SortOrder).SelectMany(g => g.Options
            .OrderBy(o => o.SortOrder)
            .Select(o => ModRow(g.Name, g.Required ? "TAK" : "NIE", g.Min, g.Max, o.Name, o.ShortName, o.PriceDelta, o.IsDefault ? "TAK" : ""))).ToList();
        return (productRows, modifierRows);
    }

    /// <summary>
    /// A rate of -1 is written as "zw". Other rates are written without decimals under the
    /// invariant culture, e.g. 23 gives "23".
    /// </summary>
    private static string VatText(decimal rate) => rate == -1 ? "zw" : rate.ToString("0", CultureInfo.InvariantCulture);

    // ───── odczyt pliku ─────

    /// <summary>Towary + (opcjonalnie) dodatki z pliku (t.j. arkusz <see cref="ProductsSheet"/> i <see cref="ModifiersSheet"/>).</summary>
    private static (PosImportSheet? products, PosImportSheet? modifiers) ReadXlsx(byte[] data, List<string> errors)
    {
        // A read-only stream over the uploaded bytes, reused for every read below.
        using var ms = new MemoryStream(data, false);
        var names = MiniExcel.GetSheetNames(ms);
        // GetSheetNames consumes the stream, so it is rewound before reading a sheet.
        ms.Position = 0;
        // Prefers the sheet whose normalized name matches ProductsSheet. Otherwise it takes the
        // first sheet that is neither the instructions nor the modifiers sheet, so a renamed
        // products sheet is still found.
        var productsName = names.FirstOrDefault(n => PosImportText.HeaderKey(n) == PosImportText.HeaderKey(ProductsSheet))
                           ?? names.FirstOrDefault(n => PosImportText.HeaderKey(n) != PosImportText.HeaderKey(InstructionSheet)
                                                        && PosImportText.HeaderKey(n) != PosImportText.HeaderKey(ModifiersSheet));
        // With no products sheet, the error is recorded and both results are null.
        if (productsName is null) { errors.Add("W pliku nie ma arkusza z towarami."); return (null, null); }
        PosImportSheet productSheet = ReadSheet(ms, productsName, ExcelType.XLSX, null);
        PosImportSheet? mods = null;
        // The modifiers sheet is optional; mods stays null when it is absent.
        var modifiersName = names.FirstOrDefault(n => PosImportText.HeaderKey(n) == PosImportText.HeaderKey(ModifiersSheet));
        if (modifiersName is not null)
        {
            // The products read moved the stream position, so it is rewound again.
            ms.Position = 0;
            mods = ReadSheet(ms, modifiersName, ExcelType.XLSX, null);
        }
        return (productSheet, mods);
    }

    /// <summary>
    /// Plik CSV: separator i kodowanie rozpoznawane z zawartości pliku.
    /// </summary>
    internal static PosImportSheet ReadCsv(byte[] data)
    {
        var encoding = PosImportText.DetectEncoding(data);
        // The decoded text is used only to detect the separator; a leading BOM is stripped so it
        // does not affect detection.
        var text = encoding.GetString(data).TrimStart('\uFEFF');
        var separator = PosImportText.DetectSeparator(text);
        var cfg = new CsvConfiguration
        {
            Seperator = separator,
            StreamReaderFunc = s => new StreamReader(s, encoding, true),
        };
        // ReadSheet gets the raw bytes, not the decoded text; CSV has no sheet name, so null is
        // passed.
        using var ms = new MemoryStream(data, false);
        return ReadSheet(ms, null, ExcelType.CSV, cfg);
    }
}
