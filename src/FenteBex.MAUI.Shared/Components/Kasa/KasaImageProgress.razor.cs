/*
 * Shows catalog image sync progress by re-rendering on each ImageProgressChanged event, and raises
 * Completed once per finished result. The sync service is optional, so without it nothing
 * subscribes. Disposal unsubscribes, then waits for the last queued render.
 */
using System;
using System.Threading.Tasks;
using FenteBex.MAUI.Shared.Services.Pos.Oms;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

namespace FenteBex.MAUI.Shared.Components.Kasa;

public partial class KasaImageProgress : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Each event overwrites this with the newest render task, so DisposeAsync awaits only the
    /// latest one.
    /// </summary>
    private Task _render = Task.CompletedTask;
    private PosCatalogSyncResult? _reportedResult;
    private PosCatalogSyncService? _sync;
    private bool _disposed;

    [Parameter] public bool Compact { get; set; }

    [Parameter] public EventCallback<PosCatalogSyncResult> Completed { get; set; }

    [Inject] private IServiceProvider Services { get; set; } = null!;

    protected override void OnInitialized()
    {
        _sync = Services.GetService<PosCatalogSyncService>();
        if (_sync is not null) _sync.ImageProgressChanged += OnChanged;
    }

    private void OnChanged() => _render = RenderAsync();

    private async Task RenderAsync()
    {
        try
        {
            if (_disposed) return;
            await InvokeAsync(async () =>
            {
                StateHasChanged();
                // Completed fires only when a handler exists, the sync has stopped, and its result
                // object differs by reference from the one already reported.
                if (!Completed.HasDelegate || _sync is not { IsRunning: false } || _sync.LastResult is not { } result
                    || ReferenceEquals(result, _reportedResult))
                {
                    return;
                }
                _reportedResult = result;
                await Completed.InvokeAsync(result);
            });
        }
        catch (ObjectDisposedException) when (_disposed) { }
        catch (InvalidOperationException) when (_disposed) { }
    }

    public async ValueTask DisposeAsync()
    {
        // Set first so late renders return early or swallow dispose-time exceptions.
        _disposed = true;
        if (_sync is not null) _sync.ImageProgressChanged -= OnChanged;
        await _render;
    }
}
