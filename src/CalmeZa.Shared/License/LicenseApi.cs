/*
 * Checks a license key against a remote license server and answers whether given modules are
 * licensed. GetFullLicenseInfo stores the server's LicenseResponse in the instance. On Windows the
 * constructor first loads an encrypted copy from the local app-data folder, so IsLicenseValid,
 * IsLicenseValidForAnyModule, ModuleExist and the read-only properties can still answer from cache
 * when the server fails. CheckLicenseAsync is separate: it queries the server on each call and
 * returns a LicenseCheckResult without touching the stored response. Both paths apply the same
 * rule: status Trial or Active, now no later than ValidTo plus a three-day grace, and a license
 * module name that maps through ModuleToName.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace CalmeZa.Shared.License
{
    public class LicenseApi
    {
        /// <summary>
        /// Okres karencji: licencja jest uznawana za ważną jeszcze przez 3 dni po ValidTo.
        /// </summary>
        private const int GraceDaysAfterValidTo = 3;

        // Przechowuje odpowiedź serwera licencyjnego.
        // File-backed: cache jest zapisywany DPAPI do %LOCALAPPDATA% i ładowany w konstruktorze na Windows.
        private LicenseResponse? _licenseResponse { get; set; }

        /// <summary>
        /// Each accessor returns an empty or null value until a response is loaded from cache or
        /// server; Modules then returns a new empty set, so adding to it changes nothing stored.
        /// </summary>
        public string Message => _licenseResponse?.Message ?? "";
        public HashSet<string> Modules => _licenseResponse?.Modules ?? new HashSet<string>();
        public DateTimeOffset? ValidTo => _licenseResponse?.ValidTo;
        public string? LicenseeName => _licenseResponse?.Name;
        public StatusEnum? LicenseStatus => _licenseResponse?.Status;

        /// <summary>
        /// True gdy bieżąca odpowiedź licencji pochodzi z pliku cache zamiast z serwera.
        /// </summary>
        public bool UsingCachedResponse { get; private set; }

        /// <summary>
        /// Starts true, so before any successful GetFullLicenseInfo call the server counts as
        /// failed; only a parsed server response sets it false.
        /// </summary>
        public bool ServerFailed { get; set; } = true;

        /// <summary>
        /// Turns the file cache on by default; the other constructor still turns it off outside
        /// Windows.
        /// </summary>
        public LicenseApi(IHttpClientFactory httpClientFactory, ILogger<LicenseApi> logger)
            : this(httpClientFactory, logger, useFileCache: true)
        {
        }

        /// <summary>
        /// Konstruktor z możliwością wyłączenia file-caching'u.
        /// </summary>
        public LicenseApi(IHttpClientFactory httpClientFactory, ILogger<LicenseApi> logger, bool useFileCache)
        {
            _httpClientFactory = httpClientFactory;
            _logger = logger;
            // File-cache (cache.dat / DPAPI) działa tylko na Windows.
            // Na innych platformach pomijamy całkowicie ładowanie i zapis pliku.
            _useFileCache = useFileCache && OperatingSystem.IsWindows();
            // Loading here makes a cached response available before any server call; _logger is
            // assigned above because LoadCache logs through it.
            if (_useFileCache)
                LoadCache();
        }

        /// <summary>
        /// Base address for both query methods, which send relative "check?..." requests; the
        /// trailing slash makes that resolve under this path instead of replacing its last segment.
        /// </summary>
        private readonly string licenseApiUrl = "https://panel.license-server.example/api/license/";

        private readonly IHttpClientFactory _httpClientFactory;
        private readonly ILogger<LicenseApi> _logger;
        private readonly bool _useFileCache;

        // --- File-backed license cache (DPAPI) ---

        private static readonly string _appName = Assembly.GetEntryAssembly()?.GetName().Name ?? "CalmeZa";
        /// <summary>
        /// The cache lives in a local app-data folder named after the entry assembly, or CalmeZa
        /// when there is no entry assembly.
        /// </summary>
        private static readonly string _appDataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), _appName);
        /// <summary>
        /// Shared by LoadCache and SaveCache; a leftover file with ".tmp" appended comes from
        /// TryWriteCacheAtomic.
        /// </summary>
        private static readonly string _stateFile = Path.Combine(_appDataDir, "cache.dat");

        /// <summary>
        /// Passed to both Protect and Unprotect; data protected with different bytes cannot be
        /// unprotected, so changing this makes existing cache files fail to load and the app then
        /// needs the server.
        /// </summary>
        private static readonly byte[] _entropy = new byte[]
        {
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
        };

        /// <summary>
        /// A missing or empty file leaves the response null without logging; a read, decrypt or
        /// parse failure is logged and also leaves it null, so the validity checks return false
        /// until the server answers.
        /// </summary>
        private void LoadCache()
        {
            if (!File.Exists(_stateFile)) return;
            try
            {
                byte[] buffer = File.ReadAllBytes(_stateFile);
                if (buffer.Length == 0) return;

                // ProtectedData (DPAPI) jest dostępne tylko na Windows.
                if (!OperatingSystem.IsWindows()) return;

                // LocalMachine scope ties the ciphertext to this computer rather than to one user,
                // so a cache.dat copied from another machine fails here and lands in the catch.
                byte[] decrypted = ProtectedData.Unprotect(buffer, _entropy, DataProtectionScope.LocalMachine);
                string json = Encoding.UTF8.GetString(decrypted);

                _licenseResponse = JsonSerializer.Deserialize<LicenseResponse>(json);
                if (_licenseResponse != null)
                {
                    // Set before the sanity check below so that a rejection can reset it.
                    UsingCachedResponse = true;
                    // A cached ValidTo more than ten years ahead discards the whole cached
                    // response, not just that field.
                    if (_licenseResponse.ValidTo > DateTimeOffset.UtcNow.AddYears(10))
                    {
                        _logger.LogWarning("License cache: ValidTo z odległej przyszłości — odrzucam cache.");
                        _licenseResponse = null;
                        UsingCachedResponse = false;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(
                    ex,
                    "Nie mogę wczytać cache licencji z {Path}: {Error}. Wymagane pomyślne sprawdzenie licencji z serwera.",
                    _stateFile,
                    ex.Message);
                // UsingCachedResponse is left as is; when called from the constructor it is still
                // false.
                _licenseResponse = null;
            }
        }

        /// <summary>
        /// Runs only after a successful server response. It writes the current response encrypted;
        /// a failed write is logged and the fresh in-memory response stays in use.
        /// </summary>
        private void SaveCache()
        {
            // Bez file-cache (np. poza Windows) nie piszemy pliku cache.
            if (!_useFileCache) return;
            if (_licenseResponse == null) return;
            // DPAPI jest Windows-only — na innych platformach po prostu nie cache'ujemy.
            if (!OperatingSystem.IsWindows()) return;
            try
            {
                string json = JsonSerializer.Serialize(_licenseResponse);
                byte[] raw = Encoding.UTF8.GetBytes(json);
                byte[] encrypted = ProtectedData.Protect(raw, _entropy, DataProtectionScope.LocalMachine);
                TryWriteCacheAtomic(_stateFile, encrypted);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Nie mogę zapisać cache licencji w {Path}: {Error}.", _stateFile, ex.Message);
            }
        }

        /// <summary>
        /// Writes a sibling ".tmp" file and then moves it over the target, so an interrupted write
        /// leaves the previous cache.dat intact instead of a truncated file that would fail
        /// decryption.
        /// </summary>
        private static void TryWriteCacheAtomic(string targetPath, byte[] data)
        {
            string? dir = Path.GetDirectoryName(targetPath);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            string tempPath = targetPath + ".tmp";
            try
            {
                // A temp file left by an earlier failed write is removed if possible; errors are
                // ignored because WriteAllBytes below overwrites an existing file anyway.
                if (File.Exists(tempPath))
                    File.Delete(tempPath);
            }
            catch
            {
            }

            File.WriteAllBytes(tempPath, data);
            File.Move(tempPath, targetPath, overwrite: true);
        }

        /// <summary>
        /// On success it replaces the stored response, clears UsingCachedResponse and saves the
        /// cache. On any failure it only sets ServerFailed and keeps whatever response, possibly
        /// cached, was held before. An empty key throws before the try, so that exception reaches
        /// the caller.
        /// </summary>
        public async Task GetFullLicenseInfo(string licenseKey, string appVersion, string appType)
        {
            if (string.IsNullOrEmpty(licenseKey))
                throw new Exception("Brak Klucza licencyjnego przy sprawdzaniu licencji!");

            // Each call takes a new client from the factory and sets BaseAddress before its first
            // request, which HttpClient requires.
            var _httpClient = _httpClientFactory.CreateClient();
            _httpClient.BaseAddress = new Uri(licenseApiUrl);

            try
            {
                HttpResponseMessage response = await _httpClient.GetAsync($"check?licenseKey={Uri.EscapeDataString(licenseKey)}&appVersion={Uri.EscapeDataString(appVersion ?? "")}&appType={Uri.EscapeDataString(appType ?? "")}");

                // A 404 is not a failure here: its body is parsed as a license response like a
                // success body. Any other non-success code keeps the previous state.
                if (response.StatusCode != System.Net.HttpStatusCode.NotFound && !response.IsSuccessStatusCode)
                {
                    ServerFailed = true;
                    return;
                }

                string result = await response.Content.ReadAsStringAsync();
                var options = new JsonSerializerOptions();
                var licenseResponse = JsonSerializer.Deserialize<LicenseResponse>(result, options);
                // A literal JSON null yields null here; malformed JSON throws instead and is
                // handled by the catch.
                if (licenseResponse == null)
                {
                    ServerFailed = true;
                    return;
                }

                // Stored before SaveCache because SaveCache serializes _licenseResponse, not this
                // local.
                _licenseResponse = licenseResponse;
                ServerFailed = false;
                UsingCachedResponse = false;
                SaveCache();
            }
            catch (Exception ex)
            {
                // Transport errors, timeouts and parse errors all end here, leaving the held
                // response untouched.
                _logger.LogError($"Nie mogę pobrać informacji o licencji... {ex}");
                ServerFailed = true;
            }
        }

        /// <summary>
        /// Sprawdzenie bezstanowe: każde wywołanie pobiera bieżący stan licencji z serwera
        /// bez korzystania z zapamiętanej odpowiedzi.
        /// </summary>
        public async Task<LicenseCheckResult> CheckLicenseAsync(string licenseKey, ModulesEnum[] requiredModules, string appVersion, string appType, System.Threading.CancellationToken ct = default)
        {
            // An empty key throws ArgumentException to the caller. Everything after this turns
            // errors into an invalid result instead of throwing.
            if (string.IsNullOrEmpty(licenseKey))
                throw new ArgumentException("LicenseKey wymagany.", nameof(licenseKey));

            LicenseResponse? response = null;
            bool serverReachable = false;
            string clientErrorMessage = "";

            try
            {
                var httpClient = _httpClientFactory.CreateClient();
                httpClient.BaseAddress = new Uri(licenseApiUrl);
                var url = $"check?licenseKey={Uri.EscapeDataString(licenseKey)}&appVersion={Uri.EscapeDataString(appVersion)}&appType={Uri.EscapeDataString(appType)}";
                var resp = await httpClient.GetAsync(url, ct);
                // Treats 404 as reachable and parses its body, as GetFullLicenseInfo does; any
                // other status records only its HTTP code for the message.
                if (resp.StatusCode == System.Net.HttpStatusCode.NotFound || resp.IsSuccessStatusCode)
                {
                    serverReachable = true;
                    var json = await resp.Content.ReadAsStringAsync(ct);
                    response = JsonSerializer.Deserialize<LicenseResponse>(json);
                }
                else
                {
                    clientErrorMessage = $"HTTP {(int)resp.StatusCode}";
                }
            }
            catch (Exception ex)
            {
                // Cancellation through ct also lands here, so a cancelled check returns an invalid
                // result instead of throwing.
                clientErrorMessage = ex.Message;
                _logger.LogWarning("Nie mogę pobrać licencji (stateless) z serwera: {Msg}", ex.Message);
            }

            // A parse error reaches this point with serverReachable already true, so it reports
            // the no-data message and the exception text only goes to the log. Transport and
            // non-404 errors report the connection message with the recorded error.
            if (response is null)
            {
                return new LicenseCheckResult(
                    IsValid: false,
                    Status: null,
                    ValidTo: null,
                    Modules: new HashSet<string>(),
                    LicenseeName: null,
                    Message: serverReachable ? "Serwer nie zwrócił danych licencji." : $"Brak połączenia z serwerem licencji: {clientErrorMessage}",
                    ServerReachable: serverReachable
                );
            }

            var statusOk = response.Status is StatusEnum.Trial or StatusEnum.Active;
            // Grace example: with ValidTo at noon UTC on some day, this stays true until noon UTC
            // three days later and turns false one tick after.
            var notExpired = DateTimeOffset.UtcNow <= response.ValidTo.AddDays(GraceDaysAfterValidTo);
            // True if any one required module maps to a name present in the license. License names
            // are upper-cased before the lookup. An empty requiredModules array makes this false,
            // so the result is invalid.
            var hasModule = requiredModules.Any(m =>
                ModuleToName.TryGetValue(m, out var names) &&
                response.Modules.Any(x => names.Contains(x.ToUpper())));

            var isValid = statusOk && notExpired && hasModule;
            // Reports only the first failing condition, checked in the order status, expiry,
            // module; when all pass it carries the server's own message, or an empty string if
            // that is null.
            var statusMsg = !statusOk
                ? $"Status licencji: {response.Status}. {response.Message}"
                : !notExpired
                    ? $"Licencja wygasła ({response.ValidTo:yyyy-MM-dd}). {response.Message}"
                    : !hasModule
                        ? $"Brak licencji dla wymaganego modułu. Aktywne moduły: {string.Join(", ", response.Modules)}"
                        : response.Message ?? "";

            // ServerReachable is true whenever a response was parsed, including one read from a
            // 404 body.
            return new LicenseCheckResult(
                isValid,
                response.Status,
                response.ValidTo,
                response.Modules ?? new HashSet<string>(),
                response.Name,
                statusMsg,
                ServerReachable: true
            );
        }

        /// <summary>
        /// Diagnostyczny log stanu licencji i źródła odpowiedzi (cache.dat vs serwer).
        /// Tryb DEBUG.
        /// </summary>
        [Conditional("DEBUG")]
        private void DebugLog(string scenario, params object[] args)
        {
            // Call sites compile only when DEBUG is defined. Values in args fill placeholders
            // written into scenario, which come before the fixed four in the template, so they are
            // placed first.
            var modulesText = _licenseResponse?.Modules is { Count: > 0 }
                ? string.Join(",", _licenseResponse.Modules)
                : "—";
            var validToText = _licenseResponse?.ValidTo.ToString("yyyy-MM-dd") ?? "—";
            var statusText = _licenseResponse?.Status.ToString() ?? "—";
            // When the server failed, a held response counts as coming from cache.dat, and no
            // response is reported as fail-closed; otherwise the response is the server's.
            var sourceText = ServerFailed
                ? (UsingCachedResponse ? "z keszu (cache.dat)" : "brak — fail-closed")
                : "świeża odpowiedź serwera";
            _logger.LogDebug(
                "[LIC-DEBUG] " + scenario + " | source={Source} | Status={Status} | ValidTo={ValidTo} | Modules={Modules}",
                args.Concat(new object[] { sourceText, statusText, validToText, modulesText }).ToArray());
        }

        public bool IsLicenseValid(ModulesEnum module)
        {
            // Same rules as CheckLicenseAsync, applied to the stored response, so the answer
            // reflects the last server reply or the loaded cache; with nothing stored it returns
            // false.
            if (_licenseResponse == null) return false;
            if (!new[] { StatusEnum.Trial, StatusEnum.Active }.Contains(_licenseResponse.Status)) return false;
            if (DateTimeOffset.UtcNow > _licenseResponse.ValidTo.AddDays(GraceDaysAfterValidTo)) return false;
            // Only a missing module rewrites the stored Message, so Message then names the modules
            // the license does cover; status and expiry failures leave the server's message
            // unchanged.
            if (!ModuleExist(module))
            {
                _licenseResponse.Message = $"Brak licencji dla {string.Join(", ", ModuleToName[module])}. Licencja aktywna dla: {string.Join(", ", Modules)}";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true as soon as one listed module is licensed. An empty array skips the loop and
        /// returns false with the generic missing-module message.
        /// </summary>
        public bool IsLicenseValidForAnyModule(ModulesEnum[] module)
        {
            if (_licenseResponse == null) return false;
            if (!new[] { StatusEnum.Trial, StatusEnum.Active }.Contains(_licenseResponse.Status)) return false;
            if (DateTimeOffset.UtcNow > _licenseResponse.ValidTo.AddDays(GraceDaysAfterValidTo)) return false;
            foreach (var m in module)
            {
                if (ModuleExist(m)) return true;
            }
            _licenseResponse.Message = $"Brak licencji dla wybranego modułu! Licencja aktywna dla: {string.Join(", ", Modules)}";
            return false;
        }

        public bool ModuleExist(ModulesEnum module)
        {
            // Compares upper-cased license names against the ModuleToName entry for this module;
            // with no stored response the null result becomes false.
            return _licenseResponse?.Modules.Any(x => ModuleToName[module].Contains(x.ToUpper())) ?? false;
        }

        public List<ModulesEnum>? UserModules
        {
            get
            {
                // Maps each license name back to the first ModuleToName entry whose set contains
                // it exactly, without upper-casing. Names with no entry become NULL and are
                // dropped, and duplicates are removed. A name listed under two keys yields only
                // the first key enumerated. Returns null when no response is held.
                return _licenseResponse?.Modules.Select(x => ModuleToName.FirstOrDefault(v => v.Value.Contains(x)).Value == null ? ModulesEnum.NULL : ModuleToName.FirstOrDefault(v => v.Value.Contains(x)).Key).Where(x => x != ModulesEnum.NULL).Distinct().ToList();
            }
        }

        /// <summary>
        /// Each module accepts any of several license names, and some names appear under more than
        /// one module, so one license name can satisfy several modules. This public static field is
        /// shared by all instances.
        /// </summary>
        public static Dictionary<ModulesEnum, HashSet<string>> ModuleToName = new Dictionary<ModulesEnum, HashSet<string>>
        {
            { ModulesEnum.SubiektLite, new HashSet<string>() { "ABCONNECT_SGT_SELLASIST_LITE", "ABCONNECT_SGT_BASELINKER_LITE" } },
            { ModulesEnum.SubiektFull, new HashSet<string>() { "ABCONNECT_SGT_SELLASIST_FULL", "ABCONNECT_SGT_BASELINKER_FULL", "ABCONNECT_SNX_BL", "ABCONNECT_SNX_SELLASIST", "ABCONNECT_SNX_SELLASIST_FULL", "ABCONNECT_SNX_BL_FULL" } },
            { ModulesEnum.BeldarelFiscalClassic, new HashSet<string> { "FISCAL_SELLASIST", "FISCAL_APILO" } },
            { ModulesEnum.FenteBexEparagon, new HashSet<string> { "EPARAGON_SELLASIST", "EPARAGON_APILO", "EPARAGON_BL" } },
            { ModulesEnum.BeldarelFiscalServer, new HashSet<string> { "IF_SERVER" } },
            { ModulesEnum.PrintoutGenerator, new HashSet<string> { "PRINT_GEN","PRINT_GEN_VPS" } },
            { ModulesEnum.ABStats, new HashSet<string> { "AB_STATS" } },
            { ModulesEnum.ABWMS, new HashSet<string> { "AB_WMS" } },
            { ModulesEnum.NexoInterCompany, new HashSet<string> { "ABCONNECT_SNX_SELLASIST_FULL", "ABCONNECT_SNX_BL_FULL" } }
        };
    }

    /// <summary>
    /// Wynik bezstanowego sprawdzenia licencji.
    /// </summary>
    public sealed record LicenseCheckResult
    {
        /// <summary>
        /// Lets callers build the result like a positional record; CheckLicenseAsync passes named
        /// arguments to it.
        /// </summary>
        public LicenseCheckResult(bool IsValid, StatusEnum? Status, DateTimeOffset? ValidTo, HashSet<string> Modules, string? LicenseeName, string Message, bool ServerReachable)
        {
            this.IsValid = IsValid;
            this.Status = Status;
            this.ValidTo = ValidTo;
            this.Modules = Modules;
            this.LicenseeName = LicenseeName;
            this.Message = Message;
            this.ServerReachable = ServerReachable;
        }

        public bool IsValid { get; init; }

        public StatusEnum? Status { get; init; }

        public DateTimeOffset? ValidTo { get; init; }

        public HashSet<string> Modules { get; init; }

        public string? LicenseeName { get; init; }

        public string Message { get; init; }

        public bool ServerReachable { get; init; }

        /// <summary>
        /// Outputs follow the constructor's parameter order, so tuple-style deconstruction lines up
        /// with construction.
        /// </summary>
        public void Deconstruct(out bool IsValid, out StatusEnum? Status, out DateTimeOffset? ValidTo, out HashSet<string> Modules, out string? LicenseeName, out string Message, out bool ServerReachable)
        {
            IsValid = this.IsValid;
            Status = this.Status;
            ValidTo = this.ValidTo;
            Modules = this.Modules;
            LicenseeName = this.LicenseeName;
            Message = this.Message;
            ServerReachable = this.ServerReachable;
        }
    }
}
