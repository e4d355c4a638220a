/*
 * Decides whether a stock push may carry a warehouse location and builds variant bulk lines that
 * include it only when UpdateLocationInOMS is on.
 */
using CalmeZa.Shared.Sellasist.Models;
using CalmeZa.Shared.UserInfo;

namespace CalmeZa.Shared.Sellasist;

/// <summary>
/// Lokalizacja magazynowa wysyłana do sklepu razem ze stanem — tylko przy włączonym UpdateLocationInOMS.
/// </summary>
public static class ShopLocation
{
    /// <summary>
    /// Example: setting on, not a set, productId 0 and variantId 5 gives true; both ids at 0 gives
    /// false.
    /// </summary>
    public static bool Applies(UserInfo.UserSettings s, long productId, long variantId, bool isSet) =>
        s.UpdateLocationInOMS && !isSet && (productId > 0 || variantId > 0);

    /// <summary>
    /// CatalogNumber takes Symbol, falling back to the variant's CatalogNumber when Symbol is null
    /// or empty.
    /// </summary>
    public static SellasistProductBulk VariantLine(SellasistVariant v, UserSettings s) =>
        new()
        {
            VariantId = v.Id,
            Quantity = v.Quantity,
            Ean = v.Ean,
            Symbol = v.CatalogNumber,
            CatalogNumber = string.IsNullOrEmpty(v.Symbol) ? v.CatalogNumber : v.Symbol,
            Price = v.Price,
            PricePromo = v.PricePromo,
            Volume = v.Volume,
            Location = s.UpdateLocationInOMS ? v.Location : null
        };
}
