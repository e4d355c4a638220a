namespace CalmeZa.Shared.Utilities;

/// <summary>
/// Rozpoznawanie okien postępu Subiekta do schowania — wyłącznie na podstawie tekstu tytułu.
/// </summary>
public static class SubiektProgressWindows
{
    /// <summary>
    /// Początki tytułów okien postępu (angielskie i polskie warianty), porównywane bez
    /// rozróżniania wielkości liter.
    /// </summary>
    private static readonly string[] ProgressTitlePrefixes =
    {
        "Exporting Records",
        "Exporting",
        "Printing Records",
        "Trwa ",
        "Zapisywanie",
        "Drukowanie",
        "Eksport",
        "Proszę czekać",
        "Przetwarzanie"
    };

    /// <summary>Czy tytuł okna wygląda na okno postępu do schowania.</summary>
    public static bool ShouldHide(string title)
    {
        // Null, empty and all-whitespace titles are never hidden, so windows without a caption
        // stay visible.
        if (string.IsNullOrWhiteSpace(title))
            return false;

        // Leading spaces are ignored, so "  Trwa zapis" still matches; trailing text after a
        // prefix never matters.
        var normalized = title.TrimStart();
        foreach (var prefix in ProgressTitlePrefixes)
        {
            // Because the test is StartsWith, the generic "Exporting" already covers "Exporting
            // Records"; order only affects which prefix hits first.
            if (normalized.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }
}
