using System.Net.Sockets;
using Microsoft.Extensions.Configuration;
using FenteBex.Printers;
using FenteBex.Printers.Models;

namespace FenteBex.MAUI.Shared.Services;

/// <summary>Адреса серверов eParagon: основной и резервный (резерв настраивается в конфиге).</summary>
public static class EparagonServers
{
    /// <summary>Production — основной сервер.</summary>
    public const string MainBaseUrl = "https://epar.welviro.pl";
    /// <summary>Резерв по умолчанию, если в конфиге нет значения.</summary>
    public const string DefaultBackupBaseUrl = "https://epar2.welviro.pl";
    /// <summary>
    /// Configuration key for the backup base URL; absent means DefaultBackupBaseUrl is used, "off"
    /// disables it.
    /// </summary>
    public const string BackupConfigKey = "EparagonServers:BackupBaseUrl";
    /// <summary>Configuration key for the main base URL; absent means MainBaseUrl.</summary>
    public const string MainConfigKey = "EparagonServers:MainBaseUrl";

    public static string PrinterUrl(string baseUrl, string licenseHash) =>
        $"{baseUrl}/api/printer/{licenseHash}";

    public static string WebSocketUrl(string baseUrl)
    {
        var uri = new Uri(baseUrl);
        var scheme = uri.Scheme == Uri.UriSchemeHttps ? "wss" : "ws";
        return $"{scheme}://{uri.Authority}/ws";
    }

    /// <summary>Null — резерв отключён («off»/пусто) либо значение невалидно (<paramref name="invalid"/>=true).</summary>
    public static string? NormalizeBaseUrl(string? raw, bool allowAnyHost, out bool invalid, bool allowMainServer = false)
    {
        invalid = false;
        var value = raw?.Trim();
        // "off" or blank disables the backup without marking the value invalid.
        if (string.IsNullOrEmpty(value) || value.Equals("off", StringComparison.OrdinalIgnoreCase))
            return null;
        // Accepted: absolute https (http only with allowAnyHost or on this machine), no path, query
        // or user info, and unless allowAnyHost a host under the domain other than the main one, or
        // this machine (loopback).
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps && !((allowAnyHost || uri.IsLoopback) && uri.Scheme == Uri.UriSchemeHttp)
            || string.IsNullOrEmpty(uri.Host)
            || uri.AbsolutePath != "/" && uri.AbsolutePath != ""
            || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.UserInfo)
            || (!allowAnyHost && !uri.IsLoopback && !IsWelviRoHost(uri.Host)
                && !(allowMainServer && uri.Host.Equals(new Uri(MainBaseUrl).Host, StringComparison.OrdinalIgnoreCase))))
        {
            invalid = true;
            return null;
        }
        return $"{uri.Scheme}://{uri.Authority}".ToLowerInvariant();
    }

    /// <summary>
    /// The main host itself is excluded, so the backup cannot point at the primary unless
    /// allowMainServer is passed.
    /// </summary>
    private static bool IsWelviRoHost(string host) =>
        host.EndsWith(".welviro.pl", StringComparison.OrdinalIgnoreCase)
        && !host.Equals(new Uri(MainBaseUrl).Host, StringComparison.OrdinalIgnoreCase);
}

/// <summary>Данные из конфига (нормализованный базовый URL резерва).</summary>
public sealed class EparagonServerOptions
{
    public string MainBaseUrl { get; init; } = EparagonServers.MainBaseUrl;
    public string? BackupBaseUrl { get; init; }
    public bool ConfiguredValueInvalid { get; init; }

    public static EparagonServerOptions FromConfiguration(IConfiguration configuration, bool allowAnyHost)
    {
        // A missing key falls back to the default backup; an explicit invalid value yields null
        // plus the invalid flag, not the default.
        var backup = EparagonServers.NormalizeBaseUrl(
            configuration[EparagonServers.BackupConfigKey] ?? EparagonServers.DefaultBackupBaseUrl,
            allowAnyHost, out var invalid);
        var main = configuration[EparagonServers.MainConfigKey] is { Length: > 0 } configuredMain
            ? configuredMain.Trim().TrimEnd('/')
            : EparagonServers.MainBaseUrl;
        return new EparagonServerOptions { MainBaseUrl = main, BackupBaseUrl = backup, ConfiguredValueInvalid = invalid };
    }
}

