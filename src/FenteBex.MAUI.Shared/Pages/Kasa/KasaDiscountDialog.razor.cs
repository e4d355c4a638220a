/*
 * Lets the cashier add, change or remove a discount on the whole receipt or on one non-packaging
 * cart line. The user picks a ready preset or types a value as a percent or an amount in złoty,
 * and can add a reason. The computed properties Mode, Value, BaseValue and Amount feed the footer
 * preview, validation and the final PosDiscount. ApplyAsync validates the input and checks the
 * cashier's permission, and may show a manager PIN dialog in place of the form before the change
 * goes out through OnApply. The cart is only changed for a moment while the preview total is
 * computed, and it is restored straight after.
 */
using FenteBex.MAUI.Shared.Components.Kasa;
using FenteBex.MAUI.Shared.Data;
using FenteBex.MAUI.Shared.Services.Pos;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace FenteBex.MAUI.Shared.Pages.Kasa;

public class KasaDiscountDialog : ComponentBase
{
    /// <summary>Tryb szkoleniowy: rabat stosowany bez sprawdzania uprawnień i PIN-u kierownika.</summary>
    [Parameter] public bool Training { get; set; }
    /// <summary>
    /// The dialog never commits a discount to this cart. PreviewToPay applies one for a moment and
    /// then restores the previous fields, and the real change is left to whoever handles OnApply.
    /// </summary>
    [Parameter, EditorRequired] public PosCart Cart { get; set; } = default!;
    [Parameter] public Guid? LineKey { get; set; }   // null = rabat na cały paragon
    [Parameter, EditorRequired] public PosSettings Settings { get; set; } = default!;
    [Parameter] public PosUserInfo? Cashier { get; set; }
    [Parameter] public bool HasManager { get; set; }
    /// <summary>
    /// Receives the target key (null for the receipt) and the new discount. RemoveAsync sends a
    /// null discount to mean removal.
    /// </summary>
    [Parameter] public EventCallback<KasaDiscountChange> OnApply { get; set; }
    [Parameter] public EventCallback OnCancel { get; set; }
    [Parameter] public IReadOnlyList<PosDiscountPreset> Presets { get; set; } = [];

    // ─── stan okna ─────────────────────────────────────────────────────────

    Guid? _target;                                  // pozycja, której dotyczy rabat; null = cały paragon
    /// <summary>
    /// Looked up again on every access, so it follows the current Cart.Lines. It is null both for a
    /// receipt target and for a key that matches no line.
    /// </summary>
    PosCartLine? TargetLine => _target is { } key
        ? Cart.Lines.FirstOrDefault(l => l.Key == key)
        : null;

    /// <summary>
    /// The mode chosen with the %/zł switch. It only takes effect while no preset is selected; see
    /// Mode.
    /// </summary>
    PosDiscountMode _mode = PosDiscountMode.Percent;
    PosDiscountPreset? _preset;                     // gotowy rabat z listy
    string? _typed;                                 // własna wartość z klawiatury
    string? _reason;

    /// <summary>
    /// Validation or permission message shown in the alert box. Any user action that changes the
    /// input clears it.
    /// </summary>
    string? _error;
    /// <summary>
    /// While true, BuildRenderTree renders only the manager PIN dialog. Form fields are kept, so
    /// cancelling the PIN returns to the same input.
    /// </summary>
    bool _askPin;
    /// <summary>
    /// Set in ApplyAsync before the PIN prompt, because the PIN dialog reads it as its Permission
    /// parameter.
    /// </summary>
    PosPermission _permission;

    bool _initialized;

    protected override void OnParametersSet()
    {
        // Runs only on the first parameter set. Later re-renders of the parent would otherwise
        // reset the target and wipe what the user has picked or typed.
        if (_initialized) return;
        _initialized = true;
        // A LineKey that matches no line, or matches a packaging line, falls back to the whole
        // receipt. Packaging lines are also left out of the target chips.
        _target = LineKey is { } k && Cart.Lines.Any(l => l.Key == k && !l.IsPackaging)
            ? k
            : null;
        LoadCurrent();
    }

