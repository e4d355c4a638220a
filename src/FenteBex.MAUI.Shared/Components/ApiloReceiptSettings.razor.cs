/*
 * Renders the Apilo receipt settings either as settings rows or as form fields. It writes the
 * start date and the document type into the bound Settings object and tells the parent through
 * Changed. On init it subscribes to the issue board's Changed event and loads stopped receipts
 * from the connection service, and Dispose removes that subscription. A stopped receipt is retried
 * in two clicks: the first stores its id in _confirmId, the second runs RetryAsync, which disables
 * the buttons through _busy, reports the outcome in _message and reloads the list. Both layouts
 * read the same fields and handlers, so they differ only in markup.
 */
using System.Globalization;
using FenteBex.MAUI.Shared.Services.Apilo;
using FenteBex.Printers;
using FenteBex.Printers.Models;
using CalmeZa.Shared.Baselinker.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace FenteBex.MAUI.Shared.Components;

/// <summary>
/// Markup is built in code, and each builder call carries a fixed sequence number that render
/// diffing relies on. The numbers must stay constant per call site; the rows layout uses 0–93 and
/// the form layout uses 94–183.
/// </summary>
public class ApiloReceiptSettings : ComponentBase, IDisposable
{
	/// <summary>
	///  Przechowywane ustawienia Apilo.
	///  Bezpośrednie wiązanie z Settings.Apilo*.
	/// </summary>
	[Parameter, EditorRequired]
	public FiscalUserSettings Settings { get; set; } = null!;

	/// <summary>
	/// Konfiguracja OMS, m.in. lista typów dokumentów Apilo.
	/// </summary>
	[Parameter, EditorRequired]
	public OMSConfigurationData Config { get; set; } = null!;

	/// <summary>
	/// Tryb papier-only: brak sekcji typu dokumentu.
	/// </summary>
	[Parameter]
	public bool PaperOnly { get; set; }

	/// <summary>
	/// Cloud ERP - brak importu zamówień po czasie, więc brak daty od kiedy.
	/// </summary>
	[Parameter]
	public bool ErpMode { get; set; }

	/// <summary>
	/// Sygnał do rodzica: "Apilo trzeba zapisać".
	/// </summary>
	[Parameter]
	public EventCallback Changed { get; set; }

	/// <summary>
	/// Converts the start date between UTC, as stored, and the local zone shown in the input.
	/// </summary>
	[Inject]
	private TimeProvider Time { get; set; } = null!;

	/// <summary>
	/// Supplies the General message and the Documents list, and its Changed event triggers a
	/// re-render here.
	/// </summary>
	[Inject]
	private ApiloIssueBoard Issues { get; set; } = null!;

	/// <summary>
	/// Source of the stopped-receipt list and of the retry operation.
	/// </summary>
	[Inject]
	private ApiloConnectionService Connection { get; set; } = null!;

	/// <summary>
	/// Zatrzymane paragony.
	/// </summary>
	private List<Receipt> _stopped = new();

	/// <summary>
	/// Id of the stopped receipt whose retry is waiting for confirmation; null means none. Only one
	/// receipt can be pending at a time.
	/// </summary>
	private string _confirmId = null;

	/// <summary>
	/// Outcome text shown in the bottom banner; an empty string hides the banner.
	/// </summary>
	private string _message = "";

	/// <summary>
	/// Picks the warning banner style over the success style for _message.
	/// </summary>
	private bool _messageIsError;

	/// <summary>
	/// True while a retry runs, and it disables every retry and cancel button in both layouts.
	/// </summary>
	private bool _busy;

	/// <summary>
	/// Układ wierszy ustawień (sv-row) zamiast pól formularza.
	/// </summary>
	[Parameter]
	public bool Rows { get; set; }

	// Brak wybranego typu (0) w Settings.ApiloReceiptDocumentTypeId jest uzupełniany serwerowym
	// domyślnym typem, żeby nowa instalacja zaczęła wysyłać PDF bez ręcznego ratowania configu.
	private int EffectiveDocumentType => Settings.ApiloReceiptDocumentTypeId > 0
		? Settings.ApiloReceiptDocumentTypeId
		: Config.DefaultOrderDocumentTypeId;

