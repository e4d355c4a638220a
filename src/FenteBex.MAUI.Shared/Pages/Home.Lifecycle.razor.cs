/*
 * Runs the settings page's lifecycle. On first render it sends the user to the setup wizard or the
 * checkout screen when needed; otherwise it loads the stored settings and keeps a cloned baseline,
 * then starts license, OMS and ERP loading in the background so the first render is not blocked.
 * The table of contents is built from the same conditions as the section markup, and navigation
 * either opens a category detail view (default layout) or expands a collapsed card and scrolls to
 * it through JavaScript (classic layout). Background loads capture a version counter and a
 * settings key before awaiting and discard their result if either has changed. Edits are compared
 * field by field against the baseline to flag unsaved changes.
 */
using FenteBex.MAUI.Shared.Components;
using FenteBex.MAUI.Shared.ExternalApi.Interfaces;
using FenteBex.MAUI.Shared.FiscalHelper;
using FenteBex.MAUI.Shared.Services;
using FenteBex.MAUI.Shared.Services.Device;
using FenteBex.Printers;
using BradeZo;
using CalmeZa.Shared.Baselinker.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System.Collections.Concurrent;
using System.Text.Json;
using static FenteBex.MAUI.Shared.FiscalHelper.FiscalSettingsResolver;

namespace FenteBex.MAUI.Shared.Pages
{
    public partial class Home : ComponentBase, IDisposable
    {
        /// <summary>
        /// True dopóki trwa ładowanie danych OMS z API (serie, sklepy, statusy). Pokazuje "Wczytywanie…"
        /// zamiast "Brak danych", żeby nie wyglądało to na zepsutą konfigurację.
        /// </summary>
        private bool omsDataLoading;

        /// <summary>Card holding a section.</summary>
        private string CardOf(string id) =>
            TocItems().FirstOrDefault(t => t.Id == id)?.Card ?? id;

        /// <summary>
        /// Table of contents entries: top-level cards, plus sub-sections (no icon, indented,
        /// Card = parent card). Built from the same predicates the section markup uses,
        /// so the menu always matches what is actually on the page.
        /// </summary>
        private IEnumerable<TocItem> TocItems()
        {
            // The license card comes first. While the license is not valid, the yield break ends
            // the sequence here, so the menu shows only this one entry.
            yield return new("sec-license", "Licencja", "🔑");
            if (!licenseValid) yield break;
            yield return new("sec-oms", "OMS", "🛒");
            // Pola e-paragonu mają własną kategorię, ale podlegają OMS — jak w widoku mobile.
            if (!IsPaperOnly && settings.ApplicationType != ApplicationType.Apilo && OmsFieldService.Supports(settings.ApplicationType))
                yield return new("pola-eparagonu", "Pola e-paragonu", null, "sec-oms");
            // This entry appears only after the background OMS load has stored its details, so the
            // menu grows once that load completes.
            if (omsConfigurationData is not null)
                yield return new("sec-oms-series", "Serie i statusy", null, "sec-oms");
            // Both entries name themselves as their own card, so CardOf returns their own id and
            // they behave like top-level cards even though they have no icon.
            if (settings.ApplicationType == ApplicationType.Sellasist && settings.ErpProvider == ErpProviderType.None)
            {
                yield return new("sec-clear-suspended", "Wstrzymane paragony", null, "sec-clear-suspended");
                yield return new("sec-reset-receipts", "Reset starych paragonów", null, "sec-reset-receipts");
            }
            yield return new("sec-printer", "Drukarka", "🖨️");
            // The network sub-section is listed for every connection type except a serial port.
            if (settings.PrinterConnectionDetails.ConnectionType != ConnectionType.SerialPort)
                yield return new("sec-printer-network", "Sieć drukarki", null, "sec-printer");
            yield return new("sec-advanced", "Zaawansowane", "⚙️");
            yield return new("block-second-receipt-field", "Drugi paragon", null, "sec-advanced");
            if (!IsPaperOnly) yield return new("bdo-field", "Numer BDO", null, "sec-advanced");
            // The ERP card depends on the form factor. Its sub-sections also need a provider to be
            // chosen, and the creators and warehouses entries further need non-empty lists filled
            // by LoadErpDataSilently.
            if (_formFactor.SupportsErp)
            {
                yield return new("sec-erp", "ERP SQL", "🗄️");
                if (settings.ErpProvider != ErpProviderType.None)
                {
                    yield return new("sec-erp-db", "Połączenie z bazą", null, "sec-erp");
                    yield return new("sec-erp-start", "Data rozpoczęcia", null, "sec-erp");
                    yield return new("sec-erp-quiet", "Okno wstrzymania", null, "sec-erp");
                    yield return new("sec-erp-order", "Numer zamówienia", null, "sec-erp");
                    yield return new("sec-erp-invoices", "Faktury", null, "sec-erp");
                    if (availableDocumentCreators.Count > 0) yield return new("sec-erp-creators", "Osoby wystawiające", null, "sec-erp");
                    if (availableWarehouses.Count > 0) yield return new("sec-erp-warehouses", "Magazyny", null, "sec-erp");
                    yield return new("sec-erp-doctypes", "Typy dokumentów", null, "sec-erp");
                }
            }
            yield return new("sec-packaging", "Opakowania", "♻️");
            yield return new("sec-kasa", "Kasa", "🛒");
            if (_formFactor.SupportsServiceMode)
                yield return new("sec-api", "API", "🧩");
            yield return new("sec-database", "Baza danych", "💾");
            yield return new("sec-printer-functions", "Funkcje drukarki", "🧾");
            yield return new("sec-pf-daily", "Raport dobowy", null, "sec-printer-functions");
            // In paper-only mode the whole email card and its sub-sections are left out. The
            // series entry also needs loaded OMS data, and it excludes the same application type
            // as the e-receipt fields entry.
            if (!IsPaperOnly)
            {
                yield return new("sec-email", "Wysyłka mailem", "📧");
                yield return new("sec-email-smtp", "Serwer poczty", null, "sec-email");
                yield return new("sec-email-test", "Test wysyłki", null, "sec-email");
                if (omsConfigurationData is not null && settings.ApplicationType != ApplicationType.Apilo)
                    yield return new("sec-email-oms", "Serie wysyłane mailem", null, "sec-email");
                if (settings.ErpProvider != ErpProviderType.None && availableDocumentCreators.Count > 0)
                    yield return new("sec-email-erp", "Wystawcy z wysyłką", null, "sec-email");
            }
            // The last cards depend on runtime capabilities: web mode, autostart support and
            // running on Android.
            if (IsWebMode) yield return new("sec-service", "Usługa Windows", "🖥️");
            if (_autoStartService.IsSupported) yield return new("sec-autostart", "Autostart", "🚀");
            if (_formFactor.IsAndroid) yield return new("sec-keep-awake", "Praca bez przerwy", "🔋");
        }

