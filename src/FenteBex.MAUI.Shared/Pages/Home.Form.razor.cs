/*
 * Supplies the settings page's derived view state: subtitles, tile texts, tones and traffic-light
 * dots for each category, navigation between categories on narrow screens, a settings search
 * backed by JavaScript, a save bar that counts changes, and a fiscal health poll on a timer. Most
 * members read the shared `settings` object and the fields `_health`, `_todayPrints`, `_openExp`
 * and `collapsedSections`, and turn them into strings the markup binds to. Mutators edit
 * `settings` and then call CheckForChanges so the unsaved state follows. JS interop calls target
 * `fentebexSettingsV1` and `fentebexCollapsedSections`, and their failures are swallowed so the
 * page keeps working. Choosing a search hit sets `_revealPending`, which RevealAfterRenderAsync
 * consumes after a render.
 */
using FenteBex.MAUI.Shared.Components;
using FenteBex.MAUI.Shared.ExternalApi.Interfaces;
using FenteBex.MAUI.Shared.Services;
using FenteBex.Printers;
using FenteBex.Printers.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using System.Net;

namespace FenteBex.MAUI.Shared.Pages
{
    public partial class Home : ComponentBase, IDisposable
    {
        /// <summary>
        /// Reads and writes go straight to the shared settings, so a protocol change becomes part
        /// of the unsaved state; the setter calls ChangeProtocol instead of assigning the property.
        /// </summary>
        private PrinterProtocol SelectedPrinterProtocol
        {
            get => settings.PrinterConnectionDetails.PrinterProtocol;
            set => settings.PrinterConnectionDetails.ChangeProtocol(value);
        }

        OverlayComponent Overlay { get; set; }

        private bool IsPaperOnly => licenseMode.IsPaperOnly;

        /// <summary>
        /// The printer-check prompt is hidden before the await, so the next render no longer shows
        /// it while the report prints.
        /// </summary>
        async Task PrinterCheckDailyReportAsync()
        {
            showPrinterCheck = false;
            await PrintDailyReport();
        }

        /// <summary>
        /// A negative hour means no fixed time. A negative minute is clamped to 0, so hour 3 with
        /// minute -1 shows "03:00".
        /// </summary>
        string UpdateTimeLabel => updateCheckHour < 0
            ? "(godzina zostanie wylosowana automatycznie)"
            : $"{updateCheckHour:D2}:{Math.Max(updateCheckMinute, 0):D2}";

        /// <summary>
        /// The date 2000-01-01 only carries the chosen time of day into IsInSqlQuietWindow. The
        /// result is false when quiet hours are off or the hour is negative.
        /// </summary>
        bool UpdateHourInSqlQuietWindow => settings.SqlQuietHoursEnabled && updateCheckHour >= 0
            && settings.IsInSqlQuietWindow(new DateTime(2000, 1, 1, updateCheckHour, Math.Max(updateCheckMinute, 0), 0));

        private bool IsWebMode => _formFactor.GetApplicationMode() == "Web";

        private bool IsRunningAsService => _formFactor.IsRunningAsService();

        private string GetCurrentVersion() =>
            System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0.0";

        /// <summary>
        /// Throws instead of returning null, both when no provider is selected and when the factory
        /// has nothing registered for it.
        /// </summary>
        private IErpAPI GetErpApi()
        {
            if (settings.ErpProvider == ErpProviderType.None)
                throw new InvalidOperationException("ERP provider is not selected.");

            return erpApiFactory.GetApiService(settings.ErpProvider)
                   ?? throw new InvalidOperationException($"ERP provider {settings.ErpProvider} is not registered.");
        }

        /// <summary>
        /// Returns the key of the first category whose card list holds the id, or null when no
        /// category does.
        /// </summary>
        static string CategoryOf(string cardId) =>
            Categories.FirstOrDefault(c => c.Cards.Contains(cardId))?.Key;

