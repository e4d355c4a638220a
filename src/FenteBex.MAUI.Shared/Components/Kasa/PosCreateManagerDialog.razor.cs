/*
 * Three-step wizard inside PosDialog that creates a till manager: name, PIN, then the same PIN
 * again. When both PINs match, it saves a user with the Manager role through
 * PosUserService.SaveAsync and passes the result to OnCreated. A failed save returns to the name
 * step with the error shown. While saving, _busy blocks closing the dialog and disables the second
 * PIN pad. Dispose cancels a save still in progress.
 */
using FenteBex.MAUI.Shared.Data;
using FenteBex.MAUI.Shared.Services.Pos;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace FenteBex.MAUI.Shared.Components.Kasa;

public class PosCreateManagerDialog : ComponentBase, IDisposable
{
    /// <summary>
    /// Tekst pokazywany na pierwszym kroku — dlaczego kierownik jest potrzebny.
    /// </summary>
    [Parameter] public string? Intro { get; set; }

    /// <summary>
    /// Wywoływane z danymi utworzonego kierownika.
    /// </summary>
    [Parameter] public EventCallback<PosUserInfo> OnCreated { get; set; }

    [Parameter] public EventCallback OnCancel { get; set; }
    [Inject] private PosUserService Users { get; set; } = null!;

