/*
 * Applies the rules for receipts of the ZKPA series. A document number is recognised by its
 * prefix, and a ZK in a currency other than PLN is rejected with a message. The ZK id is read from
 * an order's extra field, where a bad value throws.
 */
namespace CalmeZa.Shared.Utilities;

public static class ZkReceiptSeries
{
    public const string Prefix = "ZKPA";
    public const string DocumentKind = "Paragon z serii ZKPA";

    /// <summary>
    /// The prefix match ignores case, and a null number gives false.
    /// </summary>
    public static bool Matches(string? fullNumber) =>
        fullNumber?.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase) ?? false;

    public static string? CurrencyError(string? zkCurrency, string? zkNumber)
    {
        // A null or blank currency becomes empty and is reported as "bez waluty". Only PLN, in any
        // letter case, passes.
        var currency = zkCurrency?.Trim() ?? "";
        if (currency.Equals("PLN", StringComparison.OrdinalIgnoreCase))
            return null;

        var shown = currency.Length > 0 ? currency : "bez waluty";
        return $"{DocumentKind}: {zkNumber?.Trim()} jest w walucie {shown}. " +
               "Paragon można wystawić tylko w PLN — nie wystawiam go.";
    }

    /// <summary>
    /// ID ZK z pola dodatkowego zamówienia: liczba całkowita >= 1. <c>null</c> = pole puste;
    /// każda inna wartość kończy się wyjątkiem.
    /// </summary>
    public static int? ZkIdFromOmsField(string? raw, long orderId)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // Values such as "0", "-5", "12a" or numbers beyond the int range fail this check and fall
        // through to the exception.
        if (int.TryParse(raw.Trim(), out var id) && id > 0) return id;
        throw new InvalidOperationException(
            $"{DocumentKind}: pole dodatkowe z ID ZK zamówienia {orderId} ma niepoprawną wartość '{raw.Trim()}'. Nie mogę wskazać ZK.");
    }
}