        /// <summary>
        /// Navigates to a table-of-contents entry. In the default layout it switches to the detail
        /// view of the entry's category and leaves the actual reveal to the next render, through
        /// _revealPending. In the classic layout it expands the card that owns the entry and then
        /// scrolls to it with a JavaScript helper.
        /// </summary>
        private async Task ScrollToSection(string id)
        {
            // Mobile v2 (domyślnie): kafel nawigacyjny → widok szczegółów tej kategorii.
            if (!_classicLayout)
            {
                // The category is resolved from the owning card, not from the sub-section id. When
                // CategoryOf returns null, the current category is kept but the view still
                // switches to detail.
                var cat = CategoryOf(CardOf(id));
                if (cat is not null) _category = cat;
                _mobileView = "detail";
                _revealPending = id;        // po renderze rozwinąć, jeśli przewinięto z wnętrza karty
                StateHasChanged();
                return;
            }

            // Remove returns true only if the card was collapsed. That one flag decides whether
            // the collapsed set is saved, whether a re-render is requested and which scroll helper
            // runs.
            var expanded = collapsedSections.Remove(CardOf(id)); // expand target card first
            if (id == "pola-eparagonu") omsFieldsRef?.Expand();  // nested panels don't re-render the parent
            // The state is saved and re-rendered before scrolling, so the card is already expanded
            // in the markup when the JavaScript call runs. An already open card skips both steps.
            if (expanded)
            {
                await SaveCollapsedSectionsAsync();
                StateHasChanged();
            }
            try
            {
                // A card that was just expanded may still be changing its layout, so the settled
                // variant is used; an already open card gets a plain smooth scroll. The same
                // numeric argument goes to both helpers. JavaScript failures are swallowed so a
                // failed scroll never surfaces as an error.
                await JSRuntime.InvokeVoidAsync(
                    expanded ? "scrollToElementWhenSettled" : "scrollToElementSmooth", id, 16);
            }
            catch { }
        }

        /// <summary>
        /// Re-arms the URL fragment scroll on every parameter update and picks the layout from the
        /// URL. A base-relative path that starts with "ustawienia-klasyczne", or contains
        /// "widok=klasyczny", selects the classic layout; both checks ignore case.
        /// </summary>
        protected override void OnParametersSet()
        {
            // Nim doszedł parametr — zlapany po ustaleniu licencji zostanie wykonany.
            hashScrollPending = true;

            // ToBaseRelativePath strips the app's base address, so the prefix check works whatever
            // host or base path the app runs under.
            var path = navigationManager.ToBaseRelativePath(navigationManager.Uri);
            var classic = path.StartsWith("ustawienia-klasyczne", StringComparison.OrdinalIgnoreCase)
                          || path.Contains("widok=klasyczny", StringComparison.OrdinalIgnoreCase);
            // Search is reset only when the layout actually changes, because each layout searches
            // a different set of elements.
            if (classic != _classicLayout)
            {
                _search = "";
                CloseSearch();                           // zakres szukania zależy od widoku
            }
            _classicLayout = classic;
        }

