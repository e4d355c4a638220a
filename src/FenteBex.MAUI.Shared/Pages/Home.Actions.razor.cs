/*
 * Event handlers for the Home settings page. They let the user edit a working copy of the fiscal
 * settings, validate and save it, verify the license, read the printer's details and network
 * setup, and query the ERP for creators, warehouses and pending receipts. Most actions follow the
 * same pattern: clear err and info, set a busy flag and overlay text, and re-render. They then
 * await the service call, put any exception message into err, and in finally reset the busy state
 * and render again. Edits to settings call CheckForChanges, which compares them against
 * originalSettings, the snapshot taken after the last successful save.
 */
using FenteBex.MAUI.Shared.Data;
using FenteBex.MAUI.Shared.ExternalApi.Factories;
using FenteBex.MAUI.Shared.ExternalApi.Interfaces;
using FenteBex.MAUI.Shared.FiscalHelper;
using FenteBex.MAUI.Shared.Services;
using FenteBex.MAUI.Shared.Services.Apilo;
using FenteBex.MAUI.Shared.Services.Device;
using FenteBex.MAUI.Shared.Services.Pos;
using FenteBex.Printers;
using FenteBex.Printers.Models;
using FenteBex.Printers.Printers;
using BradeZo;
using CalmeZa.Shared.License;
using VersionCheckService = FenteBex.MAUI.Shared.Services.VersionCheckService;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;

namespace FenteBex.MAUI.Shared.Pages;

public partial class Home : ComponentBase, IDisposable
{
    // ── Services ──
    [Inject] private IServiceProvider homeServices { get; set; } = default!;
    [Inject] private KasaLicense kasaPackage { get; set; } = default!;
    [Inject] private KasaStartup kasaStartup { get; set; } = default!;
    [Inject] private FiscalLicenseMode licenseMode { get; set; } = default!;
    [Inject] private Data.DatabaseTools databaseTools { get; set; } = default!;
    [Inject] private DailyReportReaderService dailyReportReader { get; set; } = default!;
    [Inject] private EparagonServerOptions eparagonServers { get; set; } = default!;
    [Inject] private DailyReportPauseEvaluator pauseEvaluator { get; set; } = default!;
    [Inject] private EmailSenderService emailSenderService { get; set; } = default!;
    [Inject] private IAutoStartService _autoStartService { get; set; } = default!;
    [Inject] private VersionCheckService _versionCheckService { get; set; } = default!;
    [Inject] private IFormFactor _formFactor { get; set; } = default!;
    [Inject] private ErpApiFactory erpApiFactory { get; set; } = default!;
    [Inject] private IServiceProvider settingsServices { get; set; } = default!;
    /// <summary>
    /// Passed to SetPrinterConnector in GetPrinterSettings so the printer connector it creates can
    /// log.
    /// </summary>
    [Inject] private ILogger<PrinterConnector> _printerLogger { get; set; } = default!;

    [Inject] private IJSRuntime JSRuntime { get; set; } = default!;

    [Inject] private NavigationManager navigationManager { get; set; } = default!;

    [Inject] private FiscalSettingsResolver fiscalSettingsResolver { get; set; } = default!;

    /// <summary>
    /// Refreshed by CheckLicense; supplies the access decision and the licensee name shown in the
    /// success message.
    /// </summary>
    [Inject] private BradeZo.LicenseState license { get; set; } = default!;

