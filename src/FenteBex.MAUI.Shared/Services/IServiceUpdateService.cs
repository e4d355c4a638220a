using Microsoft.Extensions.Hosting;

namespace FenteBex.MAUI.Shared.Services;

/// <summary>Aktualizacja programu działającego jako usługa Windows.</summary>
public interface IServiceUpdateService
{
    bool IsUpdatePending { get; }

    bool SupportsAutoUpdate { get; }

    bool RequiresReboot { get; }

    string LastErrorMessage { get; }

    bool IsUpdating { get; }

    Task<bool> DownloadAndStageUpdate();

    /// <summary>
    /// The host lifetime is optional, so a caller without a generic host can call this with no
    /// argument.
    /// </summary>
    bool ApplyUpdateAndExit(IHostApplicationLifetime? appLifetime = null);

    string? GetPendingUpdateInfo();

    void CancelPendingUpdate();

    void ClearRebootRequirement();
}
