/*
 * Builds the left rail of the till screen directly as a render tree: a fixed brand block, one tab
 * button per entry in Items, then a footer with the parked button, the menu button and a status
 * pill. The component keeps no state of its own. Every value comes from parameters, and every
 * click goes to a parent callback: OnSelect gets the clicked item's key, while OnParked and OnMenu
 * take no argument. The parent must update Selected, ParkedCount and the status texts for the rail
 * to change.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

using FenteBex.MAUI.Shared.Components.Kasa;

namespace FenteBex.MAUI.Shared.Pages.Kasa;

/// <summary>
/// Lewy rail: logo + pionowe przyciski kategorii, i u dołu — odłożone, menu i
/// pigułka stanu kasy.
/// </summary>
public class KasaRail : ComponentBase
{
    /// <summary>
    /// Key of the highlighted category, compared with each item's Key by plain string equality.
    /// </summary>
    [Parameter] public string? Selected { get; set; }
    /// <summary>
    /// While true, no category is shown as selected, whatever Selected holds.
    /// </summary>
    [Parameter] public bool SearchActive { get; set; }
    [Parameter] public EventCallback<string?> OnSelect { get; set; }
    [Parameter] public int ParkedCount { get; set; }
    [Parameter] public EventCallback OnParked { get; set; }
    [Parameter] public EventCallback OnMenu { get; set; }

    /// <summary>Stan drukarki — klasa kropki w pigułce ("ok" / "warn" / "error").</summary>
    [Parameter] public string? PrinterState { get; set; }

    [Parameter] public string? PrinterText { get; set; }

    /// <summary>Tekst dokumentu w pigułce stanu.</summary>
    [Parameter] public string? DocText { get; set; }

    /// <summary>Kategorie na liście.</summary>
    [Parameter] public IReadOnlyList<KasaRailItem> Items { get; set; } = Array.Empty<KasaRailItem>();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "aside");
        builder.AddAttribute(1, "class", "k-rail");
        builder.AddAttribute(2, "aria-label", "Kategorie");
        builder.AddMarkupContent(3, "<div class=\"k-brand\" aria-hidden=\"true\"><span class=\"k-brand-ab\">AB</span><span class=\"k-brand-kasa\">KASA</span></div>\r\n    ");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "k-cats");
        builder.AddAttribute(6, "role", "tablist");
        builder.AddAttribute(7, "aria-label", "Kategorie towarów");
        // Buttons follow the order of Items; an empty list renders an empty tablist.
        foreach (var item in Items)
            RenderCategory(builder, item);
        builder.CloseElement();

        builder.AddMarkupContent(8, "\r\n    ");
        RenderFoot(builder);

        builder.CloseElement();
    }

    private void RenderCategory(RenderTreeBuilder builder, KasaRailItem item)
    {
        // A tab is on only when its key matches and no search is running. For example, Selected
        // "A" and item.Key "A" give on = true, but the same values with SearchActive true give
        // false.
        bool on = item.Key == Selected && !SearchActive;

        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "role", "tab");
        builder.AddAttribute(3, "aria-selected", on ? "true" : "false");
        builder.AddAttribute(4, "class", "k-cat " + (on ? "on" : ""));
        // A null Color yields a null attribute value, which Blazor leaves out. Color "#c00" gives
        // style "--cat:#c00".
        builder.AddAttribute(5, "style", item.Color == null ? null : "--cat:" + item.Color);
        // The lambda captures this item, so each button reports its own Key, possibly null. Using
        // this as the receiver also re-renders the rail after the callback.
        builder.AddAttribute(6, "onclick",
            EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(() => OnSelect.InvokeAsync(item.Key))));

        builder.OpenElement(7, "span");
        builder.AddAttribute(8, "class", "k-cat-mark");
        builder.AddAttribute(9, "aria-hidden", "true");
        // Icons longer than two characters are treated as KasaIcon names. Shorter ones are written
        // as plain text in the mark.
        if (item.Icon.Length > 2)
        {
            builder.OpenComponent<KasaIcon>(10);
            builder.AddComponentParameter(11, "Name", item.Icon);
            builder.AddComponentParameter(12, "Size", 18);
            builder.CloseComponent();
        }
        else
        {
            builder.AddContent(13, item.Icon);
        }
        builder.CloseElement();

        builder.AddMarkupContent(14, "\r\n                ");
        builder.OpenElement(15, "span");
        builder.AddAttribute(16, "class", "k-cat-name");
        builder.AddContent(17, item.Label);
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderFoot(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "k-rail-foot");

        builder.OpenElement(2, "button");
        builder.AddAttribute(3, "type", "button");
        builder.AddAttribute(4, "class", "k-rail-btn");
        builder.AddAttribute(5, "id", "kasa-parked");
        builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnParked));
        builder.OpenComponent<KasaIcon>(7);
        builder.AddComponentParameter(8, "Name", "pause");
        builder.AddComponentParameter(9, "Class", "k-rail-ico");
        builder.CloseComponent();
        builder.AddMarkupContent(10, "\r\n            ");
        builder.AddMarkupContent(11, "<span>Odłożone</span>");
        // The badge appears only for a positive count, so 0 shows just the label.
        if (ParkedCount > 0)
        {
            builder.OpenElement(12, "span");
            builder.AddAttribute(13, "class", "k-rail-count");
            builder.AddContent(14, ParkedCount);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.AddMarkupContent(15, "\r\n        ");
        builder.OpenElement(16, "button");
        builder.AddAttribute(17, "type", "button");
        builder.AddAttribute(18, "class", "k-rail-btn");
        builder.AddAttribute(19, "id", "kasa-menu");
        builder.AddAttribute(20, "aria-label", "Menu");
        builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnMenu));
        builder.OpenComponent<KasaIcon>(22);
        builder.AddComponentParameter(23, "Name", "menu");
        builder.AddComponentParameter(24, "Class", "k-rail-ico");
        builder.CloseComponent();
        builder.AddMarkupContent(25, "\r\n            ");
        builder.AddMarkupContent(26, "<span>Menu</span>");
        builder.CloseElement();

        builder.AddMarkupContent(27, "\r\n        ");
        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "k-status");
        // Printer text is shown only as a tooltip; null leaves out the title attribute.
        builder.AddAttribute(30, "title", PrinterText);
        builder.OpenElement(31, "span");
        // The state is appended as a second class, so "warn" gives "k-dot warn".
        builder.AddAttribute(32, "class", "k-dot " + PrinterState);
        builder.AddAttribute(33, "aria-hidden", "true");
        builder.CloseElement();
        builder.AddMarkupContent(34, "\r\n            ");
        builder.OpenElement(35, "span");
        builder.AddAttribute(36, "class", "k-status-text");
        builder.AddContent(37, DocText);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }
}
