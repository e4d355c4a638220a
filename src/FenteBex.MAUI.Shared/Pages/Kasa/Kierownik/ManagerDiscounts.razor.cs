/*
 * Renders a manager page listing the ready discount presets and lets the user add, edit, reorder
 * and delete them. OnInitializedAsync reads the no-approval threshold from the settings service,
 * then loads the list through LoadAsync. Each successful save, move or delete ends in another
 * LoadAsync, so the grid then shows the list as the preset service returns it. Editing works on a
 * separate PosDiscountPresetInput held in _editing. The value stays raw text in _value until
 * SaveAsync parses it. The _saving and _busy flags disable buttons while a call runs, and _cts
 * cancels pending calls when the component is disposed.
 */
using FenteBex.MAUI.Shared.Components.KasaManager;
using FenteBex.MAUI.Shared.Data;
using FenteBex.MAUI.Shared.Layout;
using FenteBex.MAUI.Shared.Services.Pos;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace FenteBex.MAUI.Shared.Pages.Kasa.Kierownik;

/// <summary>
///     Settings of the ready "quick-discount" buttons. Every button puts its fixed rabat on a sale,
///     so the kasjer never dictates a percentage from memory. Arrows reorder the buttons.
/// </summary>
[LayoutAttribute(typeof(KasaManagerLayout))]
[Route("/kasa/kierownik/rabaty")]
public partial class ManagerDiscounts : ComponentBase, IDisposable
{
    /// <summary>
    /// Fixed order of the three scope buttons in the editor. Each pair holds the enum value written
    /// to the working copy and the label shown on the button.
    /// </summary>
    private static readonly (PosDiscountScope Scope, string Label)[] Scopes =
    {
        (PosDiscountScope.Receipt, "Cały paragon"),
        (PosDiscountScope.Line, "Jedna pozycja"),
        (PosDiscountScope.Both, "Oba")
    };

    /// <summary>
    /// Shortcut chips under the percent field. Each sets _value to the number's text. 100 is
    /// labelled Gratis, matching how Value shows presets of 100% or more.
    /// </summary>
    private static readonly int[] QuickPercents = { 5, 10, 15, 20, 30, 100 };

    /// <summary>
    /// Cancelled in Dispose. Every service call receives its token, and each caller catches
    /// OperationCanceledException, so a call ended by cancellation is silently dropped.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    /// <summary>
    /// True while a reorder or delete runs. It disables the arrow and trash buttons and marks the
    /// delete dialog busy.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Working copy under edit. A non-null value opens the editor dialog, and a set Id marks an
    /// existing preset rather than a new one.
    /// </summary>
    private PosDiscountPresetInput? _editing;
    /// <summary>
    /// Shown inside the editor dialog. It is set by a failed parse or a service error, and cleared
    /// when the editor opens and at the start of each save.
    /// </summary>
    private string? _error;
    private List<PosDiscountPreset> _items = new();
    private bool _loading = true;
    /// <summary>
    /// Chooses whether the value field is read as a percent or as an amount. SaveAsync uses it to
    /// fill exactly one of Percent and Amount.
    /// </summary>
    private bool _percent = true;
    /// <summary>
    /// True while SaveAsync waits for the service. It disables both editor buttons and marks the
    /// dialog busy.
    /// </summary>
    private bool _saving;
    /// <summary>
    /// Preset awaiting confirmation. A non-null value shows the delete dialog.
    /// </summary>
    private PosDiscountPreset? _deleting;
    /// <summary>
    /// Shown in the header until the settings call returns. It is kept if that call is cancelled.
    /// </summary>
    private decimal _threshold = 10m;
    /// <summary>
    /// Raw text of the value field, parsed only on save.
    /// </summary>
    private string? _value;
    /// <summary>
    /// Assigned by the reference capture in BuildRenderTree, so it exists only after the first
    /// render. SaveAsync and DeleteAsync use it after user clicks, which always follow rendering.
    /// </summary>
    private KmToast _toast = null!;

    [Inject] private PosSettingsService Settings { get; set; } = null!;
    [Inject] private PosDiscountPresetService Discounts { get; set; } = null!;

