using System.Globalization;
using System.Text;
using FenteBex.Printers;

namespace FenteBex.MAUI.Shared.Services.Pos;

/// <summary>
/// Narzędzia do importu i eksportu towarów — parsowanie wartości z
/// pliku, klucze nagłówków kolumn, formatowanie komórek, rozpoznawanie
/// kodowania i separatora CSV.
/// </summary>
public static class PosImportText
{
    static readonly CultureInfo Pl = CultureInfo.GetCultureInfo("pl-PL");

    /// <summary>Czy nazwa pliku wygląda na obrazek (po rozszerzeniu).</summary>
    public static bool IsImageFile(string name) =>
        name.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)
        || name.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase)
        || name.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
        || name.EndsWith(".webp", StringComparison.OrdinalIgnoreCase)
        || name.EndsWith(".gif", StringComparison.OrdinalIgnoreCase);

    /// <summary>Klucz porównania nagłówków: bez wielkich/małych liter, polskich znaków i
    /// wszystkiego poza literami/cyframi. Odporny na "EAN kod" / "SKU / indeks" itp.</summary>
    public static string HeaderKey(string header)
    {
        var folded = PosCatalogService.Fold(header);
        var sb = new StringBuilder(folded.Length);
        foreach (var c in folded)
        {
            // Removing spaces and punctuation after folding makes "SKU / indeks" and "skuindeks"
            // produce the same key.
            if (char.IsLetterOrDigit(c))
                sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>Tekst komórki oczyszczony jak na paragonie (<see cref="PrinterText.Clean"/>); pusta komórka = null.</summary>
    public static string? Clean(string? text)
    {
        var clean = PrinterText.Clean(text ?? "");
        return clean.Length == 0 ? null : clean;
    }

    /// <summary>Kwota z komórki (np. „2,50 zł”) zaokrąglona do groszy; pusta albo nieczytelna = null.</summary>
    public static decimal? ParseMoney(string? text) =>
        TryParseDecimal(text ?? "", out var value) ? Math.Round(value, 2, MidpointRounding.AwayFromZero) : null;

    /// <summary>
    /// Liczba z pliku CSV/XLSX w różnych formatach: "1 234,56", "1.234,56", "1234,56",
    /// "1234.5"; "zł"/"PLN", znak %, spacje i apostrofy są usuwane.
    /// </summary>
    public static bool TryParseDecimal(string text, out decimal value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(text))
            return false;
        var t = text.Replace("zł", "", StringComparison.OrdinalIgnoreCase)
            .Replace("PLN", "", StringComparison.OrdinalIgnoreCase)
            .Replace("%", "")
            .Replace(" ", "")
            .Replace(" ", "")
            .Replace("'", "")
            .Trim();
        if (t.Length == 0)
            return false;
        var comma = t.LastIndexOf(',');
        var dot = t.LastIndexOf('.');
        // When both marks are present, the one that appears last is the decimal separator.
        // "1.234,56" and "1,234.56" both become 1234.56.
        if (comma >= 0 && dot >= 0)
        {
            var decimalSep = comma > dot ? ',' : '.';
            var groupSep = decimalSep == ',' ? '.' : ',';
            t = t.Replace(groupSep.ToString(), "").Replace(decimalSep, '.');
        }
        else if (comma >= 0)
        {
            // With only commas, a single comma is read as the decimal mark, so "1,234" gives
            // 1.234. Several commas are rejected, not taken as grouping.
            if (t.Count(c => c == ',') > 1)
                return false;
            t = t.Replace(',', '.');
        }
        else if (t.Count(c => c == '.') > 1)
            return false;
        // No thousands flag is allowed, because grouping marks must already be stripped above.
        return decimal.TryParse(t, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Kod stawki w pliku — litery PTU (A/B/C/D), "zw"/"zwolniona"/"E",
    /// procenty ("23", "23%", "23.0") lub ułamek ("0,23"). Zwraca
    /// wartość w % (np. 8 → 8%, 23 → 23%); -1
    /// oznacza zwolnienie; null = nierozpoznane.
    /// </summary>
    public static decimal? ParseVat(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;
        // The trailing dot is trimmed so "23." and "zw." match.
        var t = text.Trim().TrimEnd('.').ToUpperInvariant();
        switch (t)
        {
            case "ZW":
            case "ZW%":
            case "ZWOLNIONA":
            case "E":
                return -1m;
            case "A":
                return 23m;
            case "B":
                return 8m;
            case "C":
                return 5m;
            case "D":
                return 0m;
        }
        // The digit "0" falls through to here and yields 0, the same as "D".
        if (!TryParseDecimal(t, out var v))
            return null;
        // Ułamek (np. 0,23) zamieniamy na procenty.
        if (v == 0.05m || v == 0.08m || v == 0.23m)
            v *= 100m;
        return v is 0m or 5m or 8m or 23m ? v : null;
    }

    /// <summary>"tak"/"nie"-owe wartości flag z pliku, po polsku i po angielsku.</summary>
    public static bool? ParseBool(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;
        return text.Trim().ToLowerInvariant() switch
        {
            "tak" or "yes" or "true" or "prawda" or "1" or "t" or "x" or "y" => true,
            "nie" or "no" or "false" or "falsz" or "fałsz" or "0" or "n" => false,
            _ => null,
        };
    }

    /// <summary>
    /// Kody EAN rozdzielone średnikiem, przecinkiem, pionową kreską albo
    /// białymi znakami (jedno pole "ean" z listą kodów).
    /// Puste wpisy i powtórzenia odsiane.
    /// </summary>
    public static List<string> SplitCodes(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return new List<string>();
        // Splitting on ',' means codes can never contain a comma. Duplicates are compared exactly,
        // with no normalisation of leading zeros.
        return text.Split(new[] { ';', ',', '|', ' ', '\n', '\r', '\t' },
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Sprawdzenie cyfry kontrolnej EAN-8/12/13/14.
    /// true = poprawny, false = błędny, null = nie jest EAN-owym (długość/cyfry).
    /// </summary>
    public static bool? EanChecksumOk(string code)
    {
        if (!code.All(char.IsAsciiDigit)
            || code.Length is not (8 or 12 or 13 or 14))
            return null;
        int sum = 0;
        // Weights run from the digit just left of the check digit, alternating 3,1 leftward. For
        // 12345670 the weighted sum is 7·3+6+5·3+4+3·3+2+1·3 = 60, so the check digit is (10−0)%10
        // = 0.
        for (int n = 0; n < code.Length - 1; n++)
        {
            int from = code.Length - 2 - n;
            int d = code[from] - '0';
            sum += d * (n % 2 == 0 ? 3 : 1);
        }
        // The outer %10 turns a result of 10 into 0 when the sum is already a multiple of 10.
        int check = (10 - sum % 10) % 10;
        return check == code[^1] - '0';
    }

    /// <summary>
    /// Tekst wartości z komórki XLSX (obiekt
    /// — string/double/DateTime/bool/null). Liczby ułamkowe idą przez FormatNumber
    /// ("1,2300" → "1,23"); liczby całkowite zostają w invariant formacie.
    /// </summary>
    public static string? CellText(object? value)
    {
        switch (value)
        {
            case null:
                return null;
            case string s:
                return s;
            case double d:
                // Rounding to 6 places matches the six optional digits of FormatNumber and drops
                // binary noise such as 0.30000000000000004. The decimal cast throws
                // OverflowException for NaN, infinity or values beyond decimal's range.
                return FormatNumber((decimal)Math.Round(d, 6));
            case float f:
                return FormatNumber((decimal)Math.Round(f, 6));
            case decimal dec:
                return FormatNumber(dec);
            // Integers skip FormatNumber, so they never receive Polish digit grouping or a decimal
            // comma.
            case int or long or short or byte:
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            case bool b:
                return b ? "TAK" : "NIE";
            case DateTime dt:
                return dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            default:
                return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>"1,23" zamiast "1,2300" dla eksportu (format polski, bez zbędnych zer).</summary>
    public static string FormatNumber(decimal m) => m.ToString("0.######", Pl);

    /// <summary>BOM → UTF-8 z BOM, BOM → UTF-16, UTF-8 bez BOM bez błędów dekodowania, w przeciwnym razie CP1250 (Excel po polsku).</summary>
    public static Encoding DetectEncoding(byte[] data)
    {
        if (data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF)
            return new UTF8Encoding(encoderShouldEmitUTF8Identifier: true);
        if (data.Length >= 2 && data[0] == 0xFF && data[1] == 0xFE)
            return Encoding.Unicode;
        if (data.Length >= 2 && data[0] == 0xFE && data[1] == 0xFF)
            return Encoding.BigEndianUnicode;
        // This strict UTF-8 trial must run before the CP1250 fallback. CP1250 decodes any byte
        // sequence, so it can never signal a mismatch. Pure ASCII input is reported as UTF-8.
        try
        {
            var utf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
            utf8.GetString(data);
            return new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
        }
        catch (DecoderFallbackException)
        {
            // On .NET, code page 1250 needs CodePagesEncodingProvider to be registered, otherwise
            // this throws.
            return Encoding.GetEncoding(1250);
        }
    }

    /// <summary>Separator pola według pierwszej niepustej linii (znaki w cudzysłowach pomijane). Przy remisie lub braku separatorów zostaje `;`.</summary>
    public static char DetectSeparator(string text)
    {
        // Only the header line is inspected, so a header without separators falls back to ';' even
        // if data rows contain commas.
        var firstLine = text.Split('\n')
            .Select(l => l.TrimEnd('\r'))
            .FirstOrDefault(l => l.Trim().Length > 0) ?? "";
        int semicolon = 0, comma = 0, tab = 0;
        bool quoted = false;
        foreach (var c in firstLine)
        {
            // A doubled quote inside a quoted field flips the state twice and so leaves it
            // unchanged.
            if (c == '"') { quoted = !quoted; continue; }
            if (quoted) continue;
            if (c == ';') semicolon++;
            else if (c == ',') comma++;
            else if (c == '\t') tab++;
        }
        if (semicolon == 0 && comma == 0 && tab == 0)
            return ';';
        // On a tie, ';' wins. Between tab and comma, tab wins a tie. For example, 2 commas and 2
        // tabs give '\t'.
        if (semicolon >= comma && semicolon >= tab)
            return ';';
        return tab >= comma ? '\t' : ',';
    }
}
