/*
 * Hosts the main window and tray icon of a supervisor that watches an application run either as a
 * Windows service or as a child process it launches itself. On load it builds the tray icon,
 * repairs database write permissions if needed, and only then starts the shared GuardWorker.
 * Worker events are marshalled onto the dispatcher to refresh the status panel, tray icon and
 * tooltip, and to raise balloons whose click action is remembered in window state. Start, stop and
 * restart run through RunOpAsync, which falls back to an elevated copy of this exe when access is
 * denied. Closing the window only hides it; the process ends only through DoExit.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.ServiceProcess;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using FenteBex.Guard.Helpers;
using FenteBex.Guard.Models;
using FenteBex.Guard.Services;
using Brush = System.Windows.Media.Brush;
using WinForms = System.Windows.Forms;

namespace FenteBex.Guard.Windows
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Created in InitTrayIcon and disposed and nulled in DoExit, so the null checks in the
        /// balloon handlers stop balloons from appearing once shutdown has begun.
        /// </summary>
        private WinForms.NotifyIcon? _trayIcon;
        /// <summary>
        /// Only DoExit sets this. While it is false, MainWindow_Closing cancels every close and
        /// hides the window instead.
        /// </summary>
        private bool _reallyClose;
        /// <summary>
        /// Read once at the end of MainWindow_Loaded, after the worker has started, to hide the
        /// window into the tray.
        /// </summary>
        private readonly bool _startInTray;

        // Pending dialog state — set when worker reports an update; tray "balloon click"
        // and manual "Sprawdź aktualizację" flow both use these.
        private UpdateCheckResult? _pendingAutoCheckResult;
        /// <summary>
        /// Decides what a balloon click does. The latest balloon overwrites it, so a health balloon
        /// shown after an update balloon resets the click to just opening the window.
        /// </summary>
        private BalloonAction _activeBalloonAction = BalloonAction.None;
        // Ensures the "install" auto-prompt fires at most once per session
        // (and only when the worker finds nothing installed while the window is visible).
        private bool _autoPromptedInstall;

        /// <summary>
        /// OfferWebUpdate re-offers the stored app update, GuardSwap offers the Guard restart, and
        /// None only brings the window forward.
        /// </summary>
        private enum BalloonAction { None, OfferWebUpdate, GuardSwap }
        /// <summary>
        /// Set by OnGuardUpdateDownloaded or by the manual self-update. OfferGuardRestart does
        /// nothing while this is null or empty, and nothing clears it afterwards.
        /// </summary>
        private string? _pendingGuardVersion;

        // Tray icon images — loaded once and swapped instead of toggling NotifyIcon.Visible, which
        // destroys and recreates the tray icon every time (icons move around and tooltips flicker).
        private Icon? _normalIcon;
        /// <summary>
        /// Stays null if TrayIconFactory throws; UpdateUiFromWorker then shows the normal icon even
        /// in the alert state. DoExit disposes this icon but leaves _normalIcon alone.
        /// </summary>
        private Icon? _alertIcon;

        // Serialises the "napraw uprawnienia bazy" operation so two DB repairs cannot run at once.
        private bool _repairBusy;

        /// <summary>
        /// Parameterless path used when no tray-start flag is given; it behaves like a normal
        /// visible start.
        /// </summary>
        public MainWindow() : this(startInTray: false) { }

        /// <summary>
        /// Subscribes to the worker's events but does not start it; the worker is started in
        /// MainWindow_Loaded, after the tray icon exists and the database preflight has finished.
        /// </summary>
        public MainWindow(bool startInTray)
        {
            InitializeComponent();
            _startInTray = startInTray;

            Title = GuardLabel;
            // The header shows the name of the managed application, not the Guard instance label.
            tbAppTitle.Text = AppState.ServiceDisplayName;

            // Guard version footer
            var asm = System.Reflection.Assembly.GetExecutingAssembly().GetName();
            // A null assembly version is shown as v0.0.0 rather than leaving the footer empty.
            tbGuardVersion.Text = "v" + (asm.Version?.ToString() ?? "0.0.0");

            // All startup work that needs the visual tree and the tray icon is deferred to Loaded;
            // Closing turns the close button into hide-to-tray.
            Loaded += MainWindow_Loaded;
            Closing += MainWindow_Closing;

            // Every handler below re-posts its work to the dispatcher, because these events are
            // not assumed to arrive on the UI thread.
            _worker.StatusChanged += OnWorkerStatusChanged;
            _worker.UpdateCheckCompleted += OnAutoUpdateCheck;
            _worker.GuardUpdateDownloaded += OnGuardUpdateDownloaded;
            _worker.HealthDown += OnHealthDown;
            _worker.HealthRecovered += OnHealthRecovered;
        }

        /// <summary>
        /// Field initialisers run before the constructor body, so _worker already exists when the
        /// constructor subscribes to its events.
        /// </summary>
        private readonly GuardWorker _worker = new GuardWorker();

        /// <summary>
        /// Order matters: the tray icon must exist first because the preflight repair announces
        /// itself through ShowBalloon, which does nothing while _trayIcon is null. The worker
        /// starts only after the awaited preflight, which may wait on a UAC prompt. With
        /// startInTray the window is already shown during that wait and is hidden only at the end.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            InitTrayIcon();
            // Pre-flight: fix app DB ACLs BEFORE the worker starts.
            await PreflightDbWritableAsync();
            _worker.Start();
            LoadGuardSettingsUi();
            if (_startInTray) Hide();
        }

        /// <summary>
        /// Load guard.json settings (app port, log rotation cap) and reflect the autostart state.
        /// </summary>
        private void LoadGuardSettingsUi()
        {
            // Settings are re-read from guard.json on every load rather than cached, so the fields
            // reflect what is on disk.
            var cfg = GuardConfig.Load(AppState.GuardConfigPath);
            tbAppPort.Text   = cfg.AppPort.ToString();
            tbLogMaxMb.Text  = cfg.LogMaxSizeMb.ToString();
            // Out-of-range stored values fall back to 02:00 component by component; for example a
            // stored hour 25 with minute 30 is shown as 02:30.
            int nightH = cfg.ServiceUpdateCheckHour is >= 0 and <= 23 ? cfg.ServiceUpdateCheckHour : 2;
            int nightM = cfg.ServiceUpdateCheckMinute is >= 0 and <= 59 ? cfg.ServiceUpdateCheckMinute : 0;
            tbUpdateHour.Text = $"{nightH:D2}:{nightM:D2}";
            // The checkbox is driven by the real autostart registration, not by any config value,
            // so it matches what will actually happen at the next logon.
            chkAutostart.IsChecked = AutostartHelper.IsRegistered();
            // Fills the version line on first load; UpdateUiFromWorker refreshes it on every
            // status change.
            UpdateStatusText();
        }

        /// <summary>
        /// Builds the app and Guard version line shown in tbUpdateStatus. Any exception leaves the
        /// previous text in place. Because it overwrites tbUpdateStatus, it also replaces the
        /// download progress text written by ForceGuardSelfUpdateAsync.
        /// </summary>
        private void UpdateStatusText()
        {
            try
            {
                var guardVer = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "?";
                var svcVer = UpdateClient.ReadCurrentServiceVersion();
                // App (service) version next to the Guard version.
                tbUpdateStatus.Text = $"Aplikacja (usługa): {svcVer}     •     Guard: {guardVer}";
            }
            catch { /* cosmetic */ }
        }

        /// <summary>
        /// Saves the nightly update-check time (HH:MM) to guard.json. Invalid input is rejected
        /// with a warning and nothing is saved.
        /// </summary>
        private void BtnSaveUpdateHour_Click(object sender, RoutedEventArgs e)
        {
            // Splits on ':' after trimming, and null text becomes empty. int.TryParse allows
            // surrounding white space and a sign, so "3: 5" is accepted and saved as 03:05.
            // "03:00:00" gives three parts and is rejected, and so is "24:00" because of the range
            // check.
            string[] p = (tbUpdateHour.Text ?? "").Trim().Split(':');
            if (p.Length != 2
                || !int.TryParse(p[0], out int h) || !int.TryParse(p[1], out int min)
                || h is < 0 or > 23 || min is < 0 or > 59)
            {
                MessageBox.Show(this, "Podaj godzinę w formacie HH:MM (np. 03:00).",
                    GuardLabel, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            try
            {
                // The config is reloaded before the two fields are changed, so the other settings
                // are written back as stored on disk. For example, an unsaved port typed into
                // tbAppPort is not saved by this button.
                var cfg = GuardConfig.Load(AppState.GuardConfigPath);
                cfg.ServiceUpdateCheckHour = h;
                cfg.ServiceUpdateCheckMinute = min;
                cfg.Save(AppState.GuardConfigPath);
                // Rewrites the box in normalised HH:MM form, so "3:5" now shows as 03:05.
                tbUpdateHour.Text = $"{h:D2}:{min:D2}";
                Logger.Log("UI", $"godzina nocnej aktualizacji ustawiona: {h:D2}:{min:D2}");
                MessageBox.Show(this, $"Zapisano godzinę aktualizacji: {h:D2}:{min:D2}.",
                    GuardLabel, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex) { ShowError("Zapis godziny aktualizacji nie powiódł się", ex); }
        }

        /// <summary>
        /// One click runs the app update and then the Guard self-update in sequence. The button
        /// stays disabled for both and is re-enabled in finally even if either step throws.
        /// CheckAndOfferUpdate also toggles btnCheckUpdates on its own.
        /// </summary>
        private async void BtnForceUpdate_Click(object sender, RoutedEventArgs e)
        {
            btnForceUpdate.IsEnabled = false;
            try
            {
                // App update (check → offer → apply).
                await CheckAndOfferUpdate();
                // Guard self-update in the same click (check → download → offer restart).
                await ForceGuardSelfUpdateAsync();
                // Replaces any leftover progress text with the current version line.
                UpdateStatusText();
            }
            finally
            {
                btnForceUpdate.IsEnabled = true;
            }
        }

        /// <summary>
        /// Self-update of the Guard tray app itself: check for a newer release on the configured
        /// channel (UseBeta), download it with progress shown in the status line and offer the
        /// restart. When Guard is already current it says so and changes nothing; a failure is
        /// reported as an error.
        /// </summary>
        private async System.Threading.Tasks.Task ForceGuardSelfUpdateAsync()
        {
            try
            {
                // UseBeta from guard.json selects the release channel passed to
                // CheckAndDownloadAsync.
                var cfg = GuardConfig.Load(AppState.GuardConfigPath);
                var svc = new GuardSelfUpdateService();

                tbUpdateStatus.Text = "Sprawdzam nową wersję Guarda…";
                // Progress<T> captures the UI synchronisation context at creation, so this
                // callback runs on the dispatcher and may touch the TextBox. Sizes are whole MiB
                // by integer division; for example 5,242,880 of 20,971,520 bytes shows "5 / 20 MB
                // (25%)". A total of 0 or less means the size is unknown, and then only the
                // received MiB are shown. The arithmetic is in long, so 100 * received does not
                // overflow.
                var prog = new Progress<(long received, long total)>(p =>
                {
                    tbUpdateStatus.Text = p.total > 0
                        ? $"Pobieram nową wersję Guarda… {p.received / 1048576} / {p.total / 1048576} MB ({100 * p.received / p.total}%)"
                        : $"Pobieram nową wersję Guarda… {p.received / 1048576} MB";
                });

                // A null or empty version means no newer release was found; any other value names
                // the downloaded version.
                var newVer = await svc.CheckAndDownloadAsync(cfg.UseBeta, prog);
                if (string.IsNullOrEmpty(newVer))
                {
                    UpdateStatusText();
                    MessageBox.Show(this,
                        $"Guard jest aktualny (wersja {System.Reflection.Assembly.GetExecutingAssembly().GetName().Version}).",
                        GuardLabel, MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Same flow as the update-available balloon (balloon CLICK → OfferGuardRestart).
                _pendingGuardVersion = newVer;
                // Reuses the balloon-click path, so the restart question and the swap are the same
                // whether the download came from the worker or from this button.
                OfferGuardRestart();
            }
            catch (Exception ex)
            {
                ShowError("Aktualizacja Guarda nie powiodła się", ex);
            }
        }

        private void ChkAutostart_Click(object sender, RoutedEventArgs e)
        {
            // For a click handler the checkbox has already toggled, so IsChecked is the state the
            // user wants.
            var target = chkAutostart.IsChecked == true;

            // Warning for the one dangerous combination: turning off Guard autostart while Guard
            // is the component that starts the app means nothing will launch the app after the
            // next logon.
            if (!target && _worker.Type == InstallType.GuardLaunched)
            {
                var ok = MessageBox.Show(this,
                    "W tym trybie to Guard uruchamia aplikację po zalogowaniu do Windows.\n\n" +
                    "Po wyłączeniu autostartu Guarda aplikacja NIE uruchomi się automatycznie " +
                    "po następnym zalogowaniu — paragony przestaną się wystawiać, dopóki nie " +
                    "uruchomisz Guarda ręcznie.\n\nNa pewno wyłączyć autostart?",
                    GuardLabel, MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (ok != MessageBoxResult.Yes)
                {
                    // Declining puts the tick back without touching the registration.
                    chkAutostart.IsChecked = true;
                    return;
                }
            }

            // Environment.ProcessPath can be null, hence the MainModule fallback for the path
            // registered to run at logon.
            if (target)
                AutostartHelper.Register(Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule!.FileName);
            else
                AutostartHelper.Unregister();

            // Re-read actual state — the checkbox must never show a state that did not take effect.
            var actual = AutostartHelper.IsRegistered();
            chkAutostart.IsChecked = actual;
            // Logs both the requested and the resulting state, so a registration that silently
            // failed can be traced.
            Logger.Log("UI", $"autostart Guarda: zadano={target}, stan={actual}");
            if (actual != target)
            {
                MessageBox.Show(this,
                    "Nie udało się zmienić ustawienia autostartu (możliwe ograniczenia systemowe). Szczegóły w logach (przycisk „Pokaż logi”).",
                    GuardLabel, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Both fields are validated before anything is loaded or written, and the first invalid
        /// field stops the save with a warning. Port 0 or 70000 is rejected, and so is a log cap of
        /// 0 or 20000 MB.
        /// </summary>
        private async void BtnSaveGuardSettings_Click(object sender, RoutedEventArgs e)
        {
            if (!int.TryParse(tbAppPort.Text.Trim(), out int port) || port is < 1 or > 65535)
            {
                MessageBox.Show(this, "Port musi być liczbą z zakresu 1–65535.",
                    "AB eParagon Guard", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (!int.TryParse(tbLogMaxMb.Text.Trim(), out int maxMb) || maxMb is < 1 or > 10000)
            {
                MessageBox.Show(this, "Maksymalny rozmiar dziennika musi być z zakresu 1–10000 MB.",
                    "AB eParagon Guard", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            try
            {
                var cfg = GuardConfig.Load(AppState.GuardConfigPath);
                // Compared against the stored value before it is overwritten; saving the same port
                // again does not trigger the restart question.
                bool portChanged = cfg.AppPort != port;
                cfg.AppPort = port;
                cfg.LogMaxSizeMb = maxMb;
                cfg.Save(AppState.GuardConfigPath);
                Logger.Log("UI", $"ustawienia zapisane: port={port} dziennik=max {maxMb} MB");

                // A running app keeps the OLD port until restarted.
                if (portChanged && _worker.IsAnyInstalled && _worker.IsRunning)
                {
                    var restart = MessageBox.Show(this,
                        $"Nowy port ({port}) zacznie obowiązywać po ponownym uruchomieniu.\n\n" +
                        $"Uruchomić ponownie teraz? (przerwa ok. 10–20 sekund)",
                        "AB eParagon Guard", MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (restart == MessageBoxResult.Yes)
                    {
                        await DoRestart();
                        return;
                    }
                }

                MessageBox.Show(this, "Zapisano.", "AB eParagon Guard", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex) { ShowError("Zapis ustawień nie powiódł się", ex); }
        }

        /// <summary>
        /// The close button, Alt+F4 and the Shutdown call from DoExit all pass through here. Only
        /// after DoExit has set _reallyClose is the close allowed to finish.
        /// </summary>
        private void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_reallyClose) return; // Let real exit go through

            e.Cancel = true;
            Hide();
        }

        private void OnWorkerStatusChanged()
        {
            // Worker events may come from a background thread; InvokeAsync queues the UI update on
            // the dispatcher without waiting, so a loop never blocks while DoExit waits for it.
            Dispatcher.InvokeAsync(UpdateUiFromWorker);
        }

        /// <summary>
        /// Runs on the dispatcher. For each install type it sets the status text, the status dot
        /// colour, which panel is visible and which action buttons are enabled, then updates the
        /// fiscal warning, the tray icon and the version line. In the None case the action buttons
        /// are left as they were, because their panel is collapsed.
        /// </summary>
        private void UpdateUiFromWorker()
        {
            switch (_worker.Type)
            {
                case InstallType.None:
                    tbServiceStatus.Text = (AppState.ServiceDisplayName) + " — nie zainstalowane";
                    tbInstallType.Text   = "";
                    statusDot.Fill       = (Brush)FindResource("BrushStatusGray");
                    pnlInstalled.Visibility    = Visibility.Collapsed;
                    pnlNotInstalled.Visibility = Visibility.Visible;
                    btnChangeMode.Visibility   = Visibility.Collapsed;
                    // Fires at most once per session and only while the window is visible, so a
                    // tray-only start does not pop up the installer on its own.
                    if (!_autoPromptedInstall && IsVisible)
                    {
                        _autoPromptedInstall = true;
                        // Deferred with BeginInvoke because RelaunchSelf ends in DoExit and
                        // Shutdown, which should not run in the middle of this UI update.
                        Dispatcher.BeginInvoke(() => RelaunchSelf("--install"));
                    }
                    break;

                case InstallType.WindowsService:
                    tbServiceStatus.Text = (AppState.ServiceDisplayName) + " — " + ServiceHost.FriendlyStatus(_worker.ServiceStatus);
                    tbInstallType.Text   = "Tryb: usługa systemowa (działa całą dobę)";
                    statusDot.Fill       = StatusToBrush(_worker.ServiceStatus);
                    pnlInstalled.Visibility    = Visibility.Visible;
                    pnlNotInstalled.Visibility = Visibility.Collapsed;
                    btnChangeMode.Visibility   = Visibility.Visible;

                    // Start is enabled only in Stopped, and the other three only in Running. Any
                    // other state, including the pending ones, disables all four so that no
                    // overlapping operation can begin.
                    btnStart.IsEnabled   = _worker.ServiceStatus == ServiceControllerStatus.Stopped;
                    btnStop.IsEnabled    = _worker.ServiceStatus == ServiceControllerStatus.Running;
                    btnRestart.IsEnabled = _worker.ServiceStatus == ServiceControllerStatus.Running;
                    btnBrowser.IsEnabled = _worker.ServiceStatus == ServiceControllerStatus.Running;
                    break;

                case InstallType.GuardLaunched:
                    tbServiceStatus.Text = (AppState.ServiceDisplayName) + " — " +
                                           (_worker.ChildAlive ? "uruchomiona" : "zatrzymana");
                    tbInstallType.Text   = "Tryb: aplikację uruchamia i pilnuje Guard";
                    statusDot.Fill       = _worker.ChildAlive
                        ? (Brush)FindResource("BrushStatusGreen")
                        : (Brush)FindResource("BrushStatusRed");
                    pnlInstalled.Visibility    = Visibility.Visible;
                    pnlNotInstalled.Visibility = Visibility.Collapsed;
                    btnChangeMode.Visibility   = Visibility.Visible;

                    // In launcher mode the only signal is whether the child process is alive, so
                    // Start and the other three buttons are always in opposite states.
                    btnStart.IsEnabled   = !_worker.ChildAlive;
                    btnStop.IsEnabled    = _worker.ChildAlive;
                    btnRestart.IsEnabled = _worker.ChildAlive;
                    btnBrowser.IsEnabled = _worker.ChildAlive;
                    break;
            }
            // Local wall-clock time of the last refresh; it changes on every worker status event.
            tbLastCheck.Text = $"Ostatnia kontrola: {DateTime.Now:HH:mm:ss}";

            // A null reason means fiscalising is possible. Any non-null string, even an empty one,
            // counts as blocked and shows the warning line.
            var blocked = _worker.NotFiscalizingReason;
            tbFiscalStatus.Text = blocked == null ? "" : $"Nie fiskalizuje: {blocked}";
            tbFiscalStatus.Visibility = blocked == null ? Visibility.Collapsed : Visibility.Visible;

            // Warning cue in the tray icon + tooltip while fiskalizacja can't run. Icon SWAP, not
            // NotifyIcon.Visible toggle — toggling destroys and recreates the tray icon on every
            // status refresh (it moves around and tooltips flicker).
            if (_trayIcon != null)
            {
                // When the alert icon could not be built, the normal icon is used in both states.
                // The ReferenceEquals check skips assigning the same icon again on each refresh.
                var iconToShow = blocked != null ? (_alertIcon ?? _normalIcon) : _normalIcon;
                if (iconToShow != null && !ReferenceEquals(_trayIcon.Icon, iconToShow))
                    _trayIcon.Icon = iconToShow;
                // The tooltip is rebuilt on every refresh, so it follows both the blocked reason
                // and the running state.
                _trayIcon.Text = TrayTooltip(blocked);
            }

            UpdateStatusText();
        }

        /// <summary>
        /// Maps the service state to a dot colour: Running is green, Stopped red, the start and
        /// stop pending states amber, and anything else (Paused, the other pending states, or null)
        /// gray.
        /// </summary>
        private Brush StatusToBrush(ServiceControllerStatus? s)
        {
            return s switch
            {
                ServiceControllerStatus.Running  => (Brush)FindResource("BrushStatusGreen"),
                ServiceControllerStatus.Stopped  => (Brush)FindResource("BrushStatusRed"),
                ServiceControllerStatus.StartPending => (Brush)FindResource("BrushStatusAmber"),
                ServiceControllerStatus.StopPending  => (Brush)FindResource("BrushStatusAmber"),
                _ => (Brush)FindResource("BrushStatusGray"),
            };
        }

        /// <summary>
        /// Named instances carry their instance name in parentheses, so several Guards can be told
        /// apart in titles, balloons and the tray.
        /// </summary>
        private static string GuardLabel =>
            (AppState.IsNamedInstance ? $"AB eParagon Guard ({AppState.InstanceName})" : "AB eParagon Guard");

        /// <summary>
        /// Tray tooltip text is capped at 63 characters (NOTIFYICONDATA.szTip limit).
        /// </summary>
        private static string ClampTrayText(string s) => s.Length <= 63 ? s : s[..63];

        /// <summary>
        /// Tray tooltip text for the current state, kept within 63 chars (NOTIFYICONDATA.szTip limit).
        /// </summary>
        private string TrayTooltip(string? notFiscalizing)
        {
            // Prefers the full label plus reason; if that exceeds 63 characters it drops the
            // label. For example, a 17-character label, the 20-character separator text and a
            // 50-character reason give 87 characters, so the shorter 18 + 50 = 68-character form
            // is used and cut to 63.
            if (notFiscalizing != null)
            {
                // When the label + reason don't fit in 63 chars, drop the label and keep the
                // reason, clamped to the limit.
                var full = $"{GuardLabel}: nie fiskalizuje — {notFiscalizing}";
                if (full.Length <= 63) return full;
                return ClampTrayText($"Nie fiskalizuje — {notFiscalizing}");
            }

            // Same per-mode wording as the main status line; any unexpected install type falls
            // back to the bare label.
            string status = _worker.Type switch
            {
                InstallType.None           => $"{GuardLabel} — nie zainstalowano",
                InstallType.WindowsService => $"{GuardLabel} — {FenteBex.Guard.Services.ServiceHost.FriendlyStatus(_worker.ServiceStatus)}",
                InstallType.GuardLaunched  => $"{GuardLabel} — {(_worker.ChildAlive ? "aplikacja uruchomiona" : "aplikacja zatrzymana")}",
                _ => GuardLabel,
            };
            // A long instance name can make even the plain status overflow, so this is clamped
            // too.
            return ClampTrayText(status);
        }

        /// <summary>
        /// Builds the tray icon, its balloon-click handler and its context menu once per window,
        /// called from MainWindow_Loaded.
        /// </summary>
        private void InitTrayIcon()
        {
            // Loaded first because the alert variant and the notification identity image are both
            // derived from it.
            _normalIcon = LoadTrayIcon();
            // Alert variant = base icon + a status marker. Only applied while fiskalizacja is
            // blocked (NotFiscalizingReason != null).
            try { _alertIcon = Helpers.TrayIconFactory.CreateAlertIcon(_normalIcon, WinForms.SystemInformation.SmallIconSize); }
            catch (Exception ex) { Logger.Log("TrayIcon.Alert", ex); }
            // The initial tooltip is just the label; UpdateUiFromWorker replaces it on the first
            // status event.
            _trayIcon = new WinForms.NotifyIcon
            {
                Icon = _normalIcon,
                Visible = true,
                Text = ClampTrayText(GuardLabel),
            };

            // Registers the name and icon once at startup; ShowBalloon repeats this before every
            // balloon.
            EnsureNotificationIdentity();
            _trayIcon.DoubleClick += (_, __) => ShowMain();
            // Opens the window first, then acts on the action stored by the most recent balloon.
            // The update offer is repeated only if a stored result still says an update is
            // available; OfferUpdateAsync clears it after an apply, so a stale balloon click only
            // opens the window.
            _trayIcon.BalloonTipClicked += async (_, __) =>
            {
                ShowMain();
                switch (_activeBalloonAction)
                {
                    case BalloonAction.OfferWebUpdate:
                        var last = _pendingAutoCheckResult;
                        if (last is { UpdateAvailable: true })
                            await OfferUpdateAsync(last);
                        break;

                    case BalloonAction.GuardSwap:
                        OfferGuardRestart();
                        break;
                }
            };

            // Start, Stop and Restart call the same methods as the window buttons, so the stop
            // confirmation and the elevation fallback behave the same from the tray.
            var menu = new WinForms.ContextMenuStrip();
            menu.Items.Add(new WinForms.ToolStripMenuItem("Otwórz okno", null, (_, __) => ShowMain()));
            menu.Items.Add(new WinForms.ToolStripMenuItem("Otwórz w przeglądarce", null, (_, __) => OpenBrowser()));
            menu.Items.Add(new WinForms.ToolStripSeparator());
            menu.Items.Add(new WinForms.ToolStripMenuItem("Start usługi", null, async (_, __) => await DoStart()));
            menu.Items.Add(new WinForms.ToolStripMenuItem("Stop usługi", null, async (_, __) => await DoStop()));
            menu.Items.Add(new WinForms.ToolStripMenuItem("Restart usługi", null, async (_, __) => await DoRestart()));
            menu.Items.Add(new WinForms.ToolStripSeparator());
            // Exit goes through the stop-the-app question rather than straight to DoExit.
            menu.Items.Add(new WinForms.ToolStripMenuItem("Zamknij Guarda", null, async (_, __) => await ExitRequestedByUser()));
            _trayIcon.ContextMenuStrip = menu;
        }

        /// <summary>
        /// Show a tray balloon after making sure the notification identity (name + icon) is set up.
        /// </summary>
        private void ShowBalloon(int timeout, string tipTitle, string tipText, WinForms.ToolTipIcon tipIcon)
        {
            // When _trayIcon is null (before InitTrayIcon or after DoExit) the identity is still
            // refreshed, but no balloon is shown.
            EnsureNotificationIdentity();
            _trayIcon?.ShowBalloonTip(timeout, tipTitle, tipText, tipIcon);
        }

        /// <summary>
        /// Write the tray icon to an image file and register the Guard label + icon as the
        /// notification identity, so balloons show Guard's name and icon.
        /// </summary>
        private void EnsureNotificationIdentity()
        {
            // The icon is written as a PNG under the common data directory, and that file path is
            // then registered together with the label.
            var iconPath = Helpers.NotificationIdentity.EnsureIconFile(
                _normalIcon, Path.Combine(AppState.CommonDataDir, "guard-icon.png"));
            Helpers.NotificationIdentity.Ensure(GuardLabel, iconPath);
        }

        /// <summary>
        /// Each source is tried in turn, and any exception, such as an unreadable or corrupt .ico,
        /// falls through to the next. The stock application icon is the last fallback, so a
        /// non-null icon is always returned.
        /// </summary>
        private static Icon LoadTrayIcon()
        {
            // Embedded Guard.ico resource first, then Resources\Guard.ico next to the exe,
            // then the stock application icon.
            try
            {
                // A relative pack URI resolved against the application's resources;
                // GetResourceStream returns null when the resource is absent.
                var stream = Application.GetResourceStream(new Uri("/Resources/Guard.ico", UriKind.Relative))?.Stream;
                if (stream != null) return new Icon(stream);
            }
            catch { /* fall through */ }
            try
            {
                var path = Path.Combine(AppContext.BaseDirectory, "Resources", "Guard.ico");
                if (File.Exists(path)) return new Icon(path);
            }
            catch { /* fall through */ }
            return SystemIcons.Application;
        }

        /// <summary>
        /// Restores a minimised window before activating it, so double-click and the menu work
        /// whether the window is hidden or minimised.
        /// </summary>
        private void ShowMain()
        {
            Show();
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Activate();
            // Bring to foreground without leaving it Topmost.
            Topmost = true;
            Topmost = false;
            Focus();
        }

        /// <summary>
        /// Asks about stopping the app only when something is installed and running; otherwise
        /// Guard exits directly and leaves the app alone. Cancel aborts the whole exit.
        /// </summary>
        private async System.Threading.Tasks.Task ExitRequestedByUser()
        {
            bool guardLaunched = _worker.Type == InstallType.GuardLaunched;

            // The app keeps running when Guard closes unless the user explicitly stops it.
            bool stopChild = false;
            if (_worker.IsAnyInstalled && _worker.IsRunning)
            {
                var promptTarget = guardLaunched ? $"aplikację {AppState.ServiceDisplayName}" : $"usługę {AppState.ServiceDisplayName}";
                var ans = MessageBox.Show(this,
                    $"Czy zatrzymać też {promptTarget}?\n\n" +
                    $"Tak — {(guardLaunched ? "aplikacja zostanie zatrzymana" : "usługa zostanie zatrzymana")}: " +
                    $"paragony przestaną się wystawiać.\n" +
                    $"Nie — Guard się zamknie, a {(guardLaunched ? "aplikacja zostanie uruchomiona (ale bez nadzoru Guarda nie wystartuje ponownie po ewentualnym zatrzymaniu)" : "usługa będzie dalej działać w tle")}.\n" +
                    $"Anuluj — nic nie zamykaj.",
                    "AB eParagon Guard — zamykanie",
                    MessageBoxButton.YesNoCancel, MessageBoxImage.Question);

                if (ans == MessageBoxResult.Cancel) return;
                if (ans == MessageBoxResult.Yes)
                {
                    // In launcher mode the child is stopped by DoExit through the worker. In
                    // service mode DoStop shows its own OK/Cancel question; cancelling it only
                    // skips the stop, and Guard still exits.
                    stopChild = guardLaunched;   // DoExit stops the child
                    if (!guardLaunched)
                        await DoStop();          // service mode: SCM Stop request
                }
                // ans == No: leave the app running; just exit Guard.
            }

            // Reached for both Yes and No, and also when nothing was running.
            DoExit(stopChild);
        }

        /// <summary>
        /// Sets _reallyClose first so the window close caused by Shutdown is not cancelled by
        /// MainWindow_Closing. The tray icon is hidden before it is disposed so it leaves the
        /// notification area at once.
        /// </summary>
        private void DoExit(bool stopChild = false)
        {
            _reallyClose = true;
            if (_trayIcon != null)
            {
                _trayIcon.Visible = false;
                _trayIcon.Dispose();
                _trayIcon = null;
                _alertIcon?.Dispose();
                _alertIcon = null;
            }
            // Waits synchronously on the UI thread for the worker to stop. Any exception is
            // swallowed, so Shutdown is always reached.
            try { _worker.StopAsync(stopChild).GetAwaiter().GetResult(); } catch { }
            Application.Current.Shutdown();
        }

        /// <summary>
        /// The window buttons reuse the same operations as the tray menu.
        /// </summary>
        private async void BtnStart_Click(object sender, RoutedEventArgs e)   => await DoStart();
        private async void BtnStop_Click(object sender, RoutedEventArgs e)    => await DoStop();
        private async void BtnRestart_Click(object sender, RoutedEventArgs e) => await DoRestart();

        private void BtnBrowser_Click(object sender, RoutedEventArgs e)
        {
            OpenBrowser();
        }

        /// <summary>
        /// Opens Explorer with the log file selected. An empty log is created first so /select
        /// always has a file to highlight.
        /// </summary>
        private void BtnOpenLogs_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                AppState.EnsureDataDir();
                if (!File.Exists(AppState.LogFile)) File.WriteAllText(AppState.LogFile, "");
                // The path is quoted so that spaces in the data directory do not split the
                // argument.
                Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{AppState.LogFile}\"") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                ShowError("Nie udało się otworzyć logu", ex);
            }
        }

        /// <summary>
        /// Asks the worker for an immediate status pass; the result comes back through
        /// StatusChanged.
        /// </summary>
        private void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            _worker.Refresh();
        }

        private async void BtnCheckUpdates_Click(object sender, RoutedEventArgs e)
        {
            await CheckAndOfferUpdate();
        }

        /// <summary>
        /// Starts a new instance with --install and exits this one, as the automatic prompt does.
        /// </summary>
        private void BtnInstall_Click(object sender, RoutedEventArgs e)
        {
            RelaunchSelf("--install");
        }

        /// <summary>
        /// After confirmation, relaunch Guard with --reconfigure so the current mode is switched
        /// off and the mode picker is shown again.
        /// </summary>
        private void BtnChangeMode_Click(object sender, RoutedEventArgs e)
        {
            // Label for the confirmation text only; with nothing installed it shows a dash.
            string currentMode = _worker.Type switch
            {
                InstallType.WindowsService => "usługa systemowa",
                InstallType.GuardLaunched  => "aplikację uruchamia i pilnuje Guard",
                _                          => "—",
            };
            var ok = MessageBox.Show(this,
                $"Obecny tryb pracy {AppState.ServiceDisplayName}: {currentMode}.\n\n" +
                "Zmiana trybu najpierw wyłączy obecny tryb, a potem otworzy okno wyboru nowego. " +
                "Baza paragonów i wszystkie ustawienia pozostają nienaruszone.\n\n" +
                "Jeśli zamkniesz okno wyboru bez wskazania trybu — aplikacja pozostanie wyłączona " +
                "(możesz włączyć ją później ponownie z tego okna).\n\nKontynuować?",
                "AB eParagon Guard — zmiana trybu pracy",
                MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (ok == MessageBoxResult.Yes)
                RelaunchSelf("--reconfigure");
        }

        /// <summary>
        /// Starts a new copy of this exe with the argument and, only if that start does not throw,
        /// exits this instance without stopping the app. On failure the error is shown and this
        /// instance keeps running.
        /// </summary>
        private void RelaunchSelf(string arg)
        {
            try
            {
                Process.Start(new ProcessStartInfo(Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule!.FileName, arg)
                {
                    UseShellExecute = true,
                });
                DoExit();
            }
            catch (Exception ex)
            {
                ShowError($"Nie udało się uruchomić {arg}", ex);
            }
        }

        /// <summary>
        /// UserStopped is cleared before starting, undoing an earlier Stop, since that is the flag
        /// OfferUpdateAsync raises to keep the launch loop from respawning the app. With no install
        /// type nothing is started, but the operation still logs OK.
        /// </summary>
        private async System.Threading.Tasks.Task DoStart()
        {
            await RunOpAsync("Start", "start", () =>
            {
                _worker.UserStopped = false;
                switch (_worker.Type)
                {
                    case InstallType.WindowsService:
                        // Blocks for up to 20 seconds; this is acceptable because RunOpAsync runs
                        // the lambda on the thread pool.
                        ServiceHost.Start(AppState.ServiceName, TimeSpan.FromSeconds(20));
                        break;
                    case InstallType.GuardLaunched:
                        _worker.AppLauncher?.EnsureRunning();
                        break;
                }
            });
        }

        /// <summary>
        /// Confirms with mode-specific text explaining that the stop lasts only until Start or the
        /// next boot or logon; only OK continues.
        /// </summary>
        private async System.Threading.Tasks.Task DoStop()
        {
            string detail = _worker.Type == InstallType.WindowsService
                ? "Zatrzymać aplikację fiskalną?\n\n" +
                  "Zostanie zatrzymana i NIE uruchomi się ponownie sama — aż klikniesz \"Start\".\n\n" +
                  "Uwaga: po ponownym uruchomieniu komputera usługa wstanie automatycznie (jest ustawiona jako \"Automatyczny\").\n\n" +
                  "Żeby wyłączyć ją CAŁKOWICIE (również po restarcie komputera): kliknij \"Zmień tryb pracy…\" " +
                  "i zamknij okno wyboru bez wskazywania trybu — usługa zostanie wtedy ODINSTALOWANA i możesz spokojnie zamknąć to okno."
                : "Zatrzymać aplikację fiskalną?\n\n" +
                  "Zostanie zatrzymana i Guard NIE uruchomi jej ponownie — aż klikniesz \"Start\".\n\n" +
                  "Uwaga: po ponownym uruchomieniu komputera (po zalogowaniu) Guard uruchomi ją automatycznie.\n\n" +
                  "Żeby wyłączyć ją CAŁKOWICIE: kliknij \"Zmień tryb pracy…\" i zamknij okno wyboru bez wskazywania trybu — automatyczne uruchamianie zostanie wtedy USUNIĘTE i możesz zamknąć to okno.";
            var result = MessageBox.Show(this, detail, GuardLabel,
                MessageBoxButton.OKCancel, MessageBoxImage.Warning);
            if (result != MessageBoxResult.OK) return;

            await RunOpAsync("Stop", "stop", () =>
            {
                // Set before the stop so the launcher does not restart the app in between.
                _worker.UserStopped = true;
                switch (_worker.Type)
                {
                    case InstallType.WindowsService:
                        ServiceHost.Stop(AppState.ServiceName, TimeSpan.FromSeconds(20));
                        break;
                    case InstallType.GuardLaunched:
                        _worker.AppLauncher?.Stop();
                        break;
                }
            });
        }

        /// <summary>
        /// Clears UserStopped like Start. The service restart is given 40 seconds, twice the start
        /// and stop timeout. In launcher mode the child is stopped and then started again; with no
        /// AppLauncher both calls are skipped.
        /// </summary>
        private async System.Threading.Tasks.Task DoRestart()
        {
            await RunOpAsync("Restart", "restart", () =>
            {
                _worker.UserStopped = false;
                switch (_worker.Type)
                {
                    case InstallType.WindowsService:
                        ServiceHost.Restart(AppState.ServiceName, TimeSpan.FromSeconds(40));
                        break;
                    case InstallType.GuardLaunched:
                        _worker.AppLauncher?.StopForRestart();
                        _worker.AppLauncher?.EnsureRunning();
                        break;
                }
            });
        }

        /// <summary>
        /// Runs a start/stop/restart operation off the UI thread. On AccessDenied, offers the
        /// elevated variant (--svc-op start|stop|restart); other errors are shown to the user.
        /// </summary>
        private async System.Threading.Tasks.Task RunOpAsync(string opName, string elevatedOpArg, Action op)
        {
            try
            {
                // Exceptions thrown inside op propagate through the await into the catch blocks
                // below.
                await System.Threading.Tasks.Task.Run(op);
                Logger.Log("UI", $"{opName}: OK");
            }
            catch (Exception ex) when (IsAccessDenied(ex))
            {
                // The elevation offer is awaited, so the finally refresh runs after the elevated
                // helper has exited.
                Logger.Log("UI", $"{opName}: ACCESS DENIED");
                await OfferElevatedOpAsync(opName, elevatedOpArg);
            }
            catch (Exception ex)
            {
                Logger.Log("UI", $"{opName}: {ex.Message}");
                ShowError($"{opName} nie powiodła się", ex);
            }
            finally
            {
                _worker.Refresh();
            }
        }

        /// <summary>
        /// Walks the whole InnerException chain, because service calls often wrap the native error.
        /// For example, an InvalidOperationException whose inner exception is Win32Exception code 5
        /// (ERROR_ACCESS_DENIED) counts as access denied.
        /// </summary>
        private static bool IsAccessDenied(Exception ex)
        {
            for (Exception? e = ex; e != null; e = e.InnerException)
            {
                if (e is System.ComponentModel.Win32Exception { NativeErrorCode: 5 }) return true;
            }
            return false;
        }

        /// <summary>
        /// Elevated operation helper (explicit user control via UAC). Returns after the elevated
        /// run finishes or after the user declines.
        /// </summary>
        private async System.Threading.Tasks.Task OfferElevatedOpAsync(string opName, string opArg)
        {
            // Elevation is offered only in service mode; in launcher mode the user gets a warning
            // and nothing is retried.
            if (_worker.Type != InstallType.WindowsService)
            {
                MessageBox.Show(this,
                    $"{opName} — odmowa dostępu. Operacja wymaga uprawnień administratora.",
                    "AB eParagon Guard", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // Verb "runas" triggers the UAC prompt and needs UseShellExecute. The elevated
                // copy receives --svc-op with start, stop or restart.
                var psi = new ProcessStartInfo(Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule!.FileName,
                    $"--svc-op {opArg}") { UseShellExecute = true, Verb = "runas" };
                var p = Process.Start(psi);
                if (p == null) throw new InvalidOperationException("Nie udało się uruchomić procesu.");
                // A non-zero exit code from the helper counts as failure; the reason is read from
                // the result file it writes.
                await p.WaitForExitAsync();

                if (p.ExitCode != 0)
                {
                    var detail = TryReadSvcOpError();
                    MessageBox.Show(this, $"{opName} nie powiódł się.\n\n{detail}",
                        "AB eParagon Guard", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // Cancelled UAC.
            }
            catch (Exception ex)
            {
                ShowError($"{opName} nie powiodła się", ex);
            }
            finally
            {
                // Refreshes whether the helper succeeded, failed or UAC was declined.
                _worker.Refresh();
            }
        }

        /// <summary>
        /// Reads the failure reason written by the elevated --svc-op run, falling back to a
        /// pointer to guard.log.
        /// </summary>
        private static string TryReadSvcOpError()
        {
            // Returns the trimmed contents of the helper's result file. A missing, empty or
            // unreadable file yields the pointer to guard.log instead.
            try
            {
                if (File.Exists(AppState.SvcOpResultPath))
                {
                    var text = File.ReadAllText(AppState.SvcOpResultPath).Trim();
                    if (!string.IsNullOrEmpty(text)) return text;
                }
            }
            catch { }
            return "Szczegóły w guard.log (przycisk „Pokaż logi”).";
        }

        /// <summary>
        /// Elevated update: re-runs this exe with --apply-update under UAC and waits for it.
        /// </summary>
        private async System.Threading.Tasks.Task ApplyUpdateElevatedAsync(string downloadUrl, InstallType type)
        {
            // Hands the download URL and install type to an elevated copy of this exe and waits
            // for it. Errors are shown here, so callers only see it return.
            try
            {
                // Double quotes are replaced with %22 so the URL stays a single quoted argument.
                // The install type is passed as its integer value. A null URL becomes an empty
                // quoted argument.
                var helperArg = $"--apply-update \"{downloadUrl?.Replace("\"", "%22")}\" {(int)type}";
                var psi = new ProcessStartInfo(Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule!.FileName,
                    helperArg) { UseShellExecute = true, Verb = "runas" };
                var p = Process.Start(psi);
                // If no process object comes back, the method returns at once without waiting.
                if (p != null) await p.WaitForExitAsync();
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // UAC declined — update skipped silently.
            }
            catch (Exception ex)
            {
                ShowError("Aktualizacja nie powiodła się", ex);
            }
        }

        /// <summary>
        /// Shows only the exception message under the given title; details such as inner exceptions
        /// are not displayed.
        /// </summary>
        private void ShowError(string title, Exception ex)
        {
            MessageBox.Show(this, ex.Message, title, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// Pre-flight: on Guard start, verify the app DB is writable; if not, repair its ACLs
        /// right away.
        /// </summary>
        private async System.Threading.Tasks.Task PreflightDbWritableAsync()
        {
            // When the database is already writable, nothing is shown. Otherwise the reason is
            // logged and a repair is attempted with a balloon first. Any exception is only logged,
            // so startup continues and the worker still starts.
            try
            {
                if (DbAccessGuard.IsWritable(out var reason))
                    return;

                Logger.Log("UI.DbReadonly", $"[db-readonly] pre-flight wykrył brak zapisu do bazy: {reason}.");
                await RepairDbWithElevationAsync(announceBalloon: true);
            }
            catch (Exception ex)
            {
                Logger.Log("UI.PreflightDb", ex);
            }
        }

        /// <summary>
        /// Re-apply the DB ACLs. When the tray runs as admin, AclHelper does the work directly —
        /// no extra UAC prompt. Otherwise this exe is re-run elevated with --repair-db, optionally
        /// announced with a balloon first so the user knows why a UAC prompt appears.
        /// Returns whether the DB is writable afterwards.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> RepairDbWithElevationAsync(bool announceBalloon)
        {
            // The result is always a fresh IsWritable check after the repair attempt. The elevated
            // helper's exit code and the direct AclHelper result are only logged or ignored, so a
            // helper that reports success while the database is still read-only returns false.
            bool repaired;
            if (Helpers.AdminElevation.IsRunningAsAdmin)
            {
                Logger.Log("UI.DbReadonly", "[db-readonly] tray ma uprawnienia administratora — naprawiam wprost.");
                // Runs on the thread pool so the ACL work does not freeze the UI.
                repaired = await System.Threading.Tasks.Task.Run(() => Helpers.AclHelper.EnsureDataDirRobust(AppState.CommonDataDir));
            }
            else
            {
                // The balloon goes up on the UI thread before the blocking elevated run, so the
                // user sees why a UAC prompt appears.
                if (announceBalloon)
                    ShowBalloon(6000, GuardLabel,
                        "Naprawiam uprawnienia bazy danych (poproszę o zgodę administratora).",
                        WinForms.ToolTipIcon.Info);

                // WaitForExit blocks, hence Task.Run. Every failure path, including a declined
                // UAC, returns false instead of throwing.
                repaired = await System.Threading.Tasks.Task.Run(() =>
                {
                    try
                    {
                        var psi = new ProcessStartInfo(Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule!.FileName, "--repair-db")
                        {
                            UseShellExecute = true,
                            Verb = "runas",
                        };
                        using var p = Process.Start(psi);
                        if (p == null) return false;
                        p.WaitForExit();
                        // Exit code 0 from the --repair-db helper is taken as success.
                        return p.ExitCode == 0;
                    }
                    catch (System.ComponentModel.Win32Exception)
                    {
                        // Cancelled UAC — repair declined.
                        return false;
                    }
                    catch (Exception ex)
                    {
                        Logger.Log("UI.RepairDbElevate", ex);
                        return false;
                    }
                });
                Logger.Log("UI.DbReadonly", $"[db-readonly] elewacja --repair-db: ok={repaired}.");
            }

            // Both outcomes show a balloon, and the failure balloon includes the reason from this
            // latest check.
            bool nowWritable = DbAccessGuard.IsWritable(out var reason);
            if (nowWritable)
            {
                ShowBalloon(4000, GuardLabel,
                    "Uprawnienia bazy naprawione — aplikacja może zapisywać dane.",
                    WinForms.ToolTipIcon.Info);
                Logger.Log("UI.DbReadonly", "[db-readonly] naprawa OK — baza zapisywalna.");
            }
            else
            {
                ShowBalloon(8000, $"{GuardLabel} — naprawa nieudana",
                    $"Nie udało się naprawić uprawnień bazy ({reason}). Sprawdź logi (przycisk „Pokaż logi”).",
                    WinForms.ToolTipIcon.Warning);
                Logger.Log("UI.DbReadonly", $"[db-readonly] naprawa nieudana, reason={reason}.");
            }
            return nowWritable;
        }

        /// <summary>
        /// Manual "Napraw uprawnienia bazy": re-apply the DB ACL repair, then — if the app is
        /// running — restart it.
        /// </summary>
        private async void BtnRepairDb_Click(object sender, RoutedEventArgs e)
        {
            // Blocks re-entry while a repair is awaited; the button is also disabled, but this
            // check covers any second click that was already queued.
            if (_repairBusy) return;

            // Avoids a UAC prompt when the database is already writable.
            if (DbAccessGuard.IsWritable(out _))
            {
                MessageBox.Show(this, "Uprawnienia bazy są w porządku — aplikacja może zapisywać dane. Naprawa nie jest potrzebna.",
                    GuardLabel, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var confirm = MessageBox.Show(this,
                "Wygląda na to, że aplikacja nie może zapisywać do bazy danych (tylko do odczytu).\n\n" +
                "Guard naprawi uprawnienia plików bazy. Windows poprosi o zgodę administratora (UAC), " +
                "a aplikacja zostanie na chwilę uruchomiona ponownie.\n\nKontynuować?",
                GuardLabel, MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes) return;

            _repairBusy = true;
            btnRepairDb.IsEnabled = false;
            try
            {
                // No announcing balloon, since the user has just confirmed in a dialog.
                bool ok = await RepairDbWithElevationAsync(announceBalloon: false);

                // The restart runs only when the repair worked and the app is installed and
                // running, so it picks up the new permissions.
                if (ok && _worker.IsAnyInstalled && _worker.IsRunning)
                    await DoRestart();

                MessageBox.Show(this, ok
                    ? "Uprawnienia bazy naprawione — aplikacja może zapisywać dane."
                    : "Nie udało się naprawić uprawnień bazy. Sprawdź logi (przycisk „Pokaż logi”).",
                    GuardLabel, MessageBoxButton.OK, ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                ShowError("Naprawa uprawnień bazy nie powiodła się", ex);
            }
            finally
            {
                // Reset in finally so a thrown repair does not leave the button disabled for the
                // rest of the session.
                _repairBusy = false;
                btnRepairDb.IsEnabled = true;
                _worker.Refresh();
            }
        }

        private void OpenBrowser()
        {
            try
            {
                // UseShellExecute hands the URL to the shell, which opens the default browser.
                Process.Start(new ProcessStartInfo(AppState.BrowserUrl) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                ShowError("Nie udało się otworzyć przeglądarki", ex);
            }
        }

        /// <summary>Manual update check triggered by the "Sprawdź aktualizacje" menu item or the update button.</summary>
        private async System.Threading.Tasks.Task CheckAndOfferUpdate()
        {
            // Asks the worker for an immediate check. An error message comes first and ends the
            // flow with a warning, an up-to-date result ends it with an information box, and only
            // an available update goes on to OfferUpdateAsync.
            btnCheckUpdates.IsEnabled = false;
            try
            {
                var result = await _worker.CheckUpdatesNowAsync();
                if (!string.IsNullOrEmpty(result.ErrorMessage))
                {
                    MessageBox.Show(this, result.ErrorMessage, "AB eParagon Guard — sprawdzanie aktualizacji",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                if (!result.UpdateAvailable)
                {
                    MessageBox.Show(this,
                        $"Aplikacja jest aktualna (wersja {result.CurrentVersion}).",
                        "AB eParagon Guard",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                await OfferUpdateAsync(result);
            }
            catch (Exception ex)
            {
                ShowError("Sprawdzanie aktualizacji nie powiodło się", ex);
            }
            finally
            {
                btnCheckUpdates.IsEnabled = true;
            }
        }

        /// <summary>
        /// Ask the user, then apply the update if yes. Used by both the explicit check and the
        /// background balloon — keeps the UX consistent (one message, not two).
        /// </summary>
        private async System.Threading.Tasks.Task OfferUpdateAsync(UpdateCheckResult result)
        {
            // The wording names the application or the service depending on the mode, and points
            // out that this is not the Guard self-update.
            bool guardLaunched = _worker.Type == InstallType.GuardLaunched;
            string who = guardLaunched ? "Aplikacja" : "Usługa";
            string message =
                $"Dostępna jest nowa wersja aplikacji fiskalnej: {result.LatestVersion}\n" +
                $"Aktualnie zainstalowana: {result.CurrentVersion}\n" +
                "(To NIE jest aktualizacja samego Guarda — Guard aktualizuje się osobno.)\n";
            // A forced update adds a warning line and a warning icon, but the user can still
            // decline.
            if (result.ForceUpdate) message += "\n⚠ Ta aktualizacja jest wymagana.\n";
            message += "\nZainstalować teraz?\n" +
                       $"{who} zostanie zatrzymana na czas aktualizacji (zwykle <1 min).";

            var ok = MessageBox.Show(this, message, "AB eParagon Guard — nowa wersja",
                MessageBoxButton.YesNo,
                result.ForceUpdate ? MessageBoxImage.Warning : MessageBoxImage.Question);
            if (ok != MessageBoxResult.Yes) return;

            // Checked after the question, so with nothing installed the user sees the offer and
            // then this refusal.
            if (_worker.Type == InstallType.None)
            {
                MessageBox.Show(this, "Najpierw zainstaluj usługę. Aktualizator nie ma czego nadpisywać.",
                    "AB eParagon Guard", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // LaunchLoop must not respawn the app while its files are replaced (launcher mode);
            // the previous state comes back once the apply has finished.
            var wasUserStopped = _worker.UserStopped;
            // The previous value is restored in finally on both paths, so a user who had stopped
            // the app stays stopped after the update.
            _worker.UserStopped = true;

            // Not elevated: re-run this exe elevated with --apply-update.
            if (!Helpers.AdminElevation.IsRunningAsAdmin)
            {
                // ApplyUpdateElevatedAsync handles its own errors, so the restore, refresh and
                // clearing below still run.
                try { await ApplyUpdateElevatedAsync(result.DownloadUrl, _worker.Type); }
                finally { _worker.UserStopped = wasUserStopped; }
                _worker.Refresh();
                // Clears the stored result on the elevated path too, so an old balloon cannot
                // offer the same version again.
                _pendingAutoCheckResult = null;
                return;
            }

            // Elevated tray: in-process update with a visible progress window.
            UpdateApplyResult applyResult;
            try
            {
                // The in-process path shows a progress window owned by this window and returns an
                // outcome whose Ok and Message are reported below.
                applyResult = await FenteBex.Guard.Windows.UpdateProgressWindow.RunAsync(
                    this, result.DownloadUrl, _worker.Type);
            }
            finally { _worker.UserStopped = wasUserStopped; }
            _worker.Refresh();
            // Clear the stored result so the next balloon click doesn't re-offer the just-installed version.
            _pendingAutoCheckResult = null;
            MessageBox.Show(this, applyResult.Message, "AB eParagon Guard — aktualizacja",
                MessageBoxButton.OK,
                applyResult.Ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }

        /// <summary>
        /// Filters on the calling thread before marshalling: with no update, or with nothing
        /// installed, nothing is stored and no balloon appears. Otherwise the result and the click
        /// action are stored on the dispatcher.
        /// </summary>
        private void OnAutoUpdateCheck(UpdateCheckResult result)
        {
            if (!result.UpdateAvailable) return;
            if (_worker.Type == InstallType.None) return; // Nothing to update

            Dispatcher.InvokeAsync(() =>
            {
                _pendingAutoCheckResult = result;
                _activeBalloonAction = BalloonAction.OfferWebUpdate;
                // With the tray icon gone, the result is still stored, but no balloon is shown.
                if (_trayIcon != null)
                {
                    // A forced update gets a different title and a warning icon.
                    var prefix = result.ForceUpdate ? "AB eParagon Guard — wymagana aktualizacja" : "AB eParagon Guard — nowa wersja";
                    var tip = $"Dostępna wersja {result.LatestVersion} (aktualna: {result.CurrentVersion}).\n" +
                              "Kliknij to powiadomienie aby zainstalować.";
                    ShowBalloon(timeout: 15000,
                        tipTitle: prefix,
                        tipText: tip,
                        tipIcon: result.ForceUpdate ? WinForms.ToolTipIcon.Warning : WinForms.ToolTipIcon.Info);
                }
            });
        }

        /// <summary>
        /// Guard self-update downloaded — remember the version and show a balloon; clicking it
        /// offers the Guard restart. Never restarts on its own.
        /// </summary>
        private void OnGuardUpdateDownloaded(string newVersion) =>
            Dispatcher.InvokeAsync(() =>
            {
                // Only remembers the version and arms the balloon click; the restart happens only
                // through OfferGuardRestart.
                _pendingGuardVersion = newVersion;
                _activeBalloonAction = BalloonAction.GuardSwap;
                if (_trayIcon != null)
                    ShowBalloon(timeout: 15000,
                        tipTitle: "AB eParagon Guard — nowa wersja Guarda",
                        tipText: $"Pobrano wersję {newVersion}. Kliknij aby uruchomić ponownie.\n" +
                                 "Jeśli zignorujesz — Guard zaktualizuje się przy następnym starcie.",
                        tipIcon: WinForms.ToolTipIcon.Info);
            });

        // ── Tray balloons for app-health edges (GuardWorker.HealthDown/HealthRecovered) ──
        // No modals and no setting changes; balloons appear even when the window is hidden.

        private void OnHealthDown(string title, string message) =>
            Dispatcher.InvokeAsync(() =>
            {
                // Skipped once the tray icon is disposed. Setting the action to None makes a click
                // on a health balloon only open the window, and it also disarms any earlier update
                // balloon; the stored update result stays for the next manual check.
                if (_trayIcon == null) return;
                _activeBalloonAction = BalloonAction.None;
                ShowBalloon(timeout: 15000, tipTitle: title, tipText: message,
                    tipIcon: WinForms.ToolTipIcon.Error);
            });

        private void OnHealthRecovered(string title, string message) =>
            Dispatcher.InvokeAsync(() =>
            {
                // Same handling as OnHealthDown, with a shorter timeout and an information icon.
                if (_trayIcon == null) return;
                _activeBalloonAction = BalloonAction.None;
                ShowBalloon(timeout: 8000, tipTitle: title, tipText: message,
                    tipIcon: WinForms.ToolTipIcon.Info);
            });

        /// <summary>
        /// Confirms, then asks GuardSelfUpdateService to start the file swap. If that returns
        /// false, a warning is shown and Guard keeps running. On success Guard exits through DoExit
        /// with stopChild false, so the app keeps running across the Guard restart.
        /// </summary>
        private void OfferGuardRestart()
        {
            if (string.IsNullOrEmpty(_pendingGuardVersion)) return;

            var result = MessageBox.Show(this,
                $"Pobrano nową wersję Guarda: {_pendingGuardVersion}\n" +
                $"Aktualna: {System.Reflection.Assembly.GetExecutingAssembly().GetName().Version}\n\n" +
                "Uruchomić Guarda ponownie aby zainstalować nową wersję?\n" +
                "(Usługa AB eParagon nie zostanie zatrzymana — restart dotyczy tylko apki tray.)",
                "AB eParagon Guard — aktualizacja Guarda",
                MessageBoxButton.YesNo, MessageBoxImage.Information);
            if (result != MessageBoxResult.Yes) return;

            var svc = new GuardSelfUpdateService();
            if (!svc.TriggerSwapAndExit(true))
            {
                MessageBox.Show(this,
                    "Nie udało się uruchomić podmiany pliku. Spróbuj zamknąć i uruchomić Guarda ponownie " +
                    "ręcznie — swap zadziała przy następnym starcie automatycznie.",
                    "AB eParagon Guard", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Exits only after TriggerSwapAndExit has reported success.
            DoExit();
        }
    }
}
