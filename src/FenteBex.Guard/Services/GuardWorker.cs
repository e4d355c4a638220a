using System;
using System.Collections.Generic;
using System.Net.Http;
using System.ServiceProcess;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using FenteBex.Guard.Models;

namespace FenteBex.Guard.Services;

/// <summary>
/// Pilnuje lifecyclu appki fiskalnej co PollInterval (3s domyślnie):
/// odczyt stanu (Type, ChildAlive, ServiceStatus) i — gdy stan się zmienił —
/// wystrzał <see cref="StatusChanged"/>. Osobne pętle: health-check, pilnowanie
/// procesu w trybie launcher oraz co UpdateCheckInterval sprawdzanie aktualizacji
/// z apply update + emit <see cref="UpdateCheckCompleted"/>.
/// </summary>
public sealed class GuardWorker : IDisposable
{
    /// <summary>
    /// HttpClient dla health-checku. Singleton — pojedynczy na proces,
    /// reużywa connection pool. 5s timeout — nie chcemy wisieć w poll loop.
    /// </summary>
    private static readonly HttpClient _healthHttp = new()
    {
        Timeout = TimeSpan.FromSeconds(5),
    };

    public InstallType Type { get; private set; } = InstallType.None;
    public ServiceControllerStatus? ServiceStatus { get; private set; }
    public bool ChildAlive { get; private set; }
    public AppLauncherService? AppLauncher { get; private set; }
    public UpdateCheckResult? LastUpdateCheck { get; private set; }
    public DateTime? LastUpdateCheckAt { get; private set; }
    public string? PendingGuardVersion { get; private set; }
    public bool IsAnyInstalled => Type != InstallType.None;

    /// <summary>Stan fiskalizacji odczytany z appki (null = nieznany).</summary>
    public bool? Fiscalizing { get; private set; }
    public string? FiscalReason { get; private set; }

    /// <summary>True gdy appka nie odpowiada i wysłano powiadomienie.</summary>
    public bool AppNotResponding => _healthAlertActive;

    /// <summary>Powód alertu w tray (null = wszystko działa).</summary>
    public string? NotFiscalizingReason =>
        TrayAlertReason(Type, IsRunning, _userStopped, AppNotResponding, Fiscalizing, FiscalReason);

    public static string? TrayAlertReason(InstallType type, bool running, bool userStopped, bool appNotResponding, bool? fiscalizing, string? fiscalReason)
    {
        if (type == InstallType.None) return "Program nie jest zainstalowany";
        // The order sets priority: not installed, then not running, then not responding, then not
        // fiscalizing. Only the first match is shown.
        if (!running) return userStopped ? "Aplikacja zatrzymana" : "Aplikacja nie działa";
        if (appNotResponding) return "Aplikacja nie odpowiada";
        if (fiscalizing == false)
            return string.IsNullOrWhiteSpace(fiscalReason) ? "Nie fiskalizuje" : fiscalReason.Trim();
        return null;
    }

    public bool IsRunning => Type switch
    {
        InstallType.WindowsService => ServiceStatus == ServiceControllerStatus.Running,
        InstallType.GuardLaunched => ChildAlive,
        _ => false,
    };

    public TimeSpan PollInterval { get; init; } = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Pierwszy check update'u ~30s po starcie — daj appce czas ustabilizować się.
    /// </summary>
    public TimeSpan UpdateCheckInitialDelay { get; init; } = TimeSpan.FromSeconds(30);
    public TimeSpan UpdateCheckInterval { get; init; } = TimeSpan.FromMinutes(5);
    private DateTime _nextPanelCheckDue = DateTime.MinValue;
    public TimeSpan PanelCheckInterval { get; init; } = TimeSpan.FromHours(1);
    // Health-check: lokalny HTTP probe na porcie uruchomionej appki.
    // Odpowiada na pytanie "czy appka żyje i odpowiada".
    public TimeSpan HealthCheckInterval { get; init; } = TimeSpan.FromSeconds(30);
    public int HealthFailThreshold { get; init; } = 3;     // 3 × 30s = 1.5 min do powiadomienia
    public TimeSpan HealthRenotifyInterval { get; init; } = TimeSpan.FromMinutes(5);
    public TimeSpan HealthStartupGrace { get; init; } = TimeSpan.FromSeconds(20);
    // Pętla LaunchLoop: pilnuje, żeby w trybie launcher appka działała.
    public TimeSpan LaunchPollInterval { get; init; } = TimeSpan.FromSeconds(3);

