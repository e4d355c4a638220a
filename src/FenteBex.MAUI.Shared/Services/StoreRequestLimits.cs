namespace FenteBex.MAUI.Shared.Services;

using FenteBex.Printers;

/// <summary>
/// Reguły ustawień limitu zapytań do sklepu.
/// </summary>
public static class StoreRequestLimits
{
    /// <summary>Komunikat błędu walidacji, albo <c>null</c> gdy wartości są poprawne.</summary>
    public static string? Validate(FiscalUserSettings settings)
    {
        // At least one request per minute is required.
        if (settings.ApiLimitPerMinute < 1)
            return "Limit zapytań do sklepu musi wynosić co najmniej 1.";
        // The reserve may be 0 and may equal the limit, e.g. a limit of 10 allows a reserve of 0
        // to 10.
        if (settings.ApiReceiptReservePerMinute < 0 || settings.ApiReceiptReservePerMinute > settings.ApiLimitPerMinute)
            return "Rezerwa dla e-paragonów musi mieścić się między 0 a limitem zapytań do sklepu.";
        return null;
    }
}
