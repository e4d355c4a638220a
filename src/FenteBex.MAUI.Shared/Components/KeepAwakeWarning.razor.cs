/*
 * Shows a battery-saving warning while the optional IKeepAwakeSettings service reports support and
 * says battery optimisation is still on. OnInitialized resolves the service, sets the first
 * visibility and starts a timer that re-checks every five seconds. RequestBattery asks the service
 * to open the system battery settings and stores any failure text in _error. GoToKeepAwakeAsync
 * either navigates to the home page's keep-awake anchor or scrolls to that section in place.
 * Dispose stops the timer.
 */
#nullable disable
using FenteBex.MAUI.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;

namespace FenteBex.MAUI.Shared.Components;

/// <summary>
/// Ostrzeżenie o oszczędzaniu baterii — z przyciskiem "Nie oszczędzaj baterii dla programu",
/// który otwiera ekran ustawień baterii systemu.
/// </summary>
public partial class KeepAwakeWarning : ComponentBase, IDisposable
{
    private IKeepAwakeSettings _settings;
    private bool _show;
    private System.Threading.Timer _timer;
    private string _error;

    private const string KeepAwakeSectionId = "sec-keep-awake";
    private const string KeepAwakeHref = "/#sec-keep-awake";

    [Inject]
    private IJSRuntime JS { get; set; }

    [Inject]
    private Microsoft.AspNetCore.Components.NavigationManager Nav { get; set; }

    [Inject]
    private IServiceProvider Services { get; set; }

    protected override void OnInitialized()
    {
        _settings = Services.GetService<IKeepAwakeSettings>();
        // If the service is missing or unsupported, _show stays false and no timer is created, so
        // the warning never appears and Dispose has nothing to stop.
        if (_settings is not { IsSupported: true })
            return;

        _show = !Check();
        // The timer fires on a pool thread, so InvokeAsync moves the check and StateHasChanged
        // onto the component's render context.
        _timer = new System.Threading.Timer(_ => InvokeAsync(() =>
        {
            var shouldShow = !Check();
            // The component re-renders only when visibility flips, not on every tick.
            if (shouldShow != _show)
            {
                _show = shouldShow;
                StateHasChanged();
            }
        }), null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
    }

    private void RequestBattery()
    {
        try
        {
            _settings?.RequestDisableBatteryOptimization();
            _error = null;
        }
        catch (Exception ex)
        {
            // A success clears any earlier message; a failure keeps the exception text for the
            // user.
            _error = "Nie udało się otworzyć ustawień baterii: " + ex.Message;
        }
    }

    private bool Check()
    {
        try
        {
            return _settings.IsBatteryOptimizationDisabled();
        }
        catch
        {
            // When the check throws, optimisation counts as disabled, so the warning hides rather
            // than showing on error.
            return true;
        }
    }

    /// <summary>Przewija do sekcji "Praca bez przerwy" albo przechodzi na stronę główną z jej kotwicą.</summary>
    private async Task GoToKeepAwakeAsync()
    {
        var current = Nav.ToBaseRelativePath(Nav.Uri).Split('#', '?')[0];
        // For example, "settings?x=1#a" cuts to "settings" and navigates away, while the home page
        // gives "" and scrolls in place.
        if (current.Length > 0)
        {
            Nav.NavigateTo(KeepAwakeHref);
            return;
        }

        try
        {
            // JavaScript errors and a lost JS connection are swallowed here, so the click handler
            // never throws.
            await JS.InvokeVoidAsync("scrollToElementSmooth", KeepAwakeSectionId, 16);
        }
        catch (JSException)
        {
        }
        catch (JSDisconnectedException)
        {
        }
        catch (InvalidOperationException)
        {
        }
    }

    public void Dispose()
    {
        _timer?.Dispose();
    }
}
