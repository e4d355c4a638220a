/*
 * Defines the columns of the product sheet and of the „Dodatki” sheet, and the in-memory model an
 * import is built on. Each column entry pairs a key with its Polish header, the alternative header
 * names accepted for it, the help text and an example value. Target holds the values read from one
 * product row. RowPlan ties that Target to its PosImportRow and to an optional image source, and
 * decides from the row's matched product id whether the row creates or updates a product. Plan
 * gathers the row plans together with the modifier-group plans, and ExistingProduct carries a
 * catalog product alongside its codes, group names, category and deposit.
 */
using System.Globalization;
using FenteBex.MAUI.Shared.Data;
using MidaDex;
using Microsoft.EntityFrameworkCore;

namespace FenteBex.MAUI.Shared.Services.Pos;

/// <summary>
/// Importuje towary do kasy z pliku XLSX/CSV albo z paczki ZIP (arkusz + zdjęcia).
///
/// Dopasowanie: kod → EAN → nazwa znormalizowana. Import aktualizuje istniejące
/// towary i można go cofnąć przez 24 godziny.
/// </summary>
public sealed partial class PosImportService
{
    /// <summary>Tyle czasu od zapisu importu wolno go cofnąć.</summary>
    public static readonly TimeSpan UndoWindow = TimeSpan.FromHours(24);

    /// <summary>
    /// Kolumny arkusza towarów: nagłówek, rozpoznawane nazwy zastępcze, opis i przykładowa wartość.
    /// </summary>
    internal static readonly (Col Key, string Header, string[] Aliases, string Help, string Example)[] Columns =
    [
        (Col.Name, "Nazwa", ["name", "title", "nazwa towaru", "nazwa produktu", "item name", "towar", "produkt"],
            "Wymagana. Nazwa na paragonie (najwyżej tyle znaków, ile drukuje drukarka — dłuższa zostanie skrócona).",
            "Latte"),
        (Col.DisplayName, "Pełna nazwa", ["nazwa wyświetlana", "display name", "pełna nazwa towaru", "opis"],
            "Nie musisz wypełniać. Dłuższa nazwa na kafelku w kasie.",
            "Latte na mleku owsianym"),
        (Col.Price, "Cena brutto", ["price", "cena", "variant price", "cena sprzedaży", "cena detaliczna", "cena brutto zł"],
            "Cena w złotych, np. 14,00. Puste = kasjer wpisze cenę przy sprzedaży.",
            "14,00"),
        (Col.Vat, "VAT", ["stawka", "tax", "stawka vat", "ptu", "vat %"],
            "Wymagana dla nowych towarów: 23, 8, 5, 0 albo zw. Zmiana stawki istniejącego towaru — tylko gdy nie był dziś sprzedany.",
            "23"),
        (Col.Code, "Kod", ["symbol", "sku", "indeks", "kod towaru", "variant sku", "index"],
            "Twój kod towaru. Po nim program rozpoznaje towar przy kolejnym imporcie.",
            "LAT-01"),
        (Col.Ean, "EAN", ["barcode", "kod kreskowy", "variant barcode", "gtin", "kody kreskowe"],
            "Kod kreskowy z opakowania. Kilka kodów rozdziel średnikiem. Zera na początku zostają (komórka jako tekst).",
            "5901234123457"),
        (Col.Category, "Kategoria", ["category", "grupa", "grupa towarowa", "kategorie"],
            "Kafelki w kasie są pogrupowane według kategorii. Nowa kategoria powstanie sama. Puste = „Inne”.",
            "Kawa"),
        (Col.Color, "Kolor", ["color", "kolor kafelka"],
            "Kolor kafelka: nazwa (zielony, czerwony, niebieski, żółty, pomarańczowy, fioletowy, różowy, szary…) albo #rrggbb.",
            "zielony"),
        (Col.Image, "Zdjęcie", ["image", "image src", "zdjęcie główne", "foto", "obrazek", "zdjecie url", "image url"],
            "Adres zdjęcia (https://…) albo nazwa pliku z paczki ZIP (folder „zdjecia”). Bez tej kolumny program szuka pliku <Kod>.jpg albo <EAN>.jpg.",
            "latte.jpg"),
        (Col.Unit, "Jednostka", ["unit", "jm", "j.m.", "jednostka miary"],
            "szt., kg, l, m… Przy kg, l i m można sprzedawać ułamki (np. 0,5 kg).",
            "szt."),
        (Col.Deposit, "Kaucja", ["deposit", "opakowanie zwrotne", "butelka zwrotna"],
            "TAK = ten towar jest opakowaniem zwrotnym. Kwota (np. 0,50) = do towaru automatycznie dojdzie opakowanie za tyle złotych.",
            ""),
        (Col.Favorite, "Ulubiony", ["favorite", "ulubione", "favourite"],
            "TAK = kafelek w „★ Ulubione”.",
            "TAK"),
        (Col.Order, "Kolejność", ["order", "sort", "kolejnosc kafelka", "pozycja"],
            "Liczba — kolejność kafelka w kategorii (mniejsza = wcześniej).",
            "10"),
        (Col.Modifiers, "Dodatki", ["modifiers", "grupy dodatków", "modyfikatory"],
            "Nazwy grup dodatków rozdzielone średnikiem (grupy z arkusza „Dodatki” albo z programu).",
            "Rozmiar; Mleko"),
        (Col.VariantGroup, "Grupa wariantów", ["variant group", "handle", "warianty", "grupa wariantow towaru"],
            "Towary z tą samą grupą pokażą się jako jeden kafelek z wyborem (np. rozmiary).",
            ""),
        (Col.Active, "Aktywny", ["active", "aktywne", "widoczny"],
            "NIE = towar znika z kasy (zostaje w archiwum).",
            "TAK"),
    ];

