/*
 * Shows receipts that the configured ERP has flagged with a fiscalization error, and lets the user
 * pick some and reset them so fiscalization runs again. The settings resolved at initialization
 * pick one of two views: an explanatory card when no ERP provider is set, or the receipt list.
 * Otherwise the list is fetched right away. The list, the selected ids, the loading and resetting
 * flags and the two toast messages are shared fields that the render methods read and the event
 * handlers change. A reset goes through the provider's API one id at a time, then reloads the list
 * and reports the outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FenteBex.MAUI.Shared.ExternalApi.Factories;
using FenteBex.MAUI.Shared.ExternalApi.Interfaces;
using FenteBex.Printers;
using FenteBex.Printers.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace FenteBex.MAUI.Shared.Pages
{
    /// <summary>
    /// Routable component with a hand-built render tree. The integer passed to each builder call is
    /// the diff sequence number; it must stay a fixed literal for each call site, including calls
    /// inside loops, or the renderer will mismatch elements between renders.
    /// </summary>
    [Route("/error-receipts")]
    public class ErrorReceipts : ComponentBase
    {
        /// <summary>
        /// Added as a valueless attribute on every dynamically built element. The same token is
        /// written by hand inside the static markup strings, so changing it here also means
        /// changing every literal copy.
        /// </summary>
        private const string CssScope = "b-d0cq7l7bjg";

        /// <summary>
        /// Gives the ERP API service for a provider; both loading and resetting ask it again on
        /// each call, and both handle a null result.
        /// </summary>
        [Inject] private ErpApiFactory erpApiFactory { get; set; } = default!;
        [Inject] private FiscalHelper.FiscalSettingsResolver fiscalSettingsResolver { get; set; } = default!;

        /// <summary>
        /// Stays null until OnInitializedAsync runs and is never re-read afterwards, so a change to
        /// the settings shows up only after the page is created again.
        /// </summary>
        private FiscalUserSettings? settings;
        /// <summary>
        /// Always replaced with a new list (never left null) by LoadErrorReceipts: on success, on a
        /// null API result, on a missing API and on an exception.
        /// </summary>
        private List<Receipt> errorReceipts = new();
        /// <summary>
        /// Holds ReceiptId values, not list indexes. LoadErrorReceipts clears it, so after each
        /// load it can only hold ids taken from the current list.
        /// </summary>
        private HashSet<string> selectedIds = new();
        /// <summary>
        /// isLoading disables the refresh button and replaces the list with a loading banner;
        /// isResetting disables the reset button and switches its label to a progress counter.
        /// </summary>
        private bool isLoading = false;
        private bool isResetting = false;
        /// <summary>
        /// A non-empty err or info makes BuildRenderTree show an error or success toast; an empty
        /// string hides it.
        /// </summary>
        private string err = "";
        private string info = "";
        /// <summary>
        /// Counts ids attempted in the current reset, failed ones included, so it reaches the full
        /// count even when every call fails.
        /// </summary>
        private int resetProgress = 0;

        /// <summary>
        /// True only when the list is non-empty and the selection size equals its size. With an
        /// empty list it stays false, so the header checkbox is unchecked and ToggleAll goes the
        /// select branch.
        /// </summary>
        private bool AllSelected => errorReceipts.Count > 0 && selectedIds.Count == errorReceipts.Count;

        /// <summary>
        /// Order of output: page title, page wrapper with header and lead text, then either the
        /// no-ERP card or the ERP card, then the toasts. The toasts sit outside the page wrapper,
        /// after both closing calls.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
                title.AddMarkupContent(2, "Paragony błędne - AB eParagon")));
            builder.CloseComponent();
            builder.AddMarkupContent(3, "\r\n\r\n");

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "sv sv-page");
            builder.AddAttribute(6, CssScope);
            builder.AddMarkupContent(7, "<header class=\"sv-head\" b-d0cq7l7bjg><div class=\"sv-wrap sv-head-row\" b-d0cq7l7bjg><span class=\"sv-ph-icon\" aria-hidden=\"true\" b-d0cq7l7bjg><svg class=\"sv-i\" b-d0cq7l7bjg><use href=\"#n-receipt-alert\" b-d0cq7l7bjg></use></svg></span>\r\n            <div class=\"sv-ph-title\" b-d0cq7l7bjg><h1 b-d0cq7l7bjg>Paragony błędne</h1></div></div></header>\r\n    ");

            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "sv-wrap sv-page-body");
            builder.AddAttribute(10, CssScope);
            builder.AddMarkupContent(11, "<p class=\"sv-lead\" b-d0cq7l7bjg>Dokumenty oznaczone w ERP statusem fiskalizacji „Błąd\". Zaznacz je i zresetuj, żeby aplikacja spróbowała wystawić paragon ponownie.</p>");

            // The same test as in OnInitializedAsync, so the list view appears only when loading
            // was tried.
            if (settings == null || settings.ErpProvider == ErpProviderType.None)
                RenderNoErpCard(builder);
            else
                RenderErpCard(builder, settings);

            builder.CloseElement();
            builder.CloseElement();

            // The toast sequence numbers start above every number used by the card methods, so
            // they never collide with one.
            if (!string.IsNullOrEmpty(err))
            {
                builder.OpenElement(211, "div");
                builder.AddAttribute(212, "class", "toast-notification toast-error");
                builder.AddAttribute(213, CssScope);
                builder.OpenElement(214, "div");
                builder.AddAttribute(215, "class", "toast-content");
                builder.AddAttribute(216, CssScope);
                builder.OpenElement(217, "span");
                builder.AddAttribute(218, CssScope);
                builder.AddContent(219, err);
                builder.CloseElement();
                builder.AddMarkupContent(220, "\r\n            ");
                builder.OpenElement(221, "button");
                builder.AddAttribute(222, "type", "button");
                builder.AddAttribute(223, "class", "toast-close-btn");
                // Clearing err inside an EventCallback created on this component triggers a
                // re-render, which drops the toast because err is now empty.
                builder.AddAttribute(224, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { err = ""; }));
                builder.AddAttribute(225, CssScope);
                builder.AddMarkupContent(226, "×");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            // Built the same way as the error toast, with its own sequence range, so both can show
            // at once, for example after a reset that partly failed.
            if (!string.IsNullOrEmpty(info))
            {
                builder.OpenElement(227, "div");
                builder.AddAttribute(228, "class", "toast-notification toast-success");
                builder.AddAttribute(229, CssScope);
                builder.OpenElement(230, "div");
                builder.AddAttribute(231, "class", "toast-content");
                builder.AddAttribute(232, CssScope);
                builder.OpenElement(233, "span");
                builder.AddAttribute(234, CssScope);
                builder.AddContent(235, info);
                builder.CloseElement();
                builder.AddMarkupContent(236, "\r\n            ");
                builder.OpenElement(237, "button");
                builder.AddAttribute(238, "type", "button");
                builder.AddAttribute(239, "class", "toast-close-btn");
                builder.AddAttribute(240, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { info = ""; }));
                builder.AddAttribute(241, CssScope);
                builder.AddMarkupContent(242, "×");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        /// <summary>
        /// Shown when settings are missing or the provider is None. It explains the page and points
        /// to the settings screen; it gives no action on receipts.
        /// </summary>
        private void RenderNoErpCard(RenderTreeBuilder builder)
        {
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "modern-card");
            builder.AddAttribute(14, "style", "border-left-color: #f59e0b;");
            builder.AddAttribute(15, CssScope);
            builder.AddMarkupContent(16, "<div class=\"card-header-modern\" style=\"display: flex; align-items: center; gap: 0.75rem;\" b-d0cq7l7bjg><span b-d0cq7l7bjg>Ta zakładka działa tylko w trybie ERP</span></div>\r\n            ");
            builder.AddMarkupContent(17, "<p style=\"margin-top: 0.5rem; font-size: 1rem; line-height: 1.6;\" b-d0cq7l7bjg><strong b-d0cq7l7bjg>Paragony błędne</strong> to lista dokumentów z bazy ERP (Subiekt GT / Nexo / Optima),\r\n                których fiskalizacja zakończyła się błędem (np. brak papieru, otwarta transakcja, drukarka\r\n                nie odpowiada). Z tej zakładki resetujesz ich status, żeby aplikacja spróbowała wystawić\r\n                je ponownie.\r\n            </p>\r\n            ");

            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "info-banner");
            builder.AddAttribute(20, "style", "margin-top: 1rem;");
            builder.AddAttribute(21, CssScope);
            builder.AddMarkupContent(22, "\r\n                Aktualnie pracujesz ");
            builder.AddMarkupContent(23, "<strong b-d0cq7l7bjg>bez trybu ERP</strong> (źródłem paragonów jest ");
            // Shows the application type from settings, or the fixed text OMS when settings is
            // null.
            builder.AddContent(24, settings?.ApplicationType.ToString() ?? "OMS");
            builder.AddMarkupContent(25, ").\r\n                Dla trybu OMS reset paragonu robisz w panelu OMS — zmień status zamówienia z powrotem\r\n                na ten, który aplikacja traktuje jako „do fiskalizacji\".\r\n            ");
            builder.CloseElement();

            builder.AddMarkupContent(26, "\r\n            ");
            builder.AddMarkupContent(27, "<div class=\"btn-right-container\" style=\"margin-top: 1rem;\" b-d0cq7l7bjg><a class=\"modern-btn btn-gradient-primary\" href=\"/\" style=\"text-decoration: none;\" b-d0cq7l7bjg>\r\n                    Przejdź do ustawień, żeby włączyć tryb ERP\r\n                </a></div>");
            builder.CloseElement();
        }

        /// <summary>
        /// The current settings come in as a non-null argument, so the method needs no null checks.
        /// Below the source banner and refresh button it shows one of three states: loading, empty,
        /// or the full list with its selection and reset controls.
        /// </summary>
        private void RenderErpCard(RenderTreeBuilder builder, FiscalUserSettings current)
        {
            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "modern-card");
            builder.AddAttribute(30, CssScope);
            builder.AddMarkupContent(31, "<div class=\"card-header-modern\" b-d0cq7l7bjg>Lista paragonów z błędem fiskalizacji</div>\r\n\r\n            ");

            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "info-banner");
            builder.AddAttribute(34, "style", "margin-bottom: 1rem;");
            builder.AddAttribute(35, CssScope);
            builder.AddMarkupContent(36, "\r\n                Źródło: ");
            builder.OpenElement(37, "strong");
            builder.AddAttribute(38, CssScope);
            builder.AddContent(39, current.ErpProvider);
            builder.CloseElement();
            builder.AddContent(40, " ");
            // The ERP start date shows in yyyy-MM-dd form inside parentheses only when it has a
            // value; otherwise an empty string is added.
            builder.AddContent(41, current.ERPStartDate.HasValue ? $"(od {current.ERPStartDate.Value:yyyy-MM-dd})" : "");
            builder.CloseElement();
            builder.AddMarkupContent(42, "\r\n\r\n            ");

            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "class", "btn-right-container");
            builder.AddAttribute(45, "style", "margin-bottom: 1rem;");
            builder.AddAttribute(46, CssScope);
            builder.OpenElement(47, "button");
            builder.AddAttribute(48, "class", "modern-btn btn-gradient-info");
            // Refresh calls the same LoadErrorReceipts as initialization, which also clears the
            // current selection.
            builder.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadErrorReceipts));
            // Disabled while a load is running, so two overlapping loads cannot both write to
            // errorReceipts.
            builder.AddAttribute(50, "disabled", isLoading);
            builder.AddAttribute(51, CssScope);
            builder.AddMarkupContent(52, "\r\n                    Odśwież listę\r\n                ");
            builder.CloseElement();
            builder.CloseElement();

            // isLoading wins over list contents, so during a refresh the old rows are hidden even
            // though errorReceipts still holds them until the fetch returns.
            if (isLoading)
            {
                builder.AddMarkupContent(53, "<div class=\"info-banner\" b-d0cq7l7bjg>Pobieranie paragonów z ERP...</div>");
            }
            else if (errorReceipts.Count == 0)
            {
                // Also shown after a failed load, since the failure path empties errorReceipts;
                // the error toast then appears alongside this banner.
                builder.AddMarkupContent(54, "<div class=\"success-banner\" b-d0cq7l7bjg>\r\n                    Nie ma żadnych paragonów z błędem fiskalizacji w bazie ERP.\r\n                </div>");
            }
            else
            {
                // Desktop table and mobile cards are both always rendered from the same list and
                // selection; the desktop-only and mobile-only classes decide which one is visible.
                RenderSelectAll(builder);
                RenderDesktopTable(builder);
                RenderMobileCards(builder);
                RenderResetActions(builder);
            }

            builder.CloseElement();
        }

        /// <summary>
        /// Row that selects or clears the whole list, with a count of all loaded receipts (not of
        /// the selected ones).
        /// </summary>
        private void RenderSelectAll(RenderTreeBuilder builder)
        {
            builder.OpenElement(55, "div");
            builder.AddAttribute(56, "class", "form-grid");
            builder.AddAttribute(57, "style", "grid-template-columns: 1fr; gap: 0.5rem;");
            builder.AddAttribute(58, CssScope);
            builder.OpenElement(59, "div");
            builder.AddAttribute(60, "class", "checkbox-item");
            builder.AddAttribute(61, "style", "background: #f8f9fa; cursor: pointer;");
            // The whole row is clickable and calls ToggleAll, so the user can click outside the
            // checkbox.
            builder.AddAttribute(62, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleAll));
            builder.AddAttribute(63, CssScope);
            builder.OpenElement(64, "input");
            builder.AddAttribute(65, "type", "checkbox");
            builder.AddAttribute(66, "checked", AllSelected);
            // Stopping the checkbox's click from bubbling keeps the row's onclick from running
            // too; otherwise onchange and the row click would both call ToggleAll and cancel each
            // other out.
            builder.AddEventStopPropagationAttribute(67, "onclick", true);
            builder.AddAttribute(68, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ToggleAll));
            builder.AddAttribute(69, CssScope);
            builder.CloseElement();
            builder.AddMarkupContent(70, "\r\n                        ");
            builder.OpenElement(71, "span");
            builder.AddAttribute(72, CssScope);
            builder.OpenElement(73, "strong");
            builder.AddAttribute(74, CssScope);
            builder.AddContent(75, "Zaznacz wszystkie (");
            builder.AddContent(76, errorReceipts.Count);
            builder.AddContent(77, ")");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Wide-screen view: one row per receipt with number, order number, date, payment method
        /// and NIP, where a click anywhere on the row toggles its selection.
        /// </summary>
        private void RenderDesktopTable(RenderTreeBuilder builder)
        {
            builder.OpenElement(78, "div");
            builder.AddAttribute(79, "class", "desktop-only");
            builder.AddAttribute(80, "style", "overflow-x: auto; margin-top: 1rem;");
            builder.AddAttribute(81, CssScope);
            builder.OpenElement(82, "table");
            builder.AddAttribute(83, "style", "width: 100%; border-collapse: collapse;");
            builder.AddAttribute(84, CssScope);
            builder.AddMarkupContent(85, "<thead b-d0cq7l7bjg><tr style=\"background: var(--global-palette4); color: white;\" b-d0cq7l7bjg><th style=\"padding: 0.75rem; text-align: left; width: 40px;\" b-d0cq7l7bjg></th>\r\n                                <th style=\"padding: 0.75rem; text-align: left;\" b-d0cq7l7bjg>Numer dokumentu</th>\r\n                                <th style=\"padding: 0.75rem; text-align: left;\" b-d0cq7l7bjg>Numer zamówienia</th>\r\n                                <th style=\"padding: 0.75rem; text-align: left;\" b-d0cq7l7bjg>Data</th>\r\n                                <th style=\"padding: 0.75rem; text-align: left;\" b-d0cq7l7bjg>Płatność</th>\r\n                                <th style=\"padding: 0.75rem; text-align: left;\" b-d0cq7l7bjg>NIP</th></tr></thead>\r\n                        ");
            builder.OpenElement(86, "tbody");
            builder.AddAttribute(87, CssScope);

            // Each pass captures its own r, so every row's handlers toggle that row's ReceiptId
            // and not the last one in the list.
            foreach (var r in errorReceipts)
            {
                builder.OpenElement(88, "tr");
                builder.AddAttribute(89, "style", "border-bottom: 1px solid var(--border-color); cursor: pointer;");
                builder.AddAttribute(90, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleSelected(r.ReceiptId)));
                builder.AddAttribute(91, CssScope);

                builder.OpenElement(92, "td");
                builder.AddAttribute(93, "style", "padding: 0.75rem;");
                builder.AddAttribute(94, CssScope);
                builder.OpenElement(95, "input");
                builder.AddAttribute(96, "type", "checkbox");
                builder.AddAttribute(97, "checked", selectedIds.Contains(r.ReceiptId));
                // Same bubbling guard as in the select-all row: a checkbox click only fires
                // onchange, not also the row's onclick, so one click toggles once.
                builder.AddEventStopPropagationAttribute(98, "onclick", true);
                builder.AddAttribute(99, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => ToggleSelected(r.ReceiptId)));
                builder.AddAttribute(100, CssScope);
                builder.CloseElement();
                builder.CloseElement();

                builder.AddMarkupContent(101, "\r\n                                    ");
                builder.OpenElement(102, "td");
                builder.AddAttribute(103, "style", "padding: 0.75rem; font-family: 'Consolas', monospace;");
                builder.AddAttribute(104, CssScope);
                builder.AddContent(105, r.ReceiptFullNr);
                builder.CloseElement();

                builder.AddMarkupContent(106, "\r\n                                    ");
                builder.OpenElement(107, "td");
                builder.AddAttribute(108, "style", "padding: 0.75rem;");
                builder.AddAttribute(109, CssScope);
                builder.AddContent(110, r.OrderNumber);
                builder.CloseElement();

                builder.AddMarkupContent(111, "\r\n                                    ");
                builder.OpenElement(112, "td");
                builder.AddAttribute(113, "style", "padding: 0.75rem;");
                builder.AddAttribute(114, CssScope);
                builder.AddContent(115, r.DateAdd.ToString("yyyy-MM-dd HH:mm"));
                builder.CloseElement();

                builder.AddMarkupContent(116, "\r\n                                    ");
                builder.OpenElement(117, "td");
                builder.AddAttribute(118, "style", "padding: 0.75rem;");
                builder.AddAttribute(119, CssScope);
                builder.AddContent(120, r.PaymentMethod);
                builder.CloseElement();

                builder.AddMarkupContent(121, "\r\n                                    ");
                builder.OpenElement(122, "td");
                builder.AddAttribute(123, "style", "padding: 0.75rem;");
                builder.AddAttribute(124, CssScope);
                // An empty or null NIP shows as a dash, so the column keeps a value; the mobile
                // cards instead omit the NIP row.
                builder.AddContent(125, string.IsNullOrEmpty(r.Nip) ? "—" : r.Nip);
                builder.CloseElement();

                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Narrow-screen view of the same receipts as cards. A click on the card or on its checkbox
        /// toggles the selection, and a selected card gets the is-selected class.
        /// </summary>
        private void RenderMobileCards(RenderTreeBuilder builder)
        {
            builder.OpenElement(126, "div");
            builder.AddAttribute(127, "class", "mobile-only");
            builder.AddAttribute(128, "style", "margin-top: 0.75rem;");
            builder.AddAttribute(129, CssScope);
            builder.OpenElement(130, "div");
            builder.AddAttribute(131, "class", "data-card-list");
            builder.AddAttribute(132, CssScope);

            foreach (var r in errorReceipts)
            {
                builder.OpenElement(133, "div");
                // The trailing space stays when the card is not selected, which has no effect on
                // the class list.
                builder.AddAttribute(134, "class", "data-card error-receipt-card " + (selectedIds.Contains(r.ReceiptId) ? "is-selected" : ""));
                builder.AddAttribute(135, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleSelected(r.ReceiptId)));
                builder.AddAttribute(136, CssScope);
                // Keying cards by ReceiptId lets the diff match cards to receipts by id rather
                // than by position when the list changes after a reload.
                builder.SetKey(r.ReceiptId);

                builder.OpenElement(137, "div");
                builder.AddAttribute(138, "class", "data-card-title");
                builder.AddAttribute(139, CssScope);
                builder.OpenElement(140, "label");
                builder.AddAttribute(141, "class", "error-receipt-check");
                // Propagation is stopped on the label, not on the input, because clicking the
                // label text also toggles the checkbox through the label's default behaviour; the
                // card's onclick would otherwise toggle it back.
                builder.AddEventStopPropagationAttribute(142, "onclick", true);
                builder.AddAttribute(143, CssScope);
                builder.OpenElement(144, "input");
                builder.AddAttribute(145, "type", "checkbox");
                builder.AddAttribute(146, "checked", selectedIds.Contains(r.ReceiptId));
                builder.AddAttribute(147, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => ToggleSelected(r.ReceiptId)));
                builder.AddAttribute(148, CssScope);
                builder.CloseElement();
                builder.AddMarkupContent(149, "\r\n                                        ");
                builder.OpenElement(150, "span");
                builder.AddAttribute(151, "style", "font-family: 'Consolas', monospace;");
                builder.AddAttribute(152, CssScope);
                builder.AddContent(153, r.ReceiptFullNr);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                builder.AddMarkupContent(154, "\r\n                                ");
                builder.OpenElement(155, "div");
                builder.AddAttribute(156, "class", "data-card-row");
                builder.AddAttribute(157, CssScope);
                builder.AddMarkupContent(158, "<span class=\"label\" b-d0cq7l7bjg>Zamówienie</span>");
                builder.OpenElement(159, "span");
                builder.AddAttribute(160, "class", "value");
                builder.AddAttribute(161, CssScope);
                builder.AddContent(162, r.OrderNumber);
                builder.CloseElement();
                builder.CloseElement();

                builder.AddMarkupContent(163, "\r\n                                ");
                builder.OpenElement(164, "div");
                builder.AddAttribute(165, "class", "data-card-row");
                builder.AddAttribute(166, CssScope);
                builder.AddMarkupContent(167, "<span class=\"label\" b-d0cq7l7bjg>Data</span>");
                builder.OpenElement(168, "span");
                builder.AddAttribute(169, "class", "value");
                builder.AddAttribute(170, CssScope);
                builder.AddContent(171, r.DateAdd.ToString("yyyy-MM-dd HH:mm"));
                builder.CloseElement();
                builder.CloseElement();

                builder.AddMarkupContent(172, "\r\n                                ");
                builder.OpenElement(173, "div");
                builder.AddAttribute(174, "class", "data-card-row");
                builder.AddAttribute(175, CssScope);
                builder.AddMarkupContent(176, "<span class=\"label\" b-d0cq7l7bjg>Płatność</span>");
                builder.OpenElement(177, "span");
                builder.AddAttribute(178, "class", "value");
                builder.AddAttribute(179, CssScope);
                builder.AddContent(180, r.PaymentMethod);
                builder.CloseElement();
                builder.CloseElement();

                // Unlike the desktop table, the NIP row is left out entirely when there is no NIP.
                if (!string.IsNullOrEmpty(r.Nip))
                {
                    builder.OpenElement(181, "div");
                    builder.AddAttribute(182, "class", "data-card-row");
                    builder.AddAttribute(183, CssScope);
                    builder.AddMarkupContent(184, "<span class=\"label\" b-d0cq7l7bjg>NIP</span>");
                    builder.OpenElement(185, "span");
                    builder.AddAttribute(186, "class", "value");
                    builder.AddAttribute(187, CssScope);
                    builder.AddContent(188, r.Nip);
                    builder.CloseElement();
                    builder.CloseElement();
                }

                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Warning text plus the reset button, whose label shows the selected count, or a progress
        /// counter while a reset runs.
        /// </summary>
        private void RenderResetActions(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(189, "<div class=\"warning-banner\" style=\"margin-top: 1.5rem;\" b-d0cq7l7bjg>\r\n                    Po zresetowaniu, aplikacja ponownie spróbuje zafiskalizować zaznaczone paragony.\r\n                    Najczęstsze przyczyny pierwotnego błędu (brak papieru, brak połączenia z drukarką, otwarta transakcja)\r\n                    powinny być rozwiązane przed resetem.\r\n                </div>");

            builder.OpenElement(190, "div");
            builder.AddAttribute(191, "class", "btn-right-container error-receipts-actions");
            builder.AddAttribute(192, "style", "margin-top: 1rem;");
            builder.AddAttribute(193, CssScope);
            builder.OpenElement(194, "button");
            builder.AddAttribute(195, "class", "modern-btn btn-gradient-warning");
            builder.AddAttribute(196, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetSelected));
            // Disabled with nothing selected, since ResetSelected would return early, and during a
            // reset, so a second run cannot start over the first.
            builder.AddAttribute(197, "disabled", selectedIds.Count == 0 || isResetting);
            builder.AddAttribute(198, CssScope);

            // Progress is shown against the live selection size; with four ids selected and two
            // calls finished the label reads 2 / 4.
            if (isResetting)
            {
                builder.OpenElement(199, "span");
                builder.AddAttribute(200, CssScope);
                builder.AddContent(201, "Resetowanie... (");
                builder.AddContent(202, resetProgress);
                builder.AddContent(203, " / ");
                builder.AddContent(204, selectedIds.Count);
                builder.AddContent(205, ")");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(206, "span");
                builder.AddAttribute(207, CssScope);
                builder.AddContent(208, "Zresetuj zaznaczone (");
                builder.AddContent(209, selectedIds.Count);
                builder.AddContent(210, ")");
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Reads the settings once and loads the list only for a configured provider; for no
        /// provider the no-ERP card renders with an empty list.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            // The false argument is passed through to the resolver as it stands; the result may be
            // null, which every later check allows for.
            settings = fiscalSettingsResolver.GetFiscalUserSettings(false);
            if (settings != null && settings.ErpProvider != ErpProviderType.None)
                await LoadErrorReceipts();
        }

        /// <summary>
        /// Fetches the receipts with a fiscal error from the provider's API into errorReceipts. It
        /// is called at startup, by the refresh button and after each reset, and on every path it
        /// leaves a non-null list and isLoading false.
        /// </summary>
        private async Task LoadErrorReceipts()
        {
            // Repeats the settings guard so a direct call cannot reach the factory with no
            // provider.
            if (settings == null || settings.ErpProvider == ErpProviderType.None)
                return;
            isLoading = true;
            err = "";
            // Clearing the selection before fetching means no id from the old list can stay
            // selected once it is no longer loaded.
            selectedIds.Clear();
            // Renders the loading state before the first await, so the banner and the disabled
            // button show while the request is in flight.
            StateHasChanged();
            try
            {
                // The missing-API case returns from inside the try, so the finally block still
                // resets isLoading and re-renders.
                var api = erpApiFactory.GetApiService(settings.ErpProvider);
                if (api == null)
                {
                    err = $"Brak implementacji ERP dla {settings.ErpProvider}.";
                    errorReceipts = new List<Receipt>();
                    return;
                }

                var list = await api.GetReceiptsWithFiscalError();
                // A null result from the API counts as an empty list, which then shows the success
                // banner.
                errorReceipts = list ?? new List<Receipt>();
            }
            catch (Exception ex)
            {
                // Any exception from the factory or the fetch becomes a toast message and an empty
                // list instead of reaching the renderer.
                err = "Błąd pobierania paragonów: " + ex.Message;
                errorReceipts = new List<Receipt>();
            }
            finally
            {
                // Runs on success, on the missing-API return and after an exception, so the page
                // never stays stuck in the loading state.
                isLoading = false;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Toggles one id in or out of the selection.
        /// </summary>
        private void ToggleSelected(string receiptId)
        {
            // HashSet.Add returns false when the id is already there, so one call either adds or
            // removes: toggling A on an empty set gives {A}, toggling A again gives {}.
            if (!selectedIds.Add(receiptId))
                selectedIds.Remove(receiptId);
        }

        /// <summary>
        /// Clears the selection when everything is selected, or selects every loaded receipt. With
        /// 3 receipts and 1 selected, one call selects all 3, and a second call clears them.
        /// </summary>
        private void ToggleAll()
        {
            // The else branch replaces the set object rather than filling the old one; the reset
            // loop is not affected because it walks its own copy.
            if (AllSelected)
                selectedIds.Clear();
            else
                selectedIds = errorReceipts.Select(r => r.ReceiptId).ToHashSet();
        }

        /// <summary>
        /// Resets each selected receipt's error status through the provider's API, one id at a
        /// time, updating the counter after each. It then reloads the list and shows either a
        /// success toast or an error toast with the failures.
        /// </summary>
        private async Task ResetSelected()
        {
            if (settings == null || settings.ErpProvider == ErpProviderType.None)
                return;
            // An empty selection returns before any state changes, so no progress label or toast
            // appears.
            if (selectedIds.Count == 0)
                return;

            // Clearing both messages first means any toast seen after the run comes from this run.
            isResetting = true;
            resetProgress = 0;
            err = "";
            info = "";
            // Renders the disabled button and the 0 / n counter before the first await.
            StateHasChanged();

            // Asked for again here rather than reused from the last load, so a provider with no
            // API is caught before any id is sent.
            var api = erpApiFactory.GetApiService(settings.ErpProvider);
            if (api == null)
            {
                err = $"Brak implementacji ERP dla {settings.ErpProvider}.";
                // Only the flag is reset on this path and no render is requested here.
                isResetting = false;
                return;
            }

            // Each failure is stored as "id: message"; the final toast lists at most the first
            // three. For example, 5 selected with 4 failures gives "Zresetowano 1 z 5" followed by
            // three of the four messages.
            var failed = new List<string>();
            // Walks a copy because rows stay clickable during the run, and toggling a row while a
            // call is awaited would otherwise change the set being enumerated.
            foreach (var id in selectedIds.ToList())
            {
                try
                {
                    // Calls are awaited one after another, so the counter moves in order and the
                    // ERP never gets these resets in parallel.
                    await api.ResetReceiptError(id);
                }
                catch (Exception ex)
                {
                    // A failing id is recorded and the loop goes on, so one bad receipt does not
                    // stop the rest of the batch.
                    failed.Add($"{id}: {ex.Message}");
                }
                // Counts every attempt, successful or not, and re-renders so the label advances
                // after each id.
                resetProgress++;
                StateHasChanged();
            }

            // The flag is cleared before the reload so the buttons do not stay disabled while the
            // list is fetched again.
            isResetting = false;
            // The size is taken before LoadErrorReceipts clears the selection, since afterwards it
            // would always be zero.
            var total = selectedIds.Count;
            // Reloading clears the selection and err and fetches the list again. Documents whose
            // reset worked drop out of the list, and failed ones stay selectable for another try.
            await LoadErrorReceipts();

            // The outcome is set after the reload, so it stays on screen; info was cleared at the
            // start, so it holds only this run's success.
            if (failed.Count == 0)
                info = $"Zresetowano {total} paragonów. Aplikacja spróbuje je ponownie zafiskalizować.";
            else
                err = $"Zresetowano {total - failed.Count} z {total}. " +
                      $"Błędy: {string.Join("; ", failed.Take(3))}";
        }
    }
}
