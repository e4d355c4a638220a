/*
 * Renders a manager's daily sales page as a hand-built Blazor render tree. The page has a day
 * picker, followed by one of three views: a loading marker, an empty-day message, or totals split
 * by payment method and by cashier. The chosen day is held in _day and the loaded data in _report.
 * OnInitializedAsync starts at Report.Today, and ShiftAsync and DayChanged move _day, clear
 * _report so the loading marker returns, and call LoadAsync. LoadAsync stores a result only if
 * _day still equals the day it requested, so a slow earlier request cannot overwrite a newer one.
 * Dispose cancels the token every load receives.
 */
using FenteBex.MAUI.Shared.Components.KasaManager;
using FenteBex.MAUI.Shared.Layout;
using FenteBex.MAUI.Shared.Services.Pos;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace FenteBex.MAUI.Shared.Pages.Kasa.Kierownik;

/// <summary>
/// Raport dnia dla kierownika: sprzedaż z kasy wg kasjera i płatności.
/// </summary>
[Layout(typeof(KasaManagerLayout))]
[Route("/kasa/kierownik/raport")]
public class ManagerReport : ComponentBase, IDisposable
{
    /// <summary>
    /// Supplies both the report for a day and Report.Today, which serves as the upper bound for
    /// every way of choosing a day on this page.
    /// </summary>
    [Inject] private PosShiftReportService Report { get; set; } = default!;

    /// <summary>
    /// A single token source serves the component's whole lifetime and is cancelled only in
    /// Dispose. Changing days therefore does not cancel the previous request; LoadAsync drops stale
    /// results instead.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private DateOnly _day;
    /// <summary>
    /// Null means a load is in progress. It is set back to null on every day change so the loading
    /// marker shows again.
    /// </summary>
    private PosShiftReport? _report;