        /// <summary>
        /// Runs after every render, in this order: a pending reveal, a one-time health refresh, the
        /// fragment scroll, modal focus, and finally the first-render load. On the first render
        /// licenseValid is still false, so the fragment scroll and the health refresh wait for a
        /// later render, after the license has been checked.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            await RevealAfterRenderAsync();

            // _healthRequested latches, so the health refresh starts at most once per component
            // instance, and only in the default layout with a valid license.
            if (!_classicLayout && licenseValid && !_healthRequested)
            {
                _healthRequested = true;
                StartHealthRefresh();
            }

            // The flag is cleared before the fragment is handled, so a failing or non-matching
            // fragment is not retried on every render until OnParametersSet arms it again.
            if (hashScrollPending && licenseValid)
            {
                hashScrollPending = false;
                var fragment = new Uri(navigationManager.Uri).Fragment;
                // Only fragments that start with "#sec-" are handled; fragment[1..] drops the "#".
                // For example, "#sec-erp-db" gives "sec-erp-db", which CardOf maps to "sec-erp"
                // while that entry is listed in the table of contents.
                if (fragment.StartsWith("#sec-", StringComparison.Ordinal))
                {
                    var id = CardOf(Uri.UnescapeDataString(fragment[1..]));

                    // In the default layout the category comes from the owning card. The reveal
                    // target, however, is the exact unescaped fragment id, so a sub-section can be
                    // opened inside its card.
                    if (!_classicLayout)
                    {
                        var cat = CategoryOf(id);
                        if (cat is not null) _category = cat;
                        _mobileView = "detail";
                        _revealPending = Uri.UnescapeDataString(fragment[1..]);
                        StateHasChanged();
                        return;
                    }

                    // In the classic layout the owning card is expanded without saving the
                    // collapsed set, unlike ScrollToSection. The settled scroll variant is always
                    // used here, whether or not the card was collapsed.
                    if (collapsedSections.Remove(id))
                    {
                        StateHasChanged();
                    }
                    try
                    {
                        await JSRuntime.InvokeVoidAsync(
                            "scrollToElementWhenSettled",
                            Uri.UnescapeDataString(fragment[1..]), 16);
                    }
                    catch { }
                }
            }

            // Focus is attempted once per request: the flag is cleared first, and any focus error
            // is ignored.
            if (focusBackupSwitchModal && showBackupSwitchModal)
            {
                focusBackupSwitchModal = false;
                try { await backupSwitchModalRef.FocusAsync(); } catch { }
            }

