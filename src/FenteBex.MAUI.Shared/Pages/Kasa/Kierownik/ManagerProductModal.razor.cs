/*
 * Shows the manager's product edit dialog inside a KmModal by building the render tree by hand.
 * The form's handlers write straight into the bound PosProductInput. The price text, extra codes,
 * modifier group ids and any pending image stay in local fields until a save. An image from a
 * file, the camera or a URL goes into PosImageStore at once and is shown as a data URI, but it is
 * linked to the product only after the catalog save succeeds. Saving parses the price and copies
 * codes and groups into Input. Unless forced, it compares Original.UpdatedAt with the catalog's
 * copy, then saves, applies image changes and raises OnSaved. One CancellationTokenSource feeds
 * every async call and is cancelled on Dispose.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

using Microsoft.Extensions.Logging;

using FenteBex.MAUI.Shared.Components.KasaManager;
using FenteBex.MAUI.Shared.Data;
using FenteBex.MAUI.Shared.Services.Pos;
using FenteBex.MAUI.Shared.Services.Scanning;

namespace FenteBex.MAUI.Shared.Pages.Kasa.Kierownik;

/// <summary>
/// Okno towaru: zdjęcie, nazwy (na kafelku i paragonie), cena albo cena przy sprzedaży,
/// stawka VAT, kategoria, kolor, kody (kilka), dodatki, jednostka, kaucja i opakowanie
/// zwrotne. Zdjęcie z pliku/aparatu jest zapisywane w danych kasy, z adresu — pobierane.
/// Towar ze sklepu jest zablokowany, dopóki kierownik nie zmieni go w kasie.
/// </summary>
public class ManagerProductModal : ComponentBase, IDisposable
{
    /// <summary>
    /// Used only to log warnings when a camera scan or a save throws.
    /// </summary>
    [Inject] private ILogger<ManagerProductModal> Log { get; set; } = default!;
    /// <summary>
    /// Camera scanner for the EAN field and the extra code rows; ScanAsync checks CameraAvailable
    /// before every scan.
    /// </summary>
    [Inject] private IBarcodeScanner Scanner { get; set; } = default!;
    /// <summary>
    /// Image store: saves uploaded files, downloads URLs, turns stored file names into data URIs
    /// for the preview and links an image to a product after saving.
    /// </summary>
    [Inject] private PosImageStore Images { get; set; } = default!;
    /// <summary>
    /// Catalog: read for the concurrent-edit check and written by SaveAsync.
    /// </summary>
    [Inject] private PosCatalogService Catalog { get; set; } = default!;

    /// <summary>
    /// Form state edited in place by the handlers; SaveAsync fills PriceBrutto, ExtraCodes and
    /// ModifierGroupIds from local fields just before sending it to the catalog.
    /// </summary>
    [Parameter, EditorRequired] public PosProductInput Input { get; set; } = new();

    /// <summary>Oryginał do porównania wersji.</summary>
    [Parameter] public PosProduct? Original { get; set; }
    /// <summary>
    /// Drives the character counter, the auto-truncation in DisplayChanged and the length passed to
    /// Catalog.SaveAsync.
    /// </summary>
    [Parameter] public int MaxNameLength { get; set; } = PosNames.MaxNameLength;
    /// <summary>
    /// Options for the category select and the source of the category colour used by the automatic
    /// tile colour.
    /// </summary>
    [Parameter] public IReadOnlyList<PosCategory> Categories { get; set; } = [];
    /// <summary>
    /// Modifier groups offered as toggle pills; the section renders only when this list has entries
    /// and the product is not packaging.
    /// </summary>
    [Parameter] public IReadOnlyList<PosModifierGroup> Groups { get; set; } = [];

    /// <summary>Dostępne opakowania zwrotne (do pola „Doliczaj kaucję”).</summary>
    [Parameter] public IReadOnlyList<PosProduct> Packaging { get; set; } = [];

    /// <summary>
    /// Raised with the saved product after the image step, so the receiver sees a product whose
    /// image is already set.
    /// </summary>
    [Parameter] public EventCallback<PosProduct> OnSaved { get; set; }
    /// <summary>
    /// Invoked both by the modal's own close action and by the Cancel button.
    /// </summary>
    [Parameter] public EventCallback OnClose { get; set; }
    /// <summary>
    /// The archive button appears only for an existing product when a handler is set; it passes
    /// Original as received, without the form's edits.
    /// </summary>
    [Parameter] public EventCallback<PosProduct> OnArchive { get; set; }

    /// <summary>
    /// Shared by every image, scan and save call; Dispose cancels it, and each of those methods
    /// swallows the resulting OperationCanceledException.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    /// <summary>Cena jako tekst, jak ją kierownik wpisał.</summary>
    private string _price = "";

    private PosProductInput? _bound;
    /// <summary>
    /// Becomes true once the receipt name is typed by hand; after that DisplayChanged stops
    /// overwriting it.
    /// </summary>
    private bool _nameTouched;
    /// <summary>
    /// True during SaveAsync; disables all footer buttons and marks the modal busy.
    /// </summary>
    private bool _saving;
    /// <summary>
    /// True while a file upload or URL download runs; disables both file inputs, the download
    /// button and the footer.
    /// </summary>
    private bool _imageBusy;
    /// <summary>
    /// Shows or hides the URL input row; a successful download closes it.
    /// </summary>
    private bool _urlOpen;
    /// <summary>
    /// Set by the unlock button; it only makes Locked false for this dialog instance, which
    /// re-enables the shop-managed fields.
    /// </summary>
    private bool _omsUnlocked;
    /// <summary>
    /// Set when the stored product changed since the dialog opened; once set, the footer offers the
    /// forced save in place of the normal one.
    /// </summary>
    private bool _conflict;
    /// <summary>
    /// Shown by KmModal; every action that can fail clears it first.
    /// </summary>
    private string? _error;
    /// <summary>
    /// Message under the extra codes: why the camera cannot be used, or that a scan failed.
    /// </summary>
    private string? _scanHint;
    /// <summary>
    /// Extra codes as edited, including blank rows; SaveAsync trims them and drops empty entries.
    /// </summary>
    private List<string> _codes = [];
    /// <summary>
    /// Selected modifier group ids in click order; that order is saved as ModifierGroupIds.
    /// </summary>
    private List<int> _groups = [];
    /// <summary>
    /// Raw text of the URL field, updated when the field changes, not on every keystroke.
    /// </summary>
    private string? _url;
    /// <summary>
    /// Data URI shown in the photo frame; when null, the frame shows initials.
    /// </summary>
    private string? _preview;
    /// <summary>
    /// Stored file name of an image picked in this dialog; linked to the product only after a
    /// successful save.
    /// </summary>
    private string? _newImage;
    /// <summary>
    /// Source address of a downloaded image; null for uploaded files.
    /// </summary>
    private string? _newImageUrl;
    /// <summary>
    /// Set by the remove button; on save the product's image is cleared only if Original had one.
    /// </summary>
    private bool _imageRemoved;

    /// <summary>Towar z shopa (źródło Sellasist lub BaseLinker) — nazwa/cena zarządzane w shopie.</summary>
    private bool IsFromShop => Original?.Origin is PosProductOrigin.Sellasist or PosProductOrigin.BaseLinker;

    /// <summary>Nazwa shopa do komunikatu „towar z …".</summary>
    private string ShopName => Original?.Origin == PosProductOrigin.BaseLinker ? "BaseLinkera" : "Sellasist";

    /// <summary>Zablokowane = zmiany nie przetrwają importu (towar shopa bez lokalnej edycji).</summary>
    private bool Locked => IsFromShop && Original?.LocalOverride != true && !_omsUnlocked;

    /// <summary>
    /// Finds the category matching Input.CategoryId; if there is none, or its colour does not
    /// parse, a fixed hex fallback is used.
    /// </summary>
    private string CategoryColor =>
        PosColors.Parse(Categories.FirstOrDefault(c => c.Id == Input.CategoryId)?.Color) ?? "#5d6d7e";

    /// <summary>
    /// The product's own colour wins over the category's: with Color null and a category colour
    /// that parses, the tile takes the category colour.
    /// </summary>
    private string SwatchColor => PosColors.Parse(Input.Color) ?? CategoryColor;

    /// <summary>Nazwa z poprawek drukarki — podgląd „Na paragonie będzie: …” (null gdy bez zmian).</summary>
    private string? NamePreview
    {
        // Returns the cleaned name only when cleaning changed more than surrounding spaces; an
        // empty cleaned result also yields null, so the note shows the length hint instead.
        get
        {
            var preview = PosNames.Clean(Input.Name);
            return preview.Length > 0 && preview != Input.Name.Trim() ? preview : null;
        }
    }

    /// <summary>
    /// Body and footer are passed as RenderFragments, so they render inside the modal and react to
    /// the same state fields; Busy covers both saving and image work.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<KmModal>(0);
        // A null Input.Id means a product not yet saved, which picks the "new product" title.
        builder.AddComponentParameter(1, "Title", Input.Id is null ? "Nowy towar" : "Edycja towaru");
        builder.AddComponentParameter(2, "TitleId", "pos-product-title");
        builder.AddComponentParameter(3, "Wide", true);
        builder.AddComponentParameter(4, "Busy", _saving || _imageBusy);
        builder.AddComponentParameter(5, "Error", _error);
        // Wraps the parent's callback so that closing goes through this component's event
        // handling.
        builder.AddComponentParameter(6, "OnClose", EventCallback.Factory.Create(this, OnClose));
        builder.AddComponentParameter(7, "ChildContent", (RenderFragment)RenderBody);
        builder.AddComponentParameter(423, "Footer", (RenderFragment)RenderFooter);
        builder.CloseComponent();
    }

    /// <summary>
    /// Sections in order: shop banner, photo and names, price and VAT, category and colour, codes,
    /// modifiers, unit/deposit/packaging, favourite. Sequence numbers are fixed per code position,
    /// and elements inside loops reuse them on each pass; new elements need numbers of their own so
    /// diffing stays correct.
    /// </summary>
    private void RenderBody(RenderTreeBuilder b)
    {
        b.OpenElement(8, "div");
        b.AddAttribute(9, "class", "km-product-form");

        // Shown for any shop-origin product, locked or not, so the manager can see where name and
        // price come from.
        if (IsFromShop)
        {
            b.OpenElement(10, "div");
            b.AddAttribute(11, "class", "info-banner km-oms");
            b.AddAttribute(12, "id", "km-product-oms");
            b.OpenComponent<KmIcon>(13);
            b.AddComponentParameter(14, "Name", "shop");
            b.CloseComponent();
            b.AddMarkupContent(15, "\n");
            b.OpenElement(16, "div");
            b.OpenElement(17, "strong");
            b.AddContent(18, "Towar z ");
            b.AddContent(19, ShopName);
            b.CloseElement();
            // When locked, it offers the unlock button; otherwise it says that local changes
            // survive an import, based on LocalOverride or the unlock in this dialog.
            if (Locked)
            {
                b.AddMarkupContent(20, "<span>Nazwę, cenę, stawkę i kody pobiera sklep — zmienisz je w sklepie.</span>\n");
                b.OpenElement(21, "button");
                b.AddAttribute(22, "type", "button");
                b.AddAttribute(23, "class", "km-link-btn");
                b.AddAttribute(24, "id", "km-product-oms-unlock");
                // Only flips the local flag; the re-render after the event enables the disabled
                // fields.
                b.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _omsUnlocked = true; }));
                b.AddMarkupContent(26, "Zmień w kasie");
                b.CloseElement();
            }
            else
            {
                b.AddMarkupContent(27, "<span>Zmieniony w kasie — pobieranie ze sklepu nie nadpisze nazwy ani ceny.</span>");
            }
            b.CloseElement();
            b.CloseElement();
        }

        // Zdjęcie i nazwy
        b.OpenElement(28, "section");
        b.AddAttribute(29, "class", "km-form-top");
        b.OpenElement(30, "div");
        b.AddAttribute(31, "class", "km-photo");
        b.OpenElement(32, "span");
        b.AddAttribute(33, "class", "km-photo-frame");
        // The frame background is the tile colour, so it shows behind the image or the initials
        // just as on the sale screen.
        b.AddAttribute(34, "style", "--km-thumb-bg: " + SwatchColor);
        if (_preview is not null)
        {
            b.OpenElement(35, "img");
            b.AddAttribute(36, "src", _preview);
            b.AddAttribute(37, "alt", "Zdjęcie towaru");
            b.AddAttribute(38, "id", "km-product-photo");
            b.CloseElement();
        }
        else
        {
            b.OpenElement(39, "span");
            b.AddAttribute(40, "class", "km-thumb-initials");
            // Initials come from the tile name, or from the receipt name while the tile name is
            // blank.
            b.AddContent(41, KmThumb.Initials(string.IsNullOrWhiteSpace(Input.DisplayName) ? Input.Name : Input.DisplayName));
            b.CloseElement();
        }
        if (_imageBusy)
            b.AddMarkupContent(42, "<span class=\"km-photo-busy\">Zapisuję zdjęcie…</span>");
        b.CloseElement();
        b.AddMarkupContent(43, "\n");

        b.OpenElement(44, "div");
        b.AddAttribute(45, "class", "km-photo-actions");

        b.OpenElement(46, "label");
        b.AddAttribute(47, "class", "km-chip-btn");
        b.AddAttribute(48, "title", "Zrób zdjęcie aparatem");
        b.OpenComponent<KmIcon>(49);
        b.AddComponentParameter(50, "Name", "camera");
        b.AddComponentParameter(51, "Size", 18);
        b.CloseComponent();
        b.AddContent(52, " ");
        b.AddMarkupContent(53, "<span>Aparat</span>\n");
        // The camera and file inputs share FromFileAsync; capture="environment" asks mobile
        // browsers for the rear camera.
        b.OpenComponent<InputFile>(54);
        b.AddComponentParameter(55, "class", "km-file-input");
        b.AddComponentParameter(56, "accept", "image/*");
        b.AddComponentParameter(57, "capture", "environment");
        b.AddComponentParameter(58, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, FromFileAsync));
        b.AddComponentParameter(59, "disabled", _imageBusy);
        b.CloseComponent();
        b.CloseElement();
        b.AddMarkupContent(60, "\n");

        b.OpenElement(61, "label");
        b.AddAttribute(62, "class", "km-chip-btn");
        b.AddAttribute(63, "title", "Wybierz plik ze zdjęciem");
        b.OpenComponent<KmIcon>(64);
        b.AddComponentParameter(65, "Name", "image");
        b.AddComponentParameter(66, "Size", 18);
        b.CloseComponent();
        b.AddContent(67, " ");
        b.AddMarkupContent(68, "<span>Plik</span>\n");
        b.OpenComponent<InputFile>(69);
        b.AddComponentParameter(70, "id", "km-product-photo-file");
        b.AddComponentParameter(71, "class", "km-file-input");
        b.AddComponentParameter(72, "accept", "image/*");
        b.AddComponentParameter(73, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, FromFileAsync));
        b.AddComponentParameter(74, "disabled", _imageBusy);
        b.CloseComponent();
        b.CloseElement();
        b.AddMarkupContent(75, "\n");

        b.OpenElement(76, "button");
        b.AddAttribute(77, "type", "button");
        b.AddAttribute(78, "class", "km-chip-btn");
        // Toggles the URL row; the typed address is kept when the row is hidden.
        b.AddAttribute(79, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _urlOpen = !_urlOpen; }));
        b.OpenComponent<KmIcon>(80);
        b.AddComponentParameter(81, "Name", "link");
        b.AddComponentParameter(82, "Size", 18);
        b.CloseComponent();
        b.AddContent(83, " ");
        b.AddMarkupContent(84, "<span>Adres</span>");
        b.CloseElement();

        // Removal is offered only while there is a preview, whether it was loaded from the product
        // or picked now.
        if (_preview is not null)
        {
            b.OpenElement(85, "button");
            b.AddAttribute(86, "type", "button");
            b.AddAttribute(87, "class", "km-chip-btn km-chip-danger");
            b.AddAttribute(88, "id", "km-product-photo-remove");
            b.AddAttribute(89, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RemoveImage));
            b.OpenComponent<KmIcon>(90);
            b.AddComponentParameter(91, "Name", "trash");
            b.AddComponentParameter(92, "Size", 18);
            b.CloseComponent();
            b.AddContent(93, " ");
            b.AddMarkupContent(94, "<span>Usuń</span>");
            b.CloseElement();
        }
        b.CloseElement();

        if (_urlOpen)
        {
            b.OpenElement(95, "div");
            b.AddAttribute(96, "class", "km-inline");
            b.OpenElement(97, "input");
            b.AddAttribute(98, "class", "modern-input");
            b.AddAttribute(99, "id", "km-product-photo-url");
            b.AddAttribute(100, "type", "url");
            b.AddAttribute(101, "placeholder", "https://…/zdjecie.jpg");
            b.AddAttribute(102, "aria-label", "Adres zdjęcia");
            b.AddAttribute(103, "value", BindConverter.FormatValue(_url));
            // Binds on change, so FromUrlAsync sees the text once the field loses focus or the
            // value is committed.
            b.AddAttribute(104, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) => { _url = value; }, _url));
            b.SetUpdatesAttributeName("value");
            b.CloseElement();
            b.AddMarkupContent(105, "\n");
            b.OpenElement(106, "button");
            b.AddAttribute(107, "type", "button");
            b.AddAttribute(108, "class", "modern-btn btn-gradient-primary");
            b.AddAttribute(109, "disabled", _imageBusy);
            b.AddAttribute(110, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, FromUrlAsync));
            b.AddContent(111, "Pobierz");
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();
        b.AddMarkupContent(112, "\n");

        b.OpenElement(113, "div");
        b.AddAttribute(114, "class", "km-form-names");
        b.OpenElement(115, "div");
        b.AddAttribute(116, "class", "form-field");
        b.AddMarkupContent(117, "<label class=\"form-label-modern\" for=\"pos-product-display\">Nazwa na kafelku</label>\n");
        b.OpenElement(118, "input");
        b.AddAttribute(119, "id", "pos-product-display");
        b.AddAttribute(120, "class", "modern-input km-input-lg");
        b.AddAttribute(121, "maxlength", "200");
        // Uses oninput so the receipt name follows each keystroke while _nameTouched is false.
        b.AddAttribute(122, "disabled", Locked);
        b.AddAttribute(123, "placeholder", "np. Latte z mlekiem owsianym");
        b.AddAttribute(124, "value", Input.DisplayName);
        b.AddAttribute(125, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, DisplayChanged));
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(126, "\n");

        b.OpenElement(127, "div");
        b.AddAttribute(128, "class", "form-field");
        b.OpenElement(129, "label");
        b.AddAttribute(130, "class", "form-label-modern");
        b.AddAttribute(131, "for", "pos-product-name");
        b.AddMarkupContent(132, "\nNazwa na paragonie\n");
        b.OpenElement(133, "span");
        // Marks the counter "over" when the receipt name exceeds MaxNameLength; the input's
        // maxlength of 80 is a separate browser limit.
        b.AddAttribute(134, "class", "km-counter " + (Input.Name.Length > MaxNameLength ? "over" : ""));
        b.AddContent(135, Input.Name.Length);
        b.AddContent(136, " / ");
        b.AddContent(137, MaxNameLength);
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(138, "\n");
        b.OpenElement(139, "input");
        b.AddAttribute(140, "id", "pos-product-name");
        b.AddAttribute(141, "class", "modern-input");
        b.AddAttribute(142, "maxlength", "80");
        b.AddAttribute(143, "disabled", Locked);
        b.AddAttribute(144, "value", Input.Name);
        // Any edit here, even clearing the field, marks the name as typed by hand.
        b.AddAttribute(145, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, NameChanged));
        b.CloseElement();
        b.AddMarkupContent(146, "\n");
        b.OpenElement(147, "small");
        b.AddAttribute(148, "class", "km-note");
        // Read once so the branch and the displayed text use the same value.
        var preview = NamePreview;
        if (preview is not null)
        {
            b.AddMarkupContent(149, "Na paragonie będzie: ");
            b.OpenElement(150, "strong");
            b.AddContent(151, preview);
            b.CloseElement();
            b.AddMarkupContent(152, " (drukarka nie przyjmie niektórych znaków).");
        }
        else
        {
            b.AddMarkupContent(153, "Krótko, jak na wydruku — najwyżej ");
            b.AddContent(154, MaxNameLength);
            b.AddMarkupContent(155, " znaków. Zmiana nazwy działa jak nowy towar w drukarce.");
        }
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(156, "\n");

        // Cena i stawka VAT
        b.OpenElement(157, "section");
        b.AddAttribute(158, "class", "km-form-row");
        b.OpenElement(159, "div");
        b.AddAttribute(160, "class", "form-field");
        b.OpenElement(161, "label");
        b.AddAttribute(162, "class", "form-label-modern");
        b.AddAttribute(163, "for", "pos-product-price");
        // A returnable package's price field holds its deposit per unit, so the label changes with
        // IsPackaging.
        b.AddContent(164, Input.IsPackaging ? "Kaucja za sztukę (zł)" : "Cena brutto (zł)");
        b.CloseElement();
        b.AddMarkupContent(165, "\n");
        b.OpenElement(166, "input");
        b.AddAttribute(167, "id", "pos-product-price");
        b.AddAttribute(168, "class", "modern-input km-input-lg km-money");
        b.AddAttribute(169, "inputmode", "decimal");
        b.AddAttribute(170, "disabled", Locked);
        // The placeholder hints that the field may stay empty when the cashier enters the price at
        // sale; an empty price saves as 0.
        b.AddAttribute(171, "placeholder", Input.PriceAtSale ? "wpisywana przy sprzedaży" : "0,00");
        b.AddAttribute(172, "value", BindConverter.FormatValue(_price));
        // Keeps the raw text on each keystroke; parsing happens only in SaveAsync, so "12," stays
        // as typed while the manager edits it.
        b.AddAttribute(173, "oninput", EventCallback.Factory.CreateBinder(this, (string? value) => { _price = value ?? ""; }, _price));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        // Hidden for packaging because PackagingChanged turns price-at-sale off.
        if (!Input.IsPackaging)
        {
            b.OpenElement(174, "label");
            b.AddAttribute(175, "class", "km-check");
            b.OpenElement(176, "input");
            b.AddAttribute(177, "type", "checkbox");
            b.AddAttribute(178, "id", "km-product-price-at-sale");
            b.AddAttribute(179, "disabled", Locked);
            b.AddAttribute(180, "checked", BindConverter.FormatValue(Input.PriceAtSale));
            b.AddAttribute(181, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => { Input.PriceAtSale = value; }, Input.PriceAtSale));
            b.SetUpdatesAttributeName("checked");
            b.CloseElement();
            b.AddMarkupContent(182, "\n");
            b.AddMarkupContent(183, "<span>Cenę wpisuje kasjer przy sprzedaży (np. ciasto na wagę, usługa)</span>");
            b.CloseElement();
        }
        b.CloseElement();

        if (!Input.IsPackaging)
        {
            b.OpenElement(184, "div");
            b.AddAttribute(185, "class", "form-field");
            b.AddMarkupContent(186, "<span class=\"form-label-modern\">Stawka VAT</span>\n");
            b.OpenElement(187, "div");
            b.AddAttribute(188, "class", "km-segmented");
            b.AddAttribute(189, "role", "radiogroup");
            b.AddAttribute(190, "aria-label", "Stawka VAT");
            // One button per rate; each click lambda captures its own rate from that iteration.
            foreach (var (rate, label) in PosCartCalculator.Rates)
            {
                b.OpenElement(191, "button");
                b.AddAttribute(192, "type", "button");
                b.AddAttribute(193, "role", "radio");
                b.AddAttribute(194, "aria-checked", Input.TaxRate == rate ? "true" : "false");
                b.AddAttribute(195, "disabled", Locked);
                b.AddAttribute(196, "class", "km-segment " + (Input.TaxRate == rate ? "active" : ""));
                b.AddAttribute(197, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { Input.TaxRate = rate; }));
                b.AddContent(198, label);
                b.CloseElement();
            }
            b.CloseElement();
            // Shown only for products already saved, since only those can have been sold today.
            if (Input.Id is not null)
                b.AddMarkupContent(199, "<small class=\"km-note\">Stawki nie zmienisz, jeśli towar był dziś sprzedany z inną — drukarka pozwoli po raporcie dobowym.</small>");
            b.CloseElement();
        }
        b.CloseElement();
        b.AddMarkupContent(200, "\n");

        // Kategoria i kolor
        b.OpenElement(201, "section");
        b.AddAttribute(202, "class", "km-form-row");
        b.OpenElement(203, "div");
        b.AddAttribute(204, "class", "form-field");
        b.AddMarkupContent(205, "<label class=\"form-label-modern\" for=\"km-product-category\">Kategoria</label>\n");
        b.OpenElement(206, "select");
        b.AddAttribute(207, "id", "km-product-category");
        b.AddAttribute(208, "class", "modern-input");
        // An empty value selects the "no category" option; CategoryChanged turns that empty value
        // back into null.
        b.AddAttribute(209, "value", Input.CategoryId?.ToString() ?? "");
        b.AddAttribute(210, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, CategoryChanged));
        b.OpenElement(211, "option");
        b.AddAttribute(212, "value");
        b.AddContent(213, "Bez kategorii");
        b.CloseElement();
        foreach (var category in Categories)
        {
            b.OpenElement(214, "option");
            b.AddAttribute(215, "value", category.Id);
            b.AddContent(216, category.Name);
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(217, "\n");

        b.OpenElement(218, "div");
        b.AddAttribute(219, "class", "form-field");
        b.AddMarkupContent(220, "<span class=\"form-label-modern\" id=\"km-product-color-label\">Kolor kafelka</span>\n");
        b.OpenElement(221, "div");
        b.AddAttribute(222, "class", "km-swatches");
        b.AddAttribute(223, "role", "radiogroup");
        b.AddAttribute(224, "aria-labelledby", "km-product-color-label");
        b.OpenElement(225, "button");
        b.AddAttribute(226, "type", "button");
        b.AddAttribute(227, "role", "radio");
        // The automatic swatch is active whenever no colour of its own is set, and it previews the
        // current category colour.
        b.AddAttribute(228, "aria-checked", Input.Color is null ? "true" : "false");
        b.AddAttribute(229, "class", "km-swatch km-swatch-auto " + (Input.Color is null ? "active" : ""));
        b.AddAttribute(230, "style", "--km-swatch: " + CategoryColor);
        b.AddAttribute(231, "title", "Jak kategoria");
        b.AddAttribute(232, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { Input.Color = null; }));
        b.AddMarkupContent(233, "<span>auto</span>");
        b.CloseElement();
        // A swatch is active only when Input.Color equals its hex string exactly.
        foreach (var (hex, colorName) in KmColors.Palette)
        {
            b.OpenElement(234, "button");
            b.AddAttribute(235, "type", "button");
            b.AddAttribute(236, "role", "radio");
            b.AddAttribute(237, "aria-checked", Input.Color == hex ? "true" : "false");
            b.AddAttribute(238, "aria-label", "Kolor " + colorName);
            b.AddAttribute(239, "class", "km-swatch " + (Input.Color == hex ? "active" : ""));
            b.AddAttribute(240, "style", "--km-swatch: " + hex);
            b.AddAttribute(241, "title", colorName);
            b.AddAttribute(242, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { Input.Color = hex; }));
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(243, "\n");

        // Kody kreskowe
        b.OpenElement(244, "details");
        b.AddAttribute(245, "class", "km-more");
        // Open for a new product or when extra codes or an EAN are present, so existing codes are
        // not hidden in a closed section.
        b.AddAttribute(246, "open", Input.Id is null || _codes.Count > 0 || !string.IsNullOrEmpty(Input.Ean));
        b.AddMarkupContent(247, "<summary>Kody kreskowe</summary>\n");
        b.OpenElement(248, "div");
        b.AddAttribute(249, "class", "km-form-row");
        b.OpenElement(250, "div");
        b.AddAttribute(251, "class", "form-field");
        b.AddMarkupContent(252, "<label class=\"form-label-modern\" for=\"pos-product-ean\">Kod kreskowy (EAN)</label>\n");
        b.OpenElement(253, "div");
        b.AddAttribute(254, "class", "km-inline");
        b.OpenElement(255, "input");
        b.AddAttribute(256, "id", "pos-product-ean");
        b.AddAttribute(257, "class", "modern-input");
        b.AddAttribute(258, "inputmode", "numeric");
        b.AddAttribute(259, "maxlength", "20");
        b.AddAttribute(260, "disabled", Locked);
        b.AddAttribute(261, "value", BindConverter.FormatValue(Input.Ean));
        // Binds on change; a camera scan writes Input.Ean directly and the re-render updates the
        // field.
        b.AddAttribute(262, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) => { Input.Ean = value; }, Input.Ean));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.AddMarkupContent(263, "\n");
        b.OpenElement(264, "button");
        b.AddAttribute(265, "type", "button");
        b.AddAttribute(266, "class", "km-icon-btn");
        b.AddAttribute(267, "id", "km-product-ean-scan");
        b.AddAttribute(268, "title", "Zeskanuj kod");
        b.AddAttribute(269, "aria-label", "Zeskanuj kod");
        b.AddAttribute(270, "disabled", Locked);
        // Index -1 sends the scanned code to the EAN field, not to an extra code row.
        b.AddAttribute(271, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ScanAsync(-1)));
        b.OpenComponent<KmIcon>(272);
        b.AddComponentParameter(273, "Name", "scan");
        b.CloseComponent();
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(274, "\n");

        b.OpenElement(275, "div");
        b.AddAttribute(276, "class", "form-field");
        b.AddMarkupContent(277, "<label class=\"form-label-modern\" for=\"pos-product-sku\">Kod własny / indeks</label>\n");
        b.OpenElement(278, "input");
        b.AddAttribute(279, "id", "pos-product-sku");
        b.AddAttribute(280, "class", "modern-input");
        b.AddAttribute(281, "maxlength", "50");
        b.AddAttribute(282, "disabled", Locked);
        b.AddAttribute(283, "value", BindConverter.FormatValue(Input.Sku));
        b.AddAttribute(284, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) => { Input.Sku = value; }, Input.Sku));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(285, "\n");

        b.OpenElement(286, "div");
        b.AddAttribute(287, "class", "form-field");
        b.AddMarkupContent(288, "<span class=\"form-label-modern\">Dodatkowe kody (inne opakowania, kody dostawcy)</span>");
        for (var i = 0; i < _codes.Count; i++)
        {
            // Copies the loop counter so each handler keeps its own row; capturing i itself would
            // leave every handler with the final count.
            var index = i;
            b.OpenElement(289, "div");
            b.AddAttribute(290, "class", "km-inline km-code-row");
            b.OpenElement(291, "input");
            b.AddAttribute(292, "class", "modern-input km-extra-code");
            b.AddAttribute(293, "inputmode", "numeric");
            b.AddAttribute(294, "maxlength", "50");
            b.AddAttribute(295, "aria-label", "Kod dodatkowy " + (index + 1));
            b.AddAttribute(296, "disabled", Locked);
            b.AddAttribute(297, "value", _codes[index]);
            // Writes the edited text into the list slot for this row; a null value becomes an
            // empty string.
            b.AddAttribute(298, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => { _codes[index] = e.Value?.ToString() ?? string.Empty; }));
            b.CloseElement();
            b.AddMarkupContent(299, "\n");
            b.OpenElement(300, "button");
            b.AddAttribute(301, "type", "button");
            b.AddAttribute(302, "class", "km-icon-btn");
            b.AddAttribute(303, "title", "Zeskanuj kod");
            b.AddAttribute(304, "aria-label", "Zeskanuj kod dodatkowy " + (index + 1));
            b.AddAttribute(305, "disabled", Locked);
            b.AddAttribute(306, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ScanAsync(index)));
            b.OpenComponent<KmIcon>(307);
            b.AddComponentParameter(308, "Name", "scan");
            b.CloseComponent();
            b.CloseElement();
            b.AddMarkupContent(309, "\n");
            b.OpenElement(310, "button");
            b.AddAttribute(311, "type", "button");
            b.AddAttribute(312, "class", "km-icon-btn km-danger");
            b.AddAttribute(313, "title", "Usuń kod");
            b.AddAttribute(314, "aria-label", "Usuń kod dodatkowy " + (index + 1));
            b.AddAttribute(315, "disabled", Locked);
            // RemoveAt shifts later rows down; the re-render rebuilds the handlers with the new
            // indexes.
            b.AddAttribute(316, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _codes.RemoveAt(index); }));
            b.OpenComponent<KmIcon>(317);
            b.AddComponentParameter(318, "Name", "trash");
            b.CloseComponent();
            b.CloseElement();
            b.CloseElement();
        }
        b.OpenElement(319, "button");
        b.AddAttribute(320, "type", "button");
        b.AddAttribute(321, "class", "km-link-btn");
        b.AddAttribute(322, "id", "km-product-code-add");
        b.AddAttribute(323, "disabled", Locked);
        // Adds a blank row for typing or scanning; blank rows are dropped when saving.
        b.AddAttribute(324, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _codes.Add(string.Empty); }));
        b.AddContent(325, "+ Dodaj kod");
        b.CloseElement();
        if (_scanHint is not null)
        {
            b.OpenElement(326, "small");
            b.AddAttribute(327, "class", "km-note");
            b.AddContent(328, _scanHint);
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();

        // Dodatki
        if (!Input.IsPackaging && Groups.Count > 0)
        {
            b.OpenElement(329, "details");
            b.AddAttribute(330, "class", "km-more");
            b.AddAttribute(331, "open", _groups.Count > 0);
            b.OpenElement(332, "summary");
            b.AddContent(333, "Dodatki ");
            b.AddContent(334, _groups.Count > 0 ? $"({_groups.Count})" : "");
            b.CloseElement();
            b.AddMarkupContent(335, "\n");
            b.AddMarkupContent(336, "<p class=\"km-note\">Kasjer wybierze je po dotknięciu kafelka. Kolejność zaznaczania = kolejność w oknie dodatków.</p>\n");
            b.OpenElement(337, "div");
            b.AddAttribute(338, "class", "km-pill-list");
            foreach (var group in Groups)
            {
                // Checked for each group to set the pill state and the check icon.
                var selected = _groups.Contains(group.Id);
                b.OpenElement(339, "button");
                b.AddAttribute(340, "type", "button");
                b.AddAttribute(341, "role", "checkbox");
                b.AddAttribute(342, "aria-checked", selected ? "true" : "false");
                b.AddAttribute(343, "class", "km-pill " + (selected ? "active" : ""));
                // Captures this iteration's group id; repeated clicks alternate between adding and
                // removing it.
                b.AddAttribute(344, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleGroup(group.Id)));
                if (selected)
                {
                    b.OpenComponent<KmIcon>(345);
                    b.AddComponentParameter(346, "Name", "check");
                    b.AddComponentParameter(347, "Size", 16);
                    b.CloseComponent();
                }
                b.AddContent(348, group.Name);
                b.AddMarkupContent(349, "\n");
                b.OpenElement(350, "small");
                b.AddContent(351, group.Required ? "wymagany" : "opcjonalny");
                b.CloseElement();
                b.CloseElement();
            }
            b.CloseElement();
            b.CloseElement();
        }

        // Jednostka i kaucja
        b.OpenElement(352, "details");
        b.AddAttribute(353, "class", "km-more");
        // Open when any value differs from the plain default: packaging, a deposit, a unit other
        // than "szt." or fractional quantities.
        b.AddAttribute(354, "open", Input.IsPackaging || Input.DepositProductId is not null || Input.Unit != "szt." || Input.AllowFractionalQuantity);
        b.AddMarkupContent(355, "<summary>Jednostka i kaucja</summary>\n");
        b.OpenElement(356, "div");
        b.AddAttribute(357, "class", "km-form-row");
        b.OpenElement(358, "div");
        b.AddAttribute(359, "class", "form-field");
        b.AddMarkupContent(360, "<label class=\"form-label-modern\" for=\"pos-product-unit\">Jednostka</label>\n");
        b.OpenElement(361, "select");
        b.AddAttribute(362, "id", "pos-product-unit");
        b.AddAttribute(363, "class", "modern-input");
        b.AddAttribute(364, "value", Input.Unit);
        b.AddAttribute(365, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, UnitChanged));
        // Options come from the catalog's unit list; Input.Unit picks the selected option by
        // value.
        foreach (var unit in PosCatalogService.Units)
        {
            b.OpenElement(366, "option");
            b.AddAttribute(367, "value", unit);
            b.AddContent(368, unit);
            b.CloseElement();
        }
        b.CloseElement();
        if (!Input.IsPackaging)
        {
            b.OpenElement(369, "label");
            b.AddAttribute(370, "class", "km-check");
            b.OpenElement(371, "input");
            b.AddAttribute(372, "type", "checkbox");
            b.AddAttribute(373, "checked", BindConverter.FormatValue(Input.AllowFractionalQuantity));
            b.AddAttribute(374, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => { Input.AllowFractionalQuantity = value; }, Input.AllowFractionalQuantity));
            b.SetUpdatesAttributeName("checked");
            b.CloseElement();
            b.AddMarkupContent(375, "\n");
            b.AddMarkupContent(376, "<span>Ilość z przecinkiem (np. 1,5 kg)</span>");
            b.CloseElement();
        }
        b.CloseElement();

        if (!Input.IsPackaging)
        {
            b.OpenElement(377, "div");
            b.AddAttribute(378, "class", "form-field");
            b.AddMarkupContent(379, "<label class=\"form-label-modern\" for=\"km-product-deposit\">Doliczaj kaucję</label>\n");
            b.OpenElement(380, "select");
            b.AddAttribute(381, "id", "km-product-deposit");
            b.AddAttribute(382, "class", "modern-input");
            b.AddAttribute(383, "value", Input.DepositProductId?.ToString() ?? "");
            b.AddAttribute(384, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, DepositChanged));
            b.OpenElement(385, "option");
            b.AddAttribute(386, "value");
            b.AddContent(387, "Bez kaucji");
            b.CloseElement();
            // Leaves out the product itself so it cannot be its own deposit; for a new product
            // Input.Id is null and nothing is left out.
            foreach (var packaging in Packaging.Where(p => p.Id != Input.Id))
            {
                b.OpenElement(388, "option");
                b.AddAttribute(389, "value", packaging.Id);
                b.AddContent(390, packaging.Name);
                b.AddContent(391, " (");
                b.AddContent(392, PosFormat.Money(packaging.PriceBrutto));
                b.AddContent(393, ")");
                b.CloseElement();
            }
            b.CloseElement();
            b.AddMarkupContent(394, "\n");
            b.OpenElement(395, "small");
            b.AddAttribute(396, "class", "km-note");
            // With no packaging products defined, the note explains what to create first.
            b.AddContent(397, Packaging.Count == 0
                ? "Najpierw dodaj opakowanie zwrotne (np. „Butelka zwrotna”) jako towar."
                : "Np. woda + butelka zwrotna — kaucja dojdzie do paragonu sama.");
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();
        b.AddMarkupContent(398, "\n");

        b.OpenElement(399, "label");
        b.AddAttribute(400, "class", "km-check");
        b.OpenElement(401, "input");
        b.AddAttribute(402, "type", "checkbox");
        b.AddAttribute(403, "id", "km-product-packaging");
        // Uses a plain checked attribute and its own handler, not a binder, because enabling
        // packaging also resets several other fields.
        b.AddAttribute(404, "checked", Input.IsPackaging);
        b.AddAttribute(405, "disabled", Locked);
        b.AddAttribute(406, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, PackagingChanged));
        b.CloseElement();
        b.AddMarkupContent(407, "\n");
        b.AddMarkupContent(408, "<span>To jest opakowanie zwrotne (kaucja) — osobna część paragonu</span>");
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(409, "\n");

        // Ulubiony
        b.OpenElement(410, "label");
        b.AddAttribute(411, "class", "km-check km-check-strong");
        b.OpenElement(412, "input");
        b.AddAttribute(413, "type", "checkbox");
        b.AddAttribute(414, "id", "km-product-favorite");
        b.AddAttribute(415, "checked", BindConverter.FormatValue(Input.IsFavorite));
        // The favourite flag is not tied to Locked, so a locked shop product can still be marked.
        b.AddAttribute(416, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => { Input.IsFavorite = value; }, Input.IsFavorite));
        b.SetUpdatesAttributeName("checked");
        b.CloseElement();
        b.AddMarkupContent(417, "\n");
        b.OpenElement(418, "span");
        b.OpenComponent<KmIcon>(419);
        b.AddComponentParameter(420, "Name", "star");
        b.AddComponentParameter(421, "Size", 18);
        b.CloseComponent();
        b.AddMarkupContent(422, " Ulubiony — kafelek w „Ulubionych” na ekranie sprzedaży");
        b.CloseElement();
        b.CloseElement();

        b.CloseElement();
    }

    /// <summary>
    /// While saving or during image work, every footer button is disabled.
    /// </summary>
    private void RenderFooter(RenderTreeBuilder b)
    {
        if (Original is not null && OnArchive.HasDelegate)
        {
            b.OpenElement(424, "button");
            b.AddAttribute(425, "type", "button");
            b.AddAttribute(426, "id", "km-product-archive");
            b.AddAttribute(427, "class", "modern-btn btn-gradient-secondary km-footer-left");
            b.AddAttribute(428, "disabled", _saving || _imageBusy);
            b.AddAttribute(429, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnArchive.InvokeAsync(Original)));
            // The label depends on Original's archived state, not on any change made in the form.
            b.AddContent(430, Original.IsArchived ? "Przywróć z archiwum" : "Archiwizuj");
            b.CloseElement();
        }

        b.OpenElement(431, "button");
        b.AddAttribute(432, "type", "button");
        b.AddAttribute(433, "class", "modern-btn btn-gradient-secondary");
        b.AddAttribute(434, "disabled", _saving || _imageBusy);
        b.AddAttribute(435, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
        b.AddContent(436, "Anuluj");
        b.CloseElement();

        // After a conflict, the forced save replaces the normal one and calls SaveAsync(true),
        // which skips the timestamp check.
        if (_conflict)
        {
            b.OpenElement(437, "button");
            b.AddAttribute(438, "type", "button");
            b.AddAttribute(439, "id", "km-product-save-anyway");
            b.AddAttribute(440, "class", "modern-btn btn-gradient-warning");
            b.AddAttribute(441, "disabled", _saving || _imageBusy);
            b.AddAttribute(442, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SaveAsync(true)));
            b.AddContent(443, "Zapisz mimo to");
            b.CloseElement();
        }
        else
        {
            b.OpenElement(444, "button");
            b.AddAttribute(445, "type", "button");
            b.AddAttribute(446, "id", "pos-product-save");
            b.AddAttribute(447, "class", "modern-btn btn-gradient-success");
            b.AddAttribute(448, "disabled", _saving || _imageBusy);
            b.AddAttribute(449, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SaveAsync(false)));
            b.AddContent(450, _saving ? "Zapisuję…" : "Zapisz");
            b.CloseElement();
        }
    }

    /// <summary>
    /// Loads the preview of the stored image each time parameters are set; a null result leaves
    /// _preview as it is.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        var uri = await Images.GetDataUriAsync(Input.ImagePath!, _cts.Token);
        if (uri is not null && _preview != uri) _preview = uri;
    }

    /// <summary>
    /// Keeps the receipt name in step with the tile name until the receipt name is edited by hand.
    /// </summary>
    private void DisplayChanged(ChangeEventArgs e)
    {
        Input.DisplayName = e.Value?.ToString() ?? "";
        if (_nameTouched) return;
        // Nazwa na paragonie podąża za nazwą na kafelku, dopóki nie poprawiono jej ręcznie.
        var truncated = PosNames.Clean(Input.DisplayName);
        // Example: with MaxNameLength 20 and a cleaned name of 25 characters, the first 20 are
        // kept and trailing spaces trimmed, so the result may be shorter than 20.
        Input.Name = truncated.Length > MaxNameLength ? truncated[..MaxNameLength].TrimEnd() : truncated;
    }

    private void NameChanged(ChangeEventArgs e)
    {
        Input.Name = e.Value?.ToString() ?? "";
        // Set even if the typed text matches the automatic value, so later tile edits no longer
        // change it.
        _nameTouched = true;
    }

    /// <summary>
    /// The "no category" option has an empty value, which fails TryParse and gives null.
    /// </summary>
    private void CategoryChanged(ChangeEventArgs e) =>
        Input.CategoryId = int.TryParse(e.Value?.ToString(), out var value) ? value : null;

    /// <summary>
    /// Same as for categories: the empty "no deposit" option gives null.
    /// </summary>
    private void DepositChanged(ChangeEventArgs e) =>
        Input.DepositProductId = int.TryParse(e.Value?.ToString(), out var value) ? value : null;

    /// <summary>
    /// Domyślna ułamkowość wg jednostki; kierownik może ją zmienić ręcznie.
    /// Opakowaniu zwrotnemu ułamkowość nie jest ustawiana.
    /// </summary>
    private void UnitChanged(ChangeEventArgs e)
    {
        // A null value falls back to "szt.".
        Input.Unit = e.Value?.ToString() ?? "szt.";
        if (!Input.IsPackaging)
            Input.AllowFractionalQuantity = PosCatalogService.DefaultFractional(Input.Unit);
    }

    /// <summary>
    /// Opakowanie zwrotne jest osobną częścią paragonu: przy włączeniu wyłączane są ułamkowość,
    /// cena przy sprzedaży i kaucja, a stawka VAT wraca do 23%.
    /// </summary>
    private void PackagingChanged(ChangeEventArgs e)
    {
        // The checkbox sends a boolean; any other value counts as unchecked.
        Input.IsPackaging = e.Value is true;
        // Turning packaging off restores nothing: the cleared price-at-sale, fraction, deposit and
        // rate stay as they are.
        if (!Input.IsPackaging) return;

        Input.AllowFractionalQuantity = false;
        Input.PriceAtSale = false;
        Input.DepositProductId = null;
        Input.TaxRate = 23m;
    }

    /// <summary>
    /// Remove returns false when the id is absent, so the id is appended; this keeps the click
    /// order.
    /// </summary>
    private void ToggleGroup(int id)
    {
        if (!_groups.Remove(id)) _groups.Add(id);
    }

    /// <summary>
    /// Puts the picked file into the image store and shows it; nothing touches the product until a
    /// save.
    /// </summary>
    private async Task FromFileAsync(InputFileChangeEventArgs e)
    {
        _error = null;
        _imageBusy = true;
        try
        {
            // The limit is 5 × 1024 × 1024 = 5,242,880 bytes; a larger file makes the read throw
            // IOException, which is reported as too large.
            await using var stream = e.File.OpenReadStream(5L * 1024 * 1024, _cts.Token);
            await UseImageAsync(await Images.SaveAsync(stream, _cts.Token), null);
        }
        catch (IOException)
        {
            _error = "Zdjęcie jest za duże (najwyżej 5 MB).";
        }
        catch (OperationCanceledException) { }
        finally { _imageBusy = false; }
    }

    /// <summary>
    /// Downloads the typed address into the image store; a blank address only sets an error and
    /// starts nothing.
    /// </summary>
    private async Task FromUrlAsync()
    {
        _error = null;
        if (string.IsNullOrWhiteSpace(_url)) { _error = "Wklej adres zdjęcia (zaczyna się od https://)."; return; }

        _imageBusy = true;
        try
        {
            // The address is trimmed here and again when passed on as the source, so both get the
            // same value.
            var result = await Images.DownloadAsync(_url.Trim(), _cts.Token);
            await UseImageAsync(result, _url.Trim());
            // The row stays open on failure, so the address can be corrected and tried again.
            if (result.Ok) _urlOpen = false;
        }
        catch (OperationCanceledException) { }
        finally { _imageBusy = false; }
    }

    /// <summary>
    /// Shared by file and URL paths: a failed result only sets the error and keeps any earlier
    /// pending image.
    /// </summary>
    private async Task UseImageAsync(PosImageResult result, string? sourceUrl)
    {
        if (!result.Ok) { _error = result.Error; return; }
        _newImage = result.FileName;
        _newImageUrl = sourceUrl;
        // A new image cancels an earlier removal in this dialog.
        _imageRemoved = false;
        // The preview is read back from the store, so it shows the stored copy.
        _preview = await Images.GetDataUriAsync(result.FileName!, _cts.Token);
    }

    /// <summary>
    /// Only marks the removal; the stored product image is cleared in SaveAsync after the catalog
    /// save.
    /// </summary>
    private void RemoveImage()
    {
        _preview = null;
        _newImage = null;
        _newImageUrl = null;
        _imageRemoved = true;
    }

    /// <summary>
    /// Kod kreskowy z aparatu: <paramref name="index"/> &lt; 0 to pole EAN, inaczej kod dodatkowy
    /// o tym numerze. Bez aparatu pole zostaje do ręcznego wpisania albo zeskanowania czytnikiem.
    /// </summary>
    private async Task ScanAsync(int index)
    {
        // Clears any earlier hint so a successful scan leaves none.
        _scanHint = null;
        if (!Scanner.CameraAvailable)
        {
            // The scanner's own hint wins; the fixed text is used when it gives none.
            _scanHint = Scanner.CameraUnavailableHint
                        ?? "Aparat jest niedostępny — wpisz kod albo zeskanuj go czytnikiem w polu kodu.";
            return;
        }

        try
        {
            var scan = await Scanner.ScanOnceAsync(ScanFormats.Retail, _cts.Token);
            // A null result leaves every field unchanged.
            if (scan is null) return;
            // The bounds check skips a row removed while the scan was running.
            if (index < 0) Input.Ean = scan.Code;
            else if (index < _codes.Count) _codes[index] = scan.Code;
        }
        catch (OperationCanceledException) { }
        catch (Exception e)
        {
            // Any other failure is logged and turned into a hint; the dialog stays usable.
            Log.LogWarning(e, "Kasa|Skanowanie kodu towaru nie powiodło się");
            _scanHint = "Nie udało się zeskanować — wpisz kod ręcznie.";
        }
    }

    /// <summary>
    /// Validates the price, copies local lists into Input, checks for edits made elsewhere, saves,
    /// then applies image changes and raises OnSaved.
    /// </summary>
    private async Task SaveAsync(bool force)
    {
        _error = null;
        // Example: blank text saves as 0, while text that does not parse stops here with an error
        // before anything is written.
        if (!PosFormat.TryParse(_price, out var price))
        {
            if (!string.IsNullOrWhiteSpace(_price)) { _error = "Cenę podaj w złotych, np. 12,50."; return; }
            price = 0;
        }
        Input.PriceBrutto = price;

        // Example: [" 590 ", "", "  "] becomes ["590"].
        Input.ExtraCodes = _codes.Select(c => c.Trim()).Where(c => c.Length > 0).ToList();
        // A returnable package never carries modifier groups, whatever was selected before.
        Input.ModifierGroupIds = Input.IsPackaging ? [] : [.. _groups];

        _saving = true;
        try
        {
            // Runs only for existing products on a normal save; it compares UpdatedAt timestamps
            // from when the dialog opened with the stored product.
            if (Original is not null && !force)
            {
                var current = await Catalog.GetAsync(Original.Id, _cts.Token);
                // A product gone from the catalog stops the save with a message; the dialog
                // remains open.
                if (current is null)
                {
                    _error = "Tego towaru już nie ma w katalogu (np. cofnięto import na innym stanowisku). Zamknij okno.";
                    return;
                }
                // On a mismatch, the message shows the stored name and price so the manager can
                // choose between the two versions.
                if (current.UpdatedAt != Original.UpdatedAt)
                {
                    _conflict = true;
                    _error = $"Ktoś zmienił ten towar na innym stanowisku, gdy było otwarte to okno (teraz: {current.DisplayName}, {PosFormat.Money(current.PriceBrutto)}). „Zapisz mimo to” zastąpi tamte zmiany Twoimi, „Anuluj” zostawi tamte.";
                    return;
                }
            }

            // MaxNameLength is passed so the catalog checks the same limit as the counter; a
            // failed outcome shows its error and stops.
            var outcome = await Catalog.SaveAsync(Input, MaxNameLength, _cts.Token);
            if (!outcome.Ok) { _error = outcome.Error; return; }
            var product = outcome.Product!;

            // Image changes come after the catalog save, so a new product already has its id.
            if (_imageRemoved)
            {
                // Removal calls the store only when the original had an image; for a new product
                // it does nothing.
                if (Original?.ImagePath is not null)
                    await Images.SetProductImageAsync(product.Id, null, null, _cts.Token);
            }
            else if (_newImage is not null)
                await Images.SetProductImageAsync(product.Id, _newImage, _newImageUrl, _cts.Token);

            // Raised only after both the catalog save and the image step have succeeded.
            await OnSaved.InvokeAsync(product);
        }
        catch (OperationCanceledException) { }
        catch (Exception e)
        {
            // Unexpected errors are logged with the receipt name and shown with the exception
            // message.
            Log.LogWarning(e, "Kasa|Nie zapisano towaru {Name}", Input.Name);
            _error = "Nie udało się zapisać towaru: " + e.Message;
        }
        finally { _saving = false; }
    }

    /// <summary>
    /// Cancels pending image, scan and save calls before disposing the token source.
    /// </summary>
    public void Dispose()
    {
        _cts.Cancel();
        _cts.Dispose();
    }
}
