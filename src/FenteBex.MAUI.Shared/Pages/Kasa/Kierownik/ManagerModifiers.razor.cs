/*
 * Renders a manager page that lists add-on groups with their options and price surcharges, and
 * lets the user create, edit, reorder options of, and delete a group. The render tree is built by
 * hand: the list, the edit modal and the delete confirmation are each driven by component fields.
 * LoadAsync fills the groups and per-group product counts at start-up and again after every
 * successful save or delete. Add and Edit copy data into editable state, and SaveAsync turns that
 * state into service inputs. One cancellation source feeds every service call and is cancelled on
 * disposal.
 */
using System.Globalization;
using FenteBex.MAUI.Shared.Components.KasaManager;
using FenteBex.MAUI.Shared.Data;
using FenteBex.MAUI.Shared.Layout;
using FenteBex.MAUI.Shared.Services.Pos;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace FenteBex.MAUI.Shared.Pages.Kasa.Kierownik;

/// <summary>Lista grup dodatków i opcji z cenami.</summary>
[Layout(typeof(KasaManagerLayout)), Route("/kasa/kierownik/dodatki")]
public class ManagerModifiers : ComponentBase, IDisposable
{
    [Inject] private PosModifierService Modifiers { get; set; } = null!;

    /// <summary>
    /// Token source shared by every service call on this page; Dispose cancels it, and the
    /// OperationCanceledException this raises is swallowed in LoadAsync, SaveAsync and DeleteAsync.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Groups as last returned by the service; the list section renders them in this order.
    /// </summary>
    private List<PosModifierGroup> _groups = [];
    /// <summary>
    /// Built from scratch on each load; a group that no product uses has no entry, and reads fall
    /// back to 0 through GetValueOrDefault.
    /// </summary>
    private Dictionary<int, int> _usage = []; // groupId → liczba towarów
    /// <summary>
    /// Starts true so the first render, before OnInitializedAsync finishes, shows the loading
    /// placeholder; only LoadAsync's finally resets it, and reloads never set it back, so the list
    /// stays visible while refreshing.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Shared by save and delete; while true it disables the footer buttons and marks whichever
    /// modal is open as busy.
    /// </summary>
    private bool _saving;
    /// <summary>
    /// Non-null means the edit modal is open; Id null marks a new group, which also picks the modal
    /// title.
    /// </summary>
    private PosModifierGroupInput? _editing;
    /// <summary>
    /// Editable option rows for the open modal, kept apart from _editing.Options until SaveAsync
    /// converts them; Add and Edit replace the list, and closing the modal leaves it as it is.
    /// </summary>
    private List<OptionRow> _options = [];
    /// <summary>
    /// Non-null means the delete confirmation is open for this group.
    /// </summary>
    private PosModifierGroup? _deleting;
    /// <summary>
    /// Shown only inside the edit modal; DeleteAsync never sets it.
    /// </summary>
    private string? _error;
    /// <summary>
    /// Assigned by the reference capture at the end of BuildRenderTree, so it is null until the
    /// first render completes.
    /// </summary>
    private Components.KasaManager.KmToast _toast = null!;

    /// <summary>
    /// Form-side copy of an option, kept separate so the inputs can hold text the user is still
    /// typing; it is converted to PosModifierOptionInput only on save.
    /// </summary>
    private sealed class OptionRow
    {
        /// <summary>
        /// Null for rows added in the modal and carried through to the save input, so the service
        /// receives no id for new options.
        /// </summary>
        public int? Id { get; set; }
        public string Name { get; set; } = "";
        public string? ShortName { get; set; }
        /// <summary>
        /// Kept as raw text so partial or comma-decimal input survives between renders; an empty
        /// string stands for no surcharge and is parsed in SaveAsync.
        /// </summary>
        public string Price { get; set; } = "";
        public bool IsDefault { get; set; }
    }

    /// <summary>
    /// Sequence numbers are fixed literals so the diff can match frames between renders; inside
    /// loops the same numbers repeat per item, and SetKey separates the items. Computing these
    /// numbers would break that matching.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Dodatki kasy - eParagon")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "km-page");