        /// Categories the TOC index points to. With no licence there are no
        /// cards, so only the licence category. Otherwise every category that
        /// holds at least one visible card, in the order they exist.
        IEnumerable<SettingsCategory> VisibleCategories()
        {
            if (!licenseValid)
            {
                yield return Categories.First(c => c.Key == "licencja");
                yield break;
            }

            // A TOC item counts by its Card id, falling back to its own Id. Ordinal comparison
            // makes the ids case-sensitive.
            var cards = TocItems().Select(t => t.Card ?? t.Id).ToHashSet(StringComparer.Ordinal);
            foreach (var category in Categories)
                if (category.Cards.Any(cards.Contains))
                    yield return category;
        }

        /// <summary>
        /// Without a valid licence the licence category is active whatever `_category` holds.
        /// </summary>
        string ActiveCategory => licenseValid ? _category : "licencja";
        string CatCss(string key) => ActiveCategory == key ? "is-active" : "";
        string CategoryCss(string cardId) => "";

        // ----- Nested exposed cards -----
        string ExpCss(string id) => _openExp.Contains(id) ? "is-open" : "";
        string ExpAria(string id) => _openExp.Contains(id) ? "true" : "false";
        void ToggleExp(string id)
        {
            // Remove returns false when the id is absent, and then it is added, so each call flips
            // the open state.
            if (!_openExp.Remove(id)) _openExp.Add(id);
        }

        // ----- Screen 1: category picker (mobile) -----
        async Task SelectCategory(string key)
        {
            // Switches to the detail view of the chosen category and closes the search dropdown. A
            // render is requested before the scroll call, and any JS failure is ignored so the
            // selection still stands.
            _category = key;
            _mobileView = "detail";
            CloseSearch();
            StateHasChanged();
            // The picker moved off the viewport; bring the detail to the reader.
            try { await JSRuntime.InvokeVoidAsync("fentebexSettingsV1.top"); } catch { }
        }

        void BackToCategories() => _mobileView = "list";

        /// <summary>
        /// Short subtitle per category key. For "sklep" without an ERP it shows connected, checking
        /// or not connected, in that priority. Unknown keys get an empty string.
        /// </summary>
        string CatSub(string key) => key switch
        {
            "sklep" => settings.ErpProvider == ErpProviderType.None
                ? $"{settings.ApplicationType}, {(omsConfigurationData != null ? "połączony" : omsDataLoading ? "sprawdzam połączenie" : "brak połączenia")}"
                : $"{settings.ApplicationType}, paragony z programu ERP",
            "drukarka" => $"{settings.PrinterConnectionDetails.PrinterProtocol}, {PrinterAddress}",
            "paragony" => "Zasady wystawiania, kaucje, kasa",
            "raporty" => settings.DailyReportEnabled
                ? $"Automatycznie o {settings.DailyReportTime:hh\\:mm}"
                : "Raport ręczny",
            "mail" => string.IsNullOrWhiteSpace(settings.EmailSmtpHost) ? "Nie ustawiono serwera poczty" : "Serwer " + settings.EmailSmtpHost,
            "erp" => settings.ErpProvider == ErpProviderType.None ? "Nie korzystasz" : ErpName(settings.ErpProvider),
            "licencja" => LicenseTileValue,
            "baza" => "Przechowywanie paragonów i obrazów",
            "api" => "Zlecanie wydruku z innych programów",
            "program" => "Uruchamianie i praca w tle",
            _ => ""
        };

        // Traffic lights on the tiles only -- TOC stays plain navigation.
        CatState CatDot(string key) => key switch
        {
            "sklep" when settings.ErpProvider != ErpProviderType.None => null,
            "sklep" => ShopTone == "ok" ? new CatState("ok", "działa")
                : ShopTone == "warn" ? new CatState("warn", "wymaga uwagi") : null,
            "drukarka" => PrinterTone == "ok" ? new CatState("ok", "działa")
                : PrinterTone == "warn" ? new CatState("warn", "wymaga uwagi") : null,
            "erp" when settings.ErpProvider != ErpProviderType.None => new CatState("ok", "włączony"),
            "licencja" => LicenseTone == "ok" ? new CatState("ok", "ważna") : new CatState("warn", "wymaga uwagi"),
            _ => null
        };

        /// <summary>
        /// Providers not listed fall back to their enum name.
        /// </summary>
        static string ErpName(ErpProviderType provider) => provider switch
        {
            ErpProviderType.Subiekt => "Subiekt GT",
            ErpProviderType.Nexo => "Subiekt nexo",
            ErpProviderType.Optima => "Optima",
            _ => provider.ToString()
        };