    /// <summary>
    /// Clears preset, typed value, reason and error. The %/zł choice in _mode is left as it was.
    /// </summary>
    void LoadCurrent()
    {
        _preset = null;
        _error = null;
        _typed = null;
        _reason = null;

        // Świadomie nie kopiujemy aktywnego rabatu do wybranego tu nowego celu.
        // Ten sam formularz zmienia wyłącznie docelową pozycję lub cały paragon.
    }

    /// <summary>
    /// Preset scopes are flags, so a preset with both Receipt and Line set shows for either target.
    /// The list is rebuilt on each access.
    /// </summary>
    IReadOnlyList<PosDiscountPreset> VisiblePresets =>
        Presets.Where(p => p.Scope.HasFlag(_target is null
            ? PosDiscountScope.Receipt
            : PosDiscountScope.Line)).ToList();

    /// <summary>
    /// A selected preset decides the mode: Percent if it has a Percent, otherwise Amount. Without a
    /// preset the manual switch decides.
    /// </summary>
    PosDiscountMode Mode => _preset is null
        ? _mode
        : _preset.Percent is not null
            ? PosDiscountMode.Percent
            : PosDiscountMode.Amount;

    /// <summary>Wartość wpisana / wybrana: procent lub kwota w złotych. Null - jeszcze nic.</summary>
    decimal? Value => _preset is not null
        ? _preset.Percent ?? _preset.Amount
        : PosFormat.TryParse(_typed, out var typed) && typed > 0 ? typed : null;

    /// <summary>Do czego liczymy procent: na cały paragon — z pozycjami, na jedną — z jej wartością.</summary>
    decimal BaseValue
    {
        get
        {
            // For a line target the percentage is taken from that line's value.
            if (TargetLine is { } line) return line.Value;
            // For the receipt the base is goods minus line discounts, so a receipt percent applies
            // after line discounts. For example, 200.00 of goods with 20.00 of line discounts
            // gives a base of 180.00, and 10% of it is 18.00.
            var totals = PosCartCalculator.Compute(Cart);
            return totals.GoodsTotal - totals.LineDiscounts;
        }
    }

    /// <summary>Rabat w złotych - wyliczony do wyświetlenia i sprawdzenia.</summary>
    decimal Amount
    {
        get
        {
            // With no value the amount is 0, which keeps the footer and Validate working before
            // anything is chosen.
            if (Value is not { } value) return 0;
            // Percent is converted and rounded half away from zero to grosze. For example, 10% of
            // 123.45 is 12.345, which becomes 12.35. An amount is rounded the same way, so 5.005
            // becomes 5.01.
            return Mode == PosDiscountMode.Percent
                ? Math.Round(BaseValue * value / 100, 2, MidpointRounding.AwayFromZero)
                : Math.Round(value, 2, MidpointRounding.AwayFromZero);
        }
    }

    /// <summary>Czy ta pozycja/paragon już ma rabat — wtedy pokazujemy Usuń.</summary>
    bool HasDiscount => TargetLine is not null
        ? TargetLine.Discount is not null
        : Cart.DiscountMode != PosDiscountMode.None;

    /// <summary>
    /// Training gets its own notice. With neither a cashier nor a manager there is no PIN path, so
    /// no hint is shown. Otherwise the hint states the threshold percent from Settings.
    /// </summary>
    string? ThresholdHint => Training
        ? "Ćwiczenie: rabaty możesz sprawdzać bez PIN-u kierownika."
        : Cashier is null && !HasManager
            ? null
            : $"Powyżej {PosFormat.Quantity(Settings.DiscountWithoutManagerPercent)}% potrzebna zgoda kierownika.";

    // ─── aktywny rabat ─────────────────────────────────────────────────────

