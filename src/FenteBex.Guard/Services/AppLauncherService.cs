using System;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using FenteBex.Guard.Models;

namespace FenteBex.Guard.Services;

/// <summary>
/// Serwis-supervisor procesu apki (HKCU Run → ta sama apka pod LocalSystem).
///
/// Wspólny dla DWÓCH trybów pracy tej samej binarki:
/// - tryb LocalSystemService: usługa Windows Service.Start()/Stop() wywołuje ten serwis —
///   usługa zostaje jako odporność końca sesji rdp-only (SCM runs jako SYSTEM, żyje przez
///   wylogowanie usera), a parę z nią jest apka uruchomiona jako SYSTEM przez Process.Start.
/// - tryb GuardLauncher: tylko tray Guarda na HKCU Run; apka startowana przez
///   AppLauncherService.EnsureRunning() wywoływane z tray (Program.TryStartTrayAppOnce)
///   raz na start Guarda, plus poll co 30 s aby respawnować gdy apka padnie mimo naszych
///   retry-watchdogów.
///
/// Cel: usługa serwisowa nie może startować apki bezpośrednio z SESJI AKTUALNEGO
/// (zalogowanego) usera — ta apka dziedziczyłaby HKCU hive usera, co łamie zasadę że apka
/// ma działać tak samo jak aktualnie (rdp jako SYSTEM przez HKCU Run).
///
/// Semantyka (oba tryby):
/// - <see cref="EnsureRunning"/> uruchamia jeden proces apki gdy brak żywego;
/// - <see cref="Stop"/> zabija child z Process.Kill(entireProcessTree:true)
///   (w tym procesów drzewa, np. ewentualnych potomków apki);
/// - <see cref="IsAlive"/> reeksportowany dla wywołania z Program.TryStartTrayAppOnce
///   aby uniknąć duplikatu procesu gdy HKCU Run tez odpaliłby apkę.
/// </summary>
public sealed class AppLauncherService : IDisposable
{
    // Nazwa procesu child (bez rozszerzenia + bez ścieżki) potrzebna w TryReattachAfterStop
    // do weryfikacji że PID z pliku to nadal właściwy proces, nie zdarzenie PID-rollover.
    private static readonly string ChildProcessName =
        Path.GetFileNameWithoutExtension("FenteBex.MAUI.Web.exe"); // "FenteBex.MAUI.Web"

    /// <summary>
    /// Guards _child, the backoff state and the PID file, because EnsureRunning, IsAlive and Stop
    /// can be called from different threads.
    /// </summary>
    private readonly object _lock = new();
    private Process? _child;
    /// <summary>
    /// MinValue lets the first start happen at once.
    /// </summary>
    private DateTime _nextStartAllowedAt = DateTime.MinValue;
    /// <summary>
    /// Counts start attempts since the last reset and indexes BackoffSeconds, capped at its last
    /// entry.
    /// </summary>
    private int _restartCount;

    // Backoff w sekundach: 0, 2, 5, 10, 30 (max). Caller wywołuje EnsureRunning co 5 s.
    private static readonly int[] BackoffSeconds = { 0, 2, 5, 10, 30 };

    private static string PidFilePath => Path.Combine(AppState.CommonDataDir, "app.pid");

    /// <summary>
    /// Upewnia się że apka żyje. Najpierw próbuje re-attach do PID z pliku <see cref="PidFilePath"/>
    /// (żeby po restarcie Guarda nie startować apki ponownie i nie trafić w port-zajęty).
    /// Inkrementować na OnStart po zapłonie, plus periodyczny ping z NotifyLoopAsync (30 s w trybie
    /// LocalSystemService) i poll z tray (EnsureRunning z tray) jako back-up w trybie GuardLauncher.
    /// Wywołania przed upływem bieżącego backoffu (<see cref="BackoffSeconds"/>) zostają skipowane.
    /// </summary>
    public void EnsureRunning()
    {
        lock (_lock)
        {
            // A live child means there is nothing to do; the backoff is not consulted.
            if (IsAliveNoLock()) return;

            // Najpierw re-attach do PID z pliku: Guard restart / reboot usługi — apka być może żyje.
            if (TryReattachNoLock())
            {
                Logger.Log("AppLauncher", $"re-attach do istniejacego procesu apki (PID {_child!.Id}).");
                return;
            }

            // Backoff: nie startuj gdy jeszcze nie minął czas.
            if (DateTime.Now < _nextStartAllowedAt) return;

            StartChildNoLock();
        }
    }

    /// <summary>
    /// Czy child apki jeszcze żyje. Wykryje też adoptowane (z pliku PID) procesy.
    /// Reeksportowane do Program.TryStartTrayAppOnce — ten sprawdza IsAlive PRZED Process.Start
    /// żeby uniknąć duplikatu gdy serwis już uruchomił apkę.
    /// </summary>
    public bool IsAlive()
    {
        // Re-attach is tried only when no child is held, so a known but exited child does not
        // adopt a process here; EnsureRunning handles that case.
        lock (_lock) return IsAliveNoLock() || (_child is null && TryReattachNoLock());
    }

