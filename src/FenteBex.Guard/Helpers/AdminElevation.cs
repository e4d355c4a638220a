using System.ComponentModel;
using System.Diagnostics;
using System.Security.Principal;

namespace FenteBex.Guard.Helpers;

/// <summary>Uprawnienia administratora: sprawdzenie i ponowne uruchomienie Guarda przez UAC (runas).</summary>
public static class AdminElevation
{
    public static bool IsRunningAsAdmin
    {
        get
        {
            try
            {
                using var id = WindowsIdentity.GetCurrent();
                return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch { return false; }
        }
    }

    /// <summary>Uruchamia ten exe z podniesionymi uprawnieniami; null gdy UAC odrzucony.</summary>
    public static Process? StartElevated(string args)
    {
        try
        {
            var exe = Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule!.FileName;
            return Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = true, Verb = "runas" });
        }
        catch (Win32Exception) { return null; } // 1223 = anulowane przez użytkownika
    }

    /// <summary>
    /// Uruchamia kopię z podniesionymi uprawnieniami i czeka na nią; zwraca jej kod wyjścia
    /// (1 gdy UAC odrzucony).
    /// </summary>
    public static int RelaunchAsAdmin(string args)
    {
        using var p = StartElevated(args);
        if (p == null) return 1;
        p.WaitForExit();
        return p.ExitCode;
    }
}