    string CurrentText(PosDiscount d)
    {
        // The preset name is found by PresetId. A discount without a matching preset is shown by
        // its value alone.
        var name = Presets.FirstOrDefault(p => p.Id == d.PresetId)?.Name;
        var text = d.Mode == PosDiscountMode.Percent
            ? "−" + PosFormat.Quantity(d.Value) + "%"
            : "−" + PosFormat.Money(d.Value);
        if (string.IsNullOrEmpty(name)) return text;
        // Avoids repeating the value when the preset name already ends with it. A name ending in
        // "−10%" with the text "−10%" is shown once, while a name "Senior" becomes "Senior −10%".
        return name.EndsWith(text, StringComparison.Ordinal) ? name : name + " " + text;
    }

    /// <summary>
    /// The percent is taken of the current BaseValue. An amount discount is shown as stored,
    /// without rounding.
    /// </summary>
    decimal CurrentAmount(PosDiscount d) => d.Mode == PosDiscountMode.Percent
        ? Math.Round(BaseValue * d.Value / 100, 2, MidpointRounding.AwayFromZero)
        : d.Value;

    /// <summary>
    /// A line discount is stored on the line. The receipt discount is kept as separate Cart fields,
    /// so it is wrapped into a PosDiscount here, and there is none if the mode is None or the input
    /// is missing.
    /// </summary>
    PosDiscount? CurrentDiscount()
    {
        if (TargetLine is { } line) return line.Discount;
        if (Cart.DiscountMode == PosDiscountMode.None || Cart.DiscountInput is null) return null;
        return new PosDiscount
        {
            Mode = Cart.DiscountMode,
            Value = Cart.DiscountInput.Value,
            Reason = Cart.DiscountReason,
            PresetId = Cart.DiscountPresetId,
        };
    }

    // ─── akcje ─────────────────────────────────────────────────────────────

    void SetTarget(Guid? key)
    {
        // Switching target drops the preset, typed value and reason, so input meant for one target
        // is not carried to another.
        _target = key;
        LoadCurrent();
    }

    void PickPreset(PosDiscountPreset p)
    {
        _error = null;
        // Clicking the selected preset again deselects it. Picking a preset clears the typed
        // value, so Value comes from the preset alone.
        _preset = _preset?.Id == p.Id ? null : p;
        if (_preset is not null) _typed = null;
    }

    void SetMode(PosDiscountMode mode)
    {
        // Clearing the preset is what makes the new manual mode take effect. _typed is kept, so
        // the same digits are read as the other unit.
        _mode = mode;
        _preset = null;
        _error = null;
    }

    void Typed(string value)
    {
        // Typing drops any preset, so Value and Mode follow the keypad from now on.
        _typed = value;
        _preset = null;
        _error = null;
    }

    static string PresetText(PosDiscountPreset p)
    {
        // An amount preset without an Amount is shown as 0 zł.
        if (p.Percent is not { } percent)
            return "−" + PosFormat.Amount(p.Amount ?? 0) + " zł";
        // A percent of 100 or more is shown as "100%" without a minus sign.
        return percent >= 100 ? "100%" : "−" + PosFormat.Quantity(percent) + "%";
    }

    /// <summary>
    /// Builds the same sentence for the PIN dialog's Message and Details, naming the line by its
    /// base name when it has one.
    /// </summary>
    string DescribeDiscount()
    {
        var value = Value ?? 0;
        var text = Mode == PosDiscountMode.Percent
            ? "−" + PosFormat.Quantity(value) + "%"
            : "−" + PosFormat.Amount(value) + " zł";
        var target = TargetLine is { } line
            ? "„" + (line.BaseName ?? line.Name) + "”"
            : "cały paragon";
        return "Rabat " + text + " na " + target;
    }

    /// <summary>
    /// Whitespace-only reasons are stored as null. Approval fields are filled only when a manager
    /// approval is passed in.
    /// </summary>
    PosDiscount Build(PosApproval? approval) => new()
    {
        Mode = Mode,
        Value = Value ?? 0,
        Reason = string.IsNullOrWhiteSpace(_reason) ? null : _reason,
        PresetId = _preset?.Id,
        ApprovedByUserId = approval?.Manager.Id,
        ApprovedByName = approval?.Manager.Name,
    };