    private static string Value(PosDiscountPreset d)
    {
        // A percent takes precedence over an amount. Any percent of 100 or more reads Gratis;
        // otherwise the text is a minus sign, the formatted percent and %. Without a percent the
        // formatted amount is shown, with a missing amount treated as 0. Example: Percent 30 gives
        // minus, formatted 30, %. Percent null and Amount null gives minus plus the money text of
        // 0.
        return d.Percent is { } p ? p >= 100 ? "Gratis" : $"−{PosFormat.Quantity(p)}%"
            : $"−{PosFormat.Money(d.Amount ?? 0)}";
    }

    private static string ScopeText(PosDiscountScope s)
    {
        // The default arm covers Both and any other enum value.
        return s switch
        {
            PosDiscountScope.Receipt => "na cały paragon",
            PosDiscountScope.Line => "na pozycję",
            _ => "na paragon albo pozycję"
        };
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed per source position so the renderer can match frames between
        // renders. Reusing or reshuffling them changes how elements are diffed.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(0, "Rabaty kasy - eParagon")));
        builder.CloseComponent();

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "km-page");

        // Each helper renders inside its own region, so its sequence numbers can restart at zero
        // without clashing with the ones here.
        builder.OpenRegion(4);
        RenderHeader(builder);
        builder.CloseRegion();

        builder.OpenRegion(5);
        RenderList(builder);
        builder.CloseRegion();

        // The editor exists only while _editing is non-null. Setting it back to null removes the
        // dialog on the next render.
        if (_editing != null)
        {
            builder.OpenRegion(6);
            RenderEditor(builder);
            builder.CloseRegion();
        }

        if (_deleting != null)
        {
            builder.OpenRegion(7);
            RenderDeleteConfirm(builder);
            builder.CloseRegion();
        }

