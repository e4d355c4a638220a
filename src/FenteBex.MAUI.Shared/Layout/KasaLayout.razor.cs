/*
 * Code-behind for the sale layout. It switches the scanner's HID listening on or off to follow
 * KasaLicense.Allowed, both at start and on each license change. It also turns the settings passed
 * to OnDeviceSettings into CSS classes for theme and tile size. Disposal unsubscribes and switches
 * listening off if it was on.
 */
using FenteBex.MAUI.Shared.Components.KasaDevice;
using FenteBex.MAUI.Shared.Services.Device;
using FenteBex.MAUI.Shared.Services.Pos;
using FenteBex.MAUI.Shared.Services.Scanning;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace FenteBex.MAUI.Shared.Layout;

public partial class KasaLayout : IDisposable
{
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private KasaLicense KasaLicense { get; set; } = default!;
    [Inject] private IBarcodeScanner Scanner { get; set; } = default!;

    private PosDeviceSettings? _device;
    private bool _listening;

    /// <summary>
    /// Until settings arrive, _device is null and the class falls through to "kasa-auto".
    /// </summary>
    private string ThemeClass => _device?.Theme switch
    {
        PosTheme.Light => "kasa-light",
        PosTheme.Dark => "kasa-dark",
        _ => "kasa-auto"
    };

    private string TileClass => _device?.TileSize switch
    {
        PosTileSize.S => "kasa-tiles-s",
        PosTileSize.L => "kasa-tiles-l",
        _ => "kasa-tiles-m"
    };

    protected override void OnInitialized()
    {
        KasaLicense.Changed += OnLicenseChanged;
        ApplyListening();
    }

    private void ApplyListening()
    {
        var wanted = KasaLicense.Allowed;
        // The scanner is only called on a real change, so a repeated Changed with Allowed still
        // true leaves it alone.
        if (wanted == _listening)
            return;

        _listening = wanted;
        Scanner.SetHidListening(wanted);
    }

    /// <summary>
    /// The handler is marshalled through InvokeAsync so that it runs on the renderer's context.
    /// </summary>
    private void OnLicenseChanged() => InvokeAsync(() =>
    {
        ApplyListening();
        StateHasChanged();
    });

    private void OnDeviceSettings(PosDeviceSettings settings)
    {
        _device = settings;
        StateHasChanged();
    }

    private void BackToProgram() => Nav.NavigateTo("");

    public void Dispose()
    {
        KasaLicense.Changed -= OnLicenseChanged;

        // Listening is only turned off if this layout had turned it on.
        if (_listening)
            Scanner.SetHidListening(false);
    }
}
