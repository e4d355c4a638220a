using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace FenteBex.Guard.Services;

/// <summary>
/// Porządki po starej wersji okienkowej (async_rdp, host .NET MAUI Windows). Ta wersja
/// odpalała apkę przez wpis HKCU Run (<c>FenteBex-Desktop</c>) + plik
/// <c>AB Fiscal eParagon.exe</c> w katalogu aplikacji — porządki spowodowane fallbackiem
/// serwerowym skasowały dane/wpis usunięte w nowej wersji (HKCU/10.75).
///
/// Wołane okresowo przez Guard (slaj NotifyLoopAsync) i na jego starcie — cicho:
/// gdy nic do posprzątania (typowa instalacja IIS / fresh wersja bez descktopu),
/// zwykle sprawdza 1 plik + 1 wpis Registry + 1 lookup procesu.
/// </summary>
public static class DesktopVariantCleanup
{
    /// <summary>
    /// Besides the file path, the name without extension is used to find running processes of the
    /// old desktop edition.
    /// </summary>
    public const string DesktopExeFileName = "AB Fiscal eParagon.exe";
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public static string DesktopAutostartValueName => InstanceNaming.DesktopAutostartValueNameFor(AppState.InstanceName);
    public static string DesktopExePath => Path.Combine(AppState.ExeDir, DesktopExeFileName);

    /// <summary>
    /// Szybki check: czy są wskazania że tu leży wersja okienkowa. Używane do pomijania
    /// okresowego tia tik gdy nic do posprzątania (unika 1-2s nasypywania dysków).
    /// </summary>
    public static bool IsPresent()
    {
        try
        {
            if (File.Exists(DesktopExePath)) return true;
            // The key is opened read-only here, so checking for presence never changes the
            // registry.
            using var run = Registry.CurrentUser.OpenSubKey(RunKey);
            if (run?.GetValue(DesktopAutostartValueName) != null) return true;
            // The process lookup runs last because it is the costliest of the three checks.
            var procs = GetRunningProcesses();
            // GetProcessesByName returns handles that must be disposed even when only the count is
            // used.
            try { return procs.Length > 0; }
            finally { foreach (var p in procs) p.Dispose(); }
        }
        catch { return false; }
    }

    /// <summary>
    /// Wyłącza autostart wersji okienkowej z HKCU i ubija żywy proces (jeżeli istnieje).
    /// Plik binarny zostaje (skasowany ostatecznie przez <see cref="TryDeleteDesktopExe"/>
    /// dopiero po zabiciu — plik zablokowany przez działającą aplikację).
    /// NIE dotykamy HKCU <c>AB-Fiscal-Updater</c> — to własny klucz Guarda (helper autoupdatu),
    /// patrz InstanceNaming.GuardTrayRunValueNameFor.
    /// </summary>
    public static void DisableAutostartAndKillProcess()
    {
        // Run value — jednorazowe (gdy serwer usługi ledwo istnieje jako apka tray, to brak
        // wpisu w HKCU także). Logger log ograniczony do faktycznej zmiany.
        try
        {
            using var run = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
            // The value is deleted and logged only when it exists, so repeated periodic calls stay
            // quiet.
            if (run?.GetValue(DesktopAutostartValueName) != null)
            {
                run.DeleteValue(DesktopAutostartValueName, throwOnMissingValue: false);
                Logger.Log("DesktopCleanup", "usunieto autostart wersji okienkowej (HKCU Run).");
            }
        }
        catch (Exception ex) { Logger.Log("DesktopCleanup", "autostart: " + ex.Message); }

        // Kill żywego procesu (z drzewem — .NET MAUI Windows host może mieć helpery)
        foreach (var p in GetRunningProcesses())
        {
            try
            {
                Logger.Log("DesktopCleanup", $"zamykam proces wersji okienkowej (PID {p.Id}).");
                // The whole tree is killed, because the old host may have child processes that
                // keep the EXE locked.
                p.Kill(entireProcessTree: true);
                // Waits up to 5 s per process so the file is more likely to be unlocked before
                // TryDeleteDesktopExe runs.
                p.WaitForExit(5000);
            }
            catch (Exception ex) { Logger.Log("DesktopCleanup", "kill: " + ex.Message); }
            finally { try { p.Dispose(); } catch { } }
        }
    }

    /// <summary>
    /// Próbuje skasować plik <see cref="DesktopExeFileName"/>. Jeżeli plik zablokowany
    /// (proces wciąż żywy — np. Kill poprzedniego kroku), cicho zostawia ścieżkę (kolejny
    /// tick Guarda spróbuje ponownie).
    /// </summary>
    public static void TryDeleteDesktopExe()
    {
        try
        {
            var path = DesktopExePath;
            if (!File.Exists(path)) return;
            // A locked file throws here and is only logged, so a later call can retry.
            File.Delete(path);
            Logger.Log("DesktopCleanup", "usunieto plik wersji okienkowej.");
        }
        catch (Exception ex) { Logger.Log("DesktopCleanup", "delete exe: " + ex.Message); }
    }

    private static Process[] GetRunningProcesses()
    {
        var exeName = Path.GetFileNameWithoutExtension(DesktopExeFileName);
        return Process.GetProcessesByName(exeName);
    }
}