	/// <summary>
	/// The stored value is treated as UTC whatever its Kind, converted to the local zone and cut to
	/// minutes, the format a datetime-local input expects. For example, 10:30 stored at a UTC+2
	/// zone shows as 12:30. A null value gives an empty string and leaves the input blank.
	/// </summary>
	private string StartDateText => Settings.ApiloStartDate is { } d
		? TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(d, DateTimeKind.Utc), Time.LocalTimeZone).ToString("yyyy-MM-ddTHH:mm")
		: "";

	/// <summary>
	/// Rows selects the settings-row layout; otherwise the form-field layout is used.
	/// </summary>
	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		if (Rows)
		{
			BuildRows(builder);
		}
		else
		{
			BuildForm(builder);
		}
	}

	private void BuildRows(RenderTreeBuilder builder)
	{
		// The general issue banner appears only when the board has non-empty text.
		if (!string.IsNullOrEmpty(Issues.General))
		{
			builder.OpenElement(0, "div");
			builder.AddAttribute(1, "class", "sv-row sv-row-full");
			builder.AddAttribute(2, "id", "r-sklep-apilo-problem");
			builder.OpenElement(3, "div");
			builder.AddAttribute(4, "class", "warning-banner");
			builder.AddAttribute(5, "id", "apilo-general-issue");
			builder.AddContent(6, Issues.General);
			builder.CloseElement();
			builder.CloseElement();
		}

		// ERP mode hides the start-date row.
		if (!ErpMode)
		{
			builder.OpenElement(7, "div");
			builder.AddAttribute(8, "class", "sv-row");
			builder.AddAttribute(9, "id", "r-sklep-apilo-od");
			builder.AddAttribute(10, "data-keys", "data godzina od kiedy start drukuj apilo");
			// AddMarkupContent inserts raw HTML, which is acceptable here only because the text is
			// a constant.
			builder.AddMarkupContent(11,
				"<div class=\"sv-row-text\" id=\"apilo-start-date-field\"><label class=\"sv-label\" for=\"apilo-start-date\">Drukuj paragony utworzone od</label> " +
				"<span class=\"sv-desc\">Starsze dokumenty program pomija, nawet jeśli w Apilo nie są oznaczone jako wydrukowane.</span> " +
				"<span class=\"sv-inline-warn\"><svg class=\"sv-i\"><use href=\"#i-alert\"></use></svg><span>Ustawienie wcześniejszej daty sprawi, że starsze paragony wydrukują się po włączeniu fiskalizacji.</span></span></div> ");
			builder.OpenElement(12, "div");
			builder.AddAttribute(13, "class", "sv-ctl");
			builder.OpenElement(14, "input");
			builder.AddAttribute(15, "type", "datetime-local");
			builder.AddAttribute(16, "class", "sv-in sv-in-dt");
			builder.AddAttribute(17, "id", "apilo-start-date");
			// Rebuilt from Settings on each render, so after a change the input shows the value
			// converted back from UTC.
			builder.AddAttribute(18, "value", StartDateText);
			builder.AddAttribute(19, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnStartDateChanged));
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();
		}

		// Paper-only mode hides the document-type selector.
		if (!PaperOnly)
		{
			builder.OpenElement(20, "div");
			builder.AddAttribute(21, "class", "sv-row");
			builder.AddAttribute(22, "id", "r-sklep-apilo-typ");
			builder.AddAttribute(23, "data-keys", "typ dokumentu e-paragon pdf dokumenty zamówienia apilo");
			builder.AddMarkupContent(24,
				"<div class=\"sv-row-text\" id=\"apilo-document-type-field\"><label class=\"sv-label\" for=\"apilo-document-type\">Typ dokumentu dla e-paragonu</label>" +
				"<span class=\"sv-desc\">Pod tym typem PDF e-paragonu trafia do dokumentów powiązanych z zamówieniem.</span></div> ");
			builder.OpenElement(25, "div");
			builder.AddAttribute(26, "class", "sv-ctl");
			builder.OpenElement(27, "select");
			builder.AddAttribute(28, "class", "sv-in");
			builder.AddAttribute(29, "id", "apilo-document-type");
			// The select shows the effective type, so a stored 0 displays the server default while
			// Settings still holds 0. If that default id has no option in OrderDocumentTypes, no
			// option matches.
			builder.AddAttribute(30, "value", EffectiveDocumentType);
			builder.AddAttribute(31, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnDocumentTypeChanged));
			// Choosing this option stores 0, and on the next render EffectiveDocumentType falls
			// back to the server default again, provided that default is above 0.
			builder.OpenElement(32, "option");
			builder.AddAttribute(33, "value", "0");
			builder.AddContent(34, "Wybierz typ");
			builder.CloseElement();
			// Each configured type becomes an option, with the key as its value and the text as
			// its label.
			foreach (var type in Config.OrderDocumentTypes)
			{
				builder.OpenElement(35, "option");
				builder.AddAttribute(36, "value", type.Key);
				builder.AddContent(37, type.Value);
				builder.CloseElement();
			}
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();
		}

		// Undelivered-document issues are listed only outside ERP mode, and only when there is at
		// least one.
		if (!ErpMode && Issues.Documents.Count > 0)
		{
			builder.OpenElement(38, "div");
			builder.AddAttribute(39, "class", "sv-row sv-row-stack");
			builder.AddAttribute(40, "id", "r-sklep-apilo-niewydrukowane");
			builder.AddAttribute(41, "data-keys", "paragony niewydrukowane problemy błędy apilo");
			builder.OpenElement(42, "div");
			builder.AddAttribute(43, "class", "sv-row-text");
			builder.AddAttribute(44, "id", "apilo-document-issues");
			builder.AddMarkupContent(45, "<span class=\"sv-label\">Paragony, których program nie wydrukował</span>");
			foreach (var issue in Issues.Documents)
			{
				builder.OpenElement(46, "span");
				builder.AddAttribute(47, "class", "sv-inline-warn");
				builder.AddMarkupContent(48, "<svg class=\"sv-i\"><use href=\"#i-alert\"></use></svg>");
				builder.OpenElement(49, "span");
				builder.OpenElement(50, "strong");
				// AddContent HTML-encodes issue text, unlike the markup strings around it.
				builder.AddContent(51, issue.Number);
				builder.CloseElement();
				builder.AddContent(52, ": ");
				builder.AddContent(53, issue.Reason);
				builder.CloseElement();
				builder.CloseElement();
			}
			builder.CloseElement();
			builder.CloseElement();
		}

		// Stopped receipts are shown only outside ERP mode and only when the last load returned
		// some.
		if (!ErpMode && _stopped.Count > 0)
		{
			builder.AddMarkupContent(54,
				"<div class=\"sv-row\" id=\"r-sklep-apilo-zatrzymane\" data-keys=\"paragony zatrzymane po błędzie drukuj ponownie apilo\">" +
				"<div class=\"sv-row-text\" id=\"apilo-stopped\"><span class=\"sv-label\">Paragony zatrzymane po błędzie</span> " +
				"<span class=\"sv-desc\">Te paragony nie wydrukują się same.</span> " +
				"<span class=\"sv-inline-warn\"><svg class=\"sv-i\"><use href=\"#i-alert\"></use></svg><span>Zanim wydrukujesz ponownie, <strong>sprawdź w drukarce</strong>, czy paragon nie został już wystawiony.</span></span></div></div>");
			foreach (var receipt in _stopped)
			{
				builder.OpenElement(55, "div");
				builder.AddAttribute(56, "class", "sv-row");
				builder.AddAttribute(57, "data-keys", "paragon zatrzymany drukuj ponownie apilo");
				// Keying on the receipt id ties each row's elements to its receipt when the
				// reloaded list shifts rows.
				builder.SetKey(receipt.ReceiptId);
				builder.OpenElement(58, "div");
				builder.AddAttribute(59, "class", "sv-row-text");
				builder.OpenElement(60, "span");
				builder.AddAttribute(61, "class", "sv-label");
				builder.AddContent(62, receipt.ReceiptFullNr);
				builder.CloseElement();
				builder.OpenElement(63, "span");
				builder.AddAttribute(64, "class", "sv-desc");
				// DateAdd is formatted as stored, with no zone conversion, unlike the start date.
				builder.AddContent(65, receipt.DateAdd.ToString("dd.MM.yyyy HH:mm"));
				builder.CloseElement();
				builder.CloseElement();
				builder.AddMarkupContent(66, " ");
				builder.OpenElement(67, "div");
				builder.AddAttribute(68, "class", "sv-ctl");
				// Only the receipt whose id matches _confirmId shows the cancel and confirm pair;
				// every other row shows the first-step button.
				if (_confirmId == receipt.ReceiptId)
				{
					builder.OpenElement(69, "button");
					builder.AddAttribute(70, "type", "button");
					builder.AddAttribute(71, "class", "sv-btn sv-btn-secondary");
					builder.AddAttribute(72, "disabled", _busy);
					// Clearing _confirmId returns the row to the first-step button; the event
					// callback re-renders after the handler runs.
					builder.AddAttribute(73, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _confirmId = null; }));
					builder.AddContent(74, "Anuluj");
					builder.CloseElement();
					builder.AddMarkupContent(75, " ");
					builder.OpenElement(76, "button");
					builder.AddAttribute(77, "type", "button");
					builder.AddAttribute(78, "class", "sv-btn sv-btn-warn");
					builder.AddAttribute(79, "disabled", _busy);
					// Each foreach iteration has its own receipt variable, so every confirm button
					// retries its own receipt id.
					builder.AddAttribute(80, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RetryAsync(receipt.ReceiptId)));
					builder.AddMarkupContent(81, "Sprawdziłem w drukarce, drukuj");
					builder.CloseElement();
				}
				else
				{
					builder.OpenElement(82, "button");
					builder.AddAttribute(83, "type", "button");
					builder.AddAttribute(84, "class", "sv-btn sv-btn-secondary");
					builder.AddAttribute(85, "disabled", _busy);
					// Setting a new id replaces any earlier pending confirmation, so starting a
					// retry on another row cancels the first.
					builder.AddAttribute(86, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _confirmId = receipt.ReceiptId; }));
					builder.AddContent(87, "Drukuj ponownie");
					builder.CloseElement();
				}
				builder.CloseElement();
				builder.CloseElement();
			}
		}

		// Shows the result of the last retry or load, if any.
		if (!string.IsNullOrEmpty(_message))
		{
			builder.OpenElement(88, "div");
			builder.AddAttribute(89, "class", "sv-row sv-row-full");
			builder.AddAttribute(90, "id", "r-sklep-apilo-komunikat");
			builder.OpenElement(91, "div");
			// _messageIsError chooses between the warning and success banner classes.
			builder.AddAttribute(92, "class", _messageIsError ? "warning-banner" : "success-banner");
			builder.AddContent(93, _message);
			builder.CloseElement();
			builder.CloseElement();
		}
	}

	/// <summary>
	/// Mirrors BuildRows section by section, with the same conditions and element ids, so a logic
	/// change in one layout must be made in both.
	/// </summary>
	private void BuildForm(RenderTreeBuilder builder)
	{
		if (!string.IsNullOrEmpty(Issues.General))
		{
			builder.OpenElement(94, "div");
			builder.AddAttribute(95, "class", "form-field");
			builder.AddAttribute(96, "style", "grid-column: 1 / -1;");
			builder.OpenElement(97, "div");
			builder.AddAttribute(98, "class", "warning-banner");
			builder.AddAttribute(99, "id", "apilo-general-issue");
			builder.AddMarkupContent(100, "⚠\uFE0F ");
			builder.AddContent(101, Issues.General);
			builder.CloseElement();
			builder.CloseElement();
		}

		// ERP mode hides the start-date field here as well.
		if (!ErpMode)
		{
			builder.OpenElement(102, "div");
			builder.AddAttribute(103, "class", "form-field");
			builder.AddAttribute(104, "id", "apilo-start-date-field");
			builder.AddMarkupContent(105, "<label class=\"form-label-modern\">Drukuj paragony utworzone od</label> ");
			builder.OpenElement(106, "input");
			builder.AddAttribute(107, "type", "datetime-local");
			builder.AddAttribute(108, "class", "modern-input");
			builder.AddAttribute(109, "id", "apilo-start-date");
			builder.AddAttribute(110, "value", StartDateText);
			builder.AddAttribute(111, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnStartDateChanged));
			builder.CloseElement();
			builder.AddMarkupContent(112, " ");
			builder.AddMarkupContent(113,
				"<small style=\"color: var(--global-palette4);\">" +
				"Starsze dokumenty program pomija, nawet jeśli w Apilo nie są oznaczone jako wydrukowane. " +
				"Ustawienie wcześniejszej daty sprawi, że starsze paragony wydrukują się po włączeniu fiskalizacji.</small>");
			builder.CloseElement();
		}

		// Paper-only mode hides the document-type field.
		if (!PaperOnly)
		{
			builder.OpenElement(114, "div");
			builder.AddAttribute(115, "class", "form-field");
			builder.AddAttribute(116, "id", "apilo-document-type-field");
			builder.AddMarkupContent(117, "<label class=\"form-label-modern\">Typ dokumentu dla e-paragonu</label> ");
			builder.OpenElement(118, "select");
			builder.AddAttribute(119, "class", "modern-input");
			builder.AddAttribute(120, "id", "apilo-document-type");
			// Same effective-type fallback as the rows layout.
			builder.AddAttribute(121, "value", EffectiveDocumentType);
			builder.AddAttribute(122, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnDocumentTypeChanged));
			builder.OpenElement(123, "option");
			builder.AddAttribute(124, "value", "0");
			builder.AddContent(125, "Wybierz typ");
			builder.CloseElement();
			foreach (var type in Config.OrderDocumentTypes)
			{
				builder.OpenElement(126, "option");
				builder.AddAttribute(127, "value", type.Key);
				builder.AddContent(128, type.Value);
				builder.CloseElement();
			}
			builder.CloseElement();
			builder.AddMarkupContent(129, " ");
			builder.AddMarkupContent(130, "<small style=\"color: var(--global-palette4);\">Pod tym typem PDF e-paragonu trafia do dokumentów powiązanych z zamówieniem.</small>");
			builder.CloseElement();
		}

		// Each issue gets its own warning banner instead of an inline line.
		if (!ErpMode && Issues.Documents.Count > 0)
		{
			builder.OpenElement(131, "div");
			builder.AddAttribute(132, "class", "form-field");
			builder.AddAttribute(133, "id", "apilo-document-issues");
			builder.AddAttribute(134, "style", "grid-column: 1 / -1;");
			builder.AddMarkupContent(135, "<label class=\"form-label-modern\">Paragony, których program nie wydrukował</label>");
			foreach (var issue in Issues.Documents)
			{
				builder.OpenElement(136, "div");
				builder.AddAttribute(137, "class", "warning-banner");
				builder.AddAttribute(138, "style", "margin-bottom: 0.5rem;");
				builder.OpenElement(139, "strong");
				builder.AddContent(140, issue.Number);
				builder.CloseElement();
				builder.AddContent(141, ": ");
				builder.AddContent(142, issue.Reason);
				builder.CloseElement();
			}
			builder.CloseElement();
		}

		if (!ErpMode && _stopped.Count > 0)
		{
			builder.OpenElement(143, "div");
			builder.AddAttribute(144, "class", "form-field");
			builder.AddAttribute(145, "id", "apilo-stopped");
			builder.AddAttribute(146, "style", "grid-column: 1 / -1;");
			builder.AddMarkupContent(147, "<label class=\"form-label-modern\">Paragony zatrzymane po błędzie</label> ");
			builder.AddMarkupContent(148,
				"<div class=\"warning-banner\" style=\"margin-bottom: 0.75rem;\">" +
				"Te paragony nie wydrukują się same. Zanim wydrukujesz ponownie, <strong>sprawdź w drukarce</strong>, " +
				"czy paragon nie został już wystawiony.</div>");
			foreach (var receipt in _stopped)
			{
				builder.OpenElement(149, "div");
				builder.AddAttribute(150, "class", "info-banner");
				builder.AddAttribute(151, "style", "display: flex; justify-content: space-between; align-items: center; gap: 1rem; flex-wrap: wrap; margin-bottom: 0.5rem;");
				builder.OpenElement(152, "span");
				builder.OpenElement(153, "strong");
				builder.AddContent(154, receipt.ReceiptFullNr);
				builder.CloseElement();
				builder.AddMarkupContent(155, " · ");
				builder.AddContent(156, receipt.DateAdd.ToString("dd.MM.yyyy HH:mm"));
				builder.CloseElement();
				// Same two-step confirmation as the rows layout, driven by the shared _confirmId.
				if (_confirmId == receipt.ReceiptId)
				{
					builder.OpenElement(157, "span");
					builder.AddAttribute(158, "style", "display: flex; gap: 0.5rem; flex-wrap: wrap;");
					builder.OpenElement(159, "button");
					builder.AddAttribute(160, "type", "button");
					builder.AddAttribute(161, "class", "modern-btn btn-gradient-secondary");
					builder.AddAttribute(162, "disabled", _busy);
					builder.AddAttribute(163, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _confirmId = null; }));
					builder.AddContent(164, "Anuluj");
					builder.CloseElement();
					builder.AddMarkupContent(165, " ");
					builder.OpenElement(166, "button");
					builder.AddAttribute(167, "type", "button");
					builder.AddAttribute(168, "class", "modern-btn btn-gradient-warning");
					builder.AddAttribute(169, "disabled", _busy);
					// The loop variable is captured per iteration, so the retry targets this row's
					// receipt.
					builder.AddAttribute(170, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RetryAsync(receipt.ReceiptId)));
					builder.AddMarkupContent(171, "Sprawdziłem w drukarce — drukuj");
					builder.CloseElement();
					builder.CloseElement();
				}
				else
				{
					builder.OpenElement(172, "button");
					builder.AddAttribute(173, "type", "button");
					builder.AddAttribute(174, "class", "modern-btn btn-gradient-primary");
					builder.AddAttribute(175, "disabled", _busy);
					builder.AddAttribute(176, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _confirmId = receipt.ReceiptId; }));
					builder.AddMarkupContent(177, "Drukuj ponownie");
					builder.CloseElement();
				}
				builder.CloseElement();
			}
			builder.CloseElement();
		}

		// Same message banner as the rows layout, spanning the full grid width.
		if (!string.IsNullOrEmpty(_message))
		{
			builder.OpenElement(178, "div");
			builder.AddAttribute(179, "class", "form-field");
			builder.AddAttribute(180, "style", "grid-column: 1 / -1;");
			builder.OpenElement(181, "div");
			builder.AddAttribute(182, "class", _messageIsError ? "warning-banner" : "success-banner");
			builder.AddContent(183, _message);
			builder.CloseElement();
			builder.CloseElement();
		}
	}

	/// <summary>
	/// Blazor renders once the load first awaits and again when this task completes, so the stopped
	/// list appears after the second render.
	/// </summary>
	protected override async Task OnInitializedAsync()
	{
		// Paired with the removal in Dispose.
		Issues.Changed += OnIssuesChanged;
		await LoadStoppedAsync();
	}

	private async Task OnDocumentTypeChanged(ChangeEventArgs e)
	{
		// A missing or non-numeric value stores 0, which means no choice and falls back to the
		// server default. For example, "12" stores 12 and "" stores 0.
		Settings.ApiloReceiptDocumentTypeId = int.TryParse(e.Value?.ToString(), out var value) ? value : 0;
		await Changed.InvokeAsync();
	}

	private async Task OnStartDateChanged(ChangeEventArgs e)
	{
		// A cleared or unparsable value leaves Settings unchanged and raises no Changed. The input
		// sends "yyyy-MM-ddTHH:mm", which is parsed with the invariant culture.
		if (DateTime.TryParse(e.Value?.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var local))
		{
			// The parsed value is taken as wall-clock time in the local zone and stored as UTC,
			// the inverse of StartDateText. For example, 12:30 at UTC+2 is stored as 10:30.
			Settings.ApiloStartDate = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(local, DateTimeKind.Unspecified), Time.LocalTimeZone);
			await Changed.InvokeAsync();
		}
	}

	/// <summary>
	/// Failures do not propagate: _stopped keeps its previous contents and an error message is set
	/// instead.
	/// </summary>
	private async Task LoadStoppedAsync()
	{
		try
		{
			// The list is replaced as a whole, not merged.
			_stopped = await Connection.GetStoppedAsync();
		}
		catch (Exception ex)
		{
			_message = $"Nie udało się odczytać zatrzymanych paragonów: {ex.Message}";
			_messageIsError = true;
		}
	}

	/// <summary>
	/// Exceptions from RetryStoppedAsync are shown as an error, and finally only clears _busy. A null
	/// result means success; otherwise the returned text is shown as an error. The list reloads
	/// after either result.
	/// </summary>
	private async Task RetryAsync(string receiptId)
	{
		// Set before the first await, so the render during the call shows disabled buttons;
		// clearing the message hides the previous banner.
		_busy = true;
		_message = "";
		try
		{
			var problem = await Connection.RetryStoppedAsync(receiptId);
			_messageIsError = problem != null;
			_message = problem ?? "Paragon wrócił do kolejki i wydrukuje się w najbliższym obiegu.";
			// The confirmation is cleared only when the call returns; after an exception the
			// confirm buttons stay shown.
			_confirmId = null;
			// If this reload fails, its read error replaces the retry message just set.
			await LoadStoppedAsync();
		}
		catch (Exception ex)
		{
			_message = $"Nie udało się ponownie wydrukować paragonu: {ex.Message}";
			_messageIsError = true;
		}
		finally
		{
			// Re-enables the buttons whatever the outcome.
			_busy = false;
		}
	}

	/// <summary>
	/// InvokeAsync runs StateHasChanged on the renderer's dispatcher whatever thread raised the
	/// event. The returned task is discarded.
	/// </summary>
	private void OnIssuesChanged()
	{
		_ = InvokeAsync(StateHasChanged);
	}

	/// <summary>
	/// Removing the handler stops the board from calling into a disposed component.
	/// </summary>
	public void Dispose()
	{
		Issues.Changed -= OnIssuesChanged;
	}
}
