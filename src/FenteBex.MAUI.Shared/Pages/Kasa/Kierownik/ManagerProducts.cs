/*
 * Renders the till's product catalogue for the manager as a hand-built Blazor component, drawn
 * both as a table and as cards and narrowed by a view tab and a search box. Data flows one way.
 * LoadAsync fills _items, _categories and _groups from the injected services, the Filtered
 * property derives the visible rows from _items, _view, _filter and _showArchived, and
 * BuildRenderTree draws them. Each successful write (reorder, favourite, archive, save from the
 * edit modal) goes to a service and is followed by LoadAsync, so the screen redraws from reloaded
 * data rather than from patched local state. While _editing is non-null the ManagerProductModal is
 * shown, and its callbacks clear it. One CancellationTokenSource covers the service calls and is
 * cancelled in Dispose; LoadAsync and the write handlers swallow the resulting
 * OperationCanceledException.
 */
using FenteBex.MAUI.Shared.Components.KasaManager;
using FenteBex.MAUI.Shared.Data;
using FenteBex.MAUI.Shared.FiscalHelper;
using FenteBex.MAUI.Shared.Layout;
using FenteBex.MAUI.Shared.Services.Pos;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace FenteBex.MAUI.Shared.Pages.Kasa.Kierownik;

[Route("/kasa/kierownik/towary")]
[Layout(typeof(KasaManagerLayout))]
public class ManagerProducts : ComponentBase, IDisposable
{
    /// <summary>
    /// Four services are used. SettingsResolver is read once to size names. Modifiers and
    /// CategoryService only feed lists into the modal and the tabs. Catalog takes every product
    /// read and write.
    /// </summary>
    [Inject] private FiscalSettingsResolver SettingsResolver { get; set; } = default!;
    [Inject] private PosModifierService Modifiers { get; set; } = default!;
    [Inject] private PosCategoryService CategoryService { get; set; } = default!;
    [Inject] private PosCatalogService Catalog { get; set; } = default!;

    // Silosy jak na rejestrze: „Wszystkie”, „Ulubione”, „Bez kategorii”, potem konkretne.
    private const int AllView = 0;
    /// <summary>
    /// The view ids share one int with category ids. The sentinels are zero or negative, so any
    /// positive _view is read as a category id, both in Filtered and in CanArrange.
    /// </summary>
    private const int FavView = -1;
    private const int NoCategoryView = -2;

    /// <summary>
    /// One token for the component's whole lifetime, passed to every service call. It is cancelled
    /// only in Dispose.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    /// <summary>
    /// Replaced wholesale by LoadAsync. Whether archived products are in it depends on
    /// _showArchived at the moment of the load.
    /// </summary>
    private List<PosProduct> _items = new();
    private List<PosCategory> _categories = new();
    private List<PosModifierGroup> _groups = new();
    /// <summary>
    /// Starts true so the first render shows the loading text. LoadAsync sets it to false in
    /// finally and never back to true, so later reloads keep the old rows visible.
    /// </summary>
    private bool _loading = true;
    private string _filter = "";
    private bool _showArchived;
    /// <summary>
    /// AllView at start. LoadAsync falls back to AllView when the selected category is no longer
    /// among the loaded categories.
    /// </summary>
    private int _view;
    /// <summary>
    /// The user's wish to arrange. The arrange UI is shown only when this and CanArrange are both
    /// true, so the flag can survive a filter or archive toggle and come back when those are
    /// cleared.
    /// </summary>
    private bool _arrange;
    /// <summary>
    /// True while a write is in flight. It disables the arrows, the stars and the archive buttons
    /// so a second write cannot start against a list that is about to be reloaded. The Edit buttons
    /// are not disabled.
    /// </summary>
    private bool _busy;

    // Szacunkowa granica paragonu; nigdy nie ma wpływu na to, co zapisujemy.
    // Ta sama logika co w sprzedaży, dlatego nazwy nie ucinają się „po cichu”
    // zależnie od tego, z którego ekranu wchodzi się do edycji.
    private int _maxName = PosNames.MaxNameLength;

    /// <summary>
    /// Non-null means the edit modal is open. _original is null for a new product and holds the
    /// freshly fetched product when editing an existing one.
    /// </summary>
    private PosProductInput? _editing;
    private PosProduct? _original;
    /// <summary>
    /// Assigned by the reference capture at the end of BuildRenderTree. The methods that call Show
    /// run from UI events, after the first render.
    /// </summary>
    private KmToast _toast = default!;

