/*
 * Merges camera scans, keyboard-emulating USB readers and manual entry into one Scanned event.
 * Camera scans go to the native scanner when one is registered; otherwise they become a
 * CameraScanRequest exposed through PendingRequest, which a page host shows after calling
 * AttachAsync and drops with Detach. Reader input arrives either from a native HID source or from
 * the JS module's OnHidScan callback, and both are gated by the flag set in SetHidListening.
 * DisposeAsync unsubscribes the native source, closes any open dialog and releases the JS module
 * and the .NET object reference.
 */
using FenteBex.MAUI.Shared.Services.Device;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using Microsoft.Extensions.Logging;

namespace FenteBex.MAUI.Shared.Services.Scanning;

/// <summary>
/// Czytanie kodów kreskowych: okno aparatu na stronie albo natywny skaner oraz czytniki USB
/// emulujące klawiaturę (patrz <see cref="HidScanBuffer"/>).
/// </summary>
public sealed class BarcodeScanner : IBarcodeScanner, IAsyncDisposable
{
    public const string NoCameraHint = "To urządzenie nie ma aparatu. Użyj czytnika kodów USB.";
    public const string InsecureHint = "Aparat działa tu tylko w programie na tym komputerze. "
                                     + "Użyj czytnika kodów USB albo programu na tablecie.";

    private readonly IJSRuntime _js;
    private readonly NavigationManager _nav;
    private readonly IPosDeviceSettings _device;
    private readonly TimeProvider _time;
    private readonly ILogger<BarcodeScanner> _log;
    private readonly INativeCameraScanner? _nativeCamera;
    private readonly INativeHidSource? _nativeHid;
    private readonly ICameraPresence? _presence;

    private IJSObjectReference? _module;
    private DotNetObjectReference<BarcodeScanner>? _ref;
    private bool _hidListening;

    public BarcodeScanner(IJSRuntime js, NavigationManager nav, IPosDeviceSettings device,
        TimeProvider time, ILogger<BarcodeScanner> log, IServiceProvider services)
    {
        _js = js;
        _nav = nav;
        _device = device;
        _time = time;
        _log = log;
        // GetService returns null for unregistered services, and each null here selects the
        // browser-based path instead of the native one.
        _nativeCamera = services.GetService<INativeCameraScanner>();
        _nativeHid = services.GetService<INativeHidSource>();
        _presence = services.GetService<ICameraPresence>();
        if (_nativeHid is not null)
        {
            // This subscription lasts for the scanner's lifetime and is removed in DisposeAsync.
            _nativeHid.Scanned += OnNativeHid;
        }
    }

    public event EventHandler<BarcodeScan>? Scanned;

    public CameraScanRequest? PendingRequest { get; private set; }

    public event Action? PendingRequestChanged;

    public bool HostAttached { get; private set; }

    public bool HidListening => _hidListening;

    public bool CameraAvailable => CameraUnavailableHint is null;

    public string? CameraUnavailableHint
    {
        get
        {
            // Precedence is native camera, then a presence check, and only then the page origin,
            // so the origin test applies only in a plain browser.
            if (_nativeCamera is not null)
            {
                return _nativeCamera.HasCamera ? null : NoCameraHint;
            }

            if (_presence is not null)
            {
                return _presence.HasCamera ? null : NoCameraHint;
            }

            string baseUri;
            try
            {
                // A failure to read BaseUri is reported as the insecure hint rather than being
                // rethrown from a property getter.
                baseUri = _nav.BaseUri;
            }
            catch (InvalidOperationException)
            {
                return InsecureHint;
            }

            return IsSecureOrigin(baseUri) ? null : InsecureHint;
        }
    }

