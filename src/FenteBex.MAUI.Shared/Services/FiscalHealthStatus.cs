namespace FenteBex.MAUI.Shared.Services;

/// <summary>
/// Stan fiskalizacji: <see cref="Fiscalizing"/> mówi, czy fiskalizacja działa, a
/// <see cref="Reason"/> podaje przyczynę.
/// </summary>
public sealed record FiscalHealthStatus(bool Fiscalizing, string Reason);