    /// <summary>Kolumny arkusza „Dodatki" (grupy i ich opcje).</summary>
    internal static readonly (ModCol Key, string Header, string[] Aliases)[] ModifierColumns =
    [
        (ModCol.Group, "Grupa", ["grupa dodatków", "group"]),
        (ModCol.Required, "Wymagana", ["required", "wymagane"]),
        (ModCol.Min, "Min", ["najmniej", "minimum"]),
        (ModCol.Max, "Max", ["najwięcej", "maksimum"]),
        (ModCol.Option, "Opcja", ["option", "nazwa opcji"]),
        (ModCol.ShortName, "Krótka nazwa", ["na paragonie", "short name", "skrót"]),
        (ModCol.Price, "Dopłata", ["price", "cena", "dopłata zł"]),
        (ModCol.Default, "Domyślna", ["default", "domyślne"]),
    ];

    /// <summary>
    /// Polish culture, fetched once and shared by every member of the class; GetCultureInfo returns
    /// a cached, read-only instance.
    /// </summary>
    private static readonly CultureInfo Pl = CultureInfo.GetCultureInfo("pl-PL");

    /// <summary>Dopisuje do wiersza zmianę pola, gdy nowa wartość różni się od starej.</summary>
    private static void RecordChange(string pole, string? stara, string? nowa, PosImportRow row)
    {
        // Null and empty count as the same value, so going from null to "" records nothing. The
        // comparison is ordinal, so "latte" against "Latte" does record a change, and so does
        // "14,00" against "14.00".
        if (!string.Equals(stara ?? "", nowa ?? "", StringComparison.Ordinal))
            row.Changes.Add(new PosImportChange(pole, stara, nowa));
    }

    // ============================================================ model

    internal sealed class Target
    {
        /// <summary>
        /// Starts empty rather than null, so code reading it before assignment gets "".
        /// </summary>
        public string Name = "";
        public string DisplayName = "";
        /// <summary>
        /// Kept as a decimal, for example 23 or 8, instead of as the sheet text.
        /// </summary>
        public decimal TaxRate;
        public decimal Price;
        /// <summary>
        /// Kept separate from Price, because a Price of 0 cannot tell a product with no price apart
        /// from one that is free.
        /// </summary>
        public bool PriceAtSale;
        public string Sku;
        public string Ean;
        /// <summary>
        /// Null until a row lists more codes than one field can hold.
        /// </summary>
        public List<string>? ExtraCodes;
        public string CategoryName;
        public bool KeepCategory;
        public string Color;
        /// <summary>
        /// Defaults to the same unit the „Jednostka” column shows as its example, so rows without a
        /// unit still have one.
        /// </summary>
        public string Unit = "szt.";
        public bool AllowFractional;
        public bool IsPackaging;
        public decimal? DepositAmount;
        public bool IsFavorite;
        public int? SortOrder;
        /// <summary>
        /// Group names as the row gives them, still unresolved into actual groups.
        /// </summary>
        public List<string>? ModifierGroups;
        public string VariantGroup;
        /// <summary>Arkusz mówi „NIE” — towar znika z kasy.</summary>
        public bool IsArchived;
    }

    /// <summary>
    /// One planned row, with the sheet row that its messages and changes are written to.
    /// </summary>
    internal sealed class RowPlan
    {
        /// <summary>
        /// Marked required, so an object initializer that leaves out Row or Target does not
        /// compile.
        /// </summary>
        public required PosImportRow Row;
        public required Target Target;
        /// <summary>
        /// Where the image comes from, either an address or a ZIP entry; ImageFromZip tells which
        /// kind it is.
        /// </summary>
        public string? ImageSource;
        public bool ImageFromZip;
        /// <summary>Nazwa pliku zdjęcia z paczki ZIP.</summary>
        public string? ImageFileName;
        /// <summary>Numer wiersza w arkuszu — do komunikatów.</summary>
        public int RowNo => Row.RowNumber;
        /// <summary>Dopasowany towar z katalogu; null = nowy towar.</summary>
        public int? ExistingId => Row.ProductId;
        /// <summary>
        /// Worked out on every read, so it can never disagree with Row.ProductId. A ProductId of 42
        /// gives Update, and null gives Create.
        /// </summary>
        public PosImportMode Mode => ExistingId is null ? PosImportMode.Create : PosImportMode.Update;
    }

    /// <summary>
    /// A modifier group built from the „Dodatki” sheet, matched by Name against existing groups.
    /// </summary>
    internal sealed class GroupPlan
    {
        public required string Name;
        /// <summary>
        /// Null when no existing group was matched.
        /// </summary>
        public int? ExistingId;
        /// <summary>
        /// Shows whether the Input differs from the stored group.
        /// </summary>
        public bool Changed;
        /// <summary>
        /// The group definition, held in the form PosModifierGroupInput uses.
        /// </summary>
        public required PosModifierGroupInput Input;
    }

    /// <summary>
    /// Positional record holding both lists. Record equality compares the list references, not what
    /// the lists contain.
    /// </summary>
    internal sealed record Plan(
        List<RowPlan> Rows,
        List<GroupPlan> Groups);

    /// <summary>
    /// The catalog side of a match: the product together with its codes, modifier group names,
    /// category name and deposit, held side by side so they can be compared against a Target.
    /// </summary>
    private sealed record ExistingProduct(
        PosProduct Product,
        List<string> Codes,
        List<string> Groups,
        string Category,
        decimal? Deposit);
}
