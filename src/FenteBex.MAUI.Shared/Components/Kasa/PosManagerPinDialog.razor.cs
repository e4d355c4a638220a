using FenteBex.MAUI.Shared.Data;
using FenteBex.MAUI.Shared.FiscalHelper;
using FenteBex.MAUI.Shared.Services.Pos;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.CompilerServices;

namespace FenteBex.MAUI.Shared.Components.Kasa;

/// <summary>
/// Okno „PIN kierownika”. Prosi kierownika kasy o PIN, a gdy
/// <see cref="PosUserService.ApproveAsync"/> go przyjmie, oddaje przez
/// <see cref="OnApproved"/> pieczęć <see cref="PosApproval"/>.
///
/// Przy złym PIN-ie pokazuje komunikat, a po zbyt wielu próbach odlicza czas
/// blokady. Pozwala też ustawić kierownikowi nowy PIN po podaniu klucza
/// licencyjnego programu.
/// </summary>
public class PosManagerPinDialog : ComponentBase, IDisposable
{
    /// <summary>Tytuł okna — nazwa akcji, której dotyczy pytanie,
    /// np. „Usunięcie produktu”. Domyślnie prosty „PIN kierownika”.</summary>
    [Parameter] public string Title { get; set; } = "PIN kierownika";

    /// <summary>Krótki komunikat o akcji, której dotyczy zgoda,
    /// np. „Usunięcie produktu: Espresso”. Opcjonalny.</summary>
    [Parameter] public string? Message { get; set; }

    /// <summary>Operator proszący o akcję na kasie.</summary>
    [Parameter] public PosUserInfo? RequestedBy { get; set; }

    /// <summary>Szczegóły wniosku przekazywane razem z prośbą o zgodę.</summary>
    [Parameter] public string? Details { get; set; }

    /// <summary>Id elementu okna.</summary>
    [Parameter] public string Id { get; set; } = "pos-manager-pin";

    [Inject] FiscalSettingsResolver Settings { get; set; } = null!;

    [Inject] PosUserService Users { get; set; } = null!;

    /// <summary>Uprawnienie, którego dotyczy zgoda kierownika.</summary>
    [Parameter] public PosPermission Permission { get; set; } = PosPermission.Settings;
    [Parameter] public EventCallback<PosApproval> OnApproved { get; set; }
    [Parameter] public EventCallback OnCancel { get; set; }

    [Inject] TimeProvider Time { get; set; } = TimeProvider.System;

    PosPinPad _pad = null!;
    readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Holds the licence key typed in the reset flow; it is cleared after every reset attempt and
    /// when leaving the flow, so it never outlives one try.
    /// </summary>
    string _key = "";
    bool _busy, _shake;
    string? _error;
    /// <summary>
    /// UTC instant when PIN entry unlocks; while set, the status line shows the countdown instead
    /// of any error or info.
    /// </summary>
    DateTime? _lockedUntil;
    /// <summary>
    /// Ticks once a second to refresh the countdown; it is replaced on each new lock and disposed
    /// when the lock ends or the dialog is disposed.
    /// </summary>
    System.Threading.Timer? _lockTimer;

    // ---- reset PIN-u kierownika kluczem licencyjnym ------------------------

