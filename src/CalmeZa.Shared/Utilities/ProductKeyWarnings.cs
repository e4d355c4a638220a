using CalmeZa.Shared.UserInfo;

namespace CalmeZa.Shared.Utilities;
public static class ProductKeyWarnings
{
    public const int MaxListed = 20;

    /// <summary>
    /// Ostrzeżenie o kartotekach, które w jednym przebiegu dostają ze sklepu różne ceny;
    /// wymienia najwyżej <see cref="MaxListed"/> z nich. <c>null</c>, gdy konfliktów nie ma.
    /// </summary>
    public static string? PriceConflicts(IReadOnlyCollection<KeyValuePair<string, List<decimal>>> conflicts)
    {
        // Null means there is nothing to warn about.
        if (conflicts.Count == 0) return null;
        // Sorting without case gives the same list on every run; only the first MaxListed keys are
        // named.
        var items = conflicts.OrderBy(c => c.Key, StringComparer.OrdinalIgnoreCase)
            .Take(MaxListed)
            .Select(c => $"\"{c.Key}\" ({string.Join(" / ", c.Value.Distinct())})");
        // For example, 25 conflicts list 20 keys and add " oraz 5 innych".
        var more = conflicts.Count > MaxListed ? $" oraz {conflicts.Count - MaxListed} innych" : "";
        return $"{conflicts.Count} kartotek dostaje ze sklepu różne ceny w jednym przebiegu — zostaje pierwsza: {string.Join(", ", items)}{more}. Uporządkuj symbole/EAN w sklepie, inaczej cena zależy od kolejności pozycji.";
    }
}
