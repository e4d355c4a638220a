/*
 * Lists the API keys that external systems use, generates new keys and revokes them through the
 * injected ApiKeyService. The Rows parameter chooses between settings rows and a plain page
 * section. The list loads on initialization. Generating or revoking sets a busy flag, calls the
 * service, then reloads the list, and each outcome is reported in a single toast. One modal shows
 * either the newly generated secret or a revoke confirmation, depending on whether _secret or
 * _revoke is set. A shared CancellationTokenSource is passed to the service calls and the
 * clipboard copy, and it is cancelled on dispose.
 */
namespace FenteBex.MAUI.Shared.Components.ApiKeys;

using FenteBex.MAUI.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;

/// <summary>Klucze API systemów zewnętrznych (sklepu, system magazynu): lista, generowanie i unieważnianie.</summary>
public class ApiKeyManager : ComponentBase, IAsyncDisposable
{
    /// <summary>Układ wierszy ustawień (<c>sv-*</c>, identyfikatory <c>r-*</c>) zamiast zwykłej sekcji strony.</summary>
    [Parameter] public bool Rows { get; set; }

    [Inject] private ApiKeyService Keys { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private ILogger<ApiKeyManager> Log { get; set; } = null!;

    /// <summary>
    /// Cancelled in DisposeAsync. The catch filters test IsCancellationRequested on this source, so
    /// only cancellations caused by leaving the page are swallowed silently; any other
    /// OperationCanceledException falls through to the general handlers.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private IReadOnlyList<ApiKeyListItem> _keys = [];
    private string _name = "";
    /// <summary>
    /// Holds the full generated key only until the modal is closed or the component is disposed.
    /// While it is non-null, the modal shows the secret, and this case wins over _revoke.
    /// </summary>
    private string? _secret;
    private bool _loading = true;
    /// <summary>
    /// The key waiting for confirmation. When it is non-null and _secret is null, the modal asks
    /// whether to revoke it; nothing is sent to the service until RevokeAsync runs.
    /// </summary>
    private ApiKeyListItem? _revoke;
    /// <summary>
    /// When true, the list area shows a retry button instead of the keys, even if _keys still holds
    /// an earlier successful result.
    /// </summary>
    private bool _loadFailed;
    /// <summary>
    /// Blocks a second generate or revoke while one is running. It also disables the name input,
    /// the revoke buttons and the modal's close controls, and it makes CloseModal do nothing.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// The element reference in _modal is only set after a render, so opening the modal only raises
    /// this flag, and OnAfterRenderAsync moves focus afterwards.
    /// </summary>
    private bool _focusModal;
    /// <summary>
    /// Stays false until the first render completes; until then the Generate button is disabled.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// Filled by AddElementReferenceCapture in BuildModal and focused after the modal opens.
    /// </summary>
    private ElementReference _modal;

    // Komunikat pod treścią; użytkownik zamyka go przyciskiem.
    private string? _toast;
    /// <summary>
    /// Picks the toast-error or toast-success class in BuildToast.
    /// </summary>
    private bool _toastError;
    // Tworzony leniwie — JSInterop jest potrzebny tylko przyciskowi kopiowania.
    private KeyClipboard? _clipboard;

    // Atrybut izolacji stylów komponentu.
    private const string Scope = "b-uf88qyhxxa";

    /// <summary>
    /// The component renders with _loading still true while this first list read runs.
    /// </summary>
    protected override Task OnInitializedAsync() => ReloadAsync();

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Setting _ready here and calling StateHasChanged re-renders the component so the Generate
        // button becomes enabled after the first render.
        if (firstRender)
        {
            _ready = true;
            StateHasChanged();
        }
        if (!_focusModal) return;
        // The flag is cleared before the await, so a render that happens during the focus call
        // does not focus the modal a second time.
        _focusModal = false;
        try { await _modal.FocusAsync(); }
        // Połączenie z przeglądarką mogło zostać zerwane.
        catch (JSDisconnectedException) { }
    }

