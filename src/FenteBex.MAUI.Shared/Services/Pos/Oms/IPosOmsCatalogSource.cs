/*
 * Records carrying a catalog refresh request, its outcome as counts plus a user-facing summary
 * line, and image download progress text that changes once the run stops.
 */
namespace FenteBex.MAUI.Shared.Services.Pos.Oms;
public sealed record PosOmsCatalogRequest(
    string InventoryId,
    string WarehouseId,
    string PriceGroupId,
    bool IncludeImages = true);

/// <summary>
/// Result of a catalog refresh.
/// </summary>
public sealed record PosCatalogSyncResult(
    int Added,
    int Updated,
    int Archived,
    int Errors,
    int Images,
    IReadOnlyList<string> Problems,
    bool Full,
    int Requests,
    DateTime FinishedAtUtc,
    string? Error = null)
{
    public bool Ok => Error == null;
    /// <summary>
    /// When Error is set it is returned as is; otherwise image and error parts appear only when
    /// nonzero, so Added 2, Updated 1, Archived 0 gives "Dodano 2, zmieniono 1, do archiwum 0."
    /// </summary>
    public string Summary => Error ?? $"Dodano {Added}, zmieniono {Updated}, do archiwum {Archived}" +
        (Images > 0 ? $", zdjęć {Images}" : "") +
        (Errors > 0 ? $", nie dodano {Errors} (szczegóły niżej)" : "") + ".";

    /// <summary>
    /// All counts are zero, so Ok and Summary depend only on the error text passed here.
    /// </summary>
    internal static PosCatalogSyncResult Failed(string error, DateTime now) =>
        new(0, 0, 0, 0, 0, Array.Empty<string>(), false, 0, now, error);
}

public sealed record PosCatalogImageProgress(int Total, int Completed, int Failed, bool IsRunning)
{
    /// <summary>
    /// Once IsRunning is false, a nonzero Failed takes priority over the all-downloaded message.
    /// </summary>
    public string Text => IsRunning
        ? $"Zdjęcia: {Completed} z {Total}"
        : Failed > 0
            ? $"{Failed} nie udało się pobrać — spróbujemy przy następnym odświeżeniu"
            : "Wszystkie zdjęcia pobrane";
}
