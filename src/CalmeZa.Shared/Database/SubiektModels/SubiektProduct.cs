/*
 * Subiekt product record holding stock, ten indexed price levels and an extra stock amount stored
 * as text. The total quantities add the parsed extra stock to the stored quantities.
 * GetPriceByIndex maps a 1-based index onto Price1 to Price10.
 */
using System.Globalization;

namespace CalmeZa.Shared.Database.SubiektModels;

public class SubiektProduct
{
    public long Id { get; set; }
    
    public decimal WeightedAvgBuyPrice { get; set; }
    
    public decimal LastGoodsReceivingPrice { get; set; }
    public string? Key { get; set; }
    public string? Ean { get; set; }
    public string? Sku { get; set; }

    public decimal Qty { get; set; }
    public decimal TotalQty => Qty + this.AdditionalStockNumber;

    public decimal QtyWithoutReservations { get; set; }
    public decimal TotalQtyWithoutReservations => QtyWithoutReservations + this.AdditionalStockNumber;

    public decimal Price { get; set; }
    public decimal Price1 { get; set; }
    public decimal Price2 { get; set; }
    public decimal Price3 { get; set; }
    public decimal Price4 { get; set; }
    public decimal Price5 { get; set; }
    public decimal Price6 { get; set; }
    public decimal Price7 { get; set; }
    public decimal Price8 { get; set; }
    public decimal Price9 { get; set; }
    public decimal Price10 { get; set; }
    public decimal IaiMinimalPrice { get; set; }
    public string? Name { get; set; }
    public decimal WeightKilograms { get; set; }

    public decimal Vat { get; set; }

    public decimal Volume { get; set; }

    public bool ForWebshop { get; set; }

    /// <summary>Subiekt <c>tw_Rodzaj</c>: 8 = Zestaw (komplet tegoż towaru); integracja nie wprowadza nowych kompletów.</summary>
    public int Kind { get; set; }

    public bool IsSet => Kind == 8;

    public bool ForAuction { get; set; }

    public string? Location { get; set; }
    public string? AdditionalStock { get; set; }

    public string? AFKey { get; set; }

    
    /// <summary>
    /// Null gives 0. Commas become dots before an invariant parse, so "2,5" gives 2.5, while
    /// unparsable text such as "abc" gives 0 rather than an exception. With Qty 10 and "2,5",
    /// TotalQty is 12.5.
    /// </summary>
    public decimal AdditionalStockNumber
    {
        get
        {
            if (this.AdditionalStock == null)
                return 0m;

            return !decimal.TryParse(this.AdditionalStock.Replace(",", "."), CultureInfo.InvariantCulture, out var result) ? 0m : result;
        }
    }

    /// <summary>
    /// Checks only Price1 to Price10; Price and IaiMinimalPrice are not considered.
    /// </summary>
    public bool AllPricesAreZero
    {
        get
        {
            return Price1 == 0 && Price2 == 0 && Price3 == 0 && Price4 == 0 && Price5 == 0 &&
                   Price6 == 0 && Price7 == 0 && Price8 == 0 && Price9 == 0 && Price10 == 0;
        }
    }

    /// <summary>
    /// The index is 1-based: 1 returns Price1 and 10 returns Price10, while 0 or 11 throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public decimal GetPriceByIndex(int index)
    {
        switch (index)
        {
            case 1: return Price1;
            case 2: return Price2;
            case 3: return Price3;
            case 4: return Price4;
            case 5: return Price5;
            case 6: return Price6;
            case 7: return Price7;
            case 8: return Price8;
            case 9: return Price9;
            case 10: return Price10;
            default: throw new ArgumentOutOfRangeException(nameof(index), "Index must be between 1 and 10.");
        }
    }
}
