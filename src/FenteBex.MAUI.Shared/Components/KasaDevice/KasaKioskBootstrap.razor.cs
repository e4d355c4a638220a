using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using FenteBex.MAUI.Shared.Services.Device;

namespace FenteBex.MAUI.Shared.Components.KasaDevice;

/// Bezwidokowy komponent: uruchamia tryb kasy, gdy ten tryb jest włączony,
/// a wyłącza go, gdy wyłączą go w ustawieniach.
public class KasaKioskBootstrap : ComponentBase, IAsyncDisposable
{
    [Inject] private ILogger<KasaKioskBootstrap> Log { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private IPosDeviceSettings Device { get; set; } = null!;
    [Inject] private KasaKioskSession Kiosk { get; set; } = null!;
    [Inject] private KasaStartup Startup { get; set; } = null!;

    /// Przekazuje ustawienia do rodzica — od nich zależy, czy program otwiera się od razu w kasie.
    [Parameter] public EventCallback<PosDeviceSettings> OnSettings { get; set; }

    /// Między pierwszym zastosowaniem a zamknięciem sekcji trzyma kiosk włączony, by urządzenie
    /// nie mrugało przy każdym wejściu i wyjściu z niej.
    private bool _entered;
    private bool _disposed;

    protected override async Task OnAfterRenderAsync(bool first)
    {
        if (!first) return;
        try
        {
            // The kiosk query in the address is passed on; the returned settings decide start-up
            // before the first apply.
            var s = await Startup.OnKasaOpenedAsync(KasaStartup.HasKioskQuery(Nav.Uri));
            // Subscribed after the startup call so later changes reach ApplyAsync only once the
            // initial state is known.
            Device.Changed += OnDeviceChanged;
            await OnSettings.InvokeAsync(s);
            await ApplyAsync(s);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.LogWarning(ex, "Tryb kasy na tym urządzeniu nie włączył się");
        }
    }

    /// <summary>
    /// Runs on the renderer's context; the task is discarded, so errors from here are not logged by
    /// this handler.
    /// </summary>
    private void OnDeviceChanged(object? sender, PosDeviceSettings s) =>
        _ = InvokeAsync(async () =>
        {
            await OnSettings.InvokeAsync(s);
            await ApplyAsync(s);
        });

    private async Task ApplyAsync(PosDeviceSettings s)
    {
        // Guards against changes that come in after disposal, when nothing is released any more.
        if (_disposed) return;
        var options = new KioskOptions(s.KeepScreenOn, s.PinApp);
        if (s.RunAsKasa)
        {
            // While already inside, only the options change, so the device does not leave and
            // re-enter the kiosk.
            if (_entered) await Kiosk.UpdateAsync(options);
            else await Kiosk.HoldAsync(options);
            _entered = true;
        }
        else if (_entered)
        {
            _entered = false;
            await Kiosk.ReleaseAsync(immediately: true);
        }
    }

    /// <summary>
    /// Releases without restoring, and never waits, so leaving the page is not held up by the
    /// device.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _disposed = true;
        Device.Changed -= OnDeviceChanged;
        if (_entered)
        {
            _entered = false;
            // Bez oczekiwania — Dispose nie może blokować zejścia z drzewa.
            _ = Kiosk.ReleaseAsync(immediately: false).ContinueWith(
                t => Log.LogDebug(t.Exception, "Wyjście z trybu kasy"),
                TaskContinuationOptions.OnlyOnFaulted);
        }
        await ValueTask.CompletedTask;
    }
}