    private DateTime _lastHealthNotify = DateTime.MinValue;
    private CancellationTokenSource? _cts;
    private Task? _statusLoop;
    private Task? _updateLoop;
    private Task? _healthLoop;
    private Task? _launchLoop;
    private int _healthFails;
    private bool _healthAlertActive;   // true = appka nie odpowiada, powiadomienie wysłane
    private volatile bool _suppressLaunch;
    // Operator ręcznie ubił appkę (Quit z traya, Service Stop) — LaunchLoop nie wskrzesza, dopóki nie kliknie Start.
    private volatile bool _userStopped;
    private int _notFiscalizingStreak;
    private bool _notifiedOnce;

    /// <summary>Event: stan zmienił się + UI panel/tray reflect (`StatusChanged`).</summary>
    public event Action? StatusChanged;
    /// <summary>Event: po każdym sprawdzeniu aktualizacji (cache odświeżony).</summary>
    public event Action<UpdateCheckResult>? UpdateCheckCompleted;
    /// <summary>Event: Guard update pobrany → UI toast "restart guard".</summary>
    public event Action<string>? GuardUpdateDownloaded;
    /// <summary>Event: Web update applied (sukces lub fail).</summary>
    public event Action<UpdateApplyResult>? UpdateApplied;
    /// <summary>Event: appka przestała odpowiadać (N kolejnych timeoutów) — TrayHost odpali powiadomienie Windows.</summary>
    public event Action<string, string>? HealthDown;
    /// <summary>Event: appka odpowiada ponownie po okresie niedostępności.</summary>
    public event Action<string, string>? HealthRecovered;

    /// <summary>
    /// Flag "operator ręcznie ubił appkę" — eksponowany dla TrayHost (Quit menu).
    /// LaunchLoop i health-check sprawdzają go: gdy true, appka nie jest wskrzeszana ani monitorowana.
    /// </summary>
    public bool UserStopped
    {
        get => _userStopped;
        set => _userStopped = value;
    }

    public void Start()
    {
        // A second Start while running is ignored. The loops are started only once per StopAsync
        // cycle.
        if (_cts is not null) return;

        // Upewnij się, że config.json ma wylosowaną godzinę nocnego okna aktualizacji.
        try
        {
            var cfg = GuardConfig.EnsureUpdateTimeDrawn(AppState.GuardConfigPath);
            Logger.Log("GuardWorker.Start",
                $"nocne okno aktualizacji: {cfg.ServiceUpdateCheckHour:00}:{cfg.ServiceUpdateCheckMinute:00}");
        }
        catch (Exception ex) { Logger.Log("GuardWorker.Start", ex); }

        _cts = new CancellationTokenSource();
        _statusLoop = Task.Run(() => StatusLoopAsync(_cts.Token));
        _updateLoop = Task.Run(() => UpdateLoopAsync(_cts.Token));
        _healthLoop = Task.Run(() => HealthLoopAsync(_cts.Token));
        _launchLoop = Task.Run(() => LaunchLoopAsync(_cts.Token));
        Logger.Log("GuardWorker.Start",
            $"poll={PollInterval.TotalSeconds:F1}s updateCheck=initial+{UpdateCheckInitialDelay.TotalSeconds:F0}s repeat={UpdateCheckInterval.TotalMinutes:F0}m");
    }

