using FenteBex.Printers.Models;

namespace FenteBex.MAUI.Shared.Services;

/// <summary>
/// Jeden wpis na liście "Zmiany ustawień" — sam nagłówek zmiany, bez logiki.
/// </summary>
/// <param name="Id">Id zapisu ustawień — klucz prowadzący do szczegółów.</param>
/// <param name="MachineName">Komputer, z którego wprowadzono zmianę.</param>
/// <param name="RestoredFromChangedAt">Dla przywrócenia ustawień — data wpisu, z którego
/// przywrócono ustawienia.</param>
public sealed record SettingsHistoryListItem(
    int Id,
    DateTime ChangedAt,
    string ChangedBy,
    string MachineName,
    string InstanceName,
    SettingsChangeOrigin Origin,
    int ChangeCount,
    DateTime? RestoredFromChangedAt);

/// <summary>
/// Nagłówek zmiany oraz jej zawartość ("od → na") do pokazania pod wpisem listy.
/// <paramref name="Header"/> to ten sam rekord, który widnieje w wierszu listy.
/// </summary>
public sealed record SettingsHistoryDetail(
    SettingsHistoryListItem Header,
    IReadOnlyList<SettingsChange> Changes);

/// <summary>
/// Stałe notatki i etykiety wyświetlane przy liście "Zmiany ustawień".
/// </summary>
public static class SettingsHistoryTexts
{
    /// <summary>
    /// Shown for entries whose value was hidden because the property is marked as a secret; the
    /// history records only that it changed.
    /// </summary>
    public const string HiddenSecretNote =
        "Przy hasłach i kluczach zapamiętujemy tylko fakt zmiany — samych haseł nie przechowujemy.";

    /// <summary>
    /// Pairs with the TooLarge secret kind: the value was left out for its size, not its
    /// sensitivity.
    /// </summary>
    public const string HiddenTooLargeNote =
        "Przy logo zapamiętujemy tylko fakt zmiany — samego obrazka nie przechowujemy.";

    public const string AutomaticNote =
        "Tę zmianę wprowadził sam program, bez udziału użytkownika — poprawił ustawienie, które przestało pasować do rzeczywistości (na przykład numer seryjny drukarki albo adres serwera e-Paragonu).";

    public const string InitialNote =
        "To pierwsza konfiguracja aplikacji — nie było wcześniejszych ustawień, z którymi można by ją porównać.";

    /// <summary>
    /// Czytelna etykieta rodzaju zmiany.
    /// </summary>
    public static string OriginLabel(SettingsChangeOrigin origin, DateTime? restoredFromChangedAt) => origin switch
    {
        SettingsChangeOrigin.Initial => "Pierwsza konfiguracja",
        SettingsChangeOrigin.Restored => restoredFromChangedAt is DateTime restoredAt
            ? $"Przywrócono ustawienia z {restoredAt:dd.MM.yyyy HH:mm}"
            : "Przywrócono wcześniejsze ustawienia",
        SettingsChangeOrigin.Automatic => "Poprawka automatyczna",
        _ => "Zmiana ustawień"
    };

    /// <summary>
    /// Automatic changes always show the program as author, whatever ChangedBy holds; a blank
    /// author in other origins shows as "(nieznane)".
    /// </summary>
    public static string WhoLabel(SettingsChangeOrigin origin, string changedBy)
        => origin == SettingsChangeOrigin.Automatic
            ? "Automatycznie przez program"
            : string.IsNullOrWhiteSpace(changedBy) ? "(nieznane)" : changedBy;

    /// <summary>
    /// "N zmian" z polską odmianą (1 zmiana, 2–4 zmiany, 5+ zmian oraz 12–14 zmian).
    /// </summary>
    public static string ChangeCountText(int count)
    {
        // Only exactly 1 takes the singular; 21, 31 and so on fall through to the genitive plural
        // "zmian".
        if (count == 1) return "1 zmiana";
        int last = count % 10;
        int lastTwo = count % 100;
        // The "or" belongs to the pattern on lastTwo, so it reads "lastTwo < 12 or lastTwo > 14".
        // Examples: 22 gives "zmiany", 12 gives "zmian", 0 gives "zmian". A negative count leaves
        // a negative remainder and always ends up as "zmian".
        if (last is >= 2 and <= 4 && lastTwo is < 12 or > 14)
            return $"{count} zmiany";
        return $"{count} zmian";
    }

    /// <summary>
    /// "N ustawień" z polską odmianą (1 ustawienie, 2–4 ustawienia, 5+ ustawień oraz 12–14 ustawień).
    /// </summary>
    public static string SettingCountText(int count)
    {
        // Same declension rule as ChangeCountText. Keep the two methods in step when either one
        // changes.
        if (count == 1) return "1 ustawienie";
        int last = count % 10;
        int lastTwo = count % 100;
        // Examples: 3 gives "ustawienia", 13 gives "ustawień", 104 gives "ustawienia".
        if (last is >= 2 and <= 4 && lastTwo is < 12 or > 14)
            return $"{count} ustawienia";
        return $"{count} ustawień";
    }
}