    // Układanie kafelków zmienia wspólną kolejność na ekranie sprzedaży,
    // dlatego pracuje tylko w widokach adresujących konkretną półkę:
    // „Ulubione” i poszczególne kategorie. „Wszystkie” (bez filtra) to
    // zbiorczy przegląd, w którym każdy kafelek ma dwie kolejności; żadna z nich
    // nie jest „swoją”.
    private bool CanArrange => (_view == FavView || _view > AllView)
        && string.IsNullOrWhiteSpace(_filter) && !_showArchived;

    /// <summary>
    /// Builds a new list on every read. BuildRenderTree reads it once per render as rows, and
    /// MoveAsync reads it again so that it reorders exactly what the arrows were drawn against.
    /// </summary>
    private List<PosProduct> Filtered
    {
        get
        {
            var query = _items as IEnumerable<PosProduct>;

            // Only the Favourites and category views impose an order. "Bez kategorii" and AllView
            // keep the order the catalogue returned. In a category view OrderBy(IsArchived) puts
            // false before true, so active products come first, then by SortOrder, then by title
            // ignoring case in the current culture.
            query = _view switch
            {
                NoCategoryView => query.Where(p => p.CategoryId is null),
                FavView => query.Where(p => p.IsFavorite)
                    .OrderBy(p => p.FavoriteOrder)
                    .ThenBy(Title, StringComparer.CurrentCultureIgnoreCase),
                > AllView => query.Where(p => p.CategoryId == _view)
                    .OrderBy(p => p.IsArchived)
                    .ThenBy(p => p.SortOrder)
                    .ThenBy(Title, StringComparer.CurrentCultureIgnoreCase),
                _ => query,
            };

            // The filter text is trimmed and folded once. An all-blank filter folds to an empty
            // term and skips the search entirely.
            var term = PosCatalogService.Fold(_filter.Trim());

            if (term.Length > 0)
            {
                // EAN and SKU are matched against the trimmed text without folding: EAN is ordinal
                // and case-sensitive, SKU ordinal but case-insensitive. For example, typing " 5901
                // " matches any product whose EAN contains "5901".
                var raw = _filter.Trim();

                // Names are folded per product on each evaluation, with the same Fold as the term,
                // so both sides are compared in the same form. A product with a null EAN or SKU
                // simply does not match on that field.
                query = query.Where(p =>
                    PosCatalogService.Fold(p.Name).Contains(term, StringComparison.Ordinal)
                    || PosCatalogService.Fold(p.DisplayName).Contains(term, StringComparison.Ordinal)
                    || p.Ean?.Contains(raw, StringComparison.Ordinal) == true
                    || p.Sku?.Contains(raw, StringComparison.OrdinalIgnoreCase) == true);
            }

            // Materialises the deferred query so that every later use works on the same snapshot.
            return [.. query];
        }
    }

    /// <summary>
    /// The tile title: DisplayName when it has non-blank text, otherwise the receipt Name.
    /// BuildRenderTree compares this with Name to decide whether to show the "Na paragonie" line.
    /// </summary>
    private static string Title(PosProduct p) => string.IsNullOrWhiteSpace(p.DisplayName) ? p.Name : p.DisplayName;

    /// <summary>
    /// Linear search over the loaded categories. A product with no category, or one whose category
    /// is not in _categories, shows a dash.
    /// </summary>
    private string CategoryName(PosProduct p) => _categories.FirstOrDefault(c => c.Id == p.CategoryId)?.Name ?? "—";

    private string? CategoryColor(PosProduct p) => _categories.FirstOrDefault(c => c.Id == p.CategoryId)?.Color;

    /// <summary>
    /// Only the two shop origins get a badge, and LocalOverride switches the wording to the
    /// "changed" form. Any other origin returns null, and the badge and card text are then omitted.
    /// </summary>
    private static string? ShopLabel(PosProduct p) => p.Origin switch
    {
        PosProductOrigin.Sellasist => p.LocalOverride ? "z Sellasist, zmieniony" : "z Sellasist",
        PosProductOrigin.BaseLinker => p.LocalOverride ? "z BaseLinkera, zmieniony" : "z BaseLinkera",
        _ => null,
    };

