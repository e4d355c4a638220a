using Microsoft.Maui.Devices;
using FenteBex.MAUI.Shared.Services;

namespace FenteBex.MAUI.Services;

public class FormFactor : IFormFactor
{
    public string GetFormFactor()
    {
        // The idiom's name, such as "Desktop".
        return DeviceInfo.Idiom.ToString();
    }

    public string GetPlatform()
    {
        return $"{DeviceInfo.Platform} - {DeviceInfo.VersionString}";
    }

    /// <summary>
    /// Constant: this implementation always reports the same mode.
    /// </summary>
    public string GetApplicationMode()
    {
        return "MAUI";
    }

    /// <summary>Wersja okienkowa działa w sesji użytkownika, nigdy jako usługa Windows.</summary>
    public bool IsRunningAsService() => false;

    /// <summary>Działa na koncie zalogowanego użytkownika Windows, więc logowanie Windows do SQL Server jest możliwe.</summary>
    public bool SupportsWindowsSqlLogin => DeviceInfo.Platform == DevicePlatform.WinUI;

    public bool SupportsErp => DeviceInfo.Platform == DevicePlatform.WinUI;

    /// <summary>Bez serwera HTTP (Kestrel) — API dla innych programów daje tylko wersja w tle.</summary>
    public bool SupportsServiceMode => false;

    public bool IsAndroid => DeviceInfo.Platform == DevicePlatform.Android;

    public bool IsMac => DeviceInfo.Platform == DevicePlatform.MacCatalyst;

    public string AutoStartWhen => "po zalogowaniu do Windows";
}
