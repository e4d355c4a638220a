using System;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using FenteBex.Guard.Models;

namespace FenteBex.Guard.Services;

/// <summary>
/// Serwer wersji: <c>GET {UpdateCheckBaseUrl}{nazwa aplikacji}</c> → JSON jak
/// VersionResponse aplikacji (Application, Version, DlPath, VersionBeta, DlPathBeta, ForceUpdate).
/// Adres bazowy: guard.config.json <c>UpdateCheckBaseUrl</c>, domyślnie <see cref="AppState.UpdateCheckBaseUrl"/>.
/// </summary>
public static class UpdateClient
{
    /// <summary>
    /// One client is shared by all checks, and the 30-second timeout covers each whole version
    /// request.
    /// </summary>
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Binding is case-insensitive, so keys like "version" or "dlPath" fill the PascalCase
    /// properties.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    internal sealed class VersionResponse
    {
        public string Application { get; set; } = "";
        public string Version { get; set; } = "";
        public string DlPath { get; set; } = "";
        public string VersionBeta { get; set; } = "";
        public string DlPathBeta { get; set; } = "";
        public bool ForceUpdate { get; set; }
    }

    public static async Task<UpdateCheckResult> CheckAsync(bool useBeta, CancellationToken ct = default)
    {
        var result = new UpdateCheckResult { CurrentVersion = ReadCurrentServiceVersion() };
        try
        {
            var info = await FetchAsync(AppState.UpdateAppName, ct).ConfigureAwait(false);
            // A JSON null overrides the property initializer, hence the fallback to an empty
            // string, which IsNewer treats as no update.
            result.LatestVersion = (useBeta ? info.VersionBeta : info.Version) ?? "";
            result.DownloadUrl = (useBeta ? info.DlPathBeta : info.DlPath) ?? "";
            result.ForceUpdate = info.ForceUpdate;
            result.UpdateAvailable = IsNewer(result.LatestVersion, result.CurrentVersion);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            // A HttpClient timeout also ends here as a message: it throws a cancellation exception
            // while ct is not cancelled.
            result.ErrorMessage = "Nie udało się sprawdzić aktualizacji: " + ex.Message;
        }
        return result;
    }

    internal static async Task<VersionResponse> FetchAsync(string appName, CancellationToken ct)
    {
        var baseUrl = GuardConfig.Load(AppState.GuardConfigPath).UpdateCheckBaseUrl;
        if (string.IsNullOrWhiteSpace(baseUrl)) baseUrl = AppState.UpdateCheckBaseUrl;
        // The app name is appended as the last path segment; without the slash it would be glued
        // onto the base's final segment.
        if (!baseUrl.EndsWith('/')) baseUrl += "/";

        using var resp = await _http.GetAsync(baseUrl + appName, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException($"serwer wersji odpowiedział {(int)resp.StatusCode}");
        var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        // Deserialize yields null for a body that is a literal JSON null.
        return JsonSerializer.Deserialize<VersionResponse>(json, JsonOpts)
               ?? throw new JsonException("pusta odpowiedź serwera wersji");
    }

    /// <summary>
    /// True gdy <paramref name="latest"/> jest nowsza. Nieczytelna wersja bieżąca (np. "brak")
    /// przy czytelnej najnowszej = aktualizacja dostępna; nieczytelna najnowsza = brak.
    /// </summary>
    public static bool IsNewer(string? latest, string? current)
    {
        // Comparison is numeric, so "1.10.0" is newer than "1.9.2"; a single-number string like
        // "5" does not parse.
        if (!Version.TryParse(latest?.Trim(), out var l)) return false;
        if (!Version.TryParse(current?.Trim(), out var c)) return true;
        return l > c;
    }

    /// <summary>Wersja aplikacji z <c>ExeDir/FenteBex.MAUI.Shared.dll</c>; "brak" gdy pliku nie ma.</summary>
    public static string ReadCurrentServiceVersion()
    {
        // Any read failure, such as a file that is not an assembly, yields "brak", which IsNewer
        // reports as update available.
        try
        {
            var dll = Path.Combine(AppState.ExeDir, AppState.VersionProbeDllFileName);
            if (!File.Exists(dll)) return "brak";
            return AssemblyName.GetAssemblyName(dll).Version?.ToString() ?? "brak";
        }
        catch { return "brak"; }
    }
}
