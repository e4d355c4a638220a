namespace FenteBex.MAUI.Shared.Services.Device;

/// <summary>Ustawienia zapisane na tym urządzeniu (przeglądarka albo host MAUI).</summary>
public interface IDeviceSettingsStore
{
    ValueTask<string?> GetAsync(string key, CancellationToken ct = default);

    ValueTask SetAsync(string key, string value, CancellationToken ct = default);

    /// <summary>Ustawia znacznik na czas sesji; true, gdy ustawiono go teraz po raz pierwszy.</summary>
    ValueTask<bool> MarkSessionFlagAsync(string key, CancellationToken ct = default);
}

/// <summary>Ustawienia kasy na tym urządzeniu.</summary>
public interface IPosDeviceSettings
{
    PosDeviceSettings? Current { get; }

    event EventHandler<PosDeviceSettings>? Changed;

    ValueTask<PosDeviceSettings> GetAsync(CancellationToken ct = default);

    ValueTask SaveAsync(PosDeviceSettings settings, CancellationToken ct = default);
}

/// <summary>Zgoda na włączenie trybu kiosku kasy.</summary>
public interface IKasaEnableApproval
{
    Task<bool> RequestEnableKioskAsync(CancellationToken ct = default);
}
