/*
 * Routable Blazor page, built by hand with a RenderTreeBuilder, that lists receipts from the
 * database. It offers search, date and mode filters, sortable columns and paging, and a modal
 * where the user can view, copy or revoke a receipt's buyer link. Filter controls write only to
 * pending *Input fields, and ApplyFilters copies them into the applied fields. Every reload goes
 * through LoadPage, which builds the query with BuildQuery, orders it with ApplySort, counts it,
 * fetches one page and sums line-item totals for that page alone. The modal is driven by
 * linkReceipt, linkUrl and the confirm and revoke flags, and revoking goes through the injected
 * link service with a token that Dispose cancels.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using FenteBex.MAUI.Shared.Data;
using FenteBex.MAUI.Shared.Services;
using FenteBex.Printers.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.JSInterop;

namespace FenteBex.MAUI.Shared.Pages;

/// <summary>
/// The route attribute makes the component reachable at /receipts. IDisposable is implemented so
/// the cancellation source used by link revocation is cancelled when the page is torn down.
/// </summary>
[Route("/receipts")]
public class Receipts : ComponentBase, IDisposable
{
    // pending filter inputs (bound to inputs)
    private string filterInput = "";
    /// <summary>
    /// Pending creation-date range, written by the date inputs. BuildQuery reads it only after
    /// ApplyFilters copies it into dateFrom and dateTo.
    /// </summary>
    DateTime? dateFromInput, dateToInput;

    // applied filters
    private string filter = "";
    /// <summary>
    /// Applied creation-date range. Null means no bound on that side, and BuildQuery treats the
    /// upper bound as a whole day.
    /// </summary>
    DateTime? dateFrom, dateTo;
    /// <summary>
    /// Pending fiscalization-date range, bound to the two fiscalization inputs and copied on apply
    /// just like the creation dates.
    /// </summary>
    DateTime? fiscalDateFromInput, fiscalDateToInput;
    /// <summary>
    /// Applied fiscalization-date range consumed by BuildQuery.
    /// </summary>
    DateTime? fiscalDateFrom, fiscalDateTo;
    /// <summary>
    /// Mode chosen by the chip buttons. A change highlights the chip at once but filters nothing
    /// until ApplyFilters copies it into modeFilter.
    /// </summary>
    ModeFilter modeFilterInput = ModeFilter.All;
    ModeFilter modeFilter = ModeFilter.All;

    /// <summary>
    /// Initial sort is newest fiscalization first, which is also what ApplySort falls back to.
    /// </summary>
    SortBy sortBy = SortBy.FiscalizationDate;
    bool sortDescending = true;

    /// <summary>
    /// One-based page index. LoadPage turns it into a Skip of (currentPage - 1) * pageSize rows, so
    /// page 3 at 100 per page skips 200 rows.
    /// </summary>
    int currentPage = 1;
    /// <summary>
    /// Rows per page. The select offers 50, 100, 200 and 500, and any change resets the list to
    /// page 1.
    /// </summary>
    int pageSize = 100;
    /// <summary>
    /// Value typed into the jump box. It is null when empty and is cleared after every jump
    /// attempt.
    /// </summary>
    int? jumpToPage;
    /// <summary>
    /// Number of rows matching the applied filters, as of the last successful load. It drives the
    /// header badge and totalPages.
    /// </summary>
    int totalCount = 0;
    /// <summary>
    /// Only toggles the CSS class of the extra-filter panel; the panel itself is always rendered.
    /// </summary>
    bool filtersOpen = false;
    /// <summary>
    /// True while LoadPage runs. The list area then shows a loading banner instead of the table and
    /// the cards.
    /// </summary>
    bool isLoading = false;
    /// <summary>
    /// Receipts of the current page, replaced as a whole by each LoadPage.
    /// </summary>
    List<FenteBex.Printers.Models.Receipt> pageItems = new();
    /// <summary>
    /// Per-receipt sum of quantity times gross price for the current page, keyed by ReceiptId.
    /// Receipts with no product rows have no entry.
    /// </summary>
    Dictionary<string, decimal> pageTotals = new();

    /// <summary>
    /// MinValue stands for "never loaded", so the refresh time stays hidden until the first load
    /// completes.
    /// </summary>
    DateTime lastRefreshed = DateTime.MinValue;
    /// <summary>
    /// Non-empty text shows the toast. It stays until its close button clears it or another
    /// ShowToast call replaces it.
    /// </summary>
    string toastText = "";
    /// <summary>
    /// Cancelled in Dispose, so a revoke request still running when the page is torn down stops and
    /// RevokeAsync returns quietly.
    /// </summary>
    readonly CancellationTokenSource _cts = new();
    [Inject] private IJSRuntime JS { get; set; } = default!;
    /// <summary>
    /// Resolves link URLs for the modal and performs revocation.
    /// </summary>
    [Inject] private EReceiptLinkService linkService { get; set; } = default!;

    /// <summary>
    /// Rounds up and never returns less than 1. For example, 250 rows at 100 per page give
    /// ceil(2.5) = 3, and 0 rows still give 1, so the pager and GoToPage always have a valid range.
    /// </summary>
    int totalPages => Math.Max(1, (int)Math.Ceiling(totalCount / (double)pageSize));

    // Ile filtrów dodatkowych (poza szybkim szukaniem) jest ustawionych.
    int ExtraFilterCount =>
        (dateFrom.HasValue ? 1 : 0) +
        (dateTo.HasValue ? 1 : 0) +
        (fiscalDateFrom.HasValue ? 1 : 0) +
        (fiscalDateTo.HasValue ? 1 : 0) +
        (modeFilter != ModeFilter.All ? 1 : 0);

    // Kolumna "Link" pojawia się tylko, gdy choć jeden paragon na stronie ma informacje o linku.
    bool anyLink => pageItems.Any(HasLinkInfo);

    /// <summary>
    /// Drives the mode chips. Array order is display order, each label is shown verbatim, and each
    /// entry's mode is the value SetMode stores.
    /// </summary>
    static readonly (ModeFilter Mode, string Label)[] ModeOptions =
    {
        (ModeFilter.All, "Wszystkie"),
        (ModeFilter.EParagon, "Tylko eParagon (do OMS)"),
        (ModeFilter.EmailDelivery, "Tylko wysyłki email"),
        (ModeFilter.PrintOnly, "Tylko wydruki (bez eParagonu)"),
        (ModeFilter.Kasa, "Tylko z kasy"),
    };

    /// <summary>
    /// A new context is created for each load, so every query runs on a short-lived context that
    /// LoadPage disposes.
    /// </summary>
    [Inject] private IDbContextFactory<ApplicationDbContext> dbFactory { get; set; } = default!;

    /// <summary>
    /// Sequence numbers are fixed literals, one per source position. They must stay unique and
    /// unchanged between renders because the diffing matches frames by them. Loops reuse the same
    /// numbers on every iteration.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // PageTitle's ChildContent sets the document title. The nested fragment has its own
        // sequence space, which is why it starts again at 2.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Paragony - Nordwind eParagon")));
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "sv sv-page receipts-page");
        builder.AddMarkupContent(5, "<header class=\"sv-head\"><div class=\"sv-wrap sv-head-row\"><span class=\"sv-ph-icon\" aria-hidden=\"true\"><svg class=\"sv-i\"><use href=\"#n-receipt\"></use></svg></span><div class=\"sv-ph-title\"><h1>Paragony</h1></div></div></header>");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "sv-wrap sv-page-body");
        builder.AddMarkupContent(8, "<p class=\"sv-lead\">Wszystkie paragony zafiskalizowane przez tę instancję — eParagony i zwykłe wydruki. Sortowane od najnowszych.</p>");

        // Karta filtrów: szybkie szukanie + rozwijane filtry dodatkowe.
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "modern-card receipts-filters");
        builder.AddMarkupContent(11, "<div class=\"card-header-modern receipts-filters-header\">Filtry</div>");

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "receipts-search");
        builder.AddMarkupContent(14, "<label class=\"form-label-modern\" for=\"receipts-search-input\">Numer zamówienia / paragonu</label>");
        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "receipts-search-row");
        builder.OpenElement(17, "input");
        builder.AddAttribute(18, "id", "receipts-search-input");
        builder.AddAttribute(19, "type", "search");
        builder.AddAttribute(20, "class", "modern-input");
        builder.AddAttribute(21, "placeholder", "Wpisz fragment numeru…");
        builder.AddAttribute(22, "enterkeyhint", "search");
        // Pressing Enter in the search box applies all pending filters, not only the text, through
        // OnSearchKeyDown.
        builder.AddAttribute(23, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnSearchKeyDown));
        builder.AddAttribute(24, "value", BindConverter.FormatValue(filterInput));
        // The oninput binding updates filterInput on every keystroke. SetUpdatesAttributeName
        // tells the renderer that this handler changes the value attribute, so typed text is not
        // overwritten by a re-render.
        builder.AddAttribute(25, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => filterInput = value, filterInput));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.OpenElement(26, "button");
        builder.AddAttribute(27, "class", "modern-btn btn-gradient-primary receipts-search-btn");
        builder.AddAttribute(28, "title", "Wyszukaj");
        builder.AddAttribute(29, "aria-label", "Wyszukaj");
        // The search button applies every pending filter, including the date and mode inputs in
        // the collapsed panel.
        builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ApplyFilters));
        builder.AddMarkupContent(31, "<svg class=\"sv-i\" aria-hidden=\"true\"><use href=\"#n-search\"></use></svg>");
        builder.AddMarkupContent(32, "<span class=\"receipts-search-btn-text\">Wyszukaj</span>");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(33, "div");
        builder.AddAttribute(34, "class", "receipts-toolbar");
        builder.OpenElement(35, "button");
        builder.AddAttribute(36, "type", "button");
        builder.AddAttribute(37, "class", "modern-btn btn-gradient-secondary receipts-more-btn");
        builder.AddAttribute(38, "aria-expanded", filtersOpen ? "true" : "false");
        // Toggling only re-renders the component; it loads no data.
        builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => filtersOpen = !filtersOpen));
        builder.AddContent(40, filtersOpen ? "▴ Mniej filtrów" : "▾ Więcej filtrów");
        // The badge counts applied filters, so values picked but not yet applied do not show. With
        // a creation start date and the Kasa mode applied, it reads 2.
        if (ExtraFilterCount > 0)
        {
            builder.OpenElement(41, "span");
            builder.AddAttribute(42, "class", "receipts-filter-count");
            builder.AddContent(43, ExtraFilterCount);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.OpenElement(44, "button");
        builder.AddAttribute(45, "class", "modern-btn btn-gradient-info");
        builder.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshList));
        builder.AddContent(47, "Odśwież");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(48, "div");
        // The panel stays in the DOM when closed and only the is-open class changes, so pending
        // values survive collapsing.
        builder.AddAttribute(49, "class", "receipts-extra " + (filtersOpen ? "is-open" : ""));
        builder.OpenElement(50, "div");
        builder.AddAttribute(51, "class", "receipts-dates");

        builder.OpenElement(52, "div");
        builder.AddAttribute(53, "class", "form-field");
        builder.AddMarkupContent(54, "<label class=\"form-label-modern\">Data utworzenia od</label>");
        builder.OpenElement(55, "input");
        builder.AddAttribute(56, "type", "date");
        builder.AddAttribute(57, "class", "modern-input");
        // HTML date inputs exchange values as yyyy-MM-dd, so formatting and parsing both use that
        // pattern with the invariant culture. An emptied input binds back as null.
        builder.AddAttribute(58, "value", BindConverter.FormatValue(dateFromInput, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.AddAttribute(59, "onchange", EventCallback.Factory.CreateBinder(this, (DateTime? value) => dateFromInput = value, dateFromInput, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(60, "div");
        builder.AddAttribute(61, "class", "form-field");
        builder.AddMarkupContent(62, "<label class=\"form-label-modern\">Data utworzenia do</label>");
        builder.OpenElement(63, "input");
        builder.AddAttribute(64, "type", "date");
        builder.AddAttribute(65, "class", "modern-input");
        builder.AddAttribute(66, "value", BindConverter.FormatValue(dateToInput, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.AddAttribute(67, "onchange", EventCallback.Factory.CreateBinder(this, (DateTime? value) => dateToInput = value, dateToInput, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(68, "div");
        builder.AddAttribute(69, "class", "form-field");
        builder.AddMarkupContent(70, "<label class=\"form-label-modern\">Fiskalizacja od</label>");
        builder.OpenElement(71, "input");
        builder.AddAttribute(72, "type", "date");
        builder.AddAttribute(73, "class", "modern-input");
        builder.AddAttribute(74, "value", BindConverter.FormatValue(fiscalDateFromInput, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.AddAttribute(75, "onchange", EventCallback.Factory.CreateBinder(this, (DateTime? value) => fiscalDateFromInput = value, fiscalDateFromInput, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(76, "div");
        builder.AddAttribute(77, "class", "form-field");
        builder.AddMarkupContent(78, "<label class=\"form-label-modern\">Fiskalizacja do</label>");
        builder.OpenElement(79, "input");
        builder.AddAttribute(80, "type", "date");
        builder.AddAttribute(81, "class", "modern-input");
        builder.AddAttribute(82, "value", BindConverter.FormatValue(fiscalDateToInput, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.AddAttribute(83, "onchange", EventCallback.Factory.CreateBinder(this, (DateTime? value) => fiscalDateToInput = value, fiscalDateToInput, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(84, "div");
        builder.AddAttribute(85, "class", "form-field receipts-modes");
        builder.AddMarkupContent(86, "<span class=\"form-label-modern\">Tryb</span>");
        builder.OpenElement(87, "div");
        builder.AddAttribute(88, "class", "receipts-mode-chips");
        builder.AddAttribute(89, "role", "radiogroup");
        builder.AddAttribute(90, "aria-label", "Tryb");
        // Each iteration's deconstructed mode is a fresh variable, so each chip's click lambda
        // captures its own value.
        foreach (var (mode, label) in ModeOptions)
        {
            builder.OpenElement(91, "button");
            builder.AddAttribute(92, "type", "button");
            builder.AddAttribute(93, "role", "radio");
            // The highlighted chip follows the pending modeFilterInput, not the applied
            // modeFilter.
            builder.AddAttribute(94, "aria-checked", modeFilterInput == mode ? "true" : "false");
            builder.AddAttribute(95, "class", "receipts-mode-chip " + (modeFilterInput == mode ? "is-selected" : ""));
            builder.AddAttribute(96, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetMode(mode)));
            builder.AddContent(97, label);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(98, "div");
        builder.AddAttribute(99, "class", "receipts-extra-actions");
        builder.OpenElement(100, "button");
        builder.AddAttribute(101, "class", "modern-btn btn-gradient-secondary");
        builder.AddAttribute(102, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearFilters));
        builder.AddContent(103, "Wyczyść");
        builder.CloseElement();
        builder.OpenElement(104, "button");
        builder.AddAttribute(105, "class", "modern-btn btn-gradient-primary");
        builder.AddAttribute(106, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ApplyFilters));
        builder.AddContent(107, "Wyszukaj");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Karta listy paragonów.
        builder.OpenElement(108, "div");
        builder.AddAttribute(109, "class", "modern-card");
        builder.OpenElement(110, "div");
        builder.AddAttribute(111, "class", "card-header-modern");
        builder.AddContent(112, "Paragonów: ");
        builder.OpenElement(113, "span");
        builder.AddAttribute(114, "class", "label-badge");
        builder.AddContent(115, totalCount);
        builder.CloseElement();
        // Hidden until the first successful load sets lastRefreshed.
        if (lastRefreshed != DateTime.MinValue)
        {
            builder.OpenElement(116, "span");
            builder.AddAttribute(117, "class", "receipts-refreshed");
            builder.AddContent(118, " odświeżono: ");
            builder.AddContent(119, lastRefreshed.ToString("HH:mm:ss"));
            builder.CloseElement();
        }
        builder.CloseElement();

        // The loading banner takes precedence over the empty-result message, so a running reload
        // shows "loading" rather than "no receipts".
        if (isLoading)
        {
            builder.AddMarkupContent(120, "<div class=\"info-banner\">Ładowanie…</div>");
        }
        else if (pageItems.Count == 0)
        {
            builder.AddMarkupContent(121, "<div class=\"info-banner\">Brak paragonów spełniających kryteria filtrów.</div>");
        }
        else
        {
            // Local function that renders one sortable header cell. OpenRegion gives it its own
            // sequence space, so the inner numbers 0 to 4 repeat for every column without clashing
            // with the outer ones.
            void SortableHeader(SortBy column, string label)
            {
                builder.OpenRegion(122);
                builder.OpenElement(0, "th");
                builder.AddAttribute(1, "class", "sortable-th");
                builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleSort(column)));
                builder.AddContent(3, label);
                // SortIndicator returns raw markup for the arrow, placed after the label.
                builder.AddContent(4, SortIndicator(column));
                builder.CloseElement();
                builder.CloseRegion();
            }

            // Tabela (szerokie ekrany).
            builder.OpenElement(123, "div");
            builder.AddAttribute(124, "class", "receipts-table");
            builder.OpenElement(125, "table");
            builder.AddAttribute(126, "style", "width: 100%; border-collapse: collapse;");
            builder.OpenElement(127, "thead");
            builder.OpenElement(128, "tr");
            builder.AddAttribute(129, "style", "background: var(--global-palette4); color: white;");
            SortableHeader(SortBy.Mode, "Tryb ");
            SortableHeader(SortBy.DateAdd, "Utworzono ");
            SortableHeader(SortBy.FiscalizationDate, "Fiskalizacja ");
            SortableHeader(SortBy.ReceiptId, "ID paragonu ");
            SortableHeader(SortBy.OrderNumber, "Zamówienie ");
            SortableHeader(SortBy.PaymentMethod, "Płatność ");
            builder.AddMarkupContent(130, "<th style=\"padding: 0.75rem; text-align: right; white-space: nowrap;\">Kwota</th>");
            SortableHeader(SortBy.Nip, "NIP ");
            SortableHeader(SortBy.FiscalId, "ID fiskalne ");
            builder.AddMarkupContent(131, "<th style=\"padding: 0.75rem; text-align: center; width: 110px;\">Szczegóły</th>");
            // The Link column is added only when anyLink is true. The row loop checks the same
            // flag, so every row has as many cells as the header.
            if (anyLink)
                builder.AddMarkupContent(132, "<th style=\"padding: 0.75rem; text-align: center; width: 110px;\">Link</th>");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(133, "tbody");
            foreach (var r in pageItems)
            {
                builder.OpenElement(134, "tr");
                builder.AddAttribute(135, "style", "border-bottom: 1px solid var(--border-color);");

                builder.OpenElement(136, "td");
                builder.AddAttribute(137, "style", "padding: 0.6rem 0.75rem;");
                builder.AddContent(138, ModeBadges(r));
                builder.CloseElement();

                builder.OpenElement(139, "td");
                builder.AddAttribute(140, "style", "padding: 0.6rem 0.75rem; white-space: nowrap;");
                builder.AddContent(141, r.DateAdd.ToString("yyyy-MM-dd HH:mm"));
                builder.CloseElement();

                builder.OpenElement(142, "td");
                builder.AddAttribute(143, "style", "padding: 0.6rem 0.75rem; white-space: nowrap;");
                // A FiscalizationDate of DateTime.MinValue is treated as not fiscalized and shown
                // as a dash.
                builder.AddContent(144, r.FiscalizationDate != DateTime.MinValue ? r.FiscalizationDate.ToString("yyyy-MM-dd HH:mm") : "—");
                builder.CloseElement();

                builder.OpenElement(145, "td");
                builder.AddAttribute(146, "style", "padding: 0.6rem 0.75rem; font-family: 'Consolas', monospace;");
                builder.AddContent(147, r.ReceiptId);
                builder.CloseElement();

                builder.OpenElement(148, "td");
                builder.AddAttribute(149, "style", "padding: 0.6rem 0.75rem; font-family: 'Consolas', monospace;");
                builder.AddContent(150, r.OrderNumber);
                builder.CloseElement();

                builder.OpenElement(151, "td");
                builder.AddAttribute(152, "style", "padding: 0.6rem 0.75rem;");
                builder.AddContent(153, r.PaymentMethod);
                builder.CloseElement();

                builder.OpenElement(154, "td");
                builder.AddAttribute(155, "style", "padding: 0.6rem 0.75rem; text-align: right; white-space: nowrap; font-weight: 600; font-variant-numeric: tabular-nums;");
                // The amount comes from pageTotals, not from a field of the receipt row.
                builder.AddContent(156, AmountText(r));
                builder.CloseElement();

                builder.OpenElement(157, "td");
                builder.AddAttribute(158, "style", "padding: 0.6rem 0.75rem;");
                builder.AddContent(159, string.IsNullOrEmpty(r.Nip) ? "—" : r.Nip);
                builder.CloseElement();

                builder.OpenElement(160, "td");
                builder.AddAttribute(161, "style", "padding: 0.6rem 0.75rem; font-family: 'Consolas', monospace;");
                builder.AddContent(162, string.IsNullOrEmpty(r.FiscalId) ? "—" : r.FiscalId);
                builder.CloseElement();

                builder.OpenElement(163, "td");
                builder.AddAttribute(164, "style", "padding: 0.6rem 0.75rem; text-align: center;");
                builder.OpenElement(165, "a");
                builder.AddAttribute(166, "class", "modern-btn btn-gradient-primary");
                builder.AddAttribute(167, "style", "padding: 0.4rem 0.8rem; font-size: 0.85rem;");
                // Relative link to the details page, keyed by ReceiptId.
                builder.AddAttribute(168, "href", "receiptDetails/" + r.ReceiptId);
                builder.AddContent(169, "Otwórz");
                builder.CloseElement();
                builder.CloseElement();

                // The cell is emitted even for rows without link info; LinkCell then renders a
                // dash.
                if (anyLink)
                {
                    builder.OpenElement(170, "td");
                    builder.AddAttribute(171, "style", "padding: 0.6rem 0.75rem; text-align: center;");
                    builder.AddContent(172, LinkCell(r));
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Karty (wąskie ekrany).
            builder.OpenElement(173, "div");
            builder.AddAttribute(174, "class", "receipts-cards");
            foreach (var r in pageItems)
            {
                builder.OpenElement(175, "div");
                builder.AddAttribute(176, "class", "receipt-card");
                // Keys must be unique among sibling cards, so this relies on each ReceiptId
                // appearing at most once on a page.
                builder.SetKey(r.ReceiptId);

                builder.OpenElement(177, "div");
                builder.AddAttribute(178, "class", "receipt-card-top");
                builder.OpenElement(179, "div");
                builder.AddAttribute(180, "class", "receipt-card-order");
                builder.AddMarkupContent(181, "<span class=\"receipt-card-caption\">Zamówienie</span>");
                builder.OpenElement(182, "span");
                builder.AddAttribute(183, "class", "receipt-card-number");
                builder.AddContent(184, string.IsNullOrEmpty(r.OrderNumber) ? "—" : r.OrderNumber);
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(185, "div");
                builder.AddAttribute(186, "class", "receipt-card-amount");
                builder.AddContent(187, AmountText(r));
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(188, "div");
                builder.AddAttribute(189, "class", "receipt-card-meta");
                builder.OpenElement(190, "span");
                builder.AddAttribute(191, "class", "receipt-card-date");
                builder.AddAttribute(192, "title", "Data fiskalizacji");
                // An unfiscalized receipt (MinValue date) shows a text here instead of the dash
                // used in the table.
                builder.AddContent(193, r.FiscalizationDate != DateTime.MinValue ? r.FiscalizationDate.ToString("yyyy-MM-dd HH:mm") : "nie zafiskalizowany");
                builder.CloseElement();
                builder.AddContent(194, ModeBadges(r));
                builder.CloseElement();

                builder.OpenElement(195, "dl");
                builder.AddAttribute(196, "class", "receipt-card-facts");
                builder.OpenElement(197, "div");
                builder.AddMarkupContent(198, "<dt>Płatność</dt>");
                builder.OpenElement(199, "dd");
                builder.AddContent(200, string.IsNullOrEmpty(r.PaymentMethod) ? "—" : r.PaymentMethod);
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(201, "div");
                builder.AddMarkupContent(202, "<dt>ID paragonu</dt>");
                builder.OpenElement(203, "dd");
                builder.AddAttribute(204, "class", "mono");
                builder.AddContent(205, r.ReceiptId);
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(206, "div");
                builder.AddMarkupContent(207, "<dt>ID fiskalne</dt>");
                builder.OpenElement(208, "dd");
                builder.AddAttribute(209, "class", "mono");
                builder.AddContent(210, string.IsNullOrEmpty(r.FiscalId) ? "—" : r.FiscalId);
                builder.CloseElement();
                builder.CloseElement();
                // When NIP is empty, the whole NIP entry is omitted rather than shown as a dash.
                if (!string.IsNullOrEmpty(r.Nip))
                {
                    builder.OpenElement(211, "div");
                    builder.AddMarkupContent(212, "<dt>NIP</dt>");
                    builder.OpenElement(213, "dd");
                    builder.AddAttribute(214, "class", "mono");
                    builder.AddContent(215, r.Nip);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.OpenElement(216, "div");
                builder.AddAttribute(217, "class", "receipt-card-actions");
                builder.OpenElement(218, "a");
                builder.AddAttribute(219, "class", "modern-btn btn-gradient-primary");
                builder.AddAttribute(220, "href", "receiptDetails/" + r.ReceiptId);
                builder.AddContent(221, "Otwórz");
                builder.CloseElement();
                // Cards show the link control only for receipts that have link info, regardless of
                // anyLink.
                if (HasLinkInfo(r))
                    builder.AddContent(222, LinkCell(r));
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();

            // Stronicowanie.
            builder.OpenElement(223, "div");
            builder.AddAttribute(224, "class", "receipts-pager");
            builder.OpenElement(225, "div");
            builder.AddAttribute(226, "class", "receipts-pager-size");
            builder.AddMarkupContent(227, "<label for=\"receipts-page-size\">Pokaż:</label>");
            builder.OpenElement(228, "select");
            builder.AddAttribute(229, "id", "receipts-page-size");
            builder.AddAttribute(230, "class", "modern-input");
            builder.AddAttribute(231, "value", BindConverter.FormatValue(pageSize));
            // The binder parses the selected option as int and stores it. OnPageSizeChanged then
            // returns to page 1 and reloads.
            builder.AddAttribute(232, "onchange", EventCallback.Factory.CreateBinder(this, (Func<int, Task>)(async value =>
            {
                pageSize = value;
                await OnPageSizeChanged();
            }), pageSize));
            builder.SetUpdatesAttributeName("value");
            foreach (var size in new[] { "50", "100", "200", "500" })
            {
                builder.OpenElement(233, "option");
                builder.AddAttribute(234, "value", size);
                builder.AddContent(235, size);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(236, "<span class=\"receipts-pager-hint\">na stronę</span>");
            builder.CloseElement();

            // Navigation controls appear only when there is more than one page. The page-size
            // select is always shown.
            if (totalPages > 1)
            {
                builder.OpenElement(237, "div");
                builder.AddAttribute(238, "class", "receipts-pager-nav");

                builder.OpenElement(239, "button");
                builder.AddAttribute(240, "class", "modern-btn btn-gradient-secondary");
                builder.AddAttribute(241, "title", "Pierwsza strona");
                builder.AddAttribute(242, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToPage(1)));
                // A false value omits the disabled attribute, so these buttons are active whenever
                // currentPage is not 1.
                builder.AddAttribute(243, "disabled", currentPage == 1);
                builder.AddContent(244, "«");
                builder.CloseElement();

                builder.OpenElement(245, "button");
                builder.AddAttribute(246, "class", "modern-btn btn-gradient-secondary");
                builder.AddAttribute(247, "title", "Poprzednia strona");
                // GoToPage also rejects page 0, so its range check backs up the disabled state.
                builder.AddAttribute(248, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToPage(currentPage - 1)));
                builder.AddAttribute(249, "disabled", currentPage == 1);
                builder.AddContent(250, "‹");
                builder.CloseElement();

                builder.OpenElement(251, "span");
                builder.AddAttribute(252, "class", "receipts-pager-label");
                builder.AddContent(253, "Strona ");
                builder.AddContent(254, currentPage);
                builder.AddContent(255, " / ");
                builder.AddContent(256, totalPages);
                builder.CloseElement();

                builder.OpenElement(257, "input");
                builder.AddAttribute(258, "type", "number");
                builder.AddAttribute(259, "inputmode", "numeric");
                builder.AddAttribute(260, "class", "modern-input receipts-pager-jump");
                builder.AddAttribute(261, "aria-label", "Przejdź do strony");
                builder.AddAttribute(262, "min", "1");
                // min and max only guide the browser. JumpToPage still goes through GoToPage's
                // range check.
                builder.AddAttribute(263, "max", totalPages);
                builder.AddAttribute(264, "value", BindConverter.FormatValue(jumpToPage, CultureInfo.InvariantCulture));
                // Bound on every keystroke; the value is acted on only when the jump button is
                // pressed.
                builder.AddAttribute(265, "oninput", EventCallback.Factory.CreateBinder(this, (int? value) => jumpToPage = value, jumpToPage, CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();

                builder.OpenElement(266, "button");
                builder.AddAttribute(267, "class", "modern-btn btn-gradient-secondary receipts-pager-jump");
                builder.AddAttribute(268, "title", "Przejdź do strony");
                builder.AddAttribute(269, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, JumpToPage));
                builder.AddContent(270, "↪");
                builder.CloseElement();

                builder.OpenElement(271, "button");
                builder.AddAttribute(272, "class", "modern-btn btn-gradient-secondary");
                builder.AddAttribute(273, "title", "Następna strona");
                builder.AddAttribute(274, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToPage(currentPage + 1)));
                builder.AddAttribute(275, "disabled", currentPage == totalPages);
                builder.AddContent(276, "›");
                builder.CloseElement();

                builder.OpenElement(277, "button");
                builder.AddAttribute(278, "class", "modern-btn btn-gradient-secondary");
                builder.AddAttribute(279, "title", "Ostatnia strona");
                builder.AddAttribute(280, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToPage(totalPages)));
                builder.AddAttribute(281, "disabled", currentPage == totalPages);
                builder.AddContent(282, "»");
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Okienko z linkiem do e-paragonu.
        if (linkReceipt is not null)
        {
            // The overlay exists only while linkReceipt is set. tabindex -1 lets it take focus, so
            // its keydown handler receives Escape.
            builder.OpenElement(283, "div");
            builder.AddAttribute(284, "class", "modal-overlay");
            builder.AddAttribute(285, "tabindex", "-1");
            builder.AddAttribute(286, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnLinkModalKeyDown));
            // OnAfterRenderAsync uses the captured reference to focus the overlay after it
            // appears.
            builder.AddElementReferenceCapture(287, value => linkModalRef = value);
            builder.OpenElement(288, "div");
            builder.AddAttribute(289, "class", "modal-content");
            builder.AddAttribute(290, "style", "max-width: 620px;");

            builder.OpenElement(291, "div");
            builder.AddAttribute(292, "class", "modal-header");
            builder.AddAttribute(293, "style", "display:flex; align-items:center; justify-content:space-between; gap:0.5rem;");
            builder.OpenElement(294, "h2");
            builder.AddContent(295, "Link do e-paragonu — zamówienie ");
            builder.AddContent(296, linkReceipt.OrderNumber);
            builder.CloseElement();
            builder.OpenElement(297, "button");
            builder.AddAttribute(298, "type", "button");
            builder.AddAttribute(299, "class", "toast-close-btn");
            builder.AddAttribute(300, "title", "Zamknij");
            builder.AddAttribute(301, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseLink));
            builder.AddContent(302, "×");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(303, "div");
            builder.AddAttribute(304, "class", "modal-body");
            // Body states in priority order: revoked, then link not readable (linkUrl null), then
            // the readable link with a hint chosen by source and delivery mode.
            if (linkReceipt.LinkRevokedAt.HasValue)
            {
                builder.OpenElement(305, "div");
                builder.AddAttribute(306, "class", "info-banner");
                builder.AddContent(307, "Link unieważniony ");
                builder.AddContent(308, linkReceipt.LinkRevokedAt.Value.ToString("yyyy-MM-dd HH:mm"));
                builder.AddContent(309, " — kupujący nie otworzy już tego e-paragonu.");
                builder.CloseElement();
            }
            else if (linkUrl == null)
            {
                builder.AddMarkupContent(310, "<div class=\"warning-banner\">Nie da się odczytać linku na tym komputerze (np. baza została przeniesiona z innego komputera). Możesz go nadal unieważnić.</div>");
            }
            else
            {
                builder.OpenElement(311, "p");
                builder.AddAttribute(312, "style", "margin-top:0;");
                // Source is compared against exact literals. An API receipt gets the API hint even
                // when it is an email delivery, because that branch is tested first.
                if (linkReceipt.Source == "API")
                    builder.AddContent(313, "Ten link dostał program, który zamówił paragon. Możesz go skopiować i wysłać kupującemu.");
                else if (linkReceipt.Source == "KASA" && !linkReceipt.EmailDelivery)
                    builder.AddContent(314, "Ten link możesz pokazać albo wysłać kupującemu.");
                else if (linkReceipt.EmailDelivery)
                    builder.AddContent(315, "Ten link kupujący dostał w mailu. Możesz go skopiować i wysłać ponownie.");
                else
                    builder.AddContent(316, "Link do e-paragonu tego zamówienia. Możesz go skopiować i wysłać kupującemu.");
                builder.CloseElement();
                builder.OpenElement(317, "input");
                builder.AddAttribute(318, "type", "text");
                builder.AddAttribute(319, "class", "modern-input");
                // The read-only box lets the user select and copy the link by hand when clipboard
                // access fails.
                builder.AddAttribute(320, "readonly");
                builder.AddAttribute(321, "value", linkUrl);
                builder.AddAttribute(322, "style", "font-family: Consolas, monospace;");
                builder.CloseElement();
            }

            if (linkReceipt.LinkUploadedAt.HasValue)
            {
                builder.OpenElement(323, "p");
                builder.AddAttribute(324, "style", "margin: 0.75rem 0 0; color: var(--global-palette6); font-size: 0.9rem;");
                builder.AddContent(325, "Utworzony: ");
                builder.AddContent(326, linkReceipt.LinkUploadedAt.Value.ToString("yyyy-MM-dd HH:mm"));
                // The retention note appears only when the helper yields a year count from the
                // object key. YearsText picks the word form.
                if (EReceiptLinkCrypto.RetentionFromObjectKey(linkReceipt.LinkObjectKey) is int years)
                {
                    builder.OpenElement(327, "span");
                    builder.AddContent(328, " · dostępny przez ");
                    builder.AddContent(329, YearsText(years));
                    builder.AddContent(330, " od utworzenia");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            // Shop-order write status: a completed write wins, then a pending retry (with the last
            // error if any), then a bare error. When none of these is set, nothing is shown.
            if (linkReceipt.LinkOmsWrittenAt.HasValue)
            {
                builder.OpenElement(331, "p");
                builder.AddAttribute(332, "style", "margin: 0.5rem 0 0; color: var(--global-palette6); font-size: 0.9rem;");
                builder.AddContent(333, "✓ Wpisany do zamówienia w sklepie: ");
                builder.AddContent(334, linkReceipt.LinkOmsWrittenAt.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm"));
                builder.CloseElement();
            }
            else if (linkReceipt.LinkOmsNextRetryAt.HasValue)
            {
                builder.OpenElement(335, "p");
                builder.AddAttribute(336, "style", "margin: 0.5rem 0 0; color: var(--global-palette6); font-size: 0.9rem;");
                builder.AddContent(337, "Czeka na wpis do zamówienia w sklepie");
                builder.AddContent(338, string.IsNullOrEmpty(linkReceipt.LinkOmsError) ? "" : " — ostatni problem: " + linkReceipt.LinkOmsError);
                builder.CloseElement();
            }
            else if (!string.IsNullOrEmpty(linkReceipt.LinkOmsError))
            {
                builder.OpenElement(339, "p");
                builder.AddAttribute(340, "style", "margin: 0.5rem 0 0; color: var(--global-palette6); font-size: 0.9rem;");
                builder.AddContent(341, "Nie wpisano do zamówienia w sklepie: ");
                builder.AddContent(342, linkReceipt.LinkOmsError);
                builder.CloseElement();
            }

            // The confirmation warning appears only while confirmation is being asked, and only
            // for a link that is not yet revoked.
            if (confirmRevoke && !linkReceipt.LinkRevokedAt.HasValue)
            {
                builder.AddMarkupContent(343, "<div class=\"warning-banner\" style=\"margin-top: 1rem;\"><strong>Unieważnić link?</strong> Kupujący nie otworzy już tego e-paragonu, a plik zniknie z serwera. Tego nie da się cofnąć. Paragon w programie zostaje bez zmian.</div>");
            }
            builder.CloseElement();

            builder.OpenElement(344, "div");
            builder.AddAttribute(345, "class", "modal-footer");
            // The footer swaps between confirm/cancel and the normal close/revoke/copy set. Both
            // confirm buttons are disabled while a revoke is running.
            if (confirmRevoke && !linkReceipt.LinkRevokedAt.HasValue)
            {
                builder.OpenElement(346, "button");
                builder.AddAttribute(347, "class", "modern-btn btn-gradient-secondary");
                builder.AddAttribute(348, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => confirmRevoke = false));
                builder.AddAttribute(349, "disabled", isRevoking);
                builder.AddContent(350, "Anuluj");
                builder.CloseElement();
                builder.OpenElement(351, "button");
                builder.AddAttribute(352, "class", "modern-btn btn-gradient-warning");
                builder.AddAttribute(353, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RevokeAsync));
                builder.AddAttribute(354, "disabled", isRevoking);
                builder.AddContent(355, isRevoking ? "Unieważniam…" : "Tak, unieważnij link");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(356, "button");
                builder.AddAttribute(357, "class", "modern-btn btn-gradient-secondary");
                builder.AddAttribute(358, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseLink));
                builder.AddContent(359, "Zamknij");
                builder.CloseElement();
                // A revoked link gets only the close button.
                if (!linkReceipt.LinkRevokedAt.HasValue)
                {
                    builder.OpenElement(360, "button");
                    builder.AddAttribute(361, "class", "modern-btn btn-gradient-warning");
                    builder.AddAttribute(362, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => confirmRevoke = true));
                    builder.AddContent(363, "Unieważnij link");
                    builder.CloseElement();
                    // Copy is offered only when the URL could be read.
                    if (linkUrl != null)
                    {
                        builder.OpenElement(364, "button");
                        builder.AddAttribute(365, "class", "modern-btn btn-gradient-success");
                        builder.AddAttribute(366, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CopyLinkAsync));
                        builder.AddContent(367, "Kopiuj link");
                        builder.CloseElement();
                    }
                }
            }
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        // The toast colour follows toastError, which ShowToast sets together with the text.
        if (!string.IsNullOrEmpty(toastText))
        {
            builder.OpenElement(368, "div");
            builder.AddAttribute(369, "class", "toast-notification " + (toastError ? "toast-error" : "toast-success"));
            builder.OpenElement(370, "div");
            builder.AddAttribute(371, "class", "toast-content");
            builder.OpenElement(372, "span");
            builder.AddContent(373, toastText);
            builder.CloseElement();
            builder.OpenElement(374, "button");
            builder.AddAttribute(375, "type", "button");
            builder.AddAttribute(376, "class", "toast-close-btn");
            // Closing the toast only clears its text.
            builder.AddAttribute(377, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => toastText = ""));
            builder.AddContent(378, "×");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    protected override async Task OnInitializedAsync()
    {
        // The first load uses the defaults: no filters, page 1, 100 rows, newest fiscalization
        // first.
        await LoadPage();
    }

    void SetMode(ModeFilter m)
    {
        // Only the pending value changes; the list reloads when the filters are applied.
        modeFilterInput = m;
    }

    async Task OnSearchKeyDown(KeyboardEventArgs e)
    {
        // Matches the browser's key name for Enter; any other key does nothing.
        if (e.Key == "Enter")
            await ApplyFilters();
    }

    // Wartość paragonu = suma iloczynów (ilość * cena brutto) z pozycji paragonu,
    // liczona w LoadPage (pageTotals). Bez pozycji w bazie — "—".
    string AmountText(FenteBex.Printers.Models.Receipt r)
    {
        // Formatted with N2 in the current culture plus the currency suffix. For example, lines of
        // 2 × 10.50 and 1 × 5.00 sum to 26.00. A receipt with no product rows gets a dash.
        return pageTotals.TryGetValue(r.ReceiptId, out var amount) ? $"{amount:N2} zł" : "—";
    }

    static bool HasLinkInfo(FenteBex.Printers.Models.Receipt r)
    {
        // True if any one of the object key, the pending retry time or the error is present. It
        // drives both the Link column and the card link control.
        return r.LinkObjectKey != null || r.LinkNextRetryAt != null || !string.IsNullOrEmpty(r.LinkError);
    }

    // Badgi w wierszu listy: tryb paragonu (eParagon / wydruk / email) plus stan wysyłki do OMS,
    // bo te informacje nie są widoczne w żadnej innej kolumnie.
    RenderFragment ModeBadges(FenteBex.Printers.Models.Receipt r) => builder =>
    {
        // The fragment has its own sequence space starting at 0. The primary badge is chosen in
        // order: paper-only print, then email delivery with its sub-state, else e-receipt. Further
        // badges are added alongside it.
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "receipt-badges");
        if (r.BypassEParagon)
        {
            builder.AddMarkupContent(2, "<span class=\"label-badge\" style=\"background:#fff2cc; color:#8b6f00;\" title=\"Wydrukowany na papierze, bez wgrania e-paragonu\">Wydruk</span>");
        }
        else if (r.EmailDelivery)
        {
            // Email sub-states in priority order: sent, waiting for the link to exist, send error,
            // otherwise queued.
            if (r.EmailSentAt != null)
            {
                builder.OpenElement(3, "span");
                builder.AddAttribute(4, "class", "label-badge");
                builder.AddAttribute(5, "style", "background:#d6e6f5; color:#0f4d8b;");
                // The tooltip carries the recipient and send time, formatted by the pattern inside
                // the interpolation hole.
                builder.AddAttribute(6, "title", $"Wysłany na {r.BuyerEmail} dnia {r.EmailSentAt:yyyy-MM-dd HH:mm}");
                builder.AddContent(7, "Email");
                builder.CloseElement();
            }
            else if (r.LinkNextRetryAt != null)
            {
                builder.AddMarkupContent(8, "<span class=\"label-badge\" style=\"background:#e2e3e5; color:#41464b;\" title=\"Mail wyjdzie z linkiem, gdy link powstanie. Jeśli nie powstanie w ciągu 24 godzin, kupujący dostanie mail z plikami.\">Czeka na link</span>");
            }
            else if (!string.IsNullOrEmpty(r.EmailSentError))
            {
                builder.OpenElement(9, "span");
                builder.AddAttribute(10, "class", "label-badge");
                builder.AddAttribute(11, "style", "background:#f8d7da; color:#842029;");
                builder.AddAttribute(12, "title", r.EmailSentError);
                builder.AddContent(13, "Błąd");
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(14, "<span class=\"label-badge\" style=\"background:#e2e3e5; color:#41464b;\" title=\"Oznaczony do wysyłki email; jeszcze nie wysłany.\">W kolejce</span>");
            }
        }
        else
        {
            builder.AddMarkupContent(15, "<span class=\"label-badge\" style=\"background:#d6f5e3; color:#0f6d3a;\" title=\"Zafiskalizowany jako e-paragon\">eParagon</span>");
        }
        // The Kasa badge is added next to whichever primary badge was chosen.
        if (r.Source == "KASA")
        {
            builder.AddMarkupContent(16, "<span class=\"label-badge\" title=\"Paragon wystawiony z ekranu Kasa\">Kasa</span>");
        }
        // A shop-marking error adds a red badge. Its tooltip is the full error text, and its label
        // is picked by the error text's prefix.
        if (!string.IsNullOrEmpty(r.OmsMarkError))
        {
            builder.OpenElement(17, "span");
            builder.AddAttribute(18, "class", "label-badge");
            builder.AddAttribute(19, "style", "background:#f8d7da; color:#842029;");
            builder.AddAttribute(20, "title", r.OmsMarkError);
            builder.AddContent(21, r.OmsMarkError.StartsWith("Apilo:") ? "Apilo" : "BaseLinker");
            builder.CloseElement();
        }
        builder.CloseElement();
    };

    RenderFragment LinkCell(FenteBex.Printers.Models.Receipt r) => builder =>
    {
        // Link states in priority order: a pending retry, an uploaded link (a button, styled
        // differently once revoked), a recorded error, else a dash.
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "receipt-link");
        if (r.LinkNextRetryAt != null)
        {
            // The retry time is converted with ToLocalTime before being shown as HH:mm in the
            // tooltip.
            var next = r.LinkNextRetryAt.Value.ToLocalTime();
            builder.OpenElement(2, "span");
            builder.AddAttribute(3, "class", "receipt-link-state");
            builder.AddAttribute(4, "title", $"Link jeszcze nie powstał — program spróbuje ponownie o {next:HH:mm}. Ostatni problem: {r.LinkError}");
            builder.AddContent(5, "Czeka na ponowienie");
            builder.CloseElement();
        }
        else if (r.LinkObjectKey != null && r.LinkUploadedAt != null)
        {
            builder.OpenElement(6, "button");
            // A revoked link keeps a button, so the modal can still show its revocation details.
            builder.AddAttribute(7, "class", "modern-btn " + (r.LinkRevokedAt == null ? "btn-gradient-info" : "btn-gradient-secondary"));
            builder.AddAttribute(8, "title", r.LinkRevokedAt == null ? "Link do e-paragonu dla kupującego" : $"Link unieważniony {r.LinkRevokedAt:yyyy-MM-dd HH:mm}");
            // Clicking passes this row object to OpenLink; the modal reads from it rather than
            // reloading the receipt.
            builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenLink(r)));
            builder.AddContent(10, r.LinkRevokedAt == null ? "Link" : "Unieważniony");
            builder.CloseElement();
        }
        else if (!string.IsNullOrEmpty(r.LinkError))
        {
            builder.OpenElement(11, "span");
            builder.AddAttribute(12, "class", "receipt-link-state");
            builder.AddAttribute(13, "title", r.LinkError);
            builder.AddContent(14, "Nie udało się");
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(15, "<span class=\"receipt-link-state\">—</span>");
        }
        builder.CloseElement();
    };

    async Task ApplyFilters()
    {
        // Copies every pending input into the applied fields. It then returns to page 1, because
        // the old page may lie beyond the new total, and reloads.
        filter = filterInput;
        dateFrom = dateFromInput;
        dateTo = dateToInput;
        fiscalDateFrom = fiscalDateFromInput;
        fiscalDateTo = fiscalDateToInput;
        modeFilter = modeFilterInput;
        currentPage = 1;
        await LoadPage();
    }

    async Task ClearFilters()
    {
        // Clears both pending and applied values, so the inputs and the results agree, then
        // reloads from page 1.
        filterInput = "";
        dateFromInput = null;
        dateToInput = null;
        fiscalDateFromInput = null;
        fiscalDateToInput = null;
        modeFilterInput = ModeFilter.All;

        filter = "";
        dateFrom = null;
        dateTo = null;
        fiscalDateFrom = null;
        fiscalDateTo = null;
        modeFilter = ModeFilter.All;

        currentPage = 1;
        await LoadPage();
    }

    async Task RefreshList()
    {
        // Reloads with the current filters, sort and page.
        await LoadPage();
    }

    async Task GoToPage(int page)
    {
        // Checks against totalPages from the last load. Out-of-range targets do nothing, such as
        // page 0 from the previous button or a typed number above the maximum.
        if (page < 1 || page > totalPages)
            return;
        currentPage = page;
        await LoadPage();
    }

    async Task LoadPage()
    {
        // Setting isLoading and calling StateHasChanged before the first await makes the loading
        // banner show while the queries run.
        isLoading = true;
        StateHasChanged();
        try
        {
            // The context lives only for this call and is disposed at the end of the using scope.
            using var db = await dbFactory.CreateDbContextAsync();
            var query = ApplySort(BuildQuery(db));
            // The count runs over the same filtered query, so totalCount matches the set that
            // paging walks through; ordering does not change the count.
            totalCount = await query.CountAsync();
            // The query is sorted before Skip/Take, so each page is a stable slice of the sorted
            // set.
            pageItems = await query
                .Skip((currentPage - 1) * pageSize)
                .Take(pageSize)
                .ToListAsync();

            // The current page's IDs limit the product query to these receipts only.
            var ids = pageItems.Select(x => x.ReceiptId).ToList();

            // Wartość paragonu: suma (ilość * cena brutto) z pozycji paragonu. Z bazy schodzą tylko
            // trójki (paragon, ilość, cena) dla paragonów z bieżącej strony, sumowane w pamięci.
            var productTotals = await db.ReceiptProducts.AsNoTracking()
                .Where(p => ids.Contains(p.ReceiptId))
                .Select(p => new { p.ReceiptId, p.Quantity, p.PriceBrutto })
                .ToListAsync();
            // Several product lines of one receipt are summed. Receipts with no lines do not
            // appear, so AmountText shows a dash for them.
            pageTotals = productTotals
                .GroupBy(p => p.ReceiptId)
                .ToDictionary(g => g.Key, g => g.Sum(p => p.Quantity * p.PriceBrutto));

            // Reached only when both queries succeed, so on failure the shown refresh time stays
            // at the last success.
            lastRefreshed = DateTime.Now;
        }
        finally
        {
            // Runs on failure too, so the loading banner never sticks. The exception itself still
            // propagates to the caller.
            isLoading = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Sortowanie po stronie bazy (Skip/Take stronicuje wg wyniku) — dowolne kolumny,
    /// nie tylko data fiskalizacji. Kolumny z numerami (ID paragonu, zamówienie, ID fiskalne)
    /// sortują najpierw po długości, potem tekstowo.
    /// </summary>
    IQueryable<FenteBex.Printers.Models.Receipt> ApplySort(IQueryable<FenteBex.Printers.Models.Receipt> q) => (sortBy, sortDescending) switch
    {
        // Tryb: wydruki (bez eParagonu) zgrupowane razem, w obrębie grupy od najnowszych.
        (SortBy.Mode, true) => q.OrderByDescending(x => x.BypassEParagon).ThenByDescending(x => x.DateAdd),
        (SortBy.Mode, _) => q.OrderBy(x => x.BypassEParagon).ThenByDescending(x => x.DateAdd),
        (SortBy.DateAdd, true) => q.OrderByDescending(x => x.DateAdd),
        (SortBy.DateAdd, _) => q.OrderBy(x => x.DateAdd),
        (SortBy.FiscalizationDate, true) => q.OrderByDescending(x => x.FiscalizationDate),
        (SortBy.FiscalizationDate, _) => q.OrderBy(x => x.FiscalizationDate),
        (SortBy.ReceiptId, true) => q.OrderByDescending(x => x.ReceiptId.Length).ThenByDescending(x => x.ReceiptId),
        (SortBy.ReceiptId, _) => q.OrderBy(x => x.ReceiptId.Length).ThenBy(x => x.ReceiptId),
        (SortBy.OrderNumber, true) => q.OrderByDescending(x => x.OrderNumber.Length).ThenByDescending(x => x.OrderNumber),
        (SortBy.OrderNumber, _) => q.OrderBy(x => x.OrderNumber.Length).ThenBy(x => x.OrderNumber),
        (SortBy.PaymentMethod, true) => q.OrderByDescending(x => x.PaymentMethod),
        (SortBy.PaymentMethod, _) => q.OrderBy(x => x.PaymentMethod),
        (SortBy.Nip, true) => q.OrderByDescending(x => x.Nip),
        (SortBy.Nip, _) => q.OrderBy(x => x.Nip),
        (SortBy.FiscalId, true) => q.OrderByDescending(x => (x.FiscalId ?? "").Length).ThenByDescending(x => x.FiscalId),
        (SortBy.FiscalId, _) => q.OrderBy(x => (x.FiscalId ?? "").Length).ThenBy(x => x.FiscalId),
        _ => q.OrderByDescending(x => x.FiscalizationDate),
    };

    /// <summary>
    /// Clicking the current column flips its direction, and a new column starts descending. Either
    /// way the list returns to page 1 and reloads.
    /// </summary>
    async Task ToggleSort(SortBy column)
    {
        if (sortBy == column)
            sortDescending = !sortDescending;
        else
        {
            sortBy = column;
            sortDescending = true; // najpierw najnowsze / najwyższe
        }
        currentPage = 1;
        await LoadPage();
    }

    MarkupString SortIndicator(SortBy column)
    {
        // Inactive columns show a faded double arrow. The active column shows ▼ for descending and
        // ▲ for ascending.
        if (sortBy != column)
            return new MarkupString("<span style='opacity:0.35;'>↕</span>");
        return new MarkupString(sortDescending ? "<span>▼</span>" : "<span>▲</span>");
    }

    async Task OnPageSizeChanged()
    {
        // Resetting to page 1 keeps the Skip offset valid for the new page size.
        currentPage = 1;
        await LoadPage();
    }

    async Task JumpToPage()
    {
        // A null input does nothing. The box is cleared afterwards in every case, including
        // out-of-range values that GoToPage ignored.
        if (jumpToPage != null)
            await GoToPage(jumpToPage.Value);
        jumpToPage = null;
    }

    #region Link do e-paragonu

    /// <summary>
    /// Buyer URL for the open modal, as returned by the link service. Null makes the modal show the
    /// unreadable-link warning and hides the copy button.
    /// </summary>
    string? linkUrl;
    /// <summary>
    /// Set while the modal asks for revocation confirmation.
    /// </summary>
    bool confirmRevoke;
    /// <summary>
    /// True while a revoke request is in flight. It blocks closing and disables the confirm
    /// buttons.
    /// </summary>
    bool isRevoking;
    /// <summary>
    /// Set by OpenLink and consumed once in OnAfterRenderAsync, after the overlay has rendered and
    /// linkModalRef is valid.
    /// </summary>
    bool focusLinkModal;
    ElementReference linkModalRef;
    bool toastError;

    /// <summary>
    /// The receipt shown in the modal; non-null means the modal is open.
    /// </summary>
    FenteBex.Printers.Models.Receipt? linkReceipt;

    void OpenLink(FenteBex.Printers.Models.Receipt r)
    {
        // Setting these fields is enough; the click's event callback re-renders the component
        // afterwards. The URL is resolved once, when the modal opens.
        linkReceipt = r;
        linkUrl = linkService.GetLink(r);
        confirmRevoke = false;
        focusLinkModal = true;
    }

    void CloseLink()
    {
        // While revoking, the modal cannot close, so the outcome is always seen.
        if (isRevoking)
            return;
        linkReceipt = null;
        linkUrl = null;
        confirmRevoke = false;
    }

    // Escape zamyka okienko — ale najpierw wycofuje pytanie "unieważnij?", żeby omyłkowe
    // naciśnięcie nie ubiło linku na stałe.
    void OnLinkModalKeyDown(KeyboardEventArgs e)
    {
        // Every other key is ignored.
        if (e.Key != "Escape")
            return;
        // The first Escape withdraws a pending confirmation and the next one closes the modal.
        // During a revoke, CloseLink itself refuses to close.
        if (confirmRevoke && !isRevoking)
            confirmRevoke = false;
        else
            CloseLink();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Runs after every render, but the flag limits focusing to once per opening.
        if (focusLinkModal)
        {
            focusLinkModal = false;
            // Focus failures are ignored; the modal still works with the mouse.
            try { await linkModalRef.FocusAsync(); } catch { }
        }
    }

    async Task CopyLinkAsync()
    {
        if (linkUrl == null)
            return;
        try
        {
            // Calls the browser clipboard API through JS interop. Any exception, such as denied
            // permission, leads to the error toast.
            await JS.InvokeVoidAsync("navigator.clipboard.writeText", linkUrl);
            ShowToast("Skopiowano link do schowka.", error: false);
        }
        catch
        {
            ShowToast("Nie udało się skopiować automatycznie — zaznacz link w okienku i skopiuj go (Ctrl+C).", error: true);
        }
    }

    async Task RevokeAsync()
    {
        if (linkReceipt == null)
            return;
        // Set before the await, so the buttons are disabled and closing is blocked while the
        // request runs.
        isRevoking = true;
        try
        {
            var outcome = await linkService.RevokeAsync(linkReceipt.ReceiptId, _cts.Token);
            switch (outcome)
            {
                // Revoked and AlreadyRevoked end in the same success path.
                case EReceiptLinkRevokeOutcome.Revoked:
                case EReceiptLinkRevokeOutcome.AlreadyRevoked:
                    ShowToast("Link unieważniony — kupujący nie otworzy już tego e-paragonu.", error: false);
                    // Cleared here because CloseLink returns early while isRevoking is true. The
                    // reload then picks up the revoked state for the list.
                    isRevoking = false;
                    CloseLink();
                    await LoadPage();
                    return;
                // Failure outcomes keep the modal open, and finally drops the confirmation so the
                // normal footer returns.
                case EReceiptLinkRevokeOutcome.NotFound:
                    ShowToast("Serwer nie znalazł tego e-paragonu — mógł już wygasnąć albo został wysłany z innym kluczem licencji.", error: true);
                    break;
                case EReceiptLinkRevokeOutcome.NoLicenseKey:
                    ShowToast("Brak klucza licencji w ustawieniach — nie można unieważnić linku.", error: true);
                    break;
                case EReceiptLinkRevokeOutcome.NoLink:
                    ShowToast("Ten paragon nie ma linku.", error: true);
                    break;
                // Any other outcome is reported as a connection problem.
                default:
                    ShowToast("Nie udało się unieważnić linku — brak połączenia z serwerem. Spróbuj za chwilę.", error: true);
                    break;
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation comes from Dispose, so nothing is shown. finally still resets the
            // flags.
            return;
        }
        finally
        {
            // Runs for every outcome and for exceptions, which otherwise propagate after this
            // block.
            isRevoking = false;
            confirmRevoke = false;
        }
    }

    void ShowToast(string text, bool error)
    {
        // Text and colour change together, and the toast appears on the next render.
        toastText = text;
        toastError = error;
    }

    /// <summary>
    /// Polish word form for years: 1 gives "1 rok", 3 gives "3 lata", and 5 or 0 give "5 lat" and
    /// "0 lat".
    /// </summary>
    static string YearsText(int years) => years switch
    {
        1 => "1 rok",
        >= 2 and <= 4 => $"{years} lata",
        _ => $"{years} lat",
    };

    #endregion

    public void Dispose()
    {
        // Cancels a running revoke before releasing the source.
        _cts.Cancel();
        _cts.Dispose();
    }

    /// <summary>
    /// Mode filter values; All adds no condition in BuildQuery.
    /// </summary>
    enum ModeFilter { All, EParagon, PrintOnly, EmailDelivery, Kasa }

    /// <summary>
    /// Every value has an ascending and a descending arm in ApplySort.
    /// </summary>
    enum SortBy { Mode, DateAdd, FiscalizationDate, ReceiptId, OrderNumber, PaymentMethod, Nip, FiscalId }

    private IQueryable<FenteBex.Printers.Models.Receipt> BuildQuery(ApplicationDbContext db)
    {
        // A no-tracking query, since the page only reads rows, and every condition below is ANDed
        // onto it. Search text that is empty or only whitespace adds no condition. Otherwise the
        // text is wrapped in % for a substring LIKE on three columns, so % or _ typed by the user
        // act as wildcards.
        var q = db.Receipts.AsNoTracking().AsQueryable();

        // Szybkie szukanie: ID paragonu, numer zamówienia i pełny numer paragonu.
        if (!string.IsNullOrWhiteSpace(filter))
            q = q.Where(x => EF.Functions.Like(x.ReceiptId, $"%{filter}%")
                          || EF.Functions.Like(x.OrderNumber, $"%{filter}%")
                          || EF.Functions.Like(x.ReceiptFullNr, $"%{filter}%"));

        // Lower bounds are inclusive and compared with the value from the date input, i.e. from
        // the start of the chosen day.
        if (dateFrom != null)
            q = q.Where(x => x.DateAdd >= dateFrom.Value);

        if (dateTo != null)
        {
            // Makes the upper bound cover the whole chosen day: one day is added and compared with
            // strict less-than, which keeps everything before the start of the next day. The bound
            // is computed into a local so the lambda captures a plain value.
            var end = dateTo.Value.AddDays(1);
            q = q.Where(x => x.DateAdd < end);
        }
        if (fiscalDateFrom != null)
            q = q.Where(x => x.FiscalizationDate >= fiscalDateFrom.Value);

        if (fiscalDateTo != null)
        {
            // The same whole-day handling for the fiscalization range.
            var end = fiscalDateTo.Value.AddDays(1);
            q = q.Where(x => x.FiscalizationDate < end);
        }

        // EParagon excludes both paper-only and email-delivery receipts, and Kasa matches Source
        // exactly. All adds nothing.
        if (modeFilter == ModeFilter.EParagon)
            q = q.Where(x => !x.BypassEParagon && !x.EmailDelivery);
        else if (modeFilter == ModeFilter.PrintOnly)
            q = q.Where(x => x.BypassEParagon);
        else if (modeFilter == ModeFilter.EmailDelivery)
            q = q.Where(x => x.EmailDelivery);
        else if (modeFilter == ModeFilter.Kasa)
            q = q.Where(x => x.Source == "KASA");

        // Returned unsorted; LoadPage passes it through ApplySort before counting and paging.
        return q;
    }
}
