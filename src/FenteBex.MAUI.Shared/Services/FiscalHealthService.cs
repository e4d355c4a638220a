using FenteBex.MAUI.Shared.FiscalHelper;

namespace FenteBex.MAUI.Shared.Services;

/// <summary>
/// Czy fiskalizacja działa, a jeśli nie — dlaczego: licencja, wyłączenie w ustawieniach, pauza po
/// raporcie dobowym, drukarka albo trwały błąd cyklu pobierania.
/// </summary>
public sealed class FiscalHealthService(
    FiscalHealthTracker tracker,
    FiscalSettingsResolver settingsResolver,
    FiscalLicenseMode license,
    DailyReportPauseEvaluator pause)
{
    /// <summary>
    /// The checks run in a fixed order and the first one that fails gives the reason. A denied
    /// licence therefore hides every later cause, and while the daily-report pause is active,
    /// printer and cycle failures are not reported.
    /// </summary>
    public async Task<FiscalHealthStatus> GetAsync()
    {
        if (!license.CanFiscalize)
            return new FiscalHealthStatus(false, license.DenyReason);

        var settings = settingsResolver.GetFiscalUserSettings();
        if (!settings.StartFiscalization)
            return new FiscalHealthStatus(false, "Fiskalizacja jest wyłączona w ustawieniach.");

        if (await pause.GetCurrentAsync(settings).ConfigureAwait(false) is { } info)
            return new FiscalHealthStatus(false, $"Fiskalizacja wstrzymana po raporcie dobowym do {info.ResumeAt:HH:mm}.");

        if (tracker.PrinterUnreachable is { } printer)
            return new FiscalHealthStatus(false, printer);

        if (tracker.PersistentFailure is { } failure)
            return new FiscalHealthStatus(false, failure);

        // An empty reason is returned only when every check has passed.
        return new FiscalHealthStatus(true, "");
    }
}
