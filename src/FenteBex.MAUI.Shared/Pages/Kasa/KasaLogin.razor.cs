/*
 * Code-behind for the cashier PIN login screen. On the first parameter set it picks a starting
 * cashier. Pick changes the selection and shows any lockout that is still running. SubmitAsync
 * sends the PIN, either alone or with the chosen user, and raises OnLoggedIn on success. On
 * failure it shows the service message or a lockout countdown, which a one-second timer keeps
 * refreshing until it runs out. Dispose stops the timer and cancels any login still in flight.
 */
using System.Collections.Generic;
using FenteBex.MAUI.Shared.Components.Kasa;
using FenteBex.MAUI.Shared.Data;
using FenteBex.MAUI.Shared.Services.Pos;
using Microsoft.AspNetCore.Components;

namespace FenteBex.MAUI.Shared.Pages.Kasa;

public partial class KasaLogin : ComponentBase, IDisposable
{
    [Inject] private TimeProvider Time { get; set; } = null!;
    [Inject] private PosUserService UserService { get; set; } = null!;

    [Parameter] public IReadOnlyList<PosUser> People { get; set; } = [];
    // Tylko PIN — bez wyboru kasjera z listy.
    [Parameter] public bool PinOnly { get; set; }
    [Parameter] public string LockedFor { get; set; }
    // Preselekcja kasjera. Gdy brak, wybierany jest jedyny użytkownik z listy.
    [Parameter] public int? PreselectUserId { get; set; }
    [Parameter] public EventCallback<PosUserInfo> OnLoggedIn { get; set; }

    private PosPinPad? _pad;
    private int? _userId;
    private bool _busy, _shake, _init;
    private string? _error;
    private DateTime? _lockedUntil;
    private System.Threading.Timer? _timer;
    private readonly CancellationTokenSource _cts = new();

    /// <summary>
    /// A running lockout replaces any plain error text.
    /// </summary>
    private string? StatusText => _lockedUntil is { } until ? LockText(until) : _error;

    protected override void OnParametersSet()
    {
        // Runs only once, so later parameter updates from the parent never overwrite a cashier the
        // user has already picked.
        if (_init)
        {
            return;
        }
        _init = true;
        // The preselected id is used only if it matches someone in People; otherwise the
        // single-user fallback below applies.
        if (PreselectUserId is { } id && People.Any(u => u.Id == id))
        {
            _userId = id;
            return;                       // z preselekcją kasjer już ma wybór
        }
        if (People.Count == 1)
        {
            _userId = People[0].Id;
        }
    }

    private void Pick(PosUser u)
    {
        _userId = u.Id;
        _error = null;
        // A lock time that is already in the past counts as no lock.
        _lockedUntil = u.LockedUntil is { } until && until > Time.GetUtcNow().UtcDateTime ? until : null;
        if (_lockedUntil != null)
        {
            StartTimer();
        }
    }

    private string LockText(DateTime until)
    {
        var left = until - Time.GetUtcNow().UtcDateTime;
        if (left <= TimeSpan.Zero)
        {
            return "Możesz spróbować ponownie.";
        }
        // Ceiling rounds up, so 0.2 s left shows "1 s" and 75 s shows "75 s". From 90 s on,
        // minutes are used, so 150 s becomes 2.5 min and shows "3 min".
        var s = left.TotalSeconds < 90 ? $"{Math.Ceiling(left.TotalSeconds)} s" : $"{Math.Ceiling(left.TotalMinutes)} min";
        return $"Za dużo błędnych PIN-ów. Spróbuj ponownie za {s} albo poproś kierownika o odblokowanie.";
    }

    private async Task SubmitAsync(string pin)
    {
        _busy = true;
        _shake = false;
        _error = null;
        try
        {
            // With no cashier chosen, or in PIN-only mode, the service has to identify the user
            // from the PIN alone.
            var result = PinOnly || _userId is null
                ? await UserService.LoginByPinAsync(pin, _cts.Token)
                : await UserService.LoginAsync(_userId.Value, pin, _cts.Token);

            if (result.Ok && result.User is { } user)
            {
                await OnLoggedIn.InvokeAsync(user);
                return;
            }
            // Any failure triggers the shake, whether it is a lockout or a plain error.
            _shake = true;
            if (result.Status == PosLoginStatus.Locked && result.LockedUntil is { } until)
            {
                _lockedUntil = until;
                StartTimer();
            }
            else
            {
                _error = result.Message;
            }
        }
        catch (OperationCanceledException) { }
        finally { _busy = false; }
    }

    private void StartTimer()
    {
        // Drops the previous timer so that only one countdown ticks.
        _timer?.Dispose();
        // The callback runs off the render thread, so InvokeAsync marshals the state change and
        // re-render back onto it. The timer first fires after one second, then every second, and
        // disposes itself once the lock has expired.
        _timer = new System.Threading.Timer(_ => InvokeAsync(() =>
        {
            if (_lockedUntil is { } until && until <= Time.GetUtcNow().UtcDateTime)
            {
                _lockedUntil = null;
                _timer?.Dispose();
                _timer = null;
            }
            StateHasChanged();
        }), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }

    public void Dispose()
    {
        _timer?.Dispose();
        // Cancels a login still in flight so its result is never applied to a disposed component.
        _cts.Cancel();
        _cts.Dispose();
    }
}
