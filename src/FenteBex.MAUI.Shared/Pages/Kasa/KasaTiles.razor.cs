/*
 * Renders a paged grid of point-of-sale product tiles, with a pager above it when the list is
 * longer than one page, a manual-entry tile at the end of the grid and an empty-state panel below
 * it. OnParametersSet resets the page to zero when it gets a different tile list instance or a
 * different clamped page size. It then packs the inputs that shape the grid into a record and
 * compares that record, plus a copy of the basket counts, with what was last rendered.
 * ShouldRender returns that result, so unchanged parameters skip repainting. ChangePage moves
 * within bounds and forces a repaint, and tile and manual clicks are passed out through the
 * callbacks.
 */
using FenteBex.MAUI.Shared.Data;
using FenteBex.MAUI.Shared.Services.Pos;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace FenteBex.MAUI.Shared.Pages.Kasa;

/// <summary>
/// Kafle towarów kasy: siatka z kafelkami max. <see cref="PageSize"/> pozycji.
/// Gdy towarów jest wiecej, nad siatka pojawia sie nawigacja Poprzednie / Nastepne.
/// </summary>
public class KasaTiles : ComponentBase
{
    /// <summary>Towary widoczne na biezacym ekranie kafli.</summary>
    [Parameter] public IReadOnlyList<PosTile> Tiles { get; set; } = Array.Empty<PosTile>();
    /// <summary>Zdjecia towarow wg Id produktu.</summary>
    [Parameter] public IReadOnlyDictionary<int, string> Images { get; set; } = new Dictionary<int, string>();
    /// <summary>Kategorie towarow — wskazuja kolor.</summary>
    [Parameter] public IReadOnlyDictionary<int, PosCategory> Categories { get; set; } =
        new Dictionary<int, PosCategory>();
    /// <summary>Ile sztuk danego Id jest w koszyku. Wariant to suma swoich Id.</summary>
    [Parameter] public IReadOnlyDictionary<int, decimal> Counts { get; set; } = new Dictionary<int, decimal>();
    /// <summary>Kafel wyrozniony (Id produktu lub wariantu).</summary>
    [Parameter] public int? FlashProductId { get; set; }
    /// <summary>Wylacza przyciski kafli i nawigacji.</summary>
    [Parameter] public bool Disabled { get; set; }
    /// <summary>Trwa ladowanie — bez komunikatu pustej siatki.</summary>
    [Parameter] public bool Loading { get; set; }
    /// <summary>True gdy ekran pokazuje wyszukiwanie — zmienia ikone pustej siatki.</summary>
    [Parameter] public bool Searching { get; set; }
    /// <summary>False gdy kafel „Wlasna pozycja” ma wyjsc z siatki.</summary>
    [Parameter] public bool ShowManual { get; set; } = true;
    /// <summary>Tekst pustej siatki.</summary>
    [Parameter] public string EmptyText { get; set; } = "Brak towarów w tej kategorii.";
    /// <summary>Liczba kafli na jednej stronie kasy. Wiecej towarow odslania nawigacje.</summary>
    [Parameter] public int PageSize { get; set; } = 48;
    /// <summary>Dotkniecie kafla towaru.</summary>
    [Parameter] public EventCallback<PosTile> OnTile { get; set; }
    /// <summary>Dotkniecie kafla „Wlasna pozycja”.</summary>
    [Parameter] public EventCallback OnManual { get; set; }

    /// <summary>Kopia ilosci z ostatniego renderu — do porownania z nowymi.</summary>
    private Dictionary<int, decimal> _counts = new();
    /// <summary>
    /// Result of the last change check, which ShouldRender returns; ChangePage also sets it so a
    /// page click repaints. It starts true so the first render always happens.
    /// </summary>
    private bool _render = true;

    /// <summary>Aktualny zakres kafli oraz wszystkie znaczniki ekranu.</summary>
    private Widok? _widok;

    /// <summary>Lista i rozmiar strony, dla ktorych liczony jest <see cref="_page"/>.</summary>
    private IReadOnlyList<PosTile>? _pagedTiles;
    private int _pagedSize;
    /// <summary>
    /// Zero-based page index. The first tile shown is this times the effective page size.
    /// </summary>
    private int _page;

