/*
 * Collects the e-receipt card identifier for the receipt being closed. On the first parameter set
 * it copies the normalized Kid into _kid, which PosNumPad then edits through ValueChanged. The
 * display, the error line and the save button all read that field on each render. Saving sends the
 * normalized value through OnSave, removing sends null through the same callback, and closing the
 * dialog or cancelling the pad calls OnCancel.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using FenteBex.MAUI.Shared.Components.Kasa;
using FenteBex.Printers;

namespace FenteBex.MAUI.Shared.Pages.Kasa;

/// <summary>
/// Identyfikator karty e-Paragonów przy zamknięciu paragonu. Klient pokazuje <b>kod karty</b> (15 cyfr)
/// w swojej aplikacji e-Paragonów.
/// </summary>
public class KasaKidDialog : ComponentBase
{
    public const string InvalidText = "Ten numer karty jest błędny — zeskanuj go jeszcze raz.";

    [Parameter] public string? Kid { get; set; }
    [Parameter] public EventCallback<string?> OnSave { get; set; }
    [Parameter] public EventCallback OnCancel { get; set; }

    private string? _kid;
    private bool    _init;

    /// <summary>
    /// The error appears only once the entry has the full length and still fails validation, so a
    /// number still being typed shows no error.
    /// </summary>
    private string? Error => _kid is { Length: EReceiptKid.Length } && !EReceiptKid.IsValid(_kid) ? InvalidText : null;
    private bool CanSave => EReceiptKid.IsValid(_kid);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PosDialog>(0);
        builder.AddComponentParameter(1, "Title", "Karta e-Paragony");
        builder.AddComponentParameter(2, "Size", "md");
        builder.AddComponentParameter(3, "Id", "kasa-kid");
        builder.AddComponentParameter(4, "OnClose", EventCallback.Factory.Create(this, OnCancel));
        // Body and footer go in as RenderFragments of this component, so they render from its
        // current _kid.
        builder.AddAttribute(5, "ChildContent", (RenderFragment)RenderBody);
        builder.AddAttribute(6, "Footer", (RenderFragment)RenderFooter);
        builder.CloseComponent();
    }

    private void RenderBody(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "kd-section");
        builder.AddMarkupContent(2, "<p class=\"kd-muted\">Klient pokazuje kod karty w aplikacji e-Paragony. Zeskanuj go czytnikiem albo wpisz 15 cyfr.</p>");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "kd-display kb-nip " + (Error == null ? "" : "bad"));
        builder.AddMarkupContent(5, "<span>Karta</span> ");
        builder.OpenElement(6, "strong");
        builder.AddAttribute(7, "id", "kasa-kid-number");
        builder.AddContent(8, string.IsNullOrEmpty(_kid) ? "—" : _kid);
        builder.CloseElement();
        builder.CloseElement();

        if (Error is { } error)
        {
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "kd-error");
            builder.AddAttribute(11, "role", "alert");
            builder.AddAttribute(12, "id", "kasa-kid-error");
            builder.AddContent(13, error);
            builder.CloseElement();
        }

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "style", "margin-top: 10px;");
        builder.OpenComponent<PosNumPad>(16);
        builder.AddComponentParameter(17, "AllowDecimal", false);
        builder.AddComponentParameter(18, "KeepLeadingZero", true);
        // The pad limits input to EReceiptKid.Length and keeps leading zeros, because the
        // identifier is a digit string, not a number.
        builder.AddComponentParameter(19, "MaxLength", EReceiptKid.Length);
        // Enter on the pad uses the same SaveAsync as the button, so the CanSave check inside it
        // is the only guard on that path.
        builder.AddComponentParameter(20, "OnEnter", EventCallback.Factory.Create(this, SaveAsync));
        builder.AddComponentParameter(21, "OnCancel", EventCallback.Factory.Create(this, OnCancel));
        builder.AddComponentParameter(22, "Label", "Numer karty");
        builder.AddComponentParameter(23, "Value", _kid);
        // Each keypress writes straight into _kid; the parent's Kid stays as it was until save.
        builder.AddComponentParameter(24, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _kid = value));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderFooter(RenderTreeBuilder builder)
    {
        // Remove appears only when the parent passed an existing card; this checks Kid, not the
        // value being edited.
        if (!string.IsNullOrEmpty(Kid))
        {
            builder.OpenElement(0, "button");
            builder.AddAttribute(1, "type", "button");
            builder.AddAttribute(2, "class", "kd-btn kd-btn-warn");
            builder.AddAttribute(3, "id", "kasa-kid-remove");
            builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RemoveAsync));
            builder.AddContent(5, "Usuń");
            builder.CloseElement();
        }

        builder.OpenElement(6, "button");
        builder.AddAttribute(7, "type", "button");
        builder.AddAttribute(8, "class", "kd-btn kd-btn-main");
        builder.AddAttribute(9, "id", "kasa-kid-save");
        builder.AddAttribute(10, "disabled", !CanSave);
        builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        builder.AddContent(12, "Zapisz");
        builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        // Kid is copied only once, so later parent re-renders don't overwrite what the cashier is
        // typing.
        if (_init) return;
        _init = true;
        _kid = EReceiptKid.Normalize(Kid);
    }

    private async Task SaveAsync()
    {
        // Needed because Enter on the numpad reaches here without going through the disabled
        // button.
        if (!CanSave) return;
        await OnSave.InvokeAsync(EReceiptKid.Normalize(_kid));
    }

    /// <summary>
    /// A null through OnSave tells the parent to clear the card.
    /// </summary>
    private async Task RemoveAsync() => await OnSave.InvokeAsync(null);
}
