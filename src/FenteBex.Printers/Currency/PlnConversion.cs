using System.Globalization;

namespace FenteBex.Printers.Currency;

/// <summary>Paragon w innej walucie niż PLN albo bez kursu — nie może zostać wydrukowany.</summary>
public class PlnConversionException(string message) : Exception(message);

/// <summary>
/// Wspólna reguła przeliczania cen na złote: drukarka fiskalna drukuje tylko PLN, a brakującego
/// kursu nie zgadujemy.
/// </summary>
public static class PlnConversion
{
    /// <summary>Kod waluty w postaci kanonicznej (wielkie litery, bez spacji); pusty = PLN.</summary>
    public static string CurrencyCode(string? code)
    {
        var c = (code ?? "").Trim().ToUpperInvariant();
        return c is "" or "ZŁ" or "ZL" or "PLN" ? "PLN" : c;
    }

    public static bool IsPln(string? code) => CurrencyCode(code) == "PLN";

    /// <summary>Kurs z tekstu (kropka albo przecinek); null, gdy nieczytelny.</summary>
    public static decimal? ParseRate(string? text) =>
        decimal.TryParse((text ?? "").Trim().Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var rate) ? rate : null;

    /// <summary>
    /// Kurs waluty na PLN: 1 dla PLN, podany kurs dla innej waluty. Brak kursu albo kurs niedodatni
    /// to wyjątek — bez kursu paragonu nie da się przeliczyć.
    /// </summary>
    public static decimal Rate(string? foreignCode, decimal? rate, string source)
    {
        if (IsPln(foreignCode))
            return 1m;
        if (rate is not > 0)
            throw new PlnConversionException(
                $"Dokument z {source} jest w walucie {CurrencyCode(foreignCode)} bez kursu wymiany na PLN. Program drukuje tylko paragony przeliczone na PLN.");
        return rate.Value;
    }

    /// <summary>Cena jednostkowa w PLN, zaokrąglona do grosza.</summary>
    public static decimal UnitPrice(decimal price, decimal rate) =>
        Math.Round(price * rate, 2, MidpointRounding.AwayFromZero);
}