        /// <summary>
        /// Resolved from the service provider on every access and may be null, so callers use the
        /// null-conditional operator.
        /// </summary>
        FenteBex.MAUI.Shared.Services.FiscalHealthTracker HealthTracker =>
            settingsServices.GetService<FenteBex.MAUI.Shared.Services.FiscalHealthTracker>();

        /// <summary>
        /// Null means no unreachable report is present. Any non-null text turns PrinterTone to
        /// "warn".
        /// </summary>
        string PrinterUnreachable => HealthTracker?.PrinterUnreachable;

        /// Local calendar for the daily-print summary below.
        System.TimeProvider SettingsClock =>
            settingsServices.GetService<System.TimeProvider>() ?? System.TimeProvider.System;

        void StartHealthRefresh()
        {
            // `??=` keeps a single timer however often this is called. The first tick fires at
            // once, then every 15 seconds. The returned task is discarded, so RefreshHealthAsync
            // has to catch its own errors.
            _healthTimer ??= new System.Threading.Timer(_ => _ = RefreshHealthAsync(), null, TimeSpan.Zero, TimeSpan.FromSeconds(15));
        }

        /// Idle timer tick. No I/O stays outside catch - the next tick re-runs this.
        async Task RefreshHealthAsync()
        {
            try
            {
                // When the service is not registered, `_health` keeps its previous value. A failed
                // call clears it to null.
                if (settingsServices.GetService<FenteBex.MAUI.Shared.Services.FiscalHealthService>() is { } fiscalHealth)
                    _health = await fiscalHealth.GetAsync();
            }
            catch
            {
                _health = null;
            }

            try
            {
                // Loads fiscalization times since local midnight. On failure the previous list
                // stays.
                _todayPrints = await databaseTools.GetFiscalizationTimesSince(SettingsClock.GetLocalNow().Date);
            }
            catch
            {
            }

            // The timer callback runs outside the renderer's context, so the render is marshalled
            // through InvokeAsync.
            await InvokeAsync(StateHasChanged);
        }

        string FiscalTone
        {
            get
            {
                if (!settings.StartFiscalization) return "off";
                // A null `_health` counts as "ok", because `null == false` is false. Only an
                // explicit stop or a set `_pauseInfo` gives "warn".
                return _health?.Fiscalizing == false || _pauseInfo != null ? "warn" : "ok";
            }
        }

        string FiscalValue => FiscalTone switch
        {
            "off" => "Wyłączona",
            "warn" => "Wstrzymana",
            _ => "Działa"
        };

        /// Secondary line. A stopped fiscalization shows its reason; otherwise
        /// today's print summary.
        string FiscalDetail
        {
            get
            {
                if (!settings.StartFiscalization) return "Program nie drukuje paragonów";
                // The stop reason wins only when health reports a stop and carries a reason.
                // Otherwise the line falls through to today's summary.
                if (_health is { Fiscalizing: false } stopped && stopped.Reason is { } reason) return reason;

                if (_todayPrints.Count == 0) return "Dziś jeszcze bez paragonów";
                var latest = _todayPrints.Max();
                // With three prints, the latest at 14:05, this gives "Dziś 3 paragony, ostatni o
                // 14:05".
                return $"Dziś {_todayPrints.Count} {ReceiptsWord(_todayPrints.Count)}, ostatni o {latest:HH:mm}";
            }
        }

        /// <summary>
        /// Polish plural for receipts. 1 gives the singular. Numbers ending in 2–4, except those
        /// ending in 12–14, give the few-form: 22 gives "paragony" but 12 and 112 do not.
        /// Everything else, including 0, 5 and 21, gives "paragonów".
        /// </summary>
        static string ReceiptsWord(int n)
        {
            var mod100 = n % 100;
            var mod10 = n % 10;
            if (n == 1) return "paragon";
            if (mod10 is >= 2 and <= 4 && mod100 is not (12 or 13 or 14)) return "paragony";
            return "paragonów";
        }

