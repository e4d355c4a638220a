/*
 * Loads, caches and saves the single fiscal settings row and its printer connection row, and hands
 * settings to the OMS API services. GetFiscalUserSettings caches the lowest-Id rows in
 * _userSettings and returns JSON clones, so callers work on copies and the cache changes only when
 * SaveCore succeeds. SaveCore writes both rows together with an optional history entry in one
 * SaveChanges. It then refreshes the cache, reconfigures the API service and request limiter, and
 * raises SettingsSaved. Each narrow save method starts from a fresh clone, restores eParagonActive
 * from the cache, sets its own fields and tells SaveCore which stored fields to keep. The receipt
 * queue methods each configure the Sellasist service from the given settings before making one
 * call.
 */
using FenteBex.MAUI.Shared.Data;
using FenteBex.MAUI.Shared.ExternalApi.Implementations;
using FenteBex.MAUI.Shared.ExternalApi.Interfaces;
using FenteBex.MAUI.Shared.ExternalApi.Factories;
using FenteBex.MAUI.Shared.Services;
using FenteBex.MAUI.Shared.Services.Pos.Oms;
using FenteBex.Printers;
using FenteBex.Printers.Models;
using FenteBex.Printers.Printers;

using CalmeZa.Shared.Baselinker.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace FenteBex.MAUI.Shared.FiscalHelper
{
    public class FiscalSettingsResolver
    {
        private readonly ILogger<PrinterConnector> _printerLogger;

        private readonly IDbContextFactory<ApplicationDbContext> _dbContextFactory;
        private readonly ApiServiceFactory _apiServiceFactory;
        private readonly SqlQuietWindowState _quietWindow;
        private readonly ILogger<FiscalSettingsResolver> _log;
        private readonly SettingsHistoryService _history;
        /// <summary>
        /// The three nullable dependencies are optional; without _fields the link check skips its
        /// remote reads, and without _requestLimiter no limiter is configured.
        /// </summary>
        private readonly OmsFieldService? _fields;
        private readonly FiscalLicenseMode? _licenseMode;
        /// <summary>
        /// Cached settings with printer details attached; null until first loaded, and replaced by
        /// a clone after each successful save.
        /// </summary>
        private FiscalUserSettings? _userSettings;
        private readonly PosOmsRateLimiter? _requestLimiter;

        /// <summary>
        /// Raised at the end of each save that reached the database; a handler exception is
        /// swallowed so it cannot turn a completed save into a failure.
        /// </summary>
        public event Action? SettingsSaved;

        public FiscalSettingsResolver(
            IDbContextFactory<ApplicationDbContext> dbContextFactory,
            ILogger<PrinterConnector> printerLogger,
            ApiServiceFactory apiServiceFactory,
            SqlQuietWindowState quietWindow,
            ILogger<FiscalSettingsResolver> log,
            SettingsHistoryService history,
            OmsFieldService? fields = null,
            FiscalLicenseMode? licenseMode = null,
            PosOmsRateLimiter? requestLimiter = null)
        {
            _licenseMode = licenseMode;
            _requestLimiter = requestLimiter;
            _dbContextFactory = dbContextFactory;
            _printerLogger = printerLogger;
            _apiServiceFactory = apiServiceFactory;
            _quietWindow = quietWindow;
            _log = log;
            _history = history;
            _fields = fields;
        }

        public FiscalUserSettings GetFiscalUserSettings(bool forceReloadFromDatabase = false)
        {
            if (_userSettings == null || forceReloadFromDatabase)
            {
                using (ApplicationDbContext db = _dbContextFactory.CreateDbContext())
                {
                    // The row with the lowest Id is treated as the only settings row; SaveCore
                    // uses the same ordering when it picks the row to update.
                    _userSettings = db.FiscalUserSettings.OrderBy(x => x.Id).FirstOrDefault();

                    if (_userSettings == null)
                    {
                        // With no stored row, an unsaved default with Id 0 is cached, and SaveCore
                        // adds it on the first save.
                        _userSettings = new FiscalUserSettings
                        {
                            Id = 0
                        };
                    }

                    var printerConnectionDetails = db.PrinterConnectionDetails.OrderBy(x => x.Id).FirstOrDefault();

                    if (printerConnectionDetails == null)
                    {
                        printerConnectionDetails = new PrinterConnectionDetails
                        {
                            Id = 0
                        };
                    }

                    _userSettings.PrinterConnectionDetails = printerConnectionDetails;
                    _userSettings.PrinterConnectionDetails.SetPrinterConnector(_printerLogger);
                }
            }

            // Callers always receive a copy, so their edits never reach the cache before a save;
            // the clone gets its own printer connector set below.
            var clone = _userSettings.CloneByJson()!;

            if (clone.PrinterConnectionDetails != null)
            {
                // Paper-only licence mode switches e-receipts off in the returned copy only; the
                // cached value stays as stored.
                if (_licenseMode?.IsPaperOnly == true)
                    clone.PrinterConnectionDetails.eParagonActive = false;

                clone.PrinterConnectionDetails.SetPrinterConnector(_printerLogger);
            }

            return clone;
        }

        /// <summary>
        /// Runs up to two optional remote reads and passes their results to the validator; a value
        /// that was not read reaches Check as null.
        /// </summary>
        public async Task<LinkConfigurationCheck> CheckLinkConfigurationAsync(FiscalUserSettings settings, CancellationToken ct = default)
        {
            IReadOnlyList<OmsFieldDefinition>? fields = null;
            // Custom fields are read only when link writing to the OMS is on, a non-API source is
            // configured, the application type supports fields, a token is present and a field
            // service exists.
            if (settings.EReceiptLinkEnabled && settings.EReceiptLinkOmsWriteEnabled &&
                EReceiptLinkConfigurationValidator.HasNonApiSource(settings) &&
                OmsFieldService.Supports(settings.ApplicationType) &&
                !string.IsNullOrWhiteSpace(settings.TokenAPI) && _fields != null)
            {
                try { fields = await _fields.ReadAsync(settings, ct); }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    _log.LogWarning("Pole na link pozostaje niesprawdzone; rodzaj błędu {ErrorType}", ex.GetType().Name);
                }
            }

            IReadOnlyCollection<long>? series = null;
            // Mail receipt series are read only when the link is enabled without OMS writing, no
            // series is chosen (SeriesId 0), no ERP provider is set and mail routes exist.
            if (settings.EReceiptLinkEnabled && !settings.EReceiptLinkOmsWriteEnabled &&
                settings.SeriesId == 0 && settings.ErpProvider == ErpProviderType.None &&
                EReceiptLinkConfigurationValidator.HasMailRoutes(settings) && _fields != null)
            {
                try { series = await _fields.ReadReceiptSeriesAsync(settings, ct); }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    _log.LogWarning("Zakres serii mailowych pozostaje niesprawdzony; rodzaj błędu {ErrorType}", ex.GetType().Name);
                }
            }

            return EReceiptLinkConfigurationValidator.Check(settings, fields, series);
        }

        public async Task<OMSConfigurationData> GetOMSDetails(FiscalUserSettings userSettings)
        {
            ArgumentNullException.ThrowIfNull(userSettings);

            // With no token and either an ERP provider or the API enabled, empty dictionaries are
            // returned without calling any API; with no token and neither of those, the call still
            // goes out with the blank token.
            if (string.IsNullOrWhiteSpace(userSettings.TokenAPI))
            {
                if (userSettings.ErpProvider != ErpProviderType.None || userSettings.ApiEnabled)
                    return new OMSConfigurationData
                    {
                        CustomFields = new Dictionary<int, string>(),
                        Series = new Dictionary<long, string>(),
                        Statuses = new Dictionary<long, string>()
                    };
            }

            var api = _apiServiceFactory.GetApiService(userSettings.ApplicationType);
            api.SetApiDetails(userSettings.TokenAPI, userSettings.ApiLimitPerMinute, "EParagon", userSettings.ApiBaseUrl);

            return await api.GetOMSConfigurationData();
        }


        /// <summary>
        /// These queue methods always use the Sellasist service, whatever ApplicationType is set,
        /// and scope each call to settings.SeriesId.
        /// </summary>
        public async Task<List<OmsReceiptRef>> GetSuspendedReceipts(FiscalUserSettings settings, DateTime fromDate, CancellationToken ct = default)
        {
            var api = _apiServiceFactory.GetSellasistApi();
            api.SetApiDetails(settings.TokenAPI, settings.ApiLimitPerMinute, "EParagon", settings.ApiBaseUrl);
            return await api.GetSuspendedReceiptInfos(settings.SeriesId, fromDate, ct);
        }

        public async Task<int> ClearSuspendedReceipts(FiscalUserSettings settings, DateTime fromDate, CancellationToken ct = default)
        {
            var api = _apiServiceFactory.GetSellasistApi();
            api.SetApiDetails(settings.TokenAPI, settings.ApiLimitPerMinute, "EParagon", settings.ApiBaseUrl);
            return await api.ClearSuspendedReceipts(settings.SeriesId, fromDate, ct);
        }

        public async Task<List<OmsReceiptRef>> GetPendingReceipts(FiscalUserSettings settings, CancellationToken ct = default)
        {
            var api = _apiServiceFactory.GetSellasistApi();
            api.SetApiDetails(settings.TokenAPI, settings.ApiLimitPerMinute, "EParagon", settings.ApiBaseUrl);
            return await api.GetPendingReceiptInfos(settings.SeriesId, ct);
        }

        public async Task<int> MarkAllReceiptsSuspended(FiscalUserSettings settings, CancellationToken ct = default)
        {
            var api = _apiServiceFactory.GetSellasistApi();
            api.SetApiDetails(settings.TokenAPI, settings.ApiLimitPerMinute, "EParagon", settings.ApiBaseUrl);
            return await api.MarkAllReceiptsSuspended(settings.SeriesId, ct);
        }

        public async Task<int> MarkAllReceiptsPrinted(FiscalUserSettings settings, CancellationToken ct = default)
        {
            var api = _apiServiceFactory.GetSellasistApi();
            api.SetApiDetails(settings.TokenAPI, settings.ApiLimitPerMinute, "EParagon", settings.ApiBaseUrl);
            return await api.MarkAllReceiptsPrinted(settings.SeriesId, ct);
        }

        /// <summary>
        /// Full save path: the pause-resume time, the link brand fields and the paperless flag are
        /// taken from the database, so this method cannot change them. The link configuration is
        /// validated unless the origin is Restored.
        /// </summary>
        public Task<SettingsSaveResult> SaveFiscalUserSettings(FiscalUserSettings userSettings,
            SettingsChangeOrigin origin = SettingsChangeOrigin.Unknown, int? restoredFromId = null, DateTime? restoredFromChangedAt = null,
            CancellationToken ct = default)
        {
            return SaveCore(userSettings, origin, restoredFromId, restoredFromChangedAt,
                preservePauseResumedAt: true, preserveLinkBrandState: true, ct, preservePaperless: true,
                validateConfiguration: origin != SettingsChangeOrigin.Restored);
        }

        public async Task<SettingsSaveResult> ResumeAfterDailyReportPauseAsync(DateTime resumedAt, CancellationToken ct = default)
        {
            var userSettings = GetFiscalUserSettings();
            // The clone may have eParagonActive forced off by paper-only mode; copying the cached
            // value back keeps that override from being saved.
            userSettings.PrinterConnectionDetails.eParagonActive = _userSettings!.PrinterConnectionDetails!.eParagonActive;
            userSettings.PauseAfterDailyReportResumedAt = resumedAt;
            // preservePauseResumedAt is false here, so the new resume time is written instead of
            // being overwritten by the stored one.
            var result = await SaveCore(userSettings, SettingsChangeOrigin.Unknown, null, null,
                preservePauseResumedAt: false, preserveLinkBrandState: true, ct, preservePaperless: true);
            // The entry is logged only when the row was actually saved, not when the save was
            // skipped.
            if (result is SettingsSaveResult.Saved or SettingsSaveResult.SavedWithoutHistory)
                _log.LogInformation("Przerwa po raporcie dobowym pominięta ręcznie — raporty wydrukowane przed {ResumedAt:dd.MM.yyyy HH:mm:ss} nie wstrzymują fiskalizacji.", resumedAt);
            return result;
        }

        /// <summary>
        /// Reads the cache directly and loads from the database only when nothing is cached yet.
        /// </summary>
        public string? GetLicenseKey() => (_userSettings ?? GetFiscalUserSettings()).LicenseKey;

        public async Task<SettingsSaveResult> SaveEReceiptLinkBrandStateAsync(string? brandId, int version, string hash, CancellationToken ct = default)
        {
            var userSettings = GetFiscalUserSettings();
            userSettings.PrinterConnectionDetails.eParagonActive = _userSettings!.PrinterConnectionDetails!.eParagonActive;
            userSettings.EReceiptLinkBrandId = brandId;
            userSettings.EReceiptLinkBrandVersion = version;
            userSettings.EReceiptLinkBrandHash = hash;

            // Only this path lets the three brand fields through. The paperless flag is still
            // preserved, and no configuration check runs.
            return await SaveCore(userSettings, SettingsChangeOrigin.Unknown, null, null,
                preservePauseResumedAt: true, preserveLinkBrandState: false, ct);
        }

        public async Task<SettingsSaveResult> SetDailyReportPaperlessAsync(bool paperless, CancellationToken ct = default)
        {
            var userSettings = GetFiscalUserSettings();
            userSettings.PrinterConnectionDetails.eParagonActive = _userSettings!.PrinterConnectionDetails!.eParagonActive;
            userSettings.PrinterConnectionDetails.DailyReportPaperless = paperless;
            // preservePaperless is false so the new DailyReportPaperless value survives SaveCore.
            var result = await SaveCore(userSettings, SettingsChangeOrigin.Unknown, null, null,
                preservePauseResumedAt: true, preserveLinkBrandState: true, ct, preservePaperless: false);
            if (result is SettingsSaveResult.Saved or SettingsSaveResult.SavedWithoutHistory)
                _log.LogInformation("Raport dobowy bez papieru: {Paperless}", paperless ? "włączony" : "wyłączony");
            return result;
        }

        private async Task<SettingsSaveResult> SaveCore(
            FiscalUserSettings userSettings,
            SettingsChangeOrigin origin,
            int? restoredFromId,
            DateTime? restoredFromChangedAt,
            bool preservePauseResumedAt,
            bool preserveLinkBrandState,
            CancellationToken ct,
            bool preservePaperless = true,
            bool validateConfiguration = false)
        {
            // A null argument returns SkippedNull before any validation or database access.
            if (userSettings == null)
                return SettingsSaveResult.SkippedNull;

            // Request limits are checked before the quiet window, so invalid limits throw
            // ArgumentException even while saves are being skipped.
            var limitError = StoreRequestLimits.Validate(userSettings);
            if (limitError is not null)
                throw new ArgumentException(limitError, nameof(userSettings));

            // During the quiet window nothing is written, the cache stays as it was and
            // SettingsSaved is not raised.
            if (_quietWindow.IsActive)
            {
                _log.LogWarning("Zapis ustawień pominięty — trwa okno wstrzymania połączeń z bazą (panel zablokowany).");
                return SettingsSaveResult.SkippedQuietWindow;
            }

            SettingsSaveResult result;
            using (var db = _dbContextFactory.CreateDbContext())
            {
                var existingId = await db.FiscalUserSettings.AsNoTracking().OrderBy(x => x.Id).Select(x => (int?)x.Id).FirstOrDefaultAsync(ct);
                var existingPrinterId = await db.PrinterConnectionDetails.AsNoTracking().OrderBy(x => x.Id).Select(x => (int?)x.Id).FirstOrDefaultAsync(ct);
                // The old rows are read without tracking so they do not clash with the later
                // Update of userSettings under the same key. A null oldSettings marks the first
                // save, which is recorded with the Initial origin.
                var oldSettings = await db.FiscalUserSettings.AsNoTracking().OrderBy(x => x.Id).FirstOrDefaultAsync(ct);
                var oldPrinter = await db.PrinterConnectionDetails.AsNoTracking().OrderBy(x => x.Id).FirstOrDefaultAsync(ct);

                // Preserved fields are copied from the stored rows before the diff, so they never
                // show up as changes in the history.
                if (preservePauseResumedAt && oldSettings != null)
                    userSettings.PauseAfterDailyReportResumedAt = oldSettings.PauseAfterDailyReportResumedAt;

                if (preserveLinkBrandState && oldSettings != null)
                {
                    userSettings.EReceiptLinkBrandId = oldSettings.EReceiptLinkBrandId;
                    userSettings.EReceiptLinkBrandVersion = oldSettings.EReceiptLinkBrandVersion;
                    userSettings.EReceiptLinkBrandHash = oldSettings.EReceiptLinkBrandHash;
                }

                if (preservePaperless && oldPrinter != null && userSettings.PrinterConnectionDetails != null)
                    userSettings.PrinterConnectionDetails.DailyReportPaperless = oldPrinter.DailyReportPaperless;

                var changes = SettingsDiffer.Diff(oldSettings, oldPrinter, userSettings, userSettings.PrinterConnectionDetails);
                var effectiveOrigin = oldSettings == null ? SettingsChangeOrigin.Initial : origin;

                // Validation runs on a first save or when anything other than StartFiscalization
                // changed. For example, toggling only StartFiscalization skips the remote checks.
                // A failed check throws with the errors joined by spaces, before anything is
                // written.
                if (validateConfiguration && (oldSettings == null || changes.Any(c => c.Property != "StartFiscalization")))
                {
                    var check = await CheckLinkConfigurationAsync(userSettings, ct);
                    if (!check.IsValid)
                        throw new InvalidOperationException(string.Join(" ", check.Errors));
                    foreach (var warning in check.Warnings)
                        _log.LogWarning("Konfiguracja linku: {Reason}", warning);
                }

                // The incoming Id is overwritten with the stored row's Id, so a save always
                // updates the lowest-Id row rather than adding a second one.
                if (existingId.HasValue)
                {
                    var id = existingId.Value;
                    userSettings.Id = id;
                    db.FiscalUserSettings.Update(userSettings);
                }
                else
                {
                    // Id is reset to 0 before Add so a stale Id from the caller's object is not
                    // used for the new row.
                    userSettings.Id = 0;
                    db.FiscalUserSettings.Add(userSettings);
                }

                if (existingPrinterId.HasValue)
                {
                    var id = existingPrinterId.Value;
                    // This expects PrinterConnectionDetails to be set; clones from
                    // GetFiscalUserSettings always carry one.
                    userSettings.PrinterConnectionDetails!.Id = id;
                    db.PrinterConnectionDetails.Update(userSettings.PrinterConnectionDetails!);
                }
                else
                {
                    userSettings.PrinterConnectionDetails!.Id = 0;
                    db.PrinterConnectionDetails.Add(userSettings.PrinterConnectionDetails!);
                }

                // When BuildEntry returns null the settings are still saved, and the result
                // becomes SavedWithoutHistory.
                var entry = _history.BuildEntry(changes, userSettings, userSettings.PrinterConnectionDetails, effectiveOrigin, restoredFromId, restoredFromChangedAt);
                if (entry != null)
                    db.SettingsHistory.Add(entry);

                // One SaveChanges writes the settings row, the printer row and the history entry
                // together.
                await db.SaveChangesAsync(ct);
                result = entry != null ? SettingsSaveResult.Saved : SettingsSaveResult.SavedWithoutHistory;

                // The cache holds its own clone so that later edits to the caller's object do not
                // leak into it; the connector is reattached to the clone.
                _userSettings = userSettings.CloneByJson()!;
                _userSettings.PrinterConnectionDetails!.SetPrinterConnector(_printerLogger);
            }

            // History is trimmed only after an entry was added; a trim failure is logged rather
            // than thrown because the settings are already stored.
            if (result == SettingsSaveResult.Saved)
            {
                try { await _history.TrimAsync(ct); }
                catch (Exception ex) { _log.LogWarning(ex, "Nie udało się przyciąć historii ustawień."); }
            }

            // Because && binds tighter than ||, the service is configured when a token is present,
            // or when there is no ERP provider and the API is disabled. An empty token with an ERP
            // provider set leaves the service as it was.
            if (!string.IsNullOrWhiteSpace(userSettings.TokenAPI) ||
                userSettings.ErpProvider == ErpProviderType.None && !userSettings.ApiEnabled)
            {
                _apiServiceFactory.GetApiService(userSettings.ApplicationType)
                    .SetApiDetails(userSettings.TokenAPI, userSettings.ApiLimitPerMinute, "EParagon", userSettings.ApiBaseUrl);
            }

            _requestLimiter?.Configure(userSettings);

            try { SettingsSaved?.Invoke(); } catch { }
            return result;
        }
    }
}
