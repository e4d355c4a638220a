using FenteBex.Guard.Models;

namespace FenteBex.MAUI.Shared.Services;

/// <summary>
/// Ustawienia aktualizacji zapisane w <c>guard.config.json</c> Guarda (w folderze danych instancji):
/// kanał beta i godzina nocnej aktualizacji. Zapis zachowuje pozostałe pola pliku.
/// </summary>
public sealed class GuardConfigReader
{
    private readonly GuardConfig _config;
    private readonly string _path;

    private GuardConfigReader(GuardConfig config, string path)
    {
        _config = config;
        _path = path;
    }

    public static string ConfigPath => Path.Combine(Data.ServiceInjectionHelper.GetAppDataPath(), "guard.config.json");

    public static GuardConfigReader Load()
    {
        var path = ConfigPath;
        return new GuardConfigReader(GuardConfig.Load(path), path);
    }

    public bool UseBeta { get => _config.UseBeta; set => _config.UseBeta = value; }

    public int ServiceUpdateCheckHour { get => _config.ServiceUpdateCheckHour; set => _config.ServiceUpdateCheckHour = value; }

    public int ServiceUpdateCheckMinute { get => _config.ServiceUpdateCheckMinute; set => _config.ServiceUpdateCheckMinute = value; }

    public void Save() => _config.Save(_path);
}