        IEnumerable<SparkBar> SparkBars()
        {
            var now = SettingsClock.GetLocalNow().DateTime;
            // Twelve hourly bars starting six hours back, with the start clamped so the window
            // stays within 0–23. At 03:xx the bars cover hours 0–11, at 14:xx hours 8–19, and at
            // 21:xx hours 12–23, because 15 is clamped to 12.
            int first = Math.Clamp(now.Hour - 6, 0, 12);

            var counts = new int[24];
            // Only times dated today are counted, bucketed by their hour.
            foreach (var printed in _todayPrints)
                if (printed.Date == now.Date) counts[printed.Hour]++;

            // The maximum is at least 1, so an empty day divides by 1, not by zero.
            var max = Math.Max(1, counts.Max());

            for (int hour = first; hour < first + 12; hour++)
            {
                var label = $"{hour}:00–{hour + 1}:00: {counts[hour]}";
                // Hours after the current one get the "later" class and no height.
                if (hour > now.Hour)
                {
                    yield return new SparkBar("later", "", label);
                    continue;
                }

                // The busiest hour reaches 22 px and every past hour shows at least 3 px. With 5
                // prints against a maximum of 10 the height is 11 px.
                var height = Math.Max(3, (int)Math.Round(22.0 * counts[hour] / max));
                yield return new SparkBar(hour == now.Hour ? "now" : "", $"height:{height}px", label);
            }
        }

        async Task ToggleFiscalizationNowAsync()
        {
            try
            {
                // The flag is flipped on a freshly loaded copy of the persisted settings, not on
                // the form, so other pending edits are not saved with it.
                var stored = fiscalSettingsResolver.GetFiscalUserSettings();
                stored.StartFiscalization = !settings.StartFiscalization;

                var result = await fiscalSettingsResolver.SaveFiscalUserSettings(stored);
                // Any result other than these two leaves the form untouched and shows a message
                // asking to retry after the database break.
                if (result is not (FiscalHelper.SettingsSaveResult.Saved or FiscalHelper.SettingsSaveResult.SavedWithoutHistory))
                {
                    err = "Fiskalizacja nie została przełączona. Spróbuj ponownie po zakończeniu przerwy w pracy bazy.";
                    return;
                }

                // The form and the baseline both take the new value, so the toggle does not appear
                // as an unsaved change.
                settings.StartFiscalization = stored.StartFiscalization;
                originalSettings.StartFiscalization = stored.StartFiscalization;
                CheckForChanges();
                RefreshHealthAsync();
            }
            catch (Exception exc)
            {
                err = "Nie udało się zmienić fiskalizacji: " + exc.Message;
            }
        }

        /// <summary>
        /// A serial connection shows its port; every other connection type shows the IP address.
        /// </summary>
        string PrinterAddress => settings.PrinterConnectionDetails.ConnectionType == ConnectionType.SerialPort
            ? "port " + settings.PrinterConnectionDetails.SerialPort
            : settings.PrinterConnectionDetails.IpAddress;

        /// <summary>
        /// "ok" needs fiscalization enabled and health explicitly reporting fiscalizing. Without an
        /// unreachable report, anything else is "idle".
        /// </summary>
        string PrinterTone => PrinterUnreachable switch
        {
            not null => "warn",
            _ => settings.StartFiscalization && _health?.Fiscalizing == true ? "ok" : "idle"
        };

        string PrinterTileValue => PrinterTone switch
        {
            "warn" => "Nie odpowiada",
            "ok" => "Odpowiada",
            _ => "Nie sprawdzano"
        };

        string PrinterTileDetail => $"{settings.PrinterConnectionDetails.PrinterProtocol}, {PrinterAddress}";

        /// <summary>
        /// Loaded OMS configuration means "ok", a load still in progress means "idle", and
        /// otherwise "warn".
        /// </summary>
        string ShopTone => omsConfigurationData != null ? "ok" : omsDataLoading ? "idle" : "warn";

        string ShopTileValue => ShopTone switch
        {
            "ok" => "Połączony",
            "idle" => "Sprawdzam…",
            _ => "Brak połączenia"
        };

