/*
 * Renders the settings-history page as a Blazor component built by hand with RenderTreeBuilder
 * instead of Razor markup. On initialization, and again on Refresh or on a pager click, LoadPage
 * asks SettingsHistoryService for the total count and then for one 50-row slice, and stores both
 * in fields. BuildRenderTree reads those fields to show a loading banner, an empty-state banner,
 * or the same rows twice: as a table and as a card list. Each row links to the
 * settings-history/{Id} route. Dispose cancels the shared token so pending service calls end
 * quietly.
 */
using FenteBex.MAUI.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using FenteBex.Printers.Models;

namespace FenteBex.MAUI.Shared.Pages;

/// <summary>
/// Historia zmian ustawień — lista wszystkich zapisów (każdy tylko gdy
/// coś się zmieniło) z dowolnego wystąpienia (instancji) aplikacji.
/// Paginacja po stronie bazy, kliknięcie wiersza otwiera pełny
/// porównanie wszystkich pól + cofnięcie do tego momentu.
/// </summary>
[Route("/settings-history")]
public class SettingsHistory : ComponentBase, IDisposable
{
    [Inject] private SettingsHistoryService _history { get; set; } = default!;

    /// <summary>
    /// Shared by every service call and cancelled in Dispose, so loads still running when the page
    /// closes end with OperationCanceledException, which LoadPage swallows.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private const int PageSize = 50;
    /// <summary>
    /// A value-less attribute put on every element, both through builder calls and inside raw
    /// markup strings. Both places must use this same constant.
    /// </summary>
    private const string Scope = "b-j6z0iho6j0";
    private const string HeaderCellStyle = "padding: 0.75rem; text-align: left;";
    private const string CellStyle = "padding: 0.6rem 0.75rem;";
    private const string NoWrapCellStyle = "padding: 0.6rem 0.75rem; white-space: nowrap;";

    private IReadOnlyList<SettingsHistoryListItem> pageItems = Array.Empty<SettingsHistoryListItem>();
    private int currentPage = 1;
    private int totalCount;
    /// <summary>
    /// At least 1, so the pager and the page clamp never see page 0. For example, 0 items gives 1
    /// page and 101 items gives ceil(2.02) = 3 pages.
    /// </summary>
    private int totalPages => Math.Max(1, (int)Math.Ceiling(totalCount / (double)PageSize));
    private bool isLoading;
    /// <summary>
    /// MinValue means no load has finished yet, so the header hides the refresh time. A cancelled
    /// load leaves it unchanged.
    /// </summary>
    private DateTime lastRefreshed = DateTime.MinValue;
    /// <summary>
    /// Read once when the component is built. It decides whether the "Firma" column and card row
    /// are rendered at all.
    /// </summary>
    private readonly bool showInstanceColumn = InstanceInfo.IsNamed;

    /// <summary>
    /// Sequence numbers must stay fixed for each code location, because the diffing matches frames
    /// by them. Helpers take a base number and use the numbers after it. OpenScoped uses base to
    /// base+2, Cell uses base+3, and CardRow uses base+7, which is why the numbers passed jump by
    /// 3, 5 or 8.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Historia zmian - AB eParagon")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n");

        // This div and the page-body and card divs opened below stay open until the three
        // CloseElement calls at the end of this method.
        OpenScoped(builder, 4, "div", "class", "sv sv-page");
        builder.AddMarkupContent(7,
            $"<header class=\"sv-head\" {Scope}><div class=\"sv-wrap sv-head-row\" {Scope}>" +
            $"<span class=\"sv-ph-icon\" aria-hidden=\"true\" {Scope}><svg class=\"sv-i\" {Scope}><use href=\"#n-history\" {Scope}></use></svg></span>\r\n            " +
            $"<div class=\"sv-ph-title\" {Scope}><h1 {Scope}>Historia zmian ustawień</h1></div></div></header>\r\n    ");

        OpenScoped(builder, 8, "div", "class", "sv-wrap sv-page-body");
        builder.AddMarkupContent(11,
            $"<p class=\"sv-lead\" {Scope}>\r\n            Każdy zapis ustawień, w którym coś się zmieniło — aplikacji i drukarki.\r\n" +
            "            Możesz cofnąć wszystkie ustawienia do stanu z wybranego momentu.\r\n" +
            "            Przechowujemy 200 ostatnich zmian.\r\n        </p>\r\n        ");

        OpenScoped(builder, 12, "div", "class", "modern-card");

