/*
 * A Blazor page with a hand-written render tree that lets a manager download a spreadsheet
 * template, upload a .xlsx, .csv or .zip file, review a per-row preview of what PosImportService
 * would change, and then commit it, undo the last import, or export the current catalog. Whether
 * _preview is set picks the view: with no preview it shows the upload steps and the export panel,
 * and with a preview it shows the preview. Event handlers call the import service and store what
 * it returns in fields, and the re-render Blazor runs after each handler reads those fields. Every
 * async service call takes the token of one CancellationTokenSource, which Dispose cancels when
 * the page goes away.
 */
using FenteBex.MAUI.Shared.Components.KasaManager;
using FenteBex.MAUI.Shared.FiscalHelper;

using FenteBex.MAUI.Shared.Layout;
using FenteBex.MAUI.Shared.Services.Pos;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;


using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace FenteBex.MAUI.Shared.Pages.Kasa.Kierownik
{
    /// <summary>
    /// The page is reached at this fixed route and is wrapped in KasaManagerLayout, so it inherits
    /// that layout's chrome rather than drawing its own.
    /// </summary>
    [Route("/kasa/kierownik/import")]
    [Layout(typeof(KasaManagerLayout))]
    public class ManagerImport : ComponentBase, IDisposable
    {
        /// <summary>
        /// These services are filled in by dependency injection before OnInitializedAsync runs. The
        /// null! initializers only silence nullable warnings, so none of them may be used in a
        /// constructor.
        /// </summary>
        [Inject] ILogger<ManagerImport> Log { get; set; } = null!;
        [Inject] TimeProvider Time { get; set; } = null!;
        [Inject] FiscalSettingsResolver SettingsResolver { get; set; } = null!;
        [Inject] PosManagerSession Session { get; set; } = null!;
        [Inject] PosImportService Import { get; set; } = null!;

        /// <summary>
        /// One token source serves the component's whole lifetime. Dispose cancels it, and each
        /// handler catches the resulting OperationCanceledException so that calls still in flight
        /// end quietly.
        /// </summary>
        readonly CancellationTokenSource _cts = new();
        /// <summary>
        /// Holds the data URI of the template workbook. It is built once in OnInitializedAsync and
        /// stays empty until that has run.
        /// </summary>
        string _templateHref = "";
        /// <summary>
        /// The number of filtered rows rendered at once. It starts at 100, grows by 100 with each
        /// "show more" click, and goes back to 100 whenever the filter or the file changes.
        /// </summary>
        int _shown = 100;
        /// <summary>
        /// Starts at the library constant and is replaced in OnInitializedAsync with the limit for
        /// the configured printer connection. The same value is passed to both PreviewAsync and
        /// CommitAsync, so the preview and the commit check names against one limit.
        /// </summary>
        int _maxName = PosNames.MaxNameLength;

        /// <summary>
        /// These are the row filters behind the count buttons. All is the default, and All also
        /// sorts problem rows to the top.
        /// </summary>
        private enum RowFilter { All, New, Changed, Unchanged, Errors, Warnings }

        /// <summary>
        /// This preview is disposable and owned by the page. It is disposed whenever it is
        /// replaced, cancelled, committed, or when the page is disposed, and whether it is null
        /// decides which of the two views is rendered.
        /// </summary>
        PosImportPreview? _preview;
        /// <summary>
        /// Holds the outcome of the last successful commit and feeds the green banner on the steps
        /// view. It is cleared when a new file is chosen or an undo succeeds.
        /// </summary>
        PosImportCommitResult? _result;
        /// <summary>
        /// Holds information about the most recent import that can still be undone, as returned by
        /// LastImportAsync. While it is null, the undo panel and the undo modal are not rendered.
        /// </summary>
        PosImportUndoInfo? _undo;
        RowFilter _rowFilter = RowFilter.All;
        /// <summary>
        /// _reading is true only while an uploaded file is parsed into a preview, and it drives the
        /// upload label and disables the file input. _busy covers commit, undo and export, and it
        /// disables their buttons.
        /// </summary>
        bool _reading;
        bool _busy;
        /// <summary>
        /// Opens the undo confirmation modal. It is set by the undo panel button and cleared by the
        /// modal's close, its cancel button, or the end of an undo attempt.
        /// </summary>
        bool _confirmUndo;
        /// <summary>
        /// When checked, this flag is passed to both exports. It does not by itself clear an export
        /// that has already been prepared.
        /// </summary>
        bool _exportArchived;
        /// <summary>
        /// These hold the data URIs of prepared exports. Null means the Prepare button is shown,
        /// and a value means a download link is shown instead. Both are cleared after a commit or
        /// an undo because the catalog has changed.
        /// </summary>
        string? _exportXlsx;
        string? _exportZip;

        /// <summary>
        /// This is captured from the KmToast rendered at the end of the tree, so it is only set
        /// after the first render. Only event handlers, which run after that render, call Show on
        /// it.
        /// </summary>
        KmToast _toast = null!;

        const string XlsxMime = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";

        /// <summary>
        /// This emits the same frames a .razor template would. Each call site has its own literal
        /// sequence number, and the numbers rise through the method. Blazor's diff matches frames
        /// by these numbers, so a number must stay tied to one source position and must never be
        /// computed at runtime. Inside loops the same numbers repeat for each item, and that is
        /// expected.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            // PageTitle takes its text as a ChildContent fragment. Sequence number 2 belongs to
            // that inner builder, not to the outer one.
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Import towarów - AB eParagon")));
            builder.CloseComponent();
            builder.AddMarkupContent(3, "\r\n\r\n");

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "km-page");
            builder.AddMarkupContent(6, "<div class=\"km-head\"><div><h1 class=\"km-title\">Import i eksport towarów</h1>\r\n            <p class=\"km-sub\">Wszystkie towary naraz z arkusza Excel. Najpierw zobaczysz, co się zmieni — nic nie zapisze się bez Twojej zgody.</p></div></div>");

            // The undo panel appears only when there is something to undo and no preview is open.
            // Picking a file therefore hides it until the preview is committed or cancelled.
            if (_undo is not null && _preview is null)
            {
                builder.OpenElement(7, "div");
                builder.AddAttribute(8, "class", "km-undo");
                builder.AddAttribute(9, "id", "km-import-undo-panel");
                builder.OpenComponent<KmIcon>(10);
                builder.AddComponentParameter(11, "Name", "undo");
                builder.CloseComponent();
                builder.AddMarkupContent(12, "\r\n            ");
                builder.OpenElement(13, "div");
                builder.OpenElement(14, "strong");
                builder.AddContent(15, "Ostatni import: ");
                builder.AddContent(16, _undo.FileName);
                builder.CloseElement();
                builder.AddMarkupContent(17, "\r\n                ");
                builder.OpenElement(18, "span");
                builder.AddAttribute(19, "class", "km-muted");
                builder.AddContent(20, _undo.Summary);
                builder.AddMarkupContent(21, ". Możesz go cofnąć do ");
                // The deadline is shifted from UTC into the TimeProvider's local zone through
                // Local. The "d MMM" part uses the current culture's month names.
                builder.AddContent(22, Local(_undo.UndoUntilUtc).ToString("d MMM, HH:mm"));
                builder.AddContent(23, ".");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(24, "\r\n            ");
                builder.OpenElement(25, "button");
                builder.AddAttribute(26, "type", "button");
                builder.AddAttribute(27, "class", "modern-btn btn-gradient-warning");
                builder.AddAttribute(28, "id", "km-import-undo");
                builder.AddAttribute(29, "disabled", _busy);
                // This button only opens the confirmation modal. The undo itself runs in
                // UndoAsync, after the modal's confirm button is pressed.
                builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _confirmUndo = true; }));
                builder.AddContent(31, "Cofnij ostatni import");
                builder.CloseElement();
                builder.CloseElement();
            }

            // With no preview loaded, this renders the three steps, the result banner of the last
            // commit if there is one, and the export panel.
            if (_preview is null)
            {
                builder.OpenElement(32, "div");
                builder.AddAttribute(33, "class", "km-steps");

                builder.OpenElement(34, "section");
                builder.AddAttribute(35, "class", "km-step");
                builder.AddMarkupContent(36, "<span class=\"km-step-no\" aria-hidden=\"true\">1</span>\r\n                ");
                builder.AddMarkupContent(37, "<h2>Pobierz szablon</h2>\r\n                ");
                builder.AddMarkupContent(38, "<p class=\"km-muted\">Arkusz z kolumnami po polsku i przykładami (Nazwa, Cena brutto, VAT, Kategoria, Zdjęcie…). Pasuje też eksport z Subiekta czy sklepu — kolumny rozpoznamy po nazwie.</p>\r\n                ");
                builder.OpenElement(39, "a");
                builder.AddAttribute(40, "class", "modern-btn btn-gradient-primary");
                builder.AddAttribute(41, "id", "km-import-template");
                // The link points at the template embedded as a base64 data URI, so downloading it
                // needs no server endpoint. The download attribute supplies the saved file name.
                builder.AddAttribute(42, "href", _templateHref);
                builder.AddAttribute(43, "download", "Kasa-towary.xlsx");
                builder.OpenComponent<KmIcon>(44);
                builder.AddComponentParameter(45, "Name", "download");
                builder.CloseComponent();
                builder.AddContent(46, " Szablon Excel");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(47, "\r\n            ");

                builder.AddMarkupContent(48, "<section class=\"km-step\"><span class=\"km-step-no\" aria-hidden=\"true\">2</span>\r\n                <h2>Uzupełnij w Excelu</h2>\r\n                <p class=\"km-muted\">Wymagane: nazwa, cena i stawka VAT. Zdjęcia: adres z internetu albo paczka ZIP z arkuszem i folderem <strong>zdjecia</strong> (nazwa pliku = kod towaru).</p></section>\r\n            ");

                builder.OpenElement(49, "section");
                builder.AddAttribute(50, "class", "km-step km-step-drop");
                builder.AddMarkupContent(51, "<span class=\"km-step-no\" aria-hidden=\"true\">3</span>\r\n                ");
                builder.AddMarkupContent(52, "<h2>Wgraj plik</h2>\r\n                ");
                builder.OpenElement(53, "label");
                builder.AddAttribute(54, "class", "km-drop " + (_reading ? "busy" : ""));
                builder.OpenComponent<KmIcon>(55);
                builder.AddComponentParameter(56, "Name", "upload");
                builder.AddComponentParameter(57, "Size", 32);
                builder.CloseComponent();
                builder.AddMarkupContent(58, "\r\n                    ");
                builder.OpenElement(59, "strong");
                builder.AddContent(60, _reading ? "Czytam plik…" : "Wybierz plik");
                builder.CloseElement();
                builder.AddMarkupContent(61, "\r\n                    ");
                builder.AddMarkupContent(62, "<small class=\"km-muted\">.xlsx, .csv albo .zip ze zdjęciami</small>\r\n                    ");
                // The InputFile hands the chosen file to FileChosenAsync. The accept list only
                // filters the browser's file picker and does not stop another file type from being
                // chosen. The input is disabled while a previous file is still being read.
                builder.OpenComponent<InputFile>(63);
                builder.AddComponentParameter(64, "id", "km-import-file");
                builder.AddComponentParameter(65, "class", "km-file-input");
                builder.AddComponentParameter(66, "accept", ".xlsx,.csv,.zip,.txt");
                builder.AddComponentParameter(67, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, FileChosenAsync));
                builder.AddComponentParameter(68, "disabled", _reading);
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                // This banner reports the last successful commit. It shows only while the steps
                // view is active, because the commit clears the preview.
                if (_result is not null)
                {
                    builder.OpenElement(69, "div");
                    builder.AddAttribute(70, "class", "success-banner km-result");
                    builder.AddAttribute(71, "id", "km-import-result");
                    builder.AddAttribute(72, "role", "status");
                    builder.OpenElement(73, "strong");
                    builder.AddContent(74, "Gotowe: ");
                    builder.AddContent(75, KmSession.Plural(_result.Created, "nowy towar", "nowe towary", "nowych towarów"));
                    builder.AddContent(76, ", ");
                    builder.AddContent(77, KmSession.Plural(_result.Updated, "zmieniony", "zmienione", "zmienionych"));
                    builder.AddContent(78, ".");
                    builder.CloseElement();
                    if (_result.Skipped > 0)
                    {
                        builder.OpenElement(79, "span");
                        builder.AddMarkupContent(80, " Pominięto ");
                        builder.AddContent(81, KmSession.Plural(_result.Skipped, "wiersz", "wiersze", "wierszy"));
                        builder.AddMarkupContent(82, " z błędami.");
                        builder.CloseElement();
                    }
                    if (_result.Warnings.Count > 0)
                    {
                        builder.OpenElement(83, "ul");
                        // At most the first ten commit warnings are listed, and any others are not
                        // rendered.
                        foreach (var warning in _result.Warnings.Take(10))
                        {
                            builder.OpenElement(84, "li");
                            builder.AddContent(85, warning);
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                    }
                    builder.OpenElement(86, "a");
                    builder.AddAttribute(87, "class", "km-link-btn");
                    // This relative href resolves against the app's base address, not against the
                    // current import route.
                    builder.AddAttribute(88, "href", "kasa/kierownik/towary");
                    builder.AddContent(89, "Zobacz towary");
                    builder.CloseElement();
                    builder.CloseElement();
                }

                builder.OpenElement(90, "section");
                builder.AddAttribute(91, "class", "km-panel km-export");
                builder.AddMarkupContent(92, "<h2>Eksport — kopia katalogu</h2>\r\n            ");
                builder.AddMarkupContent(93, "<p class=\"km-muted\">Ten sam układ co szablon: pobierz, popraw w Excelu i wgraj z powrotem.</p>\r\n            ");
                builder.OpenElement(94, "label");
                builder.AddAttribute(95, "class", "km-check");
                builder.OpenElement(96, "input");
                builder.AddAttribute(97, "type", "checkbox");
                // This pair is the hand-written form of @bind on a checkbox. FormatValue writes
                // the current flag, the binder stores the changed value, and
                // SetUpdatesAttributeName tells the renderer that the browser itself updates
                // "checked".
                builder.AddAttribute(98, "checked", BindConverter.FormatValue(_exportArchived));
                builder.AddAttribute(99, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => { _exportArchived = value; }, _exportArchived));
                builder.SetUpdatesAttributeName("checked");
                builder.CloseElement();
                builder.AddMarkupContent(100, "\r\n                ");
                builder.AddMarkupContent(101, "<span>Razem z archiwum</span>");
                builder.CloseElement();
                builder.AddMarkupContent(102, "\r\n            ");
                builder.OpenElement(103, "div");
                builder.AddAttribute(104, "class", "km-export-actions");
                // Each export shows a Prepare button until ExportAsync has stored its data URI,
                // then a download link in its place. The two formats are tracked separately.
                if (_exportXlsx is null)
                {
                    builder.OpenElement(105, "button");
                    builder.AddAttribute(106, "type", "button");
                    builder.AddAttribute(107, "class", "modern-btn btn-gradient-secondary");
                    builder.AddAttribute(108, "id", "km-export-xlsx");
                    builder.AddAttribute(109, "disabled", _busy);
                    builder.AddAttribute(110, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ExportAsync(false)));
                    builder.OpenComponent<KmIcon>(111);
                    builder.AddComponentParameter(112, "Name", "download");
                    builder.CloseComponent();
                    builder.AddContent(113, " Przygotuj Excel");
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(114, "a");
                    builder.AddAttribute(115, "class", "modern-btn btn-gradient-primary");
                    builder.AddAttribute(116, "id", "km-export-xlsx-link");
                    builder.AddAttribute(117, "href", _exportXlsx);
                    // The download name carries the local date from the TimeProvider at render
                    // time, as built by ExportName.
                    builder.AddAttribute(118, "download", ExportName("xlsx"));
                    builder.OpenComponent<KmIcon>(119);
                    builder.AddComponentParameter(120, "Name", "download");
                    builder.CloseComponent();
                    builder.AddContent(121, " Pobierz Excel");
                    builder.CloseElement();
                }
                if (_exportZip is null)
                {
                    builder.OpenElement(122, "button");
                    builder.AddAttribute(123, "type", "button");
                    builder.AddAttribute(124, "class", "modern-btn btn-gradient-secondary");
                    builder.AddAttribute(125, "id", "km-export-zip");
                    builder.AddAttribute(126, "disabled", _busy);
                    builder.AddAttribute(127, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ExportAsync(true)));
                    builder.OpenComponent<KmIcon>(128);
                    builder.AddComponentParameter(129, "Name", "image");
                    builder.CloseComponent();
                    builder.AddMarkupContent(130, " Przygotuj ZIP ze zdjęciami");
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(131, "a");
                    builder.AddAttribute(132, "class", "modern-btn btn-gradient-primary");
                    builder.AddAttribute(133, "id", "km-export-zip-link");
                    builder.AddAttribute(134, "href", _exportZip);
                    builder.AddAttribute(135, "download", ExportName("zip"));
                    builder.OpenComponent<KmIcon>(136);
                    builder.AddComponentParameter(137, "Name", "download");
                    builder.CloseComponent();
                    builder.AddContent(138, " Pobierz ZIP");
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                // With a preview loaded, this renders the file name, the summary line, the cancel
                // and commit buttons, file-level messages, the count filters and the row list.
                builder.OpenElement(139, "section");
                builder.AddAttribute(140, "class", "km-preview");
                builder.AddAttribute(141, "id", "km-import-preview");

                builder.OpenElement(142, "div");
                builder.AddAttribute(143, "class", "km-preview-head");
                builder.OpenElement(144, "div");
                builder.OpenElement(145, "span");
                builder.AddAttribute(146, "class", "km-muted");
                builder.AddContent(147, "Plik: ");
                builder.OpenElement(148, "strong");
                builder.AddContent(149, _preview.FileName);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(150, "\r\n                    ");
                builder.OpenElement(151, "h2");
                builder.AddAttribute(152, "id", "km-import-summary");
                builder.AddContent(153, SummaryText);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(154, "\r\n                ");
                builder.OpenElement(155, "div");
                builder.AddAttribute(156, "class", "km-head-actions");
                builder.OpenElement(157, "button");
                builder.AddAttribute(158, "type", "button");
                builder.AddAttribute(159, "class", "modern-btn btn-gradient-secondary");
                builder.AddAttribute(160, "id", "km-import-cancel");
                builder.AddAttribute(161, "disabled", _busy);
                // Cancel disposes the preview and clears it, which sends the page back to the
                // steps view.
                builder.AddAttribute(162, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
                builder.AddContent(163, "Wybierz inny plik");
                builder.CloseElement();
                // The commit button exists only when the preview reports CanCommit. While _busy is
                // set, its label switches to the progress text instead of the new and changed
                // counts.
                if (_preview.CanCommit)
                {
                    builder.OpenElement(164, "button");
                    builder.AddAttribute(165, "type", "button");
                    builder.AddAttribute(166, "class", "modern-btn btn-gradient-success km-btn-lg");
                    builder.AddAttribute(167, "id", "km-import-commit");
                    builder.AddAttribute(168, "disabled", _busy);
                    builder.AddAttribute(169, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CommitAsync));
                    builder.AddContent(170, _busy
                        ? "Wgrywam…"
                        : "Importuj: " + KmSession.Plural(_preview.Summary.New, "nowy", "nowe", "nowych")
                          + ", " + KmSession.Plural(_preview.Summary.Changed, "zmiana", "zmiany", "zmian"));
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();

                // File-level errors are rendered as alerts and file-level warnings as
                // informational banners. Both can appear even when there are no rows at all.
                foreach (var error in _preview.FileErrors)
                {
                    builder.OpenElement(171, "div");
                    builder.AddAttribute(172, "class", "warning-banner km-file-msg");
                    builder.AddAttribute(173, "role", "alert");
                    builder.AddContent(174, error);
                    builder.CloseElement();
                }
                foreach (var warning in _preview.FileWarnings)
                {
                    builder.OpenElement(175, "div");
                    builder.AddAttribute(176, "class", "info-banner km-file-msg");
                    builder.AddContent(177, warning);
                    builder.CloseElement();
                }

                // The counts, notes and row list are skipped entirely for a preview with no rows,
                // leaving only the head and the file messages.
                if (_preview.Rows.Count > 0)
                {
                    var summary = _preview.Summary;

                    builder.OpenElement(178, "div");
                    builder.AddAttribute(179, "class", "km-counts");

                    // Each count button calls SetFilter, which toggles that filter on and off. The
                    // active filter's button gets the "active" class.
                    builder.OpenElement(180, "button");
                    builder.AddAttribute(181, "type", "button");
                    builder.AddAttribute(182, "class", "km-count km-count-new " + (_rowFilter == RowFilter.New ? "active" : ""));
                    builder.AddAttribute(183, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetFilter(RowFilter.New)));
                    builder.OpenElement(184, "strong");
                    builder.AddContent(185, summary.New);
                    builder.CloseElement();
                    builder.AddContent(186, " nowe");
                    builder.CloseElement();
                    builder.AddMarkupContent(187, "\r\n                    ");

                    builder.OpenElement(188, "button");
                    builder.AddAttribute(189, "type", "button");
                    builder.AddAttribute(190, "class", "km-count km-count-changed " + (_rowFilter == RowFilter.Changed ? "active" : ""));
                    builder.AddAttribute(191, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetFilter(RowFilter.Changed)));
                    builder.OpenElement(192, "strong");
                    builder.AddContent(193, summary.Changed);
                    builder.CloseElement();
                    builder.AddContent(194, " zmienione");
                    builder.CloseElement();
                    builder.AddMarkupContent(195, "\r\n                    ");

                    builder.OpenElement(196, "button");
                    builder.AddAttribute(197, "type", "button");
                    builder.AddAttribute(198, "class", "km-count km-count-same " + (_rowFilter == RowFilter.Unchanged ? "active" : ""));
                    builder.AddAttribute(199, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetFilter(RowFilter.Unchanged)));
                    builder.OpenElement(200, "strong");
                    builder.AddContent(201, summary.Unchanged);
                    builder.CloseElement();
                    builder.AddContent(202, " bez zmian");
                    builder.CloseElement();
                    builder.AddMarkupContent(203, "\r\n                    ");

                    builder.OpenElement(204, "button");
                    builder.AddAttribute(205, "type", "button");
                    builder.AddAttribute(206, "class", "km-count km-count-error " + (_rowFilter == RowFilter.Errors ? "active" : ""));
                    builder.AddAttribute(207, "id", "km-import-errors");
                    builder.AddAttribute(208, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetFilter(RowFilter.Errors)));
                    builder.OpenElement(209, "strong");
                    builder.AddContent(210, summary.Errors);
                    builder.CloseElement();
                    builder.AddMarkupContent(211, " z błędami");
                    builder.CloseElement();
                    builder.AddMarkupContent(212, "\r\n                    ");

                    builder.OpenElement(213, "button");
                    builder.AddAttribute(214, "type", "button");
                    // This count uses WithWarnings from the summary. The matching filter shows
                    // only non-error rows that have warnings, so the two numbers may differ.
                    builder.AddAttribute(215, "class", "km-count km-count-warn " + (_rowFilter == RowFilter.Warnings ? "active" : ""));
                    builder.AddAttribute(216, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetFilter(RowFilter.Warnings)));
                    builder.OpenElement(217, "strong");
                    builder.AddContent(218, summary.WithWarnings);
                    builder.CloseElement();
                    builder.AddContent(219, " z uwagami");
                    builder.CloseElement();
                    builder.CloseElement();

                    // The modifier-group note appears only if at least one group is new or
                    // changed. For example, 0 new and 2 changed still shows it.
                    if (summary.ModifierGroupsNew + summary.ModifierGroupsChanged > 0)
                    {
                        builder.OpenElement(220, "p");
                        builder.AddAttribute(221, "class", "km-muted");
                        builder.AddMarkupContent(222, "Dodatki z arkusza „Dodatki”: ");
                        builder.AddContent(223, summary.ModifierGroupsNew);
                        builder.AddContent(224, " nowe grupy, ");
                        builder.AddContent(225, summary.ModifierGroupsChanged);
                        builder.AddContent(226, " zmienione.");
                        builder.CloseElement();
                    }
                    // Lists the column headers the parser did not recognise, joined with commas.
                    if (_preview.IgnoredColumns.Count > 0)
                    {
                        builder.OpenElement(227, "p");
                        builder.AddAttribute(228, "class", "km-muted");
                        builder.AddMarkupContent(229, "Pominięte kolumny (nie znamy ich): ");
                        builder.AddContent(230, string.Join(", ", _preview.IgnoredColumns));
                        builder.AddContent(231, ".");
                        builder.CloseElement();
                    }

                    builder.OpenElement(232, "ul");
                    builder.AddAttribute(233, "class", "km-rows");
                    builder.AddAttribute(234, "id", "km-import-rows");
                    // Only the current page of the filtered rows is rendered, and every access to
                    // VisibleRows re-runs the filter query. RowClass supplies the colour suffix
                    // for both the row and its badge.
                    foreach (var row in VisibleRows)
                    {
                        builder.OpenElement(235, "li");
                        builder.AddAttribute(236, "class", "km-row km-row-" + RowClass(row));
                        builder.OpenElement(237, "span");
                        builder.AddAttribute(238, "class", "km-row-no");
                        builder.AddContent(239, "w. ");
                        builder.AddContent(240, row.RowNumber);
                        builder.CloseElement();
                        builder.AddMarkupContent(241, "\r\n                            ");
                        builder.OpenElement(242, "div");
                        builder.AddAttribute(243, "class", "km-row-body");
                        builder.OpenElement(244, "div");
                        builder.AddAttribute(245, "class", "km-row-title");
                        builder.OpenElement(246, "strong");
                        builder.AddContent(247, string.IsNullOrWhiteSpace(row.Name) ? "(bez nazwy)" : row.Name);
                        builder.CloseElement();
                        builder.AddMarkupContent(248, "\r\n                                    ");
                        builder.OpenElement(249, "span");
                        builder.AddAttribute(250, "class", "km-badge km-badge-" + RowClass(row));
                        builder.AddContent(251, StatusText(row));
                        builder.CloseElement();
                        // The match key is hidden on error rows even when the parser did find a
                        // match.
                        if (row.MatchedBy is not null && row.Status != PosImportRowStatus.Error)
                        {
                            builder.OpenElement(252, "small");
                            builder.AddAttribute(253, "class", "km-muted");
                            builder.AddContent(254, "dopasowany po: ");
                            builder.AddContent(255, row.MatchedBy);
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                        foreach (var change in row.Changes)
                        {
                            builder.OpenElement(256, "div");
                            builder.AddAttribute(257, "class", "km-row-change");
                            builder.OpenElement(258, "span");
                            builder.AddContent(259, change.Field);
                            builder.AddContent(260, ":");
                            builder.CloseElement();
                            builder.AddContent(261, " ");
                            builder.OpenElement(262, "s");
                            // A null old or new value is shown with a placeholder word so that a
                            // field being cleared or first set stays readable.
                            builder.AddContent(263, change.Old ?? "puste");
                            builder.CloseElement();
                            builder.AddMarkupContent(264, " → ");
                            builder.OpenElement(265, "strong");
                            builder.AddContent(266, change.New ?? "puste");
                            builder.CloseElement();
                            builder.CloseElement();
                        }
                        foreach (var message in row.Messages)
                        {
                            builder.OpenElement(267, "div");
                            // A message whose Severity equals the enum's default value is styled
                            // as an error, and any other severity as a warning.
                            builder.AddAttribute(268, "class", "km-row-msg " + (message.Severity == default ? "error" : "warn"));
                            builder.OpenComponent<KmIcon>(269);
                            builder.AddComponentParameter(270, "Name", "alert");
                            builder.AddComponentParameter(271, "Size", 16);
                            builder.CloseComponent();
                            // The column prefix is rendered only when the message names a column,
                            // so file-wide messages on a row show only their text.
                            if (message.Column is not null)
                            {
                                builder.OpenElement(272, "span");
                                builder.AddAttribute(273, "class", "km-row-col");
                                builder.AddContent(274, message.Column);
                                builder.AddContent(275, ":");
                                builder.CloseElement();
                            }
                            builder.OpenElement(276, "span");
                            builder.AddContent(277, message.Text);
                            builder.CloseElement();
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    builder.CloseElement();

                    // For example, with 250 filtered rows and _shown at 100, the button reports
                    // 150 more. One click raises _shown to 200 and leaves 50. A second click
                    // raises it to 300, which covers all 250, and the button disappears.
                    if (FilteredRows.Count > VisibleRows.Count)
                    {
                        builder.OpenElement(278, "button");
                        builder.AddAttribute(279, "type", "button");
                        builder.AddAttribute(280, "class", "km-link-btn");
                        builder.AddAttribute(281, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _shown += 100; }));
                        builder.AddMarkupContent(282, "Pokaż więcej (jeszcze ");
                        builder.AddContent(283, FilteredRows.Count - VisibleRows.Count);
                        builder.AddContent(284, ")");
                        builder.CloseElement();
                    }
                }
                builder.CloseElement();
            }

            // The modal needs both the open flag and undo info, so it cannot open for an import
            // that is no longer undoable.
            if (_confirmUndo && _undo is not null)
            {
                builder.OpenComponent<KmModal>(285);
                builder.AddComponentParameter(286, "Title", "Cofnąć ostatni import?");
                builder.AddComponentParameter(287, "TitleId", "km-undo-title");
                builder.AddComponentParameter(288, "Busy", _busy);
                // Closing the modal and pressing its cancel button both only clear the flag, and
                // no service call is made.
                builder.AddComponentParameter(289, "OnClose", EventCallback.Factory.Create(this, () => { _confirmUndo = false; }));
                builder.AddAttribute(290, "ChildContent", (RenderFragment)(body =>
                {
                    body.OpenElement(291, "p");
                    body.AddAttribute(292, "class", "km-lead");
                    body.AddMarkupContent(293, "Towary, kategorie i dodatki wrócą do stanu sprzed wgrania pliku „");
                    body.AddContent(294, _undo.FileName);
                    body.AddMarkupContent(295, "”.");
                    body.CloseElement();
                    body.AddMarkupContent(296, "\r\n                ");
                    body.AddMarkupContent(297, "<p class=\"km-muted\">Zmiany zrobione w towarach po imporcie też zostaną cofnięte. Wystawione paragony się nie zmienią.</p>");
                }));
                builder.AddAttribute(298, "Footer", (RenderFragment)(footer =>
                {
                    footer.OpenElement(299, "button");
                    footer.AddAttribute(300, "type", "button");
                    footer.AddAttribute(301, "class", "modern-btn btn-gradient-secondary");
                    footer.AddAttribute(302, "disabled", _busy);
                    footer.AddAttribute(303, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _confirmUndo = false; }));
                    footer.AddContent(304, "Anuluj");
                    footer.CloseElement();
                    footer.AddMarkupContent(305, "\r\n                ");
                    footer.OpenElement(306, "button");
                    footer.AddAttribute(307, "type", "button");
                    footer.AddAttribute(308, "class", "modern-btn btn-gradient-warning");
                    footer.AddAttribute(309, "id", "km-import-undo-confirm");
                    footer.AddAttribute(310, "disabled", _busy);
                    // Confirming runs UndoAsync, which closes the modal itself whether or not the
                    // undo succeeds.
                    footer.AddAttribute(311, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, UndoAsync));
                    footer.AddContent(312, "Cofnij import");
                    footer.CloseElement();
                }));
                builder.CloseComponent();
            }

            // The toast is rendered last on every pass, and the reference capture assigns _toast
            // once the renderer has created the component.
            builder.OpenComponent<KmToast>(313);
            builder.AddComponentReferenceCapture(314, toast => _toast = (KmToast)toast);
            builder.CloseComponent();
            builder.CloseElement();
        }

        int ToApply => _preview is null ? 0 : _preview.Summary.New + _preview.Summary.Changed;

        /// <summary>
        /// The checks run in a fixed order. With no preview the result is empty, any file error
        /// wins next, then an empty file, then the built sentence, and finally the no-changes
        /// message when all rows are unchanged.
        /// </summary>
        string SummaryText
        {
            get
            {
                if (_preview is null) return "";
                if (_preview.FileErrors.Count > 0) return "Tego pliku nie da się wgrać";

                var s = _preview.Summary;
                if (s.Total == 0) return "W pliku nie ma towarów";

                // Each non-zero count adds one clause, in the order new, changed, errors. For
                // example, New 0, Changed 4 and Errors 1 gives two clauses joined by ", ".
                var parts = new List<string>();
                if (s.New > 0) parts.Add("dodam " + KmSession.Plural(s.New, "nowy towar", "nowe towary", "nowych towarów"));
                if (s.Changed > 0) parts.Add($"zmienię {s.Changed}");
                if (s.Errors > 0) parts.Add($"pominę {s.Errors} z błędami");
                if (parts.Count == 0) return "Wszystkie towary z pliku już są w kasie — bez zmian";

                var joined = string.Join(", ", parts);
                // Only the first character is upper-cased, so that the sentence starts with a
                // capital. Indexing is safe here because parts is non-empty at this point, so
                // joined is never empty.
                return char.ToUpper(joined[0]) + joined[1..];
            }
        }

        /// <summary>
        /// Every access builds a new list from the preview rows. The Warnings filter leaves out
        /// error rows even if they also carry warnings.
        /// </summary>
        List<PosImportRow> FilteredRows => _preview is null ? [] : _rowFilter switch
        {
            RowFilter.New => _preview.Rows.Where(r => r.Status == PosImportRowStatus.New).ToList(),
            RowFilter.Changed => _preview.Rows.Where(r => r.Status == PosImportRowStatus.Changed).ToList(),
            RowFilter.Unchanged => _preview.Rows.Where(r => r.Status == PosImportRowStatus.Unchanged).ToList(),
            RowFilter.Errors => _preview.Rows.Where(r => r.Status == PosImportRowStatus.Error).ToList(),
            RowFilter.Warnings => _preview.Rows.Where(r => r.Status != PosImportRowStatus.Error && r.HasWarnings).ToList(),
            _ => _preview.Rows.OrderBy(r => r.Status == PosImportRowStatus.Error ? 0 : r.HasWarnings ? 1 : 2)
                              .ThenBy(r => r.RowNumber).ToList(),
        };

        // Przy dużych plikach wiersze pokazujemy partiami.
        List<PosImportRow> VisibleRows => FilteredRows.Take(_shown).ToList();

        /// <summary>
        /// Warnings override the new and changed colours. An unchanged row, and any other status,
        /// is always "same", even if it has warnings.
        /// </summary>
        static string RowClass(PosImportRow r) => r.Status switch
        {
            PosImportRowStatus.Error => "error",
            PosImportRowStatus.New => r.HasWarnings ? "warn" : "new",
            PosImportRowStatus.Changed => r.HasWarnings ? "warn" : "changed",
            _ => "same",
        };

        /// <summary>
        /// Unlike RowClass, the badge text ignores warnings, so a new row with warnings keeps the
        /// "new" wording inside a warning colour.
        /// </summary>
        static string StatusText(PosImportRow r) => r.Status switch
        {
            PosImportRowStatus.Error => "pominę",
            PosImportRowStatus.New => "nowy",
            PosImportRowStatus.Changed => "zmienię",
            _ => "bez zmian",
        };

        /// <summary>
        /// SpecifyKind relabels the value as UTC without shifting it, so a value stored with
        /// Unspecified kind is still converted as UTC into the TimeProvider's zone.
        /// </summary>
        DateTime Local(DateTime utc) => TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), Time.LocalTimeZone);

        /// <summary>
        /// The date comes from the TimeProvider's local time, in yyyy-MM-dd form, followed by the
        /// given extension.
        /// </summary>
        string ExportName(string ext) => $"Kasa-towary-{Time.GetLocalNow():yyyy-MM-dd}.{ext}";

        /// <summary>
        /// This runs before the first render. It fixes the name-length limit, embeds the template,
        /// and then loads the undo info that the first render needs.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            // The limit is derived from the printer connection details in the fiscal user
            // settings, so every preview and commit made on this page uses that limit.
            _maxName = PosNames.MaxFor(SettingsResolver.GetFiscalUserSettings(false).PrinterConnectionDetails);

            using var tpl = new MemoryStream();
            // The template is written synchronously into memory and then turned into a data URI.
            // The using disposes the stream once the bytes have been copied out by ToArray.
            PosImportService.WriteTemplate(tpl);
            _templateHref = DataUri(tpl.ToArray(), XlsxMime);

            await LoadUndoAsync();
        }

        /// <summary>
        /// Base64 turns every 3 bytes into 4 characters, so a 30,000-byte workbook becomes a
        /// 40,000-character URI plus the prefix. The whole file is held in the rendered markup.
        /// </summary>
        static string DataUri(byte[] bytes, string mime)
            => "data:" + mime + ";base64," + Convert.ToBase64String(bytes);

        async Task LoadUndoAsync()
        {
            // Only cancellation is swallowed, so a token cancelled by Dispose leaves _undo
            // unchanged, while any other failure propagates to the caller.
            try { _undo = await Import.LastImportAsync(_cts.Token); }
            catch (OperationCanceledException) { }
        }

        void SetFilter(RowFilter filter)
        {
            // Choosing the filter that is already active returns to All, so each count button acts
            // as a toggle. Paging restarts at the first 100 rows either way.
            _rowFilter = _rowFilter == filter ? RowFilter.All : filter;
            _shown = 100;
        }

        async Task FileChosenAsync(InputFileChangeEventArgs e)
        {
            // The old result banner is cleared and the reading state is set first. StateHasChanged
            // renders the busy label before the first await, because the automatic re-render only
            // comes after the handler finishes.
            _result = null;
            _reading = true;
            StateHasChanged();
            try
            {
                // The browser stream refuses files larger than MaxZipBytes by throwing
                // IOException, which the catch below turns into a toast. The same cap applies to
                // every accepted format, not only ZIP files.
                await using var stream = e.File.OpenReadStream(maxAllowedSize: PosImportService.MaxZipBytes, _cts.Token);
                // The previous preview is disposed before PreviewAsync runs. The filter and paging
                // are reset only after a new preview has been assigned.
                _preview?.Dispose();
                _preview = await Import.PreviewAsync(stream, e.File.Name, _maxName, _cts.Token);
                _rowFilter = RowFilter.All;
                _shown = 100;
            }
            catch (IOException ex)
            {
                Log.LogWarning(ex, "Kasa|Nie wczytano pliku importu {File}", e.File.Name);
                _toast.Show("Nie udało się wczytać pliku — może jest za duży (najwyżej 200 MB)?", error: true);
            }
            catch (OperationCanceledException) { }
            finally { _reading = false; }
        }

        /// <summary>
        /// Returns to the steps view. _result was already cleared when the file was chosen, so no
        /// banner from an older commit comes back.
        /// </summary>
        void Cancel()
        {
            _preview?.Dispose();
            _preview = null;
        }

        async Task CommitAsync()
        {
            // This guard covers a click that arrives after the preview was cleared, for example
            // through Cancel or an earlier commit.
            if (_preview is null) return;
            _busy = true;
            try
            {
                // The actor is taken from the manager session for the import record, and the same
                // name-length limit as the preview is passed again.
                var result = await Import.CommitAsync(_preview, _maxName, KmSession.Actor(Session), _cts.Token);

                // On failure the preview stays open with its rows, so the user can read the toast
                // and retry or pick another file.
                if (!result.Ok)
                {
                    _toast.Show(result.Error!, error: true);
                    return;
                }

                _result = result;
                // The preview is disposed and cleared before the undo info is reloaded, and that
                // order lets the undo panel, which needs _preview to be null, show the import that
                // was just made.
                _preview.Dispose();
                _preview = null;
                // Eksport trzymamy z poprzedniego stanu — po imporcie przygotuj kopię jeszcze raz.
                _exportXlsx = _exportZip = null;
                await LoadUndoAsync();

                _toast.Show($"Wgrano: {result.Created} nowych, {result.Updated} zmienionych.");
            }
            catch (OperationCanceledException) { }
            finally { _busy = false; }
        }

        async Task UndoAsync()
        {
            _busy = true;
            try
            {
                // A null return means the undo succeeded, and any other value is the message to
                // show.
                var error = await Import.UndoLastImportAsync(KmSession.Actor(Session), _cts.Token);
                // The modal is closed before the result is checked, so a failed undo still closes
                // it and only the error toast remains.
                _confirmUndo = false;

                if (error is not null)
                {
                    _toast.Show(error, error: true);
                    return;
                }

                _result = null;
                _exportXlsx = _exportZip = null;
                // The panel then shows whatever LastImportAsync returns after the undo. If it
                // returns null, the panel disappears.
                await LoadUndoAsync();
                _toast.Show("Cofnięto ostatni import — katalog wrócił do stanu sprzed niego.");
            }
            catch (OperationCanceledException) { }
            finally { _busy = false; }
        }

        /// <summary>
        /// Only one format is prepared per call, and the archive flag is read at that moment.
        /// Re-toggling it later does not refresh an export that is already prepared.
        /// </summary>
        async Task ExportAsync(bool zip)
        {
            _busy = true;
            try
            {
                // The export is buffered fully in memory and then converted into a data URI. The
                // download link itself appears on the next render.
                using var ms = new MemoryStream();
                if (zip)
                {
                    await Import.ExportZipAsync(ms, _exportArchived, _cts.Token);
                    _exportZip = DataUri(ms.ToArray(), "application/zip");
                }
                else
                {
                    await Import.ExportXlsxAsync(ms, _exportArchived, _cts.Token);
                    _exportXlsx = DataUri(ms.ToArray(), XlsxMime);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                Log.LogWarning(ex, "Kasa|Eksport towarów nie powiódł się");
                _toast.Show("Nie udało się przygotować pliku: " + ex.Message, error: true);
            }
            finally { _busy = false; }
        }

        /// <summary>
        /// Blazor calls this when the page is removed. It disposes any open preview, then cancels
        /// and disposes the shared token source so that pending service calls stop.
        /// </summary>
        public void Dispose()
        {
            _preview?.Dispose();
            _cts.Cancel();
            _cts.Dispose();
        }
    }
}
