namespace FenteBex.MAUI.Shared.Services.Pos.Oms;

/// <summary>
/// Co kasa wie ze swojej tabeli <see cref="Data.PosOmsOrder"/> — dla panelu, którego
/// pytanie brzmi „dlaczego ten paragon nie poszedł". Samo liczenie, bez okoliczności.
/// </summary>
/// <param name="LastError">Ostatni błąd albo null.</param>
public sealed record PosOmsOrdersSummary(
    int Created,
    int Waiting,
    int Unknown,
    int Failed,
    string? LastError,
    DateTime? LastCreatedAtUtc);
