using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace FenteBex.Guard.Services;

public enum ServiceLogon
{
    LocalSystem,
    User,
}

public sealed record ServiceInstallOptions(
    string ServiceName,
    string DisplayName,
    string BinaryPath,
    ServiceLogon Logon,
    string? Account,
    string? Password,
    string Description);

public sealed class ServiceInstallResult
{
    public bool Ok { get; init; }
    public string Message { get; init; } = "";

    public static ServiceInstallResult Success(string msg) => new() { Ok = true, Message = msg };
    public static ServiceInstallResult Failure(string msg) => new() { Ok = false, Message = msg };
}

/// <summary>
/// Instalacja / usuwanie usługi Windows aplikacji przez SCM (advapi32). Wymaga uprawnień
/// administratora.
/// </summary>
public static class ServiceInstaller
{
    /// <summary>Bieżące konto w postaci DOMENA\użytkownik.</summary>
    public static string CurrentUserNTAccount => WindowsIdentity.GetCurrent().Name;

    public static ServiceInstallResult Install(ServiceInstallOptions o)
    {
        if (ServiceHost.IsInstalled(o.ServiceName))
            return ServiceInstallResult.Failure($"Usługa {o.ServiceName} jest już zainstalowana.");

        string? account = null, password = null;
        if (o.Logon == ServiceLogon.User)
        {
            if (string.IsNullOrWhiteSpace(o.Account))
                return ServiceInstallResult.Failure("Nie podano konta użytkownika dla usługi.");
            account = o.Account;
            password = o.Password ?? "";
            // Konto musi mieć prawo „Logowanie w trybie usługi”, inaczej start kończy się błędem 1069.
            var grant = GrantServiceLogonRight(account);
            if (grant != null) return ServiceInstallResult.Failure(grant);
        }

        var scm = OpenSCManager(null, null, SC_MANAGER_ALL_ACCESS);
        if (scm == IntPtr.Zero) return ServiceInstallResult.Failure("Brak dostępu do menedżera usług: " + LastError());
        try
        {
            var svc = CreateService(scm, o.ServiceName, o.DisplayName, SERVICE_ALL_ACCESS,
                SERVICE_WIN32_OWN_PROCESS, SERVICE_AUTO_START, SERVICE_ERROR_NORMAL,
                $"\"{o.BinaryPath}\"", null, IntPtr.Zero, null, account, password);
            if (svc == IntPtr.Zero) return ServiceInstallResult.Failure("Nie udało się utworzyć usługi: " + LastError());
            try
            {
                var desc = new SERVICE_DESCRIPTION { lpDescription = o.Description };
                ChangeServiceConfig2(svc, SERVICE_CONFIG_DESCRIPTION, ref desc);
            }
            finally { CloseServiceHandle(svc); }
        }
        finally { CloseServiceHandle(scm); }

        Logger.Log("ServiceInstaller", $"zainstalowano {o.ServiceName} ({o.Logon}{(account != null ? " " + account : "")}).");
        return ServiceInstallResult.Success($"Usługa {o.DisplayName} została zainstalowana.");
    }

    public static ServiceInstallResult Uninstall(string name)
    {
        if (!ServiceHost.IsInstalled(name))
            return ServiceInstallResult.Success($"Usługa {name} nie jest zainstalowana.");

        try { ServiceHost.Stop(name, TimeSpan.FromSeconds(30)); }
        catch (Exception ex) { Logger.Log("ServiceInstaller.Stop", ex.Message); }

        var scm = OpenSCManager(null, null, SC_MANAGER_ALL_ACCESS);
        if (scm == IntPtr.Zero) return ServiceInstallResult.Failure("Brak dostępu do menedżera usług: " + LastError());
        try
        {
            var svc = OpenService(scm, name, DELETE);
            if (svc == IntPtr.Zero) return ServiceInstallResult.Failure("Nie udało się otworzyć usługi: " + LastError());
            try
            {
                if (!DeleteService(svc)) return ServiceInstallResult.Failure("Nie udało się usunąć usługi: " + LastError());
            }
            finally { CloseServiceHandle(svc); }
        }
        finally { CloseServiceHandle(scm); }

        Logger.Log("ServiceInstaller", $"usunieto {name}.");
        return ServiceInstallResult.Success($"Usługa {name} została usunięta.");
    }