        string ShopTileDetail
        {
            get
            {
                // The host is shown only when ApiBaseUrl parses as an absolute URI; otherwise the
                // tile shows only the application type.
                var host = Uri.TryCreate(settings.ApiBaseUrl, UriKind.Absolute, out var uri) ? uri.Host : "";
                var store = host.Length > 0 ? $"{settings.ApplicationType}, {host}" : settings.ApplicationType.ToString();
                return settings.ErpProvider == ErpProviderType.None
                    ? store
                    : store + ", paragony z " + ErpName(settings.ErpProvider);
            }
        }

        /// <summary>
        /// Null when the licence is invalid or the current decision has no result.
        /// </summary>
        DateTimeOffset? LicenseValidTo => licenseValid ? license.CurrentDecision().Result?.ValidTo : null;
        /// <summary>
        /// Whole days are floored. 10.7 days left gives 10, and 0.3 days past the end gives -1,
        /// which the detail line shows as overdue.
        /// </summary>
        int? LicenseDaysLeft => LicenseValidTo is { } validTo ? (int)Math.Floor((validTo - SettingsClock.GetUtcNow()).TotalDays) : null;

        /// <summary>
        /// `is not &lt;= 45` also holds for null, so a valid licence with no known end date is
        /// "ok". Forty-five days or fewer turns it to "warn".
        /// </summary>
        string LicenseTone => licenseValid && LicenseDaysLeft is not <= 45 ? "ok" : "warn";

        string LicenseTileValue => licenseValid
            ? LicenseValidTo is { } validTo ? $"Ważna do {validTo.ToLocalTime():dd.MM.yyyy}" : "Ważna"
            : "Nieważna";

        string LicenseTileDetail => LicenseDaysLeft is not { } days
            ? ""
            : days < 0 ? "Po terminie" : $"Zostało {days} dni";

        // ----- Save bar -----
        void CountChanges()
        {
            // Does nothing in the classic layout or when there are no unsaved changes. The diff
            // runs against the persisted settings, and a failure sets the count to 0, so the save
            // bar shows its text without a number.
            if (_classicLayout || !hasUnsavedChanges) return;
            try
            {
                var stored = fiscalSettingsResolver.GetFiscalUserSettings();
                _changeCount = SettingsDiffer.Diff(stored, stored.PrinterConnectionDetails, settings,
                    settings.PrinterConnectionDetails).Count;
            }
            catch
            {
                _changeCount = 0;
            }
        }

        string SaveBarText => _changeCount > 0 ? $"Masz niezapisane zmiany ({_changeCount})" : "Masz niezapisane zmiany";

        /// Restores the persisted snapshot and bumps the discard version.
        async Task DiscardChangesAsync()
        {
            try
            {
                // Reloads the persisted settings and clones them as the new baseline. Windows SQL
                // login is switched off on platforms that do not support it.
                settings = fiscalSettingsResolver.GetFiscalUserSettings();
                originalSettings = CloneSettings(settings);
                if (!_formFactor.SupportsWindowsSqlLogin && settings.WindowsAuth) settings.WindowsAuth = false;

                lastApplicationType = null;
                _discardVersion++;
                _changeCount = 0;
                CheckForChanges();
                LoadOnlineDataAsync();
                info = "Zmiany odrzucone — wróciły zapisane ustawienia.";
            }
            catch (Exception exc)
            {
                err = "Nie udało się odrzucić zmian: " + exc.Message;
            }

            await InvokeAsync(StateHasChanged);
        }

        // ----- Settings search -----
        async Task OnSearchInputAsync(ChangeEventArgs e)
        {
            // Each keystroke moves the highlight back to the first hit and opens the dropdown.
            _search = e.Value?.ToString() ?? "";
            _searchIndex = 0;
            _searchOpen = true;
            await RunSearchAsync();
        }

        async Task OnSearchFocusAsync()
        {
            // Focusing an empty or blank box leaves the dropdown closed.
            if (_search.Trim().Length == 0) return;
            _searchOpen = true;
            await RunSearchAsync();
        }