    /// <summary>
    /// 0 = name, 1 = PIN, 2 = repeated PIN; the step list marks each item "on" up to the current
    /// step.
    /// </summary>
    private int _step;
    private string _name = "";
    /// <summary>
    /// First PIN entered; kept only until SecondPinAsync compares it, and cleared on a mismatch.
    /// </summary>
    private string? _pin;
    /// <summary>
    /// One error slot shown by whichever step is active; Next and Back clear it.
    /// </summary>
    private string? _error;
    private bool _busy;
    private readonly CancellationTokenSource _cts = new();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PosDialog>(0);
        builder.AddComponentParameter(1, nameof(PosDialog.Title), "Utwórz kierownika kasy");
        builder.AddComponentParameter(2, nameof(PosDialog.Size), "sm");
        builder.AddComponentParameter(3, nameof(PosDialog.Id), "pos-create-manager");
        builder.AddComponentParameter(4, nameof(PosDialog.OnClose), EventCallback.Factory.Create(this, Cancel));
        // While saving, PosDialog disables × and ignores backdrop clicks; Cancel checks _busy as
        // well.
        builder.AddComponentParameter(5, nameof(PosDialog.CloseDisabled), _busy);
        // Passed as a method group, so the content is rebuilt from the current fields on each
        // render of this component.
        builder.AddComponentParameter(6, nameof(PosDialog.ChildContent), (RenderFragment)RenderContent);
        builder.CloseComponent();
    }

    private void RenderContent(RenderTreeBuilder b)
    {
        b.OpenElement(7, "div");
        b.AddAttribute(8, "class", "cm");

        b.OpenElement(10, "ol");
        b.AddAttribute(11, "class", "cm-steps");
        b.AddAttribute(12, "aria-label", "Kroki");
        b.OpenElement(14, "li");
        // _step is never negative, so the first item is always "on"; at step 2 all three are.
        b.AddAttribute(15, "class", _step >= 0 ? "on" : "");
        b.AddContent(17, "Imię");
        b.CloseElement();
        b.OpenElement(19, "li");
        b.AddAttribute(20, "class", _step >= 1 ? "on" : "");
        b.AddContent(22, "PIN");
        b.CloseElement();
        b.OpenElement(24, "li");
        b.AddAttribute(25, "class", _step >= 2 ? "on" : "");
        b.AddContent(27, "Powtórz");
        b.CloseElement();
        b.CloseElement();

        if (!string.IsNullOrEmpty(Intro) && _step == 0)
        {
            b.OpenElement(28, "p");
            b.AddAttribute(29, "class", "cm-text");
            b.AddContent(31, Intro);
            b.CloseElement();
        }

        if (_step == 0)
        {
            b.OpenElement(32, "div");
            b.AddAttribute(33, "class", "kd-section");
            b.AddMarkupContent(35, "<label class=\"kd-label\" for=\"pos-manager-name\">Imię albo nazwa</label>");
            b.OpenElement(36, "input");
            b.AddAttribute(37, "id", "pos-manager-name");
            b.AddAttribute(38, "class", "kd-input");
            b.AddAttribute(39, "maxlength", 32);
            b.AddAttribute(40, "autocomplete", "off");
            b.AddAttribute(41, "data-kasa-enter");
            b.AddAttribute(42, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, NameKey));
            b.AddAttribute(43, "value", BindConverter.FormatValue(_name));
            // The binder updates _name on every keystroke, so the disabled state of "Dalej"
            // follows typing. SetUpdatesAttributeName tells the renderer that the browser itself
            // changes "value".
            b.AddAttribute(44, "oninput", EventCallback.Factory.CreateBinder(this, value => _name = value, _name));
            b.SetUpdatesAttributeName("value");
            b.CloseElement();
            b.CloseElement();

            if (_error != null)
            {
                b.OpenElement(46, "div");
                b.AddAttribute(47, "class", "kd-error");
                b.AddAttribute(48, "role", "alert");
                b.AddContent(50, _error);
                b.CloseElement();
            }

            b.OpenElement(51, "div");
            b.AddAttribute(52, "class", "cm-actions");
            b.OpenElement(54, "button");
            b.AddAttribute(55, "type", "button");
            b.AddAttribute(56, "class", "kd-btn kd-btn-main");
            b.AddAttribute(57, "id", "pos-manager-next");
            // Disabled for empty or whitespace names. Next repeats the check because Enter in the
            // input calls it without the button.
            b.AddAttribute(58, "disabled", string.IsNullOrWhiteSpace(_name));
            b.AddAttribute(59, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Next));
            b.AddContent(61, "Dalej");
            b.CloseElement();
            b.CloseElement();
        }
        else if (_step == 1)
        {
            b.AddMarkupContent(62, "<p class=\"cm-text\">Ustal PIN kierownika (4–6 cyfr). Zapamiętaj go — będzie potrzebny do ustawień kasy.</p>");
            b.OpenComponent<PosPinPad>(63);
            b.AddComponentParameter(64, "OnSubmit", EventCallback.Factory.Create<string>(this, FirstPin));
            b.AddComponentParameter(65, "OnCancel", EventCallback.Factory.Create(this, Back));
            b.AddComponentParameter(66, "Message", _error);
            b.AddComponentParameter(67, "Label", "Nowy PIN kierownika");
            // Distinct keys and sequence numbers make the pad be replaced rather than reused when
            // the step changes, so no typed digits carry over.
            b.SetKey(1);
            b.CloseComponent();
        }
        else
        {
            b.AddMarkupContent(68, "<p class=\"cm-text\">Wpisz ten sam PIN jeszcze raz.</p>");
            b.OpenComponent<PosPinPad>(69);
            b.AddComponentParameter(70, "OnSubmit", EventCallback.Factory.Create<string>(this, SecondPinAsync));
            b.AddComponentParameter(71, "OnCancel", EventCallback.Factory.Create(this, Back));
            b.AddComponentParameter(72, "Disabled", _busy);
            b.AddComponentParameter(73, "Message", _error);
            b.AddComponentParameter(74, "Label", "Powtórz PIN kierownika");
            b.SetKey(2);
            b.CloseComponent();
        }

        b.CloseElement();
    }

    private void NameKey(KeyboardEventArgs e)
    {
        if (e.Key == "Enter")
            Next();
    }

    private void Next()
    {
        if (string.IsNullOrWhiteSpace(_name))
            return;
        _error = null;
        _step = 1;
    }

    private void Back()
    {
        _error = null;
        // Never goes below 0. From step 2 it returns to step 1, and FirstPin then overwrites _pin.
        _step = Math.Max(0, _step - 1);
    }

    private void FirstPin(string pin)
    {
        // A null result means the PIN passed validation. Otherwise the message is passed to the
        // pad as Message and the step stays at 1.
        _error = PosUserService.ValidatePin(pin);
        if (_error != null)
            return;
        _pin = pin;
        _step = 2;
    }

    private async Task SecondPinAsync(string pin)
    {
        // On a mismatch, both entries must be typed again: the step returns to 1 and the stored
        // PIN is dropped.
        if (pin != _pin)
        {
            _error = "PIN-y się różnią — wpisz PIN od nowa.";
            _step = 1;
            _pin = null;
            return;
        }

        _busy = true;
        try
        {
            // The name is trimmed before saving. The token lets Dispose cancel the save when the
            // dialog is removed.
            var result = await Users.SaveAsync(
                new PosUserInput { Name = _name.Trim(), Role = PosRole.Manager, Pin = pin },
                null, _cts.Token);
            // A non-null Value means the user was saved. Otherwise Error is shown on step 0, which
            // renders the error block under the name field.
            if (result.Value is { } u)
            {
                await OnCreated.InvokeAsync(PosUserInfo.From(u));
                return;
            }

            _error = result.Error;
            _step = 0;
        }
        catch (OperationCanceledException)
        {
            // zamknięcie okna podczas zapisu — nie ma co zgłaszać
        }
        finally
        {
            // Reset for every outcome that reaches here, including cancellation, so the dialog can
            // be closed again.
            _busy = false;
        }
    }

    /// <summary>
    /// W trakcie zapisu zamknięcie okna (×, tło) jest zablokowane.
    /// </summary>
    private async Task Cancel()
    {
        // Closing is ignored while a save is running.
        if (!_busy)
            await OnCancel.InvokeAsync();
    }

    public void Dispose()
    {
        // A save still running gets a cancelled token; the resulting OperationCanceledException is
        // swallowed in SecondPinAsync.
        _cts.Cancel();
        _cts.Dispose();
    }
}
