/*
 * Routes the process by command-line flags: a probe that exits at once, an elevated ACL repair,
 * service install, uninstall, reconfigure, stop-for-update, single service operations and an
 * elevated update window, and otherwise a WPF tray application held to one instance by a named
 * mutex. Flows that need administrator rights run directly when already elevated, or start an
 * elevated copy of this executable with an internal flag and wait for it, so the child's exit code
 * becomes the parent's. The flows share state through the config's RunMode value, the installed
 * service, the autostart entry and the applying.lock file.
 */
using System.Diagnostics;
using System.IO;
using FenteBex.Guard.Helpers;
using FenteBex.Guard.Models;
using FenteBex.Guard.Services;
using FenteBex.Guard.Windows;
using WpfApp = System.Windows.Application;
using WpfMessageBox = System.Windows.MessageBox;

namespace FenteBex.Guard;

internal static class Program
{
    /// <summary>
    /// Flags are matched case-insensitively and tested in a fixed order, so when several are passed
    /// the first matching branch wins: for example --install together with --uninstall runs the
    /// install flow. The returned int is the process exit code, which waiting parent processes read
    /// back from elevated children.
    /// </summary>
    [STAThread]
    static int Main(string[] args)
    {
        // Sonda: "--probe" konczy proces od razu, zanim zostanie dotkniety WPF lub serwisy,
        // zeby sonda nie miala efektow ubocznych.
        if (args.Contains("--probe", StringComparer.OrdinalIgnoreCase))
        {
            // Returning before the data directory, rendering setup or any service code runs means
            // a probe launch only shows that the executable starts.
            return 0;
        }

        AppState.EnsureDataDir();
        // ProcessRenderMode is a process-wide WPF setting, so it is set here, before any App or
        // window in the branches below is created.
        ConfigureWpfRendering();

        // Naprawa ACL na CommonDataDir — punkt wejscia dla procesu z podniesionymi uprawnieniami.
        if (args.Contains("--repair-db", StringComparer.OrdinalIgnoreCase))
        {
            // Returning here keeps the repair process away from the startup swap and the
            // pending-update resume, which are only reached further down.
            return RunRepairDb();
        }

        // ── Windows service install / uninstall / reconfigure ────────────────
        var hasServiceFlag = args.Any(a => a.Equals("--install", StringComparison.OrdinalIgnoreCase) ||
                                          a.Equals("--uninstall", StringComparison.OrdinalIgnoreCase) ||
                                          a.Equals("--uninstall-silent", StringComparison.OrdinalIgnoreCase) ||
                                          a.Equals("--reconfigure", StringComparison.OrdinalIgnoreCase) ||
                                          a.Equals("--stop-for-update", StringComparison.OrdinalIgnoreCase) ||
                                          a.Equals("--install-internal", StringComparison.OrdinalIgnoreCase) ||
                                          a.Equals("--svc-op", StringComparison.OrdinalIgnoreCase) ||
                                          a.Equals("--apply-update", StringComparison.OrdinalIgnoreCase));

        // Podmiana Guarda po aktualizacji — przed jakimkolwiek innym flow.
        if (!hasServiceFlag && FenteBex.Guard.Services.GuardSelfUpdateService.TryStartupSwap())
        {
            // The swap check is skipped whenever any service flag is present, so those processes
            // go straight to their own operation instead.
            return 0; // helper detached, parent wychodzi
        }

        // Dokonczenie przerwanej aktualizacji aplikacji (applying.lock), jesli to mozliwe.
        if (!hasServiceFlag)
        {
            // Runs synchronously before the tray starts and can block until the five-minute
            // timeout inside it; its failures are only logged, so startup always continues.
            TryResumePendingAppUpdate();
        }

        // Any exception escaping the flows below, including from the WPF application, is logged,
        // shown in an error box, and turned into exit code 1.
        try
        {
            if (args.Contains("--install", StringComparer.OrdinalIgnoreCase))
                return RunInstallFlow();

            // --install-internal needs a value after it; when the flag is the last argument the
            // index test fails and control falls through to the checks below.
            var installIdx = Array.FindIndex(args, a => a.Equals("--install-internal", StringComparison.OrdinalIgnoreCase));
            if (installIdx >= 0 && installIdx + 1 < args.Length)
                return RunInstallInternal(args[installIdx + 1]);

            // --svc-op <start|stop|restart> — proces z podniesionymi uprawnieniami,
            // wykonuje operacje na usludze i konczy sie kodem wyniku.
            var svcOpIdx = Array.FindIndex(args, a => a.Equals("--svc-op", StringComparison.OrdinalIgnoreCase));
            // The operation name must follow the flag, otherwise this branch is skipped the same
            // way.
            if (svcOpIdx >= 0 && svcOpIdx + 1 < args.Length)
                return RunServiceOp(args[svcOpIdx + 1]);

            // --apply-update <url> <type> — otwiera okno postepu i wykonuje pelna aktualizacje.
            var applyIdx = Array.FindIndex(args, a => a.Equals("--apply-update", StringComparison.OrdinalIgnoreCase));
            // Two values must follow, the URL and the install type: with the flag at index 3 of a
            // 5-element array, 3 + 2 = 5 is not below 5, so the branch is skipped.
            if (applyIdx >= 0 && applyIdx + 2 < args.Length)
                return RunApplyUpdateElevated(args[applyIdx + 1], args[applyIdx + 2]);

            if (args.Contains("--stop-for-update", StringComparer.OrdinalIgnoreCase))
                return RunStopForUpdate();

            if (args.Contains("--reconfigure", StringComparer.OrdinalIgnoreCase))
                return RunReconfigureFlow();

            // Both uninstall flags are exact matches, so testing the silent one first only matters
            // when both are passed.
            if (args.Contains("--uninstall-silent", StringComparer.OrdinalIgnoreCase))
                return RunUninstallFlow(silent: true);

            if (args.Contains("--uninstall", StringComparer.OrdinalIgnoreCase))
                return RunUninstallFlow();

            // ── WPF tray mode ────────────────────────────────────────────────
            // --tray: okno startuje ukryte, tylko ikonka w obszarze powiadomien
            // (autostart przy logowaniu i start po instalacji).
            var trayMode = args.Contains("--tray", StringComparer.OrdinalIgnoreCase);

            // In tray mode a second launch exits quietly with 0; otherwise the user is told an
            // instance is running. The mutex is kept for the whole run and disposed only in the
            // finally below, after Run returns.
            if (!EnsureSingleInstance(out var mutex, silent: trayMode))
                return 0;

            try
            {
                // The log is trimmed once per tray start, using the size limit read from the Guard
                // config.
                Logger.TrimToMaxSize(GuardConfig.Load(AppState.GuardConfigPath).LogMaxSizeMb);

                var app = new App();
                app.InitializeComponent();
                // Explicit shutdown keeps the process alive while the main window is hidden to the
                // tray; the app ends only when code calls Shutdown.
                app.ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;

                var window = new MainWindow(startInTray: trayMode);
                // Run blocks until the application shuts down, and its int result becomes the exit
                // code.
                return app.Run(window);
            }
            finally
            {
                // mutex is non-null on this path, since EnsureSingleInstance nulls it only when it
                // returns false.
                mutex?.Dispose();
            }
        }
        catch (Exception ex)
        {
            // The box is shown in tray mode too, so a failing autostart launch still shows its
            // error to the user.
            Logger.Log("Program.Main", ex);
            WpfMessageBox.Show($"Krytyczny błąd: {ex.Message}", "AB eParagon Guard",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            return 1;
        }
    }

    /// <summary>
    /// Konfiguracja renderowania WPF: wymusza renderowanie programowe (SoftwareOnly)
    /// i zapisuje w logu wykryty tier sprzetowy. Blad konfiguracji jest tylko logowany.
    /// </summary>
    private static void ConfigureWpfRendering()
    {
        try
        {
            System.Windows.Media.RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;

            // Diagnostyka: odczyt tieru sprzetowego jako informacja w logu.
            try
            {
                // RenderCapability.Tier keeps the rendering tier in its high word, so shifting
                // right by 16 gives the tier number; for example 0x00020000 becomes 2.
                var tier = System.Windows.Media.RenderCapability.Tier >> 16;
                FenteBex.Guard.Services.Logger.Log("WpfRender",
                    $"ProcessRenderMode=SoftwareOnly wymuszony (wykryty tier sprzetowy: {tier}).");
            }
            catch (Exception tierEx)
            {
                // The inner catch keeps a failed tier read from being logged as a failure of the
                // render-mode setting, which has already succeeded.
                FenteBex.Guard.Services.Logger.Log("WpfRender",
                    $"SoftwareOnly wymuszony; odczyt tieru nieudany: {tierEx.Message}");
            }
        }
        catch (Exception ex)
        {
            FenteBex.Guard.Services.Logger.Log("WpfRender", ex);
        }
    }

    /// <summary>
    /// Runs the update progress window as its own WPF application and returns the exit code that
    /// window records.
    /// </summary>
    private static int RunApplyUpdateElevated(string url, string typeStr)
    {
        try
        {
            // Potrzebny pelny App.Run(), zeby okno postepu mialo petle komunikatow.
            // InstallType moze przyjsc jako liczba lub jako nazwa enuma; gdy zadne
            // nie pasuje — domyslnie WindowsService.
            InstallType type;
            // A numeric string naming a defined value is cast directly; a name such as
            // "windowsservice" is matched by name, ignoring case; text that is neither, such as
            // "abc", falls back to WindowsService.
            if (int.TryParse(typeStr, out var typeInt)
                && Enum.IsDefined(typeof(InstallType), typeInt))
            {
                type = (InstallType)typeInt;
            }
            else if (!Enum.TryParse(typeStr, ignoreCase: true, out type))
            {
                type = InstallType.WindowsService;
            }

            var app = new App();
            app.InitializeComponent();
            // Unlike the tray app, this one ends when the progress window closes, which lets Run
            // return so the exit code can be read.
            app.ShutdownMode = System.Windows.ShutdownMode.OnLastWindowClose;

            var progressWin = new FenteBex.Guard.Windows.UpdateProgressWindow();
            // The window gets the URL and type before Run shows it and starts the message loop.
            progressWin.RunStandalone(url, type);
            app.Run(progressWin);
            // Read only after Run has returned, so it holds the value the window set before
            // closing.
            return progressWin.ExitCode;
        }
        catch (Exception ex)
        {
            // Failures here return 1 without a message box, unlike Main's catch.
            Logger.Log("Program.ApplyUpdate", ex);
            return 1;
        }
    }

    /// <summary>
    /// Obsluga `applying.lock`: aktualizacja byla w toku, gdy Guard zostal zamkniety.
    /// Z uprawnieniami administratora dokanczamy ja przez UpdateApplier.ResumeIfPendingAsync;
    /// bez nich czekamy do nastepnego startu. Gdy nie ma ani uslugi, ani trybu launcher,
    /// lock jest usuwany.
    /// </summary>
    private static void TryResumePendingAppUpdate()
    {
        try
        {
            var lockPath = Path.Combine(AppState.CommonDataDir, "update", "applying.lock");
            // With no lock file there is nothing to resume, so the usual start costs one file
            // check.
            if (!File.Exists(lockPath)) return;

            Logger.Log("Program.Resume", "wykryto applying.lock — analizuje czy mozna dokonczyc.");

            // Bez uprawnien administratora nie probujemy dokonczyc aktualizacji.
            if (!AdminElevation.IsRunningAsAdmin)
            {
                Logger.Log("Program.Resume", "brak admina — czekam do nastepnego startu (Guard z autostartu bez UAC).");
                return;
            }

            // InstallType: usluga zainstalowana → WindowsService, RunMode=launcher → GuardLaunched,
            // inaczej nie ma czego dokonczyc.
            var type = InstallType.None;
            // An installed service takes precedence: when the service exists and RunMode is also
            // launcher, resume uses WindowsService.
            if (ServiceHost.IsInstalled(AppState.ServiceName))
                type = InstallType.WindowsService;
            else if (string.Equals(GuardConfig.Load(AppState.GuardConfigPath).RunMode, "launcher",
                                   StringComparison.OrdinalIgnoreCase))
                type = InstallType.GuardLaunched;

            if (type == InstallType.None)
            {
                Logger.Log("Program.Resume", "brak zainstalowanej uslugi/launchera — anuluje resume, czyszcze lock.");
                // A failed delete is ignored, so the lock may stay and this check repeats on the
                // next elevated start.
                try { File.Delete(lockPath); } catch { /* best effort */ }
                return;
            }

            // Caps the resume at five minutes; the token goes to ResumeIfPendingAsync, which
            // decides how it reacts to cancellation.
            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(5));
            // Main is synchronous, so the resume task is waited on here, and startup continues
            // only after it finishes, fails or times out.
            var result = FenteBex.Guard.Services.UpdateApplier.ResumeIfPendingAsync(type, cts.Token).GetAwaiter().GetResult();
            // result may be null; the ?. and ?? operators keep this log line from throwing.
            Logger.Log("Program.Resume", $"result: ok={result?.Ok} msg={result?.Message ?? "(brak)"}");
        }
        catch (Exception ex)
        {
            Logger.Log("Program.Resume", ex);
        }
    }

