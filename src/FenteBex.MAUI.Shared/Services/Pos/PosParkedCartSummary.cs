namespace FenteBex.MAUI.Shared.Services.Pos;

/// <summary>
/// Streszczenie zaparkowanego koszyka do listy zaparkowanych koszyków.
/// </summary>
public sealed record PosParkedCartSummary(
    int Id, string Name, DateTime CreatedAtUtc, string? UserName, decimal Total, int ItemCount, bool IsStale);