    // ── UI state ──
    private readonly PrinterSettingsSendState _printerSettingsSent = new();
    private ApplicationType[] availableTypes = [ApplicationType.Sellasist, ApplicationType.Baselinker, ApplicationType.Apilo];
    /// <summary>
    /// Status texts cleared at the start of most actions; OnApiloConnectionChanged treats an empty
    /// err after SaveSettings as a successful save.
    /// </summary>
    private string err = "", info = "";
    private string overlayText = "";
    /// <summary>
    /// The edited working copy; PrinterConnectionDetails starts non-null because SaveSettings and
    /// GetPrinterSettings dereference it without a check.
    /// </summary>
    private FiscalUserSettings settings = new() { PrinterConnectionDetails = new() };
    /// <summary>
    /// Snapshot replaced by CloneSettings only after a successful save; OnApplicationTypeChanged
    /// reads its type and ids to restore them when switching back.
    /// </summary>
    private FiscalUserSettings originalSettings = new();
    private List<string> availableDocumentCreators = [];
    private Dictionary<int, string> availableWarehouses = [];
    /// <summary>
    /// Selectable document types keyed by numeric id; ToggleDocumentType adds or removes these keys
    /// in SelectedDocumentTypes.
    /// </summary>
    private Dictionary<int, string> availableDocumentTypes = new()
    {
        { 21, "PA - Paragon" },
        { 2, "FS - Faktura sprzedaży" }
    };
    private Dictionary<DayOfWeek, string> allDaysOfWeek = new()
    {
        { DayOfWeek.Monday, "Poniedziałek" },
        { DayOfWeek.Tuesday, "Wtorek" },
        { DayOfWeek.Wednesday, "Środa" },
        { DayOfWeek.Thursday, "Czwartek" },
        { DayOfWeek.Friday, "Piątek" },
        { DayOfWeek.Saturday, "Sobota" },
        { DayOfWeek.Sunday, "Niedziela" }
    };
    /// <summary>
    /// Filled by CheckPendingReceipts and emptied whenever connection settings change, so numbers
    /// from an old connection are not shown.
    /// </summary>
    private List<string> pendingReceipts = [];
    private string printerConnMessage = "";

    private int updateCheckHour = -1;
    private int updateCheckMinute = -1;

    // ── Printer network configuration ──
    private int netInterfaceNo = 1;
    private bool netDhcp = true;
    private string netIp = "";
    /// <summary>
    /// Also the fallback when the printer reports an empty subnet mask.
    /// </summary>
    private string netMask = "255.255.255.0";
    private string netGateway = "";
    private string netDns1 = "";
    private string netDns2 = "";
    /// <summary>
    /// Status line for the network read; a read failure writes it first, and the fallback branch
    /// only fills it when it is still empty, so the failure text stays visible.
    /// </summary>
    private string netReadInfo = "";

    // ── Navigation and search ──
    private string _category = "sklep";
    private string _mobileView = "list";
    private readonly HashSet<string> _openExp = new(StringComparer.Ordinal);
    private IReadOnlyList<DateTime> _todayPrints = Array.Empty<DateTime>();
    private string _search = "";
    private List<SettingsSearchHit> _searchResults = [];
    private readonly HashSet<string> collapsedSections = new(StringComparer.Ordinal);
    /// <summary>
    /// Set again by CheckLicense after every license refresh.
    /// </summary>
    private bool hashScrollPending = true;
    /// <summary>
    /// Defaults to seven days before the day the component was created.
    /// </summary>
    private DateTime clearSuspendedFromDate = DateTime.Today.AddDays(-7);
    private string emailNotesSample = "";
    private string newPackagingSkuPrefix = "";
    private string newPackagingNamePrefix = "";
    private string emailTestRecipient = "";
    private string emailTestResult = "";

    /// <summary>
    /// Resolved on each access and may be null, hence the null-conditional call in
    /// OnApiloConnectionChanged's caller path.
    /// </summary>
    private ApiloConnectionService? ApiloConnection =>
        (ApiloConnectionService?)homeServices.GetService(typeof(ApiloConnectionService));

    /// <summary>
    /// Only Optima stores the text in a description field; the three ErpNotes properties below
    /// return the matching Polish word forms for the field name.
    /// </summary>
    private bool ErpUsesDescription => settings.ErpProvider == ErpProviderType.Optima;

    private string ErpNotesWhat => ErpUsesDescription ? "opis" : "uwagi";

    private string ErpNotesOf => ErpUsesDescription ? "opisu" : "uwag";

    private string ErpNotesIn => ErpUsesDescription ? "opisie" : "uwagach";

