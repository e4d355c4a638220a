using System.Text.Json.Serialization;
using FenteBex.MAUI.Shared.Data;

namespace FenteBex.MAUI.Shared.Services.Pos;

/// <summary>
/// Modifikator stavke u korpi — grupa, opcija, naziv i promena cene.
/// </summary>
public sealed record PosCartModifier(
    int GroupId,
    int OptionId,
    string Name,
    string ShortName,
    decimal PriceDelta);

/// <summary>
/// Stavka popusta u korpi POS-a.
/// </summary>
public sealed class PosDiscount
{
    public PosDiscountType Type { get; set; }

    public decimal Value { get; set; }

    public decimal FlatAmount { get; set; }

    public decimal Amount { get; set; }

    /// <summary>
    /// Defaults to "Popust" so a discount created without a name still has a label.
    /// </summary>
    public string Name { get; set; } = "Popust";

    /// <summary>
    /// Nullable, so a discount may exist without any line id; check for null before using it.
    /// </summary>
    public int? DiscountLineId { get; set; }

    public string? WhyComment { get; set; }
}
