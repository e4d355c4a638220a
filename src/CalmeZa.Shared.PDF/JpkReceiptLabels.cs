/*
 * Maps receipt codes and discount or advance entries to printed label text; nothing is shared
 * between the three methods.
 */
using System;
using CalmeZa.Shared.Eparagon.EParagonResponses;

namespace CalmeZa.Shared.PDF;

public static class JpkReceiptLabels
{
    /// <summary>
    /// Codes outside "1" to "10", including null, fall back to a generic label.
    /// </summary>
    public static string Payment(string code) => code switch
    {
        "1" => "GOTÓWKA",
        "2" => "KARTA",
        "3" => "WALUTA OBCA",
        "4" => "BON",
        "5" => "CZEK",
        "6" => "KREDYT",
        "7" => "PRZELEW",
        "8" => "VOUCHER",
        "9" => "MOBILNA",
        "10" => "INNA",
        _ => "PŁATNOŚĆ"
    };

    public static string Discount(Rabat discount)
    {
        // Oper flips the sign rule, so Oper false with Wart 5 gives "Narzut", and Oper true needs
        // a negative Wart for that.
        var isMarkup = discount.Oper ? discount.Wart < 0 : discount.Wart > 0;
        var baseName = isMarkup ? "Narzut" : "Rabat";
        var name = discount.Oper ? $"STORNO: {baseName}" : baseName;
        // Nazwa is appended only when it differs, ignoring case, from the base word.
        if (!string.IsNullOrWhiteSpace(discount.Nazwa)
            && !string.Equals(discount.Nazwa.Trim(), isMarkup ? "Narzut" : "Rabat", StringComparison.OrdinalIgnoreCase))
        {
            name = $"{name}: {discount.Nazwa.Trim()}";
        }

        var description = discount.Opis switch
        {
            "1" => "Rabat",
            "2" => "Obniżka",
            "3" => "Narzut",
            "4" => "Inny",
            _ => discount.Opis
        };

        // Opis "3" on a markup repeats the base word, so the result is plain "Narzut".
        return string.IsNullOrWhiteSpace(description) || description == (isMarkup ? "Narzut" : "Rabat")
            ? name
            : $"{name} ({description})";
    }

    public static string Advance(Zal advance)
    {
        var label = string.IsNullOrWhiteSpace(advance.Opis) ? "Zaliczka" : advance.Opis;
        // With Oper set, the label is prefixed.
        return advance.Oper ? $"Zwrot zaliczki: {label}" : label;
    }
}
