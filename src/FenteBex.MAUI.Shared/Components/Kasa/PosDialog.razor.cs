/*
 * Renders a modal sheet made of an overlay, a backdrop and a panel with role "dialog". The panel
 * holds an optional header (Header, or a Title heading plus a × button), the body and an optional
 * footer. Backdrop clicks and × both go through CloseAsync. It does nothing when there is no
 * OnClose delegate or when CloseDisabled is set. Attributes that match no parameter are copied
 * onto the overlay.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace FenteBex.MAUI.Shared.Components.Kasa;

public class PosDialog : ComponentBase
{
    /// <summary>
    /// Identyfikator okna. Gdy podany, nagłówek dostaje identyfikator
    /// Id + "-title" (aria-labelledby); bez niego dostaje losowy, by dwa
    /// okna naraz nie dzieliły jednego podpisu.
    /// </summary>
    [Parameter] public string? Id { get; set; }

    /// <summary>
    /// Zamknięcie przez × i tło ekranu. Bez delegatu przycisk × nie jest
    /// pokazywany, a kliknięcie tła nic nie robi.
    /// </summary>
    [Parameter] public EventCallback OnClose { get; set; }

    /// <summary>
    /// Blokada zamknięcia w trakcie operacji (np. zapisu).
    /// </summary>
    [Parameter] public bool CloseDisabled { get; set; }

    /// <summary>
    /// Collects attributes that match no parameter and applies them to the overlay div.
    /// </summary>
    [Parameter(CaptureUnmatchedValues = true)]
    public Dictionary<string, object>? Attributes { get; set; }
    [Parameter] public string? Title { get; set; }
    [Parameter] public RenderFragment? Header { get; set; }   // zamiennik Title

    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Parameter] public RenderFragment? Footer { get; set; }

    /// <summary>"full" — okno na pełny ekran.</summary>
    [Parameter] public string? Kind { get; set; }

    /// <summary>Rozmiar panelu: md (domyślny), sm, lg — klasa kd-{Size}.</summary>
    [Parameter] public string Size { get; set; } = "md";

    /// <summary>
    /// Dodatkowe klasy panelu okna (np. <c>"pda-okno"</c>).
    /// </summary>
    [Parameter] public string? Class { get; set; }

    private Task CloseAsync()
    {
        // One guard for both the backdrop and ×; the × button is also rendered disabled while
        // CloseDisabled is set.
        return !OnClose.HasDelegate || CloseDisabled ? Task.CompletedTask : OnClose.InvokeAsync();
    }

    /// <summary>
    /// Eight hex characters from a Guid, e.g. "kd-1a2b3c4d". It is created once per instance, so
    /// the id stays the same across renders.
    /// </summary>
    private readonly string _titleId = "kd-" + Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// For example, Id "pos-create-manager" gives "pos-create-manager-title".
    /// </summary>
    private string TitleId => Id is null ? _titleId : Id + "-title";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // Any Kind other than "full" leaves just "kd-overlay " with a trailing space.
        builder.AddAttribute(1, "class", "kd-overlay " + (Kind == "full" ? "kd-full" : ""));
        builder.AddMultipleAttributes(2, Attributes);

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "kd-backdrop");
        builder.AddAttribute(6, "aria-hidden", "true");
        builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAsync));
        builder.CloseElement();

        builder.OpenElement(10, "div");
        // Size "sm" with no Class gives "kd-sheet kd-sm ", because string concatenation treats
        // null as empty.
        builder.AddAttribute(11, "class", "kd-sheet kd-" + Size + " " + Class);
        builder.AddAttribute(12, "role", "dialog");
        builder.AddAttribute(13, "aria-modal", "true");
        builder.AddAttribute(14, "aria-labelledby", TitleId);
        // With a null Id, Blazor omits the id attribute.
        builder.AddAttribute(15, "id", Id);

        if (Title != null || Header != null)
        {
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "kd-head");
            // Header takes precedence over Title when both are given; only the Title heading
            // carries TitleId.
            if (Header != null)
            {
                builder.AddContent(20, Header);
            }
            else
            {
                builder.OpenElement(21, "h2");
                builder.AddAttribute(22, "class", "kd-title");
                builder.AddAttribute(23, "id", TitleId);
                builder.AddContent(25, Title);
                builder.CloseElement();
            }

            // The × button appears only when a close delegate exists, matching the guard in
            // CloseAsync.
            if (OnClose.HasDelegate)
            {
                builder.OpenElement(26, "button");
                builder.AddAttribute(27, "type", "button");
                builder.AddAttribute(28, "class", "kd-close");
                builder.AddAttribute(29, "aria-label", "Zamknij");
                builder.AddAttribute(30, "title", "Zamknij (Esc)");
                builder.AddAttribute(31, "disabled", CloseDisabled);
                builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAsync));
                builder.AddMarkupContent(34, "×");
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "class", "kd-body");
        builder.AddContent(38, ChildContent);
        builder.CloseElement();

        if (Footer != null)
        {
            builder.OpenElement(39, "div");
            builder.AddAttribute(40, "class", "kd-foot");
            builder.AddContent(42, Footer);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }
}