        OpenScoped(builder, 15, "div", "class", "card-header-modern");
        builder.AddMarkupContent(18, "\r\n            Zapisanych zmian: ");
        OpenScoped(builder, 19, "span", "class", "label-badge");
        builder.AddContent(22, totalCount);
        builder.CloseElement();
        // Shown only after at least one load has finished.
        if (lastRefreshed != DateTime.MinValue)
        {
            OpenScoped(builder, 23, "span", "style", "font-size: 0.85rem; font-weight: 400; color: var(--global-palette6); margin-left: 0.5rem;");
            builder.AddMarkupContent(26, "\r\n                    odświeżono: ");
            builder.AddContent(27, lastRefreshed.ToString("HH:mm:ss"));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(28, "\r\n\r\n        ");

        builder.OpenElement(29, "div");
        builder.AddAttribute(30, "class", "btn-right-container");
        builder.AddAttribute(31, "style", "margin-bottom: 1rem;");
        builder.AddAttribute(32, Scope);
        builder.OpenElement(33, "button");
        builder.AddAttribute(34, "class", "modern-btn btn-gradient-info");
        // Reloads the current page without resetting it, so new entries can shift the rows seen on
        // that page.
        builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadPage));
        // Stops a second load from starting while one is in progress, because both would write the
        // same fields.
        builder.AddAttribute(36, "disabled", isLoading);
        builder.AddAttribute(37, Scope);
        builder.AddMarkupContent(38, "Odśwież");
        builder.CloseElement();
        builder.CloseElement();

        // The loading banner wins even when old rows are present, so a refresh briefly replaces
        // the list.
        if (isLoading)
        {
            builder.AddMarkupContent(39, $"<div class=\"info-banner\" {Scope}>Ładowanie…</div>");
        }
        else if (pageItems.Count == 0)
        {
            builder.AddMarkupContent(40,
                $"<div class=\"info-banner\" {Scope}>\r\n                Nie ma jeszcze żadnych zapisanych zmian. Historia zacznie się zapełniać,\r\n" +
                "                gdy zmienisz i zapiszesz ustawienia.\r\n            </div>");
        }
        else
        {
            // Both layouts are always emitted. The desktop-only and mobile-only classes are left
            // to the styles to pick the visible one.
            RenderTable(builder);
            RenderCards(builder);
            if (totalPages > 1)
            {
                RenderPager(builder);
            }
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Column order must match the header. The instance column is added or left out under the same
    /// flag in both places.
    /// </summary>
    private void RenderTable(RenderTreeBuilder builder)
    {
        builder.OpenElement(41, "div");
        builder.AddAttribute(42, "class", "desktop-only");
        builder.AddAttribute(43, "style", "overflow-x: auto;");
        builder.AddAttribute(44, Scope);
        OpenScoped(builder, 45, "table", "style", "width: 100%; border-collapse: collapse;");

        builder.OpenElement(48, "thead");
        builder.AddAttribute(49, Scope);
        OpenScoped(builder, 50, "tr", "style", "background: var(--global-palette4); color: white;");
        // HeaderCell writes its text as raw markup, so it gets only literal labels. Row data below
        // goes through AddContent, which outputs text, not markup.
        builder.AddMarkupContent(53, HeaderCell("Kiedy"));
        builder.AddMarkupContent(54, HeaderCell("Kto"));
        if (showInstanceColumn)
        {
            builder.AddMarkupContent(55, HeaderCell("Firma"));
        }
        builder.AddMarkupContent(56, HeaderCell("Co"));
        builder.AddMarkupContent(57, HeaderCell("Ile"));
        builder.AddMarkupContent(58, $"<th style=\"padding: 0.75rem; text-align: center; width: 120px;\" {Scope}>Szczegóły</th>");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(60, "tbody");
        builder.AddAttribute(61, Scope);
        foreach (var item in pageItems)
        {
            OpenScoped(builder, 62, "tr", "style", "border-bottom: 1px solid var(--border-color);");
            Cell(builder, 65, NoWrapCellStyle, item.ChangedAt.ToString("dd.MM.yyyy HH:mm"));

            OpenScoped(builder, 70, "td", "style", CellStyle);
            // Adds the is-automatic class only for entries with Automatic origin. Otherwise a
            // trailing space is left, which does not affect the class list.
            OpenScoped(builder, 73, "div", "class", "history-who " + (IsAutomatic(item) ? "is-automatic" : ""));
            builder.AddContent(76, SettingsHistoryTexts.WhoLabel(item.Origin, item.ChangedBy));
            builder.CloseElement();
            // Blank or whitespace machine names get no sub-line at all, rather than an empty div.
            if (!string.IsNullOrWhiteSpace(item.MachineName))
            {
                OpenScoped(builder, 77, "div", "class", "history-submeta");
                builder.AddContent(80, item.MachineName);
                builder.CloseElement();
            }
            builder.CloseElement();

            if (showInstanceColumn)
            {
                Cell(builder, 81, CellStyle, InstanceLabel(item));
            }
            Cell(builder, 85, CellStyle, SettingsHistoryTexts.OriginLabel(item.Origin, item.RestoredFromChangedAt));
            Cell(builder, 90, NoWrapCellStyle, SettingsHistoryTexts.ChangeCountText(item.ChangeCount));

            OpenScoped(builder, 95, "td", "style", "padding: 0.6rem 0.75rem; text-align: center;");
            builder.OpenElement(98, "a");
            builder.AddAttribute(99, "class", "modern-btn btn-gradient-info");
            builder.AddAttribute(100, "style", "padding: 0.4rem 0.8rem; font-size: 0.85rem;");
            // Relative link to the detail route for this entry id. The detail view is handled by
            // another route.
            builder.AddAttribute(101, "href", $"settings-history/{item.Id}");
            builder.AddAttribute(102, Scope);
            builder.AddMarkupContent(103, "Szczegóły");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Card version of the same rows. The computer and instance rows are conditional, like the
    /// table's sub-line and column.
    /// </summary>
    private void RenderCards(RenderTreeBuilder builder)
    {
        builder.OpenElement(104, "div");
        builder.AddAttribute(105, "class", "mobile-only");
        builder.AddAttribute(106, Scope);
        OpenScoped(builder, 107, "div", "class", "data-card-list");
        foreach (var item in pageItems)
        {
            OpenScoped(builder, 110, "div", "class", "data-card");
            // Keys each card by entry id, so after a reload the diff matches cards by id instead
            // of by position.
            builder.SetKey(item.Id);

            OpenScoped(builder, 113, "div", "class", "data-card-title");
            builder.OpenElement(116, "span");
            builder.AddAttribute(117, Scope);
            builder.AddContent(118, item.ChangedAt.ToString("dd.MM.yyyy HH:mm"));
            builder.CloseElement();
            OpenScoped(builder, 120, "span", "class", "label-badge");
            builder.AddContent(123, SettingsHistoryTexts.ChangeCountText(item.ChangeCount));
            builder.CloseElement();
            builder.CloseElement();

            // CardRow writes the label as raw markup and the value as text. Only literal labels
            // are passed as labels.
            CardRow(builder, 125, "Kto", "value " + (IsAutomatic(item) ? "history-who is-automatic" : ""),
                SettingsHistoryTexts.WhoLabel(item.Origin, item.ChangedBy));
            if (!string.IsNullOrWhiteSpace(item.MachineName))
            {
                CardRow(builder, 133, "Komputer", "value", item.MachineName);
            }
            if (showInstanceColumn)
            {
                CardRow(builder, 141, "Firma", "value", InstanceLabel(item));
            }
            CardRow(builder, 149, "Co", "value", SettingsHistoryTexts.OriginLabel(item.Origin, item.RestoredFromChangedAt));

            OpenScoped(builder, 158, "div", "class", "data-card-actions");
            builder.OpenElement(161, "a");
            builder.AddAttribute(162, "class", "modern-btn btn-gradient-info");
            builder.AddAttribute(163, "style", "flex: 1 1 100%;");
            builder.AddAttribute(164, "href", $"settings-history/{item.Id}");
            builder.AddAttribute(165, Scope);
            builder.AddMarkupContent(166, "Szczegóły");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Called only when there are at least 2 pages. Previous and Next are disabled at the first and
    /// last page, and GoToPage rejects out-of-range numbers too.
    /// </summary>
    private void RenderPager(RenderTreeBuilder builder)
    {
        OpenScoped(builder, 167, "div", "style", "display:flex; justify-content:center; align-items:center; flex-wrap:wrap; gap:0.4rem; margin-top: 1rem;");

        builder.OpenElement(170, "button");
        builder.AddAttribute(171, "class", "modern-btn btn-gradient-secondary");
        builder.AddAttribute(172, "style", "padding:0.4rem 0.7rem;");
        builder.AddAttribute(173, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToPage(currentPage - 1)));
        builder.AddAttribute(174, "disabled", currentPage == 1);
        builder.AddAttribute(175, Scope);
        builder.AddMarkupContent(176, "‹ Poprzednia");
        builder.CloseElement();

        OpenScoped(builder, 178, "span", "style", "display:flex; align-items:center; padding: 0 0.8rem; font-weight: 600;");
        builder.AddMarkupContent(181, "\r\n                        Strona ");
        builder.AddContent(182, currentPage);
        builder.AddContent(183, " / ");
        builder.AddContent(184, totalPages);
        builder.CloseElement();

        builder.OpenElement(186, "button");
        builder.AddAttribute(187, "class", "modern-btn btn-gradient-secondary");
        builder.AddAttribute(188, "style", "padding:0.4rem 0.7rem;");
        builder.AddAttribute(189, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToPage(currentPage + 1)));
        builder.AddAttribute(190, "disabled", currentPage == totalPages);
        builder.AddAttribute(191, Scope);
        builder.AddMarkupContent(192, "Następna ›");
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Opens an element and adds one attribute plus the scope marker. It uses sequence, sequence+1
    /// and sequence+2, and leaves the element open for the caller to close.
    /// </summary>
    private static void OpenScoped(RenderTreeBuilder builder, int sequence, string element, string attribute, string value)
    {
        builder.OpenElement(sequence, element);
        builder.AddAttribute(sequence + 1, attribute, value);
        builder.AddAttribute(sequence + 2, Scope);
    }

    /// <summary>
    /// Opens a td with OpenScoped, adds the content as text at sequence+3 and closes the td. A null
    /// content renders an empty cell.
    /// </summary>
    private static void Cell(RenderTreeBuilder builder, int sequence, string style, string? content)
    {
        OpenScoped(builder, sequence, "td", "style", style);
        builder.AddContent(sequence + 3, content);
        builder.CloseElement();
    }

    /// <summary>
    /// Uses sequence through sequence+7: two OpenScoped calls at base and base+4, the markup label
    /// at base+3 and the value at base+7.
    /// </summary>
    private static void CardRow(RenderTreeBuilder builder, int sequence, string label, string valueClass, string? value)
    {
        OpenScoped(builder, sequence, "div", "class", "data-card-row");
        builder.AddMarkupContent(sequence + 3, $"<span class=\"label\" {Scope}>{label}</span>\r\n                                ");
        OpenScoped(builder, sequence + 4, "span", "class", valueClass);
        builder.AddContent(sequence + 7, value);
        builder.CloseElement();
        builder.CloseElement();
    }

    private static string HeaderCell(string text)
        => $"<th style=\"{HeaderCellStyle}\" {Scope}>{text}</th>";

    /// <summary>
    /// A blank instance name is shown as "(domyślna)" instead of an empty cell.
    /// </summary>
    private static string InstanceLabel(SettingsHistoryListItem item)
        => string.IsNullOrWhiteSpace(item.InstanceName) ? "(domyślna)" : item.InstanceName;

    /// <summary>
    /// Loads the first page once when the component starts.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await LoadPage();
    }

    private static bool IsAutomatic(SettingsHistoryListItem item)
        => item.Origin == SettingsChangeOrigin.Automatic;

    /// <summary>
    /// Ignores requests outside 1..totalPages, so a click based on stale page numbers cannot move
    /// past the ends.
    /// </summary>
    private async Task GoToPage(int page)
    {
        if (page < 1 || page > totalPages) return;
        currentPage = page;
        await LoadPage();
    }

    /// <summary>
    /// Renders the loading state right away through StateHasChanged, before the first await, so the
    /// banner and disabled button show during the service calls.
    /// </summary>
    private async Task LoadPage()
    {
        isLoading = true;
        StateHasChanged();
        try
        {
            // The count is fetched first so the page number can be clamped before computing the
            // offset.
            totalCount = await _history.GetTotalCountAsync(_cts.Token);
            // Handles a history that shrank. For example, page 4 with a new count of 120 gives
            // totalPages 3, so page 3 is loaded with offset (3-1)*50 = 100.
            if (currentPage > totalPages) currentPage = totalPages;
            pageItems = await _history.GetPageAsync((currentPage - 1) * PageSize, PageSize, _cts.Token);
            // Local wall-clock time of the last successful load, shown in the header as HH:mm:ss.
            lastRefreshed = DateTime.Now;
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Runs on success, cancellation or any other exception, so the loading flag is always
            // cleared. A non-cancellation exception still propagates after this re-render.
            isLoading = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Cancels before disposing, so loads still waiting on the token observe the cancellation.
    /// </summary>
    public void Dispose()
    {
        _cts.Cancel();
        _cts.Dispose();
    }
}