    /// <summary>
    /// Bezpieczny kontekst przeglądarki: HTTPS albo HTTP na loopbacku (localhost, 127.0.0.1,
    /// [::1], subdomena *.localhost).
    /// </summary>
    public static bool IsSecureOrigin(string baseUri)
    {
        if (!Uri.TryCreate(baseUri, UriKind.Absolute, out var uri))
        {
            return false;
        }

        if (uri.Scheme == Uri.UriSchemeHttps)
        {
            return true;
        }

        return uri.Scheme == Uri.UriSchemeHttp
            && (uri.IsLoopback
                || uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
                || uri.Host.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase));
    }

    public async Task<BarcodeScan?> ScanOnceAsync(ScanFormats formats, CancellationToken ct = default)
    {
        // The sound setting is resolved before the path is chosen, so the native and dialog paths
        // both honour it.
        var sound = await SoundAsync(ct);
        if (_nativeCamera is not null)
        {
            return await _nativeCamera.ScanOnceAsync(formats, sound, ct);
        }

        // Raise is handed to the request so that each code read in the dialog is published through
        // Scanned.
        var request = new CameraScanRequest(formats, continuous: false, sound, Raise, ct);
        return await RunDialogAsync(request);
    }

    public async Task ScanContinuousAsync(ScanFormats formats, CancellationToken ct = default)
    {
        var sound = await SoundAsync(ct);
        if (_nativeCamera is not null)
        {
            await _nativeCamera.ScanContinuousAsync(formats, sound, Raise, ct);
            return;
        }

        var request = new CameraScanRequest(formats, continuous: true, sound, Raise, ct);
        await RunDialogAsync(request);
    }

    /// <summary>
    /// Jedno aktywne okno aparatu naraz: drugie po otwarciu zwraca null, a bez hosta
    /// requesty wisiałyby zawieszone na zawsze. Anulowanie zamyka okno w imieniu ct.
    /// </summary>
    private async Task<BarcodeScan?> RunDialogAsync(CameraScanRequest request)
    {
        if (!HostAttached)
        {
            _log.LogWarning("Okno aparatu niedostępne — brak BarcodeScannerHost na stronie");
            return null;
        }

        // A second concurrent request gets null at once instead of waiting for the first dialog.
        if (PendingRequest is not null)
        {
            return null;
        }

        PendingRequest = request;
        PendingRequestChanged?.Invoke();
        // Cancelling ct closes the dialog, which is expected to finish Completion, and the using
        // statement unregisters the callback when the method exits.
        using var registration = request.Cancellation.Register(request.Close);
        try
        {
            return await request.Completion;
        }
        finally
        {
            // Clearing in finally lets the next dialog open even if Completion ended with an
            // exception.
            PendingRequest = null;
            PendingRequestChanged?.Invoke();
        }
    }

    private async Task<bool> SoundAsync(CancellationToken ct)
    {
        try
        {
            // The cached Current value avoids an async load, and GetAsync is used only when
            // nothing is cached yet.
            var settings = _device.Current ?? await _device.GetAsync(ct);
            return settings.ScanSound;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any failure other than cancellation falls back to playing the sound, while
            // cancellation still propagates to the caller.
            return true;
        }
    }

    public void SetHidListening(bool on)
    {
        // The flag is stored first because OnHidScan and OnNativeHid read it, and AttachAsync
        // reapplies it when the JS module loads later.
        _hidListening = on;
        if (_nativeHid is not null)
        {
            _nativeHid.Listening = on;
            return;
        }

        // The JS call runs fire-and-forget, and ApplyJsListeningAsync logs its own errors.
        _ = ApplyJsListeningAsync();
    }

    public void Submit(string code, BarcodeSource source = BarcodeSource.Manual)
    {
        // Manual submissions ignore the listening flag and drop only input that is empty after
        // cleaning, with no minimum length.
        var clean = HidScanBuffer.Clean(code);
        if (clean.Length == 0)
        {
            return;
        }

        Raise(new BarcodeScan(clean, Format: null, source, _time.GetUtcNow()));
    }

    /// <summary>Host wywołuje po renderze. Moduł JS wczytuje się tylko raz.</summary>
    public async Task AttachAsync(CancellationToken ct = default)
    {
        // HostAttached is set before the import, so the dialog path stays usable even if the
        // module fails to load; a repeat call after Detach only marks the host attached again.
        HostAttached = true;
        if (_module is not null)
        {
            return;
        }

        try
        {
            _module = await _js.InvokeAsync<IJSObjectReference>("import", ct, "./_content/FenteBex.MAUI.Shared/js/pos-scanner.js");
            _ref ??= DotNetObjectReference.Create(this);
            await _module.InvokeVoidAsync("init", ct, _ref);
            await ApplyJsListeningAsync();
        }
        catch (Exception ex) when (ex is JSException or JSDisconnectedException or InvalidOperationException or TaskCanceledException)
        {
            _log.LogWarning(ex, "Moduł skanera kodów nie wczytał się");
        }
    }

    /// <summary>Host znika: otwarte okno aparatu zostaje zamknięte.</summary>
    public void Detach()
    {
        HostAttached = false;
        // Closing the request lets a RunDialogAsync that is waiting on it return.
        PendingRequest?.Close();
    }

    /// <summary>Wczytany moduł JS skanera (null przed <see cref="AttachAsync"/>).</summary>
    public IJSObjectReference? Module => _module;

    private async Task ApplyJsListeningAsync()
    {
        // When a native HID source exists it owns listening, so the JS module is never toggled.
        if (_module is null || _nativeHid is not null)
        {
            return;
        }

        try
        {
            await _module.InvokeVoidAsync("setHidListening", _hidListening);
        }
        catch (Exception ex) when (ex is JSException or JSDisconnectedException or InvalidOperationException or TaskCanceledException)
        {
            _log.LogDebug(ex, "Przełączenie nasłuchu czytnika kodów");
        }
    }

    [JSInvokable]
    public void OnHidScan(string code)
    {
        if (!_hidListening)
        {
            return;
        }

        var clean = HidScanBuffer.Clean(code);
        // For example, "]C1ABC" cleans to "ABC", whose three characters fall below MinLength, so
        // it is dropped.
        if (clean.Length >= HidScanBuffer.MinLength)
        {
            Raise(new BarcodeScan(clean, Format: null, BarcodeSource.HidKeyboard, _time.GetUtcNow()));
        }
    }

    private void OnNativeHid(string code)
    {
        if (!_hidListening)
        {
            return;
        }

        // Native codes are passed on without Clean or a length check.
        Raise(new BarcodeScan(code, Format: null, BarcodeSource.HidKeyboard, _time.GetUtcNow()));
    }

    private void Raise(BarcodeScan scan)
    {
        // Only the source and the length are logged, never the code itself.
        _log.LogInformation("Odczytano kod ({Source}, {Length} znaków)", scan.Source, scan.Code.Length);
        try
        {
            // A throwing handler is logged instead of escaping into a JS callback or a native
            // event; handlers after it in the invocation list are not called.
            Scanned?.Invoke(this, scan);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Obsługa odczytanego kodu nie powiodła się");
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_nativeHid is not null)
        {
            _nativeHid.Scanned -= OnNativeHid;
            _nativeHid.Listening = false;
        }

        PendingRequest?.Close();
        if (_module is not null)
        {
            try
            {
                // The JS side is disposed before its reference, and if the circuit is already gone
                // the error is swallowed so that _ref is still released.
                await _module.InvokeVoidAsync("dispose");
                await _module.DisposeAsync();
            }
            catch (Exception ex) when (ex is JSException or JSDisconnectedException or InvalidOperationException or TaskCanceledException)
            {
                // Obwód juz zamkniety — zwalniamy tylko uchwyt dotnetowy.
            }
        }

        _ref?.Dispose();
    }
}
