using System;
using System.IO;
using System.Text.Json;

namespace FenteBex.Guard.Models;

/// <summary>
/// Ustawienia Guarda w <c>&lt;CommonDataDir&gt;/guard.config.json</c>. Brak pliku albo
/// uszkodzony JSON = wartości domyślne (Guard musi wystartować zawsze).
/// </summary>
public sealed class GuardConfig
{
    /// <summary>"launcher" = aplikację uruchamia Guard; "" = brak trybu launcher.</summary>
    public string RunMode { get; set; } = "";
    /// <summary>Port aplikacji (Kestrel); domyślnie ten sam co AppState.DefaultBrowserUrl.</summary>
    public int AppPort { get; set; } = 5050;
    public int LogMaxSizeMb { get; set; } = 10;
    public bool UseBeta { get; set; }
    /// <summary>Nocne okno aktualizacji; -1 = jeszcze nie wylosowane.</summary>
    public int ServiceUpdateCheckHour { get; set; } = -1;
    public int ServiceUpdateCheckMinute { get; set; } = -1;
    /// <summary>Adres serwera wersji; pusty = AppState.UpdateCheckBaseUrl.</summary>
    public string? UpdateCheckBaseUrl { get; set; }

    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    public static GuardConfig Load(string path)
    {
        try
        {
            if (!File.Exists(path)) return new GuardConfig();
            return JsonSerializer.Deserialize<GuardConfig>(File.ReadAllText(path), JsonOpts) ?? new GuardConfig();
        }
        catch (Exception) { return new GuardConfig(); }
    }

    public void Save(string path)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // Zapis przez plik tymczasowy — przerwany zapis nie zostawia połowy JSON-a.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, JsonOpts));
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>
    /// Losuje raz godzinę nocnego okna (01:00–04:59), żeby instalacje nie pytały serwera
    /// w tej samej minucie. Zapisana wartość zostaje.
    /// </summary>
    public static GuardConfig EnsureUpdateTimeDrawn(string path)
    {
        var cfg = Load(path);
        if (cfg.ServiceUpdateCheckHour is >= 0 and <= 23 && cfg.ServiceUpdateCheckMinute is >= 0 and <= 59)
            return cfg;
        cfg.ServiceUpdateCheckHour = Random.Shared.Next(1, 5);
        cfg.ServiceUpdateCheckMinute = Random.Shared.Next(0, 60);
        cfg.Save(path);
        return cfg;
    }
}
