using System.Collections;
using FenteBex.Printers;

namespace FenteBex.MAUI.Shared.Services;

/// <summary>Dlaczego wartość zmiany nie jest pokazana.</summary>
public enum HiddenValueReason
{
    Secret,
    TooLarge
}

/// <summary>
/// Jedna zmienione ustawienie: nazwa właściwości, etykieta i wartości „od → na” do pokazania.
/// Dla ustawień tajnych i zbyt dużych zapamiętujemy tylko fakt zmiany.
/// </summary>
public sealed record SettingsChange(
    string Property,
    string Label,
    string? OldDisplay,
    string? NewDisplay,
    bool Hidden = false,
    HiddenValueReason? HiddenReason = null);

/// <summary>Różnica dwóch stanów ustawień (ustawienia fiskalne i drukarka) — tylko pola z listy etykiet.</summary>
public static class SettingsDiffer
{
    public static IReadOnlyList<SettingsChange> Diff(FiscalUserSettings? oldSettings, PrinterConnectionDetails? oldPrinter,
        FiscalUserSettings settings, PrinterConnectionDetails? printer)
    {
        var changes = new List<SettingsChange>();
        Compare(changes, typeof(FiscalUserSettings), SettingsLabels.Settings, oldSettings ?? new FiscalUserSettings(), settings);
        if (printer != null)
            Compare(changes, typeof(PrinterConnectionDetails), SettingsLabels.Printer, oldPrinter ?? new PrinterConnectionDetails(), printer);
        return changes;
    }

    private static void Compare(List<SettingsChange> changes, Type type, IReadOnlyDictionary<string, string> labels,
        object oldSource, object newSource)
    {
        foreach (var (name, label) in labels)
        {
            if (SettingsLabels.Ignored.Contains(name)) continue;
            var property = SettingsReflection.Find(type, name);
            if (property == null) continue;

            var oldValue = property.GetValue(oldSource);
            var newValue = property.GetValue(newSource);
            if (SettingsValueFormatter.AreEqual(oldValue!, newValue!)) continue;

            if (SettingsReflection.GetSecret(property) is { } secret)
            {
                changes.Add(new SettingsChange(name, label, null, null, true, SettingsReflection.ToHiddenReason(secret.Kind)));
                continue;
            }

            var (oldDisplay, newDisplay) = oldValue is IEnumerable and not string || newValue is IEnumerable and not string
                ? SettingsValueFormatter.FormatCollectionChange((IEnumerable)oldValue!, (IEnumerable)newValue!)
                : (SettingsValueFormatter.Format(oldValue!, property.PropertyType), SettingsValueFormatter.Format(newValue!, property.PropertyType));
            changes.Add(new SettingsChange(name, label, oldDisplay, newDisplay));
        }
    }
}
