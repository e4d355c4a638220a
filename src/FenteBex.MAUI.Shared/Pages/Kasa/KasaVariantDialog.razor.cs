/*
 * Shows the variants of one product group as a grid of single-choice buttons inside a PosDialog.
 * BuildRenderTree sets the dialog's title, size and id, and passes RenderVariantGrid as its child
 * content. Clicking a variant button raises OnPick with that variant. Closing the dialog raises
 * OnCancel. Each button shows a shortened variant name and either a price or a fixed text label.
 */
using FenteBex.MAUI.Shared.Components.Kasa;
using FenteBex.MAUI.Shared.Data;
using FenteBex.MAUI.Shared.Services.Pos;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace FenteBex.MAUI.Shared.Pages.Kasa;

/// <summary>
/// Modal with single-choice variant buttons — used by cashier-view.
/// Pick button = terminal touch-friendly. Cancel = close.
/// </summary>
public class KasaVariantDialog : ComponentBase
{
    [Parameter, EditorRequired] public string GroupName { get; set; } = "";
    [Parameter, EditorRequired] public IReadOnlyList<PosProduct> Variants { get; set; } = Array.Empty<PosProduct>();
    [Parameter] public EventCallback<PosProduct> OnPick { get; set; }
    [Parameter] public EventCallback OnCancel { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PosDialog>(0);
        builder.AddComponentParameter(1, "Title", GroupName);
        builder.AddComponentParameter(2, "Size", "md");
        builder.AddComponentParameter(3, "Id", "kasa-variants");
        // OnCancel is wrapped with this component as the receiver, so closing the dialog goes
        // through a callback bound to this component.
        builder.AddComponentParameter(4, "OnClose", EventCallback.Factory.Create(this, OnCancel));
        builder.AddAttribute(5, "ChildContent", (RenderFragment)RenderVariantGrid);
        builder.CloseComponent();
    }

    private void RenderVariantGrid(RenderTreeBuilder grid)
    {
        grid.OpenElement(6, "div");
        grid.AddAttribute(7, "class", "kv-grid");
        foreach (var variant in Variants)
        {
            // Each button's click handler captures its own variant through this local copy.
            var picked = variant;
            grid.OpenElement(8, "button");
            grid.AddAttribute(9, "type", "button");
            grid.AddAttribute(10, "class", "kv-item");
            grid.AddAttribute(11, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => OnPick.InvokeAsync(picked)));

            grid.OpenElement(12, "span");
            grid.AddAttribute(13, "class", "kv-name");
            grid.AddContent(14, VariantName(picked));
            grid.CloseElement();

            // Adds raw whitespace markup between the name span and the price span.
            grid.AddMarkupContent(15, "\r\n                ");

            grid.OpenElement(16, "span");
            grid.AddAttribute(17, "class", "kv-price");
            // When PriceAtSale is set, a fixed text label replaces the formatted PriceBrutto.
            grid.AddContent(18, picked.PriceAtSale ? "cena przy sprzedaży" : PosFormat.Money(picked.PriceBrutto));
            grid.CloseElement();

            grid.CloseElement();
        }
        grid.CloseElement();
    }

    /// <summary>
    /// Falls back to Name when DisplayName is blank, then drops the group-name prefix. For example,
    /// with group "Cola", "Cola 0.5L" becomes "0.5L". The match ignores case under the current
    /// culture. "Cola " is returned unchanged, because nothing follows the space.
    /// </summary>
    private string VariantName(PosProduct v)
    {
        var dn = string.IsNullOrWhiteSpace(v.DisplayName) ? v.Name : v.DisplayName;
        if (dn.StartsWith(GroupName + " ", StringComparison.CurrentCultureIgnoreCase) && dn.Length > GroupName.Length + 1)
            return dn[(GroupName.Length + 1)..];
        return dn;
    }
}