        async Task RunSearchAsync()
        {
            var term = _search.Trim();
            // A blank term clears the results without calling JS.
            if (term.Length == 0)
            {
                _searchResults = new List<SettingsSearchHit>();
                return;
            }

            try
            {
                var hits = await JSRuntime.InvokeAsync<List<SettingsSearchHit>>("fentebexSettingsV1.search", term, 12);
                // A null reply and a failed call both leave an empty result list, never null,
                // which the key handler relies on.
                _searchResults = hits ?? new List<SettingsSearchHit>();
            }
            catch
            {
                _searchResults = new List<SettingsSearchHit>();
            }
        }

        async Task OnSearchKeyAsync(KeyboardEventArgs e)
        {
            switch (e.Key)
            {
                case "ArrowDown":
                    // Wraps around: with 3 hits, Down from index 2 goes to 0.
                    if (_searchResults.Count > 0) _searchIndex = (_searchIndex + 1) % _searchResults.Count;
                    break;
                case "ArrowUp":
                    // Adding Count before the modulo keeps the index non-negative: Up from 0 with
                    // 3 hits gives (0 - 1 + 3) % 3 = 2.
                    if (_searchResults.Count > 0) _searchIndex = (_searchIndex - 1 + _searchResults.Count) % _searchResults.Count;
                    break;
                case "Enter":
                    if (_searchResults.Count > 0)
                        await ChooseSearchResultAsync(_searchResults[Math.Clamp(_searchIndex, 0, _searchResults.Count - 1)]);
                    break;
                case "Escape":
                    CloseSearch();
                    break;
            }
        }

        void CloseSearch()
        {
            _searchOpen = false;
            _searchIndex = 0;
        }

        async Task ChooseSearchResultAsync(SettingsSearchHit hit)
        {
            _category = hit.Cat;
            _mobileView = "detail";
            // The parent expander is opened first, then the hit itself if it is an expander.
            // Setting `_revealPending` hands the scroll to RevealAfterRenderAsync after the
            // render.
            if (hit.Exp is { Length: > 0 } parent) OpenExp(parent);
            if (hit.IsExp) OpenExp(hit.Id);

            CloseSearch();
            _revealPending = hit.Id;
            StateHasChanged();
            await Task.CompletedTask;
        }

        /// Encodes the text and marks the first match of the search term.
        MarkupString Highlight(string text)
        {
            var encoded = WebUtility.HtmlEncode(text);
            var term = _search.Trim();
            if (term.Length == 0) return new MarkupString(encoded);

            // The match is searched in the raw text and each slice is encoded on its own.
            // Searching the encoded text would shift positions around entities. Text "Adres IP"
            // with term "ip" gives "Adres <mark>IP</mark>".
            var index = text.IndexOf(term, StringComparison.CurrentCultureIgnoreCase);
            if (index < 0) return new MarkupString(encoded);

            return new MarkupString(WebUtility.HtmlEncode(text.Substring(0, index))
                + "<mark>" + WebUtility.HtmlEncode(text.Substring(index, term.Length)) + "</mark>"
                + WebUtility.HtmlEncode(text.Substring(index + term.Length)));
        }

        /// <summary>
        /// Only Baselinker gets its own spelling; other types use the enum name.
        /// </summary>
        private static string SklepNazwaTypu(ApplicationType type) => type switch
        {
            ApplicationType.Baselinker => "BaseLinker",
            _ => type.ToString()
        };

        string SklepNazwa => SklepNazwaTypu(settings.ApplicationType);

        string SklepTempoSummary
        {
            get
            {
                // Invalid request limits replace the summary with a prompt to fix them. Otherwise
                // it reads, for example, "co 30 s · 60 zapytań/min", with the e-receipt reserve
                // added only outside paper-only mode and when it is above zero.
                if (StoreRequestLimits.Validate(settings) != null) return "Popraw limit zapytań";
                var text = $"co {settings.GetReceiptsIntervalInSecconds} s · {settings.ApiLimitPerMinute} zapytań/min";
                if (!IsPaperOnly && settings.ApiReceiptReservePerMinute > 0)
                    text += $" · {settings.ApiReceiptReservePerMinute} dla e-paragonów";
                return text;
            }
        }

        private void SetPrinterProtocol(PrinterProtocol protocol)
        {
            SelectedPrinterProtocol = protocol;
            CheckForChanges();
        }

        // ----- eParagon toggle -----

        private void SetEparagonActive(bool active)
        {
            settings.PrinterConnectionDetails.eParagonActive = active;
            CheckForChanges();
        }