            if (firstRender)
            {
                var userSettings = fiscalSettingsResolver.GetFiscalUserSettings(false);
                // Without a stored license key the user goes to the setup wizard, and nothing else
                // is loaded or subscribed.
                if (string.IsNullOrEmpty(userSettings.LicenseKey))
                {
                    navigationManager.NavigateTo("/kreator", forceLoad: false);
                    return;
                }

                // replace: true replaces the current history entry, so going back from the
                // checkout screen does not land on this page.
                if (await kasaStartup.ShouldOpenKasaAsync())
                {
                    navigationManager.NavigateTo("kasa", forceLoad: false, replace: true);
                    return;
                }

                // The collapsed-card state is loaded only after both redirects are ruled out.
                await LoadCollapsedSectionsAsync();

                try
                {
                    // The settings are read again instead of reusing userSettings. The clone
                    // becomes the baseline for CheckForChanges, with its own list and
                    // printer-detail instances.
                    settings = fiscalSettingsResolver.GetFiscalUserSettings(false);
                    originalSettings = CloneSettings(settings);

                    // This runs after the baseline is cloned. When the stored value is true on a
                    // form factor without Windows SQL login, the baseline keeps true, so the next
                    // CheckForChanges reports a difference.
                    if (!_formFactor.SupportsWindowsSqlLogin && settings.WindowsAuth)
                        settings.WindowsAuth = false;

                    // Settings saved elsewhere are reported through this event from here on; the
                    // subscription is made only after the baseline exists.
                    fiscalSettingsResolver.SettingsSaved += OnSettingsSavedElsewhere;

                    // Blokada wystawiania paragonów pokazuje baner i wyłącza zapis/akcje,
                    // żeby nie dało się ich nadpisać w trakcie zakazanego okresu.
                    pauseEvaluator.Changed += OnPauseChanged;
                    // The pause state is fetched once here. If it fails, _pauseInfo keeps its
                    // previous value, and later updates arrive through the Changed event.
                    try { _pauseInfo = await pauseEvaluator.GetCurrentAsync(settings); } catch { }

                    // Fire-and-forget: the silent load runs alongside the rest of startup, and its
                    // task is not awaited.
                    _ = LoadPaperlessStateAsync(silent: true);

                    if (!string.IsNullOrEmpty(settings.LicenseKey))
                    {
                        // The key is normalized and the decision is computed synchronously, before
                        // LoadOnlineDataAsync starts, because that method reads licenseValid both
                        // for the license check and for the OMS gate.
                        license.SetConfiguredKey(FiscalTools.NormalizeLicenseKey(settings.LicenseKey));
                        licenseValid = license.CurrentDecision().Granted;
                    }

                    // Reszta (OMS po sieci, ERP SQL) nie blokuje pierwszego renderu —
                    // wczytuje się w tle i doczytuje dynamicznie, jak listy serii i statusów.
                    _ = LoadOnlineDataAsync();

                    // Inicjalizacja Auto Start — pobieranie stanu usługi
                    if (_autoStartService.IsSupported)
                    {
                        autoStartEnabled = _autoStartService.IsAutoStartEnabled();
                    }

                    try
                    {
                        // If the guard configuration cannot be read, beta updates are turned off
                        // and both the check hour and minute become -1. The update check below
                        // then uses the resulting useBetaUpdate.
                        var dt = GuardConfigReader.Load();
                        useBetaUpdate            = dt.UseBeta;
                        updateCheckHour          = dt.ServiceUpdateCheckHour;
                        updateCheckMinute        = dt.ServiceUpdateCheckMinute;
                    }
                    catch { useBetaUpdate = false; updateCheckHour = updateCheckMinute = -1; }
                    // Sprawdzenie w tle ustawia adres pobierania kanału (przycisk "Strona pobierania")
                    // i stan aktualizacji dla UpdateNotification; nazwa jak AppState.UpdateAppName w Guardzie.
                    _ = _versionCheckService.CheckForUpdates("FenteBexEparagonWeb", useBetaUpdate);
                }
                catch (Exception ex)
                {
                    // The message is shown in the page. The finally block re-renders in both the
                    // success and the error case, through InvokeAsync because the code may have
                    // resumed after awaits.
                    err = $"Błąd wczytywania ustawień: {ex.Message}";
                }
                finally
                {
                    await InvokeAsync(StateHasChanged);
                }
            }
        }

        /// <summary>
        /// Runs in the background in three steps: license check, then OMS details, then ERP lists.
        /// Each step is followed by a re-render through InvokeAsync. An ObjectDisposedException
        /// means the page was closed meanwhile and is swallowed.
        /// </summary>
        private async Task LoadOnlineDataAsync()
        {
            try
            {
                if (!string.IsNullOrEmpty(settings.LicenseKey))
                {
                    // The current licenseValid is passed in. Whatever CheckLicense leaves in
                    // licenseValid then decides whether the OMS step runs.
                    await CheckLicense(licenseValid);
                }

                // OMS detaile
                if (licenseValid && !string.IsNullOrWhiteSpace(settings.TokenAPI))
                {
                    // Version and key are captured before the request. If another load starts
                    // meanwhile, the version no longer matches; if the type, token or base URL is
                    // edited meanwhile, the key no longer matches. In either case the result or
                    // error is dropped.
                    var version = ++omsLoadVersion;
                    var key = OmsKey();

                    omsDataLoading = true;
                    // This re-render happens before the network call, so the loading text appears
                    // as soon as the license is known.
                    await InvokeAsync(StateHasChanged);   // pokaż "Wczytywanie…" od razu po odczycie licencji

                    try
                    {
                        // The request gets a clone, so edits made to settings while the call is
                        // pending do not change the request in flight.
                        var details = await fiscalSettingsResolver.GetOMSDetails(CloneSettings(settings));

                        if (version == omsLoadVersion && key == OmsKey())
                        {
                            omsConfigurationData = details;
                        }
                    }
                    catch (Exception ex)
                    {
                        // An error is shown only when this is still the current request for the
                        // current OMS settings; stale failures stay silent.
                        if (version == omsLoadVersion && key == OmsKey())
                        {
                            err = ex.Message;
                        }
                    }
                    finally
                    {
                        omsDataLoading = false;
                    }

                    await InvokeAsync(StateHasChanged);
                }

                // ERP SQL
                if (settings.ErpProvider != ErpProviderType.None
                    && !string.IsNullOrEmpty(settings.DbServer)
                    && !string.IsNullOrEmpty(settings.DbName))
                {
                    // ERP lists are loaded only when a provider, a server and a database name are
                    // all set.
                    await LoadErpDataSilently();
                    await InvokeAsync(StateHasChanged);
                }
            }
            catch (ObjectDisposedException)
            {
                // Użytkownik zdążył wyjść ze strony — w tle nie ma już czego ruszać.
            }
        }

