/*
 * Re-renders the lock whenever the injected SqlQuietWindowState raises Changed. It subscribes in
 * OnInitialized and unsubscribes in Dispose. WindowLabel adds the configured quiet hours to the
 * lock text.
 */
#nullable disable
using FenteBex.MAUI.Shared.FiscalHelper;
using FenteBex.Printers;
using FenteBex.MAUI.Shared.Services;
using Microsoft.AspNetCore.Components;

namespace FenteBex.MAUI.Shared.Components;

/// <summary>
/// Blokada UI podczas cichego okna bazy (<see cref="Services.SqlQuietWindowState"/>); godziny okna
/// z <see cref="FiscalUserSettings"/>.
/// </summary>
public partial class MaintenanceLock : ComponentBase, IDisposable
{
    [Inject]
    private FiscalSettingsResolver SettingsResolver { get; set; }

    [Inject]
    private SqlQuietWindowState QuietWindow { get; set; }

    private string WindowLabel
    {
        get
        {
            try
            {
                // This reads the settings without forcing a database reload. It yields the start
                // and end times in parentheses, or "" when quiet hours are off or the lookup
                // throws.
                var user = SettingsResolver.GetFiscalUserSettings(forceReloadFromDatabase: false);
                return user.SqlQuietHoursEnabled
                    ? $" ({user.SqlQuietHoursStart:hh\\:mm}–{user.SqlQuietHoursEnd:hh\\:mm})"
                    : "";
            }
            catch
            {
                return "";
            }
        }
    }

    protected override void OnInitialized()
    {
        QuietWindow.Changed += OnWindowChanged;
    }

    private void OnWindowChanged()
    {
        // Changed may be raised off the render thread, so InvokeAsync marshals the re-render.
        InvokeAsync(StateHasChanged);
    }

    public void Dispose()
    {
        // Unsubscribing stops the injected state object from holding this disposed component and
        // calling it.
        QuietWindow.Changed -= OnWindowChanged;
    }
}
