/*
 * Lets a user choose which order fields the program writes e-receipt outputs into (PDF, technical
 * file, link and, outside ERP mode, error text) and bind each output to an existing shop field.
 * When the connection settings change, the component rebuilds the row state from the saved field
 * IDs and loads the shop's field list once after the next render. User picks, name edits and the
 * two prepare buttons update the rows and report confirmed assignments to the parent through
 * Prepared. A version counter, a connection key and a busy flag stop a late field read from
 * overwriting newer choices. The same state renders as either a compact rows layout or a card
 * layout.
 */
using FenteBex.MAUI.Shared.Services;
using FenteBex.Printers;
using CalmeZa.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace FenteBex.MAUI.Shared.Components;

public class OmsEReceiptFields : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Fixed set of four rows, one per role; this array order is the display order in both layouts
    /// and the order of requests sent by Prepare.
    /// </summary>
    private readonly Row[] _rows =
    [
        new(EReceiptFieldRole.Visualisation, "E-paragon PDF"),
        new(EReceiptFieldRole.TechnicalFile, "Plik techniczny e-paragonu"),
        new(EReceiptFieldRole.Link, "Link do e-paragonu"),
        new(EReceiptFieldRole.Error, "Błąd e-paragonu"),
    ];
    /// <summary>
    /// Shop fields from the last successful read or prepare; null means not loaded yet, which hides
    /// the field pickers and makes AssignedText fall back to the bare ID.
    /// </summary>
    private IReadOnlyList<OmsFieldDefinition>? _fields;
    /// <summary>
    /// Cancelled on dispose so in-flight service calls end and later state updates are skipped.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Key built from application type, API base URL and token; a change to any of them resets all
    /// row state in OnParametersSet.
    /// </summary>
    private string? _connection;
    /// <summary>
    /// _busy guards Prepare against reentry and blocks LoadFieldsAsync from applying results;
    /// _loadPending defers the field read until after render.
    /// </summary>
    private bool _busy, _error, _loading, _loadPending;
    /// <summary>
    /// Bumped on every user edit and connection change; LoadFieldsAsync compares it before and
    /// after its await and discards its result when they differ.
    /// </summary>
    private int _version;
    /// <summary>
    /// Null hides the toast; Prepare clears it at the start and the toast close button clears it
    /// too.
    /// </summary>
    private string? _toast;
    /// <summary>
    /// Starts open; OnParametersSet and the load/prepare outcomes recompute it, so a user toggle
    /// lasts only until the next such event.
    /// </summary>
    private bool _expanded = true;

    /// <summary>
    /// Read directly on every render; the component only detects changes to the connection-related
    /// values through the key built in OnParametersSet.
    /// </summary>
    [Parameter, EditorRequired] public FiscalUserSettings Settings { get; set; } = default!;
    [Inject] private PersonalizationService Personalization { get; set; } = null!;
    [Inject] private OmsFieldService FieldService { get; set; } = null!;
    /// <summary>
    /// Receives either one confirmed field from a picker selection or the whole prepare result; the
    /// parent is expected to copy the IDs into its form.
    /// </summary>
    [Parameter] public EventCallback<OmsFieldPreparation> Prepared { get; set; }
    /// <summary>
    /// True selects the rows layout; false selects the card layout.
    /// </summary>
    [Parameter] public bool Rows { get; set; }
    /// <summary>
    /// Overrides ERP detection when set; null falls back to the ERP provider in Settings.
    /// </summary>
    [Parameter] public bool? Erp { get; set; }

    /// <summary>
    /// Only the Link row can be locked, and only while the license does not allow white label.
    /// </summary>
    private bool IsLocked(Row row) => row.Role == EReceiptFieldRole.Link
        && !Personalization.WhiteLabelAllowed;
    private bool IsErp => Erp ?? Settings.ErpProvider != ErpProviderType.None;
    /// <summary>
    /// In ERP mode the Error row is hidden, so it is neither rendered nor sent in requests.
    /// </summary>
    private IEnumerable<Row> VisibleRows => _rows.Where(r =>
        !IsErp || r.Role != EReceiptFieldRole.Error);
    /// <summary>
    /// Rows that will actually be requested: visible, switched on, and not locked. An unlicensed
    /// Link row stays out even when Selected is true.
    /// </summary>
    private IEnumerable<Row> ActiveRows => VisibleRows
        .Where(r => r.Selected && !IsLocked(r));

    private static string Description(EReceiptFieldRole role) => role switch
    {
        EReceiptFieldRole.Visualisation => "Czytelny PDF e-paragonu dla kupującego.",
        EReceiptFieldRole.TechnicalFile => "PDF z oryginałem e-paragonu do archiwizacji.",
        EReceiptFieldRole.Link => "Adres strony, na której kupujący odbierze e-paragon.",
        _ => "Treść błędu, gdy nie uda się obsłużyć e-paragonu."
    };

    /// <summary>
    /// Link and Error map to the text type; Visualisation under the Sellasist application type maps
    /// to the sales-document type; every other case maps to the plain PDF file type.
    /// </summary>
    private string FieldType(EReceiptFieldRole role)
        => role is EReceiptFieldRole.Link or EReceiptFieldRole.Error
            ? "Tekst"
            : Settings.ApplicationType == ApplicationType.Sellasist
                && role == EReceiptFieldRole.Visualisation
                    ? "Dokument sprzedaży (PDF)" : "Plik (PDF)";

    /// <summary>
    /// Example: ExistingId 12 with a loaded field named "X" gives "X (ID 12)"; before fields load,
    /// or when 12 is not in the list, it gives "pole ID 12"; 0 or less gives the not-assigned text.
    /// </summary>
    private string AssignedText(Row row) => row is { ExistingId: > 0 }
        ? _fields?.FirstOrDefault(f => f.Id == row.ExistingId) is { } field
            ? $"{field.Name} (ID {field.Id})"
            : $"pole ID {row.ExistingId}"
        : "nie przypisano";

    /// <summary>
    /// Offers only fields whose type fits the row's role, keyed by field ID for the picker; empty
    /// until fields load.
    /// </summary>
    private IReadOnlyDictionary<int, string> FieldOptions(Row row)
        => (_fields ?? []).Where(f => f.Matches(row.Role)).ToDictionary(f => f.Id, f => f.Name);

    protected override void OnInitialized()
    {
        // Paired with the unsubscribe in DisposeAsync so a disposed component is not re-rendered
        // by license changes.
        Personalization.Changed += OnLicenseChanged;
    }

    /// <summary>
    /// Event handler for a license change; it re-renders so the lock state of the Link row updates.
    /// </summary>
    private async void OnLicenseChanged()
    {
        // InvokeAsync moves the render onto the renderer's context because the event can fire from
        // elsewhere; failures go to DispatchExceptionAsync instead of escaping the async void
        // method.
        try { await InvokeAsync(StateHasChanged); }
        catch (Exception ex) { await DispatchExceptionAsync(ex); }
    }

    /// <summary>
    /// Help link target; only the suffix depends on the application type.
    /// </summary>
    private string HelpUrl => "https://docs.receipts-help.example/guide/przygotowanie-"
        + (Settings.ApplicationType == ApplicationType.Sellasist ? "sellasist" : "base");

    /// <summary>
    /// Runs on every parameter update, but the early return keeps the user's in-progress row edits
    /// unless the connection key changed.
    /// </summary>
    protected override void OnParametersSet()
    {
        var connection = $"{Settings.ApplicationType}|{Settings.ApiBaseUrl}|{Settings.TokenAPI}";
        // Same connection as before: keep rows, fields and pending results as they are.
        if (_connection == connection) return;
        _connection = connection;
        // Drops the old shop's field list and bumps the version so a read still running for the
        // previous connection is ignored.
        _fields = null;
        _version++;
        foreach (var row in _rows)
        {
            // Starts from the ID saved in settings for this role.
            row.ExistingId = OmsFieldService.GetId(Settings, row.Role);
            // True when the link is delivered only as a link, in which case the file outputs are
            // not selected by default.
            var inSession = Settings.EReceiptLinkEnabled
                && Settings.EReceiptLinkDelivery == EReceiptLinkDelivery.LinkOnly;
            // True when mail routes exist but writing to the order system is off; this suppresses
            // default selection.
            var unavailable = EReceiptLinkConfigurationValidator.HasMailRoutes(Settings)
                && !Settings.EReceiptLinkOmsWriteEnabled;
            // A saved ID always selects the row. Otherwise Link is selected when order-system
            // writing is on, or in link-only mode without the blocking condition; the other roles
            // are selected only outside link-only mode and without that condition. Example:
            // link-only delivery, no mail routes, no saved IDs gives Link on and the other rows
            // off.
            row.Selected = row.ExistingId > 0
                || (row.Role == EReceiptFieldRole.Link
                        ? Settings.EReceiptLinkOmsWriteEnabled
                            || (inSession && !unavailable)
                        : !inSession && !unavailable);
            // Resets the editable name to the role default; ShowAssigned replaces it with the
            // shop's name once fields load.
            row.Name = OmsFieldService.DefaultName(row.Role);
            // Clears messages from the previous connection.
            row.Result = null;
        }
        // Opens the section when nothing is active or some active row still lacks a saved field,
        // so missing setup is visible at once.
        _expanded = !ActiveRows.Any() || ActiveRows.Any(r => r.ExistingId <= 0);
        // Without a token no read is attempted and the pickers stay hidden until a prepare
        // succeeds.
        _loadPending = !string.IsNullOrWhiteSpace(Settings.TokenAPI);
    }

    /// <summary>
    /// The read starts after render, so the first frame already shows the rows with the loading
    /// status.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!_loadPending) return;
        // Cleared before awaiting so renders that happen during the read do not start a second
        // read.
        _loadPending = false;
        await LoadFieldsAsync();
    }

    /// <summary>
    /// Reads the shop's fields and applies them only if nothing changed meanwhile.
    /// </summary>
    private async Task LoadFieldsAsync()
    {
        // Snapshot of the connection key and version, compared after the await.
        var connection = _connection;
        var version = _version;
        _loading = true;
        // Renders the loading status before the await begins.
        StateHasChanged();
        try
        {
            // Uses the result of CloneByJson instead of Settings itself, and the lifetime token so
            // dispose ends the call.
            var fields = await FieldService.ReadAsync(Settings.CloneByJson(), _lifetime.Token);
            // Skips applying when the component was disposed, the connection changed, the user
            // edited a row (version changed), or a prepare is running and will supply its own
            // list.
            if (!_lifetime.IsCancellationRequested && _connection == connection
                && _version == version && !_busy)
            {
                _fields = fields;
                // Refreshes the name and status of every row that has a saved ID against the new
                // list.
                foreach (var row in _rows) ShowAssigned(row);
                // Reopens the section when an active saved assignment turned out unusable (missing
                // or wrong type), because ShowAssigned left its FieldId null.
                if (ActiveRows.Any(r => r.ExistingId > 0
                        && r.Result?.FieldId is null))
                    _expanded = true;
            }
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { return; }
        catch
        {
            // Saved IDs remain visible; failed preparation exposes a clear action.
        }
        finally
        {
            // Runs on success, on swallowed failure and on shutdown cancellation, so the loading
            // status never stays on. A cancellation not caused by dispose is handled by the
            // general catch.
            _loading = false;
        }
        // Skipped after dispose; otherwise redraws with the fields or the unchanged saved IDs.
        if (!_lifetime.IsCancellationRequested) StateHasChanged();
    }

    /// <summary>
    /// Turns a saved ID into a row status using the loaded field list; does nothing without a saved
    /// ID or before fields load.
    /// </summary>
    private void ShowAssigned(Row row)
    {
        if (row.ExistingId <= 0 || _fields is null) return;
        var field = _fields.FirstOrDefault(f => f.Id == row.ExistingId);
        // The saved ID no longer exists in the shop: keep the ID but show a warning with no
        // confirmed FieldId.
        if (field is null)
        {
            row.Result = new(row.Role, row.Name, null,
                "Przypisanego pola nie ma w sklepie. Wybierz inne pole z listy albo kliknij „Sprawdź pola”.",
                Error: false);
            return;
        }
        // The row name follows the shop's actual field name so a later name edit can be compared
        // against it.
        row.Name = field.Name;
        // A field of the wrong type is reported with a null FieldId, so it counts as unconfirmed
        // everywhere else.
        row.Result = field.Matches(row.Role)
            ? new(row.Role, field.Name, field.Id, "Gotowe — pole przypisane.", Error: false)
            : new(row.Role, field.Name, null, OmsFieldService.WrongType(row.Role), false);
    }

    /// <summary>
    /// Handles a pick from the field picker; only a confirmed pick on an active row is reported to
    /// the parent.
    /// </summary>
    private async Task OnExistingSelected(Row row, int id)
    {
        // Invalidates any field read still running so it cannot override this choice.
        _version++;
        _toast = null;
        row.ExistingId = id;
        // An ID of 0 or less clears the choice; an ID missing from the list is treated the same as
        // a cleared choice.
        var field = id > 0
            ? _fields?.FirstOrDefault(f => f.Id == id) : null;
        if (field is null)
        {
            row.Result = null;
            // Clearing the Link field is reported to the parent as a result with no field and an
            // empty name, so the parent can drop the link assignment; locked Link rows report
            // nothing.
            if (id <= 0 && row.Role == EReceiptFieldRole.Link && !IsLocked(row))
                await Prepared.InvokeAsync(new([new(EReceiptFieldRole.Link, "", null,
                    "Link wyłączony.", false, true)], _fields ?? []));
            return;
        }
        row.Name = field.Name;
        // Wrong type: the choice stays on the row but is not reported.
        if (!field.Matches(row.Role))
        {
            row.Result = new(row.Role, field.Name, null,
                OmsFieldService.WrongType(row.Role), false);
            return;
        }
        // One shop field may serve only one active role; a duplicate is kept on the row as a
        // warning and not reported.
        if (ActiveRows.Any(r => r != row && r.ExistingId == id))
        {
            row.Result = new(row.Role, field.Name, null,
                "To pole jest już wybrane przy innym zastosowaniu. Wybierz osobne pole.", Error: false);
            return;
        }
        row.Result = new(row.Role, field.Name, id,
            "Gotowe — wybrane pole przypisane w formularzu.", Error: false);
        // An inactive or locked row keeps the assignment locally; _fields is non-null here because
        // the field was found in it.
        if (row.Selected && !IsLocked(row))
            await Prepared.InvokeAsync(new([row.Result], _fields!));
    }

    /// <summary>
    /// Typing a different name detaches the row from its assigned field, so Prepare looks the field
    /// up or creates it by name instead of reusing the old ID.
    /// </summary>
    private void OnNameChanged(Row row)
    {
        var used = row.ExistingId > 0 ? _fields?.FirstOrDefault(f => f.Id == row.ExistingId) : null;
        // No assigned field, fields not loaded, or a name that SameName treats as equal: the
        // assignment is kept.
        if (used is null || OmsFieldService.SameName(used.Name, row.Name)) return;
        _version++;
        // Zero means unassigned in the request sent by Prepare.
        row.ExistingId = 0;
        row.Result = null;
    }

    private void ToggleExpanded() => _expanded = !_expanded;
    /// <summary>
    /// Public so the parent can open the section, for example to point the user at it; it renders
    /// only when the state actually changes.
    /// </summary>
    public void Expand()
    {
        if (_expanded) return;
        _expanded = true;
        StateHasChanged();
    }

    /// <summary>
    /// Checks, and with create set also creates, the fields for all active rows and reports the
    /// outcome to the parent. The Sellasist application type is the only one offered the create
    /// variant.
    /// </summary>
    private async Task Prepare(bool create)
    {
        // Reentry guard; the buttons are also disabled while busy, but a second click can arrive
        // before the re-render.
        if (_busy) return;
        _busy = true;
        // Blocks a running field read from applying its result afterwards.
        _version++;
        _toast = null;
        try
        {
            var connection = _connection;
            var settings = Settings.CloneByJson();
            // Requests carry each active row's edited name and saved ID; an ID of 0 asks the
            // service to match or create by name.
            var requests = ActiveRows
                .Select(r => new OmsFieldRequest(r.Role, r.Name, r.ExistingId))
                .ToArray();
            // Nothing active, for example only a locked Link row switched on: show an error toast
            // without calling the service.
            if (requests.Length == 0)
            {
                _error = true;
                _toast = "Wybierz przynajmniej jedno pole dostępne w Twojej licencji.";
                return;
            }
            // Thrown into the general catch below, which shows the generic failure toast.
            if (string.IsNullOrWhiteSpace(settings.TokenAPI))
                throw new InvalidOperationException("Najpierw wpisz klucz dostępu do sklepu.");
            var result = await FieldService.PrepareAsync(
                settings, requests, create, _lifetime.Token);
            // Disposed or switched to another connection during the call: the result belongs to
            // stale settings and is dropped.
            if (_lifetime.IsCancellationRequested || _connection != connection) return;
            _fields = result.Fields;
            // Every row takes the result for its role; rows that were not requested end up with a
            // null Result.
            foreach (var row in _rows)
            {
                row.Result = result.Results.FirstOrDefault(r => r.Role == row.Role);
                // Only confirmed fields update the saved ID and name; unconfirmed results keep the
                // previous assignment in place.
                if (row.Result?.FieldId is > 0)
                {
                    row.ExistingId = row.Result.FieldId.Value;
                    var field = result.Fields
                        .FirstOrDefault(f => f.Id == row.ExistingId);
                    if (field is not null) row.Name = field.Name;
                }
            }
            // With the license lacking white label, the Link result is removed before it reaches
            // the parent and before the error check below.
            if (!Personalization.WhiteLabelAllowed)
            {
                // Never expose the server warning or stale edited value once
                // the upgrade notice is being shown in place of the row.
                result = result with
                {
                    Results = result.Results
                        .Where(r => r.Role != EReceiptFieldRole.Link).ToArray()
                };
            }
            // The parent is notified before the toast is set, so a parent that re-renders sees the
            // new row state first.
            await Prepared.InvokeAsync(result);
            // Any result without a confirmed field counts as an error, even when the others
            // succeeded.
            _error = result.Results.Any(r => r.FieldId is null);
            _toast = _error
                ? "Część pól wymaga poprawy. Sprawdź komunikaty przy polach. Potwierdzone przypisania są w formularzu."
                : result.Results.Any(r => r.Created)
                ? "Utworzono i przypisano pola w formularzu. Zapisz ustawienia na tej stronie."
                : "Pola sprawdzone i przypisane w formularzu. Zapisz ustawienia na tej stronie.";
            // Collapse only after a fully successful run, so the summary shows the new
            // assignments.
            if (!_error) _expanded = false;
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { return; }
        catch
        {
            // Reached by service failures and by the missing-token exception; existing assignments
            // stay untouched. A cancellation caused by dispose returns without setting a toast.
            _error = true;
            _toast = "Nie udało się sprawdzić pól. Sprawdź połączenie i uprawnienia klucza w sklepie. Dotychczasowe przypisania pozostają w formularzu.";
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// Must run once; the unsubscribe stops license events from rendering a disposed component.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Personalization.Changed -= OnLicenseChanged;
        // Cancelling before disposing lets pending awaits finish with the cancellation flag set,
        // so they skip their state updates.
        await _lifetime.CancelAsync();
        _lifetime.Dispose();
    }

    /// <summary>
    /// Each layout is wrapped in its own region so its sequence numbers can start at 0 without
    /// clashing.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Application types the service does not support render nothing.
        if (!OmsFieldService.Supports(Settings.ApplicationType)) return;
        if (Rows)
        {
            builder.OpenRegion(0);
            RenderRowsLayout(builder);
            builder.CloseRegion();
            // In the rows layout the toast is a sibling after the section; in the card layout it
            // is rendered inside the card.
            if (_toast != null)
            {
                builder.OpenRegion(1);
                RenderToast(builder);
                builder.CloseRegion();
            }
        }
        else
        {
            builder.OpenRegion(2);
            RenderCardLayout(builder);
            builder.CloseRegion();
        }
    }

    private void RenderRowsLayout(RenderTreeBuilder builder)
    {
        // Outer wrapper; the open class toggles the panel display and the chevron state.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sv-exp " + (_expanded ? "is-open" : null));
        builder.AddAttribute(2, "id", "pola-eparagonu");
        builder.AddAttribute(3, "data-keys", "pola e-paragonu pdf plik techniczny link błąd pole zamówienia");

        builder.OpenElement(4, "button");
        builder.AddAttribute(5, "type", "button");
        builder.AddAttribute(6, "class", "sv-exp-head");
        builder.AddAttribute(7, "aria-expanded", _expanded ? "true" : "false");
        builder.AddAttribute(8, "aria-controls", "pola-eparagonu-tresc");
        // The whole header is the toggle; the summary inside it stays visible when collapsed.
        builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleExpanded));
        builder.OpenElement(10, "span");
        builder.AddAttribute(11, "class", "sv-row-text");
        builder.AddMarkupContent(12, "<span class=\"sv-label\">Pola e-paragonu w zamówieniu</span>");
        builder.OpenElement(13, "span");
        builder.AddAttribute(14, "class", "sv-desc");
        builder.AddContent(15, "Co program zapisuje w zamówieniu: ");
        // Matches VisibleRows: the error text is omitted from the description in ERP mode.
        builder.AddContent(16, IsErp
            ? "PDF, plik techniczny i link do e-paragonu."
            : "PDF, plik techniczny, link do e-paragonu i treść błędu.");
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(17, "span");
        builder.AddAttribute(18, "class", "sv-exp-sum");
        builder.AddAttribute(19, "id", "pola-eparagonu-podsumowanie");
        // Summary of active rows only, joined with middle dots, using AssignedText for each
        // assignment.
        builder.AddContent(20, ActiveRows.Any()
            ? string.Join(" · ", ActiveRows.Select(r => r.Label + ": " + AssignedText(r)))
            : "Program nie zapisuje pól e-paragonu w zamówieniu.");
        builder.CloseElement();
        builder.AddMarkupContent(21, "<svg class=\"sv-i sv-chev\"><use href=\"#i-chev-down\"></use></svg>");
        builder.CloseElement();

        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "sv-exp-panel");
        builder.AddAttribute(24, "id", "pola-eparagonu-tresc");
        builder.AddMarkupContent(25, "<p class=\"sv-exp-note\"><svg class=\"sv-i\"><use href=\"#i-info\"></use></svg><span>Wybierz, co zapisywać w zamówieniu. Program sam wczyta pola ze sklepu i pokaże przypisane. Po wybraniu pola z listy przypisanie trafia od razu do formularza. Zapiszesz je przyciskiem Zapisz na dole strony.</span></p>");

        // Rendered rows exclude the Error row in ERP mode; locked rows are still shown with a
        // license note.
        foreach (var row in VisibleRows)
        {
            var locked = IsLocked(row);
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "sv-row " + (locked ? "is-disabled" : null));
            builder.AddAttribute(28, "id", $"r-sklep-pole-{row.Role}");
            builder.AddAttribute(29, "data-field-role", row.Role);
            builder.AddAttribute(30, "data-keys", "pole " + row.Label.ToLowerInvariant() + " " + FieldType(row.Role).ToLowerInvariant());
            // Keying by role keeps each row's DOM and picker component tied to its role across
            // re-renders.
            builder.SetKey(row.Role);

            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "sv-row-text");
            builder.OpenElement(33, "label");
            builder.AddAttribute(34, "class", "sv-label");
            builder.AddAttribute(35, "for", $"field-use-{row.Role}");
            builder.AddContent(36, row.Label);
            builder.CloseElement();
            builder.OpenElement(37, "span");
            builder.AddAttribute(38, "class", "sv-desc");
            builder.AddContent(39, FieldType(row.Role));
            builder.AddContent(40, ". ");
            builder.AddContent(41, Description(row.Role));
            builder.CloseElement();
            // A confirmed FieldId shows an OK note with the ID; any other result shows a warning.
            if (row.Result != null)
            {
                if (row.Result.FieldId is > 0)
                {
                    builder.OpenElement(42, "span");
                    builder.AddAttribute(43, "class", "sv-note sv-note-ok");
                    builder.AddAttribute(44, "role", "status");
                    builder.AddContent(45, row.Result.Message);
                    builder.AddContent(46, $" (ID {row.Result.FieldId})");
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(47, "span");
                    builder.AddAttribute(48, "class", "sv-inline-warn");
                    builder.AddAttribute(49, "role", "status");
                    builder.AddMarkupContent(50, "<svg class=\"sv-i\"><use href=\"#i-alert\"></use></svg>");
                    builder.OpenElement(51, "span");
                    builder.AddContent(52, row.Result.Message);
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
            if (locked)
                builder.AddMarkupContent(53, "<span class=\"sv-inline-info\" id=\"field-link-license\"><svg class=\"sv-i\"><use href=\"#i-lock\"></use></svg><span>Dostępne w wyższej licencji: <strong>White label</strong>.</span></span>");
            builder.CloseElement();

            builder.OpenElement(54, "div");
            builder.AddAttribute(55, "class", "sv-ctl");
            builder.OpenElement(56, "label");
            builder.AddAttribute(57, "class", "sv-mini");
            builder.AddAttribute(58, "for", $"field-name-{row.Role}");
            builder.AddContent(59, "Nazwa pola w sklepie");
            builder.CloseElement();
            builder.OpenElement(60, "input");
            builder.AddAttribute(61, "id", $"field-name-{row.Role}");
            builder.AddAttribute(62, "class", "sv-in");
            // There is no fieldset in this layout, so busy and lock states are applied to each
            // control.
            builder.AddAttribute(63, "disabled", _busy || locked || !row.Selected);
            builder.AddAttribute(64, "value", BindConverter.FormatValue(row.Name));
            // Manual equivalent of a value binding: writes the name, then OnNameChanged may drop
            // the assignment if the name moved away from the assigned field.
            builder.AddAttribute(65, "onchange", EventCallback.Factory.CreateBinder(this, value =>
            {
                row.Name = value ?? "";
                OnNameChanged(row);
            }, row.Name));
            // Lets the renderer treat value as the bound attribute, so the input is not reset
            // while the user edits it.
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            // The picker appears only once a field list exists, from the initial read or a
            // prepare.
            if (_fields != null)
            {
                builder.OpenElement(66, "label");
                builder.AddAttribute(67, "class", "sv-mini");
                builder.AddAttribute(68, "for", $"field-id-{row.Role}");
                builder.AddContent(69, "Istniejące pole");
                builder.CloseElement();
                builder.OpenComponent<OmsFieldSelect>(70);
                builder.AddComponentParameter(71, "Rows", true);
                builder.AddComponentParameter(72, "Id", $"field-id-{row.Role}");
                // Shows the row's current assignment; the picker reports picks through
                // ValueChanged into OnExistingSelected.
                builder.AddComponentParameter(73, "Value", row.ExistingId);
                builder.AddComponentParameter(74, "ValueChanged",
                    EventCallback.Factory.Create<int>(this, id => OnExistingSelected(row, id)));
                builder.AddComponentParameter(75, "Fields", FieldOptions(row));
                builder.AddComponentParameter(76, "Placeholder", "Dopasuj po nazwie");
                builder.AddComponentParameter(77, "Disabled", _busy || locked || !row.Selected);
                builder.CloseComponent();
            }
            builder.OpenElement(78, "label");
            builder.AddAttribute(79, "class", "sv-switch");
            builder.OpenElement(80, "input");
            builder.AddAttribute(81, "type", "checkbox");
            builder.AddAttribute(82, "role", "switch");
            builder.AddAttribute(83, "id", $"field-use-{row.Role}");
            builder.AddAttribute(84, "aria-label", "Zapisuj: " + row.Label);
            // A locked row always shows as off even when Selected is true, matching ActiveRows.
            builder.AddAttribute(85, "checked", row.Selected && !locked);
            // Toggling only changes Selected; the saved assignment and the shop field stay as they
            // are, as the note below states.
            builder.AddAttribute(86, "onchange",
                EventCallback.Factory.Create<ChangeEventArgs>(this, e => row.Selected = e.Value is true));
            builder.AddAttribute(87, "disabled", _busy || locked);
            builder.CloseElement();
            builder.AddMarkupContent(88, "<span class=\"sv-sw-track\"><span class=\"sv-sw-thumb\"></span></span>");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Action row with the prepare buttons and the busy/loading status.
        builder.OpenElement(89, "div");
        builder.AddAttribute(90, "class", "sv-row");
        builder.AddAttribute(91, "id", "r-sklep-pola-akcje");
        builder.AddAttribute(92, "data-keys", "sprawdź pola utwórz brakujące przypisz odśwież");
        builder.OpenElement(93, "div");
        builder.AddAttribute(94, "class", "sv-row-text");
        builder.AddMarkupContent(95, "<span class=\"sv-label\">Sprawdź i przypisz pola</span>");
        builder.OpenElement(96, "span");
        builder.AddAttribute(97, "class", "sv-desc");
        builder.AddContent(98, Settings.ApplicationType == ApplicationType.Sellasist
            ? "Program sprawdzi pola w sklepie, utworzy brakujące i przypisze je w formularzu."
            : "Program sprawdzi pola w sklepie i przypisze je w formularzu.");
        builder.CloseElement();
        // Busy status takes precedence over loading status.
        if (_busy)
            builder.AddMarkupContent(99, "<span class=\"sv-note\" role=\"status\">Sprawdzam pola…</span>");
        else if (_loading)
            builder.AddMarkupContent(100, "<span class=\"sv-note\" role=\"status\">Wczytuję pola ze sklepu…</span>");
        builder.CloseElement();
        builder.OpenElement(101, "div");
        builder.AddAttribute(102, "class", "sv-ctl");
        builder.OpenElement(103, "button");
        builder.AddAttribute(104, "type", "button");
        builder.AddAttribute(105, "class", "sv-btn sv-btn-secondary");
        builder.AddAttribute(106, "disabled", _busy);
        builder.AddAttribute(107, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Prepare(false)));
        builder.AddContent(108, "Sprawdź pola");
        builder.CloseElement();
        if (Settings.ApplicationType == ApplicationType.Sellasist)
        {
            builder.OpenElement(109, "button");
            builder.AddAttribute(110, "type", "button");
            builder.AddAttribute(111, "class", "sv-btn sv-btn-success");
            builder.AddAttribute(112, "disabled", _busy);
            // Only the Sellasist application type gets the create variant.
            builder.AddAttribute(113, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Prepare(true)));
            builder.AddContent(114, "Utwórz brakujące i przypisz");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(115, "button");
            builder.AddAttribute(116, "type", "button");
            builder.AddAttribute(117, "class", "sv-btn sv-btn-success");
            builder.AddAttribute(118, "disabled", _busy);
            // The other types have no create path, so this button runs the same check as the first
            // one.
            builder.AddAttribute(119, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Prepare(false)));
            builder.AddContent(120, "Odśwież i przypisz");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(121, "<p class=\"sv-exp-note\"><svg class=\"sv-i\"><use href=\"#i-info\"></use></svg><span>Plik techniczny to PDF z oryginałem e-paragonu. Odznaczenie pola nie usuwa go ze sklepu ani nie kasuje dotychczasowego przypisania.</span></p>");
        builder.OpenElement(122, "p");
        builder.AddAttribute(123, "class", "sv-exp-note");
        builder.AddMarkupContent(124, "<svg class=\"sv-i\"><use href=\"#i-info\"></use></svg>");
        builder.OpenElement(125, "span");
        // Setup hint depends on the application type; the Baselinker text also follows ERP mode
        // because the error field is hidden there.
        if (Settings.ApplicationType == ApplicationType.Baselinker)
        {
            builder.AddMarkupContent(126, "Pola utwórz w Base: Zamówienia → Ustawienia → Pola dodatkowe. Dla ");
            builder.AddContent(127, IsErp ? "linku" : "linku i błędu");
            builder.AddMarkupContent(128, " wybierz tekst, dla PDF plik. Widoczność i udostępnianie plików ustaw w panelu Base.");
        }
        else
        {
            builder.AddMarkupContent(129, "Wizualizacja PDF wymaga pola typu „Dokument sprzedaży”. Plik techniczny używa pola „Pliki”. Link do e-paragonu to pole tekstowe. Sellasist nie pozwala programowi ustawić jego zawartości. Jeśli chcesz, zmień ją na „url” w panelu Sellasist: Dodatkowe pola → pole linku → Zawartość. Dla Allegro sprawdź też wysyłkę dokumentów w ustawieniach integracji.");
        }
        builder.OpenElement(130, "a");
        builder.AddAttribute(131, "href", HelpUrl);
        builder.AddAttribute(132, "target", "_blank");
        builder.AddAttribute(133, "rel", "noopener");
        builder.AddContent(134, "Instrukcja przygotowania pól w ");
        builder.AddContent(135, Settings.ApplicationType == ApplicationType.Sellasist ? "Sellasist" : "Base");
        // Closes, in order, the link, span, note paragraph, panel and outer wrapper.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Card variant: shows a collapsed summary or the full editor, with the same handlers as the
    /// rows layout.
    /// </summary>
    private void RenderCardLayout(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "modern-card");
        builder.AddAttribute(2, "id", "pola-eparagonu");
        builder.OpenElement(3, "button");
        builder.AddAttribute(4, "type", "button");
        builder.AddAttribute(5, "class", "card-header-modern section-toggle");
        builder.AddAttribute(6, "aria-expanded", _expanded ? "true" : "false");
        // Points assistive technology at whichever block is currently shown.
        builder.AddAttribute(7, "aria-controls", _expanded ? "pola-eparagonu-tresc" : "pola-eparagonu-podsumowanie");
        builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleExpanded));
        builder.AddContent(9, "Pola e-paragonu");
        builder.CloseElement();

        // Collapsed: read-only summary of active rows plus a button that reopens the editor.
        if (!_expanded)
        {
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "oms-field-summary");
            builder.AddAttribute(12, "id", "pola-eparagonu-podsumowanie");
            if (ActiveRows.Any())
            {
                builder.OpenElement(13, "ul");
                foreach (var row in ActiveRows)
                {
                    builder.OpenElement(14, "li");
                    builder.OpenElement(15, "span");
                    builder.AddContent(16, row.Label);
                    builder.CloseElement();
                    builder.AddContent(17, " ");
                    builder.OpenElement(18, "strong");
                    builder.AddContent(19, AssignedText(row));
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            else
            {
                // No active rows, including the case where only a locked Link row is switched on.
                builder.AddMarkupContent(20, "<p>Program nie zapisuje pól e-paragonu w zamówieniu.</p>");
            }
            builder.OpenElement(21, "button");
            builder.AddAttribute(22, "type", "button");
            builder.AddAttribute(23, "class", "modern-btn btn-gradient-secondary");
            builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleExpanded));
            builder.AddContent(25, "Zmień pola");
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "id", "pola-eparagonu-tresc");
            builder.AddMarkupContent(28, "<p>Wybierz, co zapisywać w zamówieniu. Program sam wczyta pola ze sklepu i pokaże przypisane. Po wybraniu pola z listy przypisanie trafia od razu do formularza — zapiszesz je przyciskiem zapisu ustawień na tej stronie.</p>");
            builder.OpenElement(29, "fieldset");
            // A disabled fieldset disables every control inside it while a prepare runs, so the
            // inner controls do not check _busy themselves.
            builder.AddAttribute(30, "disabled", _busy);
            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "form-grid oms-field-grid");
            foreach (var row in VisibleRows)
            {
                var locked = IsLocked(row);
                builder.OpenElement(33, "div");
                builder.AddAttribute(34, "class", "oms-field-option " + (locked ? "oms-field-locked" : null));
                builder.AddAttribute(35, "data-field-role", row.Role);
                // Role-keyed like the rows layout, so each role's inputs and picker keep their
                // identity across renders.
                builder.SetKey(row.Role);
                builder.OpenElement(36, "fieldset");
                builder.AddAttribute(37, "class", "form-field");
                // Disables all controls of a locked row through the inner fieldset.
                builder.AddAttribute(38, "disabled", locked);

                builder.OpenElement(39, "div");
                builder.AddAttribute(40, "class", "oms-field-heading");
                builder.OpenElement(41, "label");
                builder.AddAttribute(42, "class", "form-label-modern");
                builder.AddAttribute(43, "for", $"field-use-{row.Role}");
                builder.AddContent(44, row.Label);
                builder.CloseElement();
                builder.OpenElement(45, "label");
                builder.AddAttribute(46, "class", "toggle-switch");
                builder.OpenElement(47, "input");
                builder.AddAttribute(48, "id", $"field-use-{row.Role}");
                builder.AddAttribute(49, "type", "checkbox");
                // Locked rows show as off, matching ActiveRows.
                builder.AddAttribute(50, "checked", row.Selected && !locked);
                builder.AddAttribute(51, "onchange",
                    EventCallback.Factory.Create<ChangeEventArgs>(this, e => row.Selected = e.Value is true));
                builder.CloseElement();
                builder.AddMarkupContent(52, "<span class=\"toggle-slider\"></span>");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(53, "span");
                builder.AddAttribute(54, "class", "oms-field-type");
                builder.AddContent(55, FieldType(row.Role));
                builder.CloseElement();
                builder.OpenElement(56, "p");
                builder.AddAttribute(57, "class", "oms-field-description");
                builder.AddContent(58, Description(row.Role));
                builder.CloseElement();
                builder.OpenElement(59, "label");
                builder.AddAttribute(60, "class", "form-label-modern");
                builder.AddAttribute(61, "for", $"field-name-{row.Role}");
                builder.AddContent(62, "Nazwa pola w sklepie");
                builder.CloseElement();
                builder.OpenElement(63, "input");
                builder.AddAttribute(64, "id", $"field-name-{row.Role}");
                builder.AddAttribute(65, "class", "modern-input");
                // Busy and lock states come from the enclosing fieldsets; only the row's own
                // switch is checked here.
                builder.AddAttribute(66, "disabled", !row.Selected);
                builder.AddAttribute(67, "value", BindConverter.FormatValue(row.Name));
                builder.AddAttribute(68, "onchange", EventCallback.Factory.CreateBinder(this, value =>
                {
                    row.Name = value ?? "";
                    OnNameChanged(row);
                }, row.Name));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                // Picker hidden until a field list is loaded.
                if (_fields != null)
                {
                    builder.OpenElement(69, "label");
                    builder.AddAttribute(70, "class", "form-label-modern");
                    builder.AddAttribute(71, "for", $"field-id-{row.Role}");
                    builder.AddContent(72, "Istniejące pole");
                    builder.CloseElement();
                    builder.OpenComponent<OmsFieldSelect>(73);
                    builder.AddComponentParameter(74, "Id", $"field-id-{row.Role}");
                    builder.AddComponentParameter(75, "Value", row.ExistingId);
                    builder.AddComponentParameter(76, "ValueChanged",
                        EventCallback.Factory.Create<int>(this, id => OnExistingSelected(row, id)));
                    builder.AddComponentParameter(77, "Fields", FieldOptions(row));
                    builder.AddComponentParameter(78, "Placeholder", "Dopasuj po nazwie");
                    builder.AddComponentParameter(79, "Disabled", !row.Selected);
                    builder.CloseComponent();
                }
                if (row.Result != null)
                {
                    // Same rule as the rows layout: only a positive FieldId counts as assigned.
                    var assigned = row.Result.FieldId is > 0;
                    builder.OpenElement(80, "div");
                    builder.AddAttribute(81, "class", assigned ? "success-banner" : "warning-banner");
                    builder.AddAttribute(82, "role", "status");
                    builder.AddContent(83, row.Result.Message);
                    builder.AddContent(84, assigned ? $" (ID {row.Result.FieldId})" : null);
                    builder.CloseElement();
                }
                builder.CloseElement();
                // The license note sits outside the inner fieldset but inside the row container.
                if (locked)
                    builder.AddMarkupContent(85, "<p class=\"oms-field-license\" id=\"field-link-license\">Dostępne w wyższej licencji: <strong>White label</strong>.</p>");
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(86, "div");
            builder.AddAttribute(87, "class", "btn-right-container oms-field-actions");
            builder.OpenElement(88, "button");
            builder.AddAttribute(89, "type", "button");
            builder.AddAttribute(90, "class", "modern-btn btn-gradient-primary");
            builder.AddAttribute(91, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Prepare(false)));
            builder.AddContent(92, "Sprawdź pola");
            builder.CloseElement();
            // As in the rows layout, only the Sellasist application type gets the create button;
            // the others repeat the check.
            if (Settings.ApplicationType == ApplicationType.Sellasist)
            {
                builder.OpenElement(93, "button");
                builder.AddAttribute(94, "type", "button");
                builder.AddAttribute(95, "class", "modern-btn btn-gradient-success");
                builder.AddAttribute(96, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Prepare(true)));
                builder.AddContent(97, "Utwórz brakujące i przypisz");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(98, "button");
                builder.AddAttribute(99, "type", "button");
                builder.AddAttribute(100, "class", "modern-btn btn-gradient-success");
                builder.AddAttribute(101, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Prepare(false)));
                builder.AddContent(102, "Odśwież i przypisz");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            // Busy status takes precedence over loading status.
            if (_busy)
                builder.AddMarkupContent(103, "<p role=\"status\">Sprawdzam pola…</p>");
            else if (_loading)
                builder.AddMarkupContent(104, "<p role=\"status\">Wczytuję pola ze sklepu…</p>");
            builder.AddMarkupContent(105, "<p>Plik techniczny to PDF z oryginałem e-paragonu. Odznaczenie pola nie usuwa go ze sklepu ani nie kasuje dotychczasowego przypisania.</p>");
            if (Settings.ApplicationType == ApplicationType.Baselinker)
            {
                builder.OpenElement(106, "p");
                builder.AddMarkupContent(107, "Pola utwórz w Base: Zamówienia → Ustawienia → Pola dodatkowe. Dla ");
                builder.AddContent(108, IsErp ? "linku" : "linku i błędu");
                builder.AddMarkupContent(109, " wybierz tekst, dla PDF — plik. Widoczność i udostępnianie plików ustaw w panelu Base.");
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(110, "<p>Wizualizacja PDF wymaga pola typu „Dokument sprzedaży”. Plik techniczny używa pola „Pliki”. Link do e-paragonu to pole tekstowe. Sellasist nie pozwala programowi ustawić jego zawartości — jeśli chcesz, zmień ją na „url” w panelu Sellasist: Dodatkowe pola → pole linku → Zawartość. Dla Allegro sprawdź też wysyłkę dokumentów w ustawieniach integracji.</p>");
            }
            builder.OpenElement(111, "a");
            builder.AddAttribute(112, "href", HelpUrl);
            builder.AddAttribute(113, "target", "_blank");
            builder.AddAttribute(114, "rel", "noopener");
            builder.AddContent(115, "Instrukcja przygotowania pól w ");
            builder.AddContent(116, Settings.ApplicationType == ApplicationType.Sellasist ? "Sellasist" : "Base");
            builder.CloseElement();
            builder.CloseElement();
        }

        // The toast sits inside the card section, below whichever block is shown.
        if (_toast != null)
        {
            builder.OpenRegion(117);
            RenderToast(builder);
            builder.CloseRegion();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Shared toast markup; _error picks the error or success style.
    /// </summary>
    private void RenderToast(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "toast-notification " + (_error ? "toast-error" : "toast-success"));
        builder.AddAttribute(2, "role", "status");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "toast-content");
        builder.OpenElement(5, "span");
        builder.AddContent(6, _toast);
        builder.CloseElement();
        builder.OpenElement(7, "button");
        builder.AddAttribute(8, "type", "button");
        builder.AddAttribute(9, "class", "toast-close-btn");
        // Clearing _toast from an event callback re-renders without the toast.
        builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _toast = null));
        builder.AddContent(11, "×");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Mutable per-role state shared by both layouts and every handler; instances live for the
    /// component's lifetime and are reset in place on connection changes.
    /// </summary>
    private sealed class Row(EReceiptFieldRole role, string label)
    {
        public EReceiptFieldRole Role { get; } = role;
        public string Label { get; } = label;
        /// <summary>
        /// Starts at the role's default name; later replaced by the shop's name or the user's edit.
        /// </summary>
        public string Name { get; set; } = OmsFieldService.DefaultName(role);
        /// <summary>
        /// False until OnParametersSet applies the default-selection rules.
        /// </summary>
        public bool Selected { get; set; }
        /// <summary>
        /// Zero or less means no assigned field.
        /// </summary>
        public int ExistingId { get; set; }
        /// <summary>
        /// Null means no message to show; a non-null Result with a null FieldId is an unconfirmed
        /// or failed assignment.
        /// </summary>
        public OmsFieldResult? Result { get; set; }
    }
}
