/*
 * Drives a step-by-step setup wizard page. It loads the stored fiscal settings, lets the user
 * validate a license key, choose the OMS or ERP track, map platform fields, configure the printer,
 * daily report, autostart and device use, and then saves everything in Finish. OnAfterRenderAsync
 * loads the settings, fills defaults into empty fields and, once the license is valid, silently
 * refreshes platform and ERP data. Every handler mutates the shared `settings` object, and
 * SaveSettingsChecked persists it before the OMS-details, ERP-test and pending-receipt calls and
 * again at finish. Long operations share one pattern: clear err/info, show the overlay, re-render,
 * turn exceptions into err, and clear the overlay in finally.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using FenteBex.MAUI.Shared.FiscalHelper;
using FenteBex.MAUI.Shared.Components.Scanning;
using FenteBex.MAUI.Shared.Services;
using FenteBex.MAUI.Shared.Services.Device;
using FenteBex.MAUI.Shared.Services.Pos;
using FenteBex.MAUI.Shared.Services.Apilo;
using FenteBex.MAUI.Shared.ExternalApi.Factories;
using FenteBex.MAUI.Shared.ExternalApi.Interfaces;
using FenteBex.Printers;
using FenteBex.Printers.Models;
using FenteBex.Printers.Printers;
using CalmeZa.Shared.Baselinker.Models;
using Microsoft.Extensions.Logging;
using BradeZo;

namespace FenteBex.MAUI.Shared.Pages;

[Route("/kreator")]
public partial class Kreator : ComponentBase
{
    /// <summary>
    /// Starts with an empty PrinterConnectionDetails so SelectedPrinterProtocol and the printer
    /// step can bind before OnAfterRenderAsync replaces this object with the stored settings.
    /// </summary>
    private FiscalUserSettings settings = new FiscalUserSettings { PrinterConnectionDetails = new PrinterConnectionDetails() };
    private string err = "";
    private string info = "";
    /// <summary>
    /// Set only by CheckLicense from the license decision; Next refuses to leave the License step
    /// while it is false.
    /// </summary>
    private bool licenseValid = false;
    /// <summary>Dopisek o zakresie licencji wyświetlany przy poprawnym kluczu w trybie wydruków papierowych.</summary>
    private const string PaperOnlyScope = " Zakres: wydruki papierowe (bez e-paragonów).";
    private bool loading = false;
    private string overlayText = "";

    /// <summary>
    /// Filled by LoadDatabases; cleared in place by OnProviderChanged when the ERP program changes.
    /// </summary>
    private List<string> availableDatabases = new List<string>();
    /// <summary>Typy dokumentów ERP do wyboru: PA = paragon, FS = faktura sprzedaży.</summary>
    private readonly Dictionary<int, string> availableDocumentTypes = new()
    {
        { 21, "PA - Paragon" },
        { 2, "FS - Faktura sprzedaży" },
    };
    private List<string> availableDocumentCreators = new List<string>();
    private Dictionary<int, string> availableWarehouses = new Dictionary<int, string>();

    /// <summary>
    /// Null until LoadOmsData or LoadOmsDataSilently succeeds; reset to null when the token is
    /// empty or when OnApplicationTypeChanged detects a switch to or from Apilo, because its
    /// contents belong to the previous platform.
    /// </summary>
    private OMSConfigurationData? omsConfigurationData = null;
    /// <summary>
    /// True only after TestErpAndLoad or LoadErpDataSilently has loaded creators and warehouses; a
    /// provider change or a failed test clears it.
    /// </summary>
    private bool erpDataLoaded = false;
    /// <summary>
    /// Null until CheckPending runs; the two mark actions set it to 0 after they succeed.
    /// </summary>
    private int? pendingCount;

    private readonly ApplicationType[] availableTypes = [ApplicationType.Sellasist, ApplicationType.Baselinker, ApplicationType.Apilo];
    /// <summary>
    /// MarkSent is called on it only after SendPrinterSettings completes without an exception.
    /// </summary>
    private readonly PrinterSettingsSendState _printerSettingsSent = new();

    /// <summary>
    /// Platform seen at the previous OnApplicationTypeChanged call; null before the first change,
    /// in which case the stored token marker decides whether the previous platform was Apilo.
    /// </summary>
    private ApplicationType? _lastApplicationType;
    /// <summary>Ręcznie wpisany klucz dostępu sprzed przełączenia platformy na Apilo.</summary>
    private string? _tokenBeforeApilo;
    private bool autoStartEnabled = false;
    /// <summary>
    /// Loaded from the device record in OnAfterRenderAsync and written back to that record only in
    /// Finish, and only when it differs.
    /// </summary>
    private bool _useAsKasa = false;  // jak urządzenie nabywcy pracuje na co dzień (krok kreatora)
    private bool printerConnOk = false;
    private string printerConnMessage = "";
    /// <summary>
    /// Hidden again by PrinterCheckDailyReport.
    /// </summary>
    private bool showPrinterCheck = false;

    [Inject] private KasaLicense _kasaPackage { get; set; } = default!;
    [Inject] private IKasaEnableApproval _kasaApproval { get; set; } = default!;
    [Inject] private IPosDeviceSettings _device { get; set; } = default!;
    [Inject] private IServiceProvider _services { get; set; } = default!;
    [Inject] private IFormFactor _formFactor { get; set; } = default!;
    [Inject] private FiscalLicenseMode licenseMode { get; set; } = default!;
    [Inject] private EparagonServerOptions eparagonServers { get; set; } = default!;
    [Inject] IAutoStartService _autoStartService { get; set; } = default!;
    [Inject] ILogger<PrinterConnector> _printerLogger { get; set; } = default!;
    [Inject] ErpApiFactory erpApiFactory { get; set; } = default!;
    [Inject] NavigationManager navigationManager { get; set; } = default!;
    [Inject] FiscalSettingsResolver fiscalSettingsResolver { get; set; } = default!;
    [Inject] BradeZo.LicenseState license { get; set; } = default!;

    /// <summary>Protokół połączenia wybierany w kreatorze; zmiana rzutuje na konfigurację urządzenia.</summary>
    private PrinterProtocol SelectedPrinterProtocol
    {
        get => settings.PrinterConnectionDetails.PrinterProtocol;
        // Goes through ChangeProtocol instead of assigning the property, so the connection details
        // can adjust themselves to the new protocol.
        set => settings.PrinterConnectionDetails.ChangeProtocol(value);
    }

    private async Task SaveSettingsChecked()
    {
        // Any result other than Saved or SavedWithoutHistory throws, so callers that save before a
        // remote call stop there and show the message through their own catch.
        var result = await fiscalSettingsResolver.SaveFiscalUserSettings(settings);
        if (result is not (FiscalHelper.SettingsSaveResult.Saved
            or FiscalHelper.SettingsSaveResult.SavedWithoutHistory))
            throw new InvalidOperationException("Ustawienia nie zostały zapisane. Spróbuj ponownie po zakończeniu przerwy w pracy bazy.");
    }

    /// <summary>
    /// Handles prepared OMS custom fields: each result is written into settings via
    /// OmsFieldService.Assign, then the loaded configuration's custom-field map is rebuilt as
    /// Id→Name.
    /// </summary>
    private void OnFieldsPrepared(OmsFieldPreparation result)
    {
        foreach (var r in result.Results)
            OmsFieldService.Assign(settings, r);
        // Without loaded configuration data only the settings are updated; ToDictionary throws if
        // two fields share an Id.
        if (omsConfigurationData is not null)
            omsConfigurationData.CustomFields = result.Fields.ToDictionary(f => f.Id, f => f.Name);
    }

    private enum WizardStep { License, Mode, OmsData, OmsConfig, ErpConfig, ResetOld, Printer, Bdo, DailyReport, Autostart, KeepAwake, DeviceUse }
    private enum WizardTrack { Oms, Erp }

    private readonly Dictionary<DayOfWeek, string> allDaysOfWeek = new()
    {
        { DayOfWeek.Monday, "Poniedziałek" }, { DayOfWeek.Tuesday, "Wtorek" }, { DayOfWeek.Wednesday, "Środa" }, { DayOfWeek.Thursday, "Czwartek" },
        { DayOfWeek.Friday, "Piątek" }, { DayOfWeek.Saturday, "Sobota" }, { DayOfWeek.Sunday, "Niedziela" }
    };

    bool IsPaperOnly => licenseMode.IsPaperOnly;
    private WizardTrack _track = WizardTrack.Oms;
    private int _stepIndex;
    private bool _finished;

    /// <summary>
    /// Rebuilt on every access from the current track, platform, license mode and device
    /// capabilities, so the list can shrink or grow while the user is mid-wizard. Example: a form
    /// factor without ERP, OMS track, Sellasist, full license, autostart supported, no keep-awake
    /// service and no kasa package gives License, OmsData, OmsConfig, ResetOld, Printer, Bdo,
    /// DailyReport, Autostart: 8 steps.
    /// </summary>
    private List<WizardStep> ActiveSteps
    {
        get
        {
            List<WizardStep> steps = _formFactor.SupportsErp
                ? [WizardStep.License, WizardStep.Mode, WizardStep.OmsData]
                : [WizardStep.License, WizardStep.OmsData];
            // Exactly one configuration step follows OmsData, chosen by the track.
            steps.Add(_track == WizardTrack.Oms ? WizardStep.OmsConfig : WizardStep.ErpConfig);
            // Zaległości: w OMS tylko dla platformy domyślnej, w ERP zawsze (reguluje je data startu).
            if (_track == WizardTrack.Oms && settings.ApplicationType == ApplicationType.Sellasist
                || _track == WizardTrack.Erp)
                steps.Add(WizardStep.ResetOld);
            steps.Add(WizardStep.Printer);
            // The BDO step exists only for licenses that are not paper-only.
            if (!IsPaperOnly)
                steps.Add(WizardStep.Bdo);
            steps.Add(WizardStep.DailyReport);
            if (_autoStartService.IsSupported)
                steps.Add(WizardStep.Autostart);
            // The keep-awake service is optional; GetService returns null when it is not
            // registered, and then the step is skipped.
            if (_services.GetService<IKeepAwakeSettings>() is { IsSupported: true })
                steps.Add(WizardStep.KeepAwake);
            if (_kasaPackage.Allowed)
                steps.Add(WizardStep.DeviceUse);
            return steps;
        }
    }
    /// <summary>
    /// _stepIndex can point past the end after ActiveSteps shrinks (for example after switching the
    /// platform), so it is clamped here and in StepNumber instead of being rewritten.
    /// </summary>
    private WizardStep CurrentStep => ActiveSteps[Math.Clamp(_stepIndex, 0, ActiveSteps.Count - 1)];
    /// <summary>
    /// Compares without clamping, so an index left past the end after the list shrinks still counts
    /// as the last step.
    /// </summary>
    private bool IsLastStep => _stepIndex >= ActiveSteps.Count - 1;
    private int StepNumber => Math.Clamp(_stepIndex, 0, ActiveSteps.Count - 1) + 1;

    private static string StepLabel(WizardStep s) => s switch
    {
        WizardStep.License => "Licencja",
        WizardStep.Mode => "Tryb",
        WizardStep.OmsData => "Sklep / OMS",
        WizardStep.OmsConfig => "Mapowanie",
        WizardStep.ErpConfig => "ERP",
        WizardStep.ResetOld => "Zaległości",
        WizardStep.Printer => "Drukarka",
        WizardStep.Bdo => "BDO",
        WizardStep.DailyReport => "Raport",
        WizardStep.Autostart => "Autostart",
        WizardStep.KeepAwake => "Praca w tle",
        WizardStep.DeviceUse => "Kasa / Panel",
        _ => ""
    };

    /// <summary>
    /// Runs the whole initial load once, after the first render, then re-renders through
    /// InvokeAsync so the loaded values appear.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender) return;

        try
        {
            settings = fiscalSettingsResolver.GetFiscalUserSettings(false);
            // Forms that cannot use Windows SQL login must never keep WindowsAuth from stored
            // settings.
            if (!_formFactor.SupportsWindowsSqlLogin)
                settings.WindowsAuth = false;
            // The ERP track is chosen only when an ERP program is stored and the form factor
            // supports ERP; otherwise the wizard starts on the OMS track.
            _track = settings.ErpProvider == ErpProviderType.None || !_formFactor.SupportsErp ? WizardTrack.Oms : WizardTrack.Erp;
            // Sensible defaults the user only has to confirm: align the test start of
            // fiscalization with "today" and arm the daily report so the till gets a
            // daily fiscal report without any extra setup.
            ApplyWizardDefaults();

            if (_autoStartService.IsSupported)
                autoStartEnabled = _autoStartService.IsAutoStartEnabled();

            // The wizard pre-checks the device choice from the device record;
            // the choice is applied to the device record only at finish.
            var device = await _device.GetAsync();
            _useAsKasa = device.RunAsKasa;

            // With no stored key the license stays unchecked and no remote data is loaded; the
            // user has to enter a key on the first step.
            if (!string.IsNullOrEmpty(settings.LicenseKey))
            {
                await CheckLicense();
                if (licenseValid)
                {
                    await LoadOmsDataSilently();
                    // Restored ERP selection: reopening the stored connection reloads
                    // creators and warehouses so the dependent lists are current.
                    if (_track == WizardTrack.Erp && !string.IsNullOrEmpty(settings.DbServer) && !string.IsNullOrEmpty(settings.DbName))
                        await LoadErpDataSilently();
                }
            }
        }
        catch (Exception ex)
        {
            // A failure anywhere in the load (settings, device record, license) leaves the wizard
            // usable and shows only this message.
            err = "Błąd wczytywania ustawień: " + ex.Message;
        }
        finally
        {
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Fill sensible defaults into empty fields only — values already configured are kept untouched
    /// so re-running the wizard never overwrites the setup.
    /// </summary>
    private void ApplyWizardDefaults()
    {
        // Test start of fiscalization = today, only when not already configured.
        if (settings.ERPStartDate == null)
            settings.ERPStartDate = DateTime.Today;

        // Subiekt: invoices are marked as FP.
        if (settings.ErpProvider == ErpProviderType.Subiekt)
            settings.SubiektMarkInvoicesAsFP = true;

        // Daily fiscal report — on, paused until the next day, every day — but only
        // when this device has no daily-report setup yet, so the operator's
        // configuration is never overwritten.
        var dailyReportConfigured = settings.DailyReportEnabled || settings.DailyReportDays.Count > 0;
        // Defaults are applied only when the report is disabled and no days are chosen; either one
        // counts as existing configuration. Example: enabled with no days chosen keeps all four
        // values untouched.
        if (!dailyReportConfigured)
        {
            settings.DailyReportEnabled = true;
            settings.PauseFiscalizationAfterDailyReport = true;
            settings.DailyReportDays = allDaysOfWeek.Keys.ToList();
            // A zero TimeSpan is treated as unset and becomes 23:00; any other stored time is
            // kept.
            if (settings.DailyReportTime == default)
                settings.DailyReportTime = new TimeSpan(23, 0, 0);
        }
    }

    void Back()
    {
        // Never moves below the first step.
        if (_stepIndex > 0) _stepIndex--;
    }

    /// <summary>
    /// "Dalej" — the license gate is enforced here because the copy above the button promises
    /// "Bez ważnej licencji nie przejdziesz dalej". GoToStep remains as direct navigation
    /// to an already-passed step.
    /// </summary>
    void Next()
    {
        // Only the License step is gated; the other steps can be passed without validation.
        if (CurrentStep == WizardStep.License && !licenseValid)
        {
            err = "Najpierw sprawdź licencję — bez ważnej licencji nie przejdziesz dalej.";
            return;
        }
        // On the last step Next does nothing; finishing goes through Finish.
        if (_stepIndex < ActiveSteps.Count - 1)
            _stepIndex++;
    }

    void GoToStep(int index)
    {
        // Only jumps back or to the current step, so steps after the furthest reached one cannot
        // be skipped to from the step bar.
        if (index <= _stepIndex) _stepIndex = index;
    }

    /// <summary>
    /// Called after settings.ApplicationType has changed. switchedApilo records whether the
    /// previous platform was Apilo. Example: Sellasist → Apilo gives isApilo true and switchedApilo
    /// false, so the mapping is reset; Sellasist → Baselinker gives false and false, so the mapping
    /// is kept.
    /// </summary>
    private void OnApplicationTypeChanged()
    {
        var isApilo = settings.ApplicationType == ApplicationType.Apilo;
        bool switchedApilo;
        if (_lastApplicationType == ApplicationType.Apilo)
            switchedApilo = true;
        else if (_lastApplicationType is not null)
            switchedApilo = false;
        else
            switchedApilo = settings.TokenAPI == "apilo-polaczone";

        if (isApilo)
        {
            // Ręczny klucz typu Sellasist powinien wrócić po przełączeniu z Apilo.
            if (settings.TokenAPI != "apilo-polaczone")
                _tokenBeforeApilo = settings.TokenAPI;
            // Uses the optional connection service, if registered, to bring the token marker in
            // line with the current Apilo connection state.
            _services.GetService<ApiloConnectionService>()?.SyncMarker(settings);
        }
        else if (settings.TokenAPI == "apilo-polaczone")
        {
            // Apilo → another platform: restore the key the user typed for
            // that platform (empty if there was none).
            settings.TokenAPI = _tokenBeforeApilo ?? string.Empty;
        }

        // Status, series and extra-field IDs refer to the other platform's data, so they are
        // zeroed and the loaded configuration dropped whenever the Apilo boundary is crossed in
        // either direction.
        if (isApilo != switchedApilo)
        {
            settings.SeriesId = 0;
            settings.ErrorStatus = 0;
            settings.SuccessStatus = 0;
            settings.ErrorTextFieldId = 0;
            settings.FileExtraFieldIdForVisualisation = 0;
            settings.FileExtraFieldIdForJSON = 0;
            omsConfigurationData = null;
        }
        // Recorded last, so the next call compares against this platform.
        _lastApplicationType = settings.ApplicationType;
    }

    /// <summary>
    /// Zmiana stanu połączenia z Apilo: odświeża dane konfiguracji (OMSConfigurationData)
    /// albo, po rozłączeniu, zapisuje ustawienia.
    /// </summary>
    private async Task OnApiloConnectionChanged(string message)
    {
        // An empty token after the change means a disconnect: the stale configuration is dropped
        // and the cleared token is persisted, with no reload attempt.
        if (string.IsNullOrWhiteSpace(settings.TokenAPI))
        {
            omsConfigurationData = null;
            try
            {
                await SaveSettingsChecked();
                info = message;
            }
            catch (Exception ex)
            {
                err = ex.Message;
            }
            return;
        }
        await LoadOmsData();
        // LoadOmsData reports its own failure in err; the connection message replaces its info
        // only when that load succeeded.
        if (string.IsNullOrEmpty(err)) info = message;
    }

    /// <summary>
    /// Wybór ścieżki OMS/ERP: w OMS odznacza program ERP, w ERP uzupełnia domyślne ustawienia ERP.
    /// </summary>
    void SetTrack(WizardTrack t)
    {
        _track = t;
        if (t == WizardTrack.Oms)
        {
            // Choosing OMS clears the ERP program, which also makes OnAfterRenderAsync pick the
            // OMS track next time.
            settings.ErpProvider = ErpProviderType.None;
        }
        else
        {
            // Subiekt is the initial ERP when none was selected yet; the ERP data
            // start date is today; and Subiekt marks invoices as FP.
            if (settings.ErpProvider == ErpProviderType.None)
                settings.ErpProvider = ErpProviderType.Subiekt;
            // Same defaults as ApplyWizardDefaults, repeated because the ERP track can be chosen
            // after the initial load.
            if (settings.ERPStartDate == null)
                settings.ERPStartDate = DateTime.Today;
            if (settings.ErpProvider == ErpProviderType.Subiekt)
                settings.SubiektMarkInvoicesAsFP = true;
        }
    }

    private async Task OnLicenseQrAsync(string key)
    {
        // A scanned key goes through the same normalization and validation as a typed one.
        settings.LicenseKey = key;
        await CheckLicense();
    }

    private async Task CheckLicense()
    {
        // Old messages are cleared first, so only this check's outcome is shown.
        err = "";
        info = "";

        if (string.IsNullOrEmpty(settings.LicenseKey))
        {
            err = "Klucz licencji jest wymagany!";
            return;
        }

        // The key is normalized and checked for GUID format locally, so malformed input never
        // reaches the license service; the stored key is replaced by the normalized form only
        // after it parses.
        var normalizedLicenseKey = FiscalTools.NormalizeLicenseKey(settings.LicenseKey);
        if (!Guid.TryParse(normalizedLicenseKey, out _))
        {
            err = "Klucz licencji ma nieprawidłowy format. Wymagany jest poprawny GUID.";
            return;
        }
        settings.LicenseKey = normalizedLicenseKey;

        loading = true;
        overlayText = "Sprawdzanie licencji...";
        await InvokeAsync(StateHasChanged);

        try
        {
            var decision = await license.RefreshAsync(settings.LicenseKey ?? "", CancellationToken.None);
            // A refused decision shows its Reason; an exception keeps licenseValid as it was and
            // shows only the exception text.
            licenseValid = decision.Granted;
            if (!licenseValid)
            {
                err = "Licencja nieprawidłowa: " + decision.Reason;
                return;
            }
            info = string.IsNullOrWhiteSpace(license.LicenseeName) ? "Licencja prawidłowa." : $"Licencja prawidłowa dla: {license.LicenseeName}.";
            // Paper-only licenses get the scope note appended to the success message.
            if (IsPaperOnly) info += PaperOnlyScope;
        }
        catch (Exception ex)
        {
            err = ex.Message;
        }
        finally
        {
            loading = false;
            overlayText = "";
            await InvokeAsync(StateHasChanged);
        }
    }

    private async Task LoadOmsData()
    {
        // Without a token there is nothing to connect to; the message differs because an Apilo
        // token comes from the connect action, not from typing.
        if (string.IsNullOrWhiteSpace(settings.TokenAPI))
        {
            omsConfigurationData = null;
            err = settings.ApplicationType == ApplicationType.Apilo
                ? "Program nie jest połączony z Apilo. Kliknij „Połącz z Apilo” w ustawieniach."
                : "Wpisz klucz dostępu do sklepu, żeby sprawdzić połączenie. Sam mail z ERP nie wymaga połączenia ze sklepem.";
            return;
        }

        err = "";
        info = "";
        loading = true;
        overlayText = $"Łączenie z {settings.ApplicationType}...";
        await InvokeAsync(StateHasChanged);

        try
        {
            // Settings are persisted before the OMS details are fetched; a save failure stops here
            // and is reported as a connection failure.
            await SaveSettingsChecked();
            omsConfigurationData = await fiscalSettingsResolver.GetOMSDetails(settings);
            info = $"Połączono z {settings.ApplicationType}.";
        }
        catch (Exception ex)
        {
            err = $"Nie udało się połączyć z {settings.ApplicationType}: {ex.Message}";
        }
        finally
        {
            loading = false;
            overlayText = "";
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Same fetch as LoadOmsData but with no overlay, messages or save, used during the initial
    /// load; any failure just leaves the previous configuration data in place.
    /// </summary>
    private async Task LoadOmsDataSilently()
    {
        if (string.IsNullOrWhiteSpace(settings.TokenAPI))
        {
            omsConfigurationData = null;
            return;
        }
        try { omsConfigurationData = await fiscalSettingsResolver.GetOMSDetails(settings); }
        catch { /* ciche odświeżenie przy wejściu na krok/kreator — nie blokuj użytkownika */ }
    }

    /// <summary>
    /// Throws rather than returning null, so callers only need their existing catch blocks for an
    /// unset or unregistered ERP program.
    /// </summary>
    private IErpAPI GetErpApi()
    {
        if (settings.ErpProvider == ErpProviderType.None)
            throw new InvalidOperationException("Nie wybrano programu ERP.");
        var api = erpApiFactory.GetApiService(settings.ErpProvider);
        return api ?? throw new InvalidOperationException($"Program ERP {settings.ErpProvider} nie jest zarejestrowany.");
    }

    /// <summary>
    /// Databases, creators and warehouses came from the previous program, so they are dropped and
    /// must be loaded again.
    /// </summary>
    private void OnProviderChanged()
    {
        availableDatabases.Clear();
        erpDataLoaded = false;
        availableDocumentCreators = new List<string>();
        availableWarehouses = new Dictionary<int, string>();

        // Subiekt: invoices are marked as FP.
        if (settings.ErpProvider == ErpProviderType.Subiekt)
            settings.SubiektMarkInvoicesAsFP = true;
    }

    private async Task LoadDatabases()
    {
        err = "";
        info = "";
        loading = true;
        overlayText = "Wczytywanie listy baz danych...";
        await InvokeAsync(StateHasChanged);
        try
        {
            // An empty list is not an error: the message asks the user to type the database name
            // manually.
            availableDatabases = await GetErpApi().ListDatabases(settings.DbServer, settings.WindowsAuth, settings.DbUser, settings.DbPassword);
            info = availableDatabases.Count > 0
                ? $"Znaleziono {availableDatabases.Count} baz."
                : "Nie znaleziono baz do automatycznego wyboru — wpisz nazwę bazy ręcznie.";
        }
        catch (Exception ex)
        {
            err = "Nie udało się wczytać baz: " + ex.Message;
        }
        finally
        {
            loading = false;
            overlayText = "";
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Saves, tests the ERP connection, then loads creators and warehouses for the selection lists;
    /// only a full success sets erpDataLoaded.
    /// </summary>
    private async Task TestErpAndLoad()
    {
        err = "";
        info = "";
        loading = true;
        overlayText = $"Testowanie połączenia z ERP ({settings.ErpProvider})...";
        await InvokeAsync(StateHasChanged);
        // Yields briefly after the overlay render request before the connection test starts.
        await Task.Delay(100);
        try
        {
            await SaveSettingsChecked();
            var api = GetErpApi();
            await api.TestConnection();

            var creatorsTask = api.GetDocumentCreators();
            var warehousesTask = api.GetWarehouses();
            // Both lists are requested concurrently; if either task fails, WhenAll throws and the
            // catch marks the data as not loaded. The awaits below only read results that are
            // already available.
            await Task.WhenAll(creatorsTask, warehousesTask);

            availableDocumentCreators = await creatorsTask;
            availableWarehouses = await warehousesTask;
            erpDataLoaded = true;
            info = $"Połączono z ERP. Wystawiających: {availableDocumentCreators.Count}, magazynów: {availableWarehouses.Count}.";
        }
        catch (Exception ex)
        {
            erpDataLoaded = false;
            err = $"Błąd połączenia z ERP ({settings.ErpProvider}): {ex.Message}";
        }
        finally
        {
            loading = false;
            overlayText = "";
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Silent variant of TestErpAndLoad used at startup: no save, messages or overlay; on failure
    /// the lists and erpDataLoaded stay as they were.
    /// </summary>
    private async Task LoadErpDataSilently()
    {
        try
        {
            var api = GetErpApi();
            await api.TestConnection();

            var creatorsTask = api.GetDocumentCreators();
            var warehousesTask = api.GetWarehouses();
            await Task.WhenAll(creatorsTask, warehousesTask);

            availableDocumentCreators = await creatorsTask;
            availableWarehouses = await warehousesTask;
            erpDataLoaded = true;
        }
        catch { /* ciche odświeżenie — błąd połączenia pokaże przycisk testu */ }
    }

    /// <summary>
    /// Formats the start date as yyyy-MM-dd for the date field; an unset date shows an empty value.
    /// </summary>
    private string ErpStartDateValue => settings.ERPStartDate?.ToString("yyyy-MM-dd") ?? "";

    private void OnErpStartDateChanged(ChangeEventArgs e)
    {
        // Empty input clears the date; input that fails DateTime.TryParse (culture-dependent)
        // leaves the previous date; a valid value keeps only its date part.
        var raw = e.Value?.ToString();
        if (string.IsNullOrWhiteSpace(raw))
            settings.ERPStartDate = null;
        else if (DateTime.TryParse(raw, out var parsed))
            settings.ERPStartDate = parsed.Date;
    }

    /// <summary>
    /// Adds or removes the creator from the fiscalization set; removing it does not touch the
    /// print-only or e-mail sets.
    /// </summary>
    private void ToggleDocumentCreator(string creator)
    {
        if (settings.SelectedDocumentCreators.Contains(creator))
            settings.SelectedDocumentCreators.Remove(creator);
        else
            settings.SelectedDocumentCreators.Add(creator);
    }

    // Print-only set implies membership in the fiscalization set: a creator the till should
    // print cannot remain outside a non-empty fiscalization set. Removal never auto-removes.
    private void ToggleErpPrintOnly(string creator)
    {
        if (settings.ERPPrintOnlyDocumentCreators.Contains(creator))
            settings.ERPPrintOnlyDocumentCreators.Remove(creator);
        else
        {
            settings.ERPPrintOnlyDocumentCreators.Add(creator);
            // An empty fiscalization set is left empty, so the rule applies only once the user has
            // picked at least one creator.
            if (settings.SelectedDocumentCreators.Count > 0 && !settings.SelectedDocumentCreators.Contains(creator))
                settings.SelectedDocumentCreators.Add(creator);
        }
    }

    // E-mail delivery set implies membership in the fiscalization set: deliver the e-receipt
    // or print it — the creator is never outside fiscalization. Removal never auto-removes.
    private void ToggleErpEmailDelivery(string creator)
    {
        if (settings.ERPEmailDeliveryDocumentCreators.Contains(creator))
            settings.ERPEmailDeliveryDocumentCreators.Remove(creator);
        else
        {
            settings.ERPEmailDeliveryDocumentCreators.Add(creator);
            // Same rule as for print-only: membership is added only to a non-empty fiscalization
            // set.
            if (settings.SelectedDocumentCreators.Count > 0 && !settings.SelectedDocumentCreators.Contains(creator))
                settings.SelectedDocumentCreators.Add(creator);
        }
    }

    private void ToggleWarehouse(int warehouseId)
    {
        if (settings.SelectedWarehouseIds.Contains(warehouseId))
            settings.SelectedWarehouseIds.Remove(warehouseId);
        else
            settings.SelectedWarehouseIds.Add(warehouseId);
    }

    private void ToggleDocumentType(int documentTypeId)
    {
        if (settings.SelectedDocumentTypes.Contains(documentTypeId))
            settings.SelectedDocumentTypes.Remove(documentTypeId);
        else
            settings.SelectedDocumentTypes.Add(documentTypeId);
    }

    /// <summary>
    /// Editing days does not touch DailyReportEnabled; the defaults in ApplyWizardDefaults set
    /// both.
    /// </summary>
    private void ToggleDailyReportDay(DayOfWeek day)
    {
        if (settings.DailyReportDays.Contains(day))
            settings.DailyReportDays.Remove(day);
        else
            settings.DailyReportDays.Add(day);
    }

    /// <summary>
    /// Custom TimeSpan format, e.g. 23:00:00 → "23:00"; the day component is not shown.
    /// </summary>
    private string DailyReportTimeValue => settings.DailyReportTime.ToString(@"hh\:mm");

    private void OnDailyReportTimeChanged(ChangeEventArgs e)
    {
        // Unparseable input is ignored and the previous time is kept.
        if (TimeSpan.TryParse(e.Value?.ToString(), out var t))
            settings.DailyReportTime = t;
    }

    private async Task CheckPending()
    {
        err = "";
        info = "";
        loading = true;
        overlayText = "Sprawdzanie oczekujących paragonów...";
        await InvokeAsync(StateHasChanged);
        try
        {
            // Settings are saved first, so the count is computed from the settings currently shown
            // in the wizard.
            await SaveSettingsChecked();
            var pending = await fiscalSettingsResolver.GetPendingReceipts(settings);
            pendingCount = pending.Count;
        }
        catch (Exception ex)
        {
            err = "Nie udało się sprawdzić oczekujących paragonów: " + ex.Message;
        }
        finally
        {
            loading = false;
            overlayText = "";
            await InvokeAsync(StateHasChanged);
        }
    }

    private async Task MarkAllSuspended()
    {
        err = "";
        info = "";
        loading = true;
        overlayText = "Wstrzymywanie paragonów...";
        await InvokeAsync(StateHasChanged);
        try
        {
            // Suspended receipts are excluded from fiscalization and can be restored later, unlike
            // MarkAllPrinted.
            var count = await fiscalSettingsResolver.MarkAllReceiptsSuspended(settings);
            info = $"Wstrzymano {count} paragonów — nie pójdą do fiskalizacji (można je później przywrócić).";
            // After success nothing is pending, so the count is set locally rather than queried
            // again.
            pendingCount = 0;
        }
        catch (Exception ex)
        {
            err = "Nie udało się wstrzymać paragonów: " + ex.Message;
        }
        finally
        {
            loading = false;
            overlayText = "";
            await InvokeAsync(StateHasChanged);
        }
    }

    private async Task MarkAllPrinted()
    {
        err = "";
        info = "";
        loading = true;
        overlayText = "Oznaczanie paragonów jako wydrukowane...";
        await InvokeAsync(StateHasChanged);
        try
        {
            // Marks every pending receipt as printed so none of them will be fiscalized;
            // pendingCount drops to 0 on success.
            var count = await fiscalSettingsResolver.MarkAllReceiptsPrinted(settings);
            info = $"Oznaczono {count} paragonów jako wydrukowane — nie będą fiskalizowane.";
            pendingCount = 0;
        }
        catch (Exception ex)
        {
            err = "Nie udało się oznaczyć paragonów: " + ex.Message;
        }
        finally
        {
            loading = false;
            overlayText = "";
            await InvokeAsync(StateHasChanged);
        }
    }

    private async Task CheckPrinter()
    {
        err = "";
        info = "";
        printerConnMessage = "";
        loading = true;
        overlayText = "Sprawdzanie połączenia z drukarką...";
        await InvokeAsync(StateHasChanged);
        try
        {
            var pcd = settings.PrinterConnectionDetails;
            // The connector is built from the current connection details and logger before use, so
            // a protocol or address change made in the form is used.
            pcd.SetPrinterConnector(_printerLogger);
            var details = await pcd.PrinterConnector.CheckDeviceDetails();
            printerConnOk = true;
            // The device may return no details; the description then gets a null serial number.
            printerConnMessage = PrinterSetupHelper.DescribeConnected(pcd, details?.SerialNumber);
            info = printerConnMessage;
        }
        catch (Exception ex)
        {
            printerConnOk = false;
            printerConnMessage = "Brak połączenia z drukarką: " + ex.Message;
            // Failure text is shown both next to the printer check and as the general error.
            err = printerConnMessage;
        }
        finally
        {
            loading = false;
            overlayText = "";
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Does not print anything; it closes the check panel and tells the user where to print the
    /// daily report after finishing.
    /// </summary>
    private void PrinterCheckDailyReport()
    {
        showPrinterCheck = false;
        err = "";
        info = "Raport dobowy wykonasz po zakończeniu kreatora: Ustawienia → Funkcje drukarki → Drukuj raport dobowy.";
    }

    private async Task SendPrinterSettings()
    {
        err = "";
        info = "";
        loading = true;
        // The license mode is read once, so the overlay text and the branch below agree.
        var paperOnly = IsPaperOnly;
        overlayText = paperOnly
            ? "Wysyłanie kodowania polskich znaków (CP1250) do drukarki..."
            : "Wysyłanie ustawień do drukarki (eParagon + kodowanie CP1250)...";
        await InvokeAsync(StateHasChanged);
        try
        {
            // Przy samych wydrukach papierowych do drukarki idzie tylko kodowanie
            // — bez ustawień e-paragonu.
            if (paperOnly)
            {
                var pcd = settings.PrinterConnectionDetails;
                pcd.SetPrinterConnector(_printerLogger);
                await pcd.PrinterConnector.SetEncoding();
                info = "Kodowanie polskich znaków zostało zapisane w drukarce.";
            }
            else
            {
                await PrinterSetupHelper.SendSettingsAndEncodingAsync(
                    settings, _printerLogger,
                    EparagonBackupRouting.ResolvePrinterDefaultBaseUrl(settings, eparagonServers));
                info = "Ustawienia e-paragonu oraz kodowanie zostały wysłane do drukarki.";
            }
            // Reached only when the chosen path succeeded, so a failed send is not recorded as
            // sent.
            _printerSettingsSent.MarkSent(settings);
        }
        catch (Exception ex)
        {
            err = ex.Message;
        }
        finally
        {
            loading = false;
            overlayText = "";
            await InvokeAsync(StateHasChanged);
        }
    }

    private void ToggleAutoStart(ChangeEventArgs e)
    {
        // Only a boxed true enables autostart; any other value disables it. On failure
        // autoStartEnabled keeps its previous value.
        var enabled = e.Value is true;
        try
        {
            _autoStartService.SetAutoStart(enabled);
            autoStartEnabled = enabled;
        }
        catch (Exception ex)
        {
            err = "Błąd zmiany autostartu: " + ex.Message;
        }
    }

    /// <summary>
    /// Saves the whole configuration: asks for kiosk approval when enabling kasa mode, applies the
    /// implied creator memberships, forces fiscalization off, then saves the settings and, if
    /// changed, the device record.
    /// </summary>
    private async Task Finish()
    {
        err = "";
        info = "";
        PosDeviceSettings device;
        try
        {
            device = await _device.GetAsync();

            // Toggling ON can enable kiosk — ask for approval before committing.
            if (_useAsKasa && !device.RunAsKasa && !await _kasaApproval.RequestEnableKioskAsync())
                _useAsKasa = false;
        }
        catch (Exception ex)
        {
            // Errors here happen before the overlay is shown, so the method returns without
            // touching loading.
            err = "Nie udało się zapisać konfiguracji: " + ex.Message;
            return;
        }
        loading = true;

        overlayText = "Zapisywanie konfiguracji...";
        await InvokeAsync(StateHasChanged);

        try
        {
            // Subiekt: invoices are marked as FP.
            if (settings.ErpProvider == ErpProviderType.Subiekt)
                settings.SubiektMarkInvoicesAsFP = true;

            // Print-only and e-mail delivery imply fiscalization membership: such creators
            // are added to a non-empty fiscalization checklist on save.
            if (settings.SelectedDocumentCreators.Count > 0 && !IsPaperOnly)
            {
                // Repeats the toggle rule for creators selected before these sets were edited; it
                // is skipped when the fiscalization set is empty or the license is paper-only.
                foreach (var printOnly in settings.ERPPrintOnlyDocumentCreators.Concat(settings.ERPEmailDeliveryDocumentCreators))
                    if (!settings.SelectedDocumentCreators.Contains(printOnly))
                        settings.SelectedDocumentCreators.Add(printOnly);
            }

            // Ukończenie konfiguracji kreatora nie może włączać fiskalizacji jako skutku
            // ubocznego. Fiskalizacja jest świadomą akcją (przełącznik Fiskalizacja w
            // menu/Ustawieniach).
            settings.StartFiscalization = false;

            // Read the current device record and save it with the current form value.
            device = await _device.GetAsync();
            // The device record is read again just before saving; fiscal settings are saved first,
            // so a failed settings save leaves the device record unchanged.
            await SaveSettingsChecked();
            // The device record is written only when the kasa choice differs from it.
            if (device.RunAsKasa != _useAsKasa)
                await _device.SaveAsync(device with { RunAsKasa = _useAsKasa });
            // Set only after both saves succeed.
            _finished = true;
        }
        catch (Exception ex)
        {
            err = "Nie udało się zapisać konfiguracji: " + ex.Message;
        }
        finally
        {
            loading = false;
            overlayText = "";
            await InvokeAsync(StateHasChanged);
        }
    }
}
