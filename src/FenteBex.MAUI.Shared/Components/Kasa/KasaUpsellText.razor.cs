/*
 * Renders a fixed Polish notice that the till is available only in some packages, lists its
 * features and says where the package can be changed.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace FenteBex.MAUI.Shared.Components.Kasa;

public class KasaUpsellText : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Markup content is inserted as raw HTML without encoding. The emoji sit in aria-hidden
        // spans, so screen readers read only the text. With no parameters, the output never
        // changes between renders.
        builder.AddMarkupContent(0,
            "<div class=\"ku\"><p class=\"ku-lead\">Kasa jest w pakietach <strong>Własne logo</strong> i <strong>White label</strong>. Twój obecny pakiet jej nie obejmuje.</p>\r\n" +
            "    <ul class=\"ku-list\"><li><span aria-hidden=\"true\">🖼\uFE0F</span> Kafelki ze zdjęciami towarów — sprzedaż jednym dotknięciem</li>\r\n" +
            "        <li><span aria-hidden=\"true\">📷</span> Skanowanie kodów aparatem telefonu lub tabletu i czytnikiem</li>\r\n" +
            "        <li><span aria-hidden=\"true\">％</span> Rabaty, dodatki (np. „duże, owsiane”) i odłożone rachunki</li>\r\n" +
            "        <li><span aria-hidden=\"true\">🧾</span> E-paragon z kodem QR na ekranie — klient skanuje telefonem</li>\r\n" +
            "        <li><span aria-hidden=\"true\">👥</span> Kasjerzy z PIN-em i zgoda kierownika na większe rabaty</li></ul>\r\n" +
            "    <p class=\"ku-small\">Pakiet zmienisz w panelu zakupowym — kasa włączy się sama po odświeżeniu licencji.</p></div>");
    }
}
