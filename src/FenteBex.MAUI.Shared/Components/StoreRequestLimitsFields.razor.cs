/*
 * Renders the two per-minute request-budget inputs, the overall store request limit and the part
 * reserved for e-paragons, and writes each edit straight into the parent's FiscalUserSettings
 * object. Rows picks the settings-page row layout, and otherwise the component renders form
 * fields; both layouts use the same input ids and binders, and both drop the reserve field when
 * the licence is paper-only. BindSetting is the shared path for every edit: it parses the input,
 * runs the given setter on Settings, then raises Changed. Each render recomputes the share left
 * after the reserve and asks StoreRequestLimits.Validate for a message to show with the reserve
 * field.
 */
using FenteBex.MAUI.Shared.Services;
using FenteBex.Printers;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using System.Globalization;

namespace FenteBex.MAUI.Shared.Components;

/// <summary>
/// The request-budget settings: how many calls may go to the shop in a minute, and how many of
/// those are held back for e-paragons. In two layouts - <c>Rows</c> for the settings page's row
/// list, the default for a form.
/// Write-through: the setter updates Settings and calls Changed, so the change is saved at once.
/// </summary>
public class StoreRequestLimitsFields : ComponentBase
{
    /// <summary>
    /// The component changes this object in place rather than keeping a copy, so the parent sees
    /// each value as soon as the setter runs.
    /// </summary>
    [Parameter, EditorRequired] public FiscalUserSettings Settings { get; set; } = default!;
    /// <summary>
    /// Raised after every write, including a fallback write; when no handler is bound, InvokeAsync
    /// completes without doing anything.
    /// </summary>
    [Parameter] public EventCallback Changed { get; set; }
    [Parameter] public bool Rows { get; set; }

    [Inject] private FiscalLicenseMode LicenseMode { get; set; } = default!;