/// <summary>
/// Маршрутизация трафика eParagon на резервный сервер (opt-in).
/// </summary>
public static class EparagonBackupRouting
{
    public static string? ResolveForReceipt(
        bool useBackupServer, EparagonServerOptions options, PrinterConnectionDetails printer,
        Receipt receipt, string? licenseKey)
    {
        // Backup routing applies only to Elzab printers with eParagon active, a non-bypassed
        // receipt and a license key; otherwise null means use the default route.
        if (!useBackupServer || options.BackupBaseUrl == null
            || printer.PrinterProtocol != PrinterProtocol.ELZAB || !printer.eParagonActive
            || receipt.BypassEParagon || string.IsNullOrWhiteSpace(licenseKey))
            return null;
        return EparagonServers.PrinterUrl(options.BackupBaseUrl, FiscalTools.GetLicenseHash(licenseKey));
    }

    public static bool ShouldListenOnBackup(FiscalUserSettings settings, EparagonServerOptions options) =>
        settings.EparagonUseBackupServer && options.BackupBaseUrl != null
        && settings.PrinterConnectionDetails?.PrinterProtocol == PrinterProtocol.ELZAB
        && settings.PrinterConnectionDetails.eParagonActive;

    /// <summary>
    /// Without a license key the main server is used even when backup listening is enabled.
    /// </summary>
    public static string ResolvePrinterDefaultBaseUrl(FiscalUserSettings settings, EparagonServerOptions options) =>
        ShouldListenOnBackup(settings, options) && !string.IsNullOrWhiteSpace(settings.LicenseKey)
            ? options.BackupBaseUrl!
            : options.MainBaseUrl;

    public static string ResolvePrinterDefaultServer(FiscalUserSettings settings, EparagonServerOptions options) =>
        EparagonServers.PrinterUrl(ResolvePrinterDefaultBaseUrl(settings, options),
            FiscalTools.GetLicenseHash(settings.LicenseKey));
}

/// <summary>Whether a failure to connect means "this host does not exist" (DNS) rather than a transient network glitch.</summary>
internal static class SocketErrors
{
    internal static SocketError? FindSocketError(Exception ex)
    {
        // Walks the InnerException chain because socket errors usually arrive wrapped in
        // higher-level exceptions.
        for (var e = ex; e != null; e = e.InnerException)
            if (e is SocketException se) return se.SocketErrorCode;
        return null;
    }

    /// <summary>
    /// These codes are DNS resolution failures, treated as "host does not exist" rather than a
    /// transient error.
    /// </summary>
    internal static bool IsHostNotFound(Exception ex) =>
        FindSocketError(ex) is SocketError.HostNotFound or SocketError.NoData or SocketError.TryAgain;
}

/// <summary>
/// Duplicate protection for e-paragon deliveries across servers (primary + backup).
/// Kept in memory for <see cref="Keep"/>.
/// </summary>
public sealed class EparagonDeliveryDeduplicator
{
    public static readonly TimeSpan Keep = TimeSpan.FromHours(24);
    /// <summary>Hard ceiling on tracked keys; above it stale entries are pruned first, then the oldest ones.</summary>
    internal const int MaxEntries = 10_000;
    private readonly TimeProvider _time;
    private readonly Dictionary<string, DateTimeOffset> _processed;
    private readonly object _lock;

    public EparagonDeliveryDeduplicator(TimeProvider time)
    {
        _time = time;
        _processed = new Dictionary<string, DateTimeOffset>();
        _lock = new object();
    }

    /// <summary>
    /// Entries older than Keep count as not processed even before they are pruned.
    /// </summary>
    public bool WasProcessed(string key)
    {
        lock (_lock)
            return _processed.TryGetValue(key, out var at) && _time.GetUtcNow() - at < Keep;
    }

    public void MarkProcessed(string key)
    {
        lock (_lock)
        {
            var now = _time.GetUtcNow();
            // Prune on write rather than by timer, so memory does not grow with uptime.
            if (_processed.Count >= MaxEntries)
            {
                foreach (var stale in _processed.Where(kv => now - kv.Value >= Keep).Select(kv => kv.Key).ToList())
                    _processed.Remove(stale);
                if (_processed.Count >= MaxEntries)
                    foreach (var oldest in _processed.OrderBy(kv => kv.Value).Take(_processed.Count - MaxEntries + 1).Select(kv => kv.Key).ToList())
                        _processed.Remove(oldest);
            }
            // Re-marking an existing key refreshes its timestamp and restarts its 24-hour window.
            _processed[key] = now;
        }
    }
}