    /// <summary>
    /// Keeps the page size between 1 and 48, so ChangePage never divides by zero and large values
    /// are capped; for example, PageSize 100 gives 48 and PageSize 0 gives 1.
    /// </summary>
    private int EffectivePageSize => Math.Clamp(PageSize, 1, 48);

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var size = EffectivePageSize;
        // Index of the first tile on this page; page 2 with size 48 starts at tile 96.
        var first = _page * size;

        // The pager appears only when the list is longer than one page, so exactly 48 tiles show
        // no navigation.
        if (Tiles.Count > size)
        {
            builder.OpenElement(0, "nav");
            builder.AddAttribute(1, "class", "k-tiles-pager");
            builder.AddAttribute(2, "aria-label", "Strony towarów");

            builder.OpenElement(3, "button");
            builder.AddAttribute(4, "type", "button");
            builder.AddAttribute(5, "id", "kasa-tiles-prev");
            builder.AddAttribute(6, "class", "modern-btn btn-gradient-info");
            builder.AddAttribute(7, "data-kasa-page");
            // Previous is off on the first page, as well as whenever the whole component is
            // disabled.
            builder.AddAttribute(8, "disabled", Disabled || _page == 0);
            builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChangePage(-1)));
            builder.AddContent(10, "Poprzednie");
            builder.CloseElement();
            builder.AddMarkupContent(11, "\r\n        ");

            builder.OpenElement(12, "span");
            // Range label, traced: 100 tiles, page 2, size 48 gives first 96, so it reads "97–100
            // z 100", because Math.Min(144, 100) caps the end at the list length.
            builder.AddContent(13, first + 1);
            builder.AddMarkupContent(14, "–");
            builder.AddContent(15, Math.Min(first + size, Tiles.Count));
            builder.AddContent(16, " z ");
            builder.AddContent(17, Tiles.Count);
            builder.CloseElement();
            builder.AddMarkupContent(18, "\r\n        ");

            builder.OpenElement(19, "button");
            builder.AddAttribute(20, "type", "button");
            builder.AddAttribute(21, "id", "kasa-tiles-next");
            builder.AddAttribute(22, "class", "modern-btn btn-gradient-info");
            builder.AddAttribute(23, "data-kasa-page");
            // Next is off once this page reaches the end: with 100 tiles on page 2, 96 + 48 >=
            // 100.
            builder.AddAttribute(24, "disabled", Disabled || first + size >= Tiles.Count);
            builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChangePage(1)));
            builder.AddMarkupContent(26, "Następne");
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "k-tiles");
        builder.AddAttribute(29, "aria-label", "Towary");
        builder.AddAttribute(30, "aria-busy", Loading ? "true" : "false");

        // Emits only the current page's slice; a Skip past the end yields no tiles, not an error.
        foreach (var t in Tiles.Skip(first).Take(size))
        {
            var product = t.Product;
            var count = CountFor(t);
            var image = Images.TryGetValue(product.Id, out var src) ? src : null;
            // A tile is sold out only when stock is at or below zero; the pattern does not match a
            // null value.
            var soldOut = product.Stock is <= 0m;

            builder.OpenElement(31, "button");
            builder.AddAttribute(32, "type", "button");
            // The class combines photo or colour style, flash and sold-out state; unused parts
            // leave only extra spaces.
            builder.AddAttribute(33, "class", "k-tile " + (image == null ? "k-tile-color" : "k-tile-photo")
                + " " + (IsFlash(t) ? "flash" : "") + " " + (soldOut ? "k-tile-off" : ""));
            // Passes the tile colour as the CSS custom property --tile, resolved from the product
            // and the category map.
            builder.AddAttribute(34, "style", "--tile:" + ColorOf(product));
            builder.AddAttribute(35, "disabled", Disabled);
            builder.AddAttribute(36, "aria-label", AriaLabel(t, count));
            builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnTile.InvokeAsync(t)));
            // Keys each tile by product Id so Blazor keeps element identity when the list or page
            // changes. Ids must be unique within one page, because the renderer rejects duplicate
            // sibling keys.
            builder.SetKey(product.Id);

            // Tiles with an entry in Images show that picture; the others show initials taken from
            // the title over the colour.
            if (image != null)
            {
                builder.OpenElement(38, "img");
                builder.AddAttribute(39, "class", "k-tile-img");
                builder.AddAttribute(40, "src", image);
                builder.AddAttribute(41, "alt");
                builder.AddAttribute(42, "loading", "lazy");
                builder.AddAttribute(43, "draggable", "false");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(44, "span");
                builder.AddAttribute(45, "class", "k-tile-ini");
                builder.AddAttribute(46, "aria-hidden", "true");
                builder.AddContent(47, KasaVisuals.Initials(t.Title));
                builder.CloseElement();
            }

            builder.AddMarkupContent(48, "<span class=\"k-tile-shade\" aria-hidden=\"true\"></span>\r\n            ");

            builder.OpenElement(49, "span");
            builder.AddAttribute(50, "class", "k-tile-info");
            builder.OpenElement(51, "span");
            builder.AddAttribute(52, "class", "k-tile-name");
            builder.AddContent(53, t.Title);
            builder.CloseElement();
            builder.AddMarkupContent(54, "\r\n                ");
            builder.OpenElement(55, "span");
            builder.AddAttribute(56, "class", "k-tile-price");
            builder.AddContent(57, t.IsVariantGroup ? "od " : "");
            // Products priced at sale show a placeholder instead of an amount. Variant groups show
            // their lowest price, PriceFrom, after "od".
            builder.AddContent(58, product.PriceAtSale ? "cena…" : KasaVisuals.Price(t.PriceFrom));
            builder.CloseElement();
            builder.CloseElement();

            // The "⋯" marker flags tiles that open a further choice, either variants or modifiers.
            if (t.HasModifiers || t.IsVariantGroup)
            {
                builder.OpenElement(59, "span");
                builder.AddAttribute(60, "class", "k-tile-more");
                builder.AddAttribute(61, "aria-hidden", "true");
                builder.AddAttribute(62, "title", t.IsVariantGroup ? "Warianty" : "Dodatki");
                builder.AddMarkupContent(63, "⋯");
                builder.CloseElement();
            }

            if (product.DepositProductId.HasValue)
                builder.AddMarkupContent(64, "<span class=\"k-tile-deposit\" aria-hidden=\"true\" title=\"Z kaucją\">♻</span>");

            // The basket badge appears only for a positive quantity, summed over all variants for
            // a group.
            if (count > 0)
            {
                builder.OpenElement(65, "span");
                builder.AddAttribute(66, "class", "k-tile-badge");
                builder.AddContent(67, PosFormat.Quantity(count));
                builder.CloseElement();
            }

            if (soldOut)
                builder.AddMarkupContent(68, "<span class=\"k-tile-out\">brak</span>");

            builder.CloseElement();
        }

        // The manual tile sits inside the same grid after the page slice, so it shows on every
        // page and even when the list is empty.
        if (ShowManual)
        {
            builder.OpenElement(69, "button");
            builder.AddAttribute(70, "type", "button");
            builder.AddAttribute(71, "class", "k-tile k-tile-add");
            builder.AddAttribute(72, "id", "kasa-manual");
            builder.AddAttribute(73, "disabled", Disabled);
            builder.AddAttribute(74, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnManual.InvokeAsync()));
            builder.AddMarkupContent(75, "<span class=\"k-tile-plus\" aria-hidden=\"true\">+</span>\r\n            ");
            builder.AddMarkupContent(76, "<span class=\"k-tile-add-text\">Własna pozycja</span>");
            builder.CloseElement();
        }

        builder.CloseElement();

        // The empty panel appears only when there are no tiles at all and nothing is loading. It
        // follows the grid, which may still hold the manual tile.
        if (Tiles.Count == 0 && !Loading)
        {
            builder.OpenElement(77, "div");
            builder.AddAttribute(78, "class", "k-tiles-empty");
            builder.OpenElement(79, "div");
            builder.AddAttribute(80, "class", "k-tiles-empty-ico");
            builder.AddAttribute(81, "aria-hidden", "true");
            builder.AddContent(82, Searching ? "🔍" : "☕");
            builder.CloseElement();
            builder.AddMarkupContent(83, "\r\n        ");
            builder.OpenElement(84, "p");
            builder.AddContent(85, EmptyText);
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>Przewija strone kafli o <paramref name="delta"/>, w granicach listy.</summary>
    private void ChangePage(int delta)
    {
        // Last page index, traced: 100 tiles of 48 gives 99 / 48 = 2. For an empty list the result
        // is held at 0.
        var last = Math.Max(0, (Tiles.Count - 1) / EffectivePageSize);
        _page = Math.Clamp(_page + delta, 0, last);
        // Marks the component for repainting so that ShouldRender, called after the click handler,
        // lets the new page appear.
        _render = true;
    }

    /// <inheritdoc />
    protected override void OnParametersSet()
    {
        // The page resets only for a new list instance or a new effective size. Re-passing the
        // same list instance keeps the current page, while a new instance with equal contents goes
        // back to page 0.
        if (!ReferenceEquals(_pagedTiles, Tiles) || _pagedSize != EffectivePageSize)
        {
            _page = 0;
            _pagedTiles = Tiles;
            _pagedSize = EffectivePageSize;
        }

        // Record equality compares each member with its own Equals, which for ordinary lists and
        // dictionaries is reference identity. Counts are not in the record and are compared by
        // content below.
        var page = new Widok(Tiles, Images, Categories, FlashProductId, Disabled, Loading,
            Searching, ShowManual, EmptyText, EffectivePageSize);
        // Counts trigger a repaint only on a real change, for example {5: 1} becoming {5: 2}. A
        // fresh dictionary with the same entries does not.
        _render = page != _widok
            || Counts.Count != _counts.Count
            || Counts.Any(x => !_counts.TryGetValue(x.Key, out var old) || old != x.Value);
        if (_render)
        {
            _widok = page;
            // Keeps a private copy, so later changes to the caller's dictionary are still seen as
            // differences on the next check.
            _counts = new Dictionary<int, decimal>(Counts);
        }
    }

    /// <inheritdoc />
    protected override bool ShouldRender() => _render;

    private string ColorOf(PosProduct p) => KasaVisuals.TileColor(p, Categories);

    /// <summary>
    /// Ile tej pozycji siedzi juz w koszyku. Dla grupy wariantow zsumowane
    /// ilosci wszystkich Id grupy.
    /// </summary>
    private decimal CountFor(PosTile t) => t.IsVariantGroup
        ? t.Variants.Sum(v => Counts.TryGetValue(v.Id, out var q) ? q : 0m)
        : Counts.TryGetValue(t.Product.Id, out var single) ? single : 0m;

    /// <summary>Czy kafel ma byc wyrozniony — to produkt (lub jego wariant) o Id <see cref="FlashProductId"/>.</summary>
    private bool IsFlash(PosTile t) =>
        FlashProductId is { } id && (t.Product.Id == id || t.Variants.Any(v => v.Id == id));

    /// <summary>
    /// Builds the spoken label, for example a variant group titled "Kawa" with 2 in the basket
    /// gives "Kawa, od &lt;money&gt;, w koszyku 2". Products priced at sale say so instead of
    /// giving an amount.
    /// </summary>
    private static string AriaLabel(PosTile t, decimal count)
    {
        var price = t.Product.PriceAtSale ? "cena przy sprzedaży" : (t.IsVariantGroup ? "od " : "") + PosFormat.Money(t.PriceFrom);
        return t.Title + ", " + price + (count > 0 ? ", w koszyku " + PosFormat.Quantity(count) : "");
    }

    /// <summary>Zestaw wejsc, ktore wplywaja na siatke kafli.</summary>
    private sealed record Widok(IReadOnlyList<PosTile> Tiles, IReadOnlyDictionary<int, string> Images,
        IReadOnlyDictionary<int, PosCategory> Categories, int? Flash, bool Disabled, bool Loading,
        bool Searching, bool ShowManual, string EmptyText, int PageSize);
}
