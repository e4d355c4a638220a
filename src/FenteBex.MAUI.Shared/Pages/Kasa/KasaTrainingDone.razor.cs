/*
 * Renders the closing panel of a practice sale: a shield heading saying no receipt was issued, a
 * note that no money was taken, one amount with the payment type, and a button that raises OnNew.
 * The amount is the change only for a cash payment with positive change; otherwise it is the total
 * to pay. Totals must be set before rendering, because its members are read without a null check.
 */
using FenteBex.MAUI.Shared.Components.Kasa;
using FenteBex.MAUI.Shared.Services.Pos;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace FenteBex.MAUI.Shared.Pages.Kasa;

/// <summary>
/// Panel konca cwiczenia: paragon NIE zostaje wystawiony, a pieniadze nie sa pobierane.
/// </summary>
public class KasaTrainingDone : ComponentBase
{
    /// <summary>Suma paragonu — gotowkowy pokazuje reszte.</summary>
    [Parameter, EditorRequired] public PosTotals Totals { get; set; } = null!;
    /// <summary>Forma platnosci wybrana w cwiczeniu.</summary>
    [Parameter] public PosPayment Payment { get; set; }
    /// <summary>„Nastepne cwiczenie”.</summary>
    [Parameter] public EventCallback OnNew { get; set; }

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Change is shown only for a cash payment with a value above zero. Cash with zero or no
        // change, or a card payment with change, shows ToPay under the "Kwota w ćwiczeniu" label
        // instead.
        var showChange = Payment == PosPayment.Cash && Totals.Change is > 0m;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "k-done k-training-done");
        builder.AddAttribute(2, "id", "kasa-training-done");
        builder.AddAttribute(3, "role", "status");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "k-done-head");
        builder.OpenComponent<KasaIcon>(6);
        builder.AddComponentParameter(7, "Name", "shield");
        builder.AddComponentParameter(8, "Size", 32);
        builder.CloseComponent();
        builder.AddMarkupContent(9, "<div class=\"k-done-title\">Ćwiczenie zakończone — paragon NIE został wystawiony</div>");
        builder.CloseElement();
        builder.AddMarkupContent(10, "\r\n    ");

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "k-done-body");
        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "k-done-left");
        builder.AddMarkupContent(15, "<p>To była sprzedaż na niby. Pieniądze nie zostały pobrane.</p>\r\n        ");

        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "k-done-change");
        builder.OpenElement(18, "span");
        builder.AddContent(19, showChange ? "Reszta w ćwiczeniu" : "Kwota w ćwiczeniu");
        builder.CloseElement();
        builder.AddMarkupContent(20, "\r\n            ");
        builder.OpenElement(21, "strong");
        builder.AddAttribute(22, "id", "kasa-training-amount");
        // Reading Change.Value directly is sound here only because showChange already proved
        // Change holds a value.
        builder.AddContent(23, PosFormat.Money(showChange ? Totals.Change!.Value : Totals.ToPay));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(24, "\r\n        ");

        builder.OpenElement(25, "p");
        // The payment line reuses the receipt wording for the chosen payment type, then adds a
        // practice suffix.
        builder.AddContent(26, PosReceiptFactory.PaymentText(Payment));
        builder.AddMarkupContent(27, " · ćwiczenie");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(28, "\r\n    ");

        builder.OpenElement(29, "div");
        builder.AddAttribute(30, "class", "k-done-foot");
        builder.OpenElement(31, "button");
        builder.AddAttribute(32, "type", "button");
        builder.AddAttribute(33, "class", "k-done-new");
        builder.AddAttribute(34, "id", "kasa-training-new");
        // Wraps the parent's callback with this component as the receiver. The button has no
        // disabled state, so every click invokes OnNew.
        builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnNew));
        builder.AddMarkupContent(36, "Następne ćwiczenie");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }
}
