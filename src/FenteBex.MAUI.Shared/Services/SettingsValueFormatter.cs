namespace FenteBex.MAUI.Shared.Services;

using System.Collections;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Reflection;
using FenteBex.Printers;

/// <summary>
/// Czyta wartości ustawień z modelu (odbicie) do wyświetlenia w przeglądarce i do porównań snapshotu.
/// Nazwy wyliczeń pochodzą z <see cref="SettingsLabels"/>; gdy ich brak — zachowanie jak dawniej
/// (<see cref="PrinterExtensions.EnumGetDescription"/> i nazwa wartości).
/// </summary>
public static class SettingsValueFormatter
{
    /// <summary>Etykieta dla pustego tekstu…</summary>
    public const string EmptyText = "(puste)";

    /// <summary>…i dla pustej zawartości (brak w liście).</summary>
    public const string NoneText = "(brak)";

    /// <summary>Do tylu wartości w wierszu „było → jest” formatujemy osobno. Gdy suma pozycji w starej i
    /// nowej wartości przekracza ten próg, pokazujemy różnicę (usunięto/dodano) zamiast dwóch pełnych list.</summary>
    public const int CollectionDetailLimit = 8;

    /// <summary>Formatuje wartość do ludzkiego tekstu po polsku.</summary>
    public static string Format(object value)
    {
        // Order matters: string is checked before IEnumerable so text is never listed as
        // characters, and Enum before the default conversion so labels are used.
        switch (value)
        {
            case null: return NoneText;
            // Tekst pusty musi być wyraźny w snapshocie i w widoku.
            case string s: return string.IsNullOrWhiteSpace(s) ? EmptyText : s;
            case bool b: return b ? "tak" : "nie";
            // Only hours and minutes are shown; a TimeSpan of a day or more loses its days, e.g.
            // 1.02:30 shows as 02:30.
            case TimeSpan t: return t.ToString(@"hh\:mm", CultureInfo.InvariantCulture);
            case DateTime d: return d.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
            case Enum e: return FormatEnum(e);
            case IEnumerable e2: return FormatCollection(e2);
            default: return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        }
    }

    /// <summary>Jak <see cref="Format(object)"/>, ale z uwzględnieniem zadeklarowanego typu: <c>null</c> string
    /// (np. nie ustawiony nazwany profil domyślny) to pusty tekst, a nie kłamstwo o pustej liście.</summary>
    public static string Format(object value, Type declaredType)
    {
        // A null with a declared string type means empty text; without the type, null would show
        // as an empty list.
        if (value == null && declaredType == typeof(string)) return EmptyText;
        return Format(value);
    }

    private static string FormatEnum(Enum value)
    {
        // The label table wins; the description fallback is used only for defined values, so
        // combined or unknown values fall back to the raw name.
        if (SettingsLabels.TryGetEnumName(value, out var name)) return name;
        if (Enum.IsDefined(value.GetType(), value)) return value.EnumGetDescription();
        return value.ToString();
    }

    private static string FormatCollection(IEnumerable items)
    {
        // Items are sorted first so the same set always prints the same way, whatever order it was
        // stored in.
        var list = Sorted(items).Select(Format).ToList();
        return list.Count == 0 ? NoneText : string.Join(", ", list);
    }

    /// <summary>Kanoniczna kolejność do porównań i wyświetlania. Dni tygodnia w <see cref="DayOfWeek"/>
    /// zaczynają się od niedzieli, po polsku od poniedziałku.</summary>
    private static List<object> Sorted(IEnumerable items)
    {
        var list = items.Cast<object>().ToList();
        // Days of the week are sorted Monday first, not by their numeric value where Sunday is 0.
        if (list.Count > 0 && list.All(x => x is DayOfWeek))
            return list.OrderBy(x => WeekIndex((DayOfWeek)x)).ToList();
        if (list.Count > 0 && list.All(x => x is IComparable))
        {
            // OrderBy throws ArgumentException when comparable items of different types meet; the
            // list then keeps insertion order.
            try { return list.OrderBy(x => (IComparable)x).ToList(); }
            catch (ArgumentException) { /* mieszane typy — zostaw w kolejności dodania */ }
        }
        return list;
    }

    /// <summary>
    /// Shifts Sunday to the end: Monday (1) gives 0, Sunday (0) gives 6.
    /// </summary>
    private static int WeekIndex(DayOfWeek d) => ((int)d + 6) % 7;

    /// <summary>Porównanie dwóch wartości do wykrywania zmiany (snapshot).</summary>
    public static bool AreEqual(object a, object b)
    {
        // String to też IEnumerable (znaków) — porównujemy go jako tekst.
        if (a is string || b is string)
            return string.Equals(a as string ?? "", b as string ?? "", StringComparison.Ordinal);

        var aIsList = a is IEnumerable;
        var bIsList = b is IEnumerable;
        if (aIsList || bIsList)
        {
            // Two nulls where a list is expected count as equal; one null against a list is
            // compared as an empty list below.
            if (a == null && b == null) return true;
            // A list against a single non-null value is always a change.
            if (a != null && b != null && !(aIsList && bIsList)) return false; // lista ↔ pojedyncza
            var la = (a as IEnumerable)?.Cast<object>().ToList() ?? new List<object>();
            var lb = (b as IEnumerable)?.Cast<object>().ToList() ?? new List<object>();
            if (la.Count != lb.Count) return false;
            // Equality ignores order: {Tue, Mon} equals {Mon, Tue}.
            return Sorted(la).SequenceEqual(Sorted(lb));
        }

        if (a == null || b == null)
            return a == null && b == null;
        return a.Equals(b);
    }

    /// <summary>
    /// Różnica list w wierszu snapshotu: co usunięto i co dodano. Pozycje łączone są przez równość,
    /// nie przez miejsce na liście.
    /// </summary>
    public static (string minus, string plus) FormatCollectionChange(IEnumerable oldV, IEnumerable newV)
    {
        var oldItems = oldV?.Cast<object>().ToList() ?? new List<object>();
        var newItems = newV?.Cast<object>().ToList() ?? new List<object>();

        // Matching by Equals ignores duplicates: if one copy of a repeated item is removed, it
        // appears in neither list.
        var minus = oldItems.Where(o => !newItems.Any(n => Equals(o, n))).ToList();
        var plus = newItems.Where(n => !oldItems.Any(o => Equals(o, n))).ToList();
        // Pełne listy wracają, gdy łącznie pozycji jest niewiele.
        if (oldItems.Count + newItems.Count <= CollectionDetailLimit)
            return (FormatCollection(oldItems), FormatCollection(newItems));

        var minusText = minus.Count > 0 ? "usunięto: " + FormatCollection(minus) : "nic nie usunięto";
        var plusText = plus.Count > 0 ? "dodano: " + FormatCollection(plus) : "nic nie dodano";
        return (minusText, plusText);
    }
}