    /// <summary>
    /// Used for the first load, after each generate or revoke, and by both retry buttons. _loading
    /// disables Generate while the read runs and is always reset in finally.
    /// </summary>
    private async Task ReloadAsync()
    {
        _loading = true;
        try
        {
            // _keys is replaced only on success. After a failure the old list stays in memory but
            // is hidden behind the _loadFailed branch.
            _keys = await Keys.ListAsync(_lifetime.Token);
            _loadFailed = false;
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
            // Wyjście ze strony anulowało odczyt; nie ma już nic do pokazania.
        }
        catch (Exception ex)
        {
            // Only the flag and a toast change here, and any earlier toast is overwritten. A
            // cancellation caused by disposal leaves _loadFailed as it was.
            _loadFailed = true;
            Log.LogWarning(ex, "Nie udało się odczytać listy kluczy API");
            ShowToast("Nie udało się wczytać kluczy. Spróbuj ponownie po zakończeniu konserwacji bazy.", true);
        }
        finally { _loading = false; }
    }

    private async Task GenerateAsync()
    {
        // _busy is set and checked synchronously before the first await, so a second click that
        // arrives during the call returns here.
        if (_busy) return;
        _busy = true;
        try
        {
            // The returned string is the full secret; from here on only the modal shows it in
            // full.
            _secret = await Keys.GenerateAsync(_name, _lifetime.Token);
            // The name is cleared only on success, so after a failed attempt the typed name stays
            // in the input for another try.
            _name = "";
            _focusModal = true;
            // The toast is set before the reload. If the reload fails, its error toast replaces
            // this one, because only one toast is kept.
            ShowToast("Wygenerowano klucz API. Zapisz go teraz.", false);
            // _busy stays true during the reload, so the controls remain disabled until the
            // refreshed list is in place.
            await ReloadAsync();
        }
        catch (ArgumentException ex)
        {
            // Dopisek „(Parameter …)” jest dla programistów; pokaż samą treść.
            ShowToast(ex.Message.Split(" (Parameter", StringSplitOptions.None)[0], true);
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch (Exception ex)
        {
            // The modal is not opened on failure, because _secret is only assigned when the call
            // returns.
            Log.LogWarning(ex, "Nie udało się wygenerować klucza API");
            ShowToast("Nie udało się wygenerować klucza. Spróbuj ponownie.", true);
        }
        finally { _busy = false; }
    }

    private void AskRevoke(ApiKeyListItem key)
    {
        // Only records the choice and asks for focus. The next render opens the confirmation
        // modal.
        _revoke = key;
        _focusModal = true;
    }

    private async Task RevokeAsync()
    {
        // The null check also covers a click that arrives after the modal was closed.
        if (_busy || _revoke is null) return;
        _busy = true;
        try
        {
            await Keys.RevokeAsync(_revoke.Id, _lifetime.Token);
            // Clearing _revoke closes the modal. On failure it stays set, so the confirmation
            // remains open and can be tried again.
            _revoke = null;
            ShowToast("Unieważniono klucz API.");
            await ReloadAsync();
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch (Exception ex)
        {
            Log.LogWarning(ex, "Nie udało się unieważnić klucza API");
            ShowToast("Nie udało się unieważnić klucza. Spróbuj ponownie.", true);
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// Copy is offered only inside the secret modal, and the guard returns if the secret has
    /// already been cleared.
    /// </summary>
    private async Task CopyAsync()
    {
        if (_secret is null) return;
        try
        {
            // The helper and its JS module are created on the first copy and then reused until the
            // component is disposed.
            _clipboard ??= new KeyClipboard(JS);
            await _clipboard.CopyAsync(_secret, _lifetime.Token);
            ShowToast("Skopiowano klucz API.");
        }
        // Schowek niedostępny (np. strona bez HTTPS) — klucz można skopiować ręcznie z pola.
        catch (JSException)
        {
            ShowToast("Nie udało się skopiować klucza. Zaznacz go i skopiuj ręcznie.", true);
        }
        catch (JSDisconnectedException) { }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
    }

    private void CloseModal()
    {
        // Ignored while a revoke is running, so the confirmation cannot be dismissed in the middle
        // of the call. Clearing both fields hides the modal in either mode.
        if (_busy) return;
        _secret = null;
        _revoke = null;
    }

    private void ModalKeyDown(KeyboardEventArgs e)
    {
        // Escape reaches this handler through the overlay's onkeydown, which works because the
        // overlay is focused when it opens.
        if (e.Key is "Escape")
            CloseModal();
    }

    private void ShowToast(string message, bool error = false)
    {
        // Replaces any earlier message. The default error value of false gives success styling.
        _toast = message;
        _toastError = error;
    }

    // Czas zapisany w UTC pokazywany jest w strefie użytkownika.
    private static string LocalDate(DateTime utc)
        => DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime().ToString("dd.MM.yyyy HH:mm");

    private static string LastUsed(ApiKeyListItem key) =>
        key.LastUsedAtUtc is { } used ? $"{LocalDate(used)} · {key.LastUsedFrom ?? "nieznany adres"}" : "jeszcze nie używany";

    /// <summary>
    /// A key counts as revoked exactly when RevokedAtUtc has a value, the same test the layouts use
    /// to hide the revoke button.
    /// </summary>
    private static string Status(ApiKeyListItem key) =>
        key.RevokedAtUtc is { } revoked ? $"Unieważniony dnia {LocalDate(revoked)}" : "Aktywny";

    /// <summary>
    /// Shows only the stored prefix, after "abe_" and before an ellipsis. For example, KeyPrefix
    /// "x1y2" gives "abe_x1y2…".
    /// </summary>
    private static string Prefix(ApiKeyListItem key) => $"abe_{key.KeyPrefix}…";

    public async ValueTask DisposeAsync()
    {
        // The secret reference is dropped first. Cancelling the token then ends any pending
        // service or copy call, and those calls' catch filters see the cancellation.
        _secret = null;
        await _lifetime.CancelAsync();
        _lifetime.Dispose();
        // The JS module is released only if a copy ever imported it. A disconnected circuit makes
        // that release impossible, so the exception is ignored.
        if (_clipboard is not null)
            try { await _clipboard.DisposeAsync(); } catch (JSDisconnectedException) { }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Each layout helper and the modal and toast helpers open their own top-level region (0,
        // 1, 2 and 3), so their sequence numbers never collide at this level.
        if (Rows)
            BuildRows(builder);
        else
            BuildSection(builder);

        // Both modal modes share one builder, which picks the content from whichever field is set.
        if (_secret is not null || _revoke is not null)
            BuildModal(builder);

        if (_toast is not null)
            BuildToast(builder);
    }

    // Układ wierszy ustawień.
    private void BuildRows(RenderTreeBuilder b)
    {
        // Inside a region, sequence numbers start again from zero, so the numbers reused by other
        // helpers do not clash.
        b.OpenRegion(0);
        b.AddMarkupContent(0, "<h3 class=\"sv-group-title\" b-uf88qyhxxa>Klucze dostępu</h3>\n");
        b.OpenElement(1, "div");
        b.AddAttribute(2, "class", "sv-group sv-zone");
        // Scope is added as a name-only attribute, which renders as a bare attribute. It matches
        // the b-uf88qyhxxa marker written by hand inside the markup strings, so the scoped styles
        // apply to both.
        b.AddAttribute(3, Scope);
        b.AddMarkupContent(4, "<div class=\"sv-zone-head\" b-uf88qyhxxa><svg class=\"sv-i\" b-uf88qyhxxa><use href=\"#i-alert\" b-uf88qyhxxa></use></svg><div b-uf88qyhxxa><strong b-uf88qyhxxa>Strefa uwagi</strong><span b-uf88qyhxxa>Generowanie i unieważnianie kluczy działa od razu, bez przycisku Zapisz.</span></div></div>\n");
        b.AddMarkupContent(5, "<div class=\"sv-row\" id=\"r-api-keys-how\" data-keys=\"klucz api nagłówek x-api-key historia użycia logi\" b-uf88qyhxxa><div class=\"sv-row-text\" b-uf88qyhxxa><span class=\"sv-label\" b-uf88qyhxxa>Jak program podaje klucz</span><span class=\"sv-desc\" b-uf88qyhxxa>Twój system dołącza klucz do każdego zlecenia w nagłówku X-Api-Key. Historię użycia znajdziesz w Logach (źródło API).</span></div>\n<div class=\"sv-ctl\" b-uf88qyhxxa><a class=\"sv-btn sv-btn-secondary\" href=\"/admin/logi\" b-uf88qyhxxa>Historia użycia</a></div></div>\n");

        b.OpenElement(6, "div");
        b.AddAttribute(7, "class", "sv-row");
        b.AddAttribute(8, "id", "r-api-new");
        b.AddAttribute(9, "data-keys", "nowy klucz api wygeneruj nazwa sklep system magazynowy");
        b.AddAttribute(10, Scope);
        b.AddMarkupContent(11, "<div class=\"sv-row-text\" b-uf88qyhxxa><label class=\"sv-label\" for=\"api-key-name\" b-uf88qyhxxa>Nowy klucz API</label><span class=\"sv-desc\" b-uf88qyhxxa>Wpisz nazwę systemu, np. sklep albo system magazynowy. Pełny klucz zobaczysz tylko raz, zaraz po wygenerowaniu.</span></div>\n");
        b.OpenElement(12, "div");
        b.AddAttribute(13, "class", "sv-ctl");
        b.AddAttribute(14, Scope);
        BuildNameInput(b, 15, "sv-in", "np. sklep");
        b.AddMarkupContent(16, "\n");
        // Generate is disabled while an operation runs, before the first render finishes, and
        // while the list is loading.
        BuildButton(b, 17, "sv-btn sv-btn-warn", "Wygeneruj klucz",
            EventCallback.Factory.Create<MouseEventArgs>(this, GenerateAsync), _busy || !_ready || _loading);
        b.CloseElement();
        b.CloseElement();

        // The four states are checked in order: loading, then failed, then empty, then the list.
        // Only the first that matches is rendered.
        if (_loading)
        {
            b.AddMarkupContent(20, "<div class=\"sv-row\" id=\"r-api-keys-loading\" data-keys=\"klucze api\" b-uf88qyhxxa><div class=\"sv-row-text\" b-uf88qyhxxa><span class=\"sv-label\" b-uf88qyhxxa>Twoje klucze</span><span class=\"sv-desc\" b-uf88qyhxxa>Wczytywanie kluczy…</span></div></div>");
        }
        else if (_loadFailed)
        {
            b.OpenElement(21, "div");
            b.AddAttribute(22, "class", "sv-row");
            b.AddAttribute(23, "id", "r-api-keys-failed");
            b.AddAttribute(24, "data-keys", "klucze api");
            b.AddAttribute(25, Scope);
            b.AddMarkupContent(26, "<div class=\"sv-row-text\" b-uf88qyhxxa><span class=\"sv-label\" b-uf88qyhxxa>Twoje klucze</span><span class=\"sv-inline-warn\" b-uf88qyhxxa><svg class=\"sv-i\" b-uf88qyhxxa><use href=\"#i-alert\" b-uf88qyhxxa></use></svg><span b-uf88qyhxxa>Nie udało się wczytać kluczy.</span></span></div>\n");
            b.OpenElement(27, "div");
            b.AddAttribute(28, "class", "sv-ctl");
            b.AddAttribute(29, Scope);
            BuildButton(b, 30, "sv-btn sv-btn-secondary", "Spróbuj ponownie",
                EventCallback.Factory.Create<MouseEventArgs>(this, ReloadAsync));
            b.CloseElement();
            b.CloseElement();
        }
        else if (_keys.Count == 0)
        {
            b.AddMarkupContent(31, "<div class=\"sv-row\" id=\"r-api-keys-empty\" data-keys=\"klucze api\" b-uf88qyhxxa><div class=\"sv-row-text\" b-uf88qyhxxa><span class=\"sv-label\" b-uf88qyhxxa>Twoje klucze</span><span class=\"sv-desc\" b-uf88qyhxxa>Nie masz jeszcze żadnego klucza. Wygeneruj osobny klucz dla każdego systemu.</span></div></div>");
        }
        else
        {
            // SetKey(key.Id) lets the diff match rows by key id, so after a reload a row keeps its
            // DOM element even when its position changes.
            foreach (var key in _keys)
            {
                var revoked = key.RevokedAtUtc.HasValue;
                b.OpenElement(40, "div");
                b.AddAttribute(41, "class", "sv-row " + (revoked ? "api-key-revoked" : ""));
                b.AddAttribute(42, "id", $"r-api-key-{key.Id}");
                b.AddAttribute(43, "data-keys", "klucz api unieważnij " + key.Name.ToLowerInvariant());
                b.AddAttribute(44, Scope);
                b.SetKey(key.Id);

                b.OpenElement(45, "div");
                b.AddAttribute(46, "class", "sv-row-text");
                b.AddAttribute(47, Scope);
                b.OpenElement(48, "span");
                b.AddAttribute(49, "class", "sv-label");
                b.AddAttribute(50, Scope);
                b.AddContent(51, key.Name);
                b.CloseElement();
                b.AddMarkupContent(52, "\n");
                b.OpenElement(53, "span");
                b.AddAttribute(54, "class", "sv-desc");
                b.AddAttribute(55, Scope);
                b.OpenElement(56, "span");
                b.AddAttribute(57, "class", "sv-mono");
                b.AddAttribute(58, Scope);
                b.AddContent(59, Prefix(key));
                b.CloseElement();
                b.AddContent(60, $" · utworzony {LocalDate(key.CreatedAtUtc)} · ostatnio użyty: {LastUsed(key)}");
                b.CloseElement();
                b.CloseElement();
                b.AddMarkupContent(61, "\n");

                b.OpenElement(62, "div");
                b.AddAttribute(63, "class", "sv-ctl");
                b.AddAttribute(64, Scope);
                b.OpenElement(65, "span");
                b.AddAttribute(66, "class", "sv-badge " + (revoked ? "sv-badge-muted" : "sv-badge-ok"));
                b.AddAttribute(67, Scope);
                b.AddContent(68, Status(key));
                b.CloseElement();
                // Revoked keys get a status badge but no button, so an already revoked key cannot
                // be selected again.
                if (!revoked)
                    BuildRevokeButton(b, 69, "sv-btn sv-btn-warn", key);
                b.CloseElement();

                b.CloseElement();
            }
        }

        // Closes the sv-group div opened at sequence 1, which wraps every row in this layout.
        b.CloseElement();
        b.CloseRegion();
    }

    // Zwykła sekcja strony: tabela na komputerze i karty na telefonie.
    private void BuildSection(RenderTreeBuilder b)
    {
        // Builds the same states as BuildRows in the order loading, failed, empty, list, but as
        // headings, paragraphs and a table.
        b.OpenRegion(1);
        b.AddMarkupContent(0, "<div class=\"section-divider\" b-uf88qyhxxa></div>\n");
        b.AddMarkupContent(1, "<h3 b-uf88qyhxxa>Klucze dla Twoich systemów</h3>\n");
        b.AddMarkupContent(2, "<p b-uf88qyhxxa>Twój system dołącza klucz do każdego zapytania w nagłówku X-Api-Key.</p>\n");
        b.AddMarkupContent(3, "<p b-uf88qyhxxa><a href=\"/admin/logi\" b-uf88qyhxxa>Historia użycia: Logi, źródło API</a></p>\n");

        b.OpenElement(4, "div");
        b.AddAttribute(5, "class", "form-field");
        b.AddAttribute(6, Scope);
        b.AddMarkupContent(7, "<label class=\"form-label-modern\" for=\"api-key-name\" b-uf88qyhxxa>Nazwa (np. sklep, system magazynowy)</label>\n");
        BuildNameInput(b, 8, "modern-input", null);
        b.CloseElement();
        b.AddMarkupContent(9, "\n");
        BuildButton(b, 10, "modern-btn btn-gradient-success", "Wygeneruj klucz",
            EventCallback.Factory.Create<MouseEventArgs>(this, GenerateAsync), _busy || !_ready || _loading);
        b.AddMarkupContent(11, "\n");
        b.AddMarkupContent(12, "<p b-uf88qyhxxa><small b-uf88qyhxxa>Generowanie i unieważnianie działa od razu. Nie wymaga zapisywania ustawień.</small></p>");

        // Both layouts use the same sequence numbers for these states, 20 and 21. They sit in
        // different regions, so there is no clash.
        if (_loading)
        {
            b.AddMarkupContent(20, "<p b-uf88qyhxxa>Wczytywanie kluczy…</p>");
        }
        else if (_loadFailed)
        {
            b.AddMarkupContent(21, "<p b-uf88qyhxxa>Nie udało się wczytać kluczy.</p>\n");
            BuildButton(b, 22, "modern-btn btn-gradient-secondary", "Spróbuj ponownie",
                EventCallback.Factory.Create<MouseEventArgs>(this, ReloadAsync));
        }
        else if (_keys.Count == 0)
        {
            b.AddMarkupContent(23, "<p b-uf88qyhxxa>Nie masz jeszcze żadnego klucza. Wygeneruj osobny klucz dla każdego systemu.</p>");
        }
        else
        {
            // The desktop table and the mobile cards are both rendered every time. The
            // desktop-only and mobile-only classes decide in CSS which one is visible.
            b.OpenElement(30, "div");
            b.AddAttribute(31, "class", "desktop-only api-keys-table");
            b.AddAttribute(32, Scope);
            b.OpenElement(33, "table");
            b.AddAttribute(34, "class", "table");
            b.AddAttribute(35, Scope);
            b.AddMarkupContent(36, "<thead b-uf88qyhxxa><tr b-uf88qyhxxa><th b-uf88qyhxxa>Nazwa i początek klucza</th><th b-uf88qyhxxa>Utworzony</th><th b-uf88qyhxxa>Ostatnio użyty</th><th b-uf88qyhxxa>Stan</th><th b-uf88qyhxxa></th></tr></thead>\n");
            b.OpenElement(37, "tbody");
            b.AddAttribute(38, Scope);
            foreach (var key in _keys)
            {
                var revoked = key.RevokedAtUtc.HasValue;
                b.OpenElement(40, "tr");
                b.AddAttribute(41, "class", revoked ? "api-key-revoked" : "");
                b.AddAttribute(42, Scope);
                // The same key ids are used again in the card list below. That is allowed because
                // keys only need to be unique among siblings under one parent.
                b.SetKey(key.Id);

                b.OpenElement(43, "td");
                b.AddAttribute(44, Scope);
                b.OpenElement(45, "strong");
                b.AddAttribute(46, Scope);
                b.AddContent(47, key.Name);
                b.CloseElement();
                b.AddMarkupContent(48, "<br b-uf88qyhxxa>");
                b.OpenElement(49, "code");
                b.AddAttribute(50, Scope);
                b.AddContent(51, Prefix(key));
                b.CloseElement();
                b.CloseElement();

                BuildCell(b, 52, LocalDate(key.CreatedAtUtc));
                BuildCell(b, 53, LastUsed(key));
                BuildCell(b, 54, Status(key));

                b.OpenElement(55, "td");
                b.AddAttribute(56, Scope);
                if (!revoked)
                    BuildRevokeButton(b, 57, "modern-btn btn-gradient-warning", key);
                b.CloseElement();

                b.CloseElement();
            }
            // Closes the tbody, the table and the desktop wrapper, in that order.
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(60, "\n");

            b.OpenElement(61, "div");
            b.AddAttribute(62, "class", "mobile-only data-card-list");
            b.AddAttribute(63, Scope);
            foreach (var key in _keys)
            {
                var revoked = key.RevokedAtUtc.HasValue;
                // Each card repeats the table row's data. Its revoke button also opens the shared
                // confirmation modal through AskRevoke.
                b.OpenElement(70, "div");
                b.AddAttribute(71, "class", "modern-card " + (revoked ? "api-key-revoked" : ""));
                b.AddAttribute(72, Scope);
                b.SetKey(key.Id);
                b.OpenElement(73, "strong");
                b.AddAttribute(74, Scope);
                b.AddContent(75, key.Name);
                b.CloseElement();
                b.AddMarkupContent(76, "<br b-uf88qyhxxa>");
                b.OpenElement(77, "code");
                b.AddAttribute(78, Scope);
                b.AddContent(79, Prefix(key));
                b.CloseElement();
                BuildParagraph(b, 80, "Utworzony: " + LocalDate(key.CreatedAtUtc));
                BuildParagraph(b, 81, "Ostatnio użyty: " + LastUsed(key));
                BuildParagraph(b, 82, Status(key));
                if (!revoked)
                    BuildRevokeButton(b, 83, "modern-btn btn-gradient-warning", key);
                b.CloseElement();
            }
            b.CloseElement();
        }

        b.CloseRegion();
    }

    // Okno z nowym kluczem albo z potwierdzeniem unieważnienia.
    private void BuildModal(RenderTreeBuilder b)
    {
        // The overlay wraps both modes. Its keydown handler and element reference do not depend on
        // which mode is showing.
        b.OpenRegion(2);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "modal-overlay");
        // With tabindex -1, the overlay can take focus from FocusAsync without joining the tab
        // order, which lets it receive Escape.
        b.AddAttribute(2, "tabindex", "-1");
        b.AddAttribute(3, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, ModalKeyDown));
        b.AddAttribute(4, Scope);
        b.AddElementReferenceCapture(5, element => _modal = element);

        b.OpenElement(6, "div");
        b.AddAttribute(7, "class", "modal-content");
        b.AddAttribute(8, "role", "dialog");
        b.AddAttribute(9, "aria-modal", "true");
        b.AddAttribute(10, "aria-labelledby", "api-key-dialog-title");
        b.AddAttribute(11, Scope);

        b.OpenElement(12, "div");
        b.AddAttribute(13, "class", "modal-header api-key-dialog-header");
        b.AddAttribute(14, Scope);
        b.OpenElement(15, "h3");
        b.AddAttribute(16, "id", "api-key-dialog-title");
        b.AddAttribute(17, Scope);
        // The secret mode is checked first, matching the body and footer branches below.
        b.AddContent(18, _secret is not null ? "Twój nowy klucz API" : "Unieważnić klucz API?");
        b.CloseElement();
        b.AddMarkupContent(19, "\n");
        b.OpenElement(20, "button");
        b.AddAttribute(21, "type", "button");
        b.AddAttribute(22, "class", "toast-close-btn");
        b.AddAttribute(23, "title", "Zamknij");
        b.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseModal));
        // Disabled while busy, matching the guard in CloseModal.
        b.AddAttribute(25, "disabled", _busy);
        b.AddAttribute(26, Scope);
        b.AddContent(27, "×");
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(28, "\n");

        b.OpenElement(29, "div");
        b.AddAttribute(30, "class", "modal-body");
        b.AddAttribute(31, Scope);
        if (_secret is not null)
        {
            b.AddMarkupContent(32, "<p b-uf88qyhxxa>Zapisz go teraz — później zobaczysz tylko jego początek.</p>\n");
            b.OpenElement(33, "input");
            b.AddAttribute(34, "class", "modern-input api-key-secret");
            b.AddAttribute(35, "aria-label", "Nowy klucz API");
            // A name-only attribute renders as a bare readonly attribute. The secret can be
            // selected and copied by hand, but not edited.
            b.AddAttribute(36, "readonly");
            b.AddAttribute(37, "value", _secret);
            b.AddAttribute(38, "autocomplete", "off");
            b.AddAttribute(39, "spellcheck", "false");
            b.AddAttribute(40, Scope);
            b.CloseElement();
            b.AddMarkupContent(41, "\n");
            b.AddMarkupContent(42, "<p b-uf88qyhxxa>Jeśli zgubisz klucz, wygeneruj nowy, a stary unieważnij.</p>");
        }
        else
        {
            b.OpenElement(43, "p");
            b.AddAttribute(44, Scope);
            b.AddContent(45, "System korzystający z klucza ");
            b.OpenElement(46, "strong");
            b.AddAttribute(47, Scope);
            // In this branch _secret is null, and BuildModal is only called when one of the two
            // fields is set, so _revoke is non-null here.
            b.AddContent(48, _revoke!.Name);
            b.CloseElement();
            b.AddContent(49, $" ({Prefix(_revoke)}) straci dostęp do API. Tej operacji nie można cofnąć.");
            b.CloseElement();
        }
        b.CloseElement();
        b.AddMarkupContent(50, "\n");

        b.OpenElement(51, "div");
        b.AddAttribute(52, "class", "modal-footer");
        b.AddAttribute(53, Scope);
        if (_secret is not null)
        {
            // The Copy and Close buttons pass no disabled value, so they always stay clickable.
            BuildButton(b, 54, "modern-btn btn-gradient-success", "Kopiuj",
                EventCallback.Factory.Create<MouseEventArgs>(this, CopyAsync));
            b.AddMarkupContent(55, "\n");
            BuildButton(b, 56, "modern-btn btn-gradient-secondary", "Zamknij",
                EventCallback.Factory.Create<MouseEventArgs>(this, CloseModal));
        }
        else
        {
            // Both confirmation buttons are disabled while the revoke call runs.
            BuildButton(b, 57, "modern-btn btn-gradient-secondary", "Anuluj",
                EventCallback.Factory.Create<MouseEventArgs>(this, CloseModal), _busy);
            b.AddMarkupContent(58, "\n");
            BuildButton(b, 59, "modern-btn btn-gradient-warning", "Unieważnij",
                EventCallback.Factory.Create<MouseEventArgs>(this, RevokeAsync), _busy);
        }
        b.CloseElement();

        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    private void BuildToast(RenderTreeBuilder b)
    {
        b.OpenRegion(3);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "toast-notification " + (_toastError ? "toast-error" : "toast-success"));
        b.AddAttribute(2, "role", "status");
        b.AddAttribute(3, Scope);
        b.OpenElement(4, "div");
        b.AddAttribute(5, "class", "toast-content");
        b.AddAttribute(6, Scope);
        b.OpenElement(7, "span");
        b.AddAttribute(8, Scope);
        b.AddContent(9, _toast);
        b.CloseElement();
        b.AddMarkupContent(10, "\n");
        // The lambda only clears _toast. Because the callback is an EventCallback, the component
        // re-renders and the toast disappears.
        BuildButton(b, 11, "toast-close-btn", "×",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => _toast = null));
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    private void BuildNameInput(RenderTreeBuilder b, int sequence, string cssClass, string? placeholder)
    {
        b.OpenRegion(sequence);
        b.OpenElement(0, "input");
        b.AddAttribute(1, "id", "api-key-name");
        b.AddAttribute(2, "class", cssClass);
        // Limits typing in the browser to 100 characters. It does not limit what the service
        // accepts.
        b.AddAttribute(3, "maxlength", "100");
        if (placeholder is not null)
            b.AddAttribute(4, "placeholder", placeholder);
        b.AddAttribute(5, "disabled", _busy);
        b.AddAttribute(6, "value", BindConverter.FormatValue(_name));
        b.AddAttribute(7, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _name = value, _name));
        b.SetUpdatesAttributeName("value");
        b.AddAttribute(8, Scope);
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// When disabled is null, no disabled attribute frame is emitted at all. The Retry, Copy, Close
    /// and toast close buttons use this.
    /// </summary>
    private static void BuildButton(RenderTreeBuilder b, int sequence, string cssClass, string text,
        EventCallback<MouseEventArgs> onClick, bool? disabled = null)
    {
        b.OpenRegion(sequence);
        b.OpenElement(0, "button");
        b.AddAttribute(1, "type", "button");
        b.AddAttribute(2, "class", cssClass);
        b.AddAttribute(3, "onclick", onClick);
        if (disabled is { } isDisabled)
            b.AddAttribute(4, "disabled", isDisabled);
        b.AddAttribute(5, Scope);
        b.AddContent(6, text);
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Each button's lambda captures its own key, so clicking opens the confirmation for that row.
    /// The button is disabled while busy.
    /// </summary>
    private void BuildRevokeButton(RenderTreeBuilder b, int sequence, string cssClass, ApiKeyListItem key) =>
        BuildButton(b, sequence, cssClass, "Unieważnij",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => AskRevoke(key)), _busy);

    /// <summary>
    /// The region lets callers pass their own outer sequence number while the inner numbers stay
    /// fixed.
    /// </summary>
    private static void BuildCell(RenderTreeBuilder b, int sequence, string text)
    {
        b.OpenRegion(sequence);
        b.AddMarkupContent(0, "\n");
        b.OpenElement(1, "td");
        b.AddAttribute(2, Scope);
        b.AddContent(3, text);
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Works like BuildCell but emits a paragraph, for the mobile cards.
    /// </summary>
    private static void BuildParagraph(RenderTreeBuilder b, int sequence, string text)
    {
        b.OpenRegion(sequence);
        b.AddMarkupContent(0, "\n");
        b.OpenElement(1, "p");
        b.AddAttribute(2, Scope);
        b.AddContent(3, text);
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>Leniwie ładuje moduł JS schowka; JSInterop jest potrzebny tylko przyciskowi kopiowania.</summary>
    private sealed class KeyClipboard : IAsyncDisposable
    {
        /// <summary>
        /// The path points to the module served as a static asset of the FenteBex.MAUI.Shared
        /// library.
        /// </summary>
        private const string ModulePath = "./_content/FenteBex.MAUI.Shared/Components/ApiKeys/ApiKeyManager.razor.js";
        private const string CopyMethod = "copyKey";

        private readonly IJSRuntime _js;
        /// <summary>
        /// Imported on the first copy and reused after that.
        /// </summary>
        private IJSObjectReference? _module;

        public KeyClipboard(IJSRuntime js) => _js = js;

        public async ValueTask CopyAsync(string key, CancellationToken ct)
        {
            // If the import throws, _module stays null, so the next copy tries the import again.
            _module ??= await _js.InvokeAsync<IJSObjectReference>("import", ct, ModulePath);
            // The key is passed to the module's copyKey export. The same cancellation token
            // applies to both the import and this call.
            await _module.InvokeVoidAsync(CopyMethod, ct, key);
        }

        public async ValueTask DisposeAsync()
        {
            // Nothing is released if no copy ever ran, because the module was never imported.
            if (_module is not null) await _module.DisposeAsync();
        }
    }
}
