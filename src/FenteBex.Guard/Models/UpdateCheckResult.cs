namespace FenteBex.Guard.Models;

/// <summary>Wynik sprawdzenia wersji aplikacji na serwerze wersji.</summary>
public sealed class UpdateCheckResult
{
    public string CurrentVersion { get; set; } = "";
    public string LatestVersion { get; set; } = "";
    public string DownloadUrl { get; set; } = "";
    public bool UpdateAvailable { get; set; }
    public bool ForceUpdate { get; set; }
    /// <summary>null = sprawdzenie udane.</summary>
    public string? ErrorMessage { get; set; }
}
