/*
 * Guards that throw InvalidOperationException with a user-facing message before a sales document
 * is issued. One checks the item identifier required by the chosen lookup rule, one the shipping
 * SKU and one the custom field name. Each returns quietly when its value is present, and null or
 * whitespace counts as missing.
 */
using CalmeZa.Shared.UserInfo.SettingsEnums;

namespace CalmeZa.Shared.Utilities;
public static class ProductMappingValidation
{
    /// <summary>Wymaga identyfikatora pozycji zgodnego z wybraną zasadą mapowania; brak zgłasza wyjątek
    /// przed wystawieniem dokumentu.</summary>
    public static void RequireProductIdentifier(ProductLookupEnum lookup, string? sku, string? ean, string? productName = null)
    {
        // SKU and AF need a SKU, EAN needs an EAN, and the two combined modes accept either one.
        // Any other lookup value passes, so it is never rejected here.
        var ok = lookup switch
        {
            ProductLookupEnum.SKU or ProductLookupEnum.AF => !string.IsNullOrWhiteSpace(sku),
            ProductLookupEnum.EAN => !string.IsNullOrWhiteSpace(ean),
            ProductLookupEnum.SKU_EAN or ProductLookupEnum.EAN_SKU => !string.IsNullOrWhiteSpace(sku)
                                                                      || !string.IsNullOrWhiteSpace(ean),
            _ => true
        };
        if (ok) return;
        // Only failing modes reach this point, so the default arm names SKU for the plain SKU
        // mode. For SKU_EAN with both blank the message reads "SKU i EAN".
        var what = lookup switch
        {
            ProductLookupEnum.EAN => "EAN",
            ProductLookupEnum.AF => "SKU używane do mapowania na pole własne Subiekta",
            ProductLookupEnum.SKU_EAN or ProductLookupEnum.EAN_SKU => "SKU i EAN",
            _ => "SKU"
        };
        // A null product name appears as "bez nazwy" in the message.
        throw new InvalidOperationException(
            $"Pozycja „{productName ?? "bez nazwy"}”: puste {what}. Uzupełnij wybrany identyfikator przed wystawieniem dokumentu.");
    }

    /// <summary>Wymaga niepustego SKU transportu.</summary>
    public static void RequireShippingIdentifier(string? sku)
    {
        if (string.IsNullOrWhiteSpace(sku))
            throw new InvalidOperationException(
                "Puste SKU transportu. Uzupełnij mapowanie wybranej dostawy albo domyślne SKU transportu przed wystawieniem dokumentu.");
    }

    /// <summary>Wymaga wskazania pola własnego Subiekta, gdy wybrano mapowanie na to pole.</summary>
    public static void RequireAdditionalField(string? fieldName)
    {
        if (string.IsNullOrWhiteSpace(fieldName))
            throw new InvalidOperationException(
                "Wybrano mapowanie na pole własne Subiekta, ale nie wskazano pola. Uzupełnij konfigurację mapowania.");
    }
}
