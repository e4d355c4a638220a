/*
 * Renders the cashier's "more" menu as a small PosDialog holding a list of buttons, each of which
 * only reports a KasaMoreAction value through OnAction. The component keeps no state of its own
 * and changes nothing itself, so the parent must apply the action and pass in fresh parameters for
 * the menu to reflect it. Training hides the buyer, e-receipt card, document and park entries.
 * HasLines enables the entries that need a non-empty cart. Paper, EReceiptAllowed and KidAllowed
 * shape the document choice. Closing the dialog is forwarded to OnCancel.
 */
using FenteBex.MAUI.Shared.Components.Kasa;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace FenteBex.MAUI.Shared.Pages.Kasa;

/// <summary>
/// Zgrupowane akcje ekranu kasy: rabat, nabywca, dokument (ePar/papier),
/// odłożenie i czyszczenie koszyka.
/// </summary>
public class KasaMoreDialog : ComponentBase
{
    /// <summary>
    /// When true, only the discount and clear entries are rendered; everything between them is
    /// skipped.
    /// </summary>
    [Parameter] public bool Training { get; set; }
    /// <summary>
    /// Gates discount, park and clear: all three are rendered disabled while the cart has no lines.
    /// </summary>
    [Parameter] public bool HasLines { get; set; }
    /// <summary>
    /// Current document choice: true selects the paper button, shows the printer icon and hides the
    /// e-receipt card entry.
    /// </summary>
    [Parameter] public bool Paper { get; set; }
    /// <summary>
    /// When false, the e-receipt radio is disabled and the document subtitle shows PaperOnlyReason
    /// instead.
    /// </summary>
    [Parameter] public bool EReceiptAllowed { get; set; }
    /// <summary>Zdalne wysłanie na e-mail dostępne.</summary>
    [Parameter] public bool EmailAllowed { get; set; }
    /// <summary>Powód wymuszonego papieru.</summary>
    [Parameter] public string? PaperOnlyReason { get; set; }
    /// <summary>
    /// Subtitle of the buyer entry; null falls back to the "Nie podano" placeholder.
    /// </summary>
    [Parameter] public string? BuyerText { get; set; }
    /// <summary>
    /// Shows the e-receipt card entry, but only together with Paper being false.
    /// </summary>
    [Parameter] public bool KidAllowed { get; set; }
    [Parameter] public string? KidText { get; set; }
    /// <summary>
    /// Single outlet for every entry; the handler must switch on the KasaMoreAction value.
    /// </summary>
    [Parameter] public EventCallback<KasaMoreAction> OnAction { get; set; }
    [Parameter] public EventCallback OnCancel { get; set; }

    /// <summary>
    /// Sequence numbers are fixed per source position so the renderer can diff re-renders; entries
    /// inside the conditional blocks use their own ranges, so showing or hiding them does not
    /// disturb the numbers of the others.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PosDialog>(0);
        builder.AddComponentParameter(1, "Title", "Więcej");
        builder.AddComponentParameter(2, "Size", "sm");
        builder.AddComponentParameter(3, "Id", "kasa-more-dialog");
        // The dialog's own close control is routed to OnCancel, the same callback the parent uses
        // for dismissal.
        builder.AddComponentParameter(4, "OnClose", EventCallback.Factory.Create(this, OnCancel));
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(6, "div");
            content.AddAttribute(7, "class", "kd-list");

