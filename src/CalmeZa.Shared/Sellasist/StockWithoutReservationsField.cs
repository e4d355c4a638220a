using CalmeZa.Shared.Sellasist.Models;
using CalmeZa.Shared.UserInfo;

namespace CalmeZa.Shared.Sellasist;

/// <summary>
/// Stan bez rezerwacji wysyłany do skonfigurowanego pola dodatkowego produktu w sklepie.
/// </summary>
public static class StockWithoutReservationsField
{
    public const int MaxListed = 20;

    /// <summary>Dla każdej reguły, której zakres (From–To) obejmuje bieżącą ilość, dodaje jej korektę.</summary>
    public static decimal ApplyRangeAdjustments(decimal qty, System.Collections.Generic.IEnumerable<StockRangeAdjustment> rules)
    {
        // Null rules leave the quantity unchanged, as does an empty list.
        if (rules is null) return qty;
        // Rules apply in order, and each one tests the quantity already adjusted by earlier rules,
        // so overlapping ranges chain: 5 with [0–10, +3] then [6–9, −1] gives 7.
        foreach (var rule in rules)
            if (qty >= rule.From && qty <= rule.To) qty += rule.Adjustment;
        return qty;
    }

    /// <summary>
    /// Uses invariant culture and at most three decimals, so 12.5 becomes "12.5" and 3.0 becomes
    /// "3".
    /// </summary>
    public static string Format(decimal value) =>
        value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Czy wartość pozycji wymaga wysyłki: skonfigurowane pole, nie wariant, produkt znany, wartość inna niż wysłana.</summary>
    public static bool ShouldSend(int fieldId, bool isSet, long variantId, long productId, decimal value,
        System.Collections.Generic.IReadOnlyDictionary<long, decimal> lastSent) =>
        fieldId > 0 && !isSet && variantId <= 0 && productId > 0
        && !(lastSent.TryGetValue(productId, out var prev) && prev == value);

    /// <summary>Odpowiedź bulku → produkty, których wpis konfigurowanego pola został odrzucony
    /// (błąd pozycji albo ostrzeżenia z field_id = pole); klucz = product_id.</summary>
    public static Dictionary<long, string> RejectedProducts(
        IEnumerable<SellasistProductsBulkLine> lines, int fieldId)
    {
        var rejected = new Dictionary<long, string>();
        foreach (var line in lines)
        {
            // Lines without a positive product id cannot be keyed, so they are skipped.
            if (!line.ProductId.HasValue || line.ProductId.Value <= 0) continue;
            // A line error takes the line message. A later line for the same product overwrites
            // the earlier entry.
            if (line.IsError)
                rejected[line.ProductId.Value] = line.Message;
            else
            {
                // Only warnings for the configured field count as rejections; warnings on other
                // fields are ignored.
                var warning = line.Warnings.FirstOrDefault(w => w.FieldId == fieldId);
                if (warning is not null)
                    rejected[line.ProductId.Value] = warning.Message ?? line.Message;
            }
        }
        return rejected;
    }

    /// <summary>Komunikat do logu dla produktów, których wpisy pola nie zostały przyjęte; null gdy wszystkie przyjęte.</summary>
    public static string? RejectionMessage(int fieldId, IReadOnlyList<string> rejectedKeys, string? shopMessage)
    {
        if (rejectedKeys.Count == 0) return null;
        // At most MaxListed keys are named, so 25 keys list 20 and add " oraz 5 innych".
        var listed = string.Join(", ", rejectedKeys.Take(MaxListed));
        var extra = rejectedKeys.Count > MaxListed ? $" oraz {rejectedKeys.Count - MaxListed} innych" : "";
        var detail = string.IsNullOrWhiteSpace(shopMessage) ? "" : " Odpowiedź sklepu: " + shopMessage.Trim();
        return $"Sklep nie przyjął stanu bez rezerwacji w polu dodatkowym {fieldId} " +
               $"dla {rejectedKeys.Count} produktów: {listed}{extra}.{detail}";
    }
}
