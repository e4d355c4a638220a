using System;
using System.Threading;
using FenteBex.MAUI.Shared.Services.Pos;
using Microsoft.AspNetCore.Components;

namespace FenteBex.MAUI.Shared.Components.Kasa;

/// <summary>
/// Host reagujący na <see cref="Services.Device.PinKasaEnableApproval.Pending"/>:
/// pyta o PIN kierownika i zatwierdza włączenie kasy, albo — gdy nie ma żadnego menedżera — pokazuje
/// "Utwórz menedżera", a po utworzeniu od razu włącza.
/// </summary>
public partial class KasaEnableApprovalHost : ComponentBase, IDisposable
{
    [Inject] private PosUserService Users { get; set; } = null!;
    [Inject] private Services.Device.PinKasaEnableApproval Approval { get; set; } = null!;

    private readonly CancellationTokenSource _cts = new();

    // Co z seedem: null = sprawdzenie w toku (nic — modal chwilę czeka), false = brak menedżera.
    private bool? _hasManager;

    // Które żądanie już sprawdzamy — żeby OnChanged nie odpalił tego samego sprawdzenia dwa razy.
    // Od nowego żądania sprawdzamy od początku.
    private Services.Device.KasaEnableRequest? _checkedFor;

    protected override void OnInitialized()
        => Approval.Changed += OnChanged;

    protected override void OnAfterRender(bool firstRender)
    {
        // Set after the first render, so the approval service sees a host only once this component
        // can actually show a dialog.
        if (firstRender) Approval.HostAttached = true;
    }

    private void OnChanged() => _ = InvokeAsync(async () =>
    {
        var request = Approval.Pending;
        // A no-licence request gets the refusal dialog, which never needs the manager check; the
        // same request object is checked only once even if Changed fires again.
        if (request is { NoLicense: false } && request != _checkedFor)
        {
            _checkedFor = request;
            // Dopóki wynik nie przyjdzie, nic nie pokazujemy; potem "Utwórz menedżera" albo PIN.
            _hasManager = null;
            StateHasChanged();
            try
            {
                _hasManager = await Users.HasManagerAsync(_cts.Token);
            }
            catch (OperationCanceledException)
            {
                // The token is cancelled only in Dispose, so the component is gone and must not
                // render again.
                return;
            }
        }
        StateHasChanged();
    });

    public void Dispose()
    {
        Approval.Changed -= OnChanged;
        Approval.HostAttached = false;
        // A request left pending with no host to answer it would never complete, so it is
        // cancelled here.
        Approval.Pending?.Cancel();
        _cts.Cancel();
        _cts.Dispose();
    }
}
