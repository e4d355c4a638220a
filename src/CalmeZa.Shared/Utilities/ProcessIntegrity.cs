/*
 * Tells whether the process belongs to the Administrators role while its token integrity level is
 * below high, as with a UAC-filtered token. The answer is computed once on first access and
 * cached, and it is false on non-Windows systems or on any error.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace CalmeZa.Shared.Utilities;

public static class ProcessIntegrity
{
    /// <summary>
    /// 0x3000 is the Windows high mandatory integrity level RID.
    /// </summary>
    public const int HighRid = 0x3000;

    private static readonly Lazy<bool> _administratorBelowHigh = new(Detect);
    public static bool IsAdministratorBelowHigh => _administratorBelowHigh.Value;

    public static bool AdministratorBelowHigh(bool isAdministrator, int integrityRid) =>
        isAdministrator && integrityRid > 0 && integrityRid < HighRid;

    private static bool Detect()
    {
        try
        {
            if (!OperatingSystem.IsWindows()) return false;
            using var identity = WindowsIdentity.GetCurrent();
            if (!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator)) return false;
            return AdministratorBelowHigh(true, IntegrityRid(identity.Token));
        }
        catch { return false; }
    }

    /// <summary>
    /// 25 is TokenIntegrityLevel in the Windows TOKEN_INFORMATION_CLASS enumeration.
    /// </summary>
    private const int TokenIntegrityLevel = 25;

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(
        nint token, int infoClass, nint info, int length, out int returnLength);

    private static int IntegrityRid(nint token)
    {
        // The first call passes no buffer only to learn the required size in needed.
        GetTokenInformation(token, TokenIntegrityLevel, 0, 0, out var needed);
        if (needed <= 0) return 0;
        var buffer = Marshal.AllocHGlobal(needed);
        try
        {
            if (!GetTokenInformation(token, TokenIntegrityLevel, buffer, needed, out _))
                return 0;
            if (!OperatingSystem.IsWindows()) return 0;
            // The buffer starts with a TOKEN_MANDATORY_LABEL whose first field points to the label
            // SID. The RID is the last part of its string form, so "S-1-16-8192" yields 8192.
            var sid = new SecurityIdentifier(Marshal.ReadIntPtr(buffer)).Value;
            return int.TryParse(sid.Substring(sid.LastIndexOf('-') + 1), out var rid) ? rid : 0;
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }
}
