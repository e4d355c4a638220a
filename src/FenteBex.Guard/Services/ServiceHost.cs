using System;
using System.ServiceProcess;

namespace FenteBex.Guard.Services;

/// <summary>
/// Sterowanie usługą Windows aplikacji (SCM przez ServiceController). Start/Stop/Restart
/// rzucają wyjątek po przekroczeniu limitu czasu; odmowa dostępu przychodzi jako
/// InvalidOperationException z Win32Exception (5) w InnerException.
/// </summary>
public static class ServiceHost
{
    public static bool IsInstalled(string name) => GetStatus(name) != null;

    public static ServiceControllerStatus? GetStatus(string name)
    {
        try
        {
            using var sc = new ServiceController(name);
            return sc.Status; // brak usługi → InvalidOperationException
        }
        catch { return null; }
    }

    public static void Start(string name, TimeSpan timeout)
    {
        using var sc = new ServiceController(name);
        if (sc.Status == ServiceControllerStatus.Running) return;
        if (sc.Status != ServiceControllerStatus.StartPending) sc.Start();
        sc.WaitForStatus(ServiceControllerStatus.Running, timeout); // System.ServiceProcess.TimeoutException
    }

    public static void Stop(string name, TimeSpan timeout)
    {
        using var sc = new ServiceController(name);
        if (sc.Status == ServiceControllerStatus.Stopped) return;
        if (sc.Status != ServiceControllerStatus.StopPending) sc.Stop();
        sc.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
    }

    /// <summary>Stop i start; każda faza dostaje połowę limitu.</summary>
    public static void Restart(string name, TimeSpan timeout)
    {
        var half = TimeSpan.FromTicks(timeout.Ticks / 2);
        Stop(name, half);
        Start(name, half);
    }

    public static string FriendlyStatus(ServiceControllerStatus? status) => status switch
    {
        ServiceControllerStatus.Running => "uruchomiona",
        ServiceControllerStatus.Stopped => "zatrzymana",
        ServiceControllerStatus.StartPending => "uruchamianie…",
        ServiceControllerStatus.StopPending => "zatrzymywanie…",
        ServiceControllerStatus.Paused => "wstrzymana",
        ServiceControllerStatus.PausePending => "wstrzymywanie…",
        ServiceControllerStatus.ContinuePending => "wznawianie…",
        _ => "stan nieznany",
    };
}
