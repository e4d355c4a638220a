using System.Text.RegularExpressions;

namespace CalmeZa.Shared.Utilities;

/// <summary>
/// Rozpoznaje okno Subiekta z pytaniem, czy zapisać dokument bez NIP, oraz jego przycisk «Tak».
/// </summary>
public static class SubiektNipPrompt
{
    private static readonly string[] Leads =
    [
        "Na paragon nie wprowadzono NIP",
        "Wprowadzono kontrahenta bez NIP",
    ];

    private const string Question = "Czy mimo to zapisać dokument?";

    /// <param name="text">Tekst wszystkich etykiet okna, złączony w jeden.</param>
    public static bool IsNipSavePrompt(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        // Runs of whitespace, including line breaks between labels, become single spaces before
        // matching.
        var t = Regex.Replace(text, @"\s+", " ");
        // Both the question and one of the lead phrases must be present, ignoring case.
        return t.Contains(Question, StringComparison.OrdinalIgnoreCase)
               && Leads.Any(l => t.Contains(l, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Czy podpis przycisku to «Tak», pomijając znak akceleratora „&”.</summary>
    public static bool IsYesButton(string? caption)
        => caption is not null && caption.Replace("&", "").Trim()
            .Equals("Tak", StringComparison.OrdinalIgnoreCase);
}