            content.OpenElement(8, "button");
            content.AddAttribute(9, "type", "button");
            content.AddAttribute(10, "class", "kd-item");
            content.AddAttribute(11, "id", "kasa-more-discount");
            // Blazor drops a disabled attribute whose value is false, so the button is enabled
            // exactly when HasLines is true.
            content.AddAttribute(12, "disabled", !HasLines);
            content.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnAction.InvokeAsync(KasaMoreAction.Discount)));
            // RenderIcon consumes numbers 14 to 17, which is why the next frame starts at 18; each
            // later icon call leaves the same four-number gap.
            RenderIcon(content, 14, "percent");
            content.AddMarkupContent(18, "\r\n            ");
            // The F4 hint is display text only; this component handles no keyboard input.
            content.AddMarkupContent(19, "<span class=\"kd-item-main\"><strong>Rabat</strong><span>Na paragon albo pozycję <kbd>F4</kbd></span></span>");
            content.CloseElement();

            if (!Training)
            {
                content.OpenElement(20, "button");
                content.AddAttribute(21, "type", "button");
                content.AddAttribute(22, "class", "kd-item");
                content.AddAttribute(23, "id", "kasa-more-buyer");
                content.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnAction.InvokeAsync(KasaMoreAction.Buyer)));
                RenderIcon(content, 25, "id");
                content.AddMarkupContent(29, "\r\n            ");
                content.OpenElement(30, "span");
                content.AddAttribute(31, "class", "kd-item-main");
                content.OpenElement(32, "strong");
                content.AddContent(33, "NIP nabywcy");
                // With EmailAllowed the heading reads "NIP nabywcy / e-mail"; otherwise the empty
                // string adds nothing.
                content.AddContent(34, EmailAllowed ? " / e-mail" : "");
                content.CloseElement();
                content.OpenElement(35, "span");
                content.AddContent(36, BuyerText ?? "Nie podano");
                content.AddContent(37, " ");
                content.AddMarkupContent(38, "<kbd>F3</kbd>");
                content.CloseElement();
                content.CloseElement();
                content.CloseElement();

                // Example: KidAllowed true with Paper true renders no card entry, so switching to
                // paper removes it on the next render.
                if (KidAllowed && !Paper)
                {
                    content.OpenElement(39, "button");
                    content.AddAttribute(40, "type", "button");
                    content.AddAttribute(41, "class", "kd-item");
                    content.AddAttribute(42, "id", "kasa-more-kid");
                    content.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnAction.InvokeAsync(KasaMoreAction.Kid)));
                    RenderIcon(content, 44, "scan");
                    content.AddMarkupContent(48, "\r\n            ");
                    content.OpenElement(49, "span");
                    content.AddAttribute(50, "class", "kd-item-main");
                    content.AddMarkupContent(51, "<strong>Karta e-Paragony</strong>");
                    content.OpenElement(52, "span");
                    content.AddContent(53, KidText ?? "Nie podano");
                    content.CloseElement();
                    content.CloseElement();
                    content.CloseElement();
                }

                // A plain div rather than a button: the row itself is not clickable, only the two
                // segment buttons inside it.
                content.OpenElement(54, "div");
                content.AddAttribute(55, "class", "kd-item km-doc");
                RenderIcon(content, 56, Paper ? "printer" : "mail");
                content.AddMarkupContent(60, "\r\n            ");
                content.OpenElement(61, "span");
                content.AddAttribute(62, "class", "kd-item-main");
                content.AddMarkupContent(63, "<strong>Dokument</strong>");
                content.OpenElement(64, "span");
                // If EReceiptAllowed is false and PaperOnlyReason is null, the subtitle span is
                // left empty.
                content.AddContent(65, EReceiptAllowed ? "Dla tego paragonu" : PaperOnlyReason);
                content.CloseElement();
                content.CloseElement();
                content.AddMarkupContent(66, "\r\n            ");
                content.OpenElement(67, "div");
                content.AddAttribute(68, "class", "kd-seg");
                content.AddAttribute(69, "role", "radiogroup");
                content.AddAttribute(70, "aria-label", "Dokument");
                content.OpenElement(71, "button");
                content.AddAttribute(72, "type", "button");
                content.AddAttribute(73, "role", "radio");
                // aria-checked gets the strings "true" and "false", because a bool false would
                // make Blazor omit the attribute altogether.
                content.AddAttribute(74, "aria-checked", !Paper ? "true" : "false");
                content.AddAttribute(75, "class", !Paper ? "on" : "");
                // Only the e-receipt side can be disabled; the paper button stays clickable
                // whenever it is shown.
                content.AddAttribute(76, "disabled", !EReceiptAllowed);
                content.AddAttribute(77, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnAction.InvokeAsync(KasaMoreAction.EReceipt)));
                content.AddContent(78, "E-paragon");
                content.CloseElement();
                content.AddMarkupContent(79, "\r\n                ");
                content.OpenElement(80, "button");
                content.AddAttribute(81, "type", "button");
                content.AddAttribute(82, "role", "radio");
                content.AddAttribute(83, "aria-checked", Paper ? "true" : "false");
                content.AddAttribute(84, "class", Paper ? "on" : "");
                content.AddAttribute(85, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnAction.InvokeAsync(KasaMoreAction.Paper)));
                content.AddContent(86, "Papier");
                content.CloseElement();
                content.CloseElement();
                content.CloseElement();

                content.AddMarkupContent(87, "\r\n        ");
                content.OpenElement(88, "button");
                content.AddAttribute(89, "type", "button");
                content.AddAttribute(90, "class", "kd-item");
                content.AddAttribute(91, "id", "kasa-more-park");
                // Parking an empty cart is blocked the same way as discount and clear.
                content.AddAttribute(92, "disabled", !HasLines);
                content.AddAttribute(93, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnAction.InvokeAsync(KasaMoreAction.Park)));
                RenderIcon(content, 94, "pause");
                content.AddMarkupContent(98, "\r\n            ");
                content.AddMarkupContent(99, "<span class=\"kd-item-main\"><strong>Odłóż rachunek</strong><span>Wrócisz do niego później <kbd>F7</kbd></span></span>");
                content.CloseElement();
            }

            // Rendered outside the Training check, so clearing is available in every mode once the
            // cart has lines.
            content.OpenElement(100, "button");
            content.AddAttribute(101, "type", "button");
            content.AddAttribute(102, "class", "kd-item km-danger");
            content.AddAttribute(103, "id", "kasa-more-clear");
            content.AddAttribute(104, "disabled", !HasLines);
            content.AddAttribute(105, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnAction.InvokeAsync(KasaMoreAction.Clear)));
            RenderIcon(content, 106, "trash");
            content.AddMarkupContent(110, "\r\n            ");
            content.AddMarkupContent(111, "<span class=\"kd-item-main\"><strong>Wyczyść koszyk</strong><span>Przez chwilę możesz cofnąć</span></span>");
            content.CloseElement();

            content.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>Ikona pozycji listy: span z klasą kd-item-icon (zajmuje 4 kolejne numery).</summary>
    private static void RenderIcon(RenderTreeBuilder builder, int seq, string name)
    {
        // Uses seq through seq + 3, one number per frame; callers must leave that range free
        // before their next sequence number.
        builder.OpenElement(seq, "span");
        builder.AddAttribute(seq + 1, "class", "kd-item-icon");
        builder.OpenComponent<KasaIcon>(seq + 2);
        builder.AddComponentParameter(seq + 3, "Name", name);
        builder.CloseComponent();
        builder.CloseElement();
    }
}