    /// <summary>
    /// Zatrzymuje child apki gdy żyje (Process.Kill(entireProcessTree:true) — drzewo procesów,
    /// w tym ewentualni potomkowie apki). Usuwa plik z PID. Wywoływane z Guard OnStop i Shutdown
    /// w trybie LocalSystemService; w trybie GuardLauncher child apki żyje w hive'ie usera
    /// i nie ma supervisora który by ją zarządzał (umyślnie — tray ma plain Process.Start).
    /// </summary>
    public void Stop()
    {
        lock (_lock)
        {
            // Adopt-an-existing-process umożliwia parę usługa<->apka przeżyć restart Guarda
            // (gdy OnStop pierwszy raz w zalogowaniu nie ma jeszcze IsAliveNoLock ale plik z PID
            // i żywy proces istnieje). W tym trybie żywy plik po reattach jedzie normalnie do Stop.
            if (!IsAliveNoLock() && _child is null) TryReattachNoLock();
            StopNoLock(deletePid: true);
        }
    }

    /// <summary>
    /// Pauzuje serwis na czas modyfikacji instalacji (np. bumpa 'autonomia/instalator' z panelu admina).
    /// Zatrzymuje child apki i zeruje stan restartu — dzięki czemu plik zainstalowany nie jest
    /// blokowany przez uruchomioną apkę (ScheduleAppBumpAndRetry: KillAppForBump); po zakończeniu
    /// modyfikacji TrayApp wywołuje EnsureRunning i apka startuje ponownie z nowym plikiem.
    /// Wywoływany z Program.PauseServiceForFileOperation; odwracane przez ResumeFromMaintenance.
    /// </summary>
    public void StopForRestart()
    {
        lock (_lock)
        {
            StopNoLock(deletePid: true);
            // Resetting the counter and the deadline makes the next EnsureRunning start
            // immediately, with no delay from earlier failures.
            _restartCount = 0;
            _nextStartAllowedAt = DateTime.MinValue;
        }
    }

    /// <summary>
    /// Dispose releases the handle only; it does not kill the child or delete the PID file.
    /// </summary>
    public void Dispose()
    {
        lock (_lock)
        {
            try { _child?.Dispose(); } catch { }
            _child = null;
        }
    }

    // ============ private ============
    private bool IsAliveNoLock()
    {
        // HasExited can throw, for example when the handle cannot be queried; that is treated as
        // not alive.
        try { return _child != null && !_child.HasExited; }
        catch { return false; }
    }

    private void StartChildNoLock()
    {
        var exe = AppState.ServiceExePath;
        if (!File.Exists(exe))
        {
            Logger.Log("AppLauncher", $"nie znaleziono pliku apki: {exe} — pomijam start.");
            // A missing EXE also advances the backoff, so repeated calls are throttled up to 30 s.
            ScheduleBackoffNoLock();
            return;
        }

        // Diagnostyka: apka nasluchuje na porcie z guard-config — jesli ten port jest juz zajety
        // przez INNY proces (druga kopia apki, inny program), apka nie zdola sie uruchomic.
        // Sam proces startuje (Process.Start powodzi na pliku EXE); crash w Program.Main to
        // za wczesnie na guard.log normalny tryb podsowietlony na tym blokiem.
        try
        {
            // Any failure in this port check is swallowed, because it only adds a log line and
            // must not block the start.
            var port = GuardConfig.Load(AppState.GuardConfigPath).AppPort;
            if (IsPortOccupied(port))
                Logger.Log("AppLauncher", $"UWAGA: port {port} jest juz zajety przez inny proces — aplikacja najpewniej sie nie " +
                    "uruchomi (moze dziala druga kopia albo inny program trzyma ten port). Zwolnij port albo zmien port aplikacji " +
                    "w oknie Guarda (pole \"Port aplikacji\").");
        }
        catch { }

        try
        {
            // WaitForExit NIE robimy — apka nasluchuje indefinitely; serwis tylko
            // monitoruje HasExited przy kolejnym EnsureRunning/Stop.
            var psi = new ProcessStartInfo
            {
                FileName = exe,
                WorkingDirectory = Path.GetDirectoryName(exe) ?? AppState.ExeDir,
                UseShellExecute = false,
                CreateNoWindow = true,
                // Bez WindowStyle Hidden — okno apki nie ma konsoli, ale Kestrel w apce
                // slucha na 0.0.0.0:port. Maskowanie okna w Startupie ustawia apka sama.
            };

            var child = Process.Start(psi);
            if (child is null)
            {
                Logger.Log("AppLauncher", "Process.Start zwrocil null — ponawiam z backoffem.");
                ScheduleBackoffNoLock();
                return;
            }

            // The PID is written only after a successful start, so the file always names a process
            // this service launched or adopted.
            _child = child;
            TryWritePidNoLock(child.Id);
            // Every start advances the backoff, even a successful one. Example: with a 5 s caller
            // and repeated crashes, starts come at about 0, 2, 5, 10 and then every 30 s, until a
            // reset by re-attach or StopForRestart.
            ScheduleBackoffNoLock(); // następna próba najwcześniej za <pierwszy backoff> s od teraz.
            Logger.Log("AppLauncher", $"uruchomiono apke (PID {child.Id}, proba restartu #{_restartCount}).");
        }
        catch (Exception ex)
        {
            Logger.Log("AppLauncher", ex);
            ScheduleBackoffNoLock();
        }
    }

