/*
 * Shows a dialog for parking the current bill under an optional name and hands the chosen name to
 * the parent through OnPark. A preset chip parks at once with its own text. The free-text box
 * keeps the typed name in a private field and parks it on Enter or through the footer button. Busy
 * disables the chips, the save button and the dialog's close control, and it also suppresses the
 * Enter path.
 */
using FenteBex.MAUI.Shared.Components.Kasa;
using FenteBex.MAUI.Shared.Services.Pos;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace FenteBex.MAUI.Shared.Pages.Kasa;

/// <summary>
/// Odłożenie rachunku z nazwą: gotowe chipy + własna nazwa.
/// </summary>
public class KasaParkDialog : ComponentBase
{
    /// <summary>
    /// Typed name, kept across re-renders because parameter updates do not touch it; stays null
    /// until the user types, so parking without typing passes null.
    /// </summary>
    private string? _name;

    [Parameter] public bool Busy { get; set; }
    [Parameter] public EventCallback<string> OnPark { get; set; }
    [Parameter] public EventCallback OnCancel { get; set; }

    private async Task Key(KeyboardEventArgs e)
    {
        // The input itself is not disabled while Busy, so this check is what stops Enter from
        // parking twice.
        if (e.Key == "Enter" && !Busy) await OnPark.InvokeAsync(_name);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PosDialog>(0);
        builder.AddComponentParameter(1, "Title", "Odłóż rachunek");
        builder.AddComponentParameter(2, "Size", "md");
        builder.AddComponentParameter(3, "Id", "kasa-park-dialog");
        builder.AddComponentParameter(4, "OnClose", EventCallback.Factory.Create(this, OnCancel));
        // Prevents closing the dialog while a park request is in progress.
        builder.AddComponentParameter(5, "CloseDisabled", Busy);
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(7, "div");
            content.AddAttribute(8, "class", "kd-section");
            content.AddMarkupContent(9, "<div class=\"kd-label\"><span>Nazwa</span><small>opcjonalnie</small></div>\r\n            ");
            content.OpenElement(10, "div");
            content.AddAttribute(11, "class", "kd-chips");
            // Sequence numbers 12 to 17 repeat for every chip; the renderer matches the repeated
            // frames by their order in the loop.
            foreach (var name in PosParkedCartService.QuickNames)
            {
                var chip = name;
                content.OpenElement(12, "button");
                content.AddAttribute(13, "type", "button");
                // A chip is highlighted only when the typed name matches its text exactly;
                // clicking it does not select it.
                content.AddAttribute(14, "class", "kd-chip " + (_name == chip ? "on" : ""));
                content.AddAttribute(15, "disabled", Busy);
                // Parks immediately with the chip's text and ignores anything typed in the box.
                content.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnPark.InvokeAsync(chip)));
                content.AddContent(17, chip);
                content.CloseElement();
            }
            content.CloseElement();
            content.CloseElement();

            content.AddMarkupContent(18, "\r\n        ");
            content.OpenElement(19, "div");
            content.AddAttribute(20, "class", "kd-section");
            content.AddMarkupContent(21, "<label class=\"kd-label\" for=\"kasa-park-name\">Własna nazwa</label>\r\n            ");
            content.OpenElement(22, "input");
            content.AddAttribute(23, "id", "kasa-park-name");
            content.AddAttribute(24, "class", "kd-input");
            // The browser enforces this limit on typing only; nothing in this component trims or
            // checks _name length.
            content.AddAttribute(25, "maxlength", 60);
            content.AddAttribute(26, "placeholder", "np. Pan w czerwonej kurtce");
            content.AddAttribute(27, "autocomplete", "off");
            content.AddAttribute(28, "data-kasa-enter");
            content.AddAttribute(29, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, Key));
            content.AddAttribute(30, "value", BindConverter.FormatValue(_name));
            // Updates _name on every keystroke, so Enter and the save button always see the
            // current text.
            content.AddAttribute(31, "oninput", EventCallback.Factory.CreateBinder(this, value => _name = value, _name));
            // Tells the renderer that the input event changes value, so a re-render does not
            // overwrite what the user is typing.
            content.SetUpdatesAttributeName("value");
            content.CloseElement();
            content.CloseElement();
        }));
        builder.AddAttribute(32, "Footer", (RenderFragment)(footer =>
        {
            footer.OpenElement(33, "button");
            footer.AddAttribute(34, "type", "button");
            footer.AddAttribute(35, "class", "kd-btn kd-btn-main");
            footer.AddAttribute(36, "id", "kasa-park-save");
            footer.AddAttribute(37, "disabled", Busy);
            // Sends the current _name, which may be null or empty when no name was given.
            footer.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnPark.InvokeAsync(_name)));
            footer.OpenComponent<KasaIcon>(39);
            footer.AddComponentParameter(40, "Name", "pause");
            footer.AddComponentParameter(41, "Size", 20);
            footer.CloseComponent();
            footer.AddMarkupContent(42, " Odłóż\r\n        ");
            footer.CloseElement();
        }));
        builder.CloseComponent();
    }
}