    public async Task StopAsync(bool stopChild = false)
    {
        if (_cts is null) return;
        _cts.Cancel();
        try
        {
            var tasks = new List<Task>();
            if (_statusLoop is not null) tasks.Add(_statusLoop);
            if (_updateLoop is not null) tasks.Add(_updateLoop);
            if (_healthLoop is not null) tasks.Add(_healthLoop);
            if (_launchLoop is not null) tasks.Add(_launchLoop);
            // Waits for every loop to see the cancel before AppLauncher is disposed and the token
            // source freed. This stops a loop from using a disposed launcher.
            await Task.WhenAll(tasks).ConfigureAwait(false);
        }
        catch { /* ct-cancel, swallow */ }

        if (stopChild)
        {
            try { AppLauncher?.Stop(); }
            catch (Exception ex) { Logger.Log("GuardWorker.StopChild", ex); }
        }
        // AppLauncher is disposed but not set to null. A later Start would hand the same instance
        // to LaunchLoop.
        try { AppLauncher?.Dispose(); } catch { }

        _cts.Dispose();
        _cts = null;
        _statusLoop = null;
        _updateLoop = null;
        _healthLoop = null;
        _launchLoop = null;
        Logger.Log("GuardWorker.Stop", $"ok (stopChild={stopChild})");
    }

    public void Dispose()
    {
        // Blocks the calling thread until the loops stop. On a UI thread this relies on
        // ConfigureAwait(false) in StopAsync.
        try { StopAsync().GetAwaiter().GetResult(); } catch { }
    }

    /// <summary>
    /// Re-poll statusu natychmiast — TrayHostu używany po Start/Stop/Quit click,
    /// żeby menu zaraz zaktualizowało się bez czekania 3s na cykl pollera.
    /// </summary>
    public void Refresh()
    {
        var snap = ReadCurrent();
        ApplyAndNotify(snap);
    }

    public async Task<UpdateCheckResult> CheckUpdatesNowAsync(CancellationToken ct = default)
    {
        // Same rule as the loop: the hourly timer is pushed only on success. The manual check does
        // not fire UpdateCheckCompleted.
        var result = await UpdateClient.CheckAsync(GuardConfig.Load(AppState.GuardConfigPath).UseBeta, ct).ConfigureAwait(false);
        LastUpdateCheck = result;
        LastUpdateCheckAt = DateTime.Now;
        if (result.ErrorMessage is null)
            _nextPanelCheckDue = DateTime.Now + PanelCheckInterval;
        return result;
    }