    private static bool IsPortOccupied(int port)
    {
        try
        {
            foreach (var ep in IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners())
            {
                // Only the port number is compared, so a listener on any local address counts as
                // occupied.
                if (ep.Port == port) return true;
            }
            return false;
        }
        catch { return false; }
    }

    private void ScheduleBackoffNoLock()
    {
        // Example: with _restartCount 7 the index is capped at 4, so the delay is 30 s.
        var idx = Math.Min(_restartCount, BackoffSeconds.Length - 1);
        var sec = BackoffSeconds[idx];
        _nextStartAllowedAt = DateTime.Now.AddSeconds(sec);
        _restartCount++;
    }

    private void StopNoLock(bool deletePid)
    {
        try
        {
            if (_child is { HasExited: false })
            {
                Logger.Log("AppLauncher", $"zatrzymuje apke (PID {_child.Id}).");
                // Kill with entireProcessTree also ends any children of the app, so they do not
                // keep its port or files.
                _child.Kill(entireProcessTree: true);
                // Krótkie czekanie na wyjście (limit 8 s żeby uniknąć zablokowania
                // Guard OnStop / Shutdown — apka trzyma porty Kestrel/EF i kill
                // na drzewie procesów zazwyczaj finish'uje w sekundach).
                _child.WaitForExit(8000);
            }
        }
        catch (Exception ex) { Logger.Log("AppLauncher", "stop: " + ex.Message); }
        finally
        {
            // Dispose ZAWSZE — nawet gdy WaitForExit upłynął na liczeniu. Bez tego
            // referencja _child wyciekłaby i kolejny EnsureRunning próbowałby do niej
            // sięgnąć mimo że HasExited dalej false przez resztę procesu.
            try { _child?.Dispose(); } catch { }
            _child = null;
            if (deletePid) TryDeletePidNoLock();
        }
    }

    /// <summary>
    /// Próbuje adopcji procesu z pliku PID. Używane na OnStart Guarda (gdy poprzednia
    /// instancja usługi przedostrealiła się na Process.Kill bez zdążenia usunąć pliku)
    /// i w EnsureRunning. Process.GetProcessById(pid) sprawdzi czy proces żyje wg PID;
    /// jeśli żyje, sprawdzi czy to właściwy build apki po nazwie procesu (pole
    /// Process.ProcessName). PID może by zrekuowany przez Windows po reboot — wtedy ten
    /// sam numer innym procesem (rzadko, ale sprawdzamy ProcessName extra protection).
    /// </summary>
    private bool TryReattachNoLock()
    {
        try
        {
            if (!File.Exists(PidFilePath)) return false;
            // An empty, unparseable or non-positive PID is ignored, and the file is left in place.
            if (!int.TryParse(File.ReadAllText(PidFilePath).Trim(), out var pid) || pid <= 0) return false;

            Process proc;
            try { proc = Process.GetProcessById(pid); }
            catch { TryDeletePidNoLock(); return false; }  // PID nie istnieje: stale plik
            // The name check stops an unrelated process that reuses the PID from being adopted and
            // later killed.
            if (proc.HasExited || !string.Equals(proc.ProcessName, ChildProcessName, StringComparison.OrdinalIgnoreCase))
            {
                // PID zrekuowany przez inny proces po reboot: nie refereujemy go (nie nasz).
                proc.Dispose();
                TryDeletePidNoLock();
                return false;
            }

            _child = proc;
            // Adopting a live process resets the backoff, since it counts as a healthy start.
            _restartCount = 0;
            _nextStartAllowedAt = DateTime.MinValue;
            return true;
        }
        catch (Exception ex) { Logger.Log("AppLauncher", "re-attach: " + ex.Message); return false; }
    }

    /// <summary>
    /// Zapis PID dziecka do <see cref="PidFilePath"/> (CommonDataDir/app.pid) — kluczowe
    /// dla odporności parę usługa<->apka na restart Guarda w tej samej sesji usługi
    /// (bez pliku: kill na OnStop + start od nowa, z portem pod kolejnym procesem
    /// przez zombie). Uwaga: transient restart usługi przez SCM z OnStart NIE
    /// restartuje apki (Kill entireProcessTree + adopt), bo OnStart końcowy nie wywołuje
    /// Stop() a pre-existing proces znajduje się w TryReattachNoLock.
    /// </summary>
    private static void TryWritePidNoLock(int pid)
    {
        try
        {
            // The data directory may not exist yet on the first start.
            AppState.EnsureDataDir();
            File.WriteAllText(PidFilePath, pid.ToString());
        }
        catch (Exception ex) { Logger.Log("AppLauncher", "zapis PID: " + ex.Message); }
    }

    private static void TryDeletePidNoLock()
    {
        try { if (File.Exists(PidFilePath)) File.Delete(PidFilePath); }
        catch { }
    }

}