    /// <summary>
    /// Sequence numbers are fixed literals, so the diff can match frames between renders. Inside
    /// the row loops each iteration reuses the same numbers, and SetKey(p.Id) is what lets the
    /// renderer tell rows apart, including after a reorder.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Read once so that the table, the cards and the arrow disable checks all use the same
        // list and count.
        var rows = Filtered;
        // Both conditions are needed, because _arrange is not cleared when a filter or the archive
        // toggle makes arranging impossible.
        var ordering = _arrange && CanArrange;

        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Towary kasy - AB eParagon")));
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "km-page");

        // Nagłówek z licznikiem i przyciskiem dodawania.
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "km-head");
        builder.OpenElement(7, "div");
        builder.AddMarkupContent(8, "<h1 class=\"km-title pos-products-title\">Towary</h1>");
        builder.OpenElement(9, "p");
        builder.AddAttribute(10, "class", "km-sub");
        // The count covers only non-archived products in _items. With the archive shown, archived
        // ones are loaded but not counted.
        builder.AddContent(11, _loading
            ? "Wczytuję…"
            : KmSession.Plural(_items.Count(p => !p.IsArchived), "towar", "towary", "towarów") + " w kasie");
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "km-head-actions");
        builder.OpenElement(14, "button");
        builder.AddAttribute(15, "type", "button");
        builder.AddAttribute(16, "id", "pos-product-add");
        builder.AddAttribute(17, "class", "modern-btn btn-gradient-success km-btn-lg");
        builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Add));
        builder.OpenComponent<KmIcon>(19);
        builder.AddComponentParameter(20, "Name", "plus");
        builder.CloseComponent();
        builder.AddContent(21, " Dodaj towar");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Wyszukiwarka, archiwum i tryb układania.
        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "km-toolbar");
        builder.OpenElement(24, "label");
        builder.AddAttribute(25, "class", "km-search");
        builder.OpenComponent<KmIcon>(26);
        builder.AddComponentParameter(27, "Name", "search");
        builder.AddComponentParameter(28, "Size", 20);
        builder.CloseComponent();
        builder.OpenElement(29, "input");
        builder.AddAttribute(30, "type", "search");
        builder.AddAttribute(31, "id", "km-products-search");
        builder.AddAttribute(32, "placeholder", "Szukaj: nazwa, kod, EAN…");
        builder.AddAttribute(33, "aria-label", "Szukaj towaru");
        builder.AddAttribute(34, "value", BindConverter.FormatValue(_filter));
        // Each keystroke writes _filter and re-renders. Non-empty text also turns CanArrange off,
        // which hides the arrange button and the arrows until the box is cleared.
        builder.AddAttribute(35, "oninput", EventCallback.Factory.CreateBinder(this, value => _filter = value ?? "", _filter));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(36, "label");
        builder.AddAttribute(37, "class", "km-check");
        builder.OpenElement(38, "input");
        builder.AddAttribute(39, "type", "checkbox");
        builder.AddAttribute(40, "id", "km-products-archived");
        builder.AddAttribute(41, "checked", BindConverter.FormatValue(_showArchived));
        // Not a plain bind, because changing the archive flag has to reload _items from the
        // catalogue.
        builder.AddAttribute(42, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ShowArchivedChangedAsync));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(43, "<span>Pokaż archiwum</span>");
        builder.CloseElement();

        // The toggle is offered only where CanArrange holds: Favourites or a real category, with
        // no search text and the archive hidden.
        if (CanArrange)
        {
            builder.OpenElement(44, "button");
            builder.AddAttribute(45, "type", "button");
            builder.AddAttribute(46, "id", "km-products-arrange");
            builder.AddAttribute(47, "class", "modern-btn " + (_arrange ? "btn-gradient-warning" : "btn-gradient-secondary"));
            builder.AddAttribute(48, "aria-pressed", _arrange ? "true" : "false");
            // Only flips the flag. Nothing is saved until an arrow is pressed.
            builder.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _arrange = !_arrange; }));
            builder.AddContent(50, _arrange ? "Gotowe" : "Układaj kafelki");
            builder.CloseElement();
        }

        builder.CloseElement();

        // Zakładki widoków.
        builder.OpenElement(51, "div");
        builder.AddAttribute(52, "class", "km-chips");
        builder.AddAttribute(53, "role", "tablist");
        builder.AddAttribute(54, "aria-label", "Kategoria");

        builder.OpenElement(55, "button");
        builder.AddAttribute(56, "type", "button");
        builder.AddAttribute(57, "role", "tab");
        builder.AddAttribute(58, "aria-selected", _view == AllView ? "true" : "false");
        builder.AddAttribute(59, "class", "km-chip " + (_view == AllView ? "active" : ""));
        builder.AddAttribute(60, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetView(AllView)));
        builder.AddContent(61, "Wszystkie");
        builder.CloseElement();

        builder.OpenElement(62, "button");
        builder.AddAttribute(63, "type", "button");
        builder.AddAttribute(64, "role", "tab");
        builder.AddAttribute(65, "aria-selected", _view == FavView ? "true" : "false");
        builder.AddAttribute(66, "class", "km-chip " + (_view == FavView ? "active" : ""));
        builder.AddAttribute(67, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetView(FavView)));
        builder.OpenComponent<KmIcon>(68);
        builder.AddComponentParameter(69, "Name", "star");
        builder.AddComponentParameter(70, "Size", 16);
        builder.CloseComponent();
        builder.AddContent(71, " Ulubione");
        builder.CloseElement();

        foreach (var category in _categories)
        {
            builder.OpenElement(72, "button");
            builder.AddAttribute(73, "type", "button");
            builder.AddAttribute(74, "role", "tab");
            builder.AddAttribute(75, "aria-selected", _view == category.Id ? "true" : "false");
            builder.AddAttribute(76, "class", "km-chip " + (_view == category.Id ? "active" : ""));
            // Falls back to a fixed grey when PosColors.Parse returns null for the category
            // colour.
            builder.AddAttribute(77, "style", "--km-chip-dot: " + (PosColors.Parse(category.Color) ?? "#5d6d7e"));
            builder.AddAttribute(78, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetView(category.Id)));
            builder.AddMarkupContent(79, "<span class=\"km-chip-dot\" aria-hidden=\"true\"></span>");
            builder.AddContent(80, category.Name);
            builder.CloseElement();
        }

        // The "Bez kategorii" tab appears only if some loaded product has no category.
        if (_items.Any(p => p.CategoryId is null))
        {
            builder.OpenElement(81, "button");
            builder.AddAttribute(82, "type", "button");
            builder.AddAttribute(83, "role", "tab");
            builder.AddAttribute(84, "aria-selected", _view == NoCategoryView ? "true" : "false");
            builder.AddAttribute(85, "class", "km-chip " + (_view == NoCategoryView ? "active" : ""));
            builder.AddAttribute(86, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetView(NoCategoryView)));
            builder.AddContent(87, "Bez kategorii");
            builder.CloseElement();
        }

        builder.CloseElement();

        // The note names the target shelf: the Favourites row or the current category on the sales
        // screen.
        if (ordering)
        {
            builder.OpenElement(88, "div");
            builder.AddAttribute(89, "class", "info-banner km-arrange-note");
            builder.AddMarkupContent(90, "Strzałkami ustawiasz kolejność kafelków ");
            builder.AddContent(91, _view == FavView ? "w „Ulubionych”" : "w tej kategorii");
            builder.AddMarkupContent(92, " na ekranie sprzedaży.");
            builder.CloseElement();
        }

        // Three states: still loading, nothing to show, or rows. The empty state separates an
        // empty catalogue (which offers the Excel import link) from a filter or view that matched
        // nothing.
        if (_loading)
        {
            builder.AddMarkupContent(93, "<div class=\"km-empty\">Wczytuję towary…</div>");
        }
        else if (rows.Count == 0)
        {
            builder.OpenElement(94, "div");
            builder.AddAttribute(95, "class", "km-empty");

            // _items honours the archive flag, so with the archive hidden this also fires when
            // every product is archived.
            if (_items.Count == 0)
            {
                builder.AddMarkupContent(96, "<strong>Katalog jest pusty.</strong>");
                builder.AddMarkupContent(97, "<span>Dodaj pierwszy towar albo wgraj wszystkie naraz z pliku Excel.</span>");
                builder.OpenElement(98, "a");
                builder.AddAttribute(99, "class", "modern-btn btn-gradient-primary");
                builder.AddAttribute(100, "href", "kasa/kierownik/import");
                builder.AddContent(101, "Wgraj z pliku");
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(102, "<span>Brak towarów dla tego wyboru.</span>");
            }

            builder.CloseElement();
        }
        else
        {
            // Tabela na szerokie ekrany.
            builder.OpenElement(103, "div");
            builder.AddAttribute(104, "class", "desktop-only km-table-wrap");
            builder.OpenElement(105, "table");
            builder.AddAttribute(106, "class", "km-table pos-products-table");
            builder.OpenElement(107, "thead");
            builder.OpenElement(108, "tr");
            if (ordering) builder.AddMarkupContent(109, "<th class=\"km-col-order\">Kolejność</th>");
            builder.AddMarkupContent(110, "<th>Towar</th>");
            builder.AddMarkupContent(111, "<th>Kategoria</th>");
            builder.AddMarkupContent(112, "<th>VAT</th>");
            builder.AddMarkupContent(113, "<th class=\"num\">Cena</th>");
            builder.AddMarkupContent(114, "<th>Kod</th>");
            builder.AddMarkupContent(115, "<th class=\"km-col-fav\"><span class=\"visually-hidden\">Ulubiony</span></th><th></th>");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(116, "tbody");

            // The table and the card list below are both emitted on every render from the same
            // rows. The desktop-only and mobile-only classes are all that separates them.
            for (var i = 0; i < rows.Count; i++)
            {
                var p = rows[i];
                // A per-iteration copy. A lambda capturing i directly would share the loop
                // variable and see rows.Count by the time it runs.
                var index = i;

                builder.OpenElement(117, "tr");
                builder.AddAttribute(118, "class", p.IsArchived ? "archived" : "");
                // Keys by product id so that after a reload the renderer moves existing rows
                // instead of rewriting them in place.
                builder.SetKey(p.Id);

                if (ordering)
                {
                    builder.OpenElement(119, "td");
                    builder.AddAttribute(120, "class", "km-col-order");
                    builder.OpenElement(121, "div");
                    builder.AddAttribute(122, "class", "km-move");

                    builder.OpenElement(123, "button");
                    builder.AddAttribute(124, "type", "button");
                    builder.AddAttribute(125, "class", "km-icon-btn");
                    builder.AddAttribute(126, "aria-label", "Wcześniej: " + Title(p));
                    // The first row cannot move up and the last cannot move down. With three rows,
                    // indexes 0 and 2 each have one arrow disabled.
                    builder.AddAttribute(127, "disabled", index == 0 || _busy);
                    builder.AddAttribute(128, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MoveAsync(index, -1)));
                    builder.OpenComponent<KmIcon>(129);
                    builder.AddComponentParameter(130, "Name", "up");
                    builder.CloseComponent();
                    builder.CloseElement();

                    builder.OpenElement(131, "button");
                    builder.AddAttribute(132, "type", "button");
                    builder.AddAttribute(133, "class", "km-icon-btn");
                    builder.AddAttribute(134, "aria-label", "Później: " + Title(p));
                    builder.AddAttribute(135, "disabled", index == rows.Count - 1 || _busy);
                    builder.AddAttribute(136, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MoveAsync(index, 1)));
                    builder.OpenComponent<KmIcon>(137);
                    builder.AddComponentParameter(138, "Name", "down");
                    builder.CloseComponent();
                    builder.CloseElement();

                    builder.CloseElement();
                    builder.CloseElement();
                }

                builder.OpenElement(139, "td");
                builder.OpenElement(140, "div");
                builder.AddAttribute(141, "class", "km-product-cell");
                builder.OpenComponent<KmThumb>(142);
                builder.AddComponentParameter(143, "Product", p);
                builder.AddComponentParameter(144, "CategoryColor", CategoryColor(p));
                builder.CloseComponent();
                builder.OpenElement(145, "div");
                builder.AddAttribute(146, "class", "km-product-names");
                builder.OpenElement(147, "strong");
                builder.AddContent(148, Title(p));
                builder.CloseElement();

                // True only when DisplayName is set and differs from Name, so the receipt name is
                // shown as a second line.
                if (Title(p) != p.Name)
                {
                    builder.OpenElement(149, "small");
                    builder.AddAttribute(150, "class", "km-muted");
                    builder.AddContent(151, "Na paragonie: ");
                    builder.AddContent(152, p.Name);
                    builder.CloseElement();
                }

                builder.OpenElement(153, "span");
                builder.AddAttribute(154, "class", "km-badges");
                if (p.IsPackaging) builder.AddMarkupContent(155, "<span class=\"km-badge\">kaucja</span>");
                if (p.PriceAtSale) builder.AddMarkupContent(156, "<span class=\"km-badge\">cena przy sprzedaży</span>");

                var shop = ShopLabel(p);
                if (shop != null)
                {
                    builder.OpenElement(157, "span");
                    builder.AddAttribute(158, "class", "km-badge km-badge-shop");
                    builder.AddContent(159, shop);
                    builder.CloseElement();
                }

                if (p.IsArchived) builder.AddMarkupContent(160, "<span class=\"km-badge km-badge-muted\">archiwum</span>");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(161, "td");
                builder.AddContent(162, CategoryName(p));
                builder.CloseElement();

                builder.OpenElement(163, "td");
                // Packaging items show a dash instead of a VAT rate.
                builder.AddContent(164, p.IsPackaging ? "—" : PosCartCalculator.RateLabel(p.TaxRate));
                builder.CloseElement();

                builder.OpenElement(165, "td");
                builder.AddAttribute(166, "class", "num km-money");
                // A product priced at sale time with a zero stored price shows a dash rather than
                // a zero amount. A non-zero stored price is still shown.
                builder.AddContent(167, p.PriceAtSale && p.PriceBrutto == 0m ? "—" : PosFormat.Money(p.PriceBrutto));
                builder.CloseElement();

                builder.OpenElement(168, "td");
                builder.AddAttribute(169, "class", "km-code");
                // EAN wins over SKU; a dash only when both are null.
                builder.AddContent(170, p.Ean ?? p.Sku ?? "—");
                builder.CloseElement();

                builder.OpenElement(171, "td");
                builder.AddAttribute(172, "class", "km-col-fav");
                builder.OpenElement(173, "button");
                builder.AddAttribute(174, "type", "button");
                builder.AddAttribute(175, "class", "km-star " + (p.IsFavorite ? "on" : ""));
                builder.AddAttribute(176, "aria-pressed", p.IsFavorite ? "true" : "false");
                builder.AddAttribute(177, "aria-label", "Ulubiony: " + Title(p));
                // Archived products cannot be starred, and nothing can be starred while a write
                // runs.
                builder.AddAttribute(178, "disabled", p.IsArchived || _busy);
                builder.AddAttribute(179, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleFavoriteAsync(p)));
                builder.OpenComponent<KmIcon>(180);
                builder.AddComponentParameter(181, "Name", "star");
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(182, "td");
                builder.AddAttribute(183, "class", "km-actions");
                builder.OpenElement(184, "button");
                builder.AddAttribute(185, "type", "button");
                builder.AddAttribute(186, "class", "modern-btn btn-gradient-primary km-btn-sm");
                builder.AddAttribute(187, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditAsync(p)));
                builder.AddContent(188, "Edytuj");
                builder.CloseElement();
                builder.OpenElement(189, "button");
                builder.AddAttribute(190, "type", "button");
                builder.AddAttribute(191, "class", "modern-btn btn-gradient-secondary km-btn-sm");
                builder.AddAttribute(192, "disabled", _busy);
                builder.AddAttribute(193, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleArchiveAsync(p)));
                builder.AddContent(194, p.IsArchived ? "Przywróć" : "Archiwizuj");
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Karty na wąskie ekrany.
            builder.OpenElement(195, "div");
            builder.AddAttribute(196, "class", "mobile-only km-cards");

            for (var i = 0; i < rows.Count; i++)
            {
                var p = rows[i];
                var index = i;

                builder.OpenElement(197, "div");
                builder.AddAttribute(198, "class", "km-card-row " + (p.IsArchived ? "archived" : ""));
                // Same keying as the table rows, so a reorder moves the cards with their products.
                builder.SetKey(p.Id);

                builder.OpenElement(199, "button");
                builder.AddAttribute(200, "type", "button");
                builder.AddAttribute(201, "class", "km-card-main");
                builder.AddAttribute(202, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditAsync(p)));
                builder.AddAttribute(203, "aria-label", "Edytuj: " + Title(p));
                builder.OpenComponent<KmThumb>(204);
                builder.AddComponentParameter(205, "Product", p);
                builder.AddComponentParameter(206, "CategoryColor", CategoryColor(p));
                builder.CloseComponent();
                builder.OpenElement(207, "span");
                builder.AddAttribute(208, "class", "km-product-names");
                builder.OpenElement(209, "strong");
                builder.AddContent(210, Title(p));
                builder.CloseElement();
                builder.OpenElement(211, "span");
                builder.AddAttribute(212, "class", "km-card-meta");
                builder.OpenElement(213, "span");
                builder.AddAttribute(214, "class", "km-money km-card-price");
                builder.AddContent(215, p.PriceAtSale && p.PriceBrutto == 0m ? "cena przy sprzedaży" : PosFormat.Money(p.PriceBrutto));
                builder.CloseElement();
                builder.OpenElement(216, "small");
                builder.AddAttribute(217, "class", "km-muted");
                builder.AddContent(218, CategoryName(p));
                builder.AddContent(219, ", ");
                builder.AddContent(220, p.IsPackaging ? "kaucja" : PosCartCalculator.RateLabel(p.TaxRate));
                var shop = ShopLabel(p);
                builder.AddContent(221, shop != null ? ", " + shop : "");
                builder.AddContent(222, p.IsArchived ? ", w archiwum" : "");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(223, "div");
                builder.AddAttribute(224, "class", "km-card-side");

                // In arrange mode the arrows take the star's place in the card's side column.
                if (ordering)
                {
                    builder.OpenElement(225, "button");
                    builder.AddAttribute(226, "type", "button");
                    builder.AddAttribute(227, "class", "km-icon-btn");
                    builder.AddAttribute(228, "aria-label", "Wcześniej: " + Title(p));
                    builder.AddAttribute(229, "disabled", index == 0 || _busy);
                    builder.AddAttribute(230, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MoveAsync(index, -1)));
                    builder.OpenComponent<KmIcon>(231);
                    builder.AddComponentParameter(232, "Name", "up");
                    builder.CloseComponent();
                    builder.CloseElement();

                    builder.OpenElement(233, "button");
                    builder.AddAttribute(234, "type", "button");
                    builder.AddAttribute(235, "class", "km-icon-btn");
                    builder.AddAttribute(236, "aria-label", "Później: " + Title(p));
                    builder.AddAttribute(237, "disabled", index == rows.Count - 1 || _busy);
                    builder.AddAttribute(238, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MoveAsync(index, 1)));
                    builder.OpenComponent<KmIcon>(239);
                    builder.AddComponentParameter(240, "Name", "down");
                    builder.CloseComponent();
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(241, "button");
                    builder.AddAttribute(242, "type", "button");
                    builder.AddAttribute(243, "class", "km-star " + (p.IsFavorite ? "on" : ""));
                    builder.AddAttribute(244, "aria-pressed", p.IsFavorite ? "true" : "false");
                    builder.AddAttribute(245, "aria-label", "Ulubiony: " + Title(p));
                    builder.AddAttribute(246, "disabled", p.IsArchived || _busy);
                    builder.AddAttribute(247, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleFavoriteAsync(p)));
                    builder.OpenComponent<KmIcon>(248);
                    builder.AddComponentParameter(249, "Name", "star");
                    builder.CloseComponent();
                    builder.CloseElement();
                }

                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        // Opening the modal is driven only by _editing. Add and EditAsync set it, and the save,
        // close and archive callbacks clear it.
        if (_editing != null)
        {
            builder.OpenComponent<ManagerProductModal>(250);
            builder.AddComponentParameter(251, "Input", _editing);
            builder.AddComponentParameter(252, "Original", _original);
            builder.AddComponentParameter(253, "MaxNameLength", _maxName);
            builder.AddComponentParameter(254, "Categories", _categories);
            builder.AddComponentParameter(255, "Groups", _groups);
            // Deposit items for the modal come from the loaded, non-archived products, so they
            // follow whatever the last load returned.
            builder.AddComponentParameter(256, "Packaging", _items.Where(x => x.IsPackaging && !x.IsArchived).ToList());
            builder.AddComponentParameter(257, "OnSaved", EventCallback.Factory.Create<PosProduct>(this, SavedAsync));
            // Closing discards the input without reloading, since nothing was written.
            builder.AddComponentParameter(258, "OnClose", EventCallback.Factory.Create(this, () => { _editing = null; }));
            builder.AddComponentParameter(259, "OnArchive", EventCallback.Factory.Create<PosProduct>(this, ArchiveFromModalAsync));
            builder.CloseComponent();
        }

        builder.OpenComponent<KmToast>(260);
        // Runs on every render and rebinds _toast to the toast component instance.
        builder.AddComponentReferenceCapture(261, toast => _toast = (KmToast)toast);
        builder.CloseComponent();

        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // The name limit is fixed from the fiscal printer settings once, before the first load,
        // and handed to the modal as MaxNameLength.
        _maxName = PosNames.MaxFor(SettingsResolver.GetFiscalUserSettings(false).PrinterConnectionDetails);
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            // Three sequential calls. If one is cancelled, the fields already assigned keep their
            // new values and the rest keep the old ones.
            _items = await Catalog.ListAsync(_showArchived, _cts.Token);
            _categories = await CategoryService.ListAsync(false, _cts.Token);
            _groups = await Modifiers.ListGroupsAsync(_cts.Token);

            // Kategoria właśnie usunięta nie powinna zostawić pustej zakładki.
            if (_view > AllView && !_categories.Any(c => c.Id == _view)) _view = AllView;
        }
        catch (OperationCanceledException) { }
        finally { _loading = false; }
    }

    private async Task ShowArchivedChangedAsync(ChangeEventArgs e)
    {
        // A value that does not convert to bool is ignored, so the checkbox state and the loaded
        // list stay in step.
        if (!BindConverter.TryConvertToBool(e.Value, null, out var value)) return;

        _showArchived = value;
        await LoadAsync();
    }

    private void SetView(int view)
    {
        _view = view;
        // Leaving arranging on across a switch to AllView or "Bez kategorii" would leave it hidden
        // but set. Clearing it here means a later return to a shelf starts in normal mode.
        if (!CanArrange) _arrange = false;
    }

    private void Add()
    {
        _original = null;
        // A new product inherits the shelf it was added from. In Favourites it is pre-starred, in
        // a category it gets that category, and in AllView it gets neither.
        _editing = new PosProductInput
        {
            // „Bez kategorii” nie jest prawdziwą półką, więc z niej nie odziedzicz.
            CategoryId = _view > AllView ? _view : null,
            IsFavorite = _view == FavView,
        };
    }

    private async Task EditAsync(PosProduct p)
    {
        // Re-reads the product so the modal starts from stored data, not from the possibly stale
        // row. When the catalogue returns null, the row object is used.
        var fresh = await Catalog.GetAsync(p.Id, _cts.Token) ?? p;
        _original = fresh;
        _editing = PosProductInput.From(fresh);
    }

    private async Task SavedAsync(PosProduct product)
    {
        _editing = null;
        await LoadAsync();
        // The toast uses the saved product's receipt Name, not its title.
        _toast.Show($"Zapisano: {product.Name}", error: false);
    }

    // Zarchiwizowanie z ramki jest tym samym co z listy — ten sam komunikat.
    private async Task ArchiveFromModalAsync(PosProduct p)
    {
        _editing = null;
        // The modal closes first, then the same toggle as the list button runs. Because the toggle
        // is based on p.IsArchived, an archived product passed here would be restored.
        await ToggleArchiveAsync(p);
    }

    // Przestawia na ekranie i utrwala tylko wtedy, gdy pozycja się zmieniła.
    private async Task MoveAsync(int index, int direction)
    {
        // Archived products are dropped before indexing. Arranging needs the archive hidden, and
        // in a category view archived rows sort last anyway, so the indexes of the active rows
        // match the ones the arrows were drawn with.
        var list = Filtered.Where(p => !p.IsArchived).ToList();
        var target = index + direction;
        // An out-of-range move returns before _busy is set, so no write and no reload happen.
        if (index < 0 || target < 0 || target >= list.Count) return;

        (list[index], list[target]) = (list[target], list[index]);
        _busy = true;

        try
        {
            // The whole visible order is sent, not just the two swapped ids. For example, ids [7,
            // 3, 9] with MoveAsync(1, -1) become [3, 7, 9].
            var ids = list.Select(p => p.Id).ToList();

            // Favourites have their own order (FavoriteOrder); category views write the shared
            // SortOrder that Filtered sorts by.
            if (_view == FavView) await Catalog.ReorderFavoritesAsync(ids, _cts.Token);
            else await Catalog.ReorderAsync(ids, _cts.Token);

            // Reloading replaces the local swap with the stored order, which is what the next
            // render shows.
            await LoadAsync();
        }
        catch (OperationCanceledException) { }
        finally { _busy = false; }
    }

    private async Task ToggleFavoriteAsync(PosProduct p)
    {
        _busy = true;

        try
        {
            await Catalog.SetFavoriteAsync(p.Id, !p.IsFavorite, _cts.Token);
            await LoadAsync();

            // The message branches on p.IsFavorite, the flag on the object the star was bound to,
            // whose negation was just sent to SetFavoriteAsync.
            _toast.Show(p.IsFavorite ? $"Usunięto z ulubionych: {Title(p)}" : $"Dodano do ulubionych: {Title(p)}", error: false);
        }
        catch (OperationCanceledException) { }
        finally { _busy = false; }
    }

    private async Task ToggleArchiveAsync(PosProduct p)
    {
        _busy = true;

        try
        {
            await Catalog.SetArchivedAsync(p.Id, !p.IsArchived, _cts.Token);
            await LoadAsync();

            // Same pattern: the wording follows p.IsArchived on the object the click was bound to,
            // the state before the change. A failed archive change is shown as an error toast, and
            // the list is then not reloaded.
            _toast.Show(p.IsArchived
                ? $"Przywrócono: {Title(p)}"
                : $"Zarchiwizowano: {Title(p)} — nie ma go już w kasie.", error: false);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { _toast.Show($"Nie udało się zmienić towaru: {ex.Message}", error: true); }
        finally { _busy = false; }
    }

    /// <summary>
    /// Cancelling makes any pending service call throw OperationCanceledException, which the
    /// handlers catch, before the source is disposed.
    /// </summary>
    public void Dispose()
    {
        _cts.Cancel();
        _cts.Dispose();
    }
}
