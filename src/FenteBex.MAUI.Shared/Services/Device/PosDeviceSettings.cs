using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;

namespace FenteBex.MAUI.Shared.Services.Device;

/// <summary>Obraz trybu Kasa.</summary>
public enum PosTheme
{
    Light,
    Dark,
    BrandRed,
    BrandGreen,
    BrandBlue,
    BrandYellow,
    /// <summary>Jasny albo ciemny według ustawień systemu.</summary>
    Auto
}

/// <summary>Rozmiar kafelka w TrybieKasa.</summary>
public enum PosTileSize
{
    S,
    M,
    L
}

/// <summary>
/// Ustawienia kasy zapamiętane na konkretnym urządzeniu, we własnej pamięci
/// tego urządzenia.
/// </summary>
public sealed record PosDeviceSettings
{
    /// <summary>
    /// Włącza to zastosowanie w tej aplikacji na tym urządzeniu.
    /// </summary>
    public bool RunAsKasa { get; init; }

    /// <summary>Nie wygaszaj ekranu — domyślnie włączone.</summary>
    public bool KeepScreenOn { get; init; } = true;

    /// <summary>Przypięcie aplikacji na tym urządzeniu.</summary>
    public bool PinApp { get; init; }

    public PosTheme Theme { get; init; } = PosTheme.Light;

    public PosTileSize TileSize { get; init; } = PosTileSize.M;

    /// <summary>Dźwięk po zeskanowaniu — domyślnie włączony.</summary>
    public bool ScanSound { get; init; } = true;

    /// <summary>Ciągłe skanowanie w trybie kasy.</summary>
    public bool ContinuousScan { get; init; }

    /// <summary>„Nie pokazuj podczas uruchamiania" w oknie powitalnym.</summary>
    public bool StartGuideHidden { get; init; }

    /// <summary>Kiedy sprawdzono drukarkę.</summary>
    public System.DateTimeOffset? PrinterCheckedAt { get; init; }

    /// <summary>Drukarka, dla której jest <see cref="PrinterCheckedAt"/>.</summary>
    public string? CheckedPrinter { get; init; }

}

/// <summary>
/// Odczyt i zapis ustawień kasy na urządzeniu we własnej pamięci aplikacji.
/// Klucz niesie sufiks instancji („ab.kasa.urzadzenie" + sufiks).
/// </summary>
public sealed class PosDeviceSettingsService : IPosDeviceSettings
{
    /// <summary>Jedyny klucz składowania tych ustawień, opatrzony sufiksem instancji.</summary>
    public static string StorageKey => "ab.kasa.urzadzenie" + InstanceInfo.Suffix;

    private readonly IDeviceSettingsStore _store;
    private readonly ILogger<PosDeviceSettingsService> _log;

    public PosDeviceSettingsService(IDeviceSettingsStore store,
        ILogger<PosDeviceSettingsService> log)
    {
        _store = store;
        _log = log;
    }

    public PosDeviceSettings? Current { get; private set; }

    public event EventHandler<PosDeviceSettings>? Changed;

    public async ValueTask<PosDeviceSettings> GetAsync(CancellationToken ct = default)
    {
        string? raw = null;

        // Cancellation is allowed to propagate, while any other read failure falls through to
        // Parse(null), which returns defaults.
        try { raw = await _store.GetAsync(StorageKey, ct); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Nieudany odczyt daje ustawienia domyślne.
            _log.LogDebug(ex, "Odczyt ustawień kasy tego urządzenia nie powiódł się");
        }

        // Current is replaced on every read, even with defaults after a failed read, so it always
        // mirrors the last GetAsync.
        Current = Parse(raw);
        return Current;
    }

    public async ValueTask SaveAsync(PosDeviceSettings settings, CancellationToken ct = default)
    {
        // Null settings are refused before anything is written, so storage and Current are never
        // left holding null.
        _ = settings ?? throw new ArgumentNullException(nameof(settings));

        // Storage is written first; Current and the Changed event follow only after the write
        // succeeds, so a failed save leaves both untouched.
        await _store.SetAsync(StorageKey, JsonSerializer.Serialize(settings, Json), ct);
        Current = settings;

        _log.LogInformation("Ustawienia kasy na tym urządzeniu: uruchamiaj jako kasę {RunAsKasa}, "
            + "nie wygaszaj {KeepScreenOn}, przypnij {PinApp}",
            settings.RunAsKasa, settings.KeepScreenOn, settings.PinApp);

        // Subscribers get the same instance that was just stored, after Current already points to
        // it.
        Changed?.Invoke(this, settings);
    }

    /// <summary>
    /// Pusta lub uszkodzona wartość daje ustawienia domyślne.
    /// </summary>
    public static PosDeviceSettings Parse(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return new PosDeviceSettings();

        try
        {
            // A literal JSON null deserializes to null; the fallback turns it into defaults as
            // well.
            return JsonSerializer.Deserialize<PosDeviceSettings>(raw, Json) ?? new PosDeviceSettings();
        }
        catch (JsonException)
        {
            return new PosDeviceSettings();
        }
    }

    /// <summary>
    /// Save and Parse share these options; changing the naming policy or enum format makes
    /// previously stored values unreadable, and Parse silently returns defaults for them.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        // Wyliczenia zapisywane nazwami — czytelnie w razie ręcznego obejrzenia.
        Converters = { new JsonStringEnumConverter() },
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };
}
