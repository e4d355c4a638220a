/*
 * Shows one dismissible message at a time and hides it after a delay, using a one-shot timer from
 * the injected TimeProvider. Show replaces the current message and cancels any pending timer.
 * Either the timer callback or the close button clears the message.
 */
using System;
using System.Threading;
using Microsoft.AspNetCore.Components;

namespace FenteBex.MAUI.Shared.Components.KasaManager;

/// <summary>Komunikat panelu kierownika — zielony przy powodzeniu, czerwony przy błędzie; znika sam po kilku sekundach.</summary>
public class KmToast : ComponentBase, IDisposable
{
    private string _message;
    private bool _error;
    private ITimer _timer;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        if (this._message != null)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "toast-notification km-toast " + (this._error ? "toast-error" : "toast-success"));
            __builder.AddAttribute(2, "role", "status");
            __builder.OpenElement(3, "div");
            __builder.AddAttribute(4, "class", "toast-content");
            __builder.OpenElement(5, "span");
            __builder.AddContent(6, this._message);
            __builder.CloseElement();
            __builder.AddMarkupContent(7, "\r\n            ");
            __builder.OpenElement(8, "button");
            __builder.AddAttribute(9, "type", "button");
            __builder.AddAttribute(10, "class", "toast-close-btn");
            __builder.AddAttribute(11, "aria-label", "Zamknij komunikat");
            __builder.AddAttribute(12, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>((object)this, new System.Action(this.Hide)));
            __builder.AddMarkupContent(13, "×");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
    }

    /// <summary>
    /// Each call disposes the previous timer, so only the newest message's timer stays live. Error
    /// messages stay for 7 seconds, success messages for 4.
    /// </summary>
    public void Show(string message, bool error = false)
    {
        this._message = message;
        this._error = error;
        this._timer?.Dispose();
        // The callback fires outside the renderer's context, so InvokeAsync moves it back before
        // it touches state. The text check stops it from clearing a different message shown since.
        // An InfiniteTimeSpan period makes it fire only once.
        this._timer = this.Time.CreateTimer((object _) => this.InvokeAsync(delegate
        {
            if (this._message == message)
            {
                this._message = null;
            }

            this.StateHasChanged();
        }), null, TimeSpan.FromSeconds(error ? 7 : 4), Timeout.InfiniteTimeSpan);
        // Renders immediately, so the message appears without waiting for the timer.
        this.StateHasChanged();
    }

    /// <summary>
    /// No StateHasChanged call is needed here: the click arrives as an EventCallback bound to this
    /// component, which re-renders after handling it. The timer keeps running and later finds no
    /// matching message to clear.
    /// </summary>
    private void Hide() => this._message = null;

    /// <summary>
    /// Disposes any pending timer so its callback does not fire after the component is gone.
    /// </summary>
    public void Dispose() => this._timer?.Dispose();

    [Inject] private TimeProvider Time { get; set; }
}
