/*
 * Runs the cash step of a till sale: it shows the amount due, the amount received and the change,
 * offers quick-amount buttons and a numeric pad, and reports a confirmed received amount through
 * OnIssue. The raw text in _typed is the single source of state. Received parses it, Change
 * derives from Received and ToPay, and both are recomputed on every render. Quick amounts
 * overwrite _typed, and the exact-amount button issues at once. Every issue path does nothing
 * while Busy.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using FenteBex.MAUI.Shared.Components.Kasa;
using FenteBex.MAUI.Shared.Services.Pos;

namespace FenteBex.MAUI.Shared.Pages.Kasa;

/// <summary>
/// UX-1C § 3.6 / § 8 — obsługa gotówki. Duża kwota do zapłaty, otrzymana kwota,
/// reszta na kliknięcie. Szybka kwota „Odliczona" od razu wystawia paragon.
/// </summary>
public class KasaCashDialog : ComponentBase
{
    /// <summary>
    /// Text as the numeric pad reports it, also overwritten by quick amounts; it starts null, so
    /// nothing counts as received.
    /// </summary>
    private string? _typed;

    /// <summary>
    /// Training changes only captions here: the title, the exact-amount label and the footer button
    /// text.
    /// </summary>
    [Parameter] public bool Training { get; set; }

    /// <summary>Do zapłaty, PLN.</summary>
    [Parameter, EditorRequired] public decimal ToPay { get; set; }

    /// <summary>
    /// Busy disables closing, the quick buttons, the pad and the issue button. QuickAsync and
    /// IssueTyped also check it, so a click that still arrives is ignored.
    /// </summary>
    [Parameter] public bool Busy { get; set; }

    /// <summary>Ponowna próba po nieudanej płatności — przycisk „Wystaw ponownie".</summary>
    [Parameter] public bool Retry { get; set; }

    /// <summary>Otrzymana kwota zatwierdzona (Enter / „Wystaw paragon").</summary>
    [Parameter] public EventCallback<decimal> OnIssue { get; set; }

    /// <summary>
    /// Used both for closing the dialog and for cancelling from the numeric pad.
    /// </summary>
    [Parameter] public EventCallback OnCancel { get; set; }

    /// <summary>Otrzymana kwota z pola; null, dopóki nie zostanie wpisana.</summary>
    private decimal? Received => PosFormat.TryParse(_typed, out var value) && value >= 0 ? value : null;

    /// <summary>Reszta — dostępna dopiero przy otrzymanej kwocie co najmniej równej sumie.</summary>
    private decimal? Change
    {
        get
        {
            // Unparsable or negative input gives a null Received, so Change is null as well.
            if (Received is not { } received)
            {
                return null;
            }

            // The rest of the class reads a null result as "not enough received".
            return PosCash.Change(ToPay, received);
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed per source position so Blazor can diff renders. Each fragment
        // method below has its own numbering starting at 0.
        builder.OpenComponent<PosDialog>(0);
        builder.AddComponentParameter(1, "Title", Training ? "Gotówka — ćwiczenie" : "Gotówka");
        builder.AddComponentParameter(2, "Size", "md");
        builder.AddComponentParameter(3, "Id", "kasa-cash");
        builder.AddComponentParameter(4, "OnClose", EventCallback.Factory.Create(this, OnCancel));
        builder.AddComponentParameter(5, "CloseDisabled", Busy);
        // Passed as delegates so PosDialog renders them with the dialog's current state on each
        // pass.
        builder.AddAttribute(6, "ChildContent", (RenderFragment)BuildContent);
        builder.AddAttribute(7, "Footer", (RenderFragment)BuildFooter);
        builder.CloseComponent();
    }

    private void BuildContent(RenderTreeBuilder builder)
    {
        // Read once so the sums, breakdown and change box agree within one render.
        var received = Received;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "kc-sums");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "kc-sum");
        builder.AddMarkupContent(4, "<span>Do zapłaty</span> ");
        builder.OpenElement(5, "strong");
        builder.AddAttribute(6, "id", "kasa-cash-total");
        builder.AddContent(7, PosFormat.Money(ToPay));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "kc-sum kc-received " + (received is null ? "empty" : ""));
        builder.AddMarkupContent(10, "<span>Otrzymano</span> ");
        builder.OpenElement(11, "strong");
        builder.AddAttribute(12, "id", "kasa-cash-received");
        builder.AddContent(13, received is { } shown ? PosFormat.Money(shown) : "—");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "kc-quick");
        // Up to four suggestions from PosCash, each carrying an amount and a flag for the exact
        // sum.
        foreach (var amount in PosCash.QuickAmounts(ToPay, 4))
        {
            // Marks a button pressed when the typed value equals its amount, e.g. typing 50
            // highlights the 50 zł button.
            var selected = Received == amount.Amount;
            builder.OpenElement(16, "button");
            builder.AddAttribute(17, "type", "button");
            builder.AddAttribute(18, "class", "kc-amount " + (selected ? "exact" : ""));
            builder.AddAttribute(19, "disabled", Busy);
            builder.AddAttribute(20, "aria-pressed", selected ? "true" : "false");
            // Each iteration's amount is captured separately, so each button reports its own
            // value.
            builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => QuickAsync(amount.Amount, amount.IsExact)));
            if (amount.IsExact)
            {
                builder.OpenElement(22, "span");
                builder.AddContent(23, "Odliczona");
                builder.AddContent(24, Training ? " — ćwiczenie" : "");
                builder.CloseElement();
                builder.AddMarkupContent(25, " ");
                builder.OpenElement(26, "small");
                builder.AddContent(27, PosFormat.Amount(amount.Amount));
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(28, "span");
                builder.AddContent(29, PosFormat.Quantity(amount.Amount));
                builder.AddMarkupContent(30, " zł");
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenComponent<PosNumPad>(31);
        builder.AddComponentParameter(32, "Disabled", Busy);
        builder.AddComponentParameter(33, "OnEnter", EventCallback.Factory.Create(this, IssueTyped));
        builder.AddComponentParameter(34, "OnCancel", EventCallback.Factory.Create(this, OnCancel));
        builder.AddComponentParameter(35, "Label", "Otrzymana kwota");
        builder.AddComponentParameter(36, "Value", _typed);
        // Each keystroke stores the text, and because the callback targets this component, it
        // re-renders and the sums update live.
        builder.AddComponentParameter(37, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _typed = value));
        builder.CloseComponent();

        var change = Change;

        if (received is { } given)
        {
            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "class", "kc-breakdown");
            builder.AddAttribute(40, "id", "kasa-cash-breakdown");
            builder.AddAttribute(41, "role", "status");
            builder.AddMarkupContent(42, "Otrzymano ");
            builder.AddContent(43, PosFormat.Money(given));
            builder.AddMarkupContent(44, " → ");
            // Worked shortfall: ToPay 37.50 and received 20.00 shows "Brakuje" 17.50.
            builder.AddContent(45, change is { } rest
                ? "Reszta " + PosFormat.Money(rest)
                : "Brakuje " + PosFormat.Money(ToPay - given));
            builder.CloseElement();
        }

        builder.OpenElement(46, "div");
        builder.AddAttribute(47, "class", "kc-change " + (change is null ? "" : "ok"));
        builder.AddMarkupContent(48, "<span>Reszta</span> ");
        builder.OpenElement(49, "strong");
        builder.AddAttribute(50, "id", "kasa-cash-change");
        // Three states: the change, "za mało" when something was received but too little, or a
        // dash when nothing valid was typed.
        builder.AddContent(51, change is { } value
            ? PosFormat.Money(value)
            : received is not null ? "za mało" : "—");
        builder.CloseElement();
        builder.CloseElement();
    }

    private void BuildFooter(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", "kd-btn kd-btn-main");
        builder.AddAttribute(3, "id", "kasa-cash-issue");
        // The button is enabled only when a change value exists, i.e. the received amount covers
        // the total.
        builder.AddAttribute(4, "disabled", Busy || Change is null);
        builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, IssueTyped));
        builder.AddContent(6, Training ? "Zakończ płatność — ćwiczenie" : Retry ? "Wystaw ponownie" : "Wystaw paragon");
        builder.AddContent(7, " ");
        builder.AddMarkupContent(8, "<kbd>Enter</kbd>");
        builder.CloseElement();
    }

    /// <summary>Szybka kwota: klik wpisuje ją w pole (można skorygować); „Odliczona" od razu wystawia.</summary>
    private async Task QuickAsync(decimal amount, bool exact)
    {
        // Writing the amount into the field lets the cashier correct a non-exact suggestion before
        // confirming.
        _typed = PosFormat.Quantity(amount);
        if (exact && !Busy)
        {
            // The exact amount is issued directly, without waiting for a render to re-parse
            // _typed.
            await OnIssue.InvokeAsync(amount);
        }
    }

    private async Task IssueTyped()
    {
        // The checks are repeated here because Enter on the numeric pad reaches this method
        // whatever the footer button's disabled state.
        if (Busy || Received is not { } received || Change is null)
        {
            return;
        }

        await OnIssue.InvokeAsync(received);
    }
}
