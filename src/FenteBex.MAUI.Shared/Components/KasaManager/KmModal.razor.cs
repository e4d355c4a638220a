/*
 * Renders a modal dialog: a focusable overlay, a backdrop, a header with the title and a close
 * button, the body with an optional error banner, and an optional footer. Every way of closing
 * (backdrop click, close button or Escape) goes through Close, which does nothing while Busy is
 * set and otherwise only raises OnClose, leaving removal of the modal to the parent. After the
 * first render the overlay takes focus so key presses reach its handler.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Threading.Tasks;

namespace FenteBex.MAUI.Shared.Components.KasaManager;

public class KmModal : ComponentBase
{
    [Parameter, EditorRequired] public string Title { get; set; } = "";
    [Parameter] public string TitleId { get; set; } = "km-modal-title";
    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Parameter] public RenderFragment? Footer { get; set; }
    [Parameter] public string? Error { get; set; }
    [Parameter] public bool Busy { get; set; }
    [Parameter] public bool Wide { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }
    private ElementReference _overlay;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "modal-overlay km-overlay");
        // tabindex -1 lets the overlay take focus from code without joining the tab order; keydown
        // events from any focused child bubble up to it, so Escape works anywhere inside.
        builder.AddAttribute(2, "tabindex", "-1");
        builder.AddAttribute(3, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, KeyDown));
        // The reference is filled during rendering and is usable only after render, which is why
        // focusing happens in OnAfterRenderAsync.
        builder.AddElementReferenceCapture(4, value => _overlay = value);

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "km-backdrop");
        builder.AddAttribute(7, "aria-hidden", "true");
        builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.CloseElement();

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "modal-content km-modal " + (Wide ? "km-modal-wide" : ""));
        builder.AddAttribute(11, "role", "dialog");
        builder.AddAttribute(12, "aria-modal", "true");
        // aria-labelledby and the h2 id both use TitleId, so the dialog's accessible name is the
        // Title text.
        builder.AddAttribute(13, "aria-labelledby", TitleId);

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "modal-header km-modal-header");
        builder.OpenElement(16, "h2");
        builder.AddAttribute(17, "id", TitleId);
        builder.AddContent(18, Title);
        builder.CloseElement();
        builder.OpenElement(19, "button");
        builder.AddAttribute(20, "type", "button");
        builder.AddAttribute(21, "class", "km-modal-close");
        builder.AddAttribute(22, "title", "Zamknij");
        builder.AddAttribute(23, "aria-label", "Zamknij");
        builder.AddAttribute(24, "disabled", Busy);
        builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddMarkupContent(26, "×");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "modal-body km-modal-body");
        // The error banner follows the child content, and an empty string counts as no error.
        builder.AddContent(29, ChildContent);
        if (!string.IsNullOrEmpty(Error))
        {
            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "warning-banner km-modal-error");
            builder.AddAttribute(32, "role", "alert");
            builder.AddContent(33, Error);
            builder.CloseElement();
        }
        builder.CloseElement();

        if (Footer != null)
        {
            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "modal-footer km-modal-footer");
            builder.AddContent(36, Footer);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>Moja modalka nie ma dostępności z biblioteki — dialog, focus i Escape robione tu.</summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender) return;
        // Focus failures are swallowed: the dialog still renders and works, but Escape then fires
        // only once the user focuses something inside it.
        try { await _overlay.FocusAsync(); }
        catch (Exception ex) when (ex is Microsoft.JSInterop.JSException or InvalidOperationException or TaskCanceledException) { }
    }

    /// <summary>
    /// The Busy check also guards the backdrop and Escape, which cannot be disabled the way the
    /// close button is.
    /// </summary>
    private async Task Close() { if (!Busy) await OnClose.InvokeAsync(); }

    private async Task KeyDown(KeyboardEventArgs e)
    {
        if (e.Key == "Escape") await Close();
    }
}
