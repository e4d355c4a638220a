using FenteBex.Printers;

namespace FenteBex.MAUI.Shared.Services.Pos;

/// <summary>
/// Limit nazw POS-a (asortymentu i pozostałych słowników) — nazwa ma się mieścić w jednej linii druku.
/// </summary>
public static class PosNames
{
    public const int MaxNameLength = 40;

    /// <summary>Limit dla konkretnej drukarki: szerokość linii bywa węższa niż 40.</summary>
    public static int MaxFor(PrinterConnectionDetails printer)
    {
        // A printer reporting zero or no line width falls back to the 40-character default.
        var printerMax = printer is { MaxLineLength: > 0 } detected ? detected.MaxLineLength : MaxNameLength;
        // A wider printer never raises the limit above 40.
        return Math.Min(MaxNameLength, printerMax);
    }

    /// <summary>
    /// Czyści nazwę tak samo jak druk (<c>PrinterText.Clean</c>).
    /// </summary>
    public static string Clean(string name) => PrinterText.Clean(name);

    public static string Key(string name)
    {
        // Cleaned and upper-cased the same way for every input, so names differing only in case or
        // in characters removed by cleaning map to one key, cut to 40 like printed names.
        var key = PrinterText.Clean(name).ToUpperInvariant();
        return key.Length <= MaxNameLength ? key : key[..MaxNameLength].TrimEnd();
    }
}
