/*
 * Part of the Home page component: a static table of settings categories, the record types the
 * dashboard uses, Polish weekday abbreviations, and the handler for the paperless daily report
 * toggle. The handler sets a busy flag and re-renders, sends the new value to the fiscal printer,
 * saves it, reads the state back from the device, and reports the outcome through the shared info
 * and err fields before clearing the flag and re-rendering.
 */
using FenteBex.MAUI.Shared.Services;
using FenteBex.Printers.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;

namespace FenteBex.MAUI.Shared.Pages;

public partial class Home : ComponentBase, IDisposable
{
    /// <summary>
    /// Each entry holds a key, display name, icon class, a Second flag and the section ids grouped
    /// under that category; only the last four entries set Second to true.
    /// </summary>
    private static readonly SettingsCategory[] Categories =
    [
        new("sklep",    "Sklep internetowy", "i-store", false, ["sec-oms","sec-clear-suspended","sec-reset-receipts"]),
        new("drukarka", "Drukarka fiskalna", "i-printer", false, ["sec-printer"]),
        new("paragony", "Paragony",          "i-receipt", false, ["sec-advanced","sec-packaging","sec-kasa"]),
        new("raporty",  "Raport dobowy",     "i-calendar", false, ["sec-printer-functions"]),
        new("mail",     "Wysyłka mailem",    "i-mail",    false, ["sec-email"]),
        new("erp",      "Program ERP",       "i-db",      false, ["sec-erp"]),
        new("licencja", "Licencja",          "i-key",     true,  ["sec-license"]),
        new("baza",     "Baza paragonów",    "i-archive", true,  ["sec-database"]),
        new("api",      "Dostęp dla programów","i-plug",  true,  ["sec-api"]),
        new("program",  "Program i aktualizacje",   "i-app", true, ["sec-service","sec-autostart","sec-keep-awake"]),
    ];
    /// <summary>
    /// Returns a fixed Polish placeholder when the value is null or empty, otherwise the value
    /// itself.
    /// </summary>
    internal static string OrNotSet(string? v) => string.IsNullOrEmpty(v) ? "nie ustawiony" : v;

    /* ---------- Dashboard ----------------------------------------------------------------- */
    private sealed record TocItem(string Id, string Label, string? Icon = null, string? Card = null);
    private sealed record SettingsCategory(string Key, string Name, string Icon, bool Second, string[] Cards);
    private sealed record CatState(string Tone, string Label);
    private sealed record SparkBar(string Css, string Style, string Title);
    public sealed record SettingsSearchHit(string Id, string Cat, string Category, string Label, string Desc, string Exp, bool IsExp);

    /// <summary>
    /// Two-letter Polish labels keyed by DayOfWeek; all seven days are present.
    /// </summary>
    private static readonly Dictionary<DayOfWeek, string> DailyReportDayShort = new()
    {
        [DayOfWeek.Monday] = "Pn",
        [DayOfWeek.Tuesday] = "Wt",
        [DayOfWeek.Wednesday] = "Śr",
        [DayOfWeek.Thursday] = "Cz",
        [DayOfWeek.Friday] = "Pt",
        [DayOfWeek.Saturday] = "Sb",
        [DayOfWeek.Sunday] = "Nd",
    };

    /* ---------- Toggles panel ------------------------------------------------------------- */
    /// <summary>
    /// True while an <c>OnPaperlessDailyReportChanged</c> request is in flight.
    /// Without it a double-click would send two requests in a row to the fiscal printer.
    /// </summary>
    private bool paperlessBusy;

    /// <summary>
    /// Handler for the "bez papieru" toggle — switches the paperless daily report on the
    /// printer, saves the choice and re-reads the state so the UI reflects what the device
    /// accepted.
    /// </summary>
    private async Task OnPaperlessDailyReportChanged(ChangeEventArgs e)
    {
        // No await runs between this check and setting the flag, so a second change event that
        // arrives while a request is pending is dropped.
        if (paperlessBusy) return;

        // Only a boxed bool true switches the report on; null or any other value, such as the
        // string "true", means off.
        bool wanted = e.Value is true;

        err = "";
        info = "";
        paperlessBusy = true;
        // Renders the busy state and the cleared messages before the printer call starts.
        await InvokeAsync(StateHasChanged);

        try
        {
            // The device is changed before anything is saved, so a failing printer call leaves the
            // stored setting untouched.
            var printerDetails = fiscalSettingsResolver.GetFiscalUserSettings().PrinterConnectionDetails;
            await printerDetails.PrinterConnector.SetPaperlessDailyReport(wanted);

            // Persist the chosen value.
            await fiscalSettingsResolver.SetDailyReportPaperlessAsync(wanted);
            // Keeps the page's in-memory settings in step with what was just saved.
            settings.PrinterConnectionDetails.DailyReportPaperless = wanted;

            // Re-query against the printer so the shown state is what the device reports.
            paperlessState = await printerDetails.PrinterConnector.GetPaperlessDailyReport();

            // The message follows the requested value, not the state read back from the device.
            info = wanted
                ? "Raport dobowy bez papieru włączony. Dane raportu znajdziesz na stronie „Raporty dobowe”."
                : "Raport dobowy znowu drukuje się na papierze.";
        }
        catch (NotSupportedException ex)
        {
            // This exception's message is shown as it is, without the generic prefix.
            err = ex.Message;
        }
        catch (Exception ex)
        {
            err = $"Nie udało się zmienić ustawienia raportu dobowego: {ex.Message}";
        }
        finally
        {
            // Runs on success and on failure, so the toggle always becomes usable again.
            paperlessBusy = false;
            await InvokeAsync(StateHasChanged);
        }
    }
}
