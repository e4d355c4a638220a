using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace FenteBex.MAUI.Shared.Components.Kasa;

/// <summary>
/// Klawiatura PIN-owa na ekranie — duże cyfry 1-9 + 0, „OK” i „⌫” oraz sygnał błędu.
///
/// Na ekranie dotykowym zastępuje systemową klawiaturę. Element ma fokus
/// (<c>tabindex</c>), więc działa też klawiatura fizyczna: cyfry, Backspace/Delete,
/// Enter i Esc.
/// Po wpisaniu 4 cyfr można dalej pisać do 6 albo przejść na ekranie do OK;
/// szósta cyfra wysyła PIN od razu.
/// </summary>
public class PosPinPad : ComponentBase
{
    /// <summary>
    /// The typed PIN stays only in this component and is emptied on submit or Clear; the parent
    /// receives it only through OnSubmit.
    /// </summary>
    string _pin = "";
    ElementReference _root;

    // Wyłącza domyślną reakcję przeglądarki na klawisze wciskane na klawiaturze.
    bool _preventKeys = true;

    private static readonly string[] Digits = ["1", "2", "3", "4", "5", "6", "7", "8", "9"];

    [Parameter] public EventCallback<string> OnSubmit { get; set; }
    [Parameter] public EventCallback OnCancel { get; set; }
    [Parameter] public bool Disabled { get; set; }

    /// <summary>Komunikat nad klawiaturą, zwykle błąd z poprzedniej próby.</summary>
    [Parameter] public string? Message { get; set; }

    /// <summary>Czy <see cref="Message"/> to błąd (czerwony) czy informacja.</summary>
    [Parameter] public bool MessageIsError { get; set; } = true;
    [Parameter] public string Label { get; set; } = "PIN";

    /// <summary>Klawiatura po wyrenderowaniu sama bierze fokus —
    /// bez tego Enter, Esc i cyfry z klawiatury fizycznej nie przychodzą tutaj.</summary>
    [Parameter] public bool AutoFocus { get; set; } = true;