        /// <summary>
        /// Joins application type, token and base URL with "|". For example, changing TokenAPI from
        /// "abc" to "abd" changes the key, which invalidates any OMS load already in flight.
        /// </summary>
        private string OmsKey() => $"{settings.ApplicationType}|{settings.TokenAPI}|{settings.ApiBaseUrl}";
        /// <summary>
        /// Built the same way from the provider, server, database, user and Windows authentication
        /// flag. An in-flight ERP load is discarded when any of these change.
        /// </summary>
        private string ErpKey() => $"{settings.ErpProvider}|{settings.DbServer}|{settings.DbName}|{settings.DbUser}|{settings.WindowsAuth}";

        /// <summary>
        /// Tests the connection first; if that throws, no lists are requested. Creators and
        /// warehouses are then fetched concurrently. Any failure is swallowed, which leaves the
        /// previous lists and erpDataLoaded unchanged.
        /// </summary>
        private async Task LoadErpDataSilently()
        {
            try
            {
                var version = ++erpLoadVersion;
                var key = ErpKey();
                // The API object is created before the first await, so it reflects the provider
                // and connection settings at the moment the load started.
                var api = GetErpApi();

                await api.TestConnection();

                var creatorsTask = api.GetDocumentCreators();
                var warehousesTask = api.GetWarehouses();

                await Task.WhenAll(creatorsTask, warehousesTask);

                // The staleness check runs only after both requests finish, so a newer load or a
                // settings edit made meanwhile wins.
                if (version != erpLoadVersion || key != ErpKey()) return;

                // Both tasks have already completed, so these awaits only unwrap their results.
                availableDocumentCreators = await creatorsTask;
                availableWarehouses = await warehousesTask;
                erpDataLoaded = true;
            }
            catch
            {
                // Ciche ERP
            }
        }

