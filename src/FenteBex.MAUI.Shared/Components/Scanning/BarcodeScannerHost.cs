/*
 * Shows the camera scan dialog only while the injected scanner holds a pending request, and
 * re-renders whenever that request changes. The host subscribes to the change event on init and
 * attaches to the scanner after its first render. It undoes both on dispose.
 */
namespace FenteBex.MAUI.Shared.Components.Scanning;

using FenteBex.MAUI.Shared.Services.Scanning;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

/// <summary>
/// Globalny host skanera kodów kreskowych: trzyma podłączenie
/// do <see cref="BarcodeScanner"/> i renderuje okno skanowania wyłącznie, gdy
/// jakikolwiek link wezwał skaner.
/// </summary>
public class BarcodeScannerHost : ComponentBase, IDisposable
{
    [Inject] private BarcodeScanner Scanner { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        CameraScanRequest? request = Scanner.PendingRequest;

        if (request is null)
        {
            return;
        }

        builder.OpenComponent<CameraScanDialog>(0);
        builder.AddComponentParameter(1, nameof(CameraScanDialog.Request), request);
        // Keying on the request gives each new request a fresh dialog instance, instead of reusing
        // one that still holds an earlier request's state.
        builder.SetKey(request);
        builder.CloseComponent();
    }

    protected override void OnInitialized() => Scanner.PendingRequestChanged += OnChanged;

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            await Scanner.AttachAsync();
        }
    }

    /// <summary>
    /// The change event may arrive outside the renderer's context, so the re-render is marshalled
    /// through InvokeAsync; the returned task is not awaited.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);

    public void Dispose()
    {
        Scanner.PendingRequestChanged -= OnChanged;
        Scanner.Detach();
    }
}
