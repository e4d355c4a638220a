/*
 * Three Blazor dialogs for the cash register, each built by hand as a render tree inside a
 * PosDialog. The parked-receipts dialog loads parked cart summaries when it opens. From that list
 * the user can restore a receipt, with an extra question if the current cart has lines, or delete
 * one after an inline confirmation. The payment dialog shows the amount due and asks whether a
 * card or BLIK payment went through, moving focus to the confirm button once. The price dialog
 * takes a gross price for a catalog product, or a name, VAT rate and price for a custom line, and
 * validates them before raising its callback. Apart from the parked dialog's delete call to the
 * service, every outcome goes back to the parent through EventCallback parameters.
 */
using FenteBex.MAUI.Shared.Components.Kasa;
using FenteBex.MAUI.Shared.Data;
using FenteBex.MAUI.Shared.Services.Pos;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace FenteBex.MAUI.Shared.Pages.Kasa;

/// <summary>Odłożone rachunki: podgląd + wznowienie, usuwanie po potwierdzeniu.</summary>
public class KasaParkedDialog : ComponentBase, IDisposable
{
    /// <summary>
    /// Used both to list parked carts and to delete one by id on behalf of User.
    /// </summary>
    [Inject] private PosParkedCartService Parked { get; set; } = null!;
    /// <summary>
    /// Supplies both the local time zone for the clock time and the current UTC instant for the age
    /// shown on each row.
    /// </summary>
    [Inject] private TimeProvider Time { get; set; } = null!;

    /// <summary>
    /// Cancelled in Dispose, so service calls still running when the dialog closes end with
    /// OperationCanceledException, which the handlers swallow.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    /// <summary>Bieżący koszyk ma pozycje — wznowienie musi zapytać (zastępuje).</summary>
    [Parameter] public bool CurrentHasLines { get; set; }
    /// <summary>Operacja w toku — przyciski są wyłączone.</summary>
    [Parameter] public bool Busy { get; set; }
    /// <summary>
    /// Passed to the service with each delete, together with the cart id.
    /// </summary>
    [Parameter] public PosUserInfo User { get; set; } = null!;

    /// <summary>
    /// The bool in KasaRestore is false when the cart was empty and true only after the user agreed
    /// to replace the current cart.
    /// </summary>
    [Parameter] public EventCallback<KasaRestore> OnRestore { get; set; }
    /// <summary>
    /// Raised with the reloaded list size after a successful delete, so the parent can update its
    /// count.
    /// </summary>
    [Parameter] public EventCallback<int> OnCountChanged { get; set; }
    [Parameter] public EventCallback OnCancel { get; set; }

    /// <summary>
    /// Null means still loading, and the dialog shows loading text; an empty list shows the empty
    /// state instead.
    /// </summary>
    private List<PosParkedCartSummary>? _items;
    /// <summary>
    /// At most one row shows each confirmation; rows are matched by Id, not by reference.
    /// </summary>
    private PosParkedCartSummary? _confirmDelete;
    private PosParkedCartSummary? _confirmRestore;