        /// <summary>
        /// Builds the baseline and the request copies. Each list gets a new list instance and
        /// PrinterConnectionDetails gets a new object, so edits to these in settings do not change
        /// the copy. A new setting must be added both here and in CheckForChanges; otherwise it is
        /// missing from the requests and its edits are never detected.
        /// </summary>
        private FiscalUserSettings CloneSettings(FiscalUserSettings source) => new()
        {
            LicenseKey = source.LicenseKey,
            ApplicationType = source.ApplicationType,
            TokenAPI = source.TokenAPI,
            ApiBaseUrl = source.ApiBaseUrl,
            GetReceiptsIntervalInSecconds = source.GetReceiptsIntervalInSecconds,
            ApiLimitPerMinute = source.ApiLimitPerMinute,
            ApiReceiptReservePerMinute = source.ApiReceiptReservePerMinute,
            SeriesId = source.SeriesId,
            ErrorStatus = source.ErrorStatus,
            SuccessStatus = source.SuccessStatus,
            ErrorTextFieldId = source.ErrorTextFieldId,
            EReceiptLinkOmsFieldId = source.EReceiptLinkOmsFieldId,
            EReceiptLinkOmsWriteEnabled = source.EReceiptLinkOmsWriteEnabled,
            FileExtraFieldIdForVisualisation = source.FileExtraFieldIdForVisualisation,
            FileExtraFieldIdForJSON = source.FileExtraFieldIdForJSON,
            BaselinkerEparagonTarget = source.BaselinkerEparagonTarget,
            BaselinkerMarkErpReceipts = source.BaselinkerMarkErpReceipts,
            ApiloPaymentMappings = source.ApiloPaymentMappings,
            ApiloReceiptDocumentTypeId = source.ApiloReceiptDocumentTypeId,
            ApiloEmailDelivery = source.ApiloEmailDelivery,
            ApiloStartDate = source.ApiloStartDate,
            StartFiscalization = source.StartFiscalization,
            AddPtuLetter = source.AddPtuLetter,
            Always23Vat = source.Always23Vat,
            DontUpdateNumberInOms = source.DontUpdateNumberInOms,
            AddSkuToName = source.AddSkuToName,
            VatExempt = source.VatExempt,
            PrintOnlyOneReceipt = source.PrintOnlyOneReceipt,
            BlockSecondReceiptForSameOrder = source.BlockSecondReceiptForSameOrder,
            PosDefaultPaperReceipt = source.PosDefaultPaperReceipt,
            StoreInDatabase = source.StoreInDatabase,
            StoreInDatabaseForDays = source.StoreInDatabaseForDays,
            StoreImagesInDatabase = source.StoreImagesInDatabase,
            PdfClassicEngine = source.PdfClassicEngine,
            ErpProvider = source.ErpProvider,
            DbServer = source.DbServer,
            DbName = source.DbName,
            DbUser = source.DbUser,
            DbPassword = source.DbPassword,
            WindowsAuth = source.WindowsAuth,
            SelectedDocumentCreators = new List<string>(source.SelectedDocumentCreators),
            SelectedWarehouseIds = new List<int>(source.SelectedWarehouseIds),
            SelectedDocumentTypes = new List<int>(source.SelectedDocumentTypes),
            ERPGetOrderNumberFromNotes = source.ERPGetOrderNumberFromNotes,
            ERPStripNonNumericFromOrderNumber = source.ERPStripNonNumericFromOrderNumber,
            ERPOrderNumberSeparator = source.ERPOrderNumberSeparator,
            ERPSkipInvoicesWithNip = source.ERPSkipInvoicesWithNip,
            ERPNipReceiptsFrom = source.ERPNipReceiptsFrom,
            ERPSkipWdtAndOssInvoices = source.ERPSkipWdtAndOssInvoices,
            ERPSkipOmsUploadForInvoices = source.ERPSkipOmsUploadForInvoices,
            ERPStartDate = source.ERPStartDate,
            ERPPrintOnlyDocumentCreators = new List<string>(source.ERPPrintOnlyDocumentCreators),
            PackagingSkuPrefixes = new List<string>(source.PackagingSkuPrefixes),
            PackagingNamePrefixes = new List<string>(source.PackagingNamePrefixes),
            SubiektDetectPackagingByProductType = source.SubiektDetectPackagingByProductType,
            SubiektMarkInvoicesAsFP = source.SubiektMarkInvoicesAsFP,
            ApiEnabled = source.ApiEnabled,
            ApiRequireKey = source.ApiRequireKey,
            EparagonUseBackupServer = source.EparagonUseBackupServer,
            OMSPrintOnlySeriesIds = new List<long>(source.OMSPrintOnlySeriesIds),
            OMSEmailDeliverySeriesIds = new List<long>(source.OMSEmailDeliverySeriesIds),
            ERPEmailDeliveryDocumentCreators = new List<string>(source.ERPEmailDeliveryDocumentCreators),
            ERPEmailNotesMode = source.ERPEmailNotesMode,
            ERPEmailNotesSeparator = source.ERPEmailNotesSeparator,
            ERPEmailNotesPart = source.ERPEmailNotesPart,
            ERPEmailNotesRegex = source.ERPEmailNotesRegex,
            EmailSmtpHost = source.EmailSmtpHost,
            EmailSmtpPort = source.EmailSmtpPort,
            EmailSmtpUser = source.EmailSmtpUser,
            EmailSmtpPassword = source.EmailSmtpPassword,
            EmailSmtpUseSsl = source.EmailSmtpUseSsl,
            EmailFromAddress = source.EmailFromAddress,
            EmailFromName = source.EmailFromName,
            EmailSubjectTemplate = source.EmailSubjectTemplate,
            EmailBodyTemplate = source.EmailBodyTemplate,
            DailyReportEnabled = source.DailyReportEnabled,
            DailyReportTime = source.DailyReportTime,
            DailyReportDays = new List<DayOfWeek>(source.DailyReportDays),
            DailyReportOnlyIfDocumentsFiscalized = source.DailyReportOnlyIfDocumentsFiscalized,
            PauseFiscalizationAfterDailyReport = source.PauseFiscalizationAfterDailyReport,
            DailyReportPrintIfMissed = source.DailyReportPrintIfMissed,
            ErpReceiptDelay = source.ErpReceiptDelay,
            SqlQuietHoursEnabled = source.SqlQuietHoursEnabled,
            SqlQuietHoursStart = source.SqlQuietHoursStart,
            SqlQuietHoursEnd = source.SqlQuietHoursEnd,
            BDO = source.BDO,
            PrinterConnectionDetails = new PrinterConnectionDetails
            {
                ConnectionType = source.PrinterConnectionDetails.ConnectionType,
                PrinterProtocol = source.PrinterConnectionDetails.PrinterProtocol,
                IpAddress = source.PrinterConnectionDetails.IpAddress,
                IpPort = source.PrinterConnectionDetails.IpPort,
                SerialPort = source.PrinterConnectionDetails.SerialPort,
                SerialPortSpeed = source.PrinterConnectionDetails.SerialPortSpeed,
                Handshake = source.PrinterConnectionDetails.Handshake,
                eParagonActive = source.PrinterConnectionDetails.eParagonActive,
                eParagonServer = source.PrinterConnectionDetails.eParagonServer
            }
        };

