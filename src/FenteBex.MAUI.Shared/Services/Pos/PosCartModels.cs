using System;
using System.Collections.Generic;

namespace FenteBex.MAUI.Shared.Services.Pos;

/// <summary>
/// Linia koszyka.
/// </summary>
public sealed class PosCartLine
{
    /// <summary>
    /// Generated once per line instance, so two lines for the same product stay distinguishable.
    /// </summary>
    public Guid Key { get; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    /// <summary>
    /// Defaults to 23 and is a percentage, not a fraction.
    /// </summary>
    public decimal TaxRate { get; set; } = 23m;
    public decimal Quantity { get; set; } = 1m;
    public string Unit { get; set; } = "szt.";
    public int? ProductId { get; set; }
    public decimal UnitPrice { get; set; }
    public bool AllowFractionalQuantity { get; set; }
    /// <summary>
    /// Packaging lines are counted in PackagingTotal separately from goods.
    /// </summary>
    public bool IsPackaging { get; set; }
    public string? Sku { get; set; }
    public string? Ean { get; set; }
    public string? BaseName { get; set; }
    /// <summary>
    /// BaseName and BasePrice keep the values before modifiers, alongside Name and UnitPrice.
    /// </summary>
    public decimal? BasePrice { get; set; }
    public List<PosCartModifier> Modifiers { get; set; } = [];
    public PosDiscount? Discount { get; set; }
    public string? Note { get; set; }

    /// <summary>Wartość linii przed rabatem liniowym.</summary>
    public decimal Value => PosCartCalculator.LineValue(UnitPrice, Quantity);

    /// <summary>Kwota rabatu liniowego w zł.</summary>
    public decimal DiscountAmount => PosCartCalculator.LineDiscountAmount(this);

    /// <summary>Wartość linii po rabacie liniowym.</summary>
    public decimal ValueAfterDiscount => Value - DiscountAmount;
}

/// <summary>
/// Modyfikator przypisany do linii: wybrana grupa i opcja oraz nazwa i dopłata.
/// </summary>
public sealed record PosCartModifier(int GroupId, int OptionId, string Name, string? ShortName,
    decimal PriceDelta);

/// <summary>
/// Rabat pozycji albo paragonu: % lub kwota stała.
/// </summary>
public sealed class PosDiscount
{
    /// <summary>
    /// Value is read as a percentage in Percent mode and as an amount in the other mode.
    /// </summary>
    public PosDiscountMode Mode { get; set; } = PosDiscountMode.Percent;

    /// <summary>Wartość rabatu w trybie <see cref="Mode"/>.</summary>
    public decimal Value { get; set; }
    public string? Reason { get; set; }

    /// <summary>Wybrany preset rabatu.</summary>
    public int? PresetId { get; set; }

    /// <summary>Kto zatwierdził rabat.</summary>
    public int? ApprovedByUserId { get; set; }
    public string? ApprovedByName { get; set; }

    /// <summary>
    /// Shallow copy; all fields are value types or strings, so the clone shares no mutable state.
    /// </summary>
    public PosDiscount Clone() => (PosDiscount)MemberwiseClone();
}

/// <summary>
/// Koszyk w budowie.
/// </summary>
public sealed class PosCart
{
    /// <summary>Co znaczy <see cref="DiscountInput"/>: % ceny czy kwota stała.</summary>
    public PosDiscountMode DiscountMode { get; set; }

    /// <summary>Rabat paragonu wprowadzony w trybie <see cref="DiscountMode"/>.</summary>
    public decimal? DiscountInput { get; set; }

    /// <summary>
    /// The list itself cannot be replaced, only its contents changed.
    /// </summary>
    public List<PosCartLine> Lines { get; } = [];

    /// <summary>Forma płatności.</summary>
    public PosPayment Payment { get; set; }

    /// <summary>Gotówka otrzymana od kupującego, do wyliczenia reszty.</summary>
    public decimal? CashReceived { get; set; }

    public string? Nip { get; set; }
    public string? Email { get; set; }

    /// <summary>Czy paragon ma być wydrukowany na papierze.</summary>
    public bool Paper { get; set; }

    public string? Kid { get; set; }

    // Rabat paragonu.
    public string? DiscountReason { get; set; }
    public int? DiscountPresetId { get; set; }
    public int? DiscountApprovedByUserId { get; set; }
    public string? DiscountApprovedByName { get; set; }

    /// <summary>Kasjer przypisany do paragonu.</summary>
    public int? CashierUserId { get; set; }
    public string? CashierName { get; set; }
}

/// <summary>
/// Wynik kalkulacji koszyka.
/// </summary>
public sealed record PosTotals(decimal GoodsTotal, decimal PackagingTotal, decimal Discount,
    decimal ToPay, decimal? Change, int ItemCount)
{
    /// <summary>Suma rabatów liniowych w zł.</summary>
    public decimal LineDiscounts { get; init; }

    /// <summary>Rabat paragonu w zł.</summary>
    public decimal CartDiscount { get; init; }
}