    /// <summary>Kwota do zapłaty po nowym rabacie — liczona na chwilę założonym rabacie, potem przywracamy stan.</summary>
    decimal PreviewToPay
    {
        get
        {
            // With no value the footer shows the cart's current amount to pay, without any change.
            if (Value is null) return PosCartCalculator.Compute(Cart).ToPay;

            // The discount is built without approval because it is only used for the preview.
            var discount = Build(null);
            if (TargetLine is { } line)
            {
                // The line's own discount is saved and put back after computing, so rendering does
                // not leave the new discount on the line.
                var previous = line.Discount;
                PosDiscountPresetService.ApplyToLine(line, discount);
                var lineToPay = PosCartCalculator.Compute(Cart).ToPay;
                line.Discount = previous;
                return lineToPay;
            }

            // All six receipt discount fields are saved as one tuple and restored by
            // deconstruction after ApplyToCart. Whatever ApplyToCart sets is undone before render
            // continues.
            var saved = (Cart.DiscountMode, Cart.DiscountInput, Cart.DiscountReason,
                Cart.DiscountPresetId, Cart.DiscountApprovedByUserId, Cart.DiscountApprovedByName);
            PosDiscountPresetService.ApplyToCart(Cart, discount);
            var toPay = PosCartCalculator.Compute(Cart).ToPay;
            (Cart.DiscountMode, Cart.DiscountInput, Cart.DiscountReason,
                Cart.DiscountPresetId, Cart.DiscountApprovedByUserId, Cart.DiscountApprovedByName) = saved;
            // This getter runs on every footer render, so the apply and restore pair runs each
            // time.
            return toPay;
        }
    }

    /// <summary>
    /// Checks run in this order and the first failure is returned: missing value, missing required
    /// reason, 100% or more, the calculator's own input rules, below one grosz, and not less than
    /// the base.
    /// </summary>
    string? Validate()
    {
        if (Value is not { } value) return "Wybierz gotowy rabat albo wpisz własny.";

        if ((_preset?.RequiresReason ?? false) && string.IsNullOrWhiteSpace(_reason))
            return "Ten rabat wymaga powodu — wybierz powód.";

        // A full percent discount is refused for both targets. Each target gets its own message.
        if (Mode == PosDiscountMode.Percent && value >= 100)
            return TargetLine is null
                ? "Rabat na cały paragon musi być mniejszy niż 100%."
                : "Pozycji gratis nie da się wydrukować — usuń ją z paragonu albo daj rabat na paragon.";

        var inputError = PosCartCalculator.ValidateDiscountInput(Mode, value);
        if (inputError is not null) return inputError;

        // Catches values that round to zero. For example, 0.004 zł becomes 0.00, and 0.001% of
        // 5.00 is 0.00005, which also becomes 0.00.
        if (Amount < 0.01m) return "Rabat jest za mały (mniej niż 1 grosz).";

        // The discount must leave something to pay. For example, 180.00 zł on a base of 180.00 is
        // refused.
        if (Amount >= BaseValue)
            return TargetLine is null
                ? "Rabat musi być mniejszy od wartości towarów."
                : "Rabat musi być mniejszy od wartości pozycji.";

        return null;
    }

