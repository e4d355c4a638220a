using System;
using System.Net.Mail;
using System.Text.RegularExpressions;

namespace FenteBex.Printers;

/// <summary>
/// Adres e-mail nabywcy z ERP: najpierw pole adresowe kontrahenta, dopiero potem - zależnie
/// od ustawień - adres odczytany z uwag.
/// </summary>
public static class ErpBuyerEmail
{
    /// <summary>
    /// Limit czasu dopasowania, by wzorzec użytkownika nie zawiesił działania; przekroczenie
    /// oznacza brak adresu.
    /// </summary>
    private static readonly TimeSpan RegexTimeout = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Własny wzorzec adresu: lokalna część zaczyna się od litery, cyfry lub '_', domena kończy
    /// się TLD z co najmniej dwóch liter, a dopasowanie nie może być sklejone z sąsiednimi
    /// literami i cyframi.
    /// </summary>
    private static readonly Regex EmailPattern = new(
        @"(?<![\p{L}\p{N}&#!$*^~`{}?]|[\p{L}\p{N}][._%+\-']+)" +
        @"[A-Za-z0-9_][A-Za-z0-9._%+\-']*@" +
        @"[A-Za-z0-9](?:[A-Za-z0-9\-]*[A-Za-z0-9])?(?:\.[A-Za-z0-9](?:[A-Za-z0-9\-]*[A-Za-z0-9])?)*\.[A-Za-z]{2,}" +
        @"(?![\p{L}\p{N}])",
        RegexOptions.CultureInvariant, RegexTimeout);

    /// <summary>Rozdzielacze adresów w polu ERP (średnik, przecinek, kreska, białe znaki).</summary>
    private static readonly char[] FieldSeparators = [';', ',', '|', ' ', '\t', '\r', '\n'];

    public static string? Resolve(FiscalUserSettings settings, string? contractorEmail, string? notes)
    {
        // Pole adresowe kontrahenta ma pierwszeństwo przed uwagami.
        var address = FromField(contractorEmail);
        if (address != null)
        {
            return address;
        }

        if (string.IsNullOrWhiteSpace(notes))
        {
            return null;
        }

        // Any mode outside the three listed yields no address from the notes.
        return settings.ERPEmailNotesMode switch
        {
            ErpEmailNotesMode.Auto => FirstEmail(notes),
            ErpEmailNotesMode.Split => FromSplit(notes, settings.ERPEmailNotesSeparator,
                settings.ERPEmailNotesPart),
            ErpEmailNotesMode.Regex => FromRegex(notes, settings.ERPEmailNotesRegex),
            _ => null
        };
    }

    /// <summary>
    /// Pole e-mail kontrahenta: najpierw podział rozdzielaczami (kilka adresów w jednym polu),
    /// dopiero potem szukanie adresu w całym tekście.
    /// </summary>
    public static string? FromField(string? field)
    {
        if (string.IsNullOrWhiteSpace(field))
        {
            return null;
        }

        // A part that is an address on its own with a dotted host is returned exactly as written;
        // when no part fits, the pattern search runs over the whole field.
        foreach (var part in field.Split(FieldSeparators, StringSplitOptions.RemoveEmptyEntries))
        {
            // Fragment musi być samym adresem z domeną zawierającą kropkę.
            if (MailAddress.TryCreate(part, out var address)
                && address.Address == part
                && address.Host.Contains('.'))
            {
                return part;
            }
        }

        return FirstEmail(field);
    }

    /// <summary>
    /// Pierwszy adres rozpoznany wzorcem w tekście; przekroczenie limitu czasu daje null.
    /// </summary>
    public static string? FirstEmail(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        try
        {
            var match = EmailPattern.Match(text);
            return match.Success ? match.Value : null;
        }
        catch (RegexMatchTimeoutException)
        {
            return null;
        }
    }

    private static string? FromSplit(string notes, string? separator, int part)
    {
        if (string.IsNullOrEmpty(separator) || part < 1)
        {
            return null;
        }

        var parts = notes.Split(separator, StringSplitOptions.None);
        // part is 1-based; a part beyond the number of segments gives null, and an empty separator
        // or a part below 1 also gives null.
        return part <= parts.Length ? FirstEmail(parts[part - 1]) : null;
    }

    private static string? FromRegex(string notes, string? pattern)
    {
        // Nazwana grupa (?<email>) ma pierwszeństwo; bez niej liczy się pierwsza grupa,
        // a w ostateczności całe dopasowanie.
        if (string.IsNullOrWhiteSpace(pattern))
        {
            return null;
        }

        try
        {
            // The user pattern is matched ignoring case, which differs from ValidatePattern, where
            // the pattern is compiled without IgnoreCase.
            var match = Regex.Match(notes, pattern,
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, RegexTimeout);
            if (!match.Success)
            {
                return null;
            }

            var group = match.Groups["email"];
            var raw = group.Success ? group.Value
                : (match.Groups.Count > 1 && match.Groups[1].Success ? match.Groups[1].Value : match.Value);

            // Z wyniku dopasowania brany jest tylko poprawny adres.
            return FirstEmail(raw);
        }
        catch (ArgumentException)
        {
            return null;
        }
        catch (RegexMatchTimeoutException)
        {
            return null;
        }
    }

    /// <summary>
    /// Walidacja własnego wzorca dla komunikatu w UI: null gdy poprawny.
    /// </summary>
    public static string? ValidatePattern(string? pattern)
    {
        // An empty pattern counts as valid, so no UI message is shown for it; Resolve then reads
        // no address from the notes.
        if (string.IsNullOrWhiteSpace(pattern))
        {
            return null;
        }

        try
        {
            _ = new Regex(pattern, RegexOptions.CultureInvariant, RegexTimeout);
            return null;
        }
        catch (ArgumentException)
        {
            return "sprawdź nawiasy i znaki specjalne (np. \\ . * ? ( ) [ ]). " +
                   "Dopóki wzorzec jest błędny, adres z uwag nie zostanie odczytany.";
        }
    }
}