        private static string PrinterProtocolLabel(PrinterProtocol protocol) => protocol switch
        {
            PrinterProtocol.NOVITUS => "Novitus",
            _ => protocol.ToString()
        };

        // ----- Printer network collapsed (summary) -----

        private string PrinterNetSummary
        {
            get
            {
                // Shows "not read" until the network config is loaded, then DHCP, then the fixed
                // IP, or a generic label when the IP is blank.
                if (!netConfigLoaded) return "Nie odczytano";
                if (netDhcp) return "Automatycznie (DHCP)";
                return string.IsNullOrWhiteSpace(netIp) ? "Stały adres" : netIp;
            }
        }

        // ----- Packaging prefixes (one per Enter) -----

        private void OnPackagingSkuKeyDown(KeyboardEventArgs e)
        {
            // Both the main Enter key and the keypad Enter add the prefix.
            if (e.Key is "Enter" or "NumpadEnter") AddPackagingSkuPrefix();
        }

        private void OnPackagingNameKeyDown(KeyboardEventArgs e)
        {
            if (e.Key is "Enter" or "NumpadEnter") AddPackagingNamePrefix();
        }

        private string DailyReportSummary
        {
            get
            {
                if (!settings.DailyReportEnabled) return "Wyłączony";
                var time = settings.DailyReportTime.ToString(@"hh\:mm");
                // Zero days and all seven days get words; any other set lists short names. The
                // sort key ((int)d + 6) % 7 maps values 1–6 to 0–5 and 0 to 6, so value 0 sorts
                // last.
                var days = settings.DailyReportDays.Count switch
                {
                    0 => "brak dni",
                    7 => "codziennie",
                    _ => string.Join(" ", settings.DailyReportDays
                        .OrderBy(d => ((int)d + 6) % 7)
                        .Select(d => DailyReportDayShort[d]))
                };
                return $"{time}, {days}";
            }
        }

        private void SetErpWindowsAuth(bool windowsAuth)
        {
            settings.WindowsAuth = windowsAuth;
            // This goes through OnConnectionSettingsChanged, not CheckForChanges directly like the
            // other setters.
            OnConnectionSettingsChanged();
        }

        private string ErpOrderNumberSummary
        {
            get
            {
                // For example "Z notatek · do „/” · tylko cyfry" when reading from notes with "/"
                // as separator and digits only.
                var text = settings.ERPGetOrderNumberFromNotes ? "Z notatek" : "Z podtytułu";
                if (!string.IsNullOrEmpty(settings.ERPOrderNumberSeparator))
                    text += " · do „" + settings.ERPOrderNumberSeparator + "”";
                if (settings.ERPStripNonNumericFromOrderNumber) text += " · tylko cyfry";
                return text;
            }
        }

        private string ErpFiltersSummary
        {
            get
            {
                // An empty selection means no filter: all creators, all warehouses, or receipts
                // only. Document type names are cut at " - ", and the id is shown when the type is
                // not in `availableDocumentTypes`.
                var parts = new List<string>
                {
                    settings.SelectedDocumentCreators.Count == 0
                        ? "Wszyscy wystawcy"
                        : $"Wystawcy: {settings.SelectedDocumentCreators.Count}",
                    settings.SelectedWarehouseIds.Count == 0
                        ? "wszystkie magazyny"
                        : $"magazyny: {settings.SelectedWarehouseIds.Count}",
                    settings.SelectedDocumentTypes.Count == 0
                        ? "tylko paragony"
                        : string.Join(", ", settings.SelectedDocumentTypes.Select(id =>
                            availableDocumentTypes.TryGetValue(id, out var name) ? name.Split(" - ")[0] : id.ToString()))
                };
                // The print-only creator count appears only outside paper-only mode.
                if (!IsPaperOnly && settings.ERPPrintOnlyDocumentCreators.Count > 0)
                    parts.Add($"tylko wydruk: {settings.ERPPrintOnlyDocumentCreators.Count}");
                return string.Join(" · ", parts);
            }
        }

        // ----- License: masked key view + explicit edit -----