    /// <summary>
    /// Exit codes: 0 on success or on any cancel, 2 when the service executable is missing,
    /// otherwise the code from the install itself or from the elevated child.
    /// </summary>
    private static int RunInstallFlow()
    {
        // Sprawdz czy Guard i serwis sa w tym samym folderze
        if (!File.Exists(AppState.ServiceExePath))
        {
            // This check runs before any dialog or change, so a missing service file leaves the
            // system untouched.
            WpfMessageBox.Show(
                $"Nie znaleziono pliku usługi:\n{AppState.ServiceExePath}\n\n" +
                "Guard powinien znajdować się w tym samym katalogu co FenteBex.MAUI.Web.exe.",
                "AB eParagon Guard — instalacja", System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
            return 2;
        }

        // Modalne okno danych logowania (Guard WPF)
        var app = new App();
        app.InitializeComponent();
        app.ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;

        var dlg = new ServiceCredentialsWindow();
        bool? result = null;
        // The dialog is shown from Startup so it runs inside the dispatcher loop that Run starts;
        // calling Shutdown afterwards lets Run return with result already set.
        app.Startup += (_, _) =>
        {
            result = dlg.ShowDialog();
            app.Shutdown();
        };
        // Run with no main window blocks until the Startup handler calls Shutdown.
        app.Run();

        // Anything other than an explicit true, including a dialog closed without a choice (null),
        // counts as cancel and changes nothing.
        if (result != true) return 0; // user canceled

        // Wersja okienkowa nie moze dzialac rownoczesnie z usluga — za zgoda uzytkownika
        // zostaje wylaczona (poza druga, nazwana instancja).
        if (!AppState.IsNamedInstance && DesktopVariantCleanup.IsPresent())
        {
            var cleanupConfirm = WpfMessageBox.Show(
                "Wykryto wersję okienkową aplikacji.\n\n" +
                "Wersja okienkowa i wersja w tle nie mogą działać równocześnie — " +
                "paragony wystawiałyby się podwójnie. Wersja okienkowa zostanie " +
                "wyłączona i usunięta.\n\n" +
                "Baza paragonów i wszystkie ustawienia POZOSTAJĄ bez zmian — " +
                "przejmie je wersja w tle.\n\n" +
                "Kontynuować instalację?",
                "AB eParagon Guard — instalacja",
                System.Windows.MessageBoxButton.OKCancel,
                System.Windows.MessageBoxImage.Information);
            if (cleanupConfirm != System.Windows.MessageBoxResult.OK)
                return 0;
            DesktopVariantCleanup.DisableAutostartAndKillProcess();
        }

        // Teraz potrzebne uprawnienia administratora
        if (!AdminElevation.IsRunningAsAdmin)
        {
            // Ponowne uruchomienie z --install-internal <plik> (parametry zapisane w pliku tymczasowym)
            var paramsFile = WriteInstallRequest(dlg);
            // The request file path is quoted so a temp path with spaces stays one argument, which
            // the child reads as the value after --install-internal.
            var proc = AdminElevation.StartElevated($"--install-internal \"{paramsFile}\"");
            // null means no elevated process was started; the request file holding the password is
            // then deleted here, since no child will read it.
            if (proc == null)
            {
                WpfMessageBox.Show("Nie udało się uzyskać uprawnień administratora.",
                    "AB eParagon Guard", System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
                try { System.IO.File.Delete(paramsFile); } catch { }
                return 0;
            }
            // Waiting for the child makes its exit code this process's own, and lets the tray
            // start only after a successful install.
            proc.WaitForExit();
            var exitCode = proc.ExitCode;
            // The tray copy is started from this non-elevated process, so it runs under the user's
            // own account rather than as administrator.
            if (exitCode == 0) StartTraySelf();
            return exitCode;
        }

        // Already elevated: the install runs in this process with the dialog's values, with no
        // request file.
        var installExit = DoInstall(dlg.SelectedMode, dlg.Account, dlg.Password);
        if (installExit == 0) StartTraySelf();
        return installExit;
    }

    /// <summary>
    /// Po pomyslnej instalacji uruchamia Guard w trybie tray, zeby ikonka byla
    /// widoczna od razu, a nie dopiero po ponownym logowaniu.
    /// </summary>
    private static void StartTraySelf()
    {
        try
        {
            var exe = Environment.ProcessPath ?? AppContext.BaseDirectory;
            // The new copy passes Main's single-instance check because the installing process
            // returns before it ever takes the Guard mutex; --tray starts it hidden with only the
            // notification icon.
            var psi = new ProcessStartInfo(exe, "--tray") { UseShellExecute = true };
            Process.Start(psi);
        }
        catch (Exception ex)
        {
            // A failed tray start is only logged; the install result reported to the caller is
            // unchanged.
            Logger.Log("StartTraySelf", ex);
        }
    }

    private static int RunInstallInternal(string requestFile)
    {
        try
        {
            // The request file is deleted as soon as it has been read, before installing, so the
            // plain-text password is gone even if the install throws.
            var (mode, account, password) = ReadInstallRequest(requestFile);
            try { File.Delete(requestFile); } catch { }
            return DoInstall(mode, account, password);
        }
        catch (Exception ex)
        {
            Logger.Log("RunInstallInternal", ex);
            WpfMessageBox.Show($"Błąd instalacji: {ex.Message}", "AB eParagon Guard",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            // Read or install exceptions give exit code 1, which the waiting parent passes on.
            return 1;
        }
    }

    private static int DoInstall(FenteBex.Guard.Windows.InstallMode mode, string? account, string? password)
    {
        // The data directory ACLs are set before any mode is installed; the bool result is not
        // used here.
        AclHelper.EnsureDataDirRobust(AppState.CommonDataDir);

        // Usuniecie wersji okienkowej przy kazdej instalacji — zapobiega podwojnym
        // paragonom. Nazwana instancja pomija ten krok.
        if (!AppState.IsNamedInstance)
            DesktopVariantCleanup.TryDeleteDesktopExe();

        var serviceExe = AppState.ServiceExePath;
        var guardExe = Environment.ProcessPath ?? AppContext.BaseDirectory;

        // Unknown modes return 1 with no message. The ! operators do no run-time check, so
        // UserService relies on the dialog having supplied both account and password.
        return mode switch
        {
            FenteBex.Guard.Windows.InstallMode.GuardLauncher   => DoInstallGuardLauncher(serviceExe, guardExe),
            FenteBex.Guard.Windows.InstallMode.UserService     => DoInstallUserService(serviceExe, guardExe, account!, password!),
            FenteBex.Guard.Windows.InstallMode.LocalSystemService => DoInstallLocalSystemService(serviceExe, guardExe),
            _ => 1
        };
    }

    /// <summary>
    /// Installs no service: it records launcher mode in the config and registers Guard autostart.
    /// serviceExe is not used here. Returns 0 on success, 2 when either step throws.
    /// </summary>
    private static int DoInstallGuardLauncher(string serviceExe, string guardExe)
    {
        try
        {
            // 1. Config.RunMode = launcher
            var cfg = GuardConfig.Load(AppState.GuardConfigPath);
            // RunMode is the value other flows read: uninstall, reconfigure and update resume each
            // compare it to "launcher", ignoring case.
            cfg.RunMode = "launcher";
            cfg.Save(AppState.GuardConfigPath);

            // 2. Autostart Guarda
            AutostartHelper.Register(guardExe);

            Services.Logger.Log("DoInstallGuardLauncher",
                $"runMode=launcher zapisany, autostart Guarda zarejestrowany ({guardExe}).");

            WpfMessageBox.Show(
                $"Tryb pracy: aplikację uruchamia i pilnuje Guard." + Environment.NewLine +
                $"Działa na Twoim koncie (logowanie Windows do ERP możliwe), bez hasła i bez " +
                $"okna konsoli." + Environment.NewLine + Environment.NewLine +
                $"Guard uruchomi się teraz jako ikonka w obszarze powiadomień (przy zegarku) " +
                $"i automatycznie wystartuje aplikację. Przy kolejnych logowaniach zrobi to sam.",
                "AB eParagon Guard — instalacja",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return 0;
        }
        catch (Exception ex)
        {
            Services.Logger.Log("DoInstallGuardLauncher", ex);
            WpfMessageBox.Show($"Nie udało się skonfigurować trybu „Uruchamia Guard”:\n{ex.Message}",
                "AB eParagon Guard — instalacja",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            return 2;
        }
    }

    /// <summary>
    /// Builds options for a service that logs on with the account and password from the dialog,
    /// then shares the common install tail.
    /// </summary>
    private static int DoInstallUserService(string serviceExe, string guardExe, string account, string password)
    {
        var opts = new ServiceInstallOptions(
            ServiceName: AppState.ServiceName,
            DisplayName: AppState.ServiceDisplayName,
            BinaryPath: serviceExe,
            Logon: FenteBex.Guard.Services.ServiceLogon.User,
            Account: account,
            Password: password,
            Description: $"{AppState.ServiceDisplayName} — usługa fiskalizacji e-paragonów (na koncie użytkownika).");
        return ApplyServiceInstall(opts, guardExe);
    }

    /// <summary>
    /// Same options with the LocalSystem logon and no credentials.
    /// </summary>
    private static int DoInstallLocalSystemService(string serviceExe, string guardExe)
    {
        var opts = new ServiceInstallOptions(
            ServiceName: AppState.ServiceName,
            DisplayName: AppState.ServiceDisplayName,
            BinaryPath: serviceExe,
            Logon: FenteBex.Guard.Services.ServiceLogon.LocalSystem,
            Account: null,
            Password: null,
            Description: $"{AppState.ServiceDisplayName} — usługa fiskalizacji e-paragonów (LocalSystem).");
        return ApplyServiceInstall(opts, guardExe);
    }

    /// <summary>
    /// Shared tail of both service modes: install, register Guard autostart, start the service with
    /// a 20-second timeout, and report both results in one box. Exit 2 means the install failed, 3
    /// installed but not started, 0 both succeeded.
    /// </summary>
    private static int ApplyServiceInstall(ServiceInstallOptions opts, string guardExe)
    {
        var result = ServiceInstaller.Install(opts);
        if (!result.Ok)
        {
            WpfMessageBox.Show(result.Message, "AB eParagon Guard — instalacja",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            return 2;
        }

        // Autostart is registered before the start attempt, so it stays in place even if the
        // service then fails to start.
        FenteBex.Guard.Helpers.AutostartHelper.Register(guardExe);

        // Start serwisu
        ServiceInstallResult startResult;
        // A start exception is turned into a failure result, so the combined message still shows
        // the install outcome next to the start error.
        try
        {
            ServiceHost.Start(opts.ServiceName, TimeSpan.FromSeconds(20));
            startResult = ServiceInstallResult.Success("Usługa uruchomiona.");
        }
        catch (Exception ex)
        {
            startResult = ServiceInstallResult.Failure("Start usługi nie powiódł się: " + ex.Message);
        }

        WpfMessageBox.Show(
            result.Message + Environment.NewLine + startResult.Message + Environment.NewLine + Environment.NewLine +
            "Guard uruchomi się teraz jako ikonka w obszarze powiadomień (przy zegarku).",
            "AB eParagon Guard — instalacja",
            System.Windows.MessageBoxButton.OK,
            (startResult.Ok ? System.Windows.MessageBoxImage.Information : System.Windows.MessageBoxImage.Warning));

        return startResult.Ok ? 0 : 3;
    }

    /// <summary>
    /// Proces z podniesionymi uprawnieniami `--svc-op <op>`. Exit 0 = OK,
    /// 1 = blad operacji, 2 = nieznana operacja. Opis bledu trafia do <see cref="AppState.SvcOpResultPath"/>.
    /// </summary>
    private static int RunServiceOp(string op)
    {
        try
        {
            // The old result file is deleted first so a caller never reads a message from an
            // earlier operation; only failures write a new one.
            try { File.Delete(AppState.SvcOpResultPath); } catch { }

            // Names are case-insensitive, so "Restart" matches; restart gets 60 seconds, twice the
            // limit of start and stop.
            switch (op.ToLowerInvariant())
            {
                case "start":
                    ServiceHost.Start(AppState.ServiceName, TimeSpan.FromSeconds(30));
                    Logger.Log("SvcOp", "start: OK");
                    return 0;
                case "stop":
                    ServiceHost.Stop(AppState.ServiceName, TimeSpan.FromSeconds(30));
                    Logger.Log("SvcOp", "stop: OK");
                    return 0;
                case "restart":
                    ServiceHost.Restart(AppState.ServiceName, TimeSpan.FromSeconds(60));
                    Logger.Log("SvcOp", "restart: OK");
                    return 0;
                default:
                    Logger.Log("SvcOp", $"nieznana operacja: {op}");
                    // An unknown operation returns 2 and writes no result file, since only the
                    // catch below writes one.
                    return 2;
            }
        }
        catch (Exception ex)
        {
            Logger.Log("SvcOp", ex);
            // Write failures are swallowed so exit code 1 is still returned.
            try { File.WriteAllText(AppState.SvcOpResultPath, BuildFriendlySvcOpError(ex)); } catch { }
            return 1;
        }
    }

    /// <summary>
    /// Przyjazny komunikat dla znanych bledow start/stop. Blad 2 (brak pliku) oznacza,
    /// ze ImagePath uslugi wskazuje na nieistniejacy plik programu.
    /// </summary>
    private static string BuildFriendlySvcOpError(Exception ex)
    {
        // Walks the whole inner-exception chain, so a Win32 error 2 wrapped inside another
        // exception is still recognised.
        for (var cur = ex; cur != null; cur = cur.InnerException)
        {
            // Native error 2 is the Win32 file-not-found code.
            if (cur is System.ComponentModel.Win32Exception w32 && w32.NativeErrorCode == 2)
            {
                var imagePath = ReadServiceImagePath() ?? "(nieznana)";
                return $"Usługa wskazuje na plik programu, którego nie ma na dysku:\n{imagePath}\n\n" +
                       $"Najpewniej aplikacja została przeniesiona lub usunięta.\n" +
                       $"Odinstaluj usługę i zainstaluj ją ponownie (instalator → Wersja w tle).";
            }
        }
        // Any other error uses the outer exception's message, not that of an inner one.
        return ex.Message;
    }

    private static string? ReadServiceImagePath()
    {
        try
        {
            // Reads the service's ImagePath from the registry to name the missing file; a missing
            // key gives null through the ?. below.
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                $@"SYSTEM\CurrentControlSet\Services\{AppState.ServiceName}");
            // A missing value, or one that is not a string, yields null, which the caller shows as
            // unknown.
            return key?.GetValue("ImagePath") as string;
        }
        catch { return null; }
    }

    /// <summary>
    /// Proces z podniesionymi uprawnieniami po <c>--repair-db</c>. Ponownie ustawia ACL
    /// na CommonDataDir. Exit 0 OK, 1 jesli naprawa sie nie powiodla.
    /// </summary>
    private static int RunRepairDb()
    {
        Logger.Log("repair-db", "start (elevated).");
        var res = AclHelper.EnsureDataDirRobust(AppState.CommonDataDir);
        Logger.Log("repair-db", $"zakonczone, CommonDataDir ok={res}.");
        return res ? 0 : 1;
    }

    private static int RunUninstallFlow(bool silent = false)
    {
        // Both states are read before sibling trays are killed and before any elevation; an
        // elevated relaunch reads them again for itself.
        var serviceInstalled = ServiceHost.IsInstalled(AppState.ServiceName);
        var launcherMode = string.Equals(GuardConfig.Load(AppState.GuardConfigPath).RunMode, "launcher",
                                          StringComparison.OrdinalIgnoreCase);

        // Zamkniecie pozostalych instancji Guarda w trybie tray przed deinstalacja.
        KillSiblingGuardTray();

        // Launcher mode with no service needs no elevation, so it is handled entirely in this
        // process.
        if (!serviceInstalled && launcherMode)
        {
            // Tryb "Uruchamia Guard" — bez UAC, pelna deinstalacja jako user
            UninstallGuardLauncher();
            if (!silent)
            {
                WpfMessageBox.Show(
                    $"Tryb „Uruchamia Guard” dla {AppState.ServiceDisplayName} został wyłączony.\n\n" +
                    $"Aplikacja została zatrzymana, a Guard nie będzie jej już uruchamiał. " +
                    $"Baza paragonów i ustawienia pozostają bez zmian.",
                    "AB eParagon Guard — deinstalacja",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
            return 0;
        }

        // Neither a service nor launcher mode is present, so there is nothing to remove and the
        // exit code is 0.
        if (!serviceInstalled)
        {
            if (!silent)
            {
                WpfMessageBox.Show($"Wersja w tle {AppState.ServiceDisplayName} nie jest zainstalowana.",
                    "AB eParagon Guard", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
            return 0;
        }

        // Usuniecie uslugi wymaga admina — ponowne uruchomienie z ta sama flaga.
        if (!AdminElevation.IsRunningAsAdmin)
        {
            // The elevated copy does the uninstall. This process waits for it and passes on its
            // exit code, so a caller (009 ServiceModeGuard) re-checks only after the removal.
            return AdminElevation.RelaunchAsAdmin(silent ? "--uninstall-silent" : "--uninstall");
        }

        // ok starts false and is set only by the service removal result, so exit 0 means the
        // service was removed and 2 that removal failed.
        var message = "";
        bool ok = false;

        if (serviceInstalled)
        {
            var svcResult = ServiceInstaller.Uninstall(AppState.ServiceName);
            message += svcResult.Message + Environment.NewLine;
            ok |= svcResult.Ok;
        }

        // A leftover launcher RunMode is cleared as well, so a later update resume does not treat
        // this machine as launcher mode.
        if (launcherMode)
        {
            ClearLauncherRunMode();
        }

        // Zdejmujemy autostart Guarda i tozsamosc powiadomien (AUMID + skrot).
        Helpers.AutostartHelper.Unregister();
        // Autostart and notification identity are removed even when the service removal failed.
        Helpers.NotificationIdentity.Remove();

        if (!silent)
        {
            WpfMessageBox.Show(message.Trim(), "AB eParagon Guard — deinstalacja",
                System.Windows.MessageBoxButton.OK,
                ok ? System.Windows.MessageBoxImage.Information : System.Windows.MessageBoxImage.Error);
        }
        return ok ? 0 : 2;
    }

    /// <summary>
    /// Zmiana trybu pracy bez reinstalacji: usluga jest usuwana przez proces z podniesionymi
    /// uprawnieniami (--uninstall-silent), tryb launcher wylaczany bez UAC, potem
    /// uruchamiany jest zwykly flow instalacji. Dane zostaja bez zmian.
    /// </summary>
    private static int RunReconfigureFlow()
    {
        // Both states are read before anything is stopped; when both apply, only the service
        // branch below runs.
        bool wasService = ServiceHost.IsInstalled(AppState.ServiceName);
        bool wasLauncher = string.Equals(GuardConfig.Load(AppState.GuardConfigPath).RunMode,
                                         "launcher", StringComparison.OrdinalIgnoreCase);

        KillSiblingGuardTray();

        // The elevated child runs the silent uninstall, so it shows no box, and only its exit code
        // is checked here.
        if (wasService)
        {
            // Zatrzymanie/usuniecie uslugi wymaga admina.
            var proc = AdminElevation.StartElevated("--uninstall-silent");
            if (proc == null) return 0; // user cancel
            proc.WaitForExit();
            if (proc.ExitCode != 0)
            {
                WpfMessageBox.Show(
                    "Nie udało się wyłączyć obecnego trybu pracy. Tryb pozostaje bez zmian.",
                    "AB eParagon Guard — zmiana trybu pracy",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
                // The child's nonzero code, such as 2 from a failed removal, is passed on and the
                // install flow is not started.
                return proc.ExitCode;
            }
        }
        else if (wasLauncher)
        {
            // RunMode=launcher dziala na koncie usera — bez UAC.
            UninstallGuardLauncher();
        }

        // Also runs when neither mode was present, so reconfigure on a machine with nothing
        // installed acts as a plain install.
        return RunInstallFlow();
    }

    /// <summary>
    /// Zatrzymuje wszystko przed aktualizacja: instancje tray, proces aplikacji
    /// uruchomiony przez launcher i usluge (jesli zainstalowana). Zawsze exit 0.
    /// </summary>
    private static int RunStopForUpdate()
    {
        // Each step has its own try, so a failure in one does not skip the rest, and the result is
        // 0 whatever happens.
        try
        {
            KillSiblingGuardTray();

            try
            {
                using var launcher = new Services.AppLauncherService();
                launcher.Stop();
            }
            catch (Exception ex)
            {
                Logger.Log("RunStopForUpdate.child", ex);
            }

            if (ServiceHost.IsInstalled(AppState.ServiceName))
            {
                try
                {
                    // A stop that fails or runs past 25 seconds is only logged; the update caller
                    // still gets exit 0.
                    ServiceHost.Stop(AppState.ServiceName, TimeSpan.FromSeconds(25));
                }
                catch (Exception ex)
                {
                    Logger.Log("RunStopForUpdate.service", ex);
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Log("RunStopForUpdate", ex);
        }
        return 0;
    }

    /// <summary>
    /// Stops the launched application, clears RunMode, and removes autostart and notification
    /// identity; the later steps run even if stopping fails.
    /// </summary>
    private static void UninstallGuardLauncher()
    {
        // Zatrzymanie procesu aplikacji przez launcher service
        try
        {
            using var launcher = new Services.AppLauncherService();
            launcher.Stop();
        }
        catch (Exception ex)
        {
            Services.Logger.Log("UninstallGuardLauncher.Stop", ex);
        }

        ClearLauncherRunMode();

        // Zdejmij autostart Guarda, zeby po odinstalowaniu nie pozostal Guard-as-launcher.
        Helpers.AutostartHelper.Unregister();
        Helpers.NotificationIdentity.Remove();
        Services.Logger.Log("UninstallGuardLauncher", "runMode wyczyszczony, autostart zdjety, dziecko zatrzymane.");
    }

    /// <summary>
    /// Czysci <c>RunMode</c> w konfiguracji Guarda — pozostale pola zostaja.
    /// </summary>
    private static void ClearLauncherRunMode()
    {
        try
        {
            var cfg = GuardConfig.Load(AppState.GuardConfigPath);
            // Saves only when RunMode is set, so an empty or missing value leaves the config file
            // untouched.
            if (!string.IsNullOrEmpty(cfg.RunMode))
            {
                // An empty string is written, not null; readers compare against "launcher", so
                // both count as not launcher mode.
                cfg.RunMode = "";
                cfg.Save(AppState.GuardConfigPath);
            }
        }
        catch (Exception ex)
        {
            Services.Logger.Log("ClearLauncherRunMode", ex);
        }
    }

    /// <summary>
    /// Zabija pozostale procesy Guarda uruchomione z tego samego katalogu
    /// (razem z drzewem procesow potomnych), z pominieciem biezacego procesu.
    /// </summary>
    private static void KillSiblingGuardTray()
    {
        string baseDir;
        try
        {
            // A trailing separator is forced so the prefix test below matches only files inside
            // this folder: "C:\App\" does not match "C:\App2\x.exe", while "C:\App" would.
            baseDir = AppContext.BaseDirectory.TrimEnd('\\', '/') + "\\";
        }
        catch { return; }

        var selfPid = Environment.ProcessId;
        Process[] all;
        // Lookup is by process name, so copies from other folders are found too and then filtered
        // out by path below.
        try { all = Process.GetProcessesByName("FenteBex.Guard"); }
        catch { return; }

        foreach (var p in all)
        {
            try
            {
                if (p.Id == selfPid) continue; // nie zabijam siebie
                string? exe = null;
                try { exe = p.MainModule?.FileName; } catch { /* elevated / service process */ }
                // Processes whose path cannot be read, and copies from other folders, are skipped,
                // so only Guards from this install are killed.
                if (exe == null || !exe.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase)) continue;
                FenteBex.Guard.Services.Logger.Log("Uninstall.Kill", $"ubijam tray Guarda (PID {p.Id}) z {baseDir}");
                // Killing the whole tree also ends every descendant process of that Guard.
                p.Kill(entireProcessTree: true);
                // Waits at most eight seconds per process; the loop moves on whether or not it has
                // exited.
                p.WaitForExit(8_000);
            }
            catch (Exception ex) { FenteBex.Guard.Services.Logger.Log("Uninstall.Kill", ex.Message); }
            finally { try { p.Dispose(); } catch { } }
        }
    }

    /// <summary>
    /// Tries to take the named mutex without waiting; on success the caller owns the handle and
    /// must keep it for the application's lifetime.
    /// </summary>
    private static bool EnsureSingleInstance(out Mutex? mutex, bool silent = false)
    {
        var mutexName = AppState.GuardMutexName;
        bool createdNew;
        mutex = new Mutex(initiallyOwned: false, name: mutexName, out createdNew);

        bool acquired;
        try
        {
            // A timeout of 0 tests ownership at once instead of blocking.
            acquired = mutex.WaitOne(0, exitContext: false);
        }
        catch (AbandonedMutexException)
        {
            // An abandoned mutex means the previous owner ended without releasing it; this process
            // now owns it, so startup proceeds.
            acquired = true;
        }

        if (!acquired)
        {
            // Tray mode = autostart przy kazdym logowaniu; gdy instancja juz
            // dziala, to nie jest blad — konczymy bez MessageBoxa.
            if (!silent)
            {
                WpfMessageBox.Show(
                    AppState.IsNamedInstance
                        ? $"AB eParagon Guard ({AppState.InstanceName}) już działa."
                        : "AB eParagon Guard już działa.",
                    "AB eParagon Guard",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
            }
            // On failure the handle is closed and the out value nulled, so the caller has nothing
            // to dispose.
            mutex.Dispose();
            mutex = null;
            return false;
        }
        return true;
    }

    // ── Plik tymczasowy z parametrami instalacji dla procesu z podniesionymi uprawnieniami
    private static string WriteInstallRequest(FenteBex.Guard.Windows.ServiceCredentialsWindow dlg)
    {
        // A new GUID in N format (32 hex digits, no dashes) in the name keeps concurrent requests
        // from colliding.
        var tempFile = Path.Combine(Path.GetTempPath(), $"abf_install_{Guid.NewGuid():N}.req");
        // Three lines in a fixed order that ReadInstallRequest reads by index: mode name, account,
        // password, with null written as an empty line.
        File.WriteAllLines(tempFile, new[]
        {
            dlg.SelectedMode.ToString(),
            dlg.Account ?? "",
            dlg.Password ?? "",
        });

        // Plik zawiera haslo jawnym tekstem — zrywamy dziedziczenie ACL i dajemy
        // dostep tylko biezacemu uzytkownikowi oraz Administratorom.
        try
        {
            var info = new FileInfo(tempFile);
            var acl = info.GetAccessControl();
            // Protecting the ACL and dropping inherited rules leaves only the two rules added
            // below.
            acl.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);

            // SIDs — bez zaleznosci od zlokalizowanych nazw kont
            var adminSid = System.Security.Principal.WindowsIdentity.GetCurrent().User!;
            // Grants full control to the current user's SID, the account that wrote the file.
            acl.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                adminSid,
                System.Security.AccessControl.FileSystemRights.FullControl,
                System.Security.AccessControl.AccessControlType.Allow));

            // Built-in Administrators are added so the elevated child, running with an
            // administrator token, can read and delete the file.
            var localAdminSid = new System.Security.Principal.SecurityIdentifier(
                System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null);
            acl.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                localAdminSid,
                System.Security.AccessControl.FileSystemRights.FullControl,
                System.Security.AccessControl.AccessControlType.Allow));

            info.SetAccessControl(acl);
        }
        catch (Exception aclEx)
        {
            // Non-fatal — instalacja dziala dalej z domyslnym ACL katalogu Temp
            Logger.Log("WriteInstallRequest", "ACL set failed: " + aclEx.Message);
        }

        return tempFile;
    }

    private static (FenteBex.Guard.Windows.InstallMode mode, string? account, string? password) ReadInstallRequest(string path)
    {
        // Expects at least three lines; a shorter file throws, which RunInstallInternal catches
        // and reports. Empty lines turn back into null, reversing WriteInstallRequest's mapping.
        var lines = File.ReadAllLines(path);
        return (
            Enum.Parse<FenteBex.Guard.Windows.InstallMode>(lines[0]),
            string.IsNullOrEmpty(lines[1]) ? null : lines[1],
            string.IsNullOrEmpty(lines[2]) ? null : lines[2]
        );
    }
}
