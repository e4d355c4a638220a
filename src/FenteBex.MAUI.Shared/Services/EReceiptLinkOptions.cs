using Microsoft.Extensions.Logging;

namespace FenteBex.MAUI.Shared.Services;

/// <summary>Adresy serwera linków e‑paragonów (sekcja "eReceiptLink" ustawień).</summary>
public sealed class EReceiptLinkOptions
{
    public string MainServerUrl { get; set; } = "https://link-main.example";
    public string BackupServerUrl { get; set; } = "https://link-backup.example";
    public string StorageBaseUrl { get; set; } = "https://link-storage.example";

    /// <summary>Awaryjna furtka: ufaj dowolnemu adresowi API. Stała — konfiguracja jej nie zmieni;
    /// zmiana wymaga wdrożenia kodu. Domyślnie WYŁĄCZONE.</summary>
    internal const bool AllowAnyApiHost = false;

    internal void NormalizeApiServers(bool allowAnyHost, ILogger log)
    {
        string Normalize(string? raw, string name)
        {
            // The main e-receipt host is allowed here too; allowAnyHost is the only thing that can
            // let a host outside the allowed set (or this machine) through.
            var normalized = EparagonServers.NormalizeBaseUrl(raw, allowAnyHost: allowAnyHost,
                                                              out var discarded, allowMainServer: true);
            if (discarded)
                log.LogWarning("Pominięto niepoprawny adres API linku w opcji {Option}", name);
            // A rejected or empty address becomes an empty string, never null, so callers must
            // treat an empty string as having no server.
            return normalized ?? "";
        }

        // Only the two API addresses are normalized; StorageBaseUrl is left as configured.
        MainServerUrl = Normalize(MainServerUrl, nameof(MainServerUrl));
        BackupServerUrl = Normalize(BackupServerUrl, nameof(BackupServerUrl));
    }
}