    /// <summary>
    /// Subiekt and Optima have their own texts; every other provider falls through to the Nexo
    /// text.
    /// </summary>
    private string ErpMailSourceTitle => settings.ErpProvider switch
    {
        ErpProviderType.Subiekt => "Subiekt GT: adres e-mail musi być wpisany w kontrahencie dokumentu.",
        ErpProviderType.Optima => "Optima: adres e-mail musi być w danych odbiorcy na dokumencie.",
        _ => "Nexo: adres e-mail musi być w kontaktach kontrahenta z dokumentu."
    };

    private string ErpMailSource => settings.ErpProvider switch
    {
        ErpProviderType.Subiekt => "Program bierze go z karty kontrahenta (pole E-mail) — najpierw płatnika, potem odbiorcy.",
        ErpProviderType.Optima => "Program bierze e-mail odbiorcy zapisany na dokumencie.",
        _ => "Program bierze kontakt e-mail nabywcy, a gdy go nie ma — odbiorcy."
    };

    private string EmailNotesSplitDescription
    {
        get
        {
            string separator = string.IsNullOrEmpty(settings.ERPEmailNotesSeparator) ? "|" : settings.ERPEmailNotesSeparator;
            int part = settings.ERPEmailNotesPart < 1 ? 1 : settings.ERPEmailNotesPart;
            string example = part switch
            {
                1 => "jan.kowalski@example.com " + separator + " MA261100170",
                2 => "MA261100170 " + separator + " jan.kowalski@example.com",
                _ => string.Join(" " + separator + " ",
                    Enumerable.Range(1, part).Select(i => i == part ? "jan.kowalski@example.com" : $"tekst {i}"))
            };
            if (!string.IsNullOrEmpty(settings.ERPEmailNotesSeparator))
            {
                return $"Tekst dzielony znakiem „{separator}”, adres w części {part}, np. „{example}” → jan.kowalski@example.com.";
            }
            return "Wpisz znak, którym w " + ErpNotesIn + " oddzielasz adres od reszty tekstu, i która to część (liczona od 1).";
        }
    }