    /// <summary>
    /// Each sequence number is a constant tied to its position in this method, and Blazor's diffing
    /// compares them between renders. Elements inside a foreach reuse the same numbers for every
    /// item. A new element needs its own unused constant, not a computed value.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Raport dnia - eParagon")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "km-page");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "km-head");
        builder.AddMarkupContent(8, "<div><h1 class=\"km-title\">Raport dnia</h1>\r\n            <p class=\"km-sub\">Sprzedaż kasy wg kasjera. To podsumowanie dla Ciebie — raport dobowy drukarki jest w pełnym programie.</p></div>\r\n        ");

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "km-day-pick");

        builder.OpenElement(11, "button");
        builder.AddAttribute(12, "type", "button");
        builder.AddAttribute(13, "class", "km-icon-btn");
        builder.AddAttribute(14, "aria-label", "Dzień wcześniej");
        // There is no lower bound on going back, so any past day can be requested.
        builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShiftAsync(-1)));
        builder.OpenComponent<KmIcon>(16);
        builder.AddComponentParameter(17, "Name", "up");
        builder.AddComponentParameter(18, "Class", "km-rot-left");
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(19, "\r\n            ");

        builder.OpenElement(20, "input");
        builder.AddAttribute(21, "type", "date");
        builder.AddAttribute(22, "class", "modern-input");
        builder.AddAttribute(23, "id", "km-report-day");
        builder.AddAttribute(24, "aria-label", "Dzień");
        // The yyyy-MM-dd form is what an HTML date input reads and writes, and DayChanged parses
        // it back with the invariant culture.
        builder.AddAttribute(25, "value", _day.ToString("yyyy-MM-dd"));
        builder.AddAttribute(26, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, DayChanged));
        // The max attribute only restricts the browser's picker. ShiftAsync and DayChanged repeat
        // the same check in code.
        builder.AddAttribute(27, "max", Report.Today.ToString("yyyy-MM-dd"));
        builder.CloseElement();
        builder.AddMarkupContent(28, "\r\n            ");

        builder.OpenElement(29, "button");
        builder.AddAttribute(30, "type", "button");
        builder.AddAttribute(31, "class", "km-icon-btn");
        builder.AddAttribute(32, "aria-label", "Dzień później");
        // The button is disabled once the shown day reaches today. ShiftAsync still rejects a move
        // past today if the click arrives anyway.
        builder.AddAttribute(33, "disabled", _day >= Report.Today);
        builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShiftAsync(1)));
        builder.OpenComponent<KmIcon>(35);
        builder.AddComponentParameter(36, "Name", "up");
        builder.AddComponentParameter(37, "Class", "km-rot-right");
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        // Three states: null while loading, zero receipts for an empty day, and the full breakdown
        // otherwise.
        if (_report is null)
        {
            builder.AddMarkupContent(38, "<div class=\"km-empty\">Wczytuję…</div>");
        }
        else if (_report.Receipts == 0)
        {
            builder.OpenElement(39, "div");
            builder.AddAttribute(40, "class", "km-empty");
            builder.OpenElement(41, "strong");
            // Any day other than today is written with a month name, which comes from the current
            // culture.
            builder.AddContent(42, _day == Report.Today ? "Dziś" : _day.ToString("d MMMM yyyy"));
            builder.AddMarkupContent(43, " bez sprzedaży w kasie.");
            builder.CloseElement();
            // NotIssued is counted apart from Receipts, so a day with zero receipts can still have
            // receipts waiting for the printer.
            if (_report.NotIssued > 0)
            {
                builder.OpenElement(44, "span");
                builder.AddContent(45, KmSession.Plural(_report.NotIssued, "paragon czeka", "paragony czekają", "paragonów czeka"));
                builder.AddMarkupContent(46, " na drukarkę.");
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(47, "section");
            builder.AddAttribute(48, "class", "km-report-total");
            builder.AddAttribute(49, "id", "km-report-total");

            builder.OpenElement(50, "div");
            builder.AddAttribute(51, "class", "km-report-big");
            builder.AddMarkupContent(52, "<span class=\"km-muted\">Sprzedaż</span>\r\n                ");
            builder.OpenElement(53, "strong");
            builder.AddAttribute(54, "class", "km-money");
            builder.AddContent(55, PosFormat.Money(_report.Total));
            builder.CloseElement();
            builder.AddMarkupContent(56, "\r\n                ");
            builder.OpenElement(57, "span");
            builder.AddContent(58, KmSession.Plural(_report.Receipts, "paragon", "paragony", "paragonów"));
            // The discount suffix appears only when discounts are positive; otherwise an empty
            // string is added.
            builder.AddContent(59, _report.Discounts > 0m ? ", rabaty " + PosFormat.Money(_report.Discounts) : "");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(60, "\r\n            ");

            builder.OpenElement(61, "ul");
            builder.AddAttribute(62, "class", "km-pay-bars");
            foreach (var payment in _report.Payments)
            {
                builder.OpenElement(63, "li");
                builder.OpenElement(64, "span");
                builder.AddAttribute(65, "class", "km-pay-name");
                builder.AddContent(66, Capitalize(payment.Method));
                builder.CloseElement();
                builder.AddMarkupContent(67, "\r\n                        ");
                builder.OpenElement(68, "span");
                builder.AddAttribute(69, "class", "km-pay-bar");
                // The bar width is a CSS custom property computed by Share as a percentage of the
                // day's total.
                builder.AddAttribute(70, "style", "--km-share: " + Share(payment.Total));
                builder.AddAttribute(71, "aria-hidden", "true");
                builder.CloseElement();
                builder.AddMarkupContent(72, "\r\n                        ");
                builder.OpenElement(73, "span");
                builder.AddAttribute(74, "class", "km-money");
                builder.AddContent(75, PosFormat.Money(payment.Total));
                builder.CloseElement();
                builder.AddMarkupContent(76, "\r\n                        ");
                builder.OpenElement(77, "small");
                builder.AddAttribute(78, "class", "km-muted");
                builder.AddContent(79, KmSession.Plural(payment.Receipts, "paragon", "paragony", "paragonów"));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            // Receipts the printer did not issue are reported as outside the total shown above.
            if (_report.NotIssued > 0)
            {
                builder.OpenElement(80, "p");
                builder.AddAttribute(81, "class", "km-note");
                builder.AddMarkupContent(82, "Poza sumą: ");
                builder.AddContent(83, KmSession.Plural(_report.NotIssued, "paragon niewystawiony", "paragony niewystawione", "paragonów niewystawionych"));
                builder.AddMarkupContent(84, " przez drukarkę.");
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(85, "p");
            builder.AddAttribute(86, "class", "km-muted");
            builder.AddAttribute(87, "id", "km-report-cashiers");
            // KmSession.CashiersSummary is given the whole report, not just the cashier rows.
            builder.AddContent(88, KmSession.CashiersSummary(_report));
            builder.CloseElement();
            builder.AddMarkupContent(89, "\r\n        ");

            builder.OpenElement(90, "div");
            builder.AddAttribute(91, "class", "desktop-only km-table-wrap");
            builder.OpenElement(92, "table");
            builder.AddAttribute(93, "class", "km-table");
            builder.AddAttribute(94, "id", "km-report-table");
            builder.AddMarkupContent(95, "<thead><tr><th>Kasjer</th><th class=\"num\">Paragony</th><th class=\"num\">Sprzedaż</th><th class=\"num\">Rabaty</th><th>Płatności</th></tr></thead>\r\n                ");
            builder.OpenElement(96, "tbody");
            // The same Cashiers list is rendered twice, as this desktop table and as the mobile
            // cards below. CSS classes decide which one is visible, so a change to the row content
            // must be made in both places.
            foreach (var row in _report.Cashiers)
            {
                builder.OpenElement(97, "tr");
                builder.OpenElement(98, "td");
                builder.OpenElement(99, "strong");
                // A null cashier is shown as "Bez logowania", both here and in the cards.
                builder.AddContent(100, row.Cashier ?? "Bez logowania");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(101, "\r\n                            ");
                builder.OpenElement(102, "td");
                builder.AddAttribute(103, "class", "num");
                builder.AddContent(104, row.Receipts);
                builder.CloseElement();
                builder.AddMarkupContent(105, "\r\n                            ");
                builder.OpenElement(106, "td");
                builder.AddAttribute(107, "class", "num km-money");
                builder.AddContent(108, PosFormat.Money(row.Total));
                builder.CloseElement();
                builder.AddMarkupContent(109, "\r\n                            ");
                builder.OpenElement(110, "td");
                builder.AddAttribute(111, "class", "num km-money");
                builder.AddContent(112, row.Discounts > 0m ? PosFormat.Money(row.Discounts) : "—");
                builder.CloseElement();
                builder.AddMarkupContent(113, "\r\n                            ");
                builder.OpenElement(114, "td");
                // Method names appear here exactly as stored; Capitalize is applied only to the
                // payment bars.
                builder.AddContent(115, string.Join(", ", row.Payments.Select(p => p.Method + " " + PosFormat.Money(p.Total))));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(116, "\r\n        ");

            builder.OpenElement(117, "div");
            builder.AddAttribute(118, "class", "mobile-only km-cards");
            foreach (var card in _report.Cashiers)
            {
                builder.OpenElement(119, "div");
                builder.AddAttribute(120, "class", "km-card-row km-report-card");
                builder.OpenElement(121, "div");
                builder.AddAttribute(122, "class", "km-product-names");
                builder.OpenElement(123, "strong");
                builder.AddContent(124, card.Cashier ?? "Bez logowania");
                builder.CloseElement();
                builder.AddMarkupContent(125, "\r\n                        ");
                builder.OpenElement(126, "small");
                builder.AddAttribute(127, "class", "km-muted");
                builder.AddContent(128, KmSession.Plural(card.Receipts, "paragon", "paragony", "paragonów"));
                builder.AddContent(129, card.Discounts > 0m ? ", rabaty " + PosFormat.Money(card.Discounts) : "");
                builder.CloseElement();
                builder.AddMarkupContent(130, "\r\n                        ");
                builder.OpenElement(131, "small");
                builder.AddAttribute(132, "class", "km-muted");
                builder.AddContent(133, string.Join(", ", card.Payments.Select(p => p.Method + " " + PosFormat.Money(p.Total))));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(134, "\r\n                    ");
                builder.OpenElement(135, "span");
                builder.AddAttribute(136, "class", "km-money km-card-price");
                builder.AddContent(137, PosFormat.Money(card.Total));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>Udział wartości w sumie sprzedaży dla paska słupkowego, w procentach.</summary>
    private string Share(decimal value)
    {
        // Returns 0% when no report is loaded or the total is zero or negative, which also avoids
        // dividing by zero.
        if (_report is null || _report.Total <= 0m) return "0%";
        // Negative values are clamped to 0 and the result is rounded to one decimal place. For
        // example, 100 of a 300 total gives 33.333…, which becomes 33.3. There is no upper clamp.
        var pct = Math.Round(Math.Max(0m, value) * 100m / _report.Total, 1);
        // The invariant culture keeps the decimal point a dot. A comma would make the CSS value
        // invalid.
        return pct.ToString(System.Globalization.CultureInfo.InvariantCulture) + "%";
    }

    /// <summary>
    /// Upper-cases the first character using the current culture and leaves the rest unchanged. An
    /// empty string is returned as is.
    /// </summary>
    private static string Capitalize(string s)
        => s.Length == 0 ? s : char.ToUpper(s[0]) + s[1..];

    protected override async Task OnInitializedAsync()
    {
        // The page opens on today's report.
        _day = Report.Today;
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // The requested day is copied before the await so the result can be compared with whatever
        // _day holds once the load finishes.
        var day = _day;
        // Example: the user presses back twice quickly, starting loads for D-1 and then D-2. If
        // the D-1 load finishes last, its day no longer equals _day (D-2) and its result is
        // discarded. Cancellation through _cts ends the load silently and leaves _report
        // unchanged.
        try { var report = await Report.ForDayAsync(day, _cts.Token); if (day == _day) _report = report; }
        catch (OperationCanceledException) { }
    }

    /// <summary>Skok o dzień. Dalej niż dziś nie ma sensu i dałoby pusty raport, więc przycisk blokujemy i to tu.</summary>
    private async Task ShiftAsync(int days)
    {
        // AddDays handles month and year boundaries, so stepping back from the first of a month
        // lands on the last day of the previous month.
        var next = _day.AddDays(days);
        // A future day is refused without touching _day or _report.
        if (next > Report.Today) return;
        _day = next;
        _report = null; // wskaźnik wraca, gdy dzień się zmienia
        await LoadAsync();
    }

    private async Task DayChanged(ChangeEventArgs e)
    {
        // Jeśli przeglądarka nie rozpoznała pola daty, wartość to pusty ciąg: DateOnly.TryParse("", ...) == false i tyle.
        if (!DateOnly.TryParse(e.Value?.ToString(), System.Globalization.CultureInfo.InvariantCulture, out var day)) return;
        if (day > Report.Today) return; // przyszłość też odrzucona, choć pole samo nie pozwala na nią dojść
        // The order matters: the new day is set and _report cleared before loading, so the next
        // render shows the loading marker for this date.
        _day = day;
        _report = null;
        await LoadAsync();
    }

    public void Dispose()
    {
        // Cancel runs before Dispose, so any load still awaiting the token ends through the
        // OperationCanceledException caught in LoadAsync.
        _cts.Cancel();
        _cts.Dispose();
    }
}
