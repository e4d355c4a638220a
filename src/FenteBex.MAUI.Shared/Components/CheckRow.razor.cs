/*
 * Renders one check result as a row with a severity CSS class and data attributes, an icon, a
 * title and a message. A hint appears only for warnings and errors, and a fix button appears when
 * the result carries a fix action. Clicking the button passes the whole item to the parent's OnFix
 * callback, and Busy disables it while the parent works.
 */
using FenteBex.Printers.Diagnostics;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace FenteBex.MAUI.Shared.Components;

/// <summary>
/// Jeden wiersz listy sprawdzeń: znaczek statusu, opis i próba naprawy.
/// </summary>
public class CheckRow : ComponentBase
{
    [Parameter, EditorRequired]
    public CheckResult Item { get; set; } = null!;

    [Parameter]
    public bool Busy { get; set; }

    /// <summary>
    /// Receives the clicked item, so the parent can read its FixAction and Id.
    /// </summary>
    [Parameter]
    public EventCallback<CheckResult> OnFix { get; set; }

    /// <summary>
    /// Any severity outside the four listed maps to "skipped", which gives the CSS class
    /// check-skipped.
    /// </summary>
    private string SeverityClass => Item.Severity switch
    {
        CheckSeverity.Ok => "ok",
        CheckSeverity.Info => "info",
        CheckSeverity.Warning => "warning",
        CheckSeverity.Error => "error",
        _ => "skipped",
    };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "check-row check-" + SeverityClass);
        builder.AddAttribute(2, "data-check-id", Item.Id);
        // The raw enum name is emitted, for example "Warning", unlike the lowercase CSS class.
        builder.AddAttribute(3, "data-severity", Item.Severity);

        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "check-icon");
        builder.AddAttribute(6, "aria-hidden", "true");
        builder.AddContent(7, PrinterCheckReport.Icon(Item.Severity));
        builder.CloseElement();
        builder.AddMarkupContent(8, " ");

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "check-text");
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "check-title");
        builder.AddContent(13, Item.Title);
        builder.CloseElement();
        builder.AddMarkupContent(14, " ");
        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "check-message");
        builder.AddContent(17, Item.Message);
        builder.CloseElement();
        // The hint needs non-blank text and a severity of Warning or Error; the pattern's or binds
        // before &&, so it tests Severity alone.
        if (!string.IsNullOrWhiteSpace(Item.Hint) && Item.Severity is CheckSeverity.Warning or CheckSeverity.Error)
        {
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "check-hint");
            builder.AddMarkupContent(20, "<strong>Co zrobić:</strong> ");
            builder.AddContent(21, Item.Hint);
            builder.CloseElement();
        }
        builder.CloseElement();

        // A null FixAction means no button is rendered.
        if (Item.FixAction is { } action)
        {
            builder.OpenElement(22, "button");
            builder.AddAttribute(23, "class", "modern-btn btn-gradient-warning check-fix");
            builder.AddAttribute(24, "disabled", Busy);
            builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnFix.InvokeAsync(Item)));
            builder.AddContent(26, FixLabel(action));
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Action strings not listed fall back to the generic "Napraw" label.
    /// </summary>
    private static string FixLabel(string action) => action switch
    {
        "cancel-transaction" => "Anuluj otwartą transakcję",
        "send-settings" => "Wyślij ustawienia do drukarki",
        "set-encoding" => "Ustaw kodowanie",
        "daily-report" => "Drukuj raport dobowy",
        _ => "Napraw",
    };
}
