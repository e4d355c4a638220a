using FenteBex.MAUI.Shared.Data;

namespace FenteBex.MAUI.Shared.Services.Pos;

/// <summary>Dane do zapisu produktu z ekranu edycji.</summary>
public sealed class PosProductInput
{
    public int? Id { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// New products default to a 23% tax rate and the "szt." unit.
    /// </summary>
    public decimal TaxRate { get; set; } = 23m;
    public decimal PriceBrutto { get; set; }
    public string Unit { get; set; } = "szt.";
    public bool AllowFractionalQuantity { get; set; }
    public string? Sku { get; set; }
    public string? Ean { get; set; }
    public bool IsPackaging { get; set; }
    public bool IsFavorite { get; set; }

    // Kafelek POS
    public string? DisplayName { get; set; }
    public int? CategoryId { get; set; }
    public string? Color { get; set; }
    public int? SortOrder { get; set; }
    public string? VariantGroup { get; set; }
    /// <summary>
    /// Kept separate from PriceBrutto, which is still copied and saved as given.
    /// </summary>
    public bool PriceAtSale { get; set; }
    /// <summary>Kaucja zwracana przy sprzedaży (null = brak).</summary>
    public int? DepositProductId { get; set; }
    /// <summary>Plik zdjęcia w magazynie zdjęć — do podglądu; zdjęcie zapisuje się osobno.</summary>
    public string? ImagePath { get; set; }

    /// <summary>Lista kodów dodatkowych (null = nie ruszaj istniejących; pusta = usuń wszystkie).</summary>
    public List<string>? ExtraCodes { get; set; }
    /// <summary>Lista grup modyfikatorów (null = nie ruszaj).</summary>
    public List<int>? ModifierGroupIds { get; set; }

    /// <summary>Z istniejącego produktu.</summary>
    public static PosProductInput From(PosProduct p) => new()
    {
        Id = p.Id, Name = p.Name, TaxRate = p.TaxRate, PriceBrutto = p.PriceBrutto,
        Unit = p.Unit, AllowFractionalQuantity = p.AllowFractionalQuantity,
        Sku = p.Sku, Ean = p.Ean, IsPackaging = p.IsPackaging, IsFavorite = p.IsFavorite,
        DisplayName = p.DisplayName, CategoryId = p.CategoryId, Color = p.Color,
        SortOrder = p.SortOrder, VariantGroup = p.VariantGroup,
        PriceAtSale = p.PriceAtSale, DepositProductId = p.DepositProductId, ImagePath = p.ImagePath,
        ExtraCodes = p.Codes.Count > 0 ? p.Codes.Select(c => c.Code).ToList() : null,
        ModifierGroupIds = p.ModifierGroups.Count > 0
            ? p.ModifierGroups.OrderBy(g => g.SortOrder).Select(g => g.GroupId).ToList()
            : null
    };
}

/// <summary>Wynik zapisu produktu POS. Product == null = błąd, komunikat w Error.</summary>
public sealed record PosSaveResult(PosProduct? Product, string? Error)
{
    /// <summary>
    /// Success is decided only by Product being set, so Error is not checked here.
    /// </summary>
    public bool Ok => Product != null;
}

/// <summary>Kafelek na ekranie POS: pojedynczy artykuł (Kawa 10 zł) lub grupa wariantów (Piwo → 9/14/18).</summary>
public sealed record PosTile(
    PosProduct Product,
    string? VariantGroup,
    IReadOnlyList<PosProduct> Variants,
    bool HasModifiers)
{
    /// <summary>
    /// Any non-null group name, even an empty string, makes this a group tile.
    /// </summary>
    public bool IsVariantGroup => VariantGroup != null;
    /// <summary>
    /// The group name wins over the product's own name; a blank or whitespace DisplayName falls
    /// back to Name.
    /// </summary>
    public string Title => VariantGroup ?? (!string.IsNullOrWhiteSpace(Product.DisplayName) ? Product.DisplayName! : Product.Name);
    /// <summary>
    /// With a variant group, the tile shows the cheapest variant, e.g. variants at 9, 14 and 18
    /// give 9; Min throws on an empty Variants list, so a group tile must hold at least one
    /// variant.
    /// </summary>
    public decimal PriceFrom => IsVariantGroup ? Variants.Min(v => v.PriceBrutto) : Product.PriceBrutto;
}
