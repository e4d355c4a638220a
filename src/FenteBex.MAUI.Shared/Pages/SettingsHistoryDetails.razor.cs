/*
 * Shows one settings-history entry, picked by the int route parameter, and lets the user restore
 * the settings it recorded. OnParametersSetAsync loads the entry through the history service into
 * detail. BuildRenderTree then draws the header, the entry's fields, its list of changes, a
 * confirmation modal and error or success toasts. Opening the modal builds a restore preview
 * against settings freshly reread by the resolver, only to count what would change. Confirming
 * rebuilds that preview and hands its settings to the resolver, which saves them with the Restored
 * origin. One CancellationTokenSource is shared by the history calls and the save, and it is
 * cancelled on dispose.
 */
using FenteBex.MAUI.Shared.FiscalHelper;
using FenteBex.MAUI.Shared.Services;
using FenteBex.Printers.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;

namespace FenteBex.MAUI.Shared.Pages;

/// <summary>
/// Szczegóły jednego wpisu historii zmian konfiguracji ("Historia zmian"):
/// kiedy, kto, na którym komputerze, rodzaj zapisu oraz lista zmian (stara wartość -> nowa).
/// Z tego widoku można przywrócić ustawienia z chwili zapisu (modal potwierdzenia).
///
/// Przywrócenie nigdy nie kasuje historii — powstaje kolejny wiersz ze źródłem
/// <see cref="SettingsChangeOrigin.Restored"/>. Hasła, klucze i logo nie są zapamiętywane
/// w historii, więc zostają takie, jakie są teraz.
/// </summary>
[Route("/settings-history/{Id:int}")]
public class SettingsHistoryDetails : ComponentBase, IDisposable
{
    [Inject] private ILogger<SettingsHistoryDetails> _log { get; set; } = default!;
    [Inject] private NavigationManager _nav { get; set; } = default!;
    [Inject] private SqlQuietWindowState _quietWindow { get; set; } = default!;
    [Inject] private FiscalSettingsResolver _settingsResolver { get; set; } = default!;
    [Inject] private SettingsHistoryService _history { get; set; } = default!;

    /// <summary>
    /// Bound from the route; the ":int" constraint means a URL with a non-numeric segment does not
    /// match this page at all.
    /// </summary>
    [Parameter] public int Id { get; set; }

    /// <summary>
    /// Token source passed to every history-service call and to the save. Dispose cancels it, so
    /// work still running when the page goes away ends in OperationCanceledException, which the
    /// handlers swallow.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    /// <summary>
    /// Starts true so the first render shows the loading banner rather than the not-found one while
    /// detail is still null.
    /// </summary>
    private bool isLoading = true;
    /// <summary>
    /// Texts of the error and success toasts. An empty string hides the toast, and each toast's
    /// close button resets its text to empty.
    /// </summary>
    private string err = "";
    private string info = "";

    /// <summary>
    /// Null both before loading and when the service finds no entry. The body tells the two apart
    /// through isLoading.
    /// </summary>
    private SettingsHistoryDetail? detail;
    /// <summary>
    /// While true, the restore and cancel buttons are disabled and CloseRestoreModal refuses to
    /// close, so the modal stays up until the save finishes.
    /// </summary>
    private bool isRestoring = false;
    private bool showRestoreModal = false;
    /// <summary>
    /// Set when the modal opens, from a preview against current settings. It only feeds the modal
    /// text; RestoreAsync recounts from a new preview.
    /// </summary>
    private int restoreChangeCount;
    /// <summary>
    /// Tells OnAfterRenderAsync to focus the modal once. It has to wait for a render, because
    /// modalRef is only captured after the overlay element exists.
    /// </summary>
    private bool shouldFocusModal = false;
    private ElementReference modalRef;

    /// <summary>
    /// <c>true</c>, gdy zapis powstał samodzielnie, bez udziału użytkownika —
    /// chodzi o <see cref="SettingsChangeOrigin.Automatic"/>: sam program poprawił
    /// ustawienie, które przestało pasować do rzeczywistości
    /// (np. numer seryjny drukarki albo adres serwera e-Paragonu).
    /// </summary>
    private bool IsAutomatic => detail?.Header.Origin == SettingsChangeOrigin.Automatic;

