/*
 * Turns Windows login autostart on or off for the current user by writing or deleting a value
 * under the per-user Run key. The presence of that value is the enabled state.
 */
using Microsoft.Win32;
using FenteBex.MAUI.Shared.Services;

namespace FenteBex.MAUI.Platforms.Windows;

public class AutoStartService : IAutoStartService
{
    private const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

    private static string AppName => InstanceInfo.DesktopAutostartValueName;

    public bool IsSupported => true;

    public bool IsAutoStartEnabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: false);
        // Only a string value counts as enabled. A missing Run key, a missing value or a value of
        // another type all read as disabled.
        return key?.GetValue(AppName) is string;
    }

    public void SetAutoStart(bool enabled)
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
        // If the Run key is absent it is not created, so enabling silently does nothing.
        if (key is null)
            return;

        if (enabled)
        {
            var exePath = Environment.ProcessPath;
            // The path is wrapped in quotes so that a path with spaces stays one command when
            // Windows launches it at login.
            key.SetValue(AppName, $"\"{exePath}\"");
        }
        else
        {
            // A missing value is ignored, so disabling twice does not throw.
            key.DeleteValue(AppName, throwOnMissingValue: false);
        }
    }
}
