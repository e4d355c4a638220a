/*
 * Asks a version server for a record about a named application, compares it with the running
 * assembly's version and keeps the outcome in public properties. CheckForUpdates must run first.
 * It sets CurrentVersionInfo, DownloadUrl, ForceUpdate and IsUpdateAvailable, and OpenDownloadPage
 * later reads DownloadUrl and hands it to the operating system shell. A failed check is logged and
 * returns false, leaving the properties from the last successful check in place.
 */
using System.Diagnostics;
using FenteBex.MAUI.Shared.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Net.Http.Json;
using System.Reflection;

namespace FenteBex.MAUI.Shared.Services;

/// <summary>
/// Serwis do sprawdzania aktualizacji aplikacji
/// </summary>
public class VersionCheckService
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<VersionCheckService> _logger;

    private const string VersionApiUrl = "https://panel.updates.example/api/version/";

    /// <summary>Klucz appsettings z adresem serwera wersji (domyślnie <see cref="VersionApiUrl"/>).</summary>
    public const string VersionApiUrlConfigKey = "VersionCheck:ApiUrl";

    /// <summary>
    /// Always ends in exactly one slash, so the application name can be appended directly.
    /// </summary>
    private readonly string _versionApiUrl;
    
    public VersionResponse? CurrentVersionInfo { get; private set; }
    public bool IsUpdateAvailable { get; private set; }
    public bool ForceUpdate { get; private set; }
    public string? DownloadUrl { get; private set; }

    public VersionCheckService(IHttpClientFactory httpClientFactory, ILogger<VersionCheckService> logger,
        IConfiguration? configuration = null)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
        _versionApiUrl = configuration?[VersionApiUrlConfigKey] is { Length: > 0 } url
            ? url.TrimEnd('/') + "/"
            : VersionApiUrl;
    }

    /// <summary>
    /// Sprawdza czy dostępna jest nowa wersja aplikacji
    /// </summary>
    /// <param name="applicationName">Nazwa aplikacji do sprawdzenia</param>
    /// <param name="useBeta">Czy używać wersji beta</param>
    /// <returns>True jeśli dostępna jest aktualizacja</returns>
    public async Task<bool> CheckForUpdates(string applicationName, bool useBeta = false)
    {
        try
        {
            var currentVersion = GetCurrentVersion();
            var versionApiUrl = $"{_versionApiUrl}{applicationName}";
            
            var httpClient = _httpClientFactory.CreateClient();
            var response = await httpClient.GetFromJsonAsync<VersionResponse>(versionApiUrl);
            
            if (response == null)
            {
                _logger.LogWarning("Nie udało się pobrać informacji o wersji dla aplikacji: {AppName}", applicationName);
                return false;
            }

            CurrentVersionInfo = response;
            
            // Wybierz wersję na podstawie parametru useBeta
            var latestVersion = useBeta ? response.VersionBeta : response.Version;
            // The download address follows the same beta choice as the compared version, so the
            // page opened later matches that version.
            DownloadUrl = useBeta ? response.DlPathBeta : response.DlPath;
            
            ForceUpdate = response.ForceUpdate;
            
            // Porównaj wersje
            IsUpdateAvailable = CompareVersions(currentVersion, latestVersion);
            
            if (IsUpdateAvailable)
            {
                _logger.LogInformation("Dostępna nowa wersja: {LatestVersion} (aktualna: {CurrentVersion}). Wymuszona aktualizacja: {ForceUpdate}", 
                    latestVersion, currentVersion, ForceUpdate);
            }
            else
            {
                _logger.LogInformation("Aplikacja jest aktualna (wersja: {CurrentVersion})", currentVersion);
            }

            // Every successful fetch overwrites all four properties, so a later non-beta check
            // replaces the results of a beta one.
            return IsUpdateAvailable;
        }
        catch (Exception ex)
        {
            // Network, HTTP status and JSON errors all end here and read as "no update".
            _logger.LogError(ex, "Błąd podczas sprawdzania wersji aplikacji");
            return false;
        }
    }

    /// <summary>
    /// Pobiera aktualną wersję aplikacji
    /// </summary>
    private static string GetCurrentVersion()
    {
        // Assembly.GetExecutingAssembly returns the assembly that contains this class, so its
        // version is what gets compared.
        var assembly = Assembly.GetExecutingAssembly();
        var version = assembly.GetName().Version;
        return version?.ToString() ?? "0.0.0.0";
    }

    /// <summary>
    /// Porównuje wersje - zwraca true jeśli latestVersion > currentVersion
    /// </summary>
    private static bool CompareVersions(string currentVersion, string latestVersion)
    {
        // Version.Parse compares part by part, so "1.10.0" is newer than "1.9.0". A string it
        // cannot parse, such as "2.0-beta", or a null server version falls to the catch. There,
        // ordinal comparison ranks "1.10" below "1.9", and a null latest version never wins.
        try
        {
            var current = System.Version.Parse(currentVersion);
            var latest = System.Version.Parse(latestVersion);
            
            return latest > current;
        }
        catch
        {
            // Fallback - porównanie alfabetyczne
            return string.Compare(latestVersion, currentVersion, StringComparison.OrdinalIgnoreCase) > 0;
        }
    }

    /// <summary>
    /// Otwiera stronę pobierania aktualizacji w przeglądarce domyślnej
    /// </summary>
    public async Task<bool> OpenDownloadPage()
    {
        // DownloadUrl stays null until a check succeeds, so calling this first opens nothing.
        if (string.IsNullOrEmpty(DownloadUrl))
        {
            _logger.LogWarning("Brak adresu URL do pobrania aktualizacji");
            return false;
        }

        try
        {
            // Otwórz stronę pobierania w przeglądarce domyślnej
            var processStartInfo = new ProcessStartInfo
            {
                FileName = DownloadUrl,
                UseShellExecute = true
            };
            
            // With UseShellExecute the shell opens the URL with its default handler. True means
            // only that the start call did not throw.
            Process.Start(processStartInfo);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Błąd podczas otwierania strony pobierania aktualizacji");
            return false;
        }
    }
}
