/*
 * Gates every routed page on the device settings and the manager session. The "kasa" path renders
 * its page at once. Any other path shows a status message until OnAfterRenderAsync has loaded the
 * device settings with GetAsync. After that, if the device runs as a till and the manager session
 * is locked, it redirects to the kasa page with the manager flag. Otherwise it renders the page
 * inside a wrapper whose pointer and key events call Session.Touch. They reach it through
 * ActivityHandler, so those events cause no re-render.
 */
using FenteBex.MAUI.Shared.Services.Device;
using FenteBex.MAUI.Shared.Services.Pos;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;

namespace FenteBex.MAUI.Shared.Components.Kasa;

public class KasaRouteView : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Cancelled in DisposeAsync, so a GetAsync still pending when the component is removed ends
    /// early.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private PosManagerSession Session { get; set; } = null!;
    [Inject] private IPosDeviceSettings Device { get; set; } = null!;
    [Parameter, EditorRequired] public RouteData RouteData { get; set; } = null!;
    [Parameter] public Type? DefaultLayout { get; set; }

    /// <summary>
    /// Set only after GetAsync completes without cancellation; until then BuildRenderTree falls
    /// through to the status message.
    /// </summary>
    private bool _checked;

    /// <summary>
    /// Aktywność dłonią (dotyk, klik) albo klawiatura — odświeża deadline
    /// sesji kierownika. Jeden delegat na instancję; jego celem jest
    /// <see cref="ActivityHandler"/>, więc zdarzenie nie wywołuje renderu.
    /// </summary>
    private Action _activity = null!;

    protected override void OnInitialized()
    {
        // ActivityHandler implements IHandleEvent and only runs the work item. Blazor then routes
        // the event to it instead of ComponentBase.HandleEventAsync, which would call
        // StateHasChanged after every touch or key press.
        _activity = new ActivityHandler(Session.Touch).Invoke;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (IsKasa)
        {
            builder.OpenComponent<RouteView>(0);
            builder.AddComponentParameter(1, nameof(RouteView.RouteData), RouteData);
            builder.AddComponentParameter(2, nameof(RouteView.DefaultLayout), DefaultLayout);
            builder.CloseComponent();
            return;
        }

        if (_checked && (!Device.Current.RunAsKasa || Session.IsUnlocked))
        {
            builder.OpenElement(3, "div");
            // "display: contents" keeps the wrapper div out of the layout, so the page lays out as
            // if it were rendered directly.
            builder.AddAttribute(4, "style", "display: contents");
            builder.AddAttribute(5, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, _activity));
            builder.AddAttribute(6, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, _activity));
            builder.OpenComponent<RouteView>(7);
            builder.AddComponentParameter(8, nameof(RouteView.RouteData), RouteData);
            builder.AddComponentParameter(9, nameof(RouteView.DefaultLayout), DefaultLayout);
            builder.CloseComponent();
            builder.CloseElement();
            return;
        }

        builder.AddMarkupContent(10, "<p role=\"status\">Sprawdzam dostęp do programu…</p>");
    }

    /// <summary>
    /// Ścieżka „kasa” (także z parametrami) to sama kasa — nie wymaga
    /// sprawdzenia ustawień ani odblokowanej sesji kierownika; inaczej
    /// przekierowanie na nią zapętliłoby nawigację.
    /// </summary>
    private bool IsKasa
    {
        get
        {
            // Query and fragment are cut off, then trailing slashes. For example
            // "kasa/?kierownik=1" becomes "kasa/", then "kasa", which matches, while "kasacja"
            // does not.
            var path = Nav.ToBaseRelativePath(Nav.Uri)
                .Split('?', '#')[0].TrimEnd('/');
            return path.Equals("kasa", StringComparison.OrdinalIgnoreCase)
                || path.StartsWith("kasa/", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Pierwsze sprawdzenie ustawień urządzenia nie blokuje renderu strony:
    /// przez ten czas pokazujemy komunikat.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (IsKasa)
            return;

        // After a successful check, StateHasChanged triggers another render, and this method runs
        // again with _checked set, so the redirect or Touch below also runs on later renders.
        if (!_checked)
        {
            try
            {
                await Device.GetAsync(_cts.Token);
            }
            catch (OperationCanceledException) when (_cts.IsCancellationRequested)
            {
                return;
            }
            // Cancellation can arrive after GetAsync has returned without throwing; returning here
            // avoids re-rendering a disposed component.
            if (_cts.IsCancellationRequested)
                return;
            _checked = true;
            StateHasChanged();
        }

        if (Device.Current.RunAsKasa && !Session.IsUnlocked)
            Nav.NavigateTo("kasa?kierownik=1", forceLoad: false, replace: true);

        else if (Device.Current.RunAsKasa)
            Session.Touch();
    }

    public ValueTask DisposeAsync()
    {
        _cts.Cancel();
        _cts.Dispose();
        return ValueTask.CompletedTask;
    }
}

/// <summary>
/// Wraps a plain Action as an event target whose HandleEventAsync invokes the callback without
/// requesting a render.
/// </summary>
file sealed class ActivityHandler(Action act) : IHandleEvent
{
    public void Invoke() => act();

    Task IHandleEvent.HandleEventAsync(
        EventCallbackWorkItem work, object? arg) => work.InvokeAsync(arg);
}
