/*
 * Code-behind for the manager layout. On first render it loads the device settings, falling back
 * to defaults if that fails. It sends the user back to sale when the license disallows use.
 * Otherwise it unlocks the session directly, or redirects to the PIN prompt when RunAsKasa is set,
 * a manager exists, or that check fails. Once ready, a 15-second timer redirects to the PIN prompt
 * if the session locks while a manager route is open. Session, location and device events
 * re-render, and a location change also scrolls the active nav link into view after the next
 * render.
 */
using System.Threading;
using FenteBex.MAUI.Shared.Components.KasaManager;
using FenteBex.MAUI.Shared.Services.Device;
using FenteBex.MAUI.Shared.Services.Pos;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;

namespace FenteBex.MAUI.Shared.Layout;

public partial class KasaManagerLayout : IAsyncDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private ILogger<KasaManagerLayout> Log { get; set; } = default!;
    [Inject] private TimeProvider Time { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IPosDeviceSettings Device { get; set; } = default!;
    [Inject] private KasaLicense KasaLicense { get; set; } = default!;
    [Inject] private PosUserService Users { get; set; } = default!;
    [Inject] private PosManagerSession Session { get; set; } = default!;

    private Action _activity = default!;
    private bool _ready;
    private bool _moreOpen;
    private bool _disposed;
    private PosTheme _theme;
    private ITimer? _expiry;
    private ElementReference _activeLink;
    private bool _scrollNav = true;
    private IJSObjectReference? _module;

    private bool IsActive(KmNavItem item)
    {
        // The query, fragment and trailing slash are stripped, so "kasa/kierownik/raporty?x=1"
        // becomes "/kasa/kierownik/raporty".
        var current = "/" + Nav.ToBaseRelativePath(Nav.Uri)
            .Split('?', '#')[0].TrimEnd('/');
        var target = "/" + item.Route;

        // The root manager route matches only exactly, so it is not active on every subpage. Other
        // routes also match their children, and the appended "/" keeps "/a" from matching "/ab".
        return item.Route == "kasa/kierownik"
            ? current == target
            : current == target || current.StartsWith(target + "/", StringComparison.Ordinal);
    }

    private string ThemeAttr => _theme switch
    {
        PosTheme.Light => "light",
        PosTheme.Dark => "dark",
        _ => "auto"
    };

    protected override void OnInitialized()
    {
        // Session.Touch is wrapped in a target implementing IHandleEvent, so activity events bound
        // to _activity touch the session without re-rendering the layout.
        _activity = new ActivityHandler(Session.Touch).Invoke;
        Session.Changed += OnSessionChanged;
        Nav.LocationChanged += OnLocationChanged;
        Device.Changed += OnDeviceChanged;

        var current = Device.Current;
        if (current is not null)
            _theme = current.Theme;

        // An already unlocked, licensed session is ready at once, and first render then skips the
        // PIN check.
        if (Session.IsUnlocked && KasaLicense.Allowed)
        {
            _ready = true;
            Session.Touch();
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_scrollNav && !firstRender && _ready)
        {
            // The flag is cleared before the await so that renders during the JS call don't start
            // a second scroll.
            _scrollNav = false;
            await ScrollNavAsync();
        }

        // The rest is one-time setup.
        if (!firstRender || _disposed)
            return;

        PosDeviceSettings device;
        try
        {
            device = await Device.GetAsync();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.LogDebug(ex, "Kasa|Ustawienia urządzenia niedostępne w trybie kierownika");
            device = new PosDeviceSettings();
        }

        // The loaded theme replaces the one taken from Device.Current.
        _theme = device.Theme;

        if (!KasaLicense.Allowed)
        {
            // On this path _ready stays false and no expiry timer is created.
            Session.Lock();
            Nav.NavigateTo("kasa");
            return;
        }

        if (!_ready)
        {
            if (await PinRequiredAsync(device))
            {
                Nav.NavigateTo("kasa?kierownik=1");
                return;
            }

            Session.Unlock();
            _ready = true;
        }

        // The callback is marshalled through InvokeAsync and its task discarded. It first fires
        // after 15 seconds, then every 15 seconds.
        _expiry = Time.CreateTimer(
            _ => _ = InvokeAsync(CheckExpiry),
            null,
            TimeSpan.FromSeconds(15),
            TimeSpan.FromSeconds(15));

        StateHasChanged();
    }

    private async Task<bool> PinRequiredAsync(PosDeviceSettings device)
    {
        // Without RunAsKasa, a PIN is needed only if a manager exists. A failed check counts as
        // needing one.
        if (device.RunAsKasa)
            return true;

        try
        {
            return await Users.HasManagerAsync(CancellationToken.None);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.LogWarning(ex, "Kasa|Nie sprawdzono kierowników — tryb kierownika wymaga PIN-u");
            return true;
        }
    }

    private void CheckExpiry()
    {
        // The check acts only when a session that was ready has since locked.
        if (_disposed || !_ready || Session.IsUnlocked)
            return;

        var current = Nav.ToBaseRelativePath(Nav.Uri).Split('?', '#')[0].TrimEnd('/');
        // The match ignores case, unlike IsActive. For example, "kasa/kierownik/raporty" redirects
        // but "kasa" does not.
        if (!current.Equals("kasa/kierownik", StringComparison.OrdinalIgnoreCase) &&
            !current.StartsWith("kasa/kierownik/", StringComparison.OrdinalIgnoreCase))
            return;

        Session.Lock();
        Nav.NavigateTo("kasa?kierownik=1");
    }

    private void BackToSale()
    {
        Session.Lock();
        Nav.NavigateTo("kasa");
    }

    private void OnSessionChanged() => InvokeAsync(StateHasChanged);
    private void OnLocationChanged(object? sender, LocationChangedEventArgs e) => InvokeAsync(() =>
    {
        _scrollNav = true;
        StateHasChanged();
    });

    private async Task ScrollNavAsync()
    {
        try
        {
            // The module is imported once and reused.
            _module ??= await JS.InvokeAsync<IJSObjectReference>(
                "import", "./_content/FenteBex.MAUI.Shared/js/kasa-kierownik.js");
            await _module.InvokeVoidAsync("showActive", _activeLink);
        }
        catch (Exception ex) when (ex is JSException or InvalidOperationException
                                   or TaskCanceledException or JSDisconnectedException)
        {
            // Scroll failures are only logged, since scrolling is cosmetic.
            Log.LogDebug(ex, "Kasa|Przewinięcie zakładek trybu kierownika");
        }
    }

    private void OnDeviceChanged(object? sender, PosDeviceSettings settings) => InvokeAsync(() =>
    {
        _theme = settings.Theme;
        StateHasChanged();
    });

    public async ValueTask DisposeAsync()
    {
        // Setting this first makes a CheckExpiry already queued through InvokeAsync return without
        // acting.
        _disposed = true;
        _expiry?.Dispose();
        Session.Changed -= OnSessionChanged;
        Nav.LocationChanged -= OnLocationChanged;
        Device.Changed -= OnDeviceChanged;

        if (_module is not null)
        {
            try { await _module.DisposeAsync(); }
            catch (JSDisconnectedException) { }
        }
    }

    /// <summary>
    /// HandleEventAsync only runs the callback and never calls StateHasChanged.
    /// </summary>
    private sealed class ActivityHandler : IHandleEvent
    {
        private readonly Action _action;

        public ActivityHandler(Action action)
        {
            _action = action;
        }

        public void Invoke() => _action();

        public Task HandleEventAsync(EventCallbackWorkItem callback, object? arg) => callback.InvokeAsync(arg);
    }
}
