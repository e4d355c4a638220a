/*
 * Static notice for the counter register: a heading, the shared upsell text and a button-styled
 * link to package offers opening in a new tab.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using FenteBex.MAUI.Shared.Components.Kasa;
using FenteBex.MAUI.Shared.Services;

namespace FenteBex.MAUI.Shared.Components.KasaDevice;

public class KasaLicenseNotice : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "kasa-license-notice");
        builder.AddAttribute(2, "id", "kasa-license-notice");
        builder.AddAttribute(3, "style", "display: flex; flex-direction: column;");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "style", "font-weight: 700; font-size: 1.1rem; color: var(--global-palette3); margin-bottom: 0.6rem;");
        builder.AddContent(6, "🔒 Kasa przy ladzie");
        builder.CloseElement();

        // The wording comes from KasaUpsellText, given no parameters.
        builder.OpenComponent<KasaUpsellText>(7);
        builder.CloseComponent();

        builder.OpenElement(8, "a");
        builder.AddAttribute(9, "class", "modern-btn btn-gradient-success");
        builder.AddAttribute(10, "href", "https://cart.easy.tools/customer/products");
        builder.AddAttribute(11, "target", "_blank");
        // Keeps the new tab from reaching this page through window.opener and from receiving its
        // address as referrer.
        builder.AddAttribute(12, "rel", "noopener noreferrer");
        builder.AddAttribute(13, "style", "align-self: flex-start; margin-top: 0.9rem;");
        builder.AddContent(14, "Zobacz pakiety");
        builder.CloseElement();

        builder.CloseElement();
    }
}
