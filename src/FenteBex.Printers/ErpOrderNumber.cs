using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace FenteBex.Printers;

/// <summary>
/// Numer zamówienia ERP odczytywany z uwag albo z podtytułu dokumentu.
/// </summary>
public static class ErpOrderNumber
{
    /// <summary>
    /// Surowy numer: z uwag (gdy włączone w ustawieniach) albo z podtytułu. Gdy ustawiony jest
    /// separator, numer jest ucinany przed jego pierwszym wystąpieniem i przycinany.
    /// </summary>
    public static string FromSource(FiscalUserSettings settings, string? notes, string? subtitle)
    {
        // With the notes option on, the subtitle is never used, even when the notes are empty.
        var rawSource = settings.ERPGetOrderNumberFromNotes ? notes : subtitle;
        var raw = rawSource ?? "";

        var separator = settings.ERPOrderNumberSeparator;
        if (string.IsNullOrEmpty(separator))
        {
            // Without a separator the raw text is returned untrimmed.
            return raw;
        }

        var cut = raw.IndexOf(separator, StringComparison.Ordinal);
        // The cut is at the first occurrence only, and the result is trimmed.
        return (cut < 0 ? raw : raw[..cut]).Trim();
    }

    /// <summary>
    /// Numer zamówienia dla paragonu. Usuwanie znaków niebędących cyframi (gdy włączone)
    /// następuje po ucięciu separatorem.
    /// </summary>
    public static string Resolve(FiscalUserSettings settings, string? notes, string? subtitle)
    {
        var number = FromSource(settings, notes, subtitle);
        if (settings.ERPStripNonNumericFromOrderNumber)
        {
            // Stripping runs after the separator cut, so digits after the separator never join the
            // number.
            number = Regex.Replace(number, "[^0-9]", "");
        }

        return number;
    }

    /// <summary>
    /// Numer zamówienia z klucza wiązania <c>"{numer}|{sprzedawca}"</c>: część przed '|'
    /// musi być dodatnią liczbą z 1-18 cyfr, inaczej wynik to false.
    /// </summary>
    public static bool TryGetBaseOrderId(string key, out long orderId)
    {
        orderId = 0;

        if (key == null)
        {
            return false;
        }

        var bar = key.IndexOf('|');
        // A key without '|' is read whole as the number.
        var raw = (bar < 0 ? key : key[..bar]).Trim();

        // Do 18 cyfr, by liczba zawsze mieściła się w long.
        if (raw.Length is < 1 or > 18 || raw.Any(ch => ch is < '0' or > '9'))
        {
            return false;
        }

        // Parse cannot fail here: 1 to 18 ASCII digits always fit in long.
        var number = long.Parse(raw, NumberStyles.None, CultureInfo.InvariantCulture);
        // This rejects an all-zero number such as "000".
        if (number <= 0)
        {
            return false;
        }

        orderId = number;
        return true;
    }
}