        // Nagłówek strony z przyciskiem dodawania grupy
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "km-head");
        builder.AddMarkupContent(8, "<div><h1 class=\"km-title\">Dodatki</h1>\r\n            <p class=\"km-sub\">Wybór po dotknięciu kafelka: rozmiar, mleko, syrop. Na paragonie wychodzi jedna linia, np. „Latte duże owsiane”.</p></div>\r\n        ");
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "km-head-actions");
        builder.OpenElement(11, "button");
        builder.AddAttribute(12, "type", "button");
        builder.AddAttribute(13, "id", "km-group-add");
        builder.AddAttribute(14, "class", "modern-btn btn-gradient-success km-btn-lg");
        builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Add));
        builder.OpenComponent<KmIcon>(16);
        builder.AddComponentParameter(17, "Name", "plus");
        builder.CloseComponent();
        builder.AddMarkupContent(18, " Dodaj grupę");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Lista grup
        if (_loading)
        {
            // Shown only before the first load finishes; later reloads keep the existing list on
            // screen.
            builder.AddMarkupContent(19, "<div class=\"km-empty\">Wczytuję…</div>");
        }
        else if (_groups.Count == 0)
        {
            builder.AddMarkupContent(20, "<div class=\"km-empty\"><strong>Jeszcze bez dodatków.</strong>\r\n            <span>Np. grupa „Rozmiar” z opcjami Małe / Duże +2,00 zł. Potem zaznacz ją w edycji towaru.</span></div>");
        }
        else
        {
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "km-group-grid");
            // foreach gives each iteration its own g, so the Edit and delete closures below each
            // capture their own group.
            foreach (var g in _groups)
            {
                builder.OpenElement(23, "article");
                builder.AddAttribute(24, "class", "km-group");
                // Keying by group id lets the diff keep each article tied to its group when the
                // list is reloaded or reordered.
                builder.SetKey(g.Id);

                builder.OpenElement(25, "header");
                builder.OpenElement(26, "h2");
                builder.AddContent(27, g.Name);
                builder.CloseElement();
                builder.AddMarkupContent(28, "\r\n                        ");
                builder.OpenElement(29, "span");
                // Required groups get an extra badge class; optional ones leave a trailing space
                // in the class string.
                builder.AddAttribute(30, "class", "km-badge " + (g.Required ? "km-badge-strong" : ""));
                builder.AddContent(31, Rule(g));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(32, "\r\n                    ");

                builder.OpenElement(33, "ul");
                foreach (var option in g.Options)
                {
                    builder.OpenElement(34, "li");
                    builder.OpenElement(35, "span");
                    builder.AddContent(36, option.Name);
                    if (option.IsDefault)
                        builder.AddMarkupContent(37, "<small class=\"km-muted\">&nbsp;(domyślnie)</small>");
                    builder.CloseElement();
                    builder.AddMarkupContent(38, "\r\n                                ");
                    builder.OpenElement(39, "span");
                    builder.AddAttribute(40, "class", "km-money");
                    // Zero shows a "no surcharge" label; positive amounts get an explicit "+",
                    // e.g. 2.00 becomes "+" followed by PosFormat.Money(2.00). Negative amounts
                    // are passed to PosFormat.Money with no prefix added here.
                    builder.AddContent(41, option.PriceDelta == 0
                        ? "bez dopłaty"
                        : (option.PriceDelta > 0 ? "+" : "") + PosFormat.Money(option.PriceDelta));
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(42, "\r\n                    ");

                builder.OpenElement(43, "footer");
                builder.OpenElement(44, "small");
                builder.AddAttribute(45, "class", "km-muted");
                // The count comes from the usage map filled in LoadAsync, and KmSession.Plural
                // picks the Polish plural form for it.
                builder.AddContent(46, KmSession.Plural(_usage.GetValueOrDefault(g.Id), "towar", "towary", "towarów"));
                builder.CloseElement();
                builder.AddMarkupContent(47, "\r\n                        ");
                builder.OpenElement(48, "div");
                builder.AddAttribute(49, "class", "km-group-actions");
                builder.OpenElement(50, "button");
                builder.AddAttribute(51, "type", "button");
                builder.AddAttribute(52, "class", "modern-btn btn-gradient-primary km-btn-sm");
                builder.AddAttribute(53, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Edit(g)));
                builder.AddContent(54, "Edytuj");
                builder.CloseElement();
                builder.AddMarkupContent(55, "\r\n                            ");
                builder.OpenElement(56, "button");
                builder.AddAttribute(57, "type", "button");
                builder.AddAttribute(58, "class", "modern-btn btn-gradient-secondary km-btn-sm");
                // Setting _deleting only opens the confirmation modal; nothing is removed until
                // DeleteAsync runs.
                builder.AddAttribute(59, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _deleting = g; }));
                builder.AddMarkupContent(60, "Usuń");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // Okno edycji grupy
        if (_editing != null)
        {
            // The fragments below dereference _editing with the null-forgiving operator; they are
            // built only inside this branch, where _editing was checked.
            builder.OpenComponent<KmModal>(61);
            builder.AddComponentParameter(62, "Title", _editing.Id == null ? "Nowa grupa dodatków" : "Edycja grupy dodatków");
            builder.AddComponentParameter(63, "TitleId", "km-group-title");
            builder.AddComponentParameter(64, "Wide", true);
            builder.AddComponentParameter(65, "Busy", _saving);
            builder.AddComponentParameter(66, "Error", _error);
            // Closing discards the edit copy only; _groups is untouched because Edit works on a
            // fresh input object.
            builder.AddComponentParameter(67, "OnClose", EventCallback.Factory.Create(this, () => { _editing = null; }));
            builder.AddAttribute(68, "ChildContent", (RenderFragment)(body =>
            {
                body.OpenElement(69, "div");
                body.AddAttribute(70, "class", "km-form-row");

                body.OpenElement(71, "div");
                body.AddAttribute(72, "class", "form-field");
                body.AddMarkupContent(73, "<label class=\"form-label-modern\" for=\"km-group-name\">Nazwa grupy</label>\r\n                        ");
                body.OpenElement(74, "input");
                body.AddAttribute(75, "id", "km-group-name");
                body.AddAttribute(76, "class", "modern-input km-input-lg");
                body.AddAttribute(77, "maxlength", "60");
                body.AddAttribute(78, "placeholder", "np. Rozmiar");
                body.AddAttribute(79, "value", BindConverter.FormatValue(_editing!.Name));
                body.AddAttribute(80, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _editing!.Name = value, _editing!.Name));
                body.SetUpdatesAttributeName("value");
                body.CloseElement();
                body.CloseElement();
                body.AddMarkupContent(81, "\r\n                    ");

                body.OpenElement(82, "div");
                body.AddAttribute(83, "class", "form-field");
                body.AddMarkupContent(84, "<span class=\"form-label-modern\">Ile można wybrać</span>\r\n                        ");
                body.OpenElement(85, "div");
                body.AddAttribute(86, "class", "km-segmented");
                body.AddAttribute(87, "role", "radiogroup");
                body.AddAttribute(88, "aria-label", "Ile można wybrać");
                body.OpenElement(89, "button");
                body.AddAttribute(90, "type", "button");
                body.AddAttribute(91, "role", "radio");
                // The single/multiple choice is derived from Max alone: Max 1 selects "one",
                // anything above 1 selects "several".
                body.AddAttribute(92, "aria-checked", _editing!.Max == 1 ? "true" : "false");
                body.AddAttribute(93, "class", "km-segment " + (_editing!.Max == 1 ? "active" : ""));
                body.AddAttribute(94, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _editing!.Max = 1; }));
                body.AddMarkupContent(95, "Jedną opcję");
                body.CloseElement();
                body.AddMarkupContent(96, "\r\n                            ");
                body.OpenElement(97, "button");
                body.AddAttribute(98, "type", "button");
                body.AddAttribute(99, "role", "radio");
                body.AddAttribute(100, "aria-checked", _editing!.Max > 1 ? "true" : "false");
                body.AddAttribute(101, "class", "km-segment " + (_editing!.Max > 1 ? "active" : ""));
                // Switching to several options starts at the current row count but never below 2:
                // three rows give Max 3, one row gives 2. Blank rows are counted too.
                body.AddAttribute(102, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _editing!.Max = Math.Max(2, _options.Count); }));
                body.AddContent(103, "Kilka");
                body.CloseElement();
                body.CloseElement();
                // The limit field exists only in multi mode; typing 1 there sets Max to 1, which
                // switches the segment back to single and hides this field.
                if (_editing!.Max > 1)
                {
                    body.OpenElement(104, "label");
                    body.AddAttribute(105, "class", "km-inline km-small-field");
                    body.AddMarkupContent(106, "<span>najwięcej</span>\r\n                                ");
                    body.OpenElement(107, "input");
                    body.AddAttribute(108, "type", "number");
                    body.AddAttribute(109, "class", "modern-input");
                    body.AddAttribute(110, "id", "km-group-max");
                    // The min and max attributes only guide the browser; the binder writes any
                    // parsed integer into Max, and InvariantCulture fixes the number format.
                    body.AddAttribute(111, "min", "2");
                    body.AddAttribute(112, "max", "30");
                    body.AddAttribute(113, "value", BindConverter.FormatValue(_editing!.Max, CultureInfo.InvariantCulture));
                    body.AddAttribute(114, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => _editing!.Max = value, _editing!.Max, CultureInfo.InvariantCulture));
                    body.SetUpdatesAttributeName("value");
                    body.CloseElement();
                    body.CloseElement();
                }
                body.CloseElement();
                body.CloseElement();
                body.AddMarkupContent(115, "\r\n                ");

                body.OpenElement(116, "label");
                body.AddAttribute(117, "class", "km-check km-check-strong");
                body.OpenElement(118, "input");
                body.AddAttribute(119, "type", "checkbox");
                body.AddAttribute(120, "id", "km-group-required");
                body.AddAttribute(121, "checked", BindConverter.FormatValue(_editing!.Required));
                // The modal has no input for Min; SaveAsync derives it from this flag when saving.
                body.AddAttribute(122, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => _editing!.Required = value, _editing!.Required));
                body.SetUpdatesAttributeName("checked");
                body.CloseElement();
                body.AddMarkupContent(123, "\r\n                    ");
                body.AddMarkupContent(124, "<span>Kasjer musi wybrać (np. rozmiar) — bez tego pozycja nie trafi do paragonu</span>");
                body.CloseElement();
                body.AddMarkupContent(125, "\r\n\r\n                ");

                body.OpenElement(126, "div");
                body.AddAttribute(127, "class", "km-options");
                body.AddMarkupContent(128, "<div class=\"km-options-head\" aria-hidden=\"true\"><span>Opcja</span><span>Na paragonie</span><span>Dopłata (zł)</span><span>Domyślnie</span><span></span></div>");
                for (var i = 0; i < _options.Count; i++)
                {
                    var o = _options[i];
                    // The for variable is shared by all iterations, so it is copied into index;
                    // without the copy, the Move and delete closures would all see the final value
                    // of i, equal to _options.Count.
                    var index = i;
                    var number = (index + 1).ToString();

                    body.OpenElement(129, "div");
                    body.AddAttribute(130, "class", "km-option-row");
                    // Keying by the row object, not its position, keeps each row's input elements
                    // with its data after Move swaps rows or a row is removed.
                    body.SetKey(o);

                    body.OpenElement(131, "input");
                    body.AddAttribute(132, "class", "modern-input");
                    body.AddAttribute(133, "aria-label", "Nazwa opcji " + number);
                    body.AddAttribute(134, "maxlength", "60");
                    body.AddAttribute(135, "placeholder", "np. Duże");
                    body.AddAttribute(136, "value", BindConverter.FormatValue(o.Name));
                    // The binder closures capture o, so edits write straight into that OptionRow
                    // in _options.
                    body.AddAttribute(137, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => o.Name = value, o.Name));
                    body.SetUpdatesAttributeName("value");
                    body.CloseElement();
                    body.AddMarkupContent(138, "\r\n                            ");

                    body.OpenElement(139, "input");
                    body.AddAttribute(140, "class", "modern-input");
                    body.AddAttribute(141, "aria-label", "Na paragonie, opcja " + number);
                    body.AddAttribute(142, "maxlength", "20");
                    // When the name is blank the placeholder is a fixed example; otherwise it
                    // shows what PosModifierService.ShortNameFor produces from the name alone,
                    // which is what the hint text says prints when the field is left empty.
                    body.AddAttribute(143, "placeholder", ShortHint(o));
                    body.AddAttribute(144, "value", BindConverter.FormatValue(o.ShortName));
                    body.AddAttribute(145, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) => o.ShortName = value, o.ShortName));
                    body.SetUpdatesAttributeName("value");
                    body.CloseElement();
                    body.AddMarkupContent(146, "\r\n                            ");

                    body.OpenElement(147, "input");
                    body.AddAttribute(148, "class", "modern-input km-money");
                    body.AddAttribute(149, "aria-label", "Dopłata, opcja " + number);
                    body.AddAttribute(150, "inputmode", "decimal");
                    body.AddAttribute(151, "placeholder", "0,00");
                    body.AddAttribute(152, "value", BindConverter.FormatValue(o.Price));
                    body.AddAttribute(153, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => o.Price = value, o.Price));
                    body.SetUpdatesAttributeName("value");
                    body.CloseElement();
                    body.AddMarkupContent(154, "\r\n                            ");

                    body.OpenElement(155, "label");
                    body.AddAttribute(156, "class", "km-check km-option-default");
                    body.AddAttribute(157, "title", "Zaznaczona od razu");
                    body.OpenElement(158, "input");
                    body.AddAttribute(159, "type", "checkbox");
                    body.AddAttribute(160, "aria-label", "Domyślnie, opcja " + number);
                    body.AddAttribute(161, "checked", BindConverter.FormatValue(o.IsDefault));
                    body.AddAttribute(162, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => o.IsDefault = value, o.IsDefault));
                    body.SetUpdatesAttributeName("checked");
                    body.CloseElement();
                    body.AddMarkupContent(163, "\r\n                                ");
                    body.AddMarkupContent(164, "<span class=\"km-mobile-label\">Domyślnie</span>");
                    body.CloseElement();
                    body.AddMarkupContent(165, "\r\n                            ");

                    body.OpenElement(166, "div");
                    body.AddAttribute(167, "class", "km-option-tools");
                    body.OpenElement(168, "button");
                    body.AddAttribute(169, "type", "button");
                    body.AddAttribute(170, "class", "km-icon-btn");
                    body.AddAttribute(171, "aria-label", "Wyżej, opcja " + number);
                    // The first row cannot move up and the last cannot move down; Move also checks
                    // the bounds itself.
                    body.AddAttribute(172, "disabled", index == 0);
                    body.AddAttribute(173, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Move(index, -1)));
                    body.OpenComponent<KmIcon>(174);
                    body.AddComponentParameter(175, "Name", "up");
                    body.CloseComponent();
                    body.CloseElement();
                    body.AddMarkupContent(176, "\r\n                                ");
                    body.OpenElement(177, "button");
                    body.AddAttribute(178, "type", "button");
                    body.AddAttribute(179, "class", "km-icon-btn");
                    body.AddAttribute(180, "aria-label", "Niżej, opcja " + number);
                    body.AddAttribute(181, "disabled", index == _options.Count - 1);
                    body.AddAttribute(182, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Move(index, 1)));
                    body.OpenComponent<KmIcon>(183);
                    body.AddComponentParameter(184, "Name", "down");
                    body.CloseComponent();
                    body.CloseElement();
                    body.AddMarkupContent(185, "\r\n                                ");
                    body.OpenElement(186, "button");
                    body.AddAttribute(187, "type", "button");
                    body.AddAttribute(188, "class", "km-icon-btn km-danger");
                    body.AddAttribute(189, "aria-label", "Usuń opcję " + number);
                    // Removes by the index captured at render time, which matches the row's
                    // position because the list is rendered again after every change.
                    body.AddAttribute(190, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _options.RemoveAt(index)));
                    body.OpenComponent<KmIcon>(191);
                    body.AddComponentParameter(192, "Name", "trash");
                    body.CloseComponent();
                    body.CloseElement();
                    body.CloseElement();

                    body.CloseElement();
                }
                body.OpenElement(193, "button");
                body.AddAttribute(194, "type", "button");
                body.AddAttribute(195, "class", "km-link-btn");
                body.AddAttribute(196, "id", "km-option-add");
                // New rows start blank; rows left blank in both name and price are dropped by
                // SaveAsync.
                body.AddAttribute(197, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _options.Add(new OptionRow())));
                body.AddMarkupContent(198, "+ Dodaj opcję");
                body.CloseElement();
                body.AddMarkupContent(199, "\r\n                    ");
                body.AddMarkupContent(200, "<p class=\"km-note\">„Na paragonie” to dopisek do nazwy towaru: Latte + „duże” + „owsiane” = „Latte duże owsiane”. Puste = nazwa opcji małymi literami.</p>");
                body.CloseElement();
            }));
            builder.AddAttribute(201, "Footer", (RenderFragment)(footer =>
            {
                footer.OpenElement(202, "button");
                footer.AddAttribute(203, "type", "button");
                footer.AddAttribute(204, "class", "modern-btn btn-gradient-secondary");
                footer.AddAttribute(205, "disabled", _saving);
                footer.AddAttribute(206, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _editing = null; }));
                footer.AddContent(207, "Anuluj");
                footer.CloseElement();
                footer.AddMarkupContent(208, "\r\n                ");
                footer.OpenElement(209, "button");
                footer.AddAttribute(210, "type", "button");
                footer.AddAttribute(211, "id", "km-group-save");
                footer.AddAttribute(212, "class", "modern-btn btn-gradient-success");
                footer.AddAttribute(213, "disabled", _saving);
                footer.AddAttribute(214, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
                footer.AddContent(215, "Zapisz");
                footer.CloseElement();
            }));
            builder.CloseComponent();
        }

        // Potwierdzenie usunięcia grupy
        if (_deleting != null)
        {
            // The confirmation modal receives no error parameter, so a failed delete shows nothing
            // here.
            builder.OpenComponent<KmModal>(216);
            builder.AddComponentParameter(217, "Title", "Usunąć grupę dodatków?");
            builder.AddComponentParameter(218, "TitleId", "km-group-delete-title");
            builder.AddComponentParameter(219, "Busy", _saving);
            builder.AddComponentParameter(220, "OnClose", EventCallback.Factory.Create(this, () => { _deleting = null; }));
            builder.AddAttribute(221, "ChildContent", (RenderFragment)(body =>
            {
                body.OpenElement(222, "p");
                body.AddAttribute(223, "class", "km-lead");
                body.AddMarkupContent(224, "Grupa „");
                body.AddContent(225, _deleting!.Name);
                body.AddMarkupContent(226, "” zniknie ze wszystkich towarów (");
                // The product count comes from the same usage map as the list footer, so it
                // reflects the last load.
                body.AddContent(227, KmSession.Plural(_usage.GetValueOrDefault(_deleting!.Id), "towar", "towary", "towarów"));
                body.AddMarkupContent(228, "). Wystawione paragony się nie zmienią.");
                body.CloseElement();
            }));
            builder.AddAttribute(229, "Footer", (RenderFragment)(footer =>
            {
                footer.OpenElement(230, "button");
                footer.AddAttribute(231, "type", "button");
                footer.AddAttribute(232, "class", "modern-btn btn-gradient-secondary");
                footer.AddAttribute(233, "disabled", _saving);
                footer.AddAttribute(234, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _deleting = null; }));
                footer.AddContent(235, "Anuluj");
                footer.CloseElement();
                footer.AddMarkupContent(236, "\r\n                ");
                footer.OpenElement(237, "button");
                footer.AddAttribute(238, "type", "button");
                footer.AddAttribute(239, "id", "km-group-delete");
                footer.AddAttribute(240, "class", "modern-btn btn-gradient-warning");
                footer.AddAttribute(241, "disabled", _saving);
                footer.AddAttribute(242, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteAsync));
                footer.AddMarkupContent(243, "Usuń grupę");
                footer.CloseElement();
            }));
            builder.CloseComponent();
        }

        builder.OpenComponent<KmToast>(244);
        // Capturing the toast here is what makes _toast usable from the save and delete handlers.
        builder.AddComponentReferenceCapture(245, value => _toast = (KmToast)value);
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// The page's data arrives through one LoadAsync call; the first render happens before it
    /// completes, while _loading is still true.
    /// </summary>
    protected override Task OnInitializedAsync() => LoadAsync();

    /// <summary>
    /// Rebuilds groups and usage counts from the service. Counting takes one GroupsForProductAsync
    /// call per product id returned by ProductsWithModifiersAsync, adding 1 for each group that
    /// product uses.
    /// </summary>
    private async Task LoadAsync()
    {
        try
        {
            _groups = await Modifiers.ListGroupsAsync(_cts.Token);
            // Reset before counting so a reload after save or delete does not add to old totals.
            _usage = [];
            var productIds = await Modifiers.ProductsWithModifiersAsync(_cts.Token);
            foreach (var id in productIds)
            {
                // Example: if products 7 and 9 both return group 3, _usage[3] goes 0 → 1 → 2.
                foreach (var g in await Modifiers.GroupsForProductAsync(id, _cts.Token))
                    _usage[g.Id] = _usage.GetValueOrDefault(g.Id) + 1;
            }
        }
        catch (OperationCanceledException) { }
        finally { _loading = false; }
    }

    /// <summary>
    /// Opens the edit modal for a new group: no Id, single choice (Max 1), and two empty option
    /// rows to start.
    /// </summary>
    private void Add()
    {
        _error = null;
        _editing = new PosModifierGroupInput { Max = 1 };
        _options = [new OptionRow(), new OptionRow()];
    }

    /// <summary>
    /// Copies the group into a new input so edits can be cancelled without touching _groups.
    /// </summary>
    private void Edit(PosModifierGroup g)
    {
        _error = null;
        _editing = new PosModifierGroupInput
        {
            Id = g.Id,
            Name = g.Name,
            Required = g.Required,
            Min = g.Min,
            Max = g.Max,
        };
        // Zero surcharges become an empty string so the field shows its placeholder; other amounts
        // are written with PosFormat.Amount and read back on save with PosFormat.TryParse.
        _options = g.Options.Select(o => new OptionRow
        {
            Id = o.Id,
            Name = o.Name,
            ShortName = o.ShortName,
            Price = o.PriceDelta == 0 ? "" : PosFormat.Amount(o.PriceDelta),
            IsDefault = o.IsDefault,
        }).ToList();
    }

    /// <summary>
    /// Swaps a row with its neighbour; direction is -1 for up and +1 for down.
    /// </summary>
    private void Move(int index, int direction)
    {
        var target = index + direction;
        // Out-of-range moves do nothing, e.g. index 0 with direction -1 gives target -1 and
        // returns.
        if (target < 0 || target >= _options.Count) return;
        (_options[index], _options[target]) = (_options[target], _options[index]);
    }

    /// <summary>
    /// Validates and converts the option rows, saves the group, and on success closes the modal,
    /// reloads and shows a toast. On a service error the message stays in the open modal.
    /// </summary>
    private async Task SaveAsync()
    {
        // Guards against a click that arrives after the modal has closed.
        if (_editing == null) return;
        _error = null;
        var inputs = new List<PosModifierOptionInput>();
        // Rows with both name and price blank are skipped. A row with only a price is kept and
        // sent with whatever name it has.
        foreach (var o in _options.Where(o => !string.IsNullOrWhiteSpace(o.Name) || !string.IsNullOrWhiteSpace(o.Price)))
        {
            // A blank price stays 0, so an empty field means no surcharge.
            decimal value = 0;
            // The Unicode minus sign (−) is turned into an ASCII hyphen before parsing, so a
            // pasted "−1,50" parses like "-1,50".
            if (!string.IsNullOrWhiteSpace(o.Price) && !PosFormat.TryParse(o.Price.Replace('−', '-'), out value))
            {
                // Returns before _saving is set and before _editing.Options is assigned, so
                // nothing is sent and the rows already converted are discarded.
                _error = "Dopłata opcji „" + o.Name + "”: podaj kwotę w złotych (np. 2,00 albo -1,50).";
                return;
            }
            inputs.Add(new PosModifierOptionInput
            {
                Id = o.Id,
                Name = o.Name,
                ShortName = o.ShortName,
                PriceDelta = value,
                IsDefault = o.IsDefault,
            });
        }
        // Replaces the input's options with the converted rows, in their current on-screen order.
        _editing.Options = inputs;
        // Required groups get Min clamped to the range 1 to Max: Min 0 with Max 3 gives 1, and Min
        // 5 with Max 2 gives 2. Optional groups always save Min 0.
        _editing.Min = _editing.Required ? Math.Max(1, Math.Min(_editing.Min, _editing.Max)) : 0;

        // Set only after validation passes; the finally block clears it on every path out of the
        // try, including the early return on a service error.
        _saving = true;
        try
        {
            var result = await Modifiers.SaveGroupAsync(_editing, _cts.Token);
            // Leaves _editing set so the modal stays open with the service's message.
            if (!result.Ok) { _error = result.Error; return; }
            // Closed before the reload so the refreshed list renders without the modal.
            _editing = null;
            // Reloads everything, including usage counts, because a save can change a group's
            // options.
            await LoadAsync();
            _toast.Show("Zapisano dodatki: " + result.Value!.Name, false);
        }
        catch (OperationCanceledException) { }
        finally { _saving = false; }
    }

    /// <summary>
    /// Deletes the group that is awaiting confirmation, then reloads and shows a toast. Exceptions
    /// other than cancellation propagate, and _saving is still reset.
    /// </summary>
    private async Task DeleteAsync()
    {
        if (_deleting == null) return;
        _saving = true;
        try
        {
            // The name is captured before _deleting is cleared so the toast can still show it.
            var name = _deleting.Name;
            await Modifiers.DeleteGroupAsync(_deleting.Id, _cts.Token);
            _deleting = null;
            await LoadAsync();
            _toast.Show("Usunięto grupę dodatków: " + name, false);
        }
        catch (OperationCanceledException) { }
        finally { _saving = false; }
    }

    /// <summary>
    /// Builds the badge text from two parts: required or optional, then either "one option" or "up
    /// to N options", e.g. Max 3 gives "do 3 opcji".
    /// </summary>
    private static string Rule(PosModifierGroup g)
        => (g.Required ? "wymagana" : "nieobowiązkowa") + ", " + (g.Max == 1 ? "jedna opcja" : $"do {g.Max} opcji");

    /// <summary>Krótki dopisek na paragonie podpowiadany w polu — najczęściej wyraz pisany małymi literami.</summary>
    private static string ShortHint(OptionRow o)
        => string.IsNullOrWhiteSpace(o.Name)
            ? "np. duże"
            : PosModifierService.ShortNameFor(new PosModifierOptionInput { Name = o.Name });

    /// <summary>
    /// Cancelling first makes any pending service await end with OperationCanceledException, which
    /// the handlers catch.
    /// </summary>
    public void Dispose()
    {
        _cts.Cancel();
        _cts.Dispose();
    }
}