    /// <summary>
    /// The list is loaded once, when the component is first initialized.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        try
        {
            // If this is cancelled, _items stays null and the dialog keeps showing the loading
            // text; other exceptions propagate.
            _items = await Parked.ListAsync(_cts.Token);
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// The kind is forced to Utc so the conversion treats the stored value as UTC whatever its
    /// kind; e.g. 12:30 UTC in a UTC+2 zone prints "14:30".
    /// </summary>
    private string LocalTime(DateTime utc) =>
        TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), Time.LocalTimeZone)
            .ToString("HH:mm");

    /// <summary>
    /// Picking a row also closes any open delete confirmation, so the two questions never show at
    /// once.
    /// </summary>
    private async Task Pick(PosParkedCartSummary it)
    {
        _confirmDelete = null;
        // With a non-empty cart the restore is held back; the row shows a question, and its
        // confirm button later sends the restore with true.
        if (CurrentHasLines)
        {
            _confirmRestore = it;
            return;
        }
        await OnRestore.InvokeAsync(new KasaRestore(it.Id, false));
    }

    /// <summary>
    /// The list is reloaded from the service rather than edited locally, so both the title count
    /// and OnCountChanged reflect the stored state.
    /// </summary>
    private async Task DeleteAsync(PosParkedCartSummary it)
    {
        // Cleared before the awaits so the confirmation closes at once, even if the delete later
        // fails.
        _confirmDelete = null;
        try
        {
            await Parked.DeleteAsync(it.Id, User, _cts.Token);
            _items = await Parked.ListAsync(_cts.Token);
            // Reached only when both the delete and the reload succeeded.
            await OnCountChanged.InvokeAsync(_items.Count);
        }
        catch (OperationCanceledException) { }
    }

    public void Dispose()
    {
        // Cancel must come before Dispose, because calling Cancel on a disposed source throws
        // ObjectDisposedException.
        _cts.Cancel();
        _cts.Dispose();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PosDialog>(0);
        // Shows 0 while the list is still loading.
        builder.AddComponentParameter(1, "Title", $"Odłożone rachunki ({_items?.Count ?? 0})");
        builder.AddComponentParameter(2, "Size", "md");
        builder.AddComponentParameter(3, "Id", "kasa-parked-dialog");
        // Closing the dialog is routed to the parent's OnCancel.
        builder.AddComponentParameter(4, "OnClose", EventCallback.Factory.Create(this, OnCancel));
        // Blocks closing while the parent reports an operation in progress.
        builder.AddComponentParameter(5, "CloseDisabled", Busy);
        // The body has three states: loading, empty, or the list with per-row confirmations.
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(content =>
        {
            if (_items == null)
            {
                content.AddMarkupContent(7, "<div class=\"kd-muted\">Wczytuję…</div>");
                return;
            }
            if (_items.Count == 0)
            {
                content.OpenElement(8, "div");
                content.AddAttribute(9, "class", "kp-empty");
                content.OpenComponent<KasaIcon>(10);
                content.AddComponentParameter(11, "Name", "pause");
                content.AddComponentParameter(12, "Size", 36);
                content.AddComponentParameter(13, "Stroke", "1.5");
                content.CloseComponent();
                content.AddMarkupContent(14, "\n");
                content.AddMarkupContent(15, "<strong>Nie ma odłożonych rachunków</strong>\n");
                content.AddMarkupContent(16, "<span class=\"kd-muted\">„Odłóż” w koszyku zapisuje rachunek na później (np. stolik albo klient, który wróci).</span>");
                content.CloseElement();
                return;
            }

            content.OpenElement(17, "div");
            content.AddAttribute(18, "class", "kd-list");
            // Each row holds a restore button and a delete button, plus at most one confirmation
            // block under them.
            foreach (var it in _items)
            {
                content.OpenElement(19, "div");
                content.AddAttribute(20, "class", "kp-row");

                content.OpenElement(21, "button");
                content.AddAttribute(22, "type", "button");
                content.AddAttribute(23, "class", "kd-item kp-item");
                content.AddAttribute(24, "disabled", Busy);
                // The lambda captures this iteration's item, so each button restores its own cart.
                content.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Pick(it)));
                content.OpenElement(26, "span");
                content.AddAttribute(27, "class", "kd-item-icon");
                content.OpenComponent<KasaIcon>(28);
                content.AddComponentParameter(29, "Name", "receipt");
                content.AddComponentParameter(30, "Size", 20);
                content.CloseComponent();
                content.CloseElement();
                content.AddMarkupContent(31, "\n");
                content.OpenElement(32, "span");
                content.AddAttribute(33, "class", "kd-item-main");
                content.OpenElement(34, "strong");
                content.AddContent(35, it.Name);
                // IsStale adds a badge inside the name element.
                if (it.IsStale)
                {
                    content.AddMarkupContent(36, "<span class=\"kd-badge\">ponad 24 h</span>");
                }
                content.CloseElement();
                content.AddMarkupContent(37, "\n");
                content.OpenElement(38, "span");
                content.AddContent(39, LocalTime(it.CreatedAtUtc));
                content.AddMarkupContent(40, " · ");
                // The age is now minus CreatedAtUtc; e.g. a cart parked 90 minutes ago passes a
                // 1:30 span to KasaVisuals.Age.
                content.AddContent(41, KasaVisuals.Age(Time.GetUtcNow().UtcDateTime - it.CreatedAtUtc));
                content.AddMarkupContent(42, " · ");
                content.AddContent(43, it.ItemCount);
                content.AddContent(44, " poz.");
                // A null user name adds nothing, so the line ends after the item count.
                content.AddContent(45, it.UserName == null ? "" : " · " + it.UserName);
                content.CloseElement();
                content.CloseElement();
                content.AddMarkupContent(46, "\n");
                content.OpenElement(47, "span");
                content.AddAttribute(48, "class", "kd-item-end");
                content.AddContent(49, PosFormat.Money(it.Total));
                content.CloseElement();
                content.CloseElement();

                content.AddMarkupContent(50, "\n");
                content.OpenElement(51, "button");
                content.AddAttribute(52, "type", "button");
                content.AddAttribute(53, "class", "kd-btn kd-btn-soft kp-del");
                content.AddAttribute(54, "aria-label", "Usuń rachunek " + it.Name);
                content.AddAttribute(55, "disabled", Busy);
                // Only marks the row; the EventCallback re-renders the component, which then shows
                // the confirmation below it.
                content.AddAttribute(56, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _confirmDelete = it; }));
                content.OpenComponent<KasaIcon>(57);
                content.AddComponentParameter(58, "Name", "trash");
                content.AddComponentParameter(59, "Size", 18);
                content.CloseComponent();
                content.CloseElement();
                content.CloseElement();

                // Comparing by Id keeps the confirmation open across a re-render as long as the
                // same cart is still in the list.
                if (_confirmDelete?.Id == it.Id)
                {
                    content.OpenElement(60, "div");
                    content.AddAttribute(61, "class", "kd-note kp-confirm");
                    content.AddMarkupContent(62, "Usunąć rachunek „");
                    content.AddContent(63, it.Name);
                    content.AddMarkupContent(64, "” (");
                    content.AddContent(65, PosFormat.Money(it.Total));
                    content.AddMarkupContent(66, ")? Tego nie da się cofnąć.\n");
                    content.OpenElement(67, "div");
                    content.AddAttribute(68, "class", "kp-confirm-actions");
                    content.OpenElement(69, "button");
                    content.AddAttribute(70, "type", "button");
                    content.AddAttribute(71, "class", "kd-btn kd-btn-soft");
                    content.AddAttribute(72, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _confirmDelete = null; }));
                    content.AddContent(73, "Zostaw");
                    content.CloseElement();
                    content.AddMarkupContent(74, "\n");
                    content.OpenElement(75, "button");
                    content.AddAttribute(76, "type", "button");
                    content.AddAttribute(77, "class", "kd-btn kd-btn-warn");
                    // The actual deletion happens only here, after the explicit second click.
                    content.AddAttribute(78, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteAsync(it)));
                    content.AddMarkupContent(79, "Usuń");
                    content.CloseElement();
                    content.CloseElement();
                    content.CloseElement();
                }
                // Shown only when Pick held back a restore because the cart had lines.
                if (_confirmRestore?.Id == it.Id)
                {
                    content.OpenElement(80, "div");
                    content.AddAttribute(81, "class", "kd-note kp-confirm");
                    content.AddMarkupContent(82, "W koszyku są pozycje. Odłożyć bieżący rachunek i otworzyć „");
                    content.AddContent(83, it.Name);
                    content.AddMarkupContent(84, "”?\n");
                    content.OpenElement(85, "div");
                    content.AddAttribute(86, "class", "kp-confirm-actions");
                    content.OpenElement(87, "button");
                    content.AddAttribute(88, "type", "button");
                    content.AddAttribute(89, "class", "kd-btn kd-btn-soft");
                    // Cancelling clears only the restore question; the current cart is left
                    // untouched.
                    content.AddAttribute(90, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _confirmRestore = null; }));
                    content.AddContent(91, "Anuluj");
                    content.CloseElement();
                    content.AddMarkupContent(92, "\n");
                    content.OpenElement(93, "button");
                    content.AddAttribute(94, "type", "button");
                    content.AddAttribute(95, "class", "kd-btn kd-btn-main");
                    content.AddAttribute(96, "id", "kasa-parked-swap");
                    // Passes true to mark that the user accepted replacing the current cart; what
                    // happens to that cart is decided by the parent.
                    content.AddAttribute(97, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                        () => OnRestore.InvokeAsync(new KasaRestore(it.Id, true))));
                    content.AddMarkupContent(98, "Odłóż bieżący i otwórz");
                    content.CloseElement();
                    content.CloseElement();
                    content.CloseElement();
                }
            }
            content.CloseElement();
        }));
        builder.CloseComponent();
    }
}

