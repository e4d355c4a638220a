/*
 * Shows a routed details page for one stored receipt. OnParametersSetAsync loads the receipt and
 * its product lines from a fresh database context, sets an error text when the receipt is missing
 * or has an expiry time, and builds two base64 PDF strings from its signed payload.
 * BuildRenderTree then draws the header, the general information, the product lines as both a
 * table and a mobile list, and one visualisation card chosen from those fields. The fields err,
 * receipt, b64 and jwsPdfB64 carry the loaded state from loading into rendering. The recovery
 * child component gets OnParametersSetAsync as its change callback, so a change there reloads the
 * whole page from the database.
 */
using FenteBex.MAUI.Shared.Components;
using FenteBex.MAUI.Shared.Data;
using FenteBex.MAUI.Shared.FiscalHelper;
using FenteBex.MAUI.Shared.Services;
using FenteBex.MAUI.Shared.Services.Pdf;
using FenteBex.Printers;
using FenteBex.Printers.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace FenteBex.MAUI.Shared.Pages
{
    /// <summary>
    /// The {receiptId} segment binds to ReceiptId by name, ignoring case. Any string is accepted
    /// here; the database lookup in OnParametersSetAsync decides whether a receipt with that id
    /// exists.
    /// </summary>
    [Route("/receiptDetails/{receiptId}")]
    public class ReceiptDetails : ComponentBase
    {
        [Inject]
        private ILogger<ReceiptDetails> _log { get; set; }
        [Inject]
        private NavigationManager _nav { get; set; }
        [Inject]
        private PersonalizationService _personalization { get; set; }
        /// <summary>
        /// Supplies the fiscal user settings read on every load: the printer connection details
        /// that pick the protocol for extracting the signed payload, and the BDO value passed into
        /// the visualisation PDF.
        /// </summary>
        [Inject]
        private FiscalSettingsResolver _fiscalSettingsResolver { get; set; }

        /// <summary>
        /// A factory rather than one shared context, so each load opens its own short-lived context
        /// and disposes it when the method ends.
        /// </summary>
        [Inject]
        IDbContextFactory<ApplicationDbContext> dbFactory { get; set; }

        /// <summary>
        /// Defaults to an empty string so it is never null in the title or heading. An empty id
        /// simply finds no receipt and shows the missing-receipt error.
        /// </summary>
        [Parameter]
        public string ReceiptId { get; set; } = "";

        /// <summary>
        /// Bare attribute that scoped CSS selectors match. The same literal is also written
        /// straight into the static markup strings below, so renaming it means changing every
        /// occurrence, or those elements lose their styles.
        /// </summary>
        private const string Scope = "b-d7th20tfsz";

        /// <summary>
        /// Error text for the warning card. It is cleared at the start of every load, then set when
        /// the receipt is missing or has an expiry time.
        /// </summary>
        private string err = "";
        /// <summary>
        /// Null before the first load finishes and when the id is not found. Every
        /// receipt-dependent section in BuildRenderTree is skipped while it is null.
        /// </summary>
        private Receipt? receipt;
        /// <summary>
        /// An empty value means no PDF is available. A non-empty value drives the download link and
        /// the iframe preview, and the visualisation branch order tests it before the link-only and
        /// fallback cases.
        /// </summary>
        private string b64 = "";          // wizualizacja do wyświetlenia
        /// <summary>
        /// Offered only as a second download inside the visualisation card, so it is never shown
        /// when b64 is empty, even if this field has a value.
        /// </summary>
        private string jwsPdfB64 = "";    // podpisany plik e-paragonu zapakowany w PDF

        /// <summary>
        /// Each sequence number marks a call site, not an element, so the renderer can match frames
        /// between renders. Rows emitted by a loop reuse the same numbers for every row. New calls
        /// need numbers that keep increasing in source order.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            // The title content is built by its own child builder, so its numbers 2 to 4 do not
            // clash with the outer numbering.
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
            {
                title.AddContent(2, "Paragon ");
                title.AddContent(3, ReceiptId);
                title.AddContent(4, " - AB eParagon");
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(5, "\r\n\r\n");

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "sv sv-page");
            builder.AddAttribute(8, Scope);

            // nagłówek strony
            builder.OpenElement(9, "header");
            builder.AddAttribute(10, "class", "sv-head");
            builder.AddAttribute(11, Scope);
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "sv-wrap sv-head-row");
            builder.AddAttribute(14, Scope);
            builder.AddMarkupContent(15, "<span class=\"sv-ph-icon\" aria-hidden=\"true\" b-d7th20tfsz><svg class=\"sv-i\" b-d7th20tfsz><use href=\"#n-receipt\" b-d7th20tfsz></use></svg></span>\r\n            ");
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "sv-ph-title");
            builder.AddAttribute(18, Scope);
            builder.OpenElement(19, "h1");
            builder.AddAttribute(20, Scope);
            builder.AddContent(21, "Paragon ");
            builder.AddContent(22, ReceiptId);
            builder.CloseElement();
            // The sub-header needs the loaded receipt, so it is left out before loading finishes
            // and when the id is not found.
            if (receipt != null)
            {
                builder.OpenElement(23, "span");
                builder.AddAttribute(24, "class", "sv-ph-sub");
                builder.AddAttribute(25, Scope);
                // Badge precedence: the paper-print flag wins over email delivery, which wins over
                // the default badge. A receipt flagged for both paper print and email shows only
                // the paper badge.
                if (receipt.BypassEParagon)
                    builder.AddMarkupContent(26, "<span class=\"label-badge\" style=\"background:#fff2cc; color:#8b6f00;\" b-d7th20tfsz>Wydruk papierowy</span>");
                else if (receipt.EmailDelivery)
                    builder.AddMarkupContent(27, "<span class=\"label-badge\" style=\"background:#d6e6f5; color:#0f4d8b;\" b-d7th20tfsz>Wysyłka mailem</span>");
                else
                    builder.AddMarkupContent(28, "<span class=\"label-badge\" style=\"background:#d6f5e3; color:#0f6d3a;\" b-d7th20tfsz>eParagon</span>");
                builder.OpenElement(29, "span");
                builder.AddAttribute(30, "style", "margin-left: 0.5rem;");
                builder.AddAttribute(31, Scope);
                builder.AddContent(32, receipt.OrderNumber);
                builder.CloseElement();
                // Closes the sub-header span. The three closes after the if block end the title
                // div, the row div and the header, in that order.
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(33, "\r\n    ");

            // treść strony
            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "sv-wrap sv-page-body");
            builder.AddAttribute(36, Scope);

            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "class", "btn-right-container");
            builder.AddAttribute(39, "style", "margin-bottom: 1rem;");
            builder.AddAttribute(40, Scope);
            builder.OpenElement(41, "button");
            builder.AddAttribute(42, "class", "modern-btn btn-gradient-secondary");
            // The callback is bound to this component, so the click is dispatched through it
            // before GoBack navigates away.
            builder.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
            builder.AddAttribute(44, Scope);
            builder.AddMarkupContent(45, "← Wróć do listy");
            builder.CloseElement();
            builder.CloseElement();

            // err can be set while a receipt is also loaded, as in the expired case, so this
            // warning and the full details can show together.
            if (!string.IsNullOrEmpty(err))
            {
                builder.OpenElement(46, "div");
                builder.AddAttribute(47, "class", "modern-card");
                builder.AddAttribute(48, Scope);
                builder.OpenElement(49, "div");
                builder.AddAttribute(50, "class", "warning-banner");
                builder.AddAttribute(51, Scope);
                builder.AddContent(52, err);
                builder.CloseElement();
                builder.CloseElement();
            }

            if (receipt != null)
            {
                // The recovery panel is rendered only when both the printer receipt number and its
                // day are present. If either is null the panel is left out.
                if (receipt.ElzabReceiptNo.HasValue && receipt.ElzfenteBexDay.HasValue)
                {
                    builder.OpenComponent<ElzabReceiptRecovery>(53);
                    builder.AddComponentParameter(54, "Receipt", receipt);
                    // Passing OnParametersSetAsync as the callback makes the child reload the
                    // receipt and rebuild both PDFs, after which this component re-renders with
                    // the fresh values.
                    builder.AddComponentParameter(55, "OnChanged", EventCallback.Factory.Create(this, OnParametersSetAsync));
                    builder.CloseComponent();
                }

                // DateTime.MinValue serves as the not-fiscalised marker on this page. The printer
                // memory panel and the fiscalisation date field below both test for it.
                if (receipt.FiscalizationDate != DateTime.MinValue)
                {
                    builder.OpenComponent<PrinterMemoryReceiptInfo>(56);
                    builder.AddComponentParameter(57, "ReceiptId", receipt.ReceiptId);
                    builder.CloseComponent();
                }

                // informacje ogólne
                builder.OpenElement(58, "div");
                builder.AddAttribute(59, "class", "modern-card");
                builder.AddAttribute(60, Scope);
                builder.AddMarkupContent(61, "<div class=\"card-header-modern\" b-d7th20tfsz>Informacje ogólne</div>\r\n            ");
                builder.OpenElement(62, "div");
                builder.AddAttribute(63, "class", "form-grid");
                builder.AddAttribute(64, Scope);

                // These strings only reproduce whitespace between fields as text nodes. They have
                // no effect on layout beyond that.
                const string fieldIndent = "\r\n                    ";
                const string separator = "\r\n                ";
                // Each AddReadonlyField call uses eight sequence numbers from its start (65 to 72
                // here). The separator after it takes 73 and the next field starts at 74, so every
                // new field must keep that step of nine.
                AddReadonlyField(builder, 65, "Numer paragonu", OrDash(receipt.ReceiptFullNr), fieldIndent);
                builder.AddMarkupContent(73, separator);
                AddReadonlyField(builder, 74, "Numer zamówienia", receipt.OrderNumber, fieldIndent);
                builder.AddMarkupContent(82, separator);
                AddReadonlyField(builder, 83, "Data dodania", receipt.DateAdd.ToString("yyyy-MM-dd HH:mm:ss"), fieldIndent);
                builder.AddMarkupContent(91, separator);
                // A not-fiscalised receipt shows an explanatory dash text instead of formatting
                // DateTime.MinValue as a real date.
                AddReadonlyField(builder, 92, "Data fiskalizacji",
                    receipt.FiscalizationDate == DateTime.MinValue
                        ? "— (nie zafiskalizowany)"
                        : receipt.FiscalizationDate.ToString("yyyy-MM-dd HH:mm:ss"),
                    fieldIndent);
                builder.AddMarkupContent(100, separator);
                AddReadonlyField(builder, 101, "Metoda płatności", OrDash(receipt.PaymentMethod), fieldIndent);
                builder.AddMarkupContent(109, separator);
                AddReadonlyField(builder, 110, "NIP", OrDash(receipt.Nip), fieldIndent);
                builder.AddMarkupContent(118, separator);
                AddReadonlyField(builder, 119, "ID fiskalne (numer wydruku)", OrDash(receipt.FiscalId), fieldIndent);
                builder.AddMarkupContent(127, separator);
                AddReadonlyField(builder, 128, "Seria OMS / dokument ERP", OrDash(receipt.SeriesId), fieldIndent);

                // The email block appears when email delivery is selected or when an address
                // exists anyway. With delivery on but no address, it shows a placeholder instead
                // of an empty value.
                if (receipt.EmailDelivery || !string.IsNullOrEmpty(receipt.BuyerEmail))
                {
                    AddReadonlyField(builder, 136, "Email klienta",
                        string.IsNullOrEmpty(receipt.BuyerEmail) ? "— (brak adresu)" : receipt.BuyerEmail,
                        "\r\n                        ");
                    builder.AddMarkupContent(144, "\r\n                    ");

                    builder.OpenElement(145, "div");
                    builder.AddAttribute(146, "class", "form-field");
                    builder.AddAttribute(147, Scope);
                    builder.AddMarkupContent(148, "<label class=\"form-label-modern\" b-d7th20tfsz>Status wysyłki email</label>\r\n                        ");
                    builder.OpenElement(149, "div");
                    builder.AddAttribute(150, "class", "readonly-value");
                    builder.AddAttribute(151, Scope);
                    // Status precedence: the send time first, then the stored error, then a queued
                    // note when email delivery is on, else a dash. An error text is therefore
                    // hidden once a send time exists.
                    if (receipt.EmailSentAt.HasValue)
                    {
                        builder.OpenElement(152, "span");
                        builder.AddAttribute(153, "style", "color: var(--global-palette1);");
                        builder.AddAttribute(154, Scope);
                        builder.AddMarkupContent(155, "Wysłany ");
                        builder.AddContent(156, receipt.EmailSentAt.Value.ToString("yyyy-MM-dd HH:mm:ss"));
                        builder.CloseElement();
                    }
                    else if (!string.IsNullOrEmpty(receipt.EmailSentError))
                    {
                        builder.OpenElement(157, "span");
                        builder.AddAttribute(158, "style", "color:#842029;");
                        builder.AddAttribute(159, Scope);
                        builder.AddMarkupContent(160, "Błąd: ");
                        builder.AddContent(161, receipt.EmailSentError);
                        builder.CloseElement();
                    }
                    else if (receipt.EmailDelivery)
                    {
                        builder.AddMarkupContent(162, "<span style=\"color:#666;\" b-d7th20tfsz>W kolejce (po odebraniu eParagonu z drukarki).</span>");
                    }
                    else
                    {
                        builder.AddMarkupContent(163, "<span style=\"color:#999;\" b-d7th20tfsz>—</span>");
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                }

                // Shown only when marking the order in the external integration failed. The field
                // spans the full grid width so long error texts are not squeezed into one column.
                if (!string.IsNullOrEmpty(receipt.OmsMarkError))
                {
                    builder.OpenElement(164, "div");
                    builder.AddAttribute(165, "class", "form-field");
                    builder.AddAttribute(166, "id", "oms-mark-error");
                    builder.AddAttribute(167, "style", "grid-column: 1 / -1;");
                    builder.AddAttribute(168, Scope);
                    builder.OpenElement(169, "label");
                    builder.AddAttribute(170, "class", "form-label-modern");
                    builder.AddAttribute(171, Scope);
                    builder.AddContent(172, "Oznaczenie w ");
                    // The label picks between two integration names by checking the error text's
                    // prefix. Any text without that prefix falls to the second name.
                    builder.AddContent(173, receipt.OmsMarkError.StartsWith("Apilo:") ? "Apilo" : "BaseLinkerze");
                    builder.CloseElement();
                    builder.AddMarkupContent(174, "\r\n                        ");
                    builder.OpenElement(175, "div");
                    builder.AddAttribute(176, "class", "warning-banner");
                    builder.AddAttribute(177, Scope);
                    builder.AddContent(178, receipt.OmsMarkError);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                // Closes the form grid and then the general information card.
                builder.CloseElement();
                builder.CloseElement();

                // pozycje paragonu
                builder.OpenElement(179, "div");
                builder.AddAttribute(180, "class", "modern-card");
                builder.AddAttribute(181, Scope);
                builder.OpenElement(182, "div");
                builder.AddAttribute(183, "class", "card-header-modern");
                builder.AddAttribute(184, Scope);
                builder.AddMarkupContent(185, "\r\n                Pozycje paragonu\r\n                ");
                builder.OpenElement(186, "span");
                builder.AddAttribute(187, "class", "label-badge");
                builder.AddAttribute(188, "style", "margin-left: 0.5rem;");
                builder.AddAttribute(189, Scope);
                // Shows 0 for a null list as well as an empty one, matching the no-items branch
                // just below.
                builder.AddContent(190, receipt.Products?.Count ?? 0);
                builder.CloseElement();
                builder.CloseElement();

                // Null and empty product lists are handled the same way. Both render only the
                // no-items banner and skip both the table and the mobile list.
                if (receipt.Products == null || receipt.Products.Count == 0)
                {
                    builder.AddMarkupContent(191, "<div class=\"info-banner\" b-d7th20tfsz>Brak pozycji.</div>");
                }
                else
                {
                    // widok tabelaryczny
                    builder.OpenElement(192, "div");
                    // The table and the mobile list are both rendered every time. Only the
                    // desktop-only and mobile-only CSS classes decide which one is visible.
                    builder.AddAttribute(193, "class", "desktop-only");
                    builder.AddAttribute(194, "style", "overflow-x: auto;");
                    builder.AddAttribute(195, Scope);
                    builder.OpenElement(196, "table");
                    builder.AddAttribute(197, "style", "width: 100%; border-collapse: collapse;");
                    builder.AddAttribute(198, Scope);
                    builder.AddMarkupContent(199, "<thead b-d7th20tfsz><tr style=\"background: var(--global-palette4); color: white;\" b-d7th20tfsz><th style=\"padding: 0.6rem 0.75rem; text-align: left;\" b-d7th20tfsz>Nazwa</th>\r\n                                <th style=\"padding: 0.6rem 0.75rem; text-align: left;\" b-d7th20tfsz>SKU</th>\r\n                                <th style=\"padding: 0.6rem 0.75rem; text-align: left;\" b-d7th20tfsz>EAN</th>\r\n                                <th style=\"padding: 0.6rem 0.75rem; text-align: right;\" b-d7th20tfsz>Brutto</th>\r\n                                <th style=\"padding: 0.6rem 0.75rem; text-align: right;\" b-d7th20tfsz>VAT</th>\r\n                                <th style=\"padding: 0.6rem 0.75rem; text-align: right;\" b-d7th20tfsz>Ilość</th>\r\n                                <th style=\"padding: 0.6rem 0.75rem; text-align: right;\" b-d7th20tfsz>Wartość</th></tr></thead>\r\n                        ");
                    builder.OpenElement(200, "tbody");
                    builder.AddAttribute(201, Scope);
                    const string cellSeparator = "\r\n                                    ";
                    // Rows follow the order of the loaded product list; nothing here sorts them.
                    foreach (ReceiptProduct product in receipt.Products)
                    {
                        builder.OpenElement(202, "tr");
                        builder.AddAttribute(203, "style", "border-bottom: 1px solid var(--border-color);");
                        builder.AddAttribute(204, Scope);

                        builder.OpenElement(205, "td");
                        builder.AddAttribute(206, "style", "padding: 0.6rem 0.75rem;");
                        builder.AddAttribute(207, Scope);
                        builder.AddContent(208, product.Name);
                        // Packaging lines only get a badge. They still count in the row value and
                        // in both totals below.
                        if (product.IsPackaging)
                            builder.AddMarkupContent(209, "<span class=\"label-badge\" style=\"margin-left: 0.5rem; background: var(--global-palette4); color: white;\" title=\"Opakowanie zwrotne / kaucja — wydrukowane w sekcji OPAKOWANIA ZWROTNE WYDANIA, poza podstawą VAT, ale doliczone do kwoty do zapłaty\" b-d7th20tfsz>OPAK.</span>");
                        builder.CloseElement();
                        builder.AddMarkupContent(210, cellSeparator);

                        builder.OpenElement(211, "td");
                        builder.AddAttribute(212, "style", "padding: 0.6rem 0.75rem; font-family: 'Consolas', monospace;");
                        builder.AddAttribute(213, Scope);
                        builder.AddContent(214, OrDash(product.Sku));
                        builder.CloseElement();
                        builder.AddMarkupContent(215, cellSeparator);

                        builder.OpenElement(216, "td");
                        builder.AddAttribute(217, "style", "padding: 0.6rem 0.75rem; font-family: 'Consolas', monospace;");
                        builder.AddAttribute(218, Scope);
                        builder.AddContent(219, OrDash(product.Ean));
                        builder.CloseElement();
                        builder.AddMarkupContent(220, cellSeparator);

                        builder.OpenElement(221, "td");
                        builder.AddAttribute(222, "style", "padding: 0.6rem 0.75rem; text-align: right; font-variant-numeric: tabular-nums;");
                        builder.AddAttribute(223, Scope);
                        // In the "0.00" format, "." stands for the current culture's decimal
                        // separator, so 12.5 can appear as "12,50".
                        builder.AddContent(224, product.PriceBrutto.ToString("0.00"));
                        builder.CloseElement();
                        builder.AddMarkupContent(225, cellSeparator);

                        builder.OpenElement(226, "td");
                        builder.AddAttribute(227, "style", "padding: 0.6rem 0.75rem; text-align: right;");
                        builder.AddAttribute(228, Scope);
                        builder.AddContent(229, FormatVat(product.TaxRate));
                        builder.CloseElement();
                        builder.AddMarkupContent(230, cellSeparator);

                        builder.OpenElement(231, "td");
                        builder.AddAttribute(232, "style", "padding: 0.6rem 0.75rem; text-align: right; font-variant-numeric: tabular-nums;");
                        builder.AddAttribute(233, Scope);
                        // Quantity is printed with its default formatting, not a fixed number of
                        // decimals.
                        builder.AddContent(234, product.Quantity);
                        builder.CloseElement();
                        builder.AddMarkupContent(235, cellSeparator);

                        builder.OpenElement(236, "td");
                        builder.AddAttribute(237, "style", "padding: 0.6rem 0.75rem; text-align: right; font-weight: 600; font-variant-numeric: tabular-nums;");
                        builder.AddAttribute(238, Scope);
                        // Row value is quantity times gross unit price, formatted only at the end.
                        // For example, 2 × 12.50 gives "25.00".
                        builder.AddContent(239, (product.Quantity * product.PriceBrutto).ToString("0.00"));
                        builder.CloseElement();

                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.AddMarkupContent(240, "\r\n                        ");
                    builder.OpenElement(241, "tfoot");
                    builder.AddAttribute(242, Scope);
                    builder.OpenElement(243, "tr");
                    builder.AddAttribute(244, "style", "background:#f8f9fa; font-weight: 700;");
                    builder.AddAttribute(245, Scope);
                    // The label cell spans the first six columns, so the total lines up under the
                    // Wartość column. A column added to the header needs this colspan raised too.
                    builder.AddMarkupContent(246, "<td colspan=\"6\" style=\"padding: 0.7rem 0.75rem; text-align: right;\" b-d7th20tfsz>RAZEM:</td>\r\n                                ");
                    builder.OpenElement(247, "td");
                    builder.AddAttribute(248, "style", "padding: 0.7rem 0.75rem; text-align: right; font-variant-numeric: tabular-nums;");
                    builder.AddAttribute(249, Scope);
                    builder.AddContent(250, receipt.Products.Sum(p => p.Quantity * p.PriceBrutto).ToString("0.00"));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();

                    // widok mobilny
                    builder.OpenElement(251, "div");
                    builder.AddAttribute(252, "class", "mobile-only");
                    builder.AddAttribute(253, Scope);
                    builder.OpenElement(254, "div");
                    builder.AddAttribute(255, "class", "receipt-lines");
                    builder.AddAttribute(256, Scope);
                    // Repeats the same line data as the table in a stacked layout for narrow
                    // screens.
                    foreach (ReceiptProduct line in receipt.Products)
                    {
                        builder.OpenElement(257, "div");
                        builder.AddAttribute(258, "class", "receipt-line");
                        builder.AddAttribute(259, Scope);

                        builder.OpenElement(260, "div");
                        builder.AddAttribute(261, "class", "receipt-line-name");
                        builder.AddAttribute(262, Scope);
                        builder.AddContent(263, line.Name);
                        if (line.IsPackaging)
                            builder.AddMarkupContent(264, "<span class=\"label-badge\" style=\"margin-left: 0.4rem; background: var(--global-palette4); color: white;\" title=\"Opakowanie zwrotne / kaucja\" b-d7th20tfsz>OPAK.</span>");
                        builder.CloseElement();
                        builder.AddMarkupContent(265, "\r\n                                ");

                        builder.OpenElement(266, "div");
                        builder.AddAttribute(267, "class", "receipt-line-value");
                        builder.AddAttribute(268, Scope);
                        builder.AddContent(269, (line.Quantity * line.PriceBrutto).ToString("0.00"));
                        builder.CloseElement();
                        builder.AddMarkupContent(270, "\r\n                                ");

                        builder.OpenElement(271, "div");
                        builder.AddAttribute(272, "class", "receipt-line-meta");
                        builder.AddAttribute(273, Scope);
                        builder.AddContent(274, line.Quantity);
                        builder.AddMarkupContent(275, " × ");
                        builder.AddContent(276, line.PriceBrutto.ToString("0.00"));
                        builder.AddMarkupContent(277, " · VAT ");
                        builder.AddContent(278, FormatVat(line.TaxRate));
                        // SKU and EAN fragments are added only when non-empty. The table cells
                        // instead show a dash for missing values.
                        if (!string.IsNullOrEmpty(line.Sku))
                        {
                            builder.OpenElement(279, "span");
                            builder.AddAttribute(280, Scope);
                            builder.AddMarkupContent(281, " · SKU ");
                            builder.AddContent(282, line.Sku);
                            builder.CloseElement();
                        }
                        if (!string.IsNullOrEmpty(line.Ean))
                        {
                            builder.OpenElement(283, "span");
                            builder.AddAttribute(284, Scope);
                            builder.AddMarkupContent(285, " · EAN ");
                            builder.AddContent(286, line.Ean);
                            builder.CloseElement();
                        }
                        builder.CloseElement();

                        builder.CloseElement();
                    }
                    builder.OpenElement(287, "div");
                    builder.AddAttribute(288, "class", "receipt-lines-total");
                    builder.AddAttribute(289, Scope);
                    builder.AddMarkupContent(290, "<span b-d7th20tfsz>Razem</span>\r\n                            ");
                    builder.OpenElement(291, "span");
                    builder.AddAttribute(292, Scope);
                    // Same formula as the table footer total. Both must change together or the two
                    // views will disagree.
                    builder.AddContent(293, receipt.Products.Sum(p => p.Quantity * p.PriceBrutto).ToString("0.00"));
                    builder.AddMarkupContent(294, " zł");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                // Closes the product lines card. It is opened whether or not the list has entries.
                builder.CloseElement();

                // wizualizacja
                if (receipt.BypassEParagon)
                {
                    builder.AddMarkupContent(295, "<div class=\"modern-card\" b-d7th20tfsz><div class=\"card-header-modern\" b-d7th20tfsz>Wizualizacja</div>\r\n                <div class=\"info-banner\" b-d7th20tfsz>\r\n                    Ten paragon został oznaczony jako <strong b-d7th20tfsz>zwykły wydruk</strong> — został wydrukowany na drukarce fiskalnej\r\n                    bez wgrania e-paragonu na serwer. Brak wizualizacji PDF.\r\n                </div></div>");
                }
                else if (!string.IsNullOrEmpty(b64))
                {
                    builder.OpenElement(296, "div");
                    builder.AddAttribute(297, "class", "modern-card");
                    builder.AddAttribute(298, Scope);
                    builder.AddMarkupContent(299, "<div class=\"card-header-modern\" b-d7th20tfsz>Wizualizacja e-paragonu (PDF)</div>\r\n\r\n                ");

                    builder.OpenElement(300, "div");
                    builder.AddAttribute(301, "class", "btn-right-container");
                    builder.AddAttribute(302, "style", "gap: 0.5rem; margin-bottom: 1rem;");
                    builder.AddAttribute(303, Scope);
                    builder.OpenElement(304, "a");
                    builder.AddAttribute(305, "class", "modern-btn btn-gradient-primary");
                    // The data URI holds the whole PDF in the href, so the rendered markup grows
                    // with the PDF size.
                    builder.AddAttribute(306, "href", "data:application/pdf;base64," + b64);
                    // The file name joins the order number and receipt id. For example, order "A1"
                    // and receipt "R7" give "paragon-A1-R7.pdf".
                    builder.AddAttribute(307, "download", "paragon-" + receipt.OrderNumber + "-" + receipt.ReceiptId + ".pdf");
                    builder.AddAttribute(308, Scope);
                    builder.AddMarkupContent(309, "\r\n                        Pobierz paragon (PDF)\r\n                    ");
                    builder.CloseElement();
                    if (!string.IsNullOrEmpty(jwsPdfB64))
                    {
                        builder.OpenElement(310, "a");
                        builder.AddAttribute(311, "class", "modern-btn btn-gradient-info");
                        builder.AddAttribute(312, "href", "data:application/pdf;base64," + jwsPdfB64);
                        builder.AddAttribute(313, "download", "jws-" + receipt.OrderNumber + "-" + receipt.ReceiptId + ".pdf");
                        builder.AddAttribute(314, "title", "Podpisany plik e-paragonu zapakowany w PDF — taki sam, jaki wysyłamy do sklepu");
                        builder.AddAttribute(315, Scope);
                        builder.AddMarkupContent(316, "\r\n                            Pobierz plik techniczny (PDF)\r\n                        ");
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.AddMarkupContent(317, "\r\n\r\n                ");

                    builder.OpenElement(318, "div");
                    builder.AddAttribute(319, "style", "text-align: center;");
                    builder.AddAttribute(320, Scope);
                    builder.OpenElement(321, "iframe");
                    // The preview uses the same base64 string as the download, so the browser's
                    // PDF viewer shows exactly what is downloaded.
                    builder.AddAttribute(322, "src", "data:application/pdf;base64," + b64);
                    builder.AddAttribute(323, "class", "receipt-pdf-preview");
                    builder.AddAttribute(324, "style", "width:100%; border:1px solid var(--border-color); border-radius: 8px;");
                    builder.AddAttribute(325, "title", "Paragon PDF");
                    builder.AddAttribute(326, Scope);
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.CloseElement();
                }
                else if (receipt.LinkUploadedAt.HasValue && string.IsNullOrEmpty(receipt.PrinterEreceiptResponse))
                {
                    builder.AddMarkupContent(327, "<div class=\"modern-card\" b-d7th20tfsz><div class=\"card-header-modern\" b-d7th20tfsz>Wizualizacja</div>\r\n                <div class=\"info-banner\" b-d7th20tfsz>\r\n                    Program nie przechowuje kopii tego e-paragonu (ustawienie „Tylko link” w Personalizacji).\r\n                    E-paragon jest dostępny pod linkiem — skopiujesz go na liście paragonów.\r\n                </div></div>");
                }
                else
                {
                    builder.OpenElement(328, "div");
                    builder.AddAttribute(329, "class", "modern-card");
                    builder.AddAttribute(330, Scope);
                    builder.AddMarkupContent(331, "<div class=\"card-header-modern\" b-d7th20tfsz>Wizualizacja</div>\r\n                ");
                    builder.OpenElement(332, "div");
                    builder.AddAttribute(333, "class", "info-banner");
                    builder.AddAttribute(334, Scope);
                    // Uses the stored delivery status when it is not null, otherwise the generic
                    // text. An empty status string shows an empty banner, not the generic text.
                    builder.AddContent(335, receipt.ElzabDeliveryStatus ?? "Brak wizualizacji PDF. E-paragon nie został jeszcze odebrany z serwera albo paragon nie został zafiskalizowany.");
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }

            // Closes the page body div and then the outer page div opened at the start.
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Writes a labelled read-only field using the numbers sequence through sequence+7. The
        /// label goes into a markup string, while the value is added as text content and is
        /// therefore HTML-encoded.
        /// </summary>
        private static void AddReadonlyField(RenderTreeBuilder builder, int sequence, string label, string value, string indent)
        {
            builder.OpenElement(sequence, "div");
            builder.AddAttribute(sequence + 1, "class", "form-field");
            builder.AddAttribute(sequence + 2, Scope);
            // Scope is spliced into the raw tag as a bare attribute, matching the attribute added
            // to the surrounding elements.
            builder.AddMarkupContent(sequence + 3, "<label class=\"form-label-modern\" " + Scope + ">" + label + "</label>" + indent);
            builder.OpenElement(sequence + 4, "div");
            builder.AddAttribute(sequence + 5, "class", "readonly-value");
            builder.AddAttribute(sequence + 6, Scope);
            builder.AddContent(sequence + 7, value);
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Null or empty gives an em dash. Whitespace-only strings are returned unchanged.
        /// </summary>
        private static string OrDash(string? value) => string.IsNullOrEmpty(value) ? "—" : value;

        /// <summary>
        /// Runs when parameters are first set, again when ReceiptId changes, and whenever the
        /// recovery component invokes it as its change callback.
        /// </summary>
        protected override async Task OnParametersSetAsync()
        {
            // Cleared first so an earlier error does not linger after a reload or a move to
            // another receipt.
            err = "";
            var fiscalSettings = _fiscalSettingsResolver.GetFiscalUserSettings();
            // Only the printer protocol from these connection details is used, for extracting the
            // signed payload.
            var ppConn = fiscalSettings.PrinterConnectionDetails;

            // The context is disposed when the method returns. The receipt is loaded without
            // tracking, so it stays a detached object used only for rendering.
            using var db = await dbFactory.CreateDbContextAsync();

            // Include loads the product lines in the same query. FirstOrDefaultAsync returns null
            // for an unknown id.
            receipt = await db.Receipts.AsNoTracking()
                .Include(x => x.Products)
                .FirstOrDefaultAsync(x => x.ReceiptId == ReceiptId);

            // A missing receipt ends the load early, before any PDF work.
            if (receipt == null)
            {
                err = "Brak paragonu o tym ID w bazie.";
                return;
            }

            // Any expiry time turns the stored delivery status into the warning text. A null
            // status gives an empty string, which hides the warning.
            if (receipt.ElzabExpiredAt != null)
                err = receipt.ElzabDeliveryStatus ?? "";

            // Paper-print receipts skip PDF building, because the page shows a fixed explanation
            // for them instead of a preview.
            if (!receipt.BypassEParagon)
            {
                try
                {
                    // The signed payload text for the configured printer protocol. Both PDFs below
                    // are built from it, so a failure here skips both.
                    string jws = receipt.GetJWS(ppConn.PrinterProtocol);
                    (byte[] persLogo, bool persWhiteLabel) = _personalization.ResolveForPdf();

                    // BuildVisualisation gets a delegate that renders the receipt PDF with a given
                    // note, the original that PickOriginal selects from the stored printer
                    // response and the payload, and the logger. Its base64 result feeds both the
                    // download and the preview.
                    b64 = EReceiptTechnicalPdf.BuildVisualisation(
                        note => ReceiptPdf.ConvertJWSPayloadToBase64PDF(jws, receipt.OrderNumber, fiscalSettings.BDO, persLogo, persWhiteLabel, note),
                        EReceiptTechnicalPdf.PickOriginal(receipt.PrinterEreceiptResponse, jws),
                        _log);

                    // The second PDF wraps the stored printer response and the payload, using the
                    // same white-label flag as the visualisation.
                    jwsPdfB64 = EReceiptTechnicalPdf.BuildForReceipt(receipt.PrinterEreceiptResponse, jws, persWhiteLabel);
                }
                catch (Exception ex)
                {
                    b64 = receipt.PrinterEreceiptResponse ?? ""; // last resort: surowa odpowiedź = PDF ELZABa
                    jwsPdfB64 = "";
                }
            }
        }

        /// <summary>
        /// Returns to the receipt list route.
        /// </summary>
        private void GoBack() => _nav.NavigateTo("/receipts");

        /// <summary>
        /// Maps three negative rates to fixed codes: -3 gives "G", -2 gives "F" and -1 gives "zw.".
        /// Any other rate is shown as a whole percent, for example 23 gives "23%".
        /// </summary>
        private static string FormatVat(decimal taxRate)
        {
            if (taxRate == -3m) return "G";
            if (taxRate == -2m) return "F";
            if (taxRate == -1m) return "zw.";
            return $"{taxRate:0}%";
        }
    }
}
