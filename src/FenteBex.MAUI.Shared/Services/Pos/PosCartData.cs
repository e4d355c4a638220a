/*
 * Turns an in-memory PosCart into a storable snapshot and back, so a parked sale comes back with
 * its lines, modifiers, discounts, approval data and receipt options. From and ToCart mirror each
 * other: any field copied one way must also be copied the other way, or it is lost when a cart is
 * parked and restored.
 */
using System.Linq;
using FenteBex.MAUI.Shared.Data;

namespace FenteBex.MAUI.Shared.Services.Pos;

// Parkowanie zapisuje niedokończoną transakcję kasjera; przywrócenie odtwarza ją bez ponownego wpisywania pozycji.
// Modyfikatory i rabaty są w modelu koszyka w pamięci – parkowanie je utrwala (PosParkedCartData).

/// <summary>Stan koszyka zapisany do magazynu.</summary>
public sealed class PosParkedCartData
{
    /// <summary>Pozycje w kolejności.</summary>
    public List<PosParkedLine> Lines { get; set; } = new();

    /// <summary>
    /// These are the cart-level discount settings, kept together with who approved them, so the
    /// restored cart carries the same approval.
    /// </summary>
    public PosDiscountMode DiscountMode { get; set; }
    public decimal? DiscountInput { get; set; }
    public string? DiscountReason { get; set; }
    public int? DiscountPresetId { get; set; }
    public int? DiscountApprovedByUserId { get; set; }
    public string? DiscountApprovedByName { get; set; }

    /// <summary>
    /// The payment method and receipt options chosen before parking, restored unchanged.
    /// </summary>
    public PosPayment Payment { get; set; }
    public string? Nip { get; set; }
    public string? Email { get; set; }
    public bool Paper { get; set; }

    /// <summary>
    /// Select keeps the line order. Modifiers gets a new list through ToList, so adding or removing
    /// modifiers on the live cart afterwards does not change the snapshot. Discount goes through
    /// Clone(), and a null discount stays null.
    /// </summary>
    public static PosParkedCartData From(PosCart cart) => new()
    {
        Lines = cart.Lines.Select(l => new PosParkedLine
        {
            ProductId = l.ProductId, Name = l.Name, TaxRate = l.TaxRate, UnitPrice = l.UnitPrice,
            Quantity = l.Quantity, Unit = l.Unit, AllowFractionalQuantity = l.AllowFractionalQuantity,
            IsPackaging = l.IsPackaging, Sku = l.Sku, Ean = l.Ean, BaseName = l.BaseName,
            BasePrice = l.BasePrice, Modifiers = l.Modifiers.ToList(), Discount = l.Discount?.Clone(), Note = l.Note
        }).ToList(),
        DiscountMode = cart.DiscountMode, DiscountInput = cart.DiscountInput, DiscountReason = cart.DiscountReason,
        DiscountPresetId = cart.DiscountPresetId, DiscountApprovedByUserId = cart.DiscountApprovedByUserId,
        DiscountApprovedByName = cart.DiscountApprovedByName,
        Payment = cart.Payment, Nip = cart.Nip, Email = cart.Email, Paper = cart.Paper
    };

    /// <summary>
    /// Sets the header fields in the initializer, then appends the lines in their stored order.
    /// </summary>
    public PosCart ToCart()
    {
        var cart = new PosCart
        {
            DiscountMode = DiscountMode, DiscountInput = DiscountInput, DiscountReason = DiscountReason,
            DiscountPresetId = DiscountPresetId, DiscountApprovedByUserId = DiscountApprovedByUserId,
            DiscountApprovedByName = DiscountApprovedByName,
            Payment = Payment, Nip = Nip, Email = Email, Paper = Paper
        };
        // This line mapping mirrors the one in From; a field added to PosCartLine belongs here, in
        // From and in PosParkedLine.
        cart.Lines.AddRange(Lines.Select(l => new PosCartLine
        {
            ProductId = l.ProductId, Name = l.Name, TaxRate = l.TaxRate, UnitPrice = l.UnitPrice,
            Quantity = l.Quantity, Unit = l.Unit, AllowFractionalQuantity = l.AllowFractionalQuantity,
            IsPackaging = l.IsPackaging, Sku = l.Sku, Ean = l.Ean, BaseName = l.BaseName,
            BasePrice = l.BasePrice, Modifiers = l.Modifiers.ToList(), Discount = l.Discount?.Clone(), Note = l.Note
        }));
        return cart;
    }
}

/// <summary>Pozycja parkowana – odpowiednik <see cref="PosCartLine"/>.</summary>
public sealed class PosParkedLine
{
    public int? ProductId { get; set; }
    public string Name { get; set; } = "";
    public decimal TaxRate { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal Quantity { get; set; }
    /// <summary>
    /// The "szt." default only applies to a line built without a Unit, because both mappings always
    /// set it from the source.
    /// </summary>
    public string Unit { get; set; } = "szt.";
    public bool AllowFractionalQuantity { get; set; }
    public bool IsPackaging { get; set; }
    public string? Sku { get; set; }
    public string? Ean { get; set; }
    public List<PosCartModifier> Modifiers { get; set; } = new();
    public string? BaseName { get; set; }
    public decimal? BasePrice { get; set; }
    public PosDiscount? Discount { get; set; }
    public string? Note { get; set; }
}