/// <summary>Pytanie, czy płatność na terminalu przeszła, zanim zostanie wystawiony paragon.</summary>
public class KasaPaymentConfirmation : ComponentBase
{
    /// <summary>
    /// Captured by the reference capture on the confirm button, so focus can be moved there after
    /// the first render.
    /// </summary>
    private ElementReference _yes;

    /// <summary>Rodzaj płatności, którego dotyczy pytanie.</summary>
    [Parameter] public PosPayment Payment { get; set; }
    [Parameter] public decimal Amount { get; set; }
    [Parameter] public EventCallback OnConfirm { get; set; }
    [Parameter] public EventCallback OnCancel { get; set; }

    /// <summary>
    /// Focus is set only on the first render, so later re-renders do not pull focus back from where
    /// the user moved it.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender) return;
        // JS, disconnect, invalid-operation and cancellation failures are ignored, because a
        // missing focus does not stop the dialog from working.
        try { await _yes.FocusAsync(preventScroll: true); }
        catch (Exception ex)
            when (ex is JSException or JSDisconnectedException or InvalidOperationException
                or TaskCanceledException) { }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PosDialog>(0);
        // Blik gets its own question; every other payment value gets the card terminal wording.
        builder.AddComponentParameter(1, "Title",
            Payment == PosPayment.Blik ? "Czy płatność BLIK przeszła?" : "Czy płatność kartą przeszła na terminalu?");
        builder.AddComponentParameter(2, "Size", "md");
        builder.AddComponentParameter(3, "Id", "kasa-payment-confirm");
        // Closing the dialog and the "no" button both raise the same OnCancel.
        builder.AddComponentParameter(4, "OnClose", EventCallback.Factory.Create(this, OnCancel));
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(6, "div");
            content.AddAttribute(7, "class", "kd-display");
            content.AddMarkupContent(8, "<span>Do zapłaty</span>");
            content.OpenElement(9, "strong");
            content.AddAttribute(10, "id", "kasa-payment-amount");
            content.AddContent(11, PosFormat.Money(Amount));
            content.CloseElement();
            content.CloseElement();
        }));
        builder.AddAttribute(12, "Footer", (RenderFragment)(footer =>
        {
            footer.OpenElement(13, "button");
            footer.AddAttribute(14, "type", "button");
            footer.AddAttribute(15, "class", "kd-btn kd-btn-soft");
            footer.AddAttribute(16, "id", "kasa-payment-no");
            footer.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancel));
            footer.AddMarkupContent(18, "Nie, wróć");
            footer.CloseElement();
            footer.AddMarkupContent(19, "\n");
            footer.OpenElement(20, "button");
            footer.AddAttribute(21, "type", "button");
            footer.AddAttribute(22, "class", "kd-btn kd-btn-main");
            footer.AddAttribute(23, "id", "kasa-payment-yes");
            // Confirming only raises OnConfirm; issuing the receipt is left to the parent.
            footer.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnConfirm));
            footer.AddElementReferenceCapture(25, reference => _yes = reference);
            footer.AddContent(26, "Tak, wystaw paragon");
            footer.CloseElement();
        }));
        builder.CloseComponent();
    }
}

