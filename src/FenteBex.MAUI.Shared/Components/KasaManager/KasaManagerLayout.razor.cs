/*
 * Defines the manager panel's shared pieces: a fixed navigation list, helpers for the manager
 * session and the daily report, and an SVG icon component. Each KmNav entry carries an icon name
 * that KmIcon draws through its switch, and every icon name used in the list has a matching case
 * there. KmSession turns the manager session into a log actor and builds a Polish phrase saying
 * who sold today, using Plural to choose the noun form. Apart from KmIcon's parameters, nothing
 * here holds state between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FenteBex.MAUI.Shared.Data;
using FenteBex.MAUI.Shared.Services.Pos;
using Microsoft.AspNetCore.Components;

namespace FenteBex.MAUI.Shared.Components.KasaManager;

/// <summary>Jedna pozycja bocznego menu panelu kierownika.</summary>
public sealed record KmNavItem(string Route, string Title, string Icon, string Hint);

/// <summary>Menu i sekcje panelu kierownika. Kolejność: najpierw to, co każdy otwiera, potem rzadsze.</summary>
public static class KmNav
{
    /// <summary>
    /// The list is built once and is read-only, and its order is the order shown in the menu. The
    /// start entry is the only one with an empty hint. An Icon value with no case in KmIcon would
    /// be drawn as a plain circle.
    /// </summary>
    public static readonly IReadOnlyList<KmNavItem> Items =
    [
        new("kasa/kierownik", "Start", "home", ""),
        new("kasa/kierownik/towary", "Towary", "box", "Nazwy, ceny, zdjęcia i kody kreskowe"),
        new("kasa/kierownik/kategorie", "Kategorie", "grid", "Kolory i kolejność na ekranie sprzedaży"),
        new("kasa/kierownik/dodatki", "Dodatki", "layers", "Rozmiar, mleko, syrop — z dopłatą"),
        new("kasa/kierownik/rabaty", "Rabaty", "percent", "Gotowe przyciski rabatów dla kasjera"),
        new("kasa/kierownik/kasjerzy", "Kasjerzy", "users", "Osoby, PIN-y i dziennik zdarzeń"),
        new("kasa/kierownik/import", "Import i eksport", "upload", "Towary z pliku Excel, kopia katalogu"),
        new("kasa/kierownik/raport", "Raport dnia", "receipt", "Dzisiejsza sprzedaż wg kasjera"),
        new("kasa/kierownik/ustawienia", "Ustawienia kasy", "sliders", "Gotówka, rabaty, to urządzenie"),
    ];
}

/// <summary>Wspólne kawałki panelu: aktor do dziennika i podsumowanie kasjerów.</summary>
public static class KmSession
{
    /// <summary>Aktor do dziennika: kierownik panelu.</summary>
    public static PosUserInfo Actor(this PosManagerSession session) =>
        session.ManagerUserId is { } id
            ? new PosUserInfo(id, session.ManagerName ?? "Kierownik", PosRole.Manager)
            : null;

    /// <summary>Kto pracował dzisiaj: „2 kasjerów" / „2 kasjerów + sprzedaż bez logowania".</summary>
    public static string CashiersSummary(PosShiftReport report)
    {
        // Counts report entries that have a non-blank cashier name. It counts entries, not
        // distinct names, so a name that appears twice is counted twice.
        int signed = report.Cashiers.Count(c => !string.IsNullOrWhiteSpace(c.Cashier));
        // Any entry with a null or blank name marks sales made without a logged-in cashier.
        bool bare = report.Cashiers.Any(c => string.IsNullOrWhiteSpace(c.Cashier));
        // When all sales were anonymous, only the bare phrase is returned; otherwise the count
        // comes first and the anonymous part is appended. Example: two named entries and one blank
        // give "2 kasjerów + sprzedaż bez logowania", and an empty report gives "0 kasjerów". The
        // few and many forms passed here are both "kasjerów", so only a count of 1 reads "kasjer".
        return signed == 0 && bare ? "Sprzedaż bez logowania"
            : Plural(signed, "kasjer", "kasjerów", "kasjerów") + (bare ? " + sprzedaż bez logowania" : "");
    }

    /// <summary>
    /// Returns the number followed by the Polish noun form that matches it.
    /// </summary>
    public static string Plural(int n, string one, string few, string many)
    {
        // Exactly 1 takes the singular. Counts ending in 2–4 take the few form unless the last two
        // digits are 12–14. Everything else, including 0, takes the many form. Traced: 3 → few, 12
        // → many (12 % 100 is 12), 22 → few, 25 → many, 0 → many.
        string word = n == 1 ? one
            : n % 10 is >= 2 and <= 4 && n % 100 is not (>= 12 and <= 14) ? few : many;
        return $"{n} {word}";
    }
}

/// <summary>Ikona SVG rysowana w kodzie — żadnych plików graficznych.</summary>
public class KmIcon : ComponentBase
{
    /// <summary>
    /// Draws a 24×24 outline SVG. Fill is none and the stroke uses currentColor, so the icon takes
    /// the colour of the surrounding text. aria-hidden and focusable=false keep it out of the
    /// accessibility tree and the tab order.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "svg");
        // A null Class concatenates as empty, which leaves "km-icon " with a trailing space.
        __builder.AddAttribute(1, "class", "km-icon " + Class);
        __builder.AddAttribute(2, "viewBox", "0 0 24 24");
        // The cast selects the object overload of AddAttribute, so the integer is written as the
        // attribute value. Width and height share Size, so icons stay square.
        __builder.AddAttribute(3, "width", (object)Size);
        __builder.AddAttribute(4, "height", (object)Size);
        __builder.AddAttribute(5, "aria-hidden", "true");
        __builder.AddAttribute(6, "focusable", "false");
        __builder.AddAttribute(7, "fill", "none");
        __builder.AddAttribute(8, "stroke", "currentColor");
        __builder.AddAttribute(9, "stroke-width", "1.9");
        __builder.AddAttribute(10, "stroke-linecap", "round");
        __builder.AddAttribute(11, "stroke-linejoin", "round");
        // Each icon has its own fixed sequence number, which Blazor's diff uses to match frames
        // between renders.
        switch (this.Name)
        {
            case "home":
                __builder.AddMarkupContent(12, "<path d=\"M3 11l9-7 9 7\"></path><path d=\"M5 10v10h14V10\"></path><path d=\"M10 20v-6h4v6\"></path>");
                break;
            case "box":
                __builder.AddMarkupContent(13, "<path d=\"M3 7l9-4 9 4-9 4-9-4z\"></path><path d=\"M3 7v10l9 4 9-4V7\"></path><path d=\"M12 11v10\"></path>");
                break;
            case "grid":
                __builder.AddMarkupContent(14, "<rect x=\"3\" y=\"3\" width=\"7\" height=\"7\" rx=\"1.5\"></rect><rect x=\"14\" y=\"3\" width=\"7\" height=\"7\" rx=\"1.5\"></rect><rect x=\"3\" y=\"14\" width=\"7\" height=\"7\" rx=\"1.5\"></rect><rect x=\"14\" y=\"14\" width=\"7\" height=\"7\" rx=\"1.5\"></rect>");
                break;
            case "layers":
                __builder.AddMarkupContent(15, "<path d=\"M12 3l9 5-9 5-9-5 9-5z\"></path><path d=\"M3 13l9 5 9-5\"></path>");
                break;
            case "percent":
                __builder.AddMarkupContent(16, "<path d=\"M19 5L5 19\"></path><circle cx=\"7\" cy=\"7\" r=\"2.5\"></circle><circle cx=\"17\" cy=\"17\" r=\"2.5\"></circle>");
                break;
            case "users":
                __builder.AddMarkupContent(17, "<circle cx=\"9\" cy=\"8\" r=\"3.5\"></circle><path d=\"M2.5 20c.8-3.6 3.3-5.5 6.5-5.5s5.7 1.9 6.5 5.5\"></path><path d=\"M16 4.6a3.5 3.5 0 010 6.8\"></path><path d=\"M18.5 14.8c1.6.8 2.6 2.5 3 5.2\"></path>");
                break;
            case "upload":
                __builder.AddMarkupContent(18, "<path d=\"M12 16V4\"></path><path d=\"M7 9l5-5 5 5\"></path><path d=\"M4 16v4h16v-4\"></path>");
                break;
            case "download":
                __builder.AddMarkupContent(19, "<path d=\"M12 4v12\"></path><path d=\"M7 11l5 5 5-5\"></path><path d=\"M4 16v4h16v-4\"></path>");
                break;
            case "receipt":
                __builder.AddMarkupContent(20, "<path d=\"M6 3h12v18l-3-2-3 2-3-2-3 2V3z\"></path><path d=\"M9 8h6M9 12h6\"></path>");
                break;
            case "sliders":
                __builder.AddMarkupContent(21, "<path d=\"M4 7h10M18 7h2M4 17h4M12 17h8\"></path><circle cx=\"16\" cy=\"7\" r=\"2\"></circle><circle cx=\"10\" cy=\"17\" r=\"2\"></circle>");
                break;
            case "key":
                __builder.AddMarkupContent(22, "<circle cx=\"8\" cy=\"15\" r=\"4\"></circle><path d=\"M11 12l9-9M17 6l3 3M15 8l2 2\"></path>");
                break;
            case "cart":
                __builder.AddMarkupContent(23, "<path d=\"M3 4h2l2.4 11h10.2L20 8H6.2\"></path><circle cx=\"9\" cy=\"19.5\" r=\"1.5\"></circle><circle cx=\"17\" cy=\"19.5\" r=\"1.5\"></circle>");
                break;
            case "monitor":
                __builder.AddMarkupContent(24, "<rect x=\"3\" y=\"4\" width=\"18\" height=\"12\" rx=\"2\"></rect><path d=\"M8 20h8M12 16v4\"></path>");
                break;
            case "exit":
                __builder.AddMarkupContent(25, "<path d=\"M14 4h5v16h-5\"></path><path d=\"M10 8l-4 4 4 4\"></path><path d=\"M6 12h10\"></path>");
                break;
            case "plus":
                __builder.AddMarkupContent(26, "<path d=\"M12 5v14M5 12h14\"></path>");
                break;
            case "star":
                __builder.AddMarkupContent(27, "<path d=\"M12 3.5l2.6 5.4 5.9.8-4.3 4.1 1 5.8-5.2-2.8-5.2 2.8 1-5.8-4.3-4.1 5.9-.8z\"></path>");
                break;
            case "up":
                __builder.AddMarkupContent(28, "<path d=\"M6 15l6-6 6 6\"></path>");
                break;
            case "down":
                __builder.AddMarkupContent(29, "<path d=\"M6 9l6 6 6-6\"></path>");
                break;
            case "camera":
                __builder.AddMarkupContent(30, "<path d=\"M4 8h3l2-3h6l2 3h3v11H4z\"></path><circle cx=\"12\" cy=\"13\" r=\"3.5\"></circle>");
                break;
            case "image":
                __builder.AddMarkupContent(31, "<rect x=\"3\" y=\"4\" width=\"18\" height=\"16\" rx=\"2\"></rect><circle cx=\"9\" cy=\"10\" r=\"2\"></circle><path d=\"M21 16l-5-5-8 9\"></path>");
                break;
            case "link":
                __builder.AddMarkupContent(32, "<path d=\"M10 14a4 4 0 005.7 0l3-3a4 4 0 00-5.7-5.7l-1 1\"></path><path d=\"M14 10a4 4 0 00-5.7 0l-3 3a4 4 0 005.7 5.7l1-1\"></path>");
                break;
            case "scan":
                __builder.AddMarkupContent(33, "<path d=\"M4 8V5h3M17 5h3v3M20 16v3h-3M7 19H4v-3\"></path><path d=\"M8 9v6M11 9v6M14 9v6M17 9v6\"></path>");
                break;
            case "trash":
                __builder.AddMarkupContent(34, "<path d=\"M4 7h16M9 7V4h6v3M6 7l1 13h10l1-13\"></path>");
                break;
            case "archive":
                __builder.AddMarkupContent(35, "<rect x=\"3\" y=\"4\" width=\"18\" height=\"5\" rx=\"1\"></rect><path d=\"M5 9v11h14V9M10 13h4\"></path>");
                break;
            case "lock":
                __builder.AddMarkupContent(36, "<rect x=\"5\" y=\"11\" width=\"14\" height=\"10\" rx=\"2\"></rect><path d=\"M8 11V8a4 4 0 018 0v3\"></path>");
                break;
            case "unlock":
                __builder.AddMarkupContent(37, "<rect x=\"5\" y=\"11\" width=\"14\" height=\"10\" rx=\"2\"></rect><path d=\"M8 11V8a4 4 0 017.6-1.7\"></path>");
                break;
            case "undo":
                __builder.AddMarkupContent(38, "<path d=\"M9 14L4 9l5-5\"></path><path d=\"M4 9h10a6 6 0 010 12h-3\"></path>");
                break;
            case "search":
                __builder.AddMarkupContent(39, "<circle cx=\"11\" cy=\"11\" r=\"6.5\"></circle><path d=\"M16 16l4.5 4.5\"></path>");
                break;
            case "check":
                __builder.AddMarkupContent(40, "<path d=\"M5 12.5l4.5 4.5L19 7.5\"></path>");
                break;
            case "alert":
                __builder.AddMarkupContent(41, "<path d=\"M12 4l9.5 16h-19z\"></path><path d=\"M12 10v4M12 17.5v.01\"></path>");
                break;
            case "shop":
                __builder.AddMarkupContent(42, "<path d=\"M4 9l1.5-5h13L20 9\"></path><path d=\"M4 9h16v2a3 3 0 01-5.3 2 3 3 0 01-5.4 0A3 3 0 014 11z\"></path><path d=\"M5 13v7h14v-7\"></path>");
                break;
            // Unknown names, including Name's empty default, draw a plain circle rather than
            // nothing, so a misspelled icon still leaves a visible mark.
            default:
                __builder.AddMarkupContent(43, "<circle cx=\"12\" cy=\"12\" r=\"8\"></circle>");
                break;
        }

        // Closes the svg opened at the top. Every branch adds only markup content, so this single
        // close balances it.
        __builder.CloseElement();
    }

    /// <summary>
    /// The switch compares strings ordinally and case-sensitively, so "Home" would fall through to
    /// the circle.
    /// </summary>
    [Parameter] [EditorRequired] public string Name { get; set; } = "";

    /// <summary>
    /// Used for both width and height. The default of 22 applies when the caller omits it.
    /// </summary>
    [Parameter] public int Size { get; set; } = 22;

    [Parameter] public string? Class { get; set; }
}