    /// <summary>
    /// Training mode skips permission and PIN checks. Otherwise the result is applied directly,
    /// refused with an error, or held behind the manager PIN dialog.
    /// </summary>
    async Task ApplyAsync()
    {
        _error = Validate();
        if (_error is not null) return;

        if (Training)
        {
            await OnApply.InvokeAsync(new KasaDiscountChange(_target, Build(null)));
            return;
        }

        // Validate has already returned an error when Value is null, so Value has a value here.
        var value = Value!.Value;
        // The permission depends on mode, value, base, whether a preset is used and whether it
        // demands a manager. It is stored for the PIN dialog.
        _permission = PosPermissions.DiscountPermission(Mode, value, BaseValue,
            _preset is not null, _preset?.RequiresManager ?? false, Settings);

        bool needsPin;
        // Without a logged-in cashier the decision is made from Settings alone. An amount is first
        // turned into a percent of the base with PercentOf.
        if (Cashier is null)
        {
            var percent = Mode == PosDiscountMode.Percent
                ? value
                : PosCartCalculator.PercentOf(Amount, BaseValue);
            // A PIN is asked only if a manager exists and the percent is above the threshold or
            // the preset requires a manager. With no manager the discount is applied directly.
            needsPin = HasManager
                && (percent > Settings.DiscountWithoutManagerPercent || (_preset?.RequiresManager ?? false));
        }
        else
        {
            // With a cashier, PosUserService.Can decides the outcome. Denied stops with an error,
            // and NeedsManager leads to the PIN prompt.
            var access = PosUserService.Can(Cashier, _permission, Settings);
            if (access == PosAccess.Denied)
            {
                _error = "Nie masz uprawnień do tego rabatu.";
                return;
            }
            needsPin = access == PosAccess.NeedsManager;
        }

        if (needsPin)
        {
            // Nothing is applied yet. The next render shows the PIN dialog, and success comes back
            // through ApprovedAsync.
            _askPin = true;
            return;
        }

        await OnApply.InvokeAsync(new KasaDiscountChange(_target, Build(null)));
    }

    /// <summary>
    /// Hides the PIN dialog and applies the same input, now with the approving manager's id and
    /// name.
    /// </summary>
    async Task ApprovedAsync(PosApproval approval)
    {
        _askPin = false;
        await OnApply.InvokeAsync(new KasaDiscountChange(_target, Build(approval)));
    }

    async Task RemoveAsync()
    {
        // Removal goes through the same callback with a null discount.
        await OnApply.InvokeAsync(new KasaDiscountChange(_target, (PosDiscount?)null));
    }

    // ─── widok ─────────────────────────────────────────────────────────────

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The PIN dialog replaces the whole form, not overlays it. Its own cancel only clears
        // _askPin and keeps the input.
        if (_askPin)
        {
            builder.OpenComponent<PosManagerPinDialog>(0);
            builder.AddComponentParameter(1, "Title", "Zgoda kierownika na rabat");
            builder.AddComponentParameter(2, "Id", "kasa-discount-pin");
            builder.AddComponentParameter(3, "Message",
                DescribeDiscount() + " — rabat ponad " + PosFormat.Quantity(Settings.DiscountWithoutManagerPercent) + "% wymaga PIN-u kierownika.");
            builder.AddComponentParameter(4, "Permission", _permission);
            builder.AddComponentParameter(5, "RequestedBy", Cashier);
            builder.AddComponentParameter(6, "Details", DescribeDiscount());
            builder.AddComponentParameter(7, "OnApproved", EventCallback.Factory.Create<PosApproval>(this, ApprovedAsync));
            builder.AddComponentParameter(8, "OnCancel", EventCallback.Factory.Create(this, () => { _askPin = false; }));
            builder.CloseComponent();
            return;
        }

