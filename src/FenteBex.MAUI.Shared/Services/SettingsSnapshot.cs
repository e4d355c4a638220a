using System.Text.Json;
using System.Text.Json.Nodes;
using FenteBex.Printers;
using FenteBex.Printers.Attributes;

namespace FenteBex.MAUI.Shared.Services;

/// <summary>
/// Zapis ustawień w wersjonowanym JSON-ie oraz odwrotna operacja — odtworzenie zapisanego
/// stanu. Zapisywane są tylko właściwości z etykietą w <see cref="SettingsLabels"/>,
/// z pominięciem oznaczonych [SecretSetting].
/// </summary>
public static class SettingsSnapshot
{
    /// <summary>
    /// Written under the "v" key of every snapshot. Bump it if the JSON layout changes, so stored
    /// snapshots can be told apart.
    /// </summary>
    public const int CurrentVersion = 1;
    private const string VersionKey = "v";
    private const string SettingsKey = "settings";
    private const string PrinterKey = "printer";

    private static readonly JsonSerializerOptions _options = new() { WriteIndented = false };

    public static string Create(FiscalUserSettings settings, PrinterConnectionDetails printer)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(printer);
        return new JsonObject
        {
            [VersionKey] = CurrentVersion,
            [SettingsKey] = Capture(settings, typeof(FiscalUserSettings), SettingsLabels.Settings.Keys),
            [PrinterKey] = Capture(printer, typeof(PrinterConnectionDetails), SettingsLabels.Printer.Keys),
        }.ToJsonString(_options);
    }

    private static JsonObject Capture(object source, Type type, IEnumerable<string> allowedNames)
    {
        var json = new JsonObject();
        foreach (var name in allowedNames)
        {
            var property = SettingsReflection.Find(type, name);
            // Secret properties are never written to the snapshot. Restoring a snapshot therefore
            // cannot bring back a password; the current value stays.
            if (property == null || SettingsReflection.IsSecret(property)) continue;
            var value = property.GetValue(source);
            // The value is serialized with the declared property type rather than its runtime
            // type. A null value becomes a JSON null.
            json[name] = JsonSerializer.SerializeToNode(value, property.PropertyType, _options);
        }
        return json;
    }

    /// <summary>
    /// Ustawia na <paramref name="target"/> i <paramref name="targetPrinter"/> wartości z
    /// zapisu. Nieczytelny JSON lub wartość, której nie da się odczytać, zostawia dotychczasowy
    /// stan. Właściwości spoza listy etykiet, oznaczone [SecretSetting] lub bez settera są
    /// pomijane; zapis <paramref name="target"/>/<paramref name="targetPrinter"/> zostaje
    /// w rękach wywołującego.
    /// Zwraca liczbę właściwości, które faktycznie wylądowały w obiektach.
    /// </summary>
    public static int Apply(string? json, FiscalUserSettings target, PrinterConnectionDetails targetPrinter)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(targetPrinter);

        // Null, empty or whitespace JSON applies nothing and returns 0. The targets stay
        // untouched.
        if (string.IsNullOrWhiteSpace(json)) return 0;
        JsonNode? root;
        try
        {
            root = JsonNode.Parse(json);
        }
        catch (JsonException)
        {
            return 0;
        }
        // Valid JSON that is not an object, such as an array or a number, also counts as nothing
        // to apply.
        if (root is not JsonObject obj) return 0;

        int applied = 0;
        // A missing section, or one that is not an object, contributes 0 without affecting the
        // other section.
        applied += ApplySection(obj[SettingsKey] as JsonObject, target,
            typeof(FiscalUserSettings), SettingsLabels.Settings);
        applied += ApplySection(obj[PrinterKey] as JsonObject, targetPrinter,
            typeof(PrinterConnectionDetails), SettingsLabels.Printer);
        return applied;
    }

    private static int ApplySection(JsonObject? section, object target, Type type,
        IReadOnlyDictionary<string, string> allowlist)
    {
        if (section == null) return 0;
        int applied = 0;
        foreach (var (name, value) in section)
        {
            // Only labeled names are applied. Unknown keys in stored JSON are ignored, even if a
            // matching writable property exists.
            if (!allowlist.ContainsKey(name)) continue;
            var property = SettingsReflection.Find(type, name);
            if (property == null || !property.CanWrite || SettingsReflection.IsSecret(property))
                continue;
            try
            {
                // A value that cannot be read, for example a JSON null for a non-nullable value
                // type, throws JsonException. That key is then skipped and the rest are still
                // applied.
                var parsed = JsonSerializer.Deserialize(value, property.PropertyType, _options);
                property.SetValue(target, parsed);
                applied++;
            }
            catch (JsonException)
            {
                // Nieczytelny format — zachowuje dotychczasowy stan.
            }
            catch (NotSupportedException)
            {
                // Typ nie daje się zdeserializować — zachowuje dotychczasowy stan.
            }
        }
        return applied;
    }
}
