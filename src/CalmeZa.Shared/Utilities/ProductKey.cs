using CalmeZa.Shared.UserInfo;

namespace CalmeZa.Shared.Utilities;

/// <summary>
/// Tryb obcinania zbędnych znaków (spacji) przy porównywaniu identyfikatorów pozycji faktury.
/// </summary>
public static class ProductKey
{
    /// <summary>Identyfikator w postaci używanej do porównań, wyszukań i komunikatów.</summary>
    /// <param name="key">Symbol, indeks albo kod kreskowy.</param>
    /// <param name="trimEdges">Czy obcinać spacje z przodu i z tyłu.</param>
    public static string Normalize(string? key, bool trimEdges)
        => trimEdges ? key?.Trim() ?? string.Empty : key ?? string.Empty;

    /// <summary>Czy wartość nie jest czystym identyfikatorem (są spacje z przodu lub z tyłu).</summary>
    public static bool HasEdgeWhitespace(string? key)
        => !string.IsNullOrEmpty(key) && key!.Trim().Length != key.Length;

    /// <summary>
    /// Wszystkie <paramref name="identifiers"/> po obcięciu spacji i bez duplikatów, w kolejności,
    /// w jakiej pojawiają się po raz pierwszy, pomijając te, które już występują wśród oryginałów.
    /// Używane do wyszukania kartoteki na drodze awaryjnej, gdy sklep przysyła identyfikator ze spacją.
    /// </summary>
    public static string[] TrimmedFallbacks(IEnumerable<string> identifiers, bool trimEdges)
    {
        // With trimming off there are no fallbacks. When only an identifier list is read, it is
        // copied so the sequence is enumerated once.
        if (!trimEdges) return [];
        var originals = identifiers.ToList();
        // Trimmed values that are empty or already present as originals are dropped; for example
        // [" A1", "A1 ", "B"] gives ["A1"].
        return originals.Select(x => Normalize(x, true))
            .Where(x => x.Length > 0 && !originals.Contains(x))
            .Distinct()
            .ToArray();
    }

    /// <summary>
    /// Klucz kartoteki dla pozycji: numer katalogowy, a gdy włączono <paramref name="symbolFallback"/>
    /// i numeru nie ma w ERP, a symbol jest — symbol.
    /// </summary>
    /// <param name="existsInErp">Czy wartość (już uproszczona i przycięta) występuje w ERP; dla kodu AF tylko aktywne kartoteki.</param>
    public static string VariantKey(string? catalogNumber, string? symbol, bool symbolFallback, bool trimEdges, Func<string, bool> existsInErp)
    {
        // The catalog number is uppercased before trimming, and null becomes empty.
        var key = Normalize(catalogNumber?.ToUpper(), trimEdges);
        // Without symbol fallback, the catalog number is returned even when it is not in the ERP.
        if (!symbolFallback || (key.Length > 0 && existsInErp(key))) return key;
        var alt = Normalize(symbol?.ToUpper(), trimEdges);
        // When neither value is found, the catalog number is still returned, even if it is empty.
        return alt.Length > 0 && existsInErp(alt) ? alt : key;
    }
}