        // Sequence numbers are fixed per call site, as Blazor's diffing requires. Body and footer
        // are separate fragments whose numbers continue the same range.
        builder.OpenComponent<PosDialog>(9);
        builder.AddComponentParameter(10, "Title", "Rabat");
        builder.AddComponentParameter(11, "Size", "lg");
        builder.AddComponentParameter(12, "Id", "kasa-discount-dialog");
        builder.AddComponentParameter(13, "OnClose", EventCallback.Factory.Create(this, OnCancel));
        // Body and footer are passed as RenderFragments, so PosDialog renders them into its own
        // layout.
        builder.AddComponentParameter(14, "ChildContent", (RenderFragment)BuildBody);
        builder.AddComponentParameter(142, "Footer", (RenderFragment)BuildFooter);
        builder.CloseComponent();
    }

    void BuildBody(RenderTreeBuilder b)
    {
        // cel rabatu
        b.OpenElement(15, "div");
        b.AddAttribute(16, "class", "kd-section");
        b.AddMarkupContent(17, "<div class=\"kd-label\"><span>Rabat na</span></div>\r\n                ");
        b.OpenElement(18, "div");
        b.AddAttribute(19, "class", "kd-chips kdc-targets");

        b.OpenElement(20, "button");
        b.AddAttribute(21, "type", "button");
        // The "on" class and aria-checked mark the selected target. Receipt and line chips act as
        // one radio group.
        b.AddAttribute(22, "class", "kd-chip " + (_target is null ? "on" : ""));
        b.AddAttribute(23, "role", "radio");
        b.AddAttribute(24, "aria-checked", _target is null ? "true" : "false");
        b.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetTarget(null)));
        b.AddMarkupContent(26, "Cały paragon");
        b.CloseElement();

        // Packaging lines are skipped here, matching the fallback in OnParametersSet.
        foreach (var line in Cart.Lines.Where(x => !x.IsPackaging))
        {
            var selected = _target == line.Key;
            b.OpenElement(27, "button");
            b.AddAttribute(28, "type", "button");
            b.AddAttribute(29, "class", "kd-chip " + (selected ? "on" : ""));
            b.AddAttribute(30, "role", "radio");
            b.AddAttribute(31, "aria-checked", selected ? "true" : "false");
            b.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetTarget(line.Key)));
            b.OpenElement(33, "span");
            b.AddContent(34, line.BaseName ?? line.Name);
            b.CloseElement();
            b.AddMarkupContent(35, "\r\n                            ");
            b.OpenElement(36, "small");
            b.AddContent(37, PosFormat.Amount(line.Value));
            b.CloseElement();
            b.CloseElement();
        }

        b.CloseElement();
        b.CloseElement();

        // aktywny rabat
        if (CurrentDiscount() is { } current)
        {
            // Shows the discount currently stored for the target with its amount in złoty, next to
            // a button that removes it.
            b.OpenElement(38, "div");
            b.AddAttribute(39, "class", "kd-note kdc-current");
            b.AddAttribute(40, "id", "kasa-discount-current");
            b.OpenElement(41, "span");
            b.AddContent(42, "Aktywny rabat: ");
            b.AddContent(43, CurrentText(current));
            b.AddMarkupContent(44, " (−");
            b.AddContent(45, PosFormat.Money(CurrentAmount(current)));
            b.AddContent(46, ")");
            b.CloseElement();
            b.AddMarkupContent(47, "\r\n                    ");
            b.OpenElement(48, "button");
            b.AddAttribute(49, "type", "button");
            b.AddAttribute(50, "class", "kd-btn kd-btn-warn");
            b.AddAttribute(51, "id", "kasa-discount-remove");
            b.AddAttribute(52, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RemoveAsync));
            b.AddMarkupContent(53, "Usuń");
            b.CloseElement();
            b.CloseElement();
        }

        // nowy rabat
        b.AddMarkupContent(54, "<div class=\"kd-label\"><span>Nowy rabat</span></div>\r\n            ");
        b.OpenElement(55, "div");
        b.AddAttribute(56, "class", "kdc-grid");

        b.OpenElement(57, "div");
        // The filtered list is taken once per render. The section is left out when no preset fits
        // the target.
        var presets = VisiblePresets;
        if (presets.Count > 0)
        {
            b.OpenElement(58, "div");
            b.AddAttribute(59, "class", "kd-section");
            b.AddMarkupContent(60, "<div class=\"kd-label\"><span>Gotowe rabaty</span></div>\r\n                            ");
            b.OpenElement(61, "div");
            b.AddAttribute(62, "class", "kd-chips");
            foreach (var preset in presets)
            {
                var text = PresetText(preset);
                b.OpenElement(63, "button");
                b.AddAttribute(64, "type", "button");
                // A preset is marked selected by Id, not by reference.
                b.AddAttribute(65, "class", "kd-chip kdc-preset " + (_preset?.Id == preset.Id ? "on" : ""));
                b.AddAttribute(66, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PickPreset(preset)));
                b.OpenElement(67, "span");
                b.AddContent(68, preset.Name);
                b.CloseElement();
                // The small caption appears when the value text differs from the name or the
                // preset needs a manager. The lock mark flags presets that need a manager.
                if (text != preset.Name || preset.RequiresManager)
                {
                    b.OpenElement(69, "small");
                    b.AddContent(70, text == preset.Name ? "" : text);
                    b.AddContent(71, preset.RequiresManager ? " 🔒" : "");
                    b.CloseElement();
                }
                b.CloseElement();
            }
            b.CloseElement();
            b.CloseElement();
        }

        b.OpenElement(72, "div");
        b.AddAttribute(73, "class", "kd-section");
        b.OpenElement(74, "div");
        b.AddAttribute(75, "class", "kd-label");
        b.AddMarkupContent(76, "<span>Powód</span>");
        // The label follows the selected preset, matching the reason check in Validate.
        if (_preset?.RequiresReason ?? false)
            b.AddMarkupContent(77, "<small class=\"kd-req\">wymagany</small>");
        else
            b.AddMarkupContent(78, "<small>opcjonalnie</small>");
        b.CloseElement();
        b.AddMarkupContent(79, "\r\n                        ");
        b.OpenElement(80, "div");
        b.AddAttribute(81, "class", "kd-chips");
        foreach (var reason in PosDiscountPresetService.QuickReasons)
        {
            b.OpenElement(82, "button");
            b.AddAttribute(83, "type", "button");
            b.AddAttribute(84, "class", "kd-chip " + (_reason == reason ? "on" : ""));
            // Clicking the chosen reason again clears it. The reason survives preset and mode
            // changes, but SetTarget clears it.
            b.AddAttribute(85, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _reason = _reason == reason ? null : reason; }));
            b.AddContent(86, reason);
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        b.AddMarkupContent(87, "\r\n                ");

        // własny rabat
        b.OpenElement(88, "div");
        b.AddAttribute(89, "class", "kd-section");
        b.OpenElement(90, "div");
        b.AddAttribute(91, "class", "kd-label");
        b.AddMarkupContent(92, "<span>Własny rabat</span>\r\n                        ");
        b.OpenElement(93, "div");
        b.AddAttribute(94, "class", "kd-seg");
        b.AddAttribute(95, "role", "radiogroup");
        b.AddAttribute(96, "aria-label", "Rodzaj rabatu");

        // The switch shows the manual _mode, not the effective Mode, so it can differ from the
        // kind of a selected preset.
        var isPercent = _mode == PosDiscountMode.Percent;
        var isAmount = _mode == PosDiscountMode.Amount;

        b.OpenElement(97, "button");
        b.AddAttribute(98, "type", "button");
        b.AddAttribute(99, "role", "radio");
        b.AddAttribute(100, "aria-checked", isPercent ? "true" : "false");
        b.AddAttribute(101, "class", isPercent ? "on" : "");
        b.AddAttribute(102, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetMode(PosDiscountMode.Percent)));
        b.AddContent(103, "%");
        b.CloseElement();
        b.AddMarkupContent(104, "\r\n                            ");
        b.OpenElement(105, "button");
        b.AddAttribute(106, "type", "button");
        b.AddAttribute(107, "role", "radio");
        b.AddAttribute(108, "aria-checked", isAmount ? "true" : "false");
        b.AddAttribute(109, "class", isAmount ? "on" : "");
        b.AddAttribute(110, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetMode(PosDiscountMode.Amount)));
        b.AddMarkupContent(111, "zł");
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        b.AddMarkupContent(112, "\r\n                    ");
        b.OpenElement(113, "div");
        // The typed display is dimmed while a preset is selected or nothing is typed, since Value
        // then does not come from the keypad.
        b.AddAttribute(114, "class", "kd-display kdc-display " + (_preset is null && !string.IsNullOrEmpty(_typed) ? "" : "dim"));
        b.OpenElement(115, "span");
        b.AddContent(116, isPercent ? "Procent" : "Kwota");
        b.CloseElement();
        b.AddMarkupContent(117, "\r\n                        ");
        b.OpenElement(118, "strong");
        b.AddAttribute(119, "id", "kasa-discount-value");
        // The unit suffix follows the manual switch.
        b.AddContent(120, string.IsNullOrEmpty(_typed) ? "" : _typed + (isPercent ? " %" : " zł"));
        b.CloseElement();
        b.CloseElement();

        b.AddMarkupContent(121, "\r\n                    ");
        b.OpenElement(122, "div");
        b.AddAttribute(123, "style", "margin-top: 10px;");
        // The keypad's Enter runs the same ApplyAsync as the footer button, and its cancel closes
        // the dialog.
        b.OpenComponent<PosNumPad>(124);
        b.AddComponentParameter(125, "Value", _typed);
        b.AddComponentParameter(126, "ValueChanged", EventCallback.Factory.Create<string>(this, Typed));
        b.AddComponentParameter(127, "OnEnter", EventCallback.Factory.Create(this, ApplyAsync));
        b.AddComponentParameter(128, "OnCancel", EventCallback.Factory.Create(this, OnCancel));
        b.AddComponentParameter(129, "Label", "Własny rabat");
        b.AddComponentParameter(130, "AutoFocus", false);
        b.CloseComponent();
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        if (ThresholdHint is { } hint)
        {
            b.OpenElement(131, "div");
            b.AddAttribute(132, "class", "kd-note");
            b.OpenComponent<KasaIcon>(133);
            b.AddComponentParameter(134, "Name", "lock");
            b.AddComponentParameter(135, "Size", 16);
            b.CloseComponent();
            b.AddContent(136, " ");
            b.AddContent(137, hint);
            b.CloseElement();
        }

        // Filled by Validate or by a permission denial, and cleared by any input change.
        if (_error is not null)
        {
            b.OpenElement(138, "div");
            b.AddAttribute(139, "class", "kd-error");
            b.AddAttribute(140, "role", "alert");
            b.AddContent(141, _error);
            b.CloseElement();
        }
    }

    void BuildFooter(RenderTreeBuilder b)
    {
        // The footer label, the new discount line and the button state all depend on whether there
        // is a usable value.
        var hasValue = Value.HasValue;

        b.OpenElement(143, "div");
        b.AddAttribute(144, "class", "kdc-result");
        b.OpenElement(145, "span");
        b.AddAttribute(146, "class", "kd-muted");
        b.AddContent(147, hasValue ? "Po nowym rabacie" : "Do zapłaty");
        b.CloseElement();
        b.AddMarkupContent(148, "\r\n                ");
        b.OpenElement(149, "strong");
        b.AddAttribute(150, "id", "kasa-discount-total");
        // With a value this is the total after the previewed discount; without one it is the
        // current total.
        b.AddContent(151, PosFormat.Money(PreviewToPay));
        b.CloseElement();
        if (hasValue)
        {
            b.OpenElement(152, "span");
            b.AddAttribute(153, "class", "kdc-amount");
            b.AddMarkupContent(154, "Nowy rabat: −");
            b.AddContent(155, PosFormat.Money(Amount));
            b.CloseElement();
        }
        b.CloseElement();

        b.AddMarkupContent(156, "\r\n            ");
        b.OpenElement(157, "button");
        b.AddAttribute(158, "type", "button");
        b.AddAttribute(159, "class", "kd-btn kd-btn-main");
        b.AddAttribute(160, "id", "kasa-discount-apply");
        // Disabled until a preset or a positive typed value gives a Value. ApplyAsync still
        // validates the rest.
        b.AddAttribute(161, "disabled", !hasValue);
        b.AddAttribute(162, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ApplyAsync));
        b.AddContent(163, "Zastosuj");
        b.CloseElement();
    }
}
