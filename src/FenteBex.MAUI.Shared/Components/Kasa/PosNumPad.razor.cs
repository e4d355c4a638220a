/*
 * Shows an on-screen number pad for typing a price, quantity or discount as text, and turns each
 * click or physical key into a new text value. Press and Back work out the next text from the
 * current Value and raise ValueChanged; the pad keeps no copy of the text, so the parent has to
 * pass the new text back in through Value. The only state it holds itself is _touched, which lets
 * the first key replace the current value. OnKey sends physical keys down the same Press and Back
 * paths.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace FenteBex.MAUI.Shared.Components.Kasa;

/// <summary>
/// Klawiatura numeryczna kasy — cyfry 0-9, przecinek albo „00” oraz przycisk „⌫”.
///
/// Daje duże, łatwe do trafienia cyfry na ekranie dotykowym do wpisywania
/// ceny, ilości czy rabatu.
///
/// <para>Element ma <c>tabindex</c>, więc obsługuje też klawiaturę fizyczną:
/// cyfry, przecinek/kropkę, Backspace/Delete, Enter i Esc.</para>
/// </summary>
public class PosNumPad : ComponentBase
{
    /// <summary>
    /// Digit keys in the order they are drawn. The comma or "00" key, then "0", then backspace are
    /// added after the ninth key.
    /// </summary>
    private static readonly string[] Digits = ["7", "8", "9", "4", "5", "6", "1", "2", "3"];

    /// <summary>Bieżąca wartość jako napis (np. „12,”).</summary>
    [Parameter] public string Value { get; set; } = "";
    [Parameter] public EventCallback<string> ValueChanged { get; set; }
    [Parameter] public bool Disabled { get; set; }

    /// <summary>Enter na klawiaturze — „Zatwierdź/Zapisz”.</summary>
    [Parameter] public EventCallback OnEnter { get; set; }
    [Parameter] public EventCallback OnCancel { get; set; }

    /// <summary>Czy pokazać przycisk przecinka (inaczej „00”).</summary>
    [Parameter] public bool AllowDecimal { get; set; } = true;

    /// <summary>Maksymalna długość wpisanego napisu.</summary>
    [Parameter] public int MaxLength { get; set; } = 9;
    [Parameter] public string Label { get; set; } = "Klawiatura numeryczna";

    /// <summary>Czy wziąć fokus zaraz po pierwszym renderze.</summary>
    [Parameter] public bool AutoFocus { get; set; } = true;

    /// <summary>
    /// Filled in by AddElementReferenceCapture on each render, so FocusAsync can only focus the
    /// element once it has been rendered.
    /// </summary>
    ElementReference _root;

    /// <summary>Pierwszy klawisz po otwarciu nadpisuje wartość, później dopisuje.</summary>
    [Parameter] public bool ReplaceOnFirstKey { get; set; }

    /// <summary>Zachować wiodące „0” przy dopisywaniu kolejnych cyfr.</summary>
    [Parameter] public bool KeepLeadingZero { get; set; }
    /// <summary>
    /// Set by the first Press or Back and never cleared here, so ReplaceOnFirstKey only clears the
    /// value once per component instance.
    /// </summary>
    bool _touched;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "np");
        __builder.AddAttribute(2, "tabindex", "0");
        __builder.AddAttribute(3, "data-kasa-local");
        __builder.AddAttribute(4, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));
        // Stops the browser's own handling of every keydown on the pad, not only the keys that
        // OnKey handles.
        __builder.AddEventPreventDefaultAttribute(5, "onkeydown", true);
        __builder.AddAttribute(6, "role", "group");
        __builder.AddAttribute(7, "aria-label", Label);
        __builder.AddAttribute(8, "b-hdoulp479q");
        __builder.AddElementReferenceCapture(9, value => _root = value);
        foreach (var digit in Digits)
        {
            __builder.OpenElement(10, "button");
            __builder.AddAttribute(11, "type", "button");
            __builder.AddAttribute(12, "class", "np-key");
            __builder.AddAttribute(13, "disabled", Disabled);
            __builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Press(digit)));
            __builder.AddAttribute(15, "b-hdoulp479q");
            __builder.AddContent(16, digit);
            __builder.CloseElement();
        }
        if (AllowDecimal)
        {
            __builder.OpenElement(17, "button");
            __builder.AddAttribute(18, "type", "button");
            __builder.AddAttribute(19, "class", "np-key");
            __builder.AddAttribute(20, "disabled", Disabled);
            __builder.AddAttribute(21, "aria-label", "Przecinek");
            __builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Press(",")));
            __builder.AddAttribute(23, "b-hdoulp479q");
            __builder.AddContent(24, ",");
            __builder.CloseElement();
        }
        else
        {
            __builder.OpenElement(25, "button");
            __builder.AddAttribute(26, "type", "button");
            __builder.AddAttribute(27, "class", "np-key");
            __builder.AddAttribute(28, "disabled", Disabled);
            __builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Press("00")));
            __builder.AddAttribute(30, "b-hdoulp479q");
            __builder.AddContent(31, "00");
            __builder.CloseElement();
        }
        __builder.OpenElement(32, "button");
        __builder.AddAttribute(33, "type", "button");
        __builder.AddAttribute(34, "class", "np-key");
        __builder.AddAttribute(35, "disabled", Disabled);
        __builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Press("0")));
        __builder.AddAttribute(37, "b-hdoulp479q");
        __builder.AddContent(38, "0");
        __builder.CloseElement();
        __builder.AddMarkupContent(39, "\r\n    ");
        __builder.OpenElement(40, "button");
        __builder.AddAttribute(41, "type", "button");
        __builder.AddAttribute(42, "class", "np-key np-back");
        // Backspace stays disabled while the value is empty, because Back would do nothing then.
        __builder.AddAttribute(43, "disabled", Disabled || string.IsNullOrEmpty(Value));
        __builder.AddAttribute(44, "aria-label", "Usuń cyfrę");
        __builder.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Back));
        __builder.AddAttribute(46, "b-hdoulp479q");
        __builder.AddMarkupContent(47, "⌫");
        __builder.CloseElement();
        __builder.CloseElement();
    }

    /// <summary>Daje klawiaturze fokus.</summary>
    public async Task FocusAsync()
    {
        try { await _root.FocusAsync(true); } catch { /* okno może spaść z DOM właśnie teraz */ }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Focus is only set after the first render, because before that _root has not been
        // captured yet.
        if (firstRender && AutoFocus) await FocusAsync();
    }

    private async Task Press(string key)
    {
        if (Disabled) return;

        // With ReplaceOnFirstKey and a Value of "12,50", pressing "3" starts from "" and gives
        // "3". The next "4" appends to give "34".
        var v = ReplaceOnFirstKey && !_touched ? "" : Value ?? "";
        _touched = true;

        if (key == ",")
        {
            if (v.Contains(',')) return;
            // A second comma is ignored. On an empty value the comma gives "0,", and "12" becomes
            // "12,".
            v = v.Length == 0 ? "0," : v + ",";
        }
        else
        {
            // Granica groszy: po przecinku najwyżej dwie cyfry.
            var comma = v.IndexOf(',');
            // Counts the digits after the comma once the key is added. For "12,5" and "0": 4-2-1+1
            // = 2, so "12,50" is accepted. Another "0" gives 3, so the key is dropped.
            if (comma >= 0 && v.Length - comma - 1 + key.Length > 2) return;
            // „0” to tylko zaślepka pustego pola — wpisywanie „05” ma dać „5”.
            if (v == "0" && !KeepLeadingZero) v = "";
            v += key;
        }

        // The length check applies to the finished text, commas included. With MaxLength 9, a
        // tenth character is rejected and ValueChanged is not raised.
        if (v.Length > MaxLength) return;
        await ValueChanged.InvokeAsync(v);
    }

    private async Task Back()
    {
        if (Disabled) return;
        // Backspace also counts as the first key, so a digit typed after it is appended instead of
        // replacing the value.
        _touched = true;
        var v = Value ?? "";
        if (v.Length == 0) return;
        // Removes only the last character. "0," becomes "0", and "5" becomes "".
        await ValueChanged.InvokeAsync(v[..^1]);
    }

    private async Task OnKey(KeyboardEventArgs e)
    {
        // A comma or a period becomes the comma key only when AllowDecimal is true; otherwise both
        // are ignored. Enter and Escape go straight to the parent's callbacks, and Disabled is
        // checked only inside Press and Back.
        if (e.Key.Length == 1 && char.IsAsciiDigit(e.Key[0])) await Press(e.Key);
        else if (AllowDecimal && e.Key is "," or ".") await Press(",");
        else if (e.Key is "Backspace" or "Delete") await Back();
        else if (e.Key == "Enter") await OnEnter.InvokeAsync();
        else if (e.Key == "Escape") await OnCancel.InvokeAsync();
    }
}