/// <summary>Cena pozycji: wpisanie ceny brutto, a dla pozycji niestandardowej także nazwy i stawki VAT.</summary>
public class KasaPriceDialog : ComponentBase
{
    /// <summary>Jaka pozycja (usługa) czeka na cenę. Brak — pozycja niestandardowa
    /// (nazwa, stawka i cena od zera).</summary>
    [Parameter] public PosProduct? Product { get; set; }
    /// <summary>Potwierdzona cena usługi (brutto).</summary>
    [Parameter] public EventCallback<decimal> OnPrice { get; set; }
    /// <summary>Przygotowana pozycja niestandardowa — do koszyka/karty.</summary>
    [Parameter] public EventCallback<PosCartLine> OnManual { get; set; }
    [Parameter] public EventCallback OnCancel { get; set; }

    /// <summary>Limit nazwy pozycji niestandardowej.</summary>
    [Parameter] public int MaxNameLength { get; set; } = PosNames.MaxNameLength;

    /// <summary>
    /// Bound to the name input on every keystroke, so NamePreview follows the typing.
    /// </summary>
    private string _name = "";
    // Nowa pozycja niestandardowa zaczyna od stawki 23%.
    private decimal _rate = 23m;
    /// <summary>
    /// Null means "not set yet", which lets OnParametersSet prefill the price only once; the numpad
    /// replaces it with its text value.
    /// </summary>
    private string? _price;
    /// <summary>
    /// Set by failed price or name validation and shown as an alert under the numpad.
    /// </summary>
    private string? _error;

