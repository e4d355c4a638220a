/*
 * Card for one ELZAB receipt. It shows the receipt's fiscal-day number, delivery status, last
 * error and skip time, and offers up to three actions on the e-receipt download: fetch now, resume
 * automatic retries, and skip. Each button goes through RunAsync with a numeric action code to the
 * injected retry service. RunAsync then shows a success or error toast and raises OnChanged so the
 * parent can reload the receipt. A lifetime token cancels a running call when the component is
 * disposed.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using FenteBex.MAUI.Shared.Services;
using FenteBex.Printers.Models;

namespace FenteBex.MAUI.Shared.Components;

public class ElzabReceiptRecovery : ComponentBase, IAsyncDisposable
{
    [Parameter, EditorRequired] public Receipt Receipt { get; set; } = default!;
    [Parameter] public EventCallback OnChanged { get; set; }
    [Inject] private ElzabJwsRetryService Retry { get; set; } = default!;

    /// <summary>
    /// Blocks a second action and disables every button while a call runs.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Chooses the toast style; a null message means no toast is shown.
    /// </summary>
    private bool failed;
    private bool disposed;
    private string? message;
    private readonly CancellationTokenSource lifetime = new();

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "modern-card");
        __builder.AddAttribute(2, "id", "elzab-recovery");
        __builder.AddMarkupContent(3, "<div class=\"card-header-modern\">E-paragon ELZAB</div> ");

        __builder.OpenElement(4, "p");
        __builder.AddContent(5, "Numer paragonu w dobie: ");
        __builder.OpenElement(6, "strong");
        __builder.AddContent(7, Receipt.ElzabReceiptNo);
        __builder.CloseElement();
        __builder.AddContent(8, ", doba fiskalna: ");
        __builder.OpenElement(9, "strong");
        __builder.AddContent(10, Receipt.ElzfenteBexDay);
        __builder.CloseElement();
        __builder.AddContent(11, ".");
        __builder.CloseElement();

        if (Receipt.ElzabDeliveryStatus != null)
        {
            __builder.OpenElement(12, "div");
            __builder.AddAttribute(13, "class", "info-banner");
            __builder.AddContent(14, Receipt.ElzabDeliveryStatus);
            __builder.CloseElement();
        }

        var skippedAt = Receipt.ElzabJwsSkippedAt;
        var expiredAt = Receipt.ElzabExpiredAt;

        // For an expired receipt the last error is hidden unless the receipt was also skipped;
        // with no expiry, it shows whenever it is non-blank.
        if (!string.IsNullOrWhiteSpace(Receipt.ElzabLastError)
            && (!expiredAt.HasValue || skippedAt.HasValue))
        {
            __builder.OpenElement(15, "p");
            __builder.AddMarkupContent(16, "Ostatni błąd: ");
            __builder.AddContent(17, Receipt.ElzabLastError);
            __builder.CloseElement();
        }

        if (skippedAt is DateTime skipped)
        {
            __builder.OpenElement(18, "p");
            __builder.AddMarkupContent(19, "Pobieranie pominięte: ");
            __builder.AddContent(20, skipped.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"));
            __builder.AddContent(21, ".");
            __builder.CloseElement();
        }

        // The actions appear only while there is no printer e-receipt response or a pending JSON
        // is still stored.
        if (string.IsNullOrEmpty(Receipt.PrinterEreceiptResponse) || !string.IsNullOrEmpty(Receipt.ElzabPendingJson))
        {
            __builder.AddMarkupContent(22, "<p>„Pobierz teraz” wykona jedną próbę. Pominięty paragon po nieudanej próbie nadal będzie pomijany. Żadna z tych akcji nie wystawia paragonu ponownie.</p> ");
            RenderActionButton(__builder, 23, "elzab-fetch-now", "modern-btn btn-gradient-primary", "Pobierz teraz", 0);
            // If the receipt is skipped but not expired, fetch and resume show. If it is expired
            // but not skipped, fetch, resume and skip show. If it is neither and a next retry time
            // is set, fetch and skip show.
            if (skippedAt.HasValue || expiredAt.HasValue)
                RenderActionButton(__builder, 24, "elzab-resume", "modern-btn btn-gradient-info", "Wznów pobieranie automatyczne", 1);
            if (!skippedAt.HasValue && (Receipt.ElzabNextRetryAt.HasValue || expiredAt.HasValue))
                RenderActionButton(__builder, 25, "elzab-skip", "modern-btn btn-gradient-secondary", "Pomiń pobieranie e-paragonu", 2);
        }
        __builder.CloseElement();

        // The toast sits outside the card and closes only through its button; no timer clears it.
        if (message != null)
        {
            __builder.OpenElement(26, "div");
            __builder.AddAttribute(27, "class", "toast-notification " + (failed ? "toast-error" : "toast-success"));
            __builder.AddAttribute(28, "role", "status");
            __builder.OpenElement(29, "div");
            __builder.AddAttribute(30, "class", "toast-content");
            __builder.AddContent(31, message);
            __builder.AddContent(32, " ");
            __builder.OpenElement(33, "button");
            __builder.AddAttribute(34, "type", "button");
            __builder.AddAttribute(35, "class", "toast-close-btn");
            __builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => message = null));
            __builder.AddMarkupContent(37, "×");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
    }

    /// <summary>
    /// The region at the caller's sequence lets each button reuse inner numbers 0 to 6. The lambda
    /// captures action, so the button calls RunAsync with 0 for fetch, 1 for resume or 2 for skip.
    /// </summary>
    private void RenderActionButton(RenderTreeBuilder __builder, int sequence, string id, string cssClass, string label, int action)
    {
        __builder.OpenRegion(sequence);
        __builder.OpenElement(0, "button");
        __builder.AddAttribute(1, "type", "button");
        __builder.AddAttribute(2, "id", id);
        __builder.AddAttribute(3, "class", cssClass);
        __builder.AddAttribute(4, "disabled", busy);
        __builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RunAsync(action)));
        __builder.AddContent(6, label);
        __builder.CloseElement();
        __builder.CloseRegion();
    }

    /// <summary>
    /// Maps the code to a service call (2 is skip, 1 is resume, anything else is fetch) and sets
    /// the matching success text; an exception's message becomes the error toast.
    /// </summary>
    private async Task RunAsync(int action)
    {
        if (busy || disposed) return;
        busy = true;
        message = null;
        try
        {
            if (action == 2) await Retry.SkipAsync(Receipt.ReceiptId, lifetime.Token);
            else if (action == 1) await Retry.ResumeAsync(Receipt.ReceiptId, lifetime.Token);
            else await Retry.FetchNowAsync(Receipt.ReceiptId, lifetime.Token);
            failed = false;
            message = action == 1 ? "Wznowiono pobieranie automatyczne."
                : action == 2 ? "Pobieranie e-paragonu pominięte."
                : "Pobrano e-paragon.";
        }
        catch (OperationCanceledException) when (disposed)
        {
            return;
        }
        catch (Exception ex)
        {
            failed = true;
            message = ex.Message;
        }
        finally
        {
            busy = false;
            // OnChanged fires after success and failure alike, so the parent can reload the
            // receipt in either case.
            if (!disposed) await OnChanged.InvokeAsync();
        }
    }

    public ValueTask DisposeAsync()
    {
        // Set before cancelling so RunAsync's exception filter treats the resulting cancellation
        // as disposal.
        disposed = true;
        lifetime.Cancel();
        lifetime.Dispose();
        return ValueTask.CompletedTask;
    }
}