        /// <summary>
        /// Sets hasUnsavedChanges when any field differs from the baseline. Lists are compared with
        /// SequenceEqual, so order counts: [1,2] against [2,1] is a change. CountChanges then marks
        /// the affected sections, and the page re-renders.
        /// </summary>
        private void CheckForChanges()
        {
            hasUnsavedChanges = settings.LicenseKey != originalSettings.LicenseKey ||
                settings.ApplicationType != originalSettings.ApplicationType ||
                settings.TokenAPI != originalSettings.TokenAPI ||
                settings.ApiBaseUrl != originalSettings.ApiBaseUrl ||
                settings.GetReceiptsIntervalInSecconds != originalSettings.GetReceiptsIntervalInSecconds ||
                settings.ApiLimitPerMinute != originalSettings.ApiLimitPerMinute ||
                settings.ApiReceiptReservePerMinute != originalSettings.ApiReceiptReservePerMinute ||
                settings.SeriesId != originalSettings.SeriesId ||
                settings.ErrorStatus != originalSettings.ErrorStatus ||
                settings.SuccessStatus != originalSettings.SuccessStatus ||
                settings.ErrorTextFieldId != originalSettings.ErrorTextFieldId ||
                settings.EReceiptLinkOmsFieldId != originalSettings.EReceiptLinkOmsFieldId ||
                settings.EReceiptLinkOmsWriteEnabled != originalSettings.EReceiptLinkOmsWriteEnabled ||
                settings.FileExtraFieldIdForVisualisation != originalSettings.FileExtraFieldIdForVisualisation ||
                settings.FileExtraFieldIdForJSON != originalSettings.FileExtraFieldIdForJSON ||
                settings.BaselinkerEparagonTarget != originalSettings.BaselinkerEparagonTarget ||
                settings.BaselinkerMarkErpReceipts != originalSettings.BaselinkerMarkErpReceipts ||
                settings.ApiloPaymentMappings != originalSettings.ApiloPaymentMappings ||
                settings.ApiloReceiptDocumentTypeId != originalSettings.ApiloReceiptDocumentTypeId ||
                settings.ApiloEmailDelivery != originalSettings.ApiloEmailDelivery ||
                settings.ApiloStartDate != originalSettings.ApiloStartDate ||
                settings.StartFiscalization != originalSettings.StartFiscalization ||
                settings.AddPtuLetter != originalSettings.AddPtuLetter ||
                settings.Always23Vat != originalSettings.Always23Vat ||
                settings.DontUpdateNumberInOms != originalSettings.DontUpdateNumberInOms ||
                settings.AddSkuToName != originalSettings.AddSkuToName ||
                settings.VatExempt != originalSettings.VatExempt ||
                settings.PrintOnlyOneReceipt != originalSettings.PrintOnlyOneReceipt ||
                settings.BlockSecondReceiptForSameOrder != originalSettings.BlockSecondReceiptForSameOrder ||
                settings.PosDefaultPaperReceipt != originalSettings.PosDefaultPaperReceipt ||
                settings.StoreInDatabase != originalSettings.StoreInDatabase ||
                settings.StoreInDatabaseForDays != originalSettings.StoreInDatabaseForDays ||
                settings.StoreImagesInDatabase != originalSettings.StoreImagesInDatabase ||
                settings.PdfClassicEngine != originalSettings.PdfClassicEngine ||
                settings.ErpProvider != originalSettings.ErpProvider ||
                settings.DbServer != originalSettings.DbServer ||
                settings.DbName != originalSettings.DbName ||
                settings.DbUser != originalSettings.DbUser ||
                settings.DbPassword != originalSettings.DbPassword ||
                settings.WindowsAuth != originalSettings.WindowsAuth ||
                !settings.SelectedDocumentCreators.SequenceEqual(originalSettings.SelectedDocumentCreators) ||
                !settings.SelectedWarehouseIds.SequenceEqual(originalSettings.SelectedWarehouseIds) ||
                !settings.SelectedDocumentTypes.SequenceEqual(originalSettings.SelectedDocumentTypes) ||
                !settings.ERPPrintOnlyDocumentCreators.SequenceEqual(originalSettings.ERPPrintOnlyDocumentCreators) ||
                !settings.PackagingSkuPrefixes.SequenceEqual(originalSettings.PackagingSkuPrefixes) ||
                !settings.PackagingNamePrefixes.SequenceEqual(originalSettings.PackagingNamePrefixes) ||
                settings.SubiektDetectPackagingByProductType != originalSettings.SubiektDetectPackagingByProductType ||
                settings.SubiektMarkInvoicesAsFP != originalSettings.SubiektMarkInvoicesAsFP ||
                settings.ApiEnabled != originalSettings.ApiEnabled ||
                settings.ApiRequireKey != originalSettings.ApiRequireKey ||
                settings.EparagonUseBackupServer != originalSettings.EparagonUseBackupServer ||
                !settings.OMSPrintOnlySeriesIds.SequenceEqual(originalSettings.OMSPrintOnlySeriesIds) ||
                !settings.OMSEmailDeliverySeriesIds.SequenceEqual(originalSettings.OMSEmailDeliverySeriesIds) ||
                !settings.ERPEmailDeliveryDocumentCreators.SequenceEqual(originalSettings.ERPEmailDeliveryDocumentCreators) ||
                settings.ERPEmailNotesMode != originalSettings.ERPEmailNotesMode ||
                settings.ERPEmailNotesSeparator != originalSettings.ERPEmailNotesSeparator ||
                settings.ERPEmailNotesPart != originalSettings.ERPEmailNotesPart ||
                settings.ERPEmailNotesRegex != originalSettings.ERPEmailNotesRegex ||
                settings.EmailSmtpHost != originalSettings.EmailSmtpHost ||
                settings.EmailSmtpPort != originalSettings.EmailSmtpPort ||
                settings.EmailSmtpUser != originalSettings.EmailSmtpUser ||
                settings.EmailSmtpPassword != originalSettings.EmailSmtpPassword ||
                settings.EmailSmtpUseSsl != originalSettings.EmailSmtpUseSsl ||
                settings.EmailFromAddress != originalSettings.EmailFromAddress ||
                settings.EmailFromName != originalSettings.EmailFromName ||
                settings.EmailSubjectTemplate != originalSettings.EmailSubjectTemplate ||
                settings.EmailBodyTemplate != originalSettings.EmailBodyTemplate ||
                settings.ERPStartDate != originalSettings.ERPStartDate ||
                settings.ERPGetOrderNumberFromNotes != originalSettings.ERPGetOrderNumberFromNotes ||
                settings.ERPStripNonNumericFromOrderNumber != originalSettings.ERPStripNonNumericFromOrderNumber ||
                settings.ERPOrderNumberSeparator != originalSettings.ERPOrderNumberSeparator ||
                settings.ERPSkipInvoicesWithNip != originalSettings.ERPSkipInvoicesWithNip ||
                settings.ERPNipReceiptsFrom != originalSettings.ERPNipReceiptsFrom ||
                settings.ERPSkipWdtAndOssInvoices != originalSettings.ERPSkipWdtAndOssInvoices ||
                settings.ERPSkipOmsUploadForInvoices != originalSettings.ERPSkipOmsUploadForInvoices ||
                settings.DailyReportEnabled != originalSettings.DailyReportEnabled ||
                settings.DailyReportTime != originalSettings.DailyReportTime ||
                !settings.DailyReportDays.SequenceEqual(originalSettings.DailyReportDays) ||
                settings.DailyReportOnlyIfDocumentsFiscalized != originalSettings.DailyReportOnlyIfDocumentsFiscalized ||
                settings.PauseFiscalizationAfterDailyReport != originalSettings.PauseFiscalizationAfterDailyReport ||
                settings.DailyReportPrintIfMissed != originalSettings.DailyReportPrintIfMissed ||
                settings.ErpReceiptDelay != originalSettings.ErpReceiptDelay ||
                settings.SqlQuietHoursEnabled != originalSettings.SqlQuietHoursEnabled ||
                settings.SqlQuietHoursStart != originalSettings.SqlQuietHoursStart ||
                settings.SqlQuietHoursEnd != originalSettings.SqlQuietHoursEnd ||
                settings.BDO != originalSettings.BDO ||
                settings.PrinterConnectionDetails.ConnectionType != originalSettings.PrinterConnectionDetails.ConnectionType ||
                settings.PrinterConnectionDetails.PrinterProtocol != originalSettings.PrinterConnectionDetails.PrinterProtocol ||
                settings.PrinterConnectionDetails.IpAddress != originalSettings.PrinterConnectionDetails.IpAddress ||
                settings.PrinterConnectionDetails.IpPort != originalSettings.PrinterConnectionDetails.IpPort ||
                settings.PrinterConnectionDetails.SerialPort != originalSettings.PrinterConnectionDetails.SerialPort ||
                settings.PrinterConnectionDetails.SerialPortSpeed != originalSettings.PrinterConnectionDetails.SerialPortSpeed ||
                settings.PrinterConnectionDetails.Handshake != originalSettings.PrinterConnectionDetails.Handshake ||
                settings.PrinterConnectionDetails.eParagonActive != originalSettings.PrinterConnectionDetails.eParagonActive ||
                settings.PrinterConnectionDetails.eParagonServer != originalSettings.PrinterConnectionDetails.eParagonServer;

            // Podświetl wszystkie sekcje ze zmianami (te kwalifikujące i pozostałe) —
            // zębatka sekcji świeci solidnie, podsekcja punktem w nagłówku rodzica.
            CountChanges();

            // StateHasChanged is called directly, so this method expects to run on the renderer's
            // context, as UI event handlers do.
            StateHasChanged();
        }

        /// <summary>
        /// Flips the flag and recomputes the change state. Toggling twice restores the baseline
        /// value, which clears hasUnsavedChanges if nothing else differs.
        /// </summary>
        private void ToggleFiscalization()
        {
            settings.StartFiscalization = !settings.StartFiscalization;
            CheckForChanges();
        }
    }
}
