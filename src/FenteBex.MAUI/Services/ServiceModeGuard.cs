/*
 * Stops the windowed app from running next to the installed background service.
 * EnforceExclusiveMode treats the service as installed when its key exists under HKLM and asks in
 * a native message box what to do. Cancel exits the process. OK runs RemoveServiceMode, which
 * kills matching guard processes, drops the guard's autostart value and runs an uninstaller or an
 * elevated cmd. The registry is then checked again, and the app exits if the service remains.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using FenteBex.MAUI.Shared.Services;
using Microsoft.Win32;

namespace FenteBex.MAUI.Services;

/// <summary>
/// Wersja okienkowa i wersja w tle (usługa Windows) nie mogą działać równocześnie — paragony
/// wystawiałyby się podwójnie.
/// Okienkowa nie startuje, gdy usługa jest zainstalowana: wykrywa ją i oferuje usunięcie usługi
/// albo zamknięcie siebie.
/// </summary>
public static class ServiceModeGuard
{
    /// <summary>
    /// RemoveServiceMode looks for this file in the app's own base directory and runs it with
    /// --uninstall when it exists.
    /// </summary>
    private const string GuardExeFileName = "FenteBex.Guard.exe";
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    private static string ServiceName => InstanceInfo.ServiceName;

    private static string GuardAutostartValueName => InstanceInfo.GuardAutostartValueName;

    /// <summary>
    /// These are Win32 MessageBox flags that are OR-ed into the type argument. For example,
    /// MB_OKCANCEL | MB_ICONWARNING is 0x01 | 0x30 = 0x31.
    /// </summary>
    private const uint MB_OK = 0x00000000;
    private const uint MB_OKCANCEL = 0x00000001;
    private const uint MB_ICONERROR = 0x00000010;
    private const uint MB_ICONWARNING = 0x00000030;
    private const int IDOK = 1;

    public static void EnforceExclusiveMode()
    {
        try
        {
            if (!IsServiceInstalled())
                return;

            // Service mode wins when both exist.
            var answer = MessageBoxW(IntPtr.Zero,
                $"Wykryto zainstalowaną wersję w tle (usługę) {InstanceInfo.ServiceDisplayName}.\n\n" +
                "Wersja okienkowa i wersja w tle nie mogą działać równocześnie — paragony " +
                "wystawiałyby się podwójnie.\n\n" +
                "OK — usuń wersję w tle i uruchom okienkową (Windows poprosi o potwierdzenie uprawnień).\n" +
                "Anuluj — zamknij okienkową; wersja w tle działa dalej.\n\n" +
                "Baza paragonów i wszystkie ustawienia pozostają bez zmian.",
                "AB eParagon", MB_OKCANCEL | MB_ICONWARNING);

            // Any answer other than OK exits with code 0 before the service is touched. Because
            // Exit ends the process, the catch below does not swallow it.
            if (answer != IDOK)
                Environment.Exit(0);

            RemoveServiceMode();

            // RemoveServiceMode reports nothing back and swallows a cancelled UAC prompt, so
            // checking the registry again is the only way failure is detected.
            if (IsServiceInstalled())
            {
                MessageBoxW(IntPtr.Zero,
                    "Nie udało się usunąć wersji w tle (brak zgody na uprawnienia administratora?).\n\n" +
                    "Wersja okienkowa zostanie zamknięta — wersja w tle działa dalej.",
                    "AB eParagon", MB_OK | MB_ICONERROR);
                Environment.Exit(0);
            }
        }
        catch
        {
            // Never block the app on a detection problem.
        }
    }

    /// <summary>
    /// True only when <paramref name="process"/> runs the executable at <paramref name="exePath"/>.
    /// </summary>
    private static bool IsSameExecutable(Process process, string exePath)
    {
        try
        {
            // Reading MainModule can throw, for example when access is denied. The catch turns
            // that into a result of "not this executable".
            var path = process.MainModule?.FileName;
            // Both paths are normalized and compared without regard to case, so differently
            // written forms of the same Windows path match.
            return path is not null && string.Equals(
                Path.GetFullPath(path), Path.GetFullPath(exePath),
                StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    private static bool IsServiceInstalled()
    {
        try
        {
            // Only the existence of the key is checked, so a stopped service counts as installed
            // just like a running one.
            using var key = Registry.LocalMachine.OpenSubKey($@"SYSTEM\CurrentControlSet\Services\{ServiceName}");
            return key is not null;
        }
        catch
        {
            // A registry read error counts as not installed, and the app starts normally.
            return false;
        }
    }

    /// <summary>Removes the background service.</summary>
    private static void RemoveServiceMode()
    {
        var basePath = Path.Combine(AppContext.BaseDirectory, GuardExeFileName);

        // Processes with this name are killed only when their image is the guard next to this app.
        // Copies in other folders are left running.
        foreach (var process in Process.GetProcessesByName("FenteBex.Guard"))
        {
            try
            {
                if (!IsSameExecutable(process, basePath))
                    continue;

                process.Kill(entireProcessTree: true);
                // The wait is capped at five seconds, so a process that is slow to exit does not
                // hang startup.
                process.WaitForExit(5000);
            }
            catch
            {
                // Already gone.
            }
            finally
            {
                process.Dispose();
            }
        }

        try
        {
            using var runKey = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
            // Dropping the per-user autostart value keeps the guard from being relaunched at the
            // next login.
            runKey?.DeleteValue(GuardAutostartValueName, throwOnMissingValue: false);
        }
        catch
        {
        }

        try
        {
            if (File.Exists(basePath))
            {
                var startInfo = new ProcessStartInfo(basePath, "--uninstall") { UseShellExecute = true };
                using var process = Process.Start(startInfo);
                // This waits without a timeout, and the return skips the cmd fallback whatever the
                // uninstaller's outcome.
                process?.WaitForExit();
                return;
            }

            // No uninstaller on disk — remove the service directly.
            if (ServiceName is { } name && name.IndexOfAny(new[] { '"', '&', '|', '<', '>', '^', '%' }) >= 0)
                return;

            // Because of &, sc delete runs even when net stop fails, for example when the service
            // is already stopped.
            var arguments = $"/c net stop \"{ServiceName}\" & sc delete \"{ServiceName}\"";
            // The runas verb requests elevation through UAC. If the user declines, Process.Start
            // throws Win32Exception, which is caught below.
            var killStartInfo = new ProcessStartInfo("cmd.exe", arguments)
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden
            };

            using var killProcess = Process.Start(killStartInfo);
            killProcess?.WaitForExit();
        }
        catch (Win32Exception)
        {
            // UAC cancelled — the caller re-checks whether the service is still gone.
        }
    }

    /// <summary>
    /// A zero owner handle makes the box ownerless. The return value is the id of the pressed
    /// button, compared against IDOK.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(IntPtr hWnd, string text, string caption, uint type);
}
