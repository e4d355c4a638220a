using Microsoft.JSInterop;

namespace FenteBex.MAUI.Shared.Services.Device;

/// <summary>
/// <see cref="IDeviceSettingsStore"/> dla Blazor Server: <c>localStorage</c> per
/// przeglądarka (per stanowisko) + <c>sessionStorage</c> per karta (znacznik
/// "uruchomienia w kasie", skasowany z kartą — nie per okno).
/// </summary>
public sealed class BrowserDeviceSettingsStore(IJSRuntime js) : IDeviceSettingsStore
{
    public ValueTask<string?> GetAsync(string key, CancellationToken ct = default)
        => js.InvokeAsync<string?>("localStorage.getItem", ct, key);

    public ValueTask SetAsync(string key, string value, CancellationToken ct = default)
        => js.InvokeVoidAsync("localStorage.setItem", ct, key, value);

    /// <summary>
    /// Returns true only for the first caller in this tab; a reload of the same tab keeps
    /// sessionStorage, so it then returns false.
    /// </summary>
    public async ValueTask<bool> MarkSessionFlagAsync(string key, CancellationToken ct = default)
    {
        // The check and the set are two separate interop calls, so the pair is not atomic.
        if (await js.InvokeAsync<string?>("sessionStorage.getItem", ct, key) is not null)
            return false;

        await js.InvokeVoidAsync("sessionStorage.setItem", ct, key, "1");
        return true;
    }
}