    /// <summary>
    /// The binder converts the input's value to int with the invariant culture. When the text does
    /// not parse, such as an emptied field, it falls back to current, so the setter writes the old
    /// value back and Changed still fires. Because the binder's receiver is this component, it
    /// re-renders after each edit, which refreshes the remaining count and the validation message.
    /// </summary>
    private EventCallback<ChangeEventArgs> BindSetting(Action<int> set, int current) =>
        EventCallback.Factory.CreateBinder<int>(this, async value =>
        {
            set(value);
            // Changed runs only after set, so a save triggered by it reads the new value.
            await Changed.InvokeAsync();
        }, current, CultureInfo.InvariantCulture);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The two layouts use separate sequence-number ranges, so switching Rows makes the
        // renderer replace the markup rather than patch one layout into the other.
        if (Rows)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "sv-row");
            builder.AddAttribute(2, "id", "r-sklep-limit");
            builder.AddAttribute(3, "data-keys", "limit zapytań minuta sklep zbyt wiele zapytań");
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "sv-row-text");
            builder.AddMarkupContent(6, "<label class=\"sv-label\" for=\"store-request-limit\">Limit zapytań do sklepu na minutę</label>");
            builder.OpenElement(7, "span");
            builder.AddAttribute(8, "class", "sv-desc");
            // The paper-only text leaves out e-paragons, matching that mode's lack of a reserve
            // field.
            builder.AddContent(9, LicenseMode.IsPaperOnly
                ? "Najwięcej zapytań programu do sklepu na minutę. Domyślnie 60, zmniejsz, jeśli sklep zgłasza „zbyt wiele zapytań”."
                : "Najwięcej zapytań programu do sklepu na minutę, e-paragony i kasa razem. Domyślnie 60, zmniejsz, jeśli sklep zgłasza „zbyt wiele zapytań”.");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(10, "\r\n        ");
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "sv-ctl");
            builder.OpenElement(13, "input");
            builder.AddAttribute(14, "id", "store-request-limit");
            builder.AddAttribute(15, "type", "number");
            builder.AddAttribute(16, "class", "sv-in sv-in-num");
            builder.AddAttribute(17, "min", "1");
            // Formatting with the invariant culture matches the culture the binder parses with, so
            // a value round-trips unchanged.
            builder.AddAttribute(18, "value", BindConverter.FormatValue(Settings.ApiLimitPerMinute, CultureInfo.InvariantCulture));
            builder.AddAttribute(19, "onchange", BindSetting(v => Settings.ApiLimitPerMinute = v, Settings.ApiLimitPerMinute));
            // Marks value as the attribute that the onchange handler updates, so the renderer
            // keeps the DOM value in step with what the user typed.
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // The reserve row is hidden in paper-only mode, where the reserve value is neither
            // shown nor edited.
            if (!LicenseMode.IsPaperOnly)
            {
                builder.OpenElement(20, "div");
                builder.AddAttribute(21, "class", "sv-row");
                builder.AddAttribute(22, "id", "r-sklep-rezerwa");
                builder.AddAttribute(23, "data-keys", "rezerwa e-paragony kasa limit zapytań minuta");
                builder.OpenElement(24, "div");
                builder.AddAttribute(25, "class", "sv-row-text");
                builder.AddMarkupContent(26, "<label class=\"sv-label\" for=\"store-receipt-reserve\">Zawsze zostaw dla e-paragonów</label>\r\n                ");
                builder.OpenElement(27, "span");
                builder.AddAttribute(28, "class", "sv-desc");
                builder.AddMarkupContent(29, "Kasa może wykorzystać najwyżej ");
                // The share left after the reserve is floored at zero: a limit of 60 with a
                // reserve of 20 shows 40, while a reserve of 80 shows 0 instead of -20.
                builder.AddContent(30, Math.Max(0, Settings.ApiLimitPerMinute - Settings.ApiReceiptReservePerMinute));
                builder.AddMarkupContent(31, " zapytań na minutę.");
                builder.CloseElement();
                // Validation only decides what is displayed; the setter has already stored the
                // value, so an invalid pair is saved and then reported here.
                var error = StoreRequestLimits.Validate(Settings);
                if (error != null)
                {
                    builder.OpenElement(32, "span");
                    builder.AddAttribute(33, "role", "alert");
                    builder.AddAttribute(34, "class", "sv-field-err");
                    builder.AddContent(35, error);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(36, "\r\n            ");
                builder.OpenElement(37, "div");
                builder.AddAttribute(38, "class", "sv-ctl");
                builder.OpenElement(39, "span");
                builder.AddAttribute(40, "class", "sv-suffix");
                builder.OpenElement(41, "input");
                builder.AddAttribute(42, "id", "store-receipt-reserve");
                builder.AddAttribute(43, "type", "number");
                builder.AddAttribute(44, "class", "sv-in sv-in-num");
                builder.AddAttribute(45, "min", "0");
                // max follows the current limit, so it only bounds the browser's number control;
                // the binder writes whatever int arrives.
                builder.AddAttribute(46, "max", Settings.ApiLimitPerMinute);
                builder.AddAttribute(47, "value", BindConverter.FormatValue(Settings.ApiReceiptReservePerMinute, CultureInfo.InvariantCulture));
                builder.AddAttribute(48, "onchange", BindSetting(v => Settings.ApiReceiptReservePerMinute = v, Settings.ApiReceiptReservePerMinute));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.AddMarkupContent(49, "<span>na minutę</span>");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        else
        {
            // Form layout: the same settings, ids and binders as the rows above, with the help
            // text in small elements below each input.
            builder.OpenElement(50, "div");
            builder.AddAttribute(51, "class", "form-field");
            builder.AddMarkupContent(52, "<label class=\"form-label-modern\" for=\"store-request-limit\">Limit zapytań do sklepu (na minutę)</label>\r\n    ");
            builder.OpenElement(53, "input");
            builder.AddAttribute(54, "id", "store-request-limit");
            builder.AddAttribute(55, "type", "number");
            builder.AddAttribute(56, "class", "modern-input");
            builder.AddAttribute(57, "min", "1");
            builder.AddAttribute(58, "value", BindConverter.FormatValue(Settings.ApiLimitPerMinute, CultureInfo.InvariantCulture));
            builder.AddAttribute(59, "onchange", BindSetting(v => Settings.ApiLimitPerMinute = v, Settings.ApiLimitPerMinute));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(60, "\r\n    ");
            builder.OpenElement(61, "small");
            builder.AddAttribute(62, "style", "color: var(--global-palette4);");
            builder.AddContent(63, LicenseMode.IsPaperOnly
                ? "Najwięcej zapytań programu do sklepu na minutę; domyślnie 60, zmniejsz, jeśli sklep zgłasza „zbyt wiele zapytań”."
                : "Najwięcej zapytań programu do sklepu na minutę — e-paragony i kasa razem; domyślnie 60, zmniejsz, jeśli sklep zgłasza „zbyt wiele zapytań”.");
            builder.CloseElement();
            builder.CloseElement();

            if (!LicenseMode.IsPaperOnly)
            {
                builder.OpenElement(64, "div");
                builder.AddAttribute(65, "class", "form-field");
                builder.AddMarkupContent(66, "<label class=\"form-label-modern\" for=\"store-receipt-reserve\">Zawsze zostaw dla e-paragonów (na minutę)</label>\r\n    ");
                builder.OpenElement(67, "input");
                builder.AddAttribute(68, "id", "store-receipt-reserve");
                builder.AddAttribute(69, "type", "number");
                builder.AddAttribute(70, "class", "modern-input");
                builder.AddAttribute(71, "min", "0");
                // Same bound as in the row layout, taken from the limit at render time; after the
                // limit changes, the re-render moves it.
                builder.AddAttribute(72, "max", Settings.ApiLimitPerMinute);
                builder.AddAttribute(73, "value", BindConverter.FormatValue(Settings.ApiReceiptReservePerMinute, CultureInfo.InvariantCulture));
                builder.AddAttribute(74, "onchange", BindSetting(v => Settings.ApiReceiptReservePerMinute = v, Settings.ApiReceiptReservePerMinute));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.AddMarkupContent(75, "\r\n    ");
                builder.OpenElement(76, "small");
                builder.AddAttribute(77, "style", "color: var(--global-palette4);");
                builder.AddMarkupContent(78, "Kasa może wykorzystać najwyżej ");
                // Same remaining-share calculation as in the row layout, floored at zero.
                builder.AddContent(79, Math.Max(0, Settings.ApiLimitPerMinute - Settings.ApiReceiptReservePerMinute));
                builder.AddMarkupContent(80, " zapytań na minutę.");
                builder.CloseElement();
                // Shown as an alert span after the reserve's help text, only when Validate returns
                // a message.
                var error = StoreRequestLimits.Validate(Settings);
                if (error != null)
                {
                    builder.OpenElement(81, "span");
                    builder.AddAttribute(82, "role", "alert");
                    builder.AddAttribute(83, "style", "color: var(--global-palette5);");
                    builder.AddContent(84, error);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
        }
    }
}