    int _reset;                              // 0 = nie, 1 = klucz, 2 = nowy, 3 = powtórz
    int _managerId;
    List<PosUser> _managers = [];
    string? _newPin;
    string? _info;                           // zwykła (nie czerwona) informacja — np. po zmianie PIN-u

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<PosDialog>(0);
        __builder.AddComponentParameter(1, "Title", (object?)RuntimeHelpers.TypeCheck<string>(_reset == 0 ? Title : "Nowy PIN kierownika"));
        __builder.AddComponentParameter(2, "Size", (object?)"sm");
        __builder.AddComponentParameter(3, "Id", (object?)RuntimeHelpers.TypeCheck<string>(Id));
        __builder.AddComponentParameter(4, "OnClose", (object?)RuntimeHelpers.TypeCheck<EventCallback>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, Cancel)));
        __builder.AddComponentParameter(5, "CloseDisabled", (object?)RuntimeHelpers.TypeCheck<bool>(_busy));
        __builder.AddAttribute(6, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder2 =>
        {
            __builder2.OpenComponent<FenteBex.MAUI.Shared.Components.Kasa.PosPinPad>(0);
            __builder2.AddComponentParameter(2, "Label", (object?)"PIN kierownika");
            __builder2.AddComponentParameter(3, "Message", (object?)StatusText);
            // Info text after a PIN change is shown in the neutral style; only a lock or an error
            // turns the message red.
            __builder2.AddComponentParameter(4, "MessageIsError", (object?)(_lockedUntil is not null || _error is not null));
            __builder2.AddComponentParameter(5, "Shake", (object?)_shake);
            __builder2.AddComponentParameter(6, "Disabled", (object?)_busy);
            __builder2.AddComponentParameter(7, "OnSubmit", (object?)EventCallback.Factory.Create<string>(this, SubmitAsync));
            __builder2.AddComponentParameter(8, "OnCancel", (object?)EventCallback.Factory.Create(this, Cancel));
            // The captured pad reference is reassigned on every render, so it always points at the
            // live pad instance.
            __builder2.AddComponentReferenceCapture(9, r => _pad = (FenteBex.MAUI.Shared.Components.Kasa.PosPinPad)r);
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
    }

    /// <summary>Tekst nad klawiaturą: czas blokady, błąd albo informacja.</summary>
    string? StatusText => _lockedUntil is { } l ? LockText(l) : _error ?? _info;

    /// <summary>Imię menedżera z trwającego resetu — do komunikatu po zatwierdzeniu.</summary>
    string ManagerName => _managers.FirstOrDefault(m => m.Id == _managerId)?.Name ?? "kierownik";

    // ---- reset PIN-u kierownika -------------------------------------------

    /// <summary>Rozpoczyna reset: wczytuje kierowników kasy, wybiera pierwszego
    /// i przechodzi do kroku klucza.</summary>
    async Task StartResetAsync()
    {
        _error = _info = null;
        _key = "";
        _newPin = null;

        // Cancelled through _cts when the dialog is disposed, so a closing dialog does not wait on
        // the user list.
        var users = await Users.ListAsync(false, _cts.Token);
        _managers = users.Where(u => u.Role == PosRole.Manager).ToList();
        if (_managers.Count == 0)
        {
            _error = "Nie ma jeszcze kierownika kasy.";
            return;
        }
        // The first manager is picked automatically; with no managers the flow stays at step 0 and
        // only shows the error.
        _managerId = _managers[0].Id;
        _reset = 1;
    }

    /// <summary>Krok 1 — wpisany klucz musi być kluczem licencyjnym programu.</summary>
    void CheckKey()
    {
        // The key is compared against the licence key from the current fiscal user settings, read
        // fresh on each check.
        if (!PosUserService.IsProgramLicenseKey(_key, Settings.GetFiscalUserSettings(false).LicenseKey))
        {
            _error = "To nie jest klucz licencyjny tego programu.";
            return;
        }
        _error = null;
        _reset = 2;
    }

    /// <summary>Krok 2 — nowy PIN wpisany pierwszy raz; sprawdzany od razu,
    /// potem trzeba go powtórzyć.</summary>
    void FirstNewPin(string pin)
    {
        _error = PosUserService.ValidatePin(pin);
        if (_error is not null) return;
        _newPin = pin;
        _reset = 3;
    }

    /// <summary>Krok 3 — powtórzenie nowego PIN-u. Gdy oba się zgadzają,
    /// PIN wybranego kierownika zostaje zmieniony.</summary>
    async Task SecondNewPinAsync(string pin)
    {
        // A mismatch throws away the first PIN as well, so the user must type both entries again
        // from step 2.
        if (pin != _newPin)
        {
            _error = "PIN-y się różnią — wpisz nowy PIN od początku.";
            _newPin = null;
            _reset = 2;
            return;
        }

        _busy = true;
        try
        {
            // The key is sent again with the reset, so the service checks it even though step 1
            // already accepted it.
            var res = await Users.ResetManagerPinAsync(_key, Settings.GetFiscalUserSettings(false).LicenseKey, _managerId, pin, _cts.Token);
            if (res.Error is not null)
            {
                _error = res.Error;
                _newPin = null;
                // Błąd klucza → z powrotem do klucza, inny błąd → do nowego PIN-u.
                _reset = res.Error.Contains("klucz", StringComparison.OrdinalIgnoreCase) ? 1 : 2;
                return;
            }
            // A successful reset also drops any running lock, so the manager can try the new PIN
            // at once.
            _reset = 0;
            _error = null;
            _lockedUntil = null;
            _lockTimer?.Dispose();
            _lockTimer = null;

            _info = "PIN dla: " + ManagerName + " zmieniony — wpisz nowy PIN.";
        }
        catch (OperationCanceledException) { }
        finally
        {
            _busy = false;
            // The key is wiped on every outcome, including failure and cancellation, so a retry at
            // step 1 starts empty.
            _key = "";
        }
    }

    /// <summary>„Nie” — wraca do zwykłego wpisywania PIN-u.</summary>
    void BackToPin()
    {
        _reset = 0;
        _error = null;
        _newPin = null;
        _key = "";
    }

    /// <summary>Czas do końca blokady po kolejnych błędach — poniżej 90 s
    /// w sekundach, dalej w minutach.</summary>
    string LockText(DateTime until)
    {
        var left = until - Time.GetUtcNow().UtcDateTime;
        if (left <= TimeSpan.Zero) return "Możesz spróbować ponownie.";
        // Rounded up so the text never reads 0 while locked: 89.2 s gives "90 s", 90 s gives "2
        // min", 150 s gives "3 min".
        var text = left.TotalSeconds < 90 ? $"{Math.Ceiling(left.TotalSeconds)} s" : $"{Math.Ceiling(left.TotalMinutes)} min";
        return $"Za dużo błędnych PIN-ów. Spróbuj ponownie za {text}.";
    }

    async Task SubmitAsync(string pin)
    {
        _busy = true;
        // Shake is reset first so a second wrong PIN re-applies the CSS class and triggers the
        // animation again.
        _shake = false;
        _info = null;
        try
        {
            var (approval, result) = await Users.ApproveAsync(pin, Permission, RequestedBy, Details, _cts.Token);
            if (approval is not null)
            {
                // On approval the dialog leaves _busy handling to finally and shows no message;
                // closing is up to the parent.
                await OnApproved.InvokeAsync(approval);
                return;
            }

            _shake = true;
            // A lock is shown only when the service also returns its end time; a Locked status
            // without one falls through to the plain message.
            if (result.Status == PosLoginStatus.Locked && result.LockedUntil is { } until)
                StartLock(until);
            else
                _error = result.Status == PosLoginStatus.NoUsers
                    ? "Nie ma jeszcze kierownika kasy."
                    : result.Message;
        }
        catch (OperationCanceledException) { }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>W czasie blokady zegar co sekundę odświeża tekst „Za X s”,
    /// a po jej końcu zdejmuje blokadę i błąd.</summary>
    void StartLock(DateTime until)
    {
        _lockedUntil = until;
        _lockTimer?.Dispose();
        // The callback runs on a thread-pool thread, so state changes go through InvokeAsync onto
        // the renderer's context.
        _lockTimer = new(_ => InvokeAsync(() =>
        {
            // Unlock is judged against the same TimeProvider as LockText, so both agree on when
            // the lock is over.
            if (_lockedUntil is { } d && d <= Time.GetUtcNow().UtcDateTime)
            {
                _lockedUntil = null;
                _error = null;
                _lockTimer?.Dispose();
                _lockTimer = null;
            }
            StateHasChanged();
        }), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }

    async Task Cancel()
    {
        // While a request is in flight, closing is ignored, matching the disabled close button.
        if (_busy) return;
        await OnCancel.InvokeAsync();
    }

    public void Dispose()
    {
        _lockTimer?.Dispose();
        // Cancelling aborts pending service calls; their OperationCanceledException is swallowed
        // in the handlers.
        _cts.Cancel();
        _cts.Dispose();
    }
}