    /// <summary>
    /// <c>true</c>, gdy wpis zawiera zmiany, których wartości nie widać —
    /// hasła/klucze/dane logowania (<see cref="HiddenValueReason.Secret"/>).
    /// </summary>
    private bool hasHiddenSecret => detail?.Changes.Any(c => c.Hidden && c.HiddenReason == HiddenValueReason.Secret) == true;

    /// <summary>Zmienione ustawienie jest zbyt duże, by je zapamiętać w historii (np. logo firmy) — wartości nie ma.</summary>
    private bool hasHiddenTooLarge => detail?.Changes.Any(c => c.Hidden && c.HiddenReason == HiddenValueReason.TooLarge) == true;

    /// <summary>
    /// Sequence numbers are fixed literals per source position, and each branch has its own, so
    /// Blazor's diffing can match elements between renders. Keep them constant when editing and
    /// never compute them. Values from the entry go through AddContent, which HTML-encodes them.
    /// AddMarkupContent is used only for literal markup.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Historia zmian - AB eParagon")));
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "sv sv-page");

        // -- nagłówek ----------------------------------------------------------
        builder.OpenElement(5, "header");
        builder.AddAttribute(6, "class", "sv-head");
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "sv-wrap sv-head-row");
        builder.AddMarkupContent(9, "<span class=\"sv-ph-icon\" aria-hidden=\"true\"><svg class=\"sv-i\"><use href=\"#n-history\"></use></svg></span>");
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "sv-ph-title");
        builder.AddMarkupContent(12, "<h1>Szczegóły zmiany</h1>");
        // The subtitle needs the loaded entry, so the header shows only the title while detail is
        // null.
        if (detail != null)
        {
            builder.OpenElement(13, "span");
            builder.AddAttribute(14, "class", "sv-ph-sub");
            builder.AddContent(15, detail.Header.ChangedAt.ToString("dd.MM.yyyy HH:mm"));
            builder.AddContent(16, " — ");
            // The origin label also receives the source timestamp, so a restored entry can name
            // the moment it came from.
            builder.AddContent(17, SettingsHistoryTexts.OriginLabel(detail.Header.Origin, detail.Header.RestoredFromChangedAt));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // -- treść -------------------------------------------------------------
        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "sv-wrap sv-page-body");

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "btn-right-container");
        builder.AddAttribute(22, "style", "margin-bottom: 1rem;");
        builder.OpenElement(23, "button");
        builder.AddAttribute(24, "class", "modern-btn btn-gradient-secondary");
        builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
        builder.AddContent(26, "← Wróć do listy");
        builder.CloseElement();
        builder.CloseElement();

        // Checked before detail, so a missing entry is reported only once loading has ended.
        if (isLoading)
        {
            builder.AddMarkupContent(27, "<div class=\"modern-card\"><div class=\"info-banner\">Ładowanie…</div></div>");
        }
        else if (detail == null)
        {
            builder.AddMarkupContent(28, "<div class=\"modern-card\"><div class=\"warning-banner\">Nie znaleziono tego wpisu — mógł zostać usunięty.</div></div>");
        }
        else
        {
            // Informacje o zapisie
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "modern-card");
            builder.AddMarkupContent(31, "<div class=\"card-header-modern\">Informacje o zapisie</div>");
            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "form-grid");

            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "form-field");
            builder.AddMarkupContent(36, "<label class=\"form-label-modern\">Kiedy</label>");
            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "class", "readonly-value");
            builder.AddContent(39, detail.Header.ChangedAt.ToString("dd.MM.yyyy HH:mm"));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(40, "div");
            builder.AddAttribute(41, "class", "form-field");
            builder.AddMarkupContent(42, "<label class=\"form-label-modern\">Kto</label>");
            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "class", "readonly-value " + (IsAutomatic ? "history-who is-automatic" : ""));
            builder.AddContent(45, SettingsHistoryTexts.WhoLabel(detail.Header.Origin, detail.Header.ChangedBy));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(46, "div");
            builder.AddAttribute(47, "class", "form-field");
            builder.AddMarkupContent(48, "<label class=\"form-label-modern\">Komputer</label>");
            builder.OpenElement(49, "div");
            builder.AddAttribute(50, "class", "readonly-value");
            // A blank or whitespace machine name is shown as a dash rather than an empty cell.
            builder.AddContent(51, string.IsNullOrWhiteSpace(detail.Header.MachineName) ? "—" : detail.Header.MachineName);
            builder.CloseElement();
            builder.CloseElement();

            // The company field appears only when InstanceInfo.IsNamed is true. An entry with a
            // blank instance name then shows the default-company text.
            if (InstanceInfo.IsNamed)
            {
                builder.OpenElement(52, "div");
                builder.AddAttribute(53, "class", "form-field");
                builder.AddMarkupContent(54, "<label class=\"form-label-modern\">Firma</label>");
                builder.OpenElement(55, "div");
                builder.AddAttribute(56, "class", "readonly-value");
                builder.AddContent(57, string.IsNullOrWhiteSpace(detail.Header.InstanceName) ? "(domyślna)" : detail.Header.InstanceName);
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(58, "div");
            builder.AddAttribute(59, "class", "form-field");
            builder.AddMarkupContent(60, "<label class=\"form-label-modern\">Rodzaj</label>");
            builder.OpenElement(61, "div");
            builder.AddAttribute(62, "class", "readonly-value");
            builder.AddContent(63, SettingsHistoryTexts.OriginLabel(detail.Header.Origin, detail.Header.RestoredFromChangedAt));
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();

            // The explanatory banner uses the same IsAutomatic test as the "Kto" field's extra CSS
            // classes, so both appear together.
            if (IsAutomatic)
            {
                builder.OpenElement(64, "div");
                builder.AddAttribute(65, "class", "info-banner");
                builder.AddAttribute(66, "style", "margin-top: 1rem;");
                builder.AddContent(67, "Tę zmianę wprowadził sam program, bez udziału użytkownika — poprawił ustawienie, które przestało pasować do rzeczywistości (na przykład numer seryjny drukarki albo adres serwera e-Paragonu).");
                builder.CloseElement();
            }
            builder.CloseElement();

            // Co się zmieniło
            builder.OpenElement(68, "div");
            builder.AddAttribute(69, "class", "modern-card");
            builder.OpenElement(70, "div");
            builder.AddAttribute(71, "class", "card-header-modern");
            builder.AddContent(72, "Co się zmieniło");
            // The badge depends only on the count, so it shows even for an Initial entry whose
            // rows are not listed below.
            if (detail.Changes.Count > 0)
            {
                builder.OpenElement(73, "span");
                builder.AddAttribute(74, "class", "label-badge");
                builder.AddAttribute(75, "style", "margin-left: 0.5rem;");
                builder.AddContent(76, SettingsHistoryTexts.ChangeCountText(detail.Changes.Count));
                builder.CloseElement();
            }
            builder.CloseElement();

            // Tested before the count. An Initial entry always gets the first-configuration
            // banner, and the empty-list banner is kept for other origins with no changes.
            if (detail.Header.Origin == SettingsChangeOrigin.Initial)
            {
                builder.OpenElement(77, "div");
                builder.AddAttribute(78, "class", "info-banner");
                builder.AddContent(79, "To pierwsza konfiguracja aplikacji — nie było wcześniejszych ustawień, z którymi można by ją porównać.");
                builder.CloseElement();
            }
            else if (detail.Changes.Count == 0)
            {
                builder.AddMarkupContent(80, "<div class=\"info-banner\">Ten zapis nie zawiera listy zmian.</div>");
            }
            else
            {
                foreach (var c in detail.Changes)
                {
                    builder.OpenElement(81, "div");
                    builder.AddAttribute(82, "class", "change-row");
                    // Keys rows by Property so Blazor can match them across renders. Property
                    // values must be unique within one entry, because Blazor rejects duplicate
                    // keys among siblings.
                    builder.SetKey(c.Property);
                    builder.OpenElement(83, "div");
                    builder.AddAttribute(84, "class", "change-label");
                    builder.AddContent(85, c.Label);
                    builder.CloseElement();
                    // A hidden change shows only that it changed. Neither the old nor the new
                    // value is rendered, whatever the reason for hiding.
                    if (c.Hidden)
                    {
                        builder.AddMarkupContent(86, "<div class=\"change-values\"><span class=\"change-hidden\">(zmienione)</span></div>");
                    }
                    else
                    {
                        builder.OpenElement(87, "div");
                        builder.AddAttribute(88, "class", "change-values");
                        builder.OpenElement(89, "span");
                        builder.AddAttribute(90, "class", "change-old");
                        builder.AddContent(91, c.OldDisplay);
                        builder.CloseElement();
                        builder.AddMarkupContent(92, " <span class=\"change-arrow\">→</span> ");
                        builder.OpenElement(93, "span");
                        builder.AddAttribute(94, "class", "change-new");
                        builder.AddContent(95, c.NewDisplay);
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }

                // Both notes come after the rows and only in this branch. Each appears at most
                // once, however many hidden rows share its reason.
                if (hasHiddenSecret)
                {
                    builder.OpenElement(96, "div");
                    builder.AddAttribute(97, "class", "change-note");
                    builder.AddContent(98, "Przy hasłach i kluczach zapamiętujemy tylko fakt zmiany — samych haseł nie przechowujemy.");
                    builder.CloseElement();
                }
                if (hasHiddenTooLarge)
                {
                    builder.OpenElement(99, "div");
                    builder.AddAttribute(100, "class", "change-note");
                    builder.AddContent(101, "Przy logo zapamiętujemy tylko fakt zmiany — samego obrazka nie przechowujemy.");
                    builder.CloseElement();
                }
            }

            builder.OpenElement(102, "div");
            builder.AddAttribute(103, "class", "btn-right-container");
            builder.AddAttribute(104, "style", "margin-top: 1.25rem; gap: 0.5rem;");
            builder.OpenElement(105, "button");
            builder.AddAttribute(106, "class", "modern-btn btn-gradient-secondary");
            builder.AddAttribute(107, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
            builder.AddContent(108, "← Wróć do listy");
            builder.CloseElement();
            builder.OpenElement(109, "button");
            builder.AddAttribute(110, "class", "modern-btn btn-gradient-success");
            builder.AddAttribute(111, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenRestoreModal));
            // Blazor leaves out a boolean attribute that is false, so the button is disabled only
            // while a restore runs.
            builder.AddAttribute(112, "disabled", isRestoring);
            builder.AddContent(113, "Przywróć te ustawienia");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();

        // -- modal przywracania ------------------------------------------------
        if (showRestoreModal && detail != null)
        {
            builder.OpenElement(114, "div");
            builder.AddAttribute(115, "class", "modal-overlay");
            // tabindex -1 lets the overlay take focus from code without entering the Tab order, so
            // Escape presses reach OnModalKeyDown.
            builder.AddAttribute(116, "tabindex", "-1");
            builder.AddAttribute(117, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnModalKeyDown));
            // The reference is filled in after this render is applied to the DOM, which is why
            // focusing is left to OnAfterRenderAsync.
            builder.AddElementReferenceCapture(118, reference => modalRef = reference);

            builder.OpenElement(119, "div");
            builder.AddAttribute(120, "class", "modal-content");
            builder.AddAttribute(121, "style", "max-width: 620px;");

            builder.OpenElement(122, "div");
            builder.AddAttribute(123, "class", "modal-header");
            builder.AddAttribute(124, "style", "display:flex; align-items:center; justify-content:space-between; gap:0.5rem;");
            builder.OpenElement(125, "h2");
            builder.AddContent(126, "Przywrócić ustawienia z ");
            builder.AddContent(127, detail.Header.ChangedAt.ToString("dd.MM.yyyy HH:mm"));
            builder.AddContent(128, "?");
            builder.CloseElement();
            builder.OpenElement(129, "button");
            builder.AddAttribute(130, "type", "button");
            builder.AddAttribute(131, "class", "toast-close-btn");
            builder.AddAttribute(132, "title", "Zamknij");
            // The close button is not disabled during a restore; CloseRestoreModal ignores the
            // click instead.
            builder.AddAttribute(133, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseRestoreModal));
            builder.AddContent(134, "×");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(135, "div");
            builder.AddAttribute(136, "class", "modal-body");
            builder.AddMarkupContent(137, "<p>Wszystkie ustawienia aplikacji i drukarki zostaną cofnięte do stanu z tamtej chwili.</p>");
            // The count line is left out when the restore would change nothing. The text about
            // what stays unchanged is always shown.
            if (restoreChangeCount > 0)
            {
                builder.OpenElement(138, "p");
                builder.AddContent(139, "Zmieni się ");
                builder.OpenElement(140, "strong");
                builder.AddContent(141, SettingsHistoryTexts.SettingCountText(restoreChangeCount));
                builder.CloseElement();
                builder.AddContent(142, ".");
                builder.CloseElement();
            }
            builder.AddMarkupContent(143, "<p style=\"margin-bottom: 0.35rem;\"><strong>Co zostanie bez zmian:</strong></p>");
            builder.AddMarkupContent(144,
                "<ul style=\"margin: 0 0 0.75rem 1.1rem; padding: 0; line-height: 1.5;\">" +
                "<li>hasła i klucze (klucz licencyjny, klucz dostępu do sklepu, hasło bazy danych, " +
                "hasło do poczty) — nie zapamiętujemy ich w historii, więc zostaną takie, jakie są teraz,</li>" +
                "<li>logo firmy — również nie jest zapamiętywane; jeśli chcesz je zmienić, " +
                "zrób to na stronie „Personalizacja\".</li></ul>");
            builder.AddMarkupContent(145,
                "<p>Ta operacja <strong>nie kasuje historii</strong> — zostanie dopisana jako kolejna zmiana, " +
                "więc zawsze możesz wrócić do stanu sprzed przywrócenia.</p>");
            builder.CloseElement();

            builder.OpenElement(146, "div");
            builder.AddAttribute(147, "class", "modal-footer");
            builder.OpenElement(148, "button");
            builder.AddAttribute(149, "class", "modern-btn btn-gradient-secondary");
            builder.AddAttribute(150, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseRestoreModal));
            builder.AddAttribute(151, "disabled", isRestoring);
            builder.AddContent(152, "Anuluj");
            builder.CloseElement();
            builder.OpenElement(153, "button");
            builder.AddAttribute(154, "class", "modern-btn btn-gradient-success");
            builder.AddAttribute(155, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RestoreAsync));
            builder.AddAttribute(156, "disabled", isRestoring);
            // The label switches to the in-progress text while isRestoring is true. Blazor renders
            // after the handler's first await, so the label is visible during the save.
            if (isRestoring)
                builder.AddMarkupContent(157, "<span>Przywracam…</span>");
            else
                builder.AddMarkupContent(158, "<span>Przywróć ustawienia</span>");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        // -- komunikaty --------------------------------------------------------
        if (!string.IsNullOrEmpty(err))
        {
            builder.OpenElement(159, "div");
            builder.AddAttribute(160, "class", "toast-notification toast-error");
            builder.OpenElement(161, "div");
            builder.AddAttribute(162, "class", "toast-content");
            builder.OpenElement(163, "span");
            builder.AddContent(164, err);
            builder.CloseElement();
            builder.OpenElement(165, "button");
            builder.AddAttribute(166, "type", "button");
            builder.AddAttribute(167, "class", "toast-close-btn");
            // The lambda only clears the text; the EventCallback re-renders afterwards, and that
            // removes the toast.
            builder.AddAttribute(168, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { err = ""; }));
            builder.AddContent(169, "×");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        if (!string.IsNullOrEmpty(info))
        {
            builder.OpenElement(170, "div");
            builder.AddAttribute(171, "class", "toast-notification toast-success");
            builder.OpenElement(172, "div");
            builder.AddAttribute(173, "class", "toast-content");
            builder.OpenElement(174, "span");
            builder.AddContent(175, info);
            builder.CloseElement();
            builder.OpenElement(176, "button");
            builder.AddAttribute(177, "type", "button");
            builder.AddAttribute(178, "class", "toast-close-btn");
            builder.AddAttribute(179, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { info = ""; }));
            builder.AddContent(180, "×");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Runs on first load and again whenever the route Id changes on the same component instance,
    /// so navigating between entries reloads detail.
    /// </summary>
    protected override async Task OnParametersSetAsync() => await LoadAsync();

    private async Task LoadAsync()
    {
        // Set again for each load, so a changed Id shows the loading banner until the new entry
        // arrives.
        isLoading = true;
        try
        {
            // Awaited with the page's token. If cancellation interrupts the call, detail keeps its
            // previous value and only isLoading is reset below.
            detail = await _history.GetDetailAsync(Id, _cts.Token);
        }
        catch (OperationCanceledException)
        {
            // odpięcie strony w trakcie pobierania — wyjątek nieistotny dla użytkownika
        }
        finally
        {
            // In finally so the loading banner goes away on success, on cancellation and when
            // another exception propagates.
            isLoading = false;
        }
    }

    // -- nawigacja ----------------------------------------------------------

    /// <summary>Powrót do listy "Historia zmian".</summary>
    private void GoBack() => _nav.NavigateTo("settings-history");

    // -- przywracanie -------------------------------------------------------

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Only focuses once per opening, because the flag is cleared before the await. Later
        // renders of the same modal do not pull focus back.
        if (shouldFocusModal)
        {
            shouldFocusModal = false;
            // FocusAsync can fail if the overlay is gone by the time it runs, for example after a
            // quick Escape. That failure is ignored.
            try { await modalRef.FocusAsync(); } catch { /* modal mógł zostać odpięty w międzyczasie */ }
        }
    }

    private async Task OpenRestoreModal()
    {
        // The count is what the restore would change in the current settings, not the entry's
        // own list of changes: later saves may have changed other settings since.
        try
        {
            // Settings are reread from the database so the count reflects what is stored now, not
            // a cached copy. For example, an entry that changed 2 settings can still yield a
            // preview of 5 if other settings were edited after it.
            var preview = await _history.BuildRestoreAsync(Id,
                _settingsResolver.GetFiscalUserSettings(forceReloadFromDatabase: true), _cts.Token);
            // A null preview counts as zero, which hides the count line but still opens the modal.
            restoreChangeCount = preview?.Changes.Count ?? 0;
        }
        catch (OperationCanceledException) { return; }
        showRestoreModal = true;
        shouldFocusModal = true;
    }

    private void CloseRestoreModal()
    {
        // Closing while the save runs is refused. The finally block in RestoreAsync closes the
        // modal when the save ends.
        if (isRestoring) return;
        showRestoreModal = false;
    }

    private void OnModalKeyDown(KeyboardEventArgs e)
    {
        // Only the "Escape" key value closes the modal; other keys are ignored.
        if (e.Key == "Escape") CloseRestoreModal();
    }

    /// <summary>
    /// Odtwarza ustawienia ze stanu <see cref="Id"/> i zapisuje je jako NOWY wpis
    /// historii ze źródłem <see cref="SettingsChangeOrigin.Restored"/> — nie kasuje
    /// starszych wpisów. Podstawą jest świeżo przeczytany bieżący stan, więc
    /// hasła i logo zostają takie, jakie są teraz.
    ///
    /// Gdy odtworzony stan nie różni się niczym od bieżącego, nic nie zapisujemy —
    /// komunikat mówi, czemu przycisk nic nie zmienił.
    ///
    /// Przed zapisem sprawdza okno wstrzymania połączeń z bazą; zapis może też
    /// zostać pominięty z tego powodu (<see cref="SettingsSaveResult.SkippedQuietWindow"/>).
    /// </summary>
    private async Task RestoreAsync()
    {
        // Guard for a confirm click that arrives after detail became null.
        if (detail == null) return;

        // Checked before anything is read or saved. This path returns before the try block, so it
        // closes the modal itself rather than relying on finally.
        if (_quietWindow.IsActive)
        {
            err = "Trwa okno wstrzymania połączeń z bazą — ustawień nie można teraz zmieniać. Spróbuj po zakończeniu okna.";
            showRestoreModal = false;
            return;
        }

        // Set before the first await, so the render that follows already shows disabled buttons
        // and the in-progress label.
        isRestoring = true;
        err = "";
        info = "";

        try
        {
            // The preview is rebuilt here instead of reusing the one from opening the modal.
            // Settings may have changed while the modal was open, and the saved state must be
            // based on what is stored now.
            var current = _settingsResolver.GetFiscalUserSettings(forceReloadFromDatabase: true);
            var preview = await _history.BuildRestoreAsync(Id, current, _cts.Token);
            if (preview == null)
            {
                err = "Nie znaleziono tego wpisu — mógł zostać usunięty.";
                return;
            }

            // An empty preview means the entry's state already equals the current one. Nothing is
            // saved, so no extra history row appears for a no-op restore.
            if (preview.Changes.Count == 0)
            {
                info = "Ustawienia są już takie same jak w tym momencie — nic nie zmieniono.";
                return;
            }

            // Captured before the save for the success message. With 3 changes the message reads
            // "Zmieniono" followed by the text SettingCountText gives for 3.
            int changedCount = preview.Changes.Count;
            // The save receives the entry's Id and source timestamp along with the Restored
            // origin. The restore is appended as a new history row, and older rows stay in place.
            var result = await _settingsResolver.SaveFiscalUserSettings(
                preview.Settings,
                SettingsChangeOrigin.Restored,
                Id,
                preview.SourceChangedAt,
                _cts.Token);

            switch (result)
            {
                case FiscalHelper.SettingsSaveResult.Saved:
                    info = $"Przywrócono ustawienia z {preview.SourceChangedAt:dd.MM.yyyy HH:mm}. " +
                        $"Zmieniono {SettingsHistoryTexts.SettingCountText(changedCount)}.";
                    break;
                // The save reported that it kept no history row; this is shown as "nothing
                // changed", not as an error.
                case FiscalHelper.SettingsSaveResult.SavedWithoutHistory:
                    info = "Ustawienia są już takie same — nic nie zmieniono.";
                    break;
                case FiscalHelper.SettingsSaveResult.SkippedQuietWindow:
                    err = "Trwa okno wstrzymania połączeń z bazą — ustawień nie zapisano. Spróbuj po zakończeniu okna.";
                    break;
                // Any other result gets the same generic message as an exception. Unlike the
                // exception path, nothing is logged here.
                default:
                    err = "Nie udało się przywrócić ustawień. Szczegóły w dzienniku zdarzeń.";
                    break;
            }
        }
        catch (OperationCanceledException)
        {
            // użytkownik wyszedł w trakcie przywracania — wyjątek nieistotny dla UI
        }
        catch (Exception ex)
        {
            // The entry Id is logged as a structured property, so the failure can be tied to the
            // entry the user tried to restore.
            _log.LogError(ex, "Przywracanie ustawień z wpisu {Id} nie powiodło się.", Id);
            err = "Nie udało się przywrócić ustawień. Szczegóły w dzienniku zdarzeń.";
        }
        finally
        {
            // Runs for the early returns inside try as well, so the buttons are always enabled
            // again and the modal closed, whatever the outcome.
            isRestoring = false;
            showRestoreModal = false;
        }
    }

    public void Dispose()
    {
        // Cancels first so pending awaits see the token fire, and only then releases the source.
        _cts.Cancel();
        _cts.Dispose();
    }
}