    /// <summary>Potrząśnięcie klawiaturą po błędnej próbie.</summary>
    [Parameter] public bool Shake { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "pp " + (Shake ? "pp-shake" : ""));
        __builder.AddAttribute(2, "tabindex", "0");
        __builder.AddAttribute(3, "data-kasa-local");
        __builder.AddAttribute(4, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));
        __builder.AddEventPreventDefaultAttribute(5, "onkeydown", _preventKeys);
        __builder.AddAttribute(6, "aria-label", Label);
        __builder.AddAttribute(7, "role", "group");
        __builder.AddAttribute(8, "b-juatxsk6xr");
        __builder.AddElementReferenceCapture(9, value => _root = value);

        __builder.OpenElement(10, "div");
        __builder.AddAttribute(11, "class", "pp-dots");
        __builder.AddAttribute(12, "aria-live", "polite");
        __builder.AddAttribute(13, "aria-label", $"Wpisano {_pin.Length} cyfr");
        __builder.AddAttribute(14, "b-juatxsk6xr");
        // At least four dots are drawn so the expected length shows before typing; a fifth and
        // sixth appear as digits are added.
        for (var i = 0; i < Math.Max(4, _pin.Length); i++)
        {
            __builder.OpenElement(15, "span");
            __builder.AddAttribute(16, "class", "pp-dot " + (i < _pin.Length ? "on" : ""));
            __builder.AddAttribute(17, "b-juatxsk6xr");
            __builder.CloseElement();
        }
        __builder.CloseElement();

        if (!string.IsNullOrEmpty(Message))
        {
            __builder.OpenElement(18, "div");
            __builder.AddAttribute(19, "class", "pp-msg " + (MessageIsError ? "pp-err" : ""));
            __builder.AddAttribute(20, "role", "alert");
            __builder.AddAttribute(21, "b-juatxsk6xr");
            __builder.AddContent(22, Message);
            __builder.CloseElement();
        }

        __builder.OpenElement(23, "div");
        __builder.AddAttribute(24, "class", "pp-keys");
        __builder.AddAttribute(25, "b-juatxsk6xr");
        foreach (var digit in Digits)
        {
            __builder.OpenElement(26, "button");
            __builder.AddAttribute(27, "type", "button");
            __builder.AddAttribute(28, "class", "pp-key");
            __builder.AddAttribute(29, "disabled", Disabled);
            __builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Press(digit)));
            __builder.AddAttribute(31, "b-juatxsk6xr");
            __builder.AddContent(32, digit);
            __builder.CloseElement();
        }
        __builder.OpenElement(33, "button");
        __builder.AddAttribute(34, "type", "button");
        __builder.AddAttribute(35, "class", "pp-key pp-ok");
        __builder.AddAttribute(36, "disabled", Disabled || _pin.Length < 4);
        __builder.AddAttribute(37, "aria-label", "Zatwierdź PIN");
        __builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SubmitAsync));
        __builder.AddAttribute(39, "b-juatxsk6xr");
        __builder.AddMarkupContent(40, "✓");
        __builder.CloseElement();
        __builder.AddMarkupContent(41, "\r\n        ");
        __builder.OpenElement(42, "button");
        __builder.AddAttribute(43, "type", "button");
        __builder.AddAttribute(44, "class", "pp-key");
        __builder.AddAttribute(45, "disabled", Disabled);
        __builder.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Press("0")));
        __builder.AddAttribute(47, "b-juatxsk6xr");
        __builder.AddContent(48, "0");
        __builder.CloseElement();
        __builder.AddMarkupContent(49, "\r\n        ");
        __builder.OpenElement(50, "button");
        __builder.AddAttribute(51, "type", "button");
        __builder.AddAttribute(52, "class", "pp-key pp-back");
        __builder.AddAttribute(53, "disabled", Disabled || _pin.Length == 0);
        __builder.AddAttribute(54, "aria-label", "Usuń cyfrę");
        __builder.AddAttribute(55, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Back));
        __builder.AddAttribute(56, "b-juatxsk6xr");
        __builder.AddMarkupContent(57, "⌫");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
    }

    /// <summary>Czyści bufor z zewnątrz — np. gdy serwer odrzucił wpisany PIN
    /// i kasjer ma wpisać go ponownie od zera.</summary>
    public void Clear()
    {
        _pin = "";
        StateHasChanged();
    }

    /// <summary>Daje klawiaturze fokus.</summary>
    public async Task FocusAsync()
    {
        try { await _root.FocusAsync(true); } catch { }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender && AutoFocus) await FocusAsync();
    }

    /// <summary>Cyfra z klawiatury; szósta cyfra od razu wysyła PIN.</summary>
    private async Task Press(string digit)
    {
        // Six digits is the hard limit; the sixth press submits, so further keys never get past
        // this check.
        if (Disabled || _pin.Length >= 6) return;
        _pin += digit;
        if (_pin.Length == 6) await SubmitAsync();
    }

    /// <summary>Usuwa ostatnią cyfrę.</summary>
    private void Back()
    {
        if (!Disabled && _pin.Length > 0) _pin = _pin[..^1];
    }

    /// <summary>„OK” — wysyła PIN, gdy ma co najmniej 4 cyfry.</summary>
    private async Task SubmitAsync()
    {
        // Also guarded here because Enter and the sixth digit reach this method without the OK
        // button's disabled state.
        if (Disabled || _pin.Length < 4) return;
        var pin = _pin;
        // The buffer is emptied before the callback, so a rejected PIN leaves the pad ready for a
        // fresh attempt.
        _pin = "";
        await OnSubmit.InvokeAsync(pin);
    }

    private async Task OnKey(KeyboardEventArgs e)
    {
        // Only single ASCII digits count; other characters and keys not listed below are ignored.
        if (e.Key.Length == 1 && char.IsAsciiDigit(e.Key[0])) await Press(e.Key);
        else if (e.Key is "Backspace" or "Delete") Back();
        else if (e.Key == "Enter") await SubmitAsync();
        else if (e.Key == "Escape") await OnCancel.InvokeAsync();
    }
}
