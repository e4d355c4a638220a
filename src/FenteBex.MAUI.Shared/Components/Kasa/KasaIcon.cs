using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace FenteBex.MAUI.Shared.Components.Kasa;

/// <summary>Ikona SVG kasy rysowana w kodzie (jak <c>KmIcon</c> kierownika) — żadnych plików graficznych.</summary>
public class KasaIcon : ComponentBase
{
    /// <summary>
    /// Lookup is ordinal, so names are case-sensitive and "Search" draws the fallback circle.
    /// </summary>
    private static readonly Dictionary<string, string> Paths = new(StringComparer.Ordinal)
    {
        ["search"] = "<circle cx=\"11\" cy=\"11\" r=\"6.5\"></circle><path d=\"M16 16l4.5 4.5\"></path>",
        ["x"] = "<path d=\"M6 6l12 12M18 6L6 18\"></path>",
        ["scan"] = "<path d=\"M4 8V5h3M17 5h3v3M20 16v3h-3M7 19H4v-3\"></path><path d=\"M8 9v6M11 9v6M14 9v6M17 9v6\"></path>",
        ["menu"] = "<path d=\"M4 7h16M4 12h16M4 17h16\"></path>",
        ["check"] = "<path d=\"M5 12.5l4.5 4.5L19 7.5\"></path>",
        ["pause"] = "<rect x=\"6\" y=\"5\" width=\"4\" height=\"14\" rx=\"1\"></rect><rect x=\"14\" y=\"5\" width=\"4\" height=\"14\" rx=\"1\"></rect>",
        ["receipt"] = "<path d=\"M6 3h12v18l-3-2-3 2-3-2-3 2V3z\"></path><path d=\"M9 8h6M9 12h6\"></path>",
        ["trash"] = "<path d=\"M4 7h16M9 7V4h6v3M6 7l1 13h10l1-13\"></path>",
        ["percent"] = "<path d=\"M19 5L5 19\"></path><circle cx=\"7\" cy=\"7\" r=\"2.5\"></circle><circle cx=\"17\" cy=\"17\" r=\"2.5\"></circle>",
        ["more"] = "<circle cx=\"5\" cy=\"12\" r=\"1.2\"></circle><circle cx=\"12\" cy=\"12\" r=\"1.2\"></circle><circle cx=\"19\" cy=\"12\" r=\"1.2\"></circle>",
        ["lock"] = "<rect x=\"5\" y=\"11\" width=\"14\" height=\"10\" rx=\"2\"></rect><path d=\"M8 11V8a4 4 0 018 0v3\"></path>",
        ["printer"] = "<path d=\"M7 9V3h10v6\"></path><rect x=\"3\" y=\"9\" width=\"18\" height=\"8\" rx=\"2\"></rect><path d=\"M7 14h10v7H7z\"></path>",
        ["mail"] = "<rect x=\"3\" y=\"5\" width=\"18\" height=\"14\" rx=\"2\"></rect><path d=\"M3 7l9 6 9-6\"></path>",
        ["shield"] = "<path d=\"M12 3l8 3v6c0 5-3.5 8-8 9-4.5-1-8-4-8-9V6z\"></path>",
        ["plus"] = "<path d=\"M12 5v14M5 12h14\"></path>",
        ["minus"] = "<path d=\"M5 12h14\"></path>",
        ["phone"] = "<rect x=\"7\" y=\"2.5\" width=\"10\" height=\"19\" rx=\"2\"></rect><path d=\"M11 18h2\"></path>",
        ["pencil"] = "<path d=\"M4 20l1-4L16 5l3 3L8 19z\"></path><path d=\"M14 7l3 3\"></path>",
        ["cash"] = "<rect x=\"2.5\" y=\"6\" width=\"19\" height=\"12\" rx=\"2\"></rect><circle cx=\"12\" cy=\"12\" r=\"2.5\"></circle><path d=\"M6 9v.01M18 15v.01\"></path>",
        ["card"] = "<rect x=\"2.5\" y=\"5\" width=\"19\" height=\"14\" rx=\"2\"></rect><path d=\"M2.5 10h19M6 15h4\"></path>",
        ["star"] = "<path d=\"M12 3.5l2.6 5.4 5.9.8-4.3 4.1 1 5.8-5.2-2.8-5.2 2.8 1-5.8-4.3-4.1 5.9-.8z\"></path>",
        ["grid"] = "<rect x=\"3\" y=\"3\" width=\"7\" height=\"7\" rx=\"1.5\"></rect><rect x=\"14\" y=\"3\" width=\"7\" height=\"7\" rx=\"1.5\"></rect><rect x=\"3\" y=\"14\" width=\"7\" height=\"7\" rx=\"1.5\"></rect><rect x=\"14\" y=\"14\" width=\"7\" height=\"7\" rx=\"1.5\"></rect>",
        ["user"] = "<circle cx=\"12\" cy=\"8\" r=\"4\"></circle><path d=\"M4 21c1-4.5 4-7 8-7s7 2.5 8 7\"></path>",
        ["logout"] = "<path d=\"M14 4h5v16h-5\"></path><path d=\"M10 8l-4 4 4 4\"></path><path d=\"M6 12h10\"></path>",
        ["monitor"] = "<rect x=\"3\" y=\"4\" width=\"18\" height=\"12\" rx=\"2\"></rect><path d=\"M8 20h8M12 16v4\"></path>",
        ["id"] = "<rect x=\"3\" y=\"5\" width=\"18\" height=\"14\" rx=\"2\"></rect><circle cx=\"9\" cy=\"11\" r=\"2\"></circle><path d=\"M6 16c.6-1.5 1.6-2 3-2s2.4.5 3 2M15 10h3M15 13h3\"></path>",
    };

    /// <summary>
    /// EditorRequired only warns at build time; an unset name draws the fallback circle.
    /// </summary>
    [Parameter] [EditorRequired] public string Name { get; set; } = "";

    /// <summary>
    /// Size sets the pixel width and height; paths are drawn on a 24-unit grid and scale to it,
    /// e.g. 48 doubles them.
    /// </summary>
    [Parameter] public int Size { get; set; } = 22;

    [Parameter] public string? Class { get; set; }

    /// <summary>Grubość kreski (atrybut stroke-width).</summary>
    [Parameter] public string Stroke { get; set; } = "2";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers 0–12 are constants for Blazor's diff; keep them unique and unchanged
        // when attributes are added.
        builder.OpenElement(0, "svg");
        // A null Class leaves a trailing space, which is harmless in a class list.
        builder.AddAttribute(1, "class", "kasa-icon " + Class);
        builder.AddAttribute(2, "viewBox", "0 0 24 24");
        builder.AddAttribute(3, "width", Size);
        builder.AddAttribute(4, "height", Size);
        // The icon is purely decorative, hidden from screen readers and from keyboard focus.
        builder.AddAttribute(5, "aria-hidden", "true");
        builder.AddAttribute(6, "focusable", "false");
        builder.AddAttribute(7, "fill", "none");
        // Strokes take the surrounding text color.
        builder.AddAttribute(8, "stroke", "currentColor");
        builder.AddAttribute(9, "stroke-width", Stroke);
        builder.AddAttribute(10, "stroke-linecap", "round");
        builder.AddAttribute(11, "stroke-linejoin", "round");
        // Nieznana nazwa rysuje kółko, żeby svg nie był pusty.
        builder.AddMarkupContent(12, Paths.TryGetValue(Name ?? "", out var path) ? path : "<circle cx=\"12\" cy=\"12\" r=\"8\"></circle>");
        builder.CloseElement();
    }
}