    /// <summary>Nazwa po oczyszczeniu — co trafi na paragon. Pokazywana pod polem,
    /// gdy różni się od wpisanej.</summary>
    private string? NamePreview
    {
        // Returns the cleaned name only if it is non-empty and differs from the trimmed input; if
        // cleaning changes nothing beyond the spaces, no preview shows.
        get
        {
            var cleaned = PosNames.Clean(_name);
            return cleaned.Length > 0 && cleaned != _name.Trim() ? cleaned : null;
        }
    }

    /// <summary>
    /// Prefers a non-blank DisplayName over Name; the empty value for a custom line is never shown,
    /// because the render uses its own title.
    /// </summary>
    private string Title => Product is null ? "" :
        !string.IsNullOrWhiteSpace(Product.DisplayName) ? Product.DisplayName : Product.Name;

    /// <summary>
    /// Runs on every parameter update; the null check keeps a price the user already typed from
    /// being overwritten by the catalog price.
    /// </summary>
    protected override void OnParametersSet()
    {
        // Cena z cennika jako domyślna.
        if (Product is { PriceBrutto: > 0 } && _price is null)
            _price = PosFormat.Amount(Product.PriceBrutto);
    }

    private async Task AddAsync()
    {
        // A parse failure and a price rejected by the calculator produce the same message.
        if (!PosFormat.TryParse(_price, out var price)
            || PosCartCalculator.ValidatePrice(price) is not null)
        {
            _error = "Podaj cenę większą od zera (np. 12,50).";
            return;
        }
        // A catalog product needs only the price; name and rate are not checked on this path.
        if (Product is not null)
        {
            await OnPrice.InvokeAsync(price);
            return;
        }
        // The name is cleaned before validation, so the check applies to exactly the text that
        // goes on the receipt.
        var name = PosNames.Clean(_name);
        // Assigning the result also clears an earlier error when the name is valid.
        _error = PosCartCalculator.ValidateName(name, MaxNameLength);
        if (_error is not null)
        {
            return;
        }
        // A custom line always has quantity 1, the selected rate and the typed gross price as its
        // unit price.
        await OnManual.InvokeAsync(new PosCartLine
        {
            Name = name, TaxRate = _rate, UnitPrice = price, Quantity = 1m
        });
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PosDialog>(0);
        builder.AddComponentParameter(1, "Title", Product is null ? "Własna pozycja" : Title);
        builder.AddComponentParameter(2, "Size", "md");
        builder.AddComponentParameter(3, "Id", "kasa-price");
        builder.AddComponentParameter(4, "OnClose", EventCallback.Factory.Create(this, OnCancel));
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(content =>
        {
            // Pozycja niestandardowa nie idzie do katalogu — nazwa, stawka i cena wpisywane tutaj.
            if (Product is null)
            {
                content.OpenElement(6, "div");
                content.AddAttribute(7, "class", "kd-section");
                content.AddMarkupContent(8, "<label class=\"kd-label\" for=\"kasa-manual-name\">Nazwa (jak na paragonie)</label>\n");
                content.OpenElement(9, "input");
                content.AddAttribute(10, "id", "kasa-manual-name");
                content.AddAttribute(11, "class", "kd-input");
                // The browser limit is fixed at 80, while ValidateName checks against the
                // MaxNameLength parameter.
                content.AddAttribute(12, "maxlength", "80");
                content.AddAttribute(13, "autocomplete", "off");
                content.AddAttribute(14, "value", BindConverter.FormatValue(_name));
                // The binder updates _name on each input event, and SetUpdatesAttributeName tells
                // the renderer that the browser changes "value" itself.
                content.AddAttribute(15, "oninput", EventCallback.Factory.CreateBinder(this, value => _name = value ?? "", _name));
                content.SetUpdatesAttributeName("value");
                content.CloseElement();
                if (NamePreview is { } preview)
                {
                    content.OpenElement(16, "small");
                    content.AddAttribute(17, "class", "kd-muted");
                    content.AddContent(18, "Na paragonie: ");
                    content.OpenElement(19, "strong");
                    content.AddContent(20, preview);
                    content.CloseElement();
                    content.CloseElement();
                }
                content.CloseElement();
                content.AddMarkupContent(21, "\n");
                content.OpenElement(22, "div");
                content.AddAttribute(23, "class", "kd-section");
                content.AddMarkupContent(24, "<div class=\"kd-label\"><span>Stawka VAT</span></div>\n");
                content.OpenElement(25, "div");
                content.AddAttribute(26, "class", "kd-chips");
                content.AddAttribute(27, "role", "radiogroup");
                content.AddAttribute(28, "aria-label", "Stawka VAT");
                // One radio-style chip per entry in Rates; the starting rate of 23 is highlighted
                // only if Rates contains that value.
                foreach (var (rate, label) in PosCartCalculator.Rates)
                {
                    content.OpenElement(29, "button");
                    content.AddAttribute(30, "type", "button");
                    content.AddAttribute(31, "role", "radio");
                    content.AddAttribute(32, "aria-checked", _rate == rate ? "true" : "false");
                    content.AddAttribute(33, "class", "kd-chip " + (_rate == rate ? "on" : ""));
                    // Each lambda captures its own rate from the deconstructed tuple.
                    content.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _rate = rate; }));
                    content.AddContent(35, label);
                    content.CloseElement();
                }
                content.CloseElement();
                content.CloseElement();
            }
            content.OpenElement(36, "div");
            content.AddAttribute(37, "class", "kd-section");
            content.OpenElement(38, "div");
            content.AddAttribute(39, "class", "kd-display");
            content.AddMarkupContent(40, "<span>Cena brutto</span>\n");
            content.OpenElement(41, "strong");
            content.AddAttribute(42, "id", "kasa-price-value");
            // An empty or null price is shown as "0".
            content.AddContent(43, string.IsNullOrEmpty(_price) ? "0" : _price);
            content.AddMarkupContent(44, " zł");
            content.CloseElement();
            content.CloseElement();
            content.AddMarkupContent(45, "\n");
            content.OpenElement(46, "div");
            content.AddAttribute(47, "style", "margin-top: 10px;");
            content.OpenComponent<PosNumPad>(48);
            content.AddComponentParameter(49, "OnEnter", EventCallback.Factory.Create(this, AddAsync));
            content.AddComponentParameter(50, "OnCancel", EventCallback.Factory.Create(this, OnCancel));
            content.AddComponentParameter(51, "Label", "Cena");
            // AutoFocus and ReplaceOnFirstKey are true only for a catalog product, whose price may
            // be prefilled.
            content.AddComponentParameter(52, "AutoFocus", Product is not null);
            content.AddComponentParameter(53, "ReplaceOnFirstKey", Product is not null);
            content.AddComponentParameter(54, "Value", _price);
            // Keeps _price in step with the numpad; the numpad's Enter and the footer button both
            // end in AddAsync.
            content.AddComponentParameter(55, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _price = value; }));
            content.CloseComponent();
            content.CloseElement();
            content.CloseElement();
            if (_error is not null)
            {
                content.OpenElement(56, "div");
                content.AddAttribute(57, "class", "kd-error");
                content.AddAttribute(58, "role", "alert");
                content.AddContent(59, _error);
                content.CloseElement();
            }
        }));
        builder.AddAttribute(60, "Footer", (RenderFragment)(footer =>
        {
            footer.OpenElement(61, "button");
            footer.AddAttribute(62, "type", "button");
            footer.AddAttribute(63, "class", "kd-btn kd-btn-main");
            footer.AddAttribute(64, "id", "kasa-price-add");
            // The same validation path as the numpad's Enter, so both ways of adding behave the
            // same.
            footer.AddAttribute(65, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddAsync));
            footer.AddContent(66, "Dodaj do paragonu");
            footer.CloseElement();
        }));
        builder.CloseComponent();
    }
}
