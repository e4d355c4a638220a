namespace FenteBex.MAUI.Shared.Services;

/// <summary>
/// Wynik sprawdzenia konfiguracji linku do e-paragonu: błędy blokujące
/// i ostrzeżenia, zebrane w jednym miejscu.
/// </summary>
public sealed record LinkConfigurationCheck(
    IReadOnlyList<string> Errors,
    IReadOnlyList<string> Warnings)
{
    /// <summary>
    /// Warnings do not block; only errors make the configuration invalid.
    /// </summary>
    public bool IsValid => Errors.Count == 0;
}