        private string LicenseKeyMasked
        {
            get
            {
                var key = settings.LicenseKey;
                // Keys of four characters or fewer, and null keys, show only bullets; longer keys
                // show a fixed mask plus their last four characters.
                return (key == null || key.Length <= 4) ? "••••" : ("••••••••-••••-••••-••••-••••••••" + key[^4..]);
            }
        }

        private void StartLicenseKeyEdit()
        {
            // Keeps the key as it was, so cancelling can put it back.
            _licenseKeyBeforeEdit = settings.LicenseKey;
            _licenseKeyEdit = true;
        }

        private void CancelLicenseKeyEdit()
        {
            // Restores the key only when a snapshot exists, then drops the snapshot either way.
            if (_licenseKeyBeforeEdit != null) settings.LicenseKey = _licenseKeyBeforeEdit;
            _licenseKeyBeforeEdit = null;
            _licenseKeyEdit = false;
            CheckForChanges();
        }

        private async Task CheckLicenseFromEditAsync()
        {
            await CheckLicense();
            CheckForChanges();
            // The editor stays open only when the licence is valid and an error message is set; in
            // every other case it closes and the snapshot is dropped.
            if (!licenseValid || string.IsNullOrEmpty(err))
            {
                _licenseKeyEdit = false;
                _licenseKeyBeforeEdit = null;
            }
        }

        /// Reveals the screen point a search hit points at, after Blazor has put the
        /// parent entrances back in place. Up to a few passes: a parent can sit in
        /// another category than its child.
        async Task RevealAfterRenderAsync()
        {
            // Nothing to do in the classic layout or when no reveal is pending.
            if (_classicLayout || _revealPending is not { } id) return;

            try
            {
                var parent = await JSRuntime.InvokeAsync<string>("fentebexSettingsV1.closedExpOf", id);
                // When JS reports a closed parent, it is opened and a new render requested, and
                // the next pass checks again. `_revealTries` allows three such openings. OpenExp
                // returning false ends the loop and reveals directly.
                if (parent is { Length: > 0 } && _revealTries++ < 3 && OpenExp(parent))
                {
                    StateHasChanged();
                    return;
                }

                // The pending id and the try counter are reset before the reveal call, so the next
                // search starts fresh.
                _revealPending = null;
                _revealTries = 0;
                await JSRuntime.InvokeVoidAsync("fentebexSettingsV1.reveal", id);
            }
            catch
            {
                // On a JS failure the pending reveal is dropped, so later renders do not retry it.
                _revealPending = null;
                _revealTries = 0;
            }
        }

        /// <summary>
        /// Returns false only for the e-receipt fields block when its component reference is not
        /// set; other ids always go into `_openExp`.
        /// </summary>
        private bool OpenExp(string id)
        {
            // This block expands through its own component.
            if (id == "pola-eparagonu")
            {
                omsFieldsRef?.Expand();
                return omsFieldsRef != null;
            }

            _openExp.Add(id);
            return true;
        }

        /// <summary>
        /// Collapse state drives both the CSS class and the matching aria-expanded string.
        /// </summary>
        string SectionCss(string id) => collapsedSections.Contains(id) ? "is-collapsed" : "";
        string SectionExpanded(string id) => collapsedSections.Contains(id) ? "false" : "true";

        async Task ToggleSection(string id)
        {
            // Toggles the section and then persists the whole set through JS.
            if (!collapsedSections.Remove(id)) collapsedSections.Add(id);
            await SaveCollapsedSectionsAsync();
        }

        async Task SaveCollapsedSectionsAsync()
        {
            try { await JSRuntime.InvokeVoidAsync("fentebexCollapsedSections.save", collapsedSections.ToArray()); }
            catch { }
        }

        async Task LoadCollapsedSectionsAsync()
        {
            try
            {
                // A null reply counts as empty, and only ids starting with "sec-" are restored. A
                // failed call throws before Clear, so the current set stays as it was.
                var saved = await JSRuntime.InvokeAsync<string[]>("fentebexCollapsedSections.load") ?? Array.Empty<string>();
                collapsedSections.Clear();
                foreach (var id in saved) if (id.StartsWith("sec-", StringComparison.Ordinal)) collapsedSections.Add(id);
            }
            catch { }
        }
    }
}
