/*
 * Renders a table of daily-report VAT rates, one row per entry in Rates followed by a bold total
 * row. Each row's amounts are formatted by DailyReportPdf.Money, and its rate label comes from
 * DailyReportPdf.RateLabel. The totals come from the separate Gross and Vat parameters, not from
 * summing the rows, so the caller must keep them consistent with Rates.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using FenteBex.MAUI.Shared.Services;
using FenteBex.Printers.Models;

namespace FenteBex.MAUI.Shared.Components.Pages.DailyReports;

public class RatesTable : ComponentBase
{
    /// <summary>
    /// Defaults to an empty array, so a missing value renders only the header and the total row
    /// instead of failing in the loop.
    /// </summary>
    [Parameter, EditorRequired] public IReadOnlyList<DailyReportRate> Rates { get; set; } = Array.Empty<DailyReportRate>();
    /// <summary>
    /// Gross and Vat feed only the total row. Its net cell is computed from them rather than passed
    /// in.
    /// </summary>
    [Parameter] public decimal Gross { get; set; }
    [Parameter] public decimal Vat { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "style", "overflow-x: auto;");
        __builder.OpenElement(2, "table");
        __builder.AddAttribute(3, "style", "width: 100%; border-collapse: collapse;");
        // The header is static markup sent as one block. Its four columns match the four cells
        // emitted per row and in the total row.
        __builder.AddMarkupContent(4, "<thead><tr style=\"background: var(--global-palette4); color: white;\"><th style=\"padding: 0.5rem; text-align: left;\">Stawka</th>\r\n                <th style=\"padding: 0.5rem; text-align: right;\">Brutto</th>\r\n                <th style=\"padding: 0.5rem; text-align: right;\">Netto</th>\r\n                <th style=\"padding: 0.5rem; text-align: right;\">VAT</th></tr></thead>\r\n        ");
        __builder.OpenElement(5, "tbody");
        // Sequence numbers 6 to 24 repeat on every pass, because Blazor ties them to the source
        // position and not to the iteration. This lets the diff match rows in order.
        foreach (var r in Rates)
        {
            __builder.OpenElement(6, "tr");
            __builder.AddAttribute(7, "style", "border-bottom: 1px solid var(--border-color);");
            __builder.OpenElement(8, "td");
            __builder.AddAttribute(9, "style", "padding: 0.4rem 0.5rem;");
            // The first cell combines the rate's Id and its label, separated by a middle dot.
            __builder.AddContent(10, r.Id);
            __builder.AddMarkupContent(11, " · ");
            __builder.AddContent(12, DailyReportPdf.RateLabel(r));
            __builder.CloseElement();
            __builder.AddMarkupContent(13, "\r\n                    ");
            __builder.OpenElement(14, "td");
            __builder.AddAttribute(15, "style", "padding: 0.4rem 0.5rem; text-align: right; white-space: nowrap;");
            __builder.AddContent(16, DailyReportPdf.Money(r.Gross));
            __builder.CloseElement();
            __builder.AddMarkupContent(17, "\r\n                    ");
            __builder.OpenElement(18, "td");
            __builder.AddAttribute(19, "style", "padding: 0.4rem 0.5rem; text-align: right; white-space: nowrap;");
            // A rate with no net amount shows a dash instead of a number.
            __builder.AddContent(20, r.Net is { } net ? DailyReportPdf.Money(net) : "—");
            __builder.CloseElement();
            __builder.AddMarkupContent(21, "\r\n                    ");
            __builder.OpenElement(22, "td");
            __builder.AddAttribute(23, "style", "padding: 0.4rem 0.5rem; text-align: right; white-space: nowrap;");
            // The VAT cell gets a trailing " *" when the rate's Computed flag is set. When Vat is
            // null the cell shows a dash, and the flag is not shown.
            __builder.AddContent(24, r.Vat is { } vat ? DailyReportPdf.Money(vat) + (r.Computed ? " *" : "") : "—");
            __builder.CloseElement();
            __builder.CloseElement();
        }
        // The total row is opened before tbody is closed, so it sits inside the body, below the
        // last rate row.
        __builder.OpenElement(25, "tr");
        __builder.AddAttribute(26, "style", "font-weight: 600;");
        __builder.AddMarkupContent(27, "<td style=\"padding: 0.4rem 0.5rem;\">Razem</td>\r\n                ");
        __builder.OpenElement(28, "td");
        __builder.AddAttribute(29, "style", "padding: 0.4rem 0.5rem; text-align: right; white-space: nowrap;");
        __builder.AddContent(30, DailyReportPdf.Money(Gross));
        __builder.AddMarkupContent(31, " zł");
        __builder.CloseElement();
        __builder.AddMarkupContent(32, "\r\n                ");
        __builder.OpenElement(33, "td");
        __builder.AddAttribute(34, "style", "padding: 0.4rem 0.5rem; text-align: right; white-space: nowrap;");
        // The net total is Gross minus Vat, not the sum of row nets. For example, Gross 123.00 and
        // Vat 23.00 give 100.00 even if some rows show a dash for net.
        __builder.AddContent(35, DailyReportPdf.Money(Gross - Vat));
        __builder.AddMarkupContent(36, " zł");
        __builder.CloseElement();
        __builder.AddMarkupContent(37, "\r\n                ");
        __builder.OpenElement(38, "td");
        __builder.AddAttribute(39, "style", "padding: 0.4rem 0.5rem; text-align: right; white-space: nowrap;");
        __builder.AddContent(40, DailyReportPdf.Money(Vat));
        __builder.AddMarkupContent(41, " zł");
        __builder.CloseElement();
        // These four closes end, in order, the total row, tbody, table and the scrolling div.
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
    }
}