    /// <summary>Nadaje kontu SeServiceLogonRight; null = OK, inaczej opis błędu.</summary>
    private static string? GrantServiceLogonRight(string account)
    {
        SecurityIdentifier sid;
        try { sid = (SecurityIdentifier)new NTAccount(account).Translate(typeof(SecurityIdentifier)); }
        catch (Exception ex) { return $"Nie znaleziono konta {account}: {ex.Message}"; }

        var attrs = new LSA_OBJECT_ATTRIBUTES();
        var st = LsaOpenPolicy(IntPtr.Zero, ref attrs, POLICY_CREATE_ACCOUNT | POLICY_LOOKUP_NAMES, out var policy);
        if (st != 0) return "Nie udało się nadać prawa logowania jako usługa: " + new Win32Exception(LsaNtStatusToWinError(st)).Message;
        try
        {
            var sidBytes = new byte[sid.BinaryLength];
            sid.GetBinaryForm(sidBytes, 0);
            var right = "SeServiceLogonRight";
            var rights = new LSA_UNICODE_STRING
            {
                Buffer = right,
                Length = (ushort)(right.Length * 2),
                MaximumLength = (ushort)((right.Length + 1) * 2),
            };
            st = LsaAddAccountRights(policy, sidBytes, new[] { rights }, 1);
            return st == 0 ? null : "Nie udało się nadać prawa logowania jako usługa: " + new Win32Exception(LsaNtStatusToWinError(st)).Message;
        }
        finally { LsaClose(policy); }
    }

    private static string LastError() => new Win32Exception(Marshal.GetLastWin32Error()).Message;

    // ── advapi32 ──
    private const uint SC_MANAGER_ALL_ACCESS = 0xF003F;
    private const uint SERVICE_ALL_ACCESS = 0xF01FF;
    private const uint DELETE = 0x10000;
    private const uint SERVICE_WIN32_OWN_PROCESS = 0x10;
    private const uint SERVICE_AUTO_START = 0x2;
    private const uint SERVICE_ERROR_NORMAL = 0x1;
    private const uint SERVICE_CONFIG_DESCRIPTION = 1;
    private const uint POLICY_CREATE_ACCOUNT = 0x10;
    private const uint POLICY_LOOKUP_NAMES = 0x800;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SERVICE_DESCRIPTION { public string lpDescription; }

    [StructLayout(LayoutKind.Sequential)]
    private struct LSA_OBJECT_ATTRIBUTES
    {
        public int Length; public IntPtr RootDirectory; public IntPtr ObjectName;
        public uint Attributes; public IntPtr SecurityDescriptor; public IntPtr SecurityQualityOfService;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct LSA_UNICODE_STRING
    {
        public ushort Length; public ushort MaximumLength;
        [MarshalAs(UnmanagedType.LPWStr)] public string Buffer;
    }

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr OpenSCManager(string? machine, string? database, uint access);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr CreateService(IntPtr scm, string name, string displayName, uint access,
        uint serviceType, uint startType, uint errorControl, string binaryPath, string? loadOrderGroup,
        IntPtr tagId, string? dependencies, string? account, string? password);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr OpenService(IntPtr scm, string name, uint access);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DeleteService(IntPtr svc);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool ChangeServiceConfig2(IntPtr svc, uint infoLevel, ref SERVICE_DESCRIPTION info);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool CloseServiceHandle(IntPtr handle);

    [DllImport("advapi32.dll")]
    private static extern uint LsaOpenPolicy(IntPtr systemName, ref LSA_OBJECT_ATTRIBUTES attrs, uint access, out IntPtr policy);

    [DllImport("advapi32.dll")]
    private static extern uint LsaAddAccountRights(IntPtr policy, byte[] sid, LSA_UNICODE_STRING[] rights, uint count);

    [DllImport("advapi32.dll")]
    private static extern uint LsaClose(IntPtr policy);

    [DllImport("advapi32.dll")]
    private static extern int LsaNtStatusToWinError(uint status);
}
