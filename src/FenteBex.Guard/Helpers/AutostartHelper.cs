using Microsoft.Win32;
using FenteBex.Guard.Services;

namespace FenteBex.Guard.Helpers;

/// <summary>Autostart Guarda przy logowaniu: HKCU Run, wartość <see cref="AppState.AutostartRegValueName"/>, "&lt;exe&gt;" --tray.</summary>
public static class AutostartHelper
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public static void Register(string exePath)
    {
        try
        {
            using var run = Registry.CurrentUser.CreateSubKey(RunKey, writable: true);
            run.SetValue(AppState.AutostartRegValueName, $"\"{exePath}\" --tray", RegistryValueKind.String);
        }
        catch (Exception ex) { Logger.Log("Autostart.Register", ex.Message); }
    }

    public static void Unregister()
    {
        try
        {
            using var run = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
            run?.DeleteValue(AppState.AutostartRegValueName, throwOnMissingValue: false);
        }
        catch (Exception ex) { Logger.Log("Autostart.Unregister", ex.Message); }
    }

    public static bool IsRegistered()
    {
        try
        {
            using var run = Registry.CurrentUser.OpenSubKey(RunKey);
            return run?.GetValue(AppState.AutostartRegValueName) != null;
        }
        catch { return false; }
    }
}
