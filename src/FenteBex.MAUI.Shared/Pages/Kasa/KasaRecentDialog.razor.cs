/*
 * Shows the recent receipts in a PosDialog, loading them once through the injected
 * PosReceiptReader when the component initializes. Until the load finishes the body shows a
 * loading line, then either an empty-state message or one row per receipt. ShowDetails decides
 * whether each row is a link or a plain div. Disposing the component cancels a load that is still
 * pending, and closing the dialog is passed straight to OnCancel.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

using FenteBex.MAUI.Shared.Components.Kasa;
using FenteBex.MAUI.Shared.Services.Pos;

namespace FenteBex.MAUI.Shared.Pages.Kasa;

/// <summary>
/// Dialog „ostatnie paragony" (<c>#kasa-recent-dialog</c>) — lista ostatnich wystawionych paragonów z
/// kasy.
/// </summary>
public class KasaRecentDialog : ComponentBase, IDisposable
{
    [Parameter] public EventCallback OnCancel { get; set; }

    /// <summary>
    /// Czy wiersz prowadzi do szczegółów paragonu (strona <c>receiptDetails</c>); w przeciwnym razie
    /// wiersz jest zwykłym <c>div</c>.
    /// </summary>
    [Parameter] public bool ShowDetails { get; set; }

    [Inject] private PosReceiptReader Reader { get; set; } = default!;

    /// <summary>
    /// Lives as long as the component; Dispose cancels it so that a pending RecentAsync can stop.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Null means the load has not finished or was cancelled. An empty list means there are no
    /// receipts.
    /// </summary>
    private List<PosRecentReceipt>? _items;

    protected override async Task OnInitializedAsync()
    {
        try
        {
            // Calls the reader with a count of 20. Blazor renders once before this await completes
            // and again after it.
            _items = await Reader.RecentAsync(20, _cts.Token);
        }
        catch (OperationCanceledException) { }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PosDialog>(0);
        builder.AddComponentParameter(1, "Title", "Ostatnie paragony");
        builder.AddComponentParameter(2, "Size", "md");
        builder.AddComponentParameter(3, "Id", "kasa-recent-dialog");
        builder.AddComponentParameter(4, "OnClose", OnCancel);
        // The body is a method group, so each render of this component evaluates _items afresh.
        builder.AddComponentParameter(5, "ChildContent", (RenderFragment)RenderBody);
        builder.CloseComponent();
    }

    private void RenderBody(RenderTreeBuilder builder)
    {
        // Still loading: only the placeholder is shown.
        if (_items == null)
        {
            builder.AddMarkupContent(0, "<div class=\"kd-muted\">Wczytuję…</div>");
            return;
        }

        if (_items.Count == 0)
        {
            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "class", "kp-empty");
            builder.OpenComponent<KasaIcon>(3);
            builder.AddComponentParameter(4, "Name", "receipt");
            builder.AddComponentParameter(5, "Size", 36);
            builder.AddComponentParameter(6, "Stroke", "1.5");
            builder.CloseComponent();
            builder.AddMarkupContent(7, "\r\n            ");
            builder.AddMarkupContent(8, "<strong>Nie ma jeszcze paragonów z kasy</strong>");
            builder.CloseElement();
            return;
        }

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "kd-list");
        foreach (var receipt in _items)
        {
            // The row fragment is built once and placed inside whichever wrapper ShowDetails
            // selects.
            var row = Row(receipt);
            if (ShowDetails)
            {
                builder.OpenElement(11, "a");
                builder.AddAttribute(12, "class", "kd-item");
                // A relative link; ReceiptId 42 gives "receiptDetails/42".
                builder.AddAttribute(13, "href", "receiptDetails/" + receipt.ReceiptId);
                builder.AddContent(14, row);
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(15, "div");
                builder.AddAttribute(16, "class", "kd-item kr-static");
                builder.AddContent(17, row);
                builder.CloseElement();
            }
        }
        builder.CloseElement();
    }

    private static RenderFragment Row(PosRecentReceipt r) => builder =>
    {
        builder.AddMarkupContent(0, "\r\n        ");
        builder.OpenElement(1, "span");
        builder.AddAttribute(2, "class", "kd-item-icon");
        builder.OpenComponent<KasaIcon>(3);
        builder.AddComponentParameter(4, "Name", r.Paper ? "printer" : "mail");
        builder.AddComponentParameter(5, "Size", 20);
        builder.CloseComponent();
        builder.CloseElement();

        builder.AddMarkupContent(6, "\r\n        ");
        builder.OpenElement(7, "span");
        builder.AddAttribute(8, "class", "kd-item-main");
        builder.OpenElement(9, "strong");
        builder.AddContent(10, r.OrderNumber);
        builder.AddMarkupContent(11, " · ");
        // A null or empty FiscalId shows "bez numeru"; "123" shows "nr 123".
        builder.AddContent(12, string.IsNullOrEmpty(r.FiscalId) ? "bez numeru" : "nr " + r.FiscalId);
        builder.CloseElement();
        builder.AddMarkupContent(13, "\r\n            ");
        builder.OpenElement(14, "span");
        // Only the 24-hour time is shown, so 14:05 appears as "14:05" and the date is left out.
        builder.AddContent(15, r.DateAdd.ToString("HH:mm"));
        builder.AddMarkupContent(16, " · ");
        builder.AddContent(17, r.PaymentMethod);
        builder.AddMarkupContent(18, " · ");
        // Paper wins first. Otherwise HasEReceipt picks between a delivered e-receipt and one
        // still on its way.
        builder.AddContent(19, r.Paper ? "papier" : r.HasEReceipt ? "e-paragon" : "e-paragon w drodze");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(20, "\r\n        ");
        builder.OpenElement(21, "span");
        builder.AddAttribute(22, "class", "kd-item-end");
        builder.AddContent(23, PosFormat.Money(r.Total));
        builder.CloseElement();
        builder.AddMarkupContent(24, "\r\n    ");
    };

    public void Dispose()
    {
        // Cancel must come before Dispose, because cancelling a disposed source throws
        // ObjectDisposedException.
        _cts.Cancel();
        _cts.Dispose();
    }
}
