/*
 * Shows a QR-scan button only when a camera was reported at initialization, and runs one QR-code
 * scan per click. It passes the key that LicenseKeyParser.TryExtract pulls from the scanned code
 * to OnKey, or a Polish message to OnError. The button is disabled while a scan runs.
 */
namespace FenteBex.MAUI.Shared.Components.Scanning;

using FenteBex.MAUI.Shared.Services.Scanning;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;

/// <summary>
/// Przycisk "Zeskanuj kod QR" do pola klucza licencji: skanuje kare WelviRo,
/// czyta z niej sam klucz i przekazuje go rodzicowi. Widoczny tylko, gdy na
/// stacji jest kamera.
/// </summary>
public class ScanQrButton : ComponentBase
{
    [Inject] private IBarcodeScanner Scanner { get; set; } = null!;

    [Inject] private ILogger<ScanQrButton> Log { get; set; } = null!;

    [Parameter] public string Id { get; set; } = "license-scan-qr";

    /// <summary>Wywoływany z samym kluczem licencji wyciągniętym z kodu.</summary>
    [Parameter] public EventCallback<string> OnKey { get; set; }

    /// <summary>Wywoływany z komunikatem, gdy skanowanie się nie powiedzie.</summary>
    [Parameter] public EventCallback<string> OnError { get; set; }

    private bool _visible;

    private bool _busy;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!_visible)
        {
            return;
        }

        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", "modern-btn btn-gradient-info");
        builder.AddAttribute(3, "id", Id);
        builder.AddAttribute(4, "disabled", _busy);
        builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ScanAsync));
        builder.AddContent(6, "📷 Zeskanuj kod QR");
        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        // Read once, so a camera that appears or disappears later does not change the button until
        // the component is created again.
        _visible = Scanner.CameraAvailable;
    }

    private async Task ScanAsync()
    {
        // The click goes through an EventCallback bound to this component, so the component
        // re-renders when the handler first yields. That render shows the button disabled during
        // the scan, and the render after completion clears it.
        _busy = true;

        try
        {
            BarcodeScan? scan = await Scanner.ScanOnceAsync(ScanFormats.QrCode);

            // A null result ends the click with no callback to either parent handler; finally
            // still clears the busy flag.
            if (scan is null)
            {
                return;
            }

            if (LicenseKeyParser.TryExtract(scan.Code, out string key))
            {
                await OnKey.InvokeAsync(key);
            }
            else
            {
                await OnError.InvokeAsync(
                    "Ten kod nie zawiera klucza licencji. Zeskanuj kod QR ze strony licencji WelviRo.");
            }
        }
        catch (Exception e)
        {
            // This also catches exceptions thrown by the OnKey or OnError handlers, because they
            // are awaited inside the try. The exception message is passed on to OnError.
            Log.LogWarning(e, "Skanowanie kodu QR licencji nie powiodło się");
            await OnError.InvokeAsync($"Nie udało się zeskanować kodu: {e.Message}");
        }
        finally
        {
            _busy = false;
        }
    }
}