    private async Task StatusLoopAsync(CancellationToken ct)
    {
        // Pierwszy read natychmiast (żeby tray od razu wiedział) + potem co PollInterval.
        Refresh();
        while (!ct.IsCancellationRequested)
        {
            try { await Task.Delay(PollInterval, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }

            var snap = ReadCurrent();
            ApplyAndNotify(snap);
        }
    }

    /// <summary>
    /// Launcher loop: jeżeli w trybie GuardLaunched appka zginęła, uruchom ją ponownie.
    /// Pomija respawn podczas aplikowania aktualizacji i gdy operator sam zatrzymał appkę.
    /// </summary>
    private async Task LaunchLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                if (Type == InstallType.GuardLaunched && !_suppressLaunch && !_userStopped)
                {
                    AppLauncher ??= new AppLauncherService();
                    AppLauncher.EnsureRunning();
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                Logger.Log("GuardWorker.LaunchLoop", ex);
            }

            try { await Task.Delay(LaunchPollInterval, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Health-check przez lokalny port-probe:
    /// <list type="bullet">
    /// <item><b>GuardLaunched</b> — appka zawieszona pomimo żywego procesu zostaje
    /// zatrzymana (StopForRestart), a LaunchLoop uruchamia ją ponownie.</item>
    /// <item><b>WindowsService</b> — tylko powiadomienie, bez ubijania.</item>
    /// </list>
    /// </summary>
    private async Task HealthLoopAsync(CancellationToken ct)
    {
        // Initial wait: daj appce czas na start serwera zanim probe zaliczy false negative.
        try { await Task.Delay(HealthStartupGrace, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }

        while (!ct.IsCancellationRequested)
        {
            try
            {
                bool monitored = IsAnyInstalled && !_userStopped;
                // In service mode only a Running service is probed. A stopped or starting service
                // is reported by IsRunning, not as a health outage.
                if (monitored && Type == InstallType.WindowsService) monitored = ServiceStatus == ServiceControllerStatus.Running;

                if (monitored)
                {
                    // Lokalny port-probe, szybki (≤5s timeout).
                    bool alive = await ProbeAppAliveAsync(ct).ConfigureAwait(false);
                    // Fiscal status is read only after a live probe. A dead app gets an unknown
                    // state instead of a stale "fiscalizing".
                    if (alive) await RefreshFiscalStatusAsync(ct).ConfigureAwait(false);
                    else SetFiscalStatus(null, null);
                    if (alive)
                    {
                        if (_healthAlertActive)
                        {
                            _healthAlertActive = false;
                            Logger.Log("GuardWorker.Health", "aplikacja znów odpowiada — powiadomienie o powrocie");
                            SafeFireHealth(HealthRecovered, AppState.ServiceDisplayName, "Aplikacja fiskalna znów działa.");
                        }
                        _healthFails = 0;
                    }
                    else
                    {
                        _healthFails++;
                        // With the defaults, three failed probes 30 s apart, after the 20 s
                        // startup grace, give about 1.5 min before the first alert.
                        if (_healthFails >= HealthFailThreshold)
                        {
                            // Tryb launcher: zawieszona appka jest ubijana, LaunchLoop ją wskrzesza.
                            if (Type == InstallType.GuardLaunched && !_healthAlertActive && AppLauncher is { } launcher)
                            {
                                Logger.Log("GuardWorker.Health",
                                    $"launcher: aplikacja zawieszona ({_healthFails} prób) — ubijam i restartuje proces.");
                                try { launcher.StopForRestart(); }
                                catch (Exception ex) { Logger.Log("GuardWorker.Health", ex); }
                            }

                            var now = DateTime.Now;
                            // The first crossing of the threshold notifies at once. While the
                            // outage lasts, it notifies again at most once per
                            // HealthRenotifyInterval (5 min by default).
                            if (!_healthAlertActive || now - _lastHealthNotify >= HealthRenotifyInterval)
                            {
                                _healthAlertActive = true;
                                _lastHealthNotify = now;
                                Logger.Log("GuardWorker.Health", $"aplikacja nie odpowiada ({_healthFails} prób z rzędu) — powiadomienie Windows wysłane");
                                SafeFireHealth(HealthDown, AppState.ServiceDisplayName + " — brak odpowiedzi",
                                    "Aplikacja fiskalna nie odpowiada. Paragony mogą się nie wystawiać — sprawdź albo uruchom ponownie.");
                            }
                        }
                    }
                }
                else
                {
                    // When nothing is monitored the counters and alert are cleared, so a later
                    // restart begins from zero failures. HealthRecovered is not fired in this
                    // case.
                    _healthFails = 0;
                    _healthAlertActive = false;
                    SetFiscalStatus(null, null);
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                Logger.Log("GuardWorker.HealthLoop", ex);
            }

            try { await Task.Delay(HealthCheckInterval, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Lokalny port-probe <c>GET /</c> na porcie z config.json.
    /// 5s timeout — wystarczy na lokalny roundtrip; jakby appka zwisła bardziej,
    /// to czekamy na kolejny tick.
    /// </summary>
    private async Task<bool> ProbeAppAliveAsync(CancellationToken ct)
    {
        int port;
        try { port = GuardConfig.Load(AppState.GuardConfigPath).AppPort; }
        catch { return true; }   // failure open: nie podejrzewaj deadu jeżeli config.json niedostępny
        // A port outside 1..65535 also counts as alive. There is nothing to probe, so the code
        // raises no alarm.
        if (port is < 1 or > 65535) return true;   // zły port → nie alarmuj

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get,
                $"http://localhost:{port}/");
            // ResponseHeadersRead returns once the headers arrive. Any status code, including 404
            // or 500, means the server is listening.
            using var _ = await _healthHttp.SendAsync(req,
                HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            // Jakakolwiek odpowiedź = serwer żyje.
            return true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { return false; }
    }

    /// <summary>
    /// Dodatkowy BEST-EFFORT probe stanu fiskalizacji po udanym liveness ping (ten sam port,
    /// ~5s timeout) na <c>GET /api/guard/status</c>. Informacyjny — pole do tray menu i logu.
    /// </summary>
    private async Task RefreshFiscalStatusAsync(CancellationToken ct)
    {
        int port;
        try { port = GuardConfig.Load(AppState.GuardConfigPath).AppPort; }
        catch { SetFiscalStatus(null, null); return; }
        if (port is < 1 or > 65535) { SetFiscalStatus(null, null); return; }

        try
        {
            using var resp = await _healthHttp.GetAsync($"http://localhost:{port}/api/guard/status", ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) { SetFiscalStatus(null, null); return; }
            var (fiscalizing, reason) = ParseFiscalStatus(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            _notFiscalizingStreak = fiscalizing == false ? _notFiscalizingStreak + 1 : 0;
            // A single "not fiscalizing" reading is ignored. Only the second one in a row reaches
            // SetFiscalStatus, so one bad answer does not raise a tray alert. Any other result
            // resets the streak to 0.
            if (fiscalizing == false && _notFiscalizingStreak < 2) return;
            SetFiscalStatus(fiscalizing, reason);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            Logger.Log("GuardWorker.FiscalStatus", "nie udało się odczytać stanu fiskalizacji (" + ex.GetType().Name + ")");
            SetFiscalStatus(null, null);
        }
    }

    public static (bool? Fiscalizing, string? Reason) ParseFiscalStatus(string? json)
    {
        try
        {
            // A null body is parsed as an empty string. That throws JsonException and yields
            // (null, null), the same as malformed JSON.
            using var doc = JsonDocument.Parse(json ?? "");
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("fiscalizing", out var f) ||
                f.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                return (null, null);
            string? reason = root.TryGetProperty("reason", out var r) && r.ValueKind == JsonValueKind.String
                ? r.GetString() : null;
            return (f.GetBoolean(), reason);
        }
        catch (JsonException) { return (null, null); }
    }

    private void SetFiscalStatus(bool? fiscalizing, string? reason)
    {
        // An unknown state (null) also resets the streak, so an outage between two negative
        // readings starts the count again.
        if (!fiscalizing.HasValue) _notFiscalizingStreak = 0;
        // With no change nothing is logged and StatusChanged is not fired. This keeps the
        // 30-second health tick from flooding the UI.
        if (Fiscalizing == fiscalizing && FiscalReason == reason) return;
        // The tray reason is worked out before and after the change, and only a real change of the
        // text is logged.
        var before = NotFiscalizingReason;
        Fiscalizing = fiscalizing;
        FiscalReason = reason;
        var after = NotFiscalizingReason;
        if (before != after) Logger.Log("GuardWorker.FiscalStatus", after is null ? "fiskalizacja działa" : "nie fiskalizuje: " + after);
        try { StatusChanged?.Invoke(); } catch (Exception ex) { Logger.Log("GuardWorker.FiscalStatus", ex); }
    }

    private static void SafeFireHealth(Action<string, string>? ev, string title, string msg)
    {
        try { ev?.Invoke(title, msg); }
        catch (Exception ex) { Logger.Log("GuardWorker.HealthNotify", ex); }
    }

    private Snapshot ReadCurrent()
    {
        // An installed service takes priority. The launcher runMode is read only when no service
        // exists, so the two modes are never reported together.
        if (ServiceHost.IsInstalled(AppState.ServiceName))
        {
            var status = ServiceHost.GetStatus(AppState.ServiceName);
            return new Snapshot(InstallType.WindowsService, status, ChildAlive: false);
        }

        // GuardLaunched: read config.json runMode marker.
        var cfg = GuardConfig.Load(AppState.GuardConfigPath);
        if (string.Equals(cfg.RunMode, "launcher", StringComparison.OrdinalIgnoreCase))
        {
            // Created lazily and shared with LaunchLoop. Both the status poll and LaunchLoop can
            // reach this ??= at the same time.
            AppLauncher ??= new AppLauncherService();
            bool alive = AppLauncher.IsAlive();
            return new Snapshot(InstallType.GuardLaunched, Status: null, ChildAlive: alive);
        }

        return new Snapshot(InstallType.None, Status: null, ChildAlive: false);
    }

    private void ApplyAndNotify(Snapshot snap)
    {
        // Notify only when something changed (or on the first snapshot).
        if (_notifiedOnce &&
            snap.Type        == Type &&
            snap.Status      == ServiceStatus &&
            snap.ChildAlive  == ChildAlive)
        {
            return;
        }

        _notifiedOnce = true;
        Type = snap.Type;
        ServiceStatus = snap.Status;
        ChildAlive = snap.ChildAlive;

        // Refresh from the UI and the poll loop can both call this. Subscribers may run on either
        // thread.
        try { StatusChanged?.Invoke(); }
        catch (Exception ex) { Logger.Log("GuardWorker.StatusChanged", ex); }
    }

    private async Task UpdateLoopAsync(CancellationToken ct)
    {
        // Initial delay żeby appka dostała czas na start serwera.
        try { await Task.Delay(UpdateCheckInitialDelay, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }

        var guardSelfUpdate = new GuardSelfUpdateService();
        bool isInitialIteration = true;   // pierwszy pass — applyujemy natychmiast bez czekania na nightHour

        while (!ct.IsCancellationRequested)
        {
            // config.json czytamy OD NOWA co obrót pętli — inaczej zmiana kanału
            // wymagałaby restartu Guard'a, żeby zaczął sprawdzać dostępność z nowego kanału.
            var cfg = GuardConfig.Load(AppState.GuardConfigPath);
            // Przycinamy guard.log co obrót pętli — bez tego plik rośnie bez ograniczeń.
            Logger.TrimToMaxSize(cfg.LogMaxSizeMb);
            // In the night window panelDue is true on every 5-minute cycle, so the manifest is
            // checked about 12 times within the 60 minutes.
            bool panelDue = DateTime.Now >= _nextPanelCheckDue
                || IsInsideNightWindow(DateTime.Now, cfg.ServiceUpdateCheckHour, cfg.ServiceUpdateCheckMinute);
            try
            {
                // 1) sprawdź manifest gdy upłynął PanelCheckInterval LUB trwa nocne okno.
                if (panelDue && Type != InstallType.None)
                {
                    LastUpdateCheck = await UpdateClient.CheckAsync(cfg.UseBeta, ct).ConfigureAwait(false);
                    LastUpdateCheckAt = DateTime.Now;
                    // Only a good check pushes the next due time an hour ahead. After an error,
                    // panelDue stays true and the next 5-minute cycle tries again.
                    if (LastUpdateCheck.ErrorMessage is null)
                        _nextPanelCheckDue = DateTime.Now + PanelCheckInterval;
                    var res = LastUpdateCheck;
                    Logger.Log("GuardWorker.UpdateCheck",
                        $"current={res.CurrentVersion} latest={res.LatestVersion} available={res.UpdateAvailable} force={res.ForceUpdate} channel={(cfg.UseBeta ? "beta" : "stable")}");

                    try { UpdateCheckCompleted?.Invoke(res); }
                    catch (Exception ex) { Logger.Log("GuardWorker.UpdateCheckCompleted", ex); }
                }
                // 2) prefetch gdy jest dostępny update i nie mamy jeszcze paczki dla tej wersji —
                //    apply potem korzysta z pobranej paczki.
                if (LastUpdateCheck is { UpdateAvailable: true } upd && !string.IsNullOrEmpty(upd.DownloadUrl) && Type != InstallType.None)
                {
                    if (!UpdateApplier.IsPrefetchedFor(upd.LatestVersion))
                    {
                        Logger.Log("GuardWorker.Prefetch",
                            $"pobieram {upd.LatestVersion} (force={upd.ForceUpdate})");
                        var pOk = await UpdateApplier.PrefetchAsync(upd.DownloadUrl, upd.LatestVersion, ct: ct).ConfigureAwait(false);
                        Logger.Log("GuardWorker.Prefetch", pOk ? "OK" : "FAIL — sprobuje ponownie za 30 min.");
                    }

                    // Apply gate per InstallType:
                    //   - WindowsService: Guard NIE aplikuje Web update — tylko trzyma pobraną paczkę.
                    //   - GuardLaunched: ShouldApplyNow (force, initial pass, night) —
                    //     apply pobranej paczki + stop child + launch nowy.
                    if (Type == InstallType.WindowsService && ShouldApplyNow(upd.ForceUpdate, isInitialIteration, cfg.ServiceUpdateCheckHour, cfg.ServiceUpdateCheckMinute))
                    {
                        Logger.Log("GuardWorker.AutoApply",
                            $"tryb uslugi: Guard NIE aplikuje Web {upd.LatestVersion} (usluga aktualizuje sie sama — TODO). Paczka prefetchowana, czeka.");
                    }
                    else if (Type == InstallType.GuardLaunched && ShouldApplyNow(upd.ForceUpdate, isInitialIteration, cfg.ServiceUpdateCheckHour, cfg.ServiceUpdateCheckMinute))
                    {
                        Logger.Log("GuardWorker.AutoApply",
                            $"applikuje Web update {upd.LatestVersion} (force={upd.ForceUpdate} initial={isInitialIteration})");

                        // Suppress LaunchLoop respawn podczas update — inaczej race
                        // miedzy nami kill'ującymi child a LaunchLoop co 3s uruchamiającym
                        // nowy proces.
                        _suppressLaunch = true;
                        UpdateApplyResult res;
                        try
                        {
                            res = await UpdateApplier.ApplyPrefetchedAsync(Type, ct: ct).ConfigureAwait(false);
                        }
                        finally { _suppressLaunch = false; }

                        Logger.Log("GuardWorker.AutoApply", $"result ok={res.Ok} msg={res.Message}");
                        try { UpdateApplied?.Invoke(res); }
                        catch (Exception ex) { Logger.Log("GuardWorker.UpdateApplied", ex); }

                        // Po udanym apply unieważniamy cache wyniku sprawdzenia.
                        if (res.Ok)
                        {
                            // After a good apply the cached result is dropped and the next check
                            // is due at once. Without this, the prefetch branch would try to apply
                            // the same version again next cycle.
                            LastUpdateCheck = null;
                            _nextPanelCheckDue = DateTime.MinValue;   // force panel re-check po apply
                        }
                    }
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                Logger.Log("GuardWorker.UpdateLoop", ex);
            }

            // 3) self-update dla Guarda — sprawdzany gdy panelDue; swap natychmiast gdy
            //    force, pierwszy pass po starcie albo nocne okno aktualizacji.
            try
            {
                // The self-update check shares the panelDue gate with the manifest check. Between
                // hourly checks, outside the night window, it makes no request.
                var pending = panelDue
                    ? await guardSelfUpdate.CheckAndDownloadAsync(cfg.UseBeta, ct: ct).ConfigureAwait(false)
                    : null;
                // A version already reported is not announced again; the swap below is still
                // tried whenever its conditions hold.
                if (!string.IsNullOrEmpty(pending))
                {
                    if (pending != PendingGuardVersion)
                    {
                        PendingGuardVersion = pending;
                        try { GuardUpdateDownloaded?.Invoke(pending); }
                        catch (Exception ex) { Logger.Log("GuardWorker.GuardUpdateDownloaded", ex); }
                    }

                    var lastForce = LastUpdateCheck?.ForceUpdate ?? false;
                    var night = IsInsideNightWindow(DateTime.Now, cfg.ServiceUpdateCheckHour, cfg.ServiceUpdateCheckMinute);

                    // Auto-trigger swap w trzech scenariuszach:
                    //   1. force update
                    //   2. initial pass
                    //   3. nocne okno aktualizacji
                    if (lastForce || isInitialIteration || night)
                    {
                        Logger.Log("GuardWorker.GuardSelfSwap",
                            $"force/initial/night → triggeruje swap Guarda do {pending}");
                        var launched = guardSelfUpdate.TriggerSwapAndExit(force: true);
                        if (launched)
                        {
                            // Oddajemy exe skryptowi swap.
                            Logger.Log("GuardWorker.GuardSelfSwap", "Environment.Exit(0) — oddaje exe swap.cmd.");
                            // Exits the whole process right away, without StopAsync, so the swap
                            // script can replace the exe. The launched child is not stopped here.
                            Environment.Exit(0);
                        }
                        // Gdy swap się nie uruchomił, kończymy pętlę aktualizacji.
                        break;
                    }
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                Logger.Log("GuardWorker.GuardSelfCheck", ex);
            }

            // Cleared only after the first full pass, so both the Web apply and the Guard swap get
            // their "right after start" chance in the same iteration.
            isInitialIteration = false;
            try { await Task.Delay(UpdateCheckInterval, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Decision gate dla auto-apply Web update w <c>UpdateLoopAsync</c>.
    /// True gdy: <paramref name="force"/> = true (krytyczny bug-fix)
    /// LUB wewnątrz nocnego okna <paramref name="nightHour"/>:<paramref name="nightMinute"/> (lokalny czas, 60 min)
    /// LUB pierwszy pass pętli po starcie.
    /// </summary>
    private static bool ShouldApplyNow(bool force, bool initial, int nightHour, int nightMinute)
        => ShouldApplyNowAt(force, initial, nightHour, nightMinute, DateTime.Now);

    /// <summary>
    /// Testowalna wersja <see cref="ShouldApplyNow"/> z anchor'em czasu jako parametrem
    /// (zamiast <c>DateTime.Now</c>).
    /// </summary>
    internal static bool ShouldApplyNowAt(bool force, bool initial, int nightHour, int nightMinute, DateTime now)
    {
        // The order does not change the result, since any true condition allows the apply. The
        // initial pass means an update can be applied right after each Guard start, during working
        // hours too.
        if (force) return true;
        if (IsInsideNightWindow(now, nightHour, nightMinute)) return true;
        if (initial) return true;
        return false;
    }

    /// <summary>
    /// Okno nocne 60 min od <paramref name="nightHour"/>:<paramref name="nightMinute"/> z modular-distance,
    /// więc okno przechodzące przez północ działa poprawnie.
    ///
    /// Defensive validation: wartości spoza 0..23 / 0..59 zastępowane domyślnym 02:00.
    /// </summary>
    private static bool IsInsideNightWindow(DateTime now, int nightHour, int nightMinute)
    {
        // Out-of-range hour or minute falls back to 02:00, so a broken config still yields a
        // 60-minute window instead of an exception.
        var h = nightHour is >= 0 and <= 23 ? nightHour : 2;
        var m = nightMinute is >= 0 and <= 59 ? nightMinute : 0;
        var currentMinutes = now.Hour * 60 + now.Minute;
        var nightMinutes   = h * 60 + m;
        // Modular distance from the window start, kept in 0..1439 by adding 1440 before the second
        // modulo. Example: start 23:30 (1410), now 00:15 (15): ((15-1410) % 1440 + 1440) % 1440 =
        // 45, which is under 60, so it counts as inside the window across midnight.
        var diff = ((currentMinutes - nightMinutes) % 1440 + 1440) % 1440;
        return diff < 60;
    }

    private record struct Snapshot(
        InstallType Type,
        ServiceControllerStatus? Status,
        bool ChildAlive);
}
