namespace FenteBex.MAUI.Shared.Services;

/// <summary>Urządzenie i tryb, w którym działa program (Web albo MAUI).</summary>
public interface IFormFactor
{
    string GetFormFactor();

    string GetPlatform();

    /// <summary>„Web” albo „MAUI”.</summary>
    string GetApplicationMode();

    /// <summary>Program działa jako usługa Windows.</summary>
    bool IsRunningAsService() => false;

    /// <summary>Logowanie do SQL Servera kontem Windows.</summary>
    bool SupportsWindowsSqlLogin => OperatingSystem.IsWindows();

    /// <summary>Połączenie z ERP (SQL Server w sieci lokalnej).</summary>
    bool SupportsErp => !IsAndroid;

    /// <summary>Praca jako usługa w tle z API dla innych programów.</summary>
    bool SupportsServiceMode => GetApplicationMode() == "Web";

    bool IsAndroid => OperatingSystem.IsAndroid();

    bool IsMac => OperatingSystem.IsMacOS() || OperatingSystem.IsMacCatalyst();

    /// <summary>Kiedy program uruchamia się sam (do opisu autostartu).</summary>
    string AutoStartWhen => IsAndroid ? "po włączeniu urządzenia" : IsMac ? "po zalogowaniu do Maca" : "przy starcie Windows";
}

/// <summary>Autostart programu z systemem.</summary>
public interface IAutoStartService
{
    bool IsSupported { get; }

    bool IsAutoStartEnabled();

    void SetAutoStart(bool enabled);
}

/// <summary>Autostart tam, gdzie host go nie obsługuje.</summary>
public sealed class NullAutoStartService : IAutoStartService
{
    public bool IsSupported => false;

    public bool IsAutoStartEnabled() => false;

    public void SetAutoStart(bool enabled) { }
}

/// <summary>Wstrzymywanie nieużywanej aplikacji przez system (Android).</summary>
public enum UnusedAppRestriction
{
    NotApplicable,
    Enabled,
    Disabled
}

/// <summary>Wskazówka producenta urządzenia: jak pozwolić programowi pracować bez przerwy.</summary>
public sealed record KeepAwakeManufacturerHint(string Manufacturer, IReadOnlyList<string> Steps);

/// <summary>Praca bez przerwy na urządzeniu przenośnym (oszczędzanie baterii, ograniczenia w tle).</summary>
public interface IKeepAwakeSettings
{
    bool IsSupported { get; }

    bool IsBatteryOptimizationDisabled();

    void RequestDisableBatteryOptimization();

    /// <summary>null — nie wiadomo.</summary>
    bool? IsBackgroundRestricted();

    UnusedAppRestriction GetUnusedAppRestriction();

    KeepAwakeManufacturerHint? GetManufacturerHint();

    void OpenAppDetails();

    void OpenUnusedAppSettings();

    void OpenPhoneSettings();

    Task StopProgramAsync();
}
