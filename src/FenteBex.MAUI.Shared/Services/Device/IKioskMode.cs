using Microsoft.JSInterop;
using Microsoft.Extensions.Logging;

namespace FenteBex.MAUI.Shared.Services.Device;

/// <summary>
/// Opcje trybu kasy — żeby na sprzęcie kasowym nie dało się wyjść do systemu i psuć urządzenia.
/// </summary>
public sealed record KioskOptions(bool KeepScreenOn, bool PinApp);

public interface IKioskMode
{
    /// <summary>
    /// In the browser this turns true only after enterKiosk succeeds and turns false before exit is
    /// attempted.
    /// </summary>
    bool IsActive { get; }

    /// <summary>
    /// Czy na tej platformie można przypiąć aplikację (<c>PinApp</c>).
    /// </summary>
    bool SupportsPinning { get; }

    /// <summary>Włącza tryb kasy.</summary>
    Task EnterAsync(KioskOptions options, CancellationToken ct = default);

    /// <summary>Wychodzi z trybu kasy.</summary>
    Task ExitAsync(CancellationToken ct = default);

    /// <summary>
    /// Otwiera systemowe ustawienia przypinania ekranu. Domyślnie nic.
    /// </summary>
    void OpenPinningSettings() { }
}

/// <summary>
/// Tryb kasy w przeglądarce: pełny ekran i blokada wygaszania przez moduł
/// <c>wwwroot/js/pos-device.js</c>.
/// </summary>
public sealed class BrowserKioskMode(
    IJSRuntime js,
    ILogger<BrowserKioskMode> log) : IKioskMode, IAsyncDisposable
{
    private IJSObjectReference? _module;

    public bool IsActive { get; private set; }
    public bool SupportsPinning => false;

    public async Task EnterAsync(KioskOptions options, CancellationToken ct = default)
    {
        try
        {
            // The module is imported once on first entry and then reused; ExitAsync before any
            // entry makes no JS call.
            var module = await ModuleAsync(ct);
            await module.InvokeVoidAsync("enterKiosk", ct, options.KeepScreenOn);
            // IsActive stays false when fullscreen or wake lock is unavailable, and the error is
            // only logged.
            IsActive = true;
        }
        catch (Exception ex) when (ex is JSException or JSDisconnectedException or InvalidOperationException)
        {
            log.LogDebug(ex, "Tryb kasy w przeglądarce: pełny ekran / blokada wygaszania niedostępne");
        }
    }

    public async Task ExitAsync(CancellationToken ct = default)
    {
        IsActive = false;
        try { if (_module is not null) await _module.InvokeVoidAsync("exitKiosk", ct); }
        catch (Exception ex) when (ex is JSException or JSDisconnectedException or InvalidOperationException)
        {
            log.LogDebug(ex, "Wyjście z trybu kasy w przeglądarce");
        }
    }

    private async ValueTask<IJSObjectReference> ModuleAsync(CancellationToken ct)
        => _module ??= await js.InvokeAsync<IJSObjectReference>(
            "import", ct, "./_content/FenteBex.MAUI.Shared/js/pos-device.js");

    public async ValueTask DisposeAsync()
    {
        // With the circuit gone, the JS reference cannot be released and that case is ignored.
        if (_module is null) return;
        try { await _module.DisposeAsync(); }
        catch (JSDisconnectedException) { }
    }
}