        // The toast is always rendered, so the reference captured below stays valid between
        // dialogs.
        builder.OpenComponent<KmToast>(8);
        builder.AddComponentReferenceCapture(9, toast => _toast = (KmToast)toast);
        builder.CloseComponent();
        builder.CloseElement();
    }

    private void RenderHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "km-head");

        builder.OpenElement(2, "div");
        builder.AddMarkupContent(3, "<h1 class=\"km-title\">Rabaty</h1>");
        builder.OpenElement(4, "p");
        builder.AddAttribute(5, "class", "km-sub");
        builder.AddContent(6, "Gotowe przyciski w oknie rabatu. Kasjer sam daje rabat do ");
        // Follows _threshold, which stays at its default of 10 until the settings call returns.
        builder.AddContent(7, PosFormat.Quantity(_threshold));
        builder.AddMarkupContent(8, "% — wyżej potrzebna zgoda kierownika (zmienisz w Ustawieniach kasy).");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "km-head-actions");
        builder.OpenElement(11, "button");
        builder.AddAttribute(12, "type", "button");
        builder.AddAttribute(13, "id", "km-discount-add");
        builder.AddAttribute(14, "class", "modern-btn btn-gradient-success km-btn-lg");
        // Add resets the editor state and opens it on a fresh input.
        builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Add));
        builder.OpenComponent<KmIcon>(16);
        builder.AddComponentParameter(17, "Name", "plus");
        builder.CloseComponent();
        builder.AddContent(18, " Dodaj rabat");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderList(RenderTreeBuilder builder)
    {
        // The placeholder stays until the first LoadAsync finishes, whatever its outcome.
        if (_loading)
        {
            builder.AddMarkupContent(0, "<div class=\"km-empty\">Wczytuję…</div>");
            return;
        }

        if (_items.Count == 0)
        {
            builder.AddMarkupContent(1,
                "<div class=\"km-empty\"><strong>Jeszcze bez gotowych rabatów.</strong>\r\n            <span>Np. „Stały klient −10%”, „Pracownik −30%”, „Gratis”.</span></div>");
            return;
        }

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "km-discount-grid");
        // Every iteration reuses sequence numbers 4 to 53. SetKey lets the renderer match each
        // article by preset Id, so after a reorder existing elements move rather than being
        // rewritten in place.
        for (var i = 0; i < _items.Count; i++)
        {
            var d = _items[i];
            // A per-iteration copy is needed because the for variable i is shared by all
            // iterations. Closures capturing i directly would all see _items.Count when clicked.
            var index = i;

            builder.OpenElement(4, "article");
            builder.AddAttribute(5, "class", "km-discount");
            builder.SetKey(d.Id);

            builder.OpenElement(6, "button");
            builder.AddAttribute(7, "type", "button");
            builder.AddAttribute(8, "class", "km-discount-main");
            // d is declared inside the loop body, so each closure holds its own preset.
            builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Edit(d)));
            builder.AddAttribute(10, "aria-label", "Edytuj rabat " + d.Name);
            builder.OpenElement(11, "span");
            builder.AddAttribute(12, "class", "km-discount-value");
            builder.AddContent(13, Value(d));
            builder.CloseElement();
            builder.OpenElement(14, "strong");
            builder.AddContent(15, d.Name);
            builder.CloseElement();
            builder.OpenElement(16, "small");
            builder.AddAttribute(17, "class", "km-muted");
            builder.AddContent(18, ScopeText(d.Scope));
            builder.CloseElement();
            builder.OpenElement(19, "span");
            builder.AddAttribute(20, "class", "km-badges");
            if (d.RequiresReason)
                builder.AddMarkupContent(21, "<span class=\"km-badge\">z powodem</span>");
            if (d.RequiresManager)
            {
                builder.OpenElement(22, "span");
                builder.AddAttribute(23, "class", "km-badge km-badge-strong");
                builder.OpenComponent<KmIcon>(24);
                builder.AddComponentParameter(25, "Name", "lock");
                builder.AddComponentParameter(26, "Size", 14);
                builder.CloseComponent();
                builder.AddContent(27, " zgoda kierownika");
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "km-discount-tools");

            builder.OpenElement(30, "button");
            builder.AddAttribute(31, "type", "button");
            builder.AddAttribute(32, "class", "km-icon-btn");
            builder.AddAttribute(33, "aria-label", "Wcześniej: " + d.Name);
            // The first item cannot move up and the last cannot move down. All three tool buttons
            // are disabled while _busy is set.
            builder.AddAttribute(34, "disabled", index == 0 || _busy);
            builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MoveAsync(index, -1)));
            builder.OpenComponent<KmIcon>(36);
            builder.AddComponentParameter(37, "Name", "up");
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(38, "button");
            builder.AddAttribute(39, "type", "button");
            builder.AddAttribute(40, "class", "km-icon-btn");
            builder.AddAttribute(41, "aria-label", "Później: " + d.Name);
            builder.AddAttribute(42, "disabled", index == _items.Count - 1 || _busy);
            builder.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MoveAsync(index, 1)));
            builder.OpenComponent<KmIcon>(44);
            builder.AddComponentParameter(45, "Name", "down");
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(46, "button");
            builder.AddAttribute(47, "type", "button");
            builder.AddAttribute(48, "class", "km-icon-btn km-danger");
            builder.AddAttribute(49, "aria-label", "Usuń rabat " + d.Name);
            builder.AddAttribute(50, "disabled", _busy);
            // Only marks the preset; the actual delete runs from the confirmation dialog.
            builder.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _deleting = d; }));
            builder.OpenComponent<KmIcon>(52);
            builder.AddComponentParameter(53, "Name", "trash");
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private void RenderEditor(RenderTreeBuilder builder)
    {
        builder.OpenComponent<KmModal>(0);
        // A set Id means an existing preset. Add leaves Id empty, so a new preset gets the other
        // title.
        builder.AddComponentParameter(1, "Title", _editing!.Id.HasValue ? "Edycja rabatu" : "Nowy rabat");
        builder.AddComponentParameter(2, "TitleId", "km-discount-title");
        builder.AddComponentParameter(3, "Busy", _saving);
        builder.AddComponentParameter(4, "Error", _error);
        // Closing discards the working copy. The list is unaffected because Edit works on a copy.
        builder.AddComponentParameter(5, "OnClose", EventCallback.Factory.Create(this, () => { _editing = null; }));
        builder.AddComponentParameter(6, "ChildContent", (RenderFragment)RenderEditorBody);
        builder.AddComponentParameter(7, "Footer", (RenderFragment)RenderEditorFooter);
        builder.CloseComponent();
    }

    private void RenderEditorBody(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "form-field");
        builder.AddMarkupContent(2, "<label class=\"form-label-modern\" for=\"km-discount-name\">Nazwa na przycisku</label>");
        builder.OpenElement(3, "input");
        builder.AddAttribute(4, "id", "km-discount-name");
        builder.AddAttribute(5, "class", "modern-input km-input-lg");
        builder.AddAttribute(6, "maxlength", "40");
        builder.AddAttribute(7, "placeholder", "np. Stały klient");
        // The binder writes the text back on change. SetUpdatesAttributeName tells the renderer
        // that this event updates value, so its copy of the attribute stays in step with what the
        // user typed.
        builder.AddAttribute(8, "value", BindConverter.FormatValue(_editing!.Name));
        builder.AddAttribute(9, "onchange",
            EventCallback.Factory.CreateBinder(this, text => { _editing!.Name = text; }, _editing.Name));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "km-form-row");

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "form-field");
        builder.AddMarkupContent(14, "<span class=\"form-label-modern\">Rodzaj</span>");
        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "km-segmented");
        builder.AddAttribute(17, "role", "radiogroup");
        builder.AddAttribute(18, "aria-label", "Rodzaj rabatu");
        builder.OpenElement(19, "button");
        builder.AddAttribute(20, "type", "button");
        builder.AddAttribute(21, "role", "radio");
        builder.AddAttribute(22, "aria-checked", _percent ? "true" : "false");
        builder.AddAttribute(23, "class", "km-segment " + (_percent ? "active" : ""));
        // Switching mode does not clear _value. A number typed as a percent is read as an amount
        // after switching to Kwota.
        builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _percent = true; }));
        builder.AddContent(25, "Procent");
        builder.CloseElement();
        builder.OpenElement(26, "button");
        builder.AddAttribute(27, "type", "button");
        builder.AddAttribute(28, "role", "radio");
        builder.AddAttribute(29, "aria-checked", !_percent ? "true" : "false");
        builder.AddAttribute(30, "class", "km-segment " + (!_percent ? "active" : ""));
        builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _percent = false; }));
        builder.AddContent(32, "Kwota");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(33, "div");
        builder.AddAttribute(34, "class", "form-field");
        builder.OpenElement(35, "label");
        builder.AddAttribute(36, "class", "form-label-modern");
        builder.AddAttribute(37, "for", "km-discount-value");
        // The label and placeholder follow the current mode.
        builder.AddContent(38, _percent ? "Ile procent" : "Ile złotych");
        builder.CloseElement();
        builder.OpenElement(39, "input");
        builder.AddAttribute(40, "id", "km-discount-value");
        builder.AddAttribute(41, "class", "modern-input km-input-lg km-money");
        builder.AddAttribute(42, "inputmode", "decimal");
        builder.AddAttribute(43, "placeholder", _percent ? "10" : "5,00");
        builder.AddAttribute(44, "value", BindConverter.FormatValue(_value));
        builder.AddAttribute(45, "onchange",
            EventCallback.Factory.CreateBinder(this, text => { _value = text; }, _value));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        // Chips appear only in percent mode.
        if (_percent)
        {
            builder.OpenElement(46, "div");
            builder.AddAttribute(47, "class", "km-quick");
            foreach (var q in QuickPercents)
            {
                builder.OpenElement(48, "button");
                builder.AddAttribute(49, "type", "button");
                builder.AddAttribute(50, "class", "km-chip");
                // q is a fresh variable per foreach iteration. Example: chip 15 sets _value to
                // "15", which SaveAsync then parses as 15.
                builder.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _value = q.ToString(); }));
                builder.AddContent(52, q == 100 ? "Gratis" : $"{q}%");
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(53, "div");
        builder.AddAttribute(54, "class", "form-field");
        builder.AddMarkupContent(55, "<span class=\"form-label-modern\">Na co</span>");
        builder.OpenElement(56, "div");
        builder.AddAttribute(57, "class", "km-segmented");
        builder.AddAttribute(58, "role", "radiogroup");
        builder.AddAttribute(59, "aria-label", "Na co działa rabat");
        foreach (var (scope, label) in Scopes)
        {
            // Compared with the working copy, so the highlighted button changes as soon as a scope
            // is clicked.
            var selected = _editing.Scope == scope;
            builder.OpenElement(60, "button");
            builder.AddAttribute(61, "type", "button");
            builder.AddAttribute(62, "role", "radio");
            builder.AddAttribute(63, "aria-checked", selected ? "true" : "false");
            builder.AddAttribute(64, "class", "km-segment " + (selected ? "active" : ""));
            builder.AddAttribute(65, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _editing!.Scope = scope; }));
            builder.AddContent(66, label);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(67, "label");
        builder.AddAttribute(68, "class", "km-check");
        builder.OpenElement(69, "input");
        builder.AddAttribute(70, "type", "checkbox");
        builder.AddAttribute(71, "id", "km-discount-reason");
        // Each checkbox binds a bool straight onto the working copy; nothing is saved until
        // Zapisz.
        builder.AddAttribute(72, "checked", BindConverter.FormatValue(_editing.RequiresReason));
        builder.AddAttribute(73, "onchange",
            EventCallback.Factory.CreateBinder(this, on => { _editing!.RequiresReason = on; }, _editing.RequiresReason));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(74, "<span>Kasjer musi podać powód (np. reklamacja)</span>");
        builder.CloseElement();

        builder.OpenElement(75, "label");
        builder.AddAttribute(76, "class", "km-check");
        builder.OpenElement(77, "input");
        builder.AddAttribute(78, "type", "checkbox");
        builder.AddAttribute(79, "id", "km-discount-manager");
        builder.AddAttribute(80, "checked", BindConverter.FormatValue(_editing.RequiresManager));
        builder.AddAttribute(81, "onchange",
            EventCallback.Factory.CreateBinder(this, on => { _editing!.RequiresManager = on; }, _editing.RequiresManager));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(82, "<span>Zawsze za zgodą kierownika (PIN) — „Gratis” zawsze jej wymaga</span>");
        builder.CloseElement();
    }

    private void RenderEditorFooter(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", "modern-btn btn-gradient-secondary");
        // Both buttons are disabled while saving. Anuluj discards the copy the same way OnClose
        // does.
        builder.AddAttribute(3, "disabled", _saving);
        builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _editing = null; }));
        builder.AddContent(5, "Anuluj");
        builder.CloseElement();

        builder.OpenElement(6, "button");
        builder.AddAttribute(7, "type", "button");
        builder.AddAttribute(8, "id", "km-discount-save");
        builder.AddAttribute(9, "class", "modern-btn btn-gradient-success");
        builder.AddAttribute(10, "disabled", _saving);
        builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        builder.AddContent(12, "Zapisz");
        builder.CloseElement();
    }

    private void RenderDeleteConfirm(RenderTreeBuilder builder)
    {
        builder.OpenComponent<KmModal>(0);
        builder.AddComponentParameter(1, "Title", "Usunąć rabat?");
        builder.AddComponentParameter(2, "TitleId", "km-discount-delete-title");
        builder.AddComponentParameter(3, "Busy", _busy);
        builder.AddComponentParameter(4, "OnClose", EventCallback.Factory.Create(this, () => { _deleting = null; }));
        // The lambda reads _deleting at render time. Region 7 is rendered only while _deleting is
        // non-null, so the null-forgiving access holds there.
        builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(body =>
        {
            body.OpenElement(0, "p");
            body.AddAttribute(1, "class", "km-lead");
            body.AddMarkupContent(2, "Przycisk „");
            body.AddContent(3, _deleting!.Name);
            body.AddMarkupContent(4, "” zniknie z okna rabatu. Wystawione paragony się nie zmienią.");
            body.CloseElement();
        }));
        builder.AddComponentParameter(6, "Footer", (RenderFragment)(footer =>
        {
            footer.OpenElement(0, "button");
            footer.AddAttribute(1, "type", "button");
            footer.AddAttribute(2, "class", "modern-btn btn-gradient-secondary");
            footer.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _deleting = null; }));
            footer.AddContent(4, "Anuluj");
            footer.CloseElement();

            footer.OpenElement(5, "button");
            footer.AddAttribute(6, "type", "button");
            footer.AddAttribute(7, "id", "km-discount-delete");
            footer.AddAttribute(8, "class", "modern-btn btn-gradient-warning");
            footer.AddAttribute(9, "disabled", _busy);
            // DeleteAsync reads _deleting, so the dialog must stay open until it finishes.
            footer.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteAsync));
            footer.AddMarkupContent(11, "Usuń rabat");
            footer.CloseElement();
        }));
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        try
        {
            // Only cancellation is caught here. The list load starts after the settings call, so
            // the page shows the loading text through both.
            _threshold = (await Settings.GetAsync(_cts.Token)).DiscountWithoutManagerPercent;
        }
        catch (OperationCanceledException)
        {
        }

        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            // On cancellation the previous list is kept. The finally clears _loading in every
            // outcome, so the placeholder is replaced even when loading stops early.
            _items = await Discounts.ListAsync(null, _cts.Token);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            _loading = false;
        }
    }

    private void Add()
    {
        // Clears any previous error and starts in percent mode with an empty value.
        _error = null;
        _percent = true;
        _value = "";
        // No Id is set, so the dialog titles itself as new. Both is the preselected scope.
        _editing = new PosDiscountPresetInput { Scope = PosDiscountScope.Both };
    }

    /// <summary>Opens the editor on a copy of the preset, so Cancel leaves the list untouched.</summary>
    private void Edit(PosDiscountPreset d)
    {
        _error = null;
        _percent = d.Percent is not null;
        // Example: Percent 10 gives percent mode with the formatted 10. Amount 5 gives amount mode
        // with PosFormat.Amount of 5. With neither set, the field is empty in amount mode, because
        // _percent follows Percent alone.
        _value = d.Percent is { } pc ? PosFormat.Quantity(pc) : d.Amount is { } am ? PosFormat.Amount(am) : "";
        _editing = new PosDiscountPresetInput
        {
            Id = d.Id, Name = d.Name, Percent = d.Percent, Amount = d.Amount, Scope = d.Scope,
            RequiresReason = d.RequiresReason, RequiresManager = d.RequiresManager,
        };
    }

    private async Task SaveAsync()
    {
        // Guards against a click after the dialog was closed.
        if (_editing == null) return;
        _error = null;
        // The % sign is stripped first, so "15%" parses as 15. On failure the message matches the
        // mode, no service call is made, and the editor stays open.
        if (!PosFormat.TryParse(_value?.Replace("%", ""), out var number))
        {
            _error = _percent ? "Podaj procent rabatu, np. 10." : "Podaj kwotę rabatu w złotych, np. 5,00.";
            return;
        }

        // Exactly one of Percent and Amount is filled, which is what Value and Edit rely on to
        // tell the two kinds apart.
        _editing.Percent = _percent ? number : null;
        _editing.Amount = _percent ? null : number;

        // Set before the await so both footer buttons are disabled for the whole call.
        _saving = true;
        try
        {
            var result = await Discounts.SaveAsync(_editing, _cts.Token);
            // A rejected save shows the service's message inside the dialog and keeps the user's
            // input for correction.
            if (!result.Ok)
            {
                _error = result.Error;
                return;
            }

            // The editor closes before the reload, and the toast uses the name the service
            // returned.
            _editing = null;
            await LoadAsync();
            _toast.Show("Zapisano rabat: " + result.Value!.Name);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            _saving = false;
        }
    }

    private async Task MoveAsync(int index, int direction)
    {
        // Works on a copy, so _items itself stays in its old order until LoadAsync replaces it.
        var ordered = _items.ToList();
        var target = index + direction;
        // Example: index 0 with direction -1 gives target -1 and returns. Index 2 with direction
        // +1 in four items swaps positions 2 and 3.
        if (target < 0 || target >= ordered.Count) return;
        (ordered[index], ordered[target]) = (ordered[target], ordered[index]);

        _busy = true;
        try
        {
            // Sends the full Id order, not just the swapped pair, then reloads to show the order
            // as stored.
            await Discounts.ReorderAsync(ordered.Select(d => d.Id).ToList(), _cts.Token);
            await LoadAsync();
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task DeleteAsync()
    {
        // Guards against a click after the dialog was closed.
        if (_deleting == null) return;
        _busy = true;
        try
        {
            // The name is captured before _deleting is cleared so the toast can still show it.
            var name = _deleting.Name;
            await Discounts.DeleteAsync(_deleting.Id, _cts.Token);
            // Cleared only after the delete call returns. If that call throws, the dialog stays
            // open.
            _deleting = null;
            await LoadAsync();
            _toast.Show("Usunięto rabat: " + name);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            _busy = false;
        }
    }

    public void Dispose()
    {
        // Cancel comes before Dispose so pending calls see the cancellation before the source is
        // released.
        _cts.Cancel();
        _cts.Dispose();
    }
}