    /// <summary>
    /// The property pattern returns early both when pendingList is null and when it is empty. The
    /// browser's confirm dialog must be accepted before anything is changed.
    /// </summary>
    private async Task MarkAllPrinted()
    {
        if (pendingList is not { Count: > 0 })
        {
            return;
        }
        bool confirmed = await JSRuntime.InvokeAsync<bool>("confirm",
            $"Oznaczyć wszystkie oczekujące paragony ({pendingList.Count}) jako wydrukowane? NIE będą fiskalizowane i tego nie cofniesz z poziomu aplikacji.");
        if (!confirmed)
        {
            return;
        }
        err = "";
        info = "";
        resetBusy = true;
        // Render the busy state before the potentially long bulk update.
        await InvokeAsync(StateHasChanged);
        try
        {
            int marked = await fiscalSettingsResolver.MarkAllReceiptsPrinted(settings, default);
            info = $"Oznaczono {marked} paragonów jako wydrukowane — nie zostaną zafiskalizowane przez aplikację.";
            // The local list is cleared only on success; after a failure the pending list stays as
            // it was.
            pendingList = [];
            showPendingList = false;
        }
        catch (Exception ex)
        {
            err = "Operacja nie powiodła się: " + ex.Message;
        }
        finally
        {
            resetBusy = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Writes each prepared field result into settings. It then rebuilds the id-to-name map of
    /// custom fields, but only when OMS data is loaded. ToDictionary throws if two fields share an
    /// Id.
    /// </summary>
    private void OnFieldsPrepared(OmsFieldPreparation result)
    {
        foreach (OmsFieldResult fieldResult in result.Results)
        {
            OmsFieldService.Assign(settings, fieldResult);
        }
        if (omsConfigurationData != null)
        {
            omsConfigurationData.CustomFields = result.Fields.ToDictionary(f => f.Id, f => f.Name);
        }
        CheckForChanges();
    }

    /// <summary>
    /// Validation runs in order: store request limits first, then the license key. The key is
    /// normalised, must parse as a GUID, and is written back in normalised form. Validation
    /// failures return before the try, so only err is set.
    /// </summary>
    private async Task SaveSettings()
    {
        err = "";
        info = "";
        string? limitError = StoreRequestLimits.Validate(settings);
        if (limitError != null)
        {
            err = limitError;
            return;
        }
        if (!string.IsNullOrEmpty(settings.LicenseKey))
        {
            string normalizedKey = FiscalTools.NormalizeLicenseKey(settings.LicenseKey);
            if (!Guid.TryParse(normalizedKey, out _))
            {
                err = "Klucz licencji ma nieprawidłowy format. Wymagany jest poprawny GUID.";
                return;
            }
            settings.LicenseKey = normalizedKey;
        }
        try
        {
            // Fills the printer's eParagon server from the configured servers before saving.
            settings.PrinterConnectionDetails.eParagonServer = EparagonBackupRouting.ResolvePrinterDefaultServer(settings, eparagonServers);
            // A polling interval below 1 second is replaced by 3, so 0 or -5 is saved as 3.
            if (settings.GetReceiptsIntervalInSecconds < 1)
            {
                settings.GetReceiptsIntervalInSecconds = 3;
            }
            // Negative retention is stored as 0.
            if (settings.StoreInDatabaseForDays < 0)
            {
                settings.StoreInDatabaseForDays = 0;
            }
            SettingsSaveResult result = await fiscalSettingsResolver.SaveFiscalUserSettings(settings, SettingsChangeOrigin.User, null, null, default);
            // Only Saved and SavedWithoutHistory count as success; any other result leaves
            // originalSettings unchanged, so the page still shows unsaved changes.
            if (result is not (SettingsSaveResult.Saved or SettingsSaveResult.SavedWithoutHistory))
            {
                err = "Ustawienia nie zostały zapisane. Spróbuj ponownie po zakończeniu przerwy w pracy bazy.";
                return;
            }
            // A clone, not a reference, so later edits to settings are detected as changes.
            originalSettings = CloneSettings(settings);
            hasUnsavedChanges = false;
            info = "Ustawienia zostały zapisane pomyślnie.";
        }
        catch (Exception ex)
        {
            err = "Błąd zapisywania ustawień: " + ex.Message;
        }
        finally
        {
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// ERP creators, warehouses and pending receipts came from the old connection, so they are
    /// dropped and their loaded flags reset to force a reload.
    /// </summary>
    private void OnConnectionSettingsChanged()
    {
        availableDocumentCreators.Clear();
        availableWarehouses.Clear();
        pendingReceipts.Clear();
        pendingReceiptsChecked = false;
        erpDataLoaded = false;
        CheckForChanges();
    }

    /// <summary>
    /// wasApilo compares against the type seen on the previous change, or the saved type on the
    /// first change. A token equal to "apilo-polaczone" is a marker, not a real token. Example:
    /// Sellasist with token "abc" switched to Apilo stores "abc" in tokenBeforeApilo. Switching
    /// back while the token equals the marker restores "abc", or "" if nothing was stored.
    /// </summary>
    private void OnApplicationTypeChanged()
    {
        bool isApilo = settings.ApplicationType == ApplicationType.Apilo;
        bool wasApilo = (lastApplicationType ?? originalSettings.ApplicationType) == ApplicationType.Apilo;
        bool apiloSwitched = isApilo != wasApilo;
        lastApplicationType = settings.ApplicationType;
        if (isApilo)
        {
            if (settings.TokenAPI != "apilo-polaczone")
            {
                tokenBeforeApilo = settings.TokenAPI;
            }
            ApiloConnection?.SyncMarker(settings);
        }
        else if (settings.TokenAPI == "apilo-polaczone")
        {
            settings.TokenAPI = tokenBeforeApilo ?? "";
        }
        // Only a switch between Apilo and a non-Apilo type resets these ids, so moving from
        // Sellasist to Baselinker keeps them. They are restored from originalSettings only when
        // the new type equals the saved type; otherwise they become 0, and loaded OMS data is
        // dropped.
        if (apiloSwitched)
        {
            FiscalUserSettings? kept = settings.ApplicationType == originalSettings.ApplicationType ? originalSettings : null;
            settings.SeriesId = kept?.SeriesId ?? 0;
            settings.ErrorStatus = kept?.ErrorStatus ?? 0;
            settings.SuccessStatus = kept?.SuccessStatus ?? 0;
            settings.ErrorTextFieldId = kept?.ErrorTextFieldId ?? 0;
            settings.FileExtraFieldIdForVisualisation = kept?.FileExtraFieldIdForVisualisation ?? 0;
            settings.FileExtraFieldIdForJSON = kept?.FileExtraFieldIdForJSON ?? 0;
            omsConfigurationData = null;
        }
        CheckForChanges();
    }

    /// <summary>
    /// Saves first, and stops if the save left an error. OMS data is then reloaded without its own
    /// message when a token exists, or cleared when the token is blank. The caller's message is
    /// shown only if neither step failed.
    /// </summary>
    private async Task OnApiloConnectionChanged(string message)
    {
        await SaveSettings();
        if (!string.IsNullOrEmpty(err))
        {
            return;
        }
        if (string.IsNullOrWhiteSpace(settings.TokenAPI))
        {
            omsConfigurationData = null;
        }
        else
        {
            await GetOMSData(false);
        }
        if (string.IsNullOrEmpty(err))
        {
            info = message;
        }
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// A key read from a QR code is stored, marked as a change and verified at once, but not saved.
    /// </summary>
    private async Task OnLicenseQrAsync(string key)
    {
        settings.LicenseKey = key;
        CheckForChanges();
        await CheckLicense();
    }

    private async Task CheckLicense()
    {
        await CheckLicense(false);
    }

    /// <summary>
    /// quiet keeps existing messages and skips the loading overlay, yet a missing or malformed key
    /// still sets err. A valid key is written back to settings in normalised form before the
    /// refresh.
    /// </summary>
    private async Task CheckLicense(bool quiet)
    {
        if (!quiet)
        {
            err = "";
            info = "";
        }
        if (string.IsNullOrEmpty(settings.LicenseKey))
        {
            err = "Klucz licencji jest wymagany!";
            return;
        }
        string normalizedKey = FiscalTools.NormalizeLicenseKey(settings.LicenseKey);
        if (!Guid.TryParse(normalizedKey, out _))
        {
            err = "Klucz licencji ma nieprawidłowy format. Wymagany jest poprawny GUID.";
            return;
        }
        settings.LicenseKey = normalizedKey;
        if (!quiet)
        {
            loading = true;
            await Task.Delay(100);
            await InvokeAsync(StateHasChanged);
        }
        try
        {
            // Granted decides licenseValid; on denial the decision's reason is shown and the
            // method returns through finally.
            AccessDecision decision = await license.RefreshAsync(settings.LicenseKey ?? "", default);
            licenseValid = decision.Granted;
            hashScrollPending = true;
            if (!licenseValid)
            {
                err = "Licencja nieprawidłowa: " + decision.Reason;
                return;
            }
            info = string.IsNullOrWhiteSpace(license.LicenseeName)
                ? "Licencja prawidłowa."
                : "Licencja prawidłowa dla: " + license.LicenseeName + ".";
            // A paper-only license appends a note that e-receipts are not covered.
            if (IsPaperOnly)
            {
                info += " Zakres: wydruki papierowe (bez e-paragonów).";
            }
        }
        catch (Exception ex)
        {
            err = ex.Message ?? "";
        }
        finally
        {
            loading = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Creates the printer connector with the page logger and reads the device details first; a
    /// failure there reaches the outer catch and marks the printer as not connected. The network
    /// configuration is read separately, so its failure only sets netReadInfo and the method
    /// continues in the fallback branch.
    /// </summary>
    private async Task GetPrinterSettings(MouseEventArgs args)
    {
        static string ShowOrNone(string? value) => string.IsNullOrWhiteSpace(value) ? "brak" : value;

        err = "";
        info = "";
        try
        {
            loading = true;
            settings.PrinterConnectionDetails.SetPrinterConnector(_printerLogger);
            PrinterDetails? pd = await settings.PrinterConnectionDetails.PrinterConnector.CheckDeviceDetails();
            NetworkConfig? net = null;
            try
            {
                net = await settings.PrinterConnectionDetails.PrinterConnector.GetNetworkConfig();
            }
            catch (Exception ex)
            {
                netReadInfo = "Nie udało się odczytać konfiguracji sieci: " + ex.Message;
            }
            if (net != null)
            {
                netInterfaceNo = net.InterfaceNo > 0 ? net.InterfaceNo : 1;
                netDhcp = net.Dhcp;
                // An empty IP from the printer falls back to the IP configured in the app.
                netIp = string.IsNullOrEmpty(net.IpAddress) ? settings.PrinterConnectionDetails.IpAddress : net.IpAddress;
                netMask = string.IsNullOrEmpty(net.SubnetMask) ? "255.255.255.0" : net.SubnetMask;
                netGateway = net.Gateway;
                netDns1 = net.Dns1;
                netDns2 = net.Dns2;
                // POSNET printers show a single DNS entry; other protocols show primary and
                // alternative.
                bool singleDns = settings.PrinterConnectionDetails.PrinterProtocol == PrinterProtocol.POSNET;
                string dhcpInfo = net.Dhcp
                    ? "DHCP jest WŁĄCZONY — drukarka pobiera IP dynamicznie. Bieżący adres aplikacji: " + settings.PrinterConnectionDetails.IpAddress
                    : $"DHCP jest WYŁĄCZONY — statyczny IP {net.IpAddress}, maska {net.SubnetMask}, brama {net.Gateway}";
                netReadInfo = singleDns
                    ? dhcpInfo + ". DNS: " + ShowOrNone(net.Dns1) + "."
                    : $"{dhcpInfo}. DNS podstawowy: {ShowOrNone(net.Dns1)}, alternatywny: {ShowOrNone(net.Dns2)}.";
                netConfigLoaded = true;
            }
            else
            {
                if (string.IsNullOrEmpty(netIp))
                {
                    netIp = settings.PrinterConnectionDetails.IpAddress;
                }
                if (string.IsNullOrEmpty(netReadInfo))
                {
                    netReadInfo = "Bieżąca konfiguracja sieci nie jest odczytywalna dla tego protokołu — wprowadź wartości ręcznie.";
                }
                // Set in both branches, so the network form appears even when values must be typed
                // by hand.
                netConfigLoaded = true;
            }
            printerConnOk = true;
            // The connected message includes the serial number when the device details provide
            // one.
            printerConnMessage = PrinterSetupHelper.DescribeConnected(settings.PrinterConnectionDetails, pd?.SerialNumber);
            info = $"{printerConnMessage} Odczytane ustawienia: {pd}";
        }
        catch (Exception ex)
        {
            printerConnOk = false;
            printerConnMessage = "Brak połączenia z drukarką: " + ex.Message;
            err = "Błąd pobierania ustawień drukarki: " + ex.Message;
        }
        finally
        {
            loading = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Shows the overlay and renders before the connection test; the test's exception message
    /// becomes err.
    /// </summary>
    private async Task TestErpConnection()
    {
        err = "";
        info = "";
        loading = true;
        overlayText = $"Testowanie połączenia z ERP ({settings.ErpProvider})...";
        await InvokeAsync(StateHasChanged);
        await Task.Delay(100);
        try
        {
            await GetErpApi().TestConnection();
            info = $"✅ Połączenie z ERP ({settings.ErpProvider}) nawiązane pomyślnie!";
        }
        catch (Exception ex)
        {
            err = $"❌ Błąd połączenia z ERP ({settings.ErpProvider}): {ex.Message}";
        }
        finally
        {
            loading = false;
            overlayText = "";
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Tests the connection first so a bad connection fails before the two data requests start.
    /// erpLoadVersion is incremented on every attempt, including failed ones.
    /// </summary>
    private async Task LoadErpData()
    {
        err = "";
        info = "";
        loading = true;
        overlayText = $"Pobieranie danych z ERP ({settings.ErpProvider})...";
        erpLoadVersion++;
        await InvokeAsync(StateHasChanged);
        await Task.Delay(100);
        try
        {
            IErpAPI api = GetErpApi();
            await api.TestConnection();
            // Creators and warehouses are requested concurrently. If either fails, WhenAll throws
            // before any assignment, so both old lists and erpDataLoaded stay unchanged.
            Task<List<string>> creatorsTask = api.GetDocumentCreators();
            Task<Dictionary<int, string>> warehousesTask = api.GetWarehouses();
            await Task.WhenAll(creatorsTask, warehousesTask);
            availableDocumentCreators = await creatorsTask;
            availableWarehouses = await warehousesTask;
            erpDataLoaded = true;
            info = $"✅ Pobrano dane z ERP ({settings.ErpProvider}): {availableDocumentCreators.Count} osób wystawiających, {availableWarehouses.Count} magazynów.";
        }
        catch (Exception ex)
        {
            err = $"❌ Błąd pobierania danych ERP ({settings.ErpProvider}): {ex.Message}";
        }
        finally
        {
            loading = false;
            overlayText = "";
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Clears the previous result before querying; pendingReceiptsChecked becomes true only after a
    /// successful call, and an empty list still counts as success.
    /// </summary>
    private async Task CheckPendingReceipts()
    {
        err = "";
        info = "";
        loading = true;
        overlayText = $"Sprawdzanie paragonów do fiskalizacji ({settings.ErpProvider})...";
        pendingReceipts.Clear();
        pendingReceiptsChecked = false;
        await InvokeAsync(StateHasChanged);
        await Task.Delay(100);
        try
        {
            pendingReceipts = await GetErpApi().GetPendingReceiptNumbers(default);
            pendingReceiptsChecked = true;
            if (pendingReceipts.Count == 0)
            {
                info = "✅ Brak paragonów do fiskalizacji (z wybranymi filtrami).";
                return;
            }
            info = $"📋 Znaleziono {pendingReceipts.Count} paragonów do fiskalizacji.";
        }
        catch (Exception ex)
        {
            err = $"❌ Błąd sprawdzania paragonów ({settings.ErpProvider}): {ex.Message}";
        }
        finally
        {
            loading = false;
            overlayText = "";
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Adds the creator if absent, otherwise removes it; the toggle methods below follow the same
    /// pattern for their own settings lists.
    /// </summary>
    private void ToggleDocumentCreator(string creator)
    {
        if (settings.SelectedDocumentCreators.Contains(creator))
        {
            settings.SelectedDocumentCreators.Remove(creator);
        }
        else
        {
            settings.SelectedDocumentCreators.Add(creator);
        }
        CheckForChanges();
    }

    private void ToggleERPPrintOnlyCreator(string creator)
    {
        if (settings.ERPPrintOnlyDocumentCreators.Contains(creator))
        {
            settings.ERPPrintOnlyDocumentCreators.Remove(creator);
        }
        else
        {
            settings.ERPPrintOnlyDocumentCreators.Add(creator);
        }
        CheckForChanges();
    }

    /// <summary>
    /// Series are tracked by long id in the print-only set.
    /// </summary>
    private void ToggleOMSPrintOnlySeries(long seriesId)
    {
        if (settings.OMSPrintOnlySeriesIds.Contains(seriesId))
        {
            settings.OMSPrintOnlySeriesIds.Remove(seriesId);
        }
        else
        {
            settings.OMSPrintOnlySeriesIds.Add(seriesId);
        }
        CheckForChanges();
    }

    /// <summary>
    /// Series ids whose documents are delivered by email.
    /// </summary>
    private void ToggleOMSEmailDeliverySeries(long seriesId)
    {
        if (settings.OMSEmailDeliverySeriesIds.Contains(seriesId))
        {
            settings.OMSEmailDeliverySeriesIds.Remove(seriesId);
        }
        else
        {
            settings.OMSEmailDeliverySeriesIds.Add(seriesId);
        }
        CheckForChanges();
    }

    private void ToggleERPEmailDeliveryCreator(string creator)
    {
        if (settings.ERPEmailDeliveryDocumentCreators.Contains(creator))
        {
            settings.ERPEmailDeliveryDocumentCreators.Remove(creator);
        }
        else
        {
            settings.ERPEmailDeliveryDocumentCreators.Add(creator);
        }
        CheckForChanges();
    }

    /// <summary>
    /// Input is trimmed and ignored when empty. A prefix already present in another letter case is
    /// not added again, so "box" is skipped when "BOX" exists. The input box is cleared even when
    /// nothing was added.
    /// </summary>
    private void AddPackagingSkuPrefix()
    {
        string prefix = (newPackagingSkuPrefix ?? "").Trim();
        if (prefix.Length == 0)
        {
            return;
        }
        if (!settings.PackagingSkuPrefixes.Contains(prefix, StringComparer.OrdinalIgnoreCase))
        {
            settings.PackagingSkuPrefixes.Add(prefix);
        }
        newPackagingSkuPrefix = "";
        CheckForChanges();
    }

    private void RemovePackagingSkuPrefix(string prefix)
    {
        settings.PackagingSkuPrefixes.Remove(prefix);
        CheckForChanges();
    }

    /// <summary>
    /// Same trimming, empty check and case-insensitive duplicate check as for SKU prefixes.
    /// </summary>
    private void AddPackagingNamePrefix()
    {
        string prefix = (newPackagingNamePrefix ?? "").Trim();
        if (prefix.Length == 0)
        {
            return;
        }
        if (!settings.PackagingNamePrefixes.Contains(prefix, StringComparer.OrdinalIgnoreCase))
        {
            settings.PackagingNamePrefixes.Add(prefix);
        }
        newPackagingNamePrefix = "";
        CheckForChanges();
    }

    private void RemovePackagingNamePrefix(string prefix)
    {
        settings.PackagingNamePrefixes.Remove(prefix);
        CheckForChanges();
    }

    /// <summary>
    /// Sends with the settings read back from the resolver, not the edited copy, so email settings
    /// changed on the page are used only after they are saved.
    /// </summary>
    private async Task SendTestEmail()
    {
        emailTestResult = "";
        if (string.IsNullOrWhiteSpace(emailTestRecipient))
        {
            emailTestResult = "⚠\uFE0F Podaj adres email do testu.";
            return;
        }
        emailTestSending = true;
        StateHasChanged();
        try
        {
            FiscalUserSettings savedSettings = fiscalSettingsResolver.GetFiscalUserSettings(false);
            await emailSenderService.SendTestEmailAsync(savedSettings, emailTestRecipient, default);
            emailTestResult = "✅ Mail testowy wysłany na " + emailTestRecipient + ".";
        }
        catch (Exception ex)
        {
            emailTestResult = "❌ Błąd: " + ex.Message;
        }
        finally
        {
            emailTestSending = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Toggles a warehouse id in the selected set and rechecks for unsaved changes.
    /// </summary>
    private void ToggleWarehouse(int warehouseId)
    {
        if (settings.SelectedWarehouseIds.Contains(warehouseId))
        {
            settings.SelectedWarehouseIds.Remove(warehouseId);
        }
        else
        {
            settings.SelectedWarehouseIds.Add(warehouseId);
        }
        CheckForChanges();
    }

    private void ToggleDocumentType(int documentTypeId)
    {
        if (settings.SelectedDocumentTypes.Contains(documentTypeId))
        {
            settings.SelectedDocumentTypes.Remove(documentTypeId);
        }
        else
        {
            settings.SelectedDocumentTypes.Add(documentTypeId);
        }
        CheckForChanges();
    }

    /// <summary>
    /// Parameterless wrapper that loads OMS data with its success message; OnApiloConnectionChanged
    /// calls GetOMSData(false) instead.
    /// </summary>
    private async Task GetOMSDataWithMessage()
    {
        await GetOMSData(true);
    }
}
