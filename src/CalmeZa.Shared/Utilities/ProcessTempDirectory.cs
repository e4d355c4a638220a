using System.Security.Principal;

namespace CalmeZa.Shared.Utilities;

/// <summary>
/// Proces działający na zwykłym koncie może odziedziczyć TEMP wskazujący na C:\WINDOWS\Temp.
/// Wtedy TEMP zostaje przestawiony na katalog Temp w LocalAppData tego konta.
/// Konta usługowe (SYSTEM, LocalService, NetworkService) zachowują swój TEMP.
/// </summary>
public static class ProcessTempDirectory
{
    /// <summary>
    /// Pure decision with no side effects, so it can be tested without touching the environment.
    /// Returns null when TEMP should stay as it is, otherwise the new folder.
    /// </summary>
    public static string? DecideTarget(
        string? currentTemp,
        string? windowsDir,
        bool isServiceSystemAccount,
        string? localAppData)
    {
        // Service accounts keep their TEMP even when it is the Windows Temp folder.
        if (isServiceSystemAccount)
            return null;
        if (string.IsNullOrWhiteSpace(currentTemp) || string.IsNullOrWhiteSpace(windowsDir))
            return null;
        // Only the exact Windows\Temp folder triggers a change; any other custom TEMP is left
        // alone.
        if (!SamePath(currentTemp, Path.Combine(windowsDir, "Temp")))
            return null;
        if (string.IsNullOrWhiteSpace(localAppData))
            return null;

        var target = Path.Combine(localAppData, "Temp");
        // Returns null when LocalAppData\Temp is already the current TEMP, so a second call
        // changes nothing.
        return SamePath(target, currentTemp) ? null : target;
    }

    /// <summary>
    /// Przestawia TEMP i TMP bieżącego procesu na katalog Temp w LocalAppData konta, gdy jest to potrzebne.
    /// Niepowodzenie jest zwracane w wyniku, ale nie blokuje startu integracji.
    /// </summary>
    public static Result EnsureUsableForCurrentAccount()
    {
        // Set before the try so that the failure result can still report the starting folder.
        var current = "";
        try
        {
            current = Path.GetTempPath();
            bool systemAccount;
            using (var identity = WindowsIdentity.GetCurrent())
            {
                var sid = identity.User;
                // A null User SID counts as a normal account.
                systemAccount = sid != null
                    && (sid.IsWellKnown(WellKnownSidType.LocalSystemSid)
                        || sid.IsWellKnown(WellKnownSidType.LocalServiceSid)
                        || sid.IsWellKnown(WellKnownSidType.NetworkServiceSid));
            }
            var target = DecideTarget(current,
                Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                systemAccount,
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
            if (target is null)
                return new Result(false, current, null, null);

            // The folder is created and a probe file is written and deleted before TEMP is
            // switched, so a folder that cannot be written fails here and TEMP stays unchanged.
            Directory.CreateDirectory(target);
            var probe = Path.Combine(target, "abconnect-temp-" + Guid.NewGuid().ToString("N") + ".tmp");
            File.WriteAllText(probe, "ok");
            File.Delete(probe);
            // Only the current process environment changes; TMP is set as well because either
            // variable may be read for the temp path.
            Environment.SetEnvironmentVariable("TEMP", target);
            Environment.SetEnvironmentVariable("TMP", target);
            return new Result(true, current, target, null);
        }
        catch (Exception e)
        {
            // Any failure becomes a result instead of an exception, so startup goes on.
            return new Result(false, current, null, e.GetType().Name + ": " + e.Message);
        }
    }

    private static bool SamePath(string a, string b)
    {
        // Full paths with trailing separators removed, compared without case, so
        // "C:\Windows\Temp\" matches "c:\windows\temp".
        static string N(string p) => Path.GetFullPath(p).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        try
        {
            return string.Equals(N(a), N(b), StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // A path that cannot be resolved never counts as equal.
            return false;
        }
    }

    public sealed record Result(bool Changed, string From, string? To, string? Problem);
}
