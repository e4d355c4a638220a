/*
 * Shows a full-screen camera overlay that starts a browser scanner through the JS module held by
 * BarcodeScanner and hands each recognised code to the page through Request. After the first
 * render it focuses itself, calls startCamera with the video element and a .NET reference, and
 * shows either torch availability or an error text. JS then calls OnCameraCode, and Close, Escape
 * and disposal all go through StopAsync. The shared _closed flag ensures the camera is stopped
 * once and that later reads and re-renders are ignored.
 */
using FenteBex.MAUI.Shared.Services.Scanning;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;

namespace FenteBex.MAUI.Shared.Components.Scanning;

/// <summary>
/// Okno skanowania aparatem. Samo nie pyta o nic: dostało <see cref="Request"/> ze strony, ona odbierze kod przez <c>Report</c> i zamknie okno.
/// </summary>
public class CameraScanDialog : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Captured at render. It is focused in OnAfterRenderAsync so the onkeydown handler receives
    /// Escape.
    /// </summary>
    ElementReference _root;
    ElementReference _video;
    /// <summary>
    /// Passed to JS so it can call OnCameraCode. It stays null if the scanner module was missing,
    /// and DisposeAsync allows for that.
    /// </summary>
    DotNetObjectReference<CameraScanDialog>? _ref;
    /// <summary>
    /// _torch means JS reported that the device has a torch, which is what shows the button.
    /// _torchOn is the state last sent to setTorch.
    /// </summary>
    bool _torch;
    bool _torchOn;
    /// <summary>
    /// Set by the first StopAsync. After that, codes from JS are dropped and the post-start
    /// re-render is skipped.
    /// </summary>
    bool _closed;
    string? _error;

    /// <summary>Czego aplikacja szuka i co z odczytem zrobić (<see cref="CameraScanRequest"/>).</summary>
    [Parameter, EditorRequired] public CameraScanRequest Request { get; set; } = null!;

    [Inject] ILogger<CameraScanDialog> Log { get; set; } = null!;
    [Inject] TimeProvider Time { get; set; } = null!;
    [Inject] BarcodeScanner Scanner { get; set; } = null!;

    // W trybie ciągłym okno pokazuje ostatni kod i liczbę odczytów.
    string? _last;
    int _count;
    /// <summary>
    /// True until the start attempt ends in either success or an error. While true, the bottom area
    /// shows the "starting camera" message.
    /// </summary>
    bool _starting = true;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "scan-overlay");
        __builder.AddAttribute(2, "role", "dialog");
        __builder.AddAttribute(3, "aria-modal", "true");
        __builder.AddAttribute(4, "aria-label", "Skanowanie kodu aparatem");
        __builder.AddAttribute(5, "tabindex", "-1");
        // Created with this component as receiver, so the dialog re-renders after each key event.
        __builder.AddAttribute(6, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));
        __builder.AddAttribute(7, "b-aune2api27");
        // Filled in by the renderer before OnAfterRenderAsync runs, which is why focusing and
        // starting the camera wait until then.
        __builder.AddElementReferenceCapture(8, __value => { _root = (global::Microsoft.AspNetCore.Components.ElementReference)__value; });
        __builder.OpenElement(9, "video");
        __builder.AddAttribute(10, "class", "scan-video");
        __builder.AddAttribute(11, "playsinline");
        __builder.AddAttribute(12, "muted");
        __builder.AddAttribute(13, "b-aune2api27");
        __builder.AddElementReferenceCapture(14, __value => { _video = (global::Microsoft.AspNetCore.Components.ElementReference)__value; });
        __builder.CloseElement();
        __builder.AddMarkupContent(15, "\r\n    ");
        __builder.OpenElement(16, "div");
        // The square frame is used only when Formats is exactly ScanFormats.QrCode. Any other
        // value gets the plain frame.
        __builder.AddAttribute(17, "class", "scan-frame " + (Request.Formats == ScanFormats.QrCode ? "scan-frame-square" : ""));
        __builder.AddAttribute(18, "aria-hidden", "true");
        __builder.AddAttribute(19, "b-aune2api27");
        __builder.CloseElement();
        __builder.AddMarkupContent(20, "\r\n\r\n    ");
        __builder.OpenElement(21, "div");
        __builder.AddAttribute(22, "class", "scan-top");
        __builder.AddAttribute(23, "b-aune2api27");
        if (_torch)
        {
            __builder.OpenElement(24, "button");
            __builder.AddAttribute(25, "type", "button");
            __builder.AddAttribute(26, "class", "scan-round-btn");
            __builder.AddAttribute(27, "id", "scan-torch");
            __builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleTorch));
            __builder.AddAttribute(29, "aria-pressed", _torchOn);
            __builder.AddAttribute(30, "b-aune2api27");
            __builder.AddContent(31, _torchOn ? "Latarka: wł." : "Latarka");
            __builder.CloseElement();
        }
        __builder.AddMarkupContent(32, "<span b-aune2api27></span>\r\n        ");
        __builder.OpenElement(33, "button");
        __builder.AddAttribute(34, "type", "button");
        __builder.AddAttribute(35, "class", "scan-round-btn");
        __builder.AddAttribute(36, "id", "scan-cancel");
        __builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        __builder.AddAttribute(38, "b-aune2api27");
        __builder.AddContent(39, Request.Continuous ? "Zakończ" : "Anuluj");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(40, "\r\n\r\n    ");
        __builder.OpenElement(41, "div");
        __builder.AddAttribute(42, "class", "scan-bottom");
        __builder.AddAttribute(43, "b-aune2api27");
        // Only one message is shown, in this priority order: error, starting, last continuous
        // read, then the aiming hint.
        if (_error != null)
        {
            __builder.OpenElement(44, "div");
            __builder.AddAttribute(45, "class", "scan-message scan-message-error");
            __builder.AddAttribute(46, "id", "scan-error");
            __builder.AddAttribute(47, "b-aune2api27");
            __builder.AddContent(48, _error);
            __builder.CloseElement();
        }
        else if (_starting)
        {
            __builder.AddMarkupContent(49, "<div class=\"scan-message\" b-aune2api27>Włączam aparat…</div>");
        }
        else if (Request.Continuous && _last != null)
        {
            __builder.OpenElement(50, "div");
            __builder.AddAttribute(51, "class", "scan-message");
            __builder.AddAttribute(52, "id", "scan-last");
            __builder.AddAttribute(53, "b-aune2api27");
            __builder.AddMarkupContent(54, "✓ ");
            __builder.AddContent(55, _last);
            __builder.AddContent(56, " ");
            __builder.OpenElement(57, "small");
            __builder.AddAttribute(58, "b-aune2api27");
            __builder.AddContent(59, "(");
            __builder.AddContent(60, _count);
            __builder.AddContent(61, ")");
            __builder.CloseElement();
            __builder.CloseElement();
        }
        else
        {
            __builder.OpenElement(62, "div");
            __builder.AddAttribute(63, "class", "scan-message");
            __builder.AddAttribute(64, "b-aune2api27");
            __builder.AddContent(65, Request.Formats == ScanFormats.QrCode ? "Skieruj aparat na kod QR" : "Skieruj aparat na kod kreskowy");
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The camera is started once, on the first render, when the video element reference
        // exists.
        if (!firstRender) return;

        try
        {
            // Escape trafia do okna tylko wtedy, gdy ma ono fokus.
            await _root.FocusAsync();
        }
        catch { /* Element zniknął zanim ruszył fokus. */ }

        // Bez modułu JS skanera aparatu nie da się włączyć.
        var module = Scanner.Module;
        // Without the module, the dialog shows an error and ends the starting state. No JS
        // reference is created and nothing is started.
        if (module == null)
        {
            _starting = false;
            _error = "Aparat nie jest gotowy. Zamknij okno i spróbuj ponownie.";
            StateHasChanged();
            return;
        }
        _ref = DotNetObjectReference.Create(this);

        try
        {
            // Sends the video element, the browser format names and the .NET reference, together
            // with the continuous and sound options taken from Request.
            var r = await module.InvokeAsync<StartResult>("startCamera",
                _video, ScanFormatNames.ForBrowser(Request.Formats), _ref, new { continuous = Request.Continuous, sound = Request.Sound });

            _starting = false;
            // On success only the torch flag is taken from the result. On failure the JS error
            // code is turned into a user message by ErrorText.
            if (r.Ok) _torch = r.Torch;
            else _error = ErrorText(r.Error, r.Message);
        }
        catch (Exception e) when (
            e is JSException or JSDisconnectedException or TaskCanceledException)
        {
            _starting = false;
            _error = "Nie udało się włączyć aparatu.";
            Log.LogWarning(e, "Aparat w przeglądarce nie ruszył");
        }

        // If the dialog was closed while the camera was starting, the result is not rendered.
        if (!_closed) StateHasChanged();
    }

    /// <summary>Komunikat dla użytkownika z kodu błędu zwróconego przez JS.</summary>
    static string ErrorText(string? code, string? message) => code switch
    {
        "denied" => "Program nie ma zgody na aparat. Zezwól na aparat w ustawieniach przeglądarki albo systemu (Windows: Ustawienia → Prywatność → Aparat).",
        "notfound" => "Nie znaleziono aparatu. Podłącz kamerę albo użyj czytnika kodów USB.",
        "busy" => "Aparat jest zajęty przez inny program. Zamknij go i spróbuj ponownie.",
        "insecure" => "Aparat działa tu tylko w programie na tym komputerze. Użyj czytnika kodów USB albo programu na tablecie.",
        _ => "Nie udało się włączyć aparatu." + (string.IsNullOrWhiteSpace(message) ? "" : " (" + message + ")"),
    };

    /// <summary>JS woła tu za każdym rozpoznanym kodem. Puste odczyty i odczyty po zamknięciu okna są pomijane.</summary>
    [JSInvokable]
    public async Task OnCameraCode(string raw, string format)
    {
        // A null raw value becomes empty, and a whitespace-only read trims to empty, so both are
        // dropped by the next check.
        var value = raw?.Trim() ?? "";
        if (value.Length == 0 || _closed) return;

        // Each scan is stamped with the injected TimeProvider's UTC time and marked as coming from
        // the camera.
        var scan = new BarcodeScan(value, format, BarcodeSource.Camera, Time.GetUtcNow());
        // In continuous mode the camera keeps running. Every read updates the last value and
        // counter and is reported, and the window stays open.
        if (Request.Continuous)
        {
            _last = value;
            _count++;
            Request.Report(scan);
            // JS calls arrive outside the component's event handling, so the re-render is
            // marshalled through InvokeAsync.
            await InvokeAsync(StateHasChanged);
            return;
        }

        // Odczyt pojedynczy: pierwszy kod zamyka okno.
        await StopAsync();
        // StopAsync has already set _closed, so any further codes from JS are ignored while the
        // page handles this one.
        Request.Report(scan);
    }

    async Task ToggleTorch()
    {
        // Without the module there is nothing to switch, and the torch state is left as it is.
        if (Scanner.Module == null) return;
        _torchOn = !_torchOn;
        try { await Scanner.Module.InvokeAsync<bool>("setTorch", _torchOn); }
        catch { /* Urządzenie nie obsłużyło latarki. */ }
    }

    void OnKey(KeyboardEventArgs e)
    {
        // OnKey is synchronous, so Close is started without awaiting it.
        if (e.Key == "Escape") _ = Close();
    }

    async Task Close()
    {
        // The camera is stopped before the page is told to close.
        await StopAsync();
        Request.Close();
    }

    /// <summary>Gasi aparat raz; kolejne wywołania nic nie robią.</summary>
    async Task StopAsync()
    {
        if (_closed) return;
        _closed = true;
        // Stop errors from a JS side that is already gone are swallowed, so closing and disposal
        // still complete.
        try { if (Scanner.Module != null) await Scanner.Module.InvokeVoidAsync("stopCamera"); }
        catch (Exception e) when (e is JSException or JSDisconnectedException or TaskCanceledException) { /* Połączenie z JS już zamknięte. */ }
    }

    /// <summary>
    /// Disposal also stops the camera. If Close already ran, StopAsync returns at once, and the JS
    /// reference is then released.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await StopAsync();
        _ref?.Dispose();
    }

    /// <summary>Odpowiedź JS na <c>startCamera</c>.</summary>
    private sealed class StartResult
    {
        /// <summary>
        /// Shape of the startCamera reply: Ok selects between Torch and the Error/Message pair used
        /// by ErrorText.
        /// </summary>
        public bool Ok { get; set; }
        public string? Error { get; set; }
        public string? Message { get; set; }
        public bool Torch { get; set; }
    }
}
