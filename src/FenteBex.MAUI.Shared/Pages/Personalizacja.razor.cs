/*
 * Blazor page at /personalizacja for putting a company logo on e-receipts, previewing a sample
 * receipt PDF and, when the license allows white-label, setting up the e-receipt link. The link
 * settings cover whether it is on, what the buyer receives, what is kept locally and which order
 * field in a supported order system receives it. OnInitialized copies the stored fiscal settings
 * and license flags into private fields, and UI events and the hand-written BuildRenderTree edit
 * only those fields. Nothing is stored until Save, which fetches settings again, applies pending
 * field assignments and the edited values, saves, and then sends the brand card. Order-field lists
 * are fetched lazily through OmsFieldService or handed back by the OmsEReceiptFields child
 * component through OnFieldsPrepared.
 */
using FenteBex.MAUI.Shared.Constants;
using FenteBex.MAUI.Shared.FiscalHelper;
using FenteBex.MAUI.Shared.Services;
using FenteBex.MAUI.Shared.Services.Pdf;
using FenteBex.Printers;
using FenteBex.Printers.Models;
using Microsoft.AspNetCore.Components;
using FenteBex.MAUI.Shared;
using FenteBex.MAUI.Shared.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace FenteBex.MAUI.Shared.Pages;

/// <summary>
/// The markup comes from BuildRenderTree instead of a .razor template, so this Route attribute is
/// what maps the URL to the component.
/// </summary>
[Route("/personalizacja")]
public class Personalizacja : ComponentBase
{
    /// <summary>
    /// Reads the order system's order fields for LoadOmsFieldsAsync; its static Assign writes
    /// prepared field assignments into settings in FieldSettings and Save.
    /// </summary>
    [Inject] private OmsFieldService fieldService { get; set; } = default!;
    /// <summary>
    /// Used only after a successful save, to send the brand card for the e-receipt link page.
    /// </summary>
    [Inject] private EReceiptLinkService linkService { get; set; } = default!;
    /// <summary>
    /// Source of the two license flags that RefreshStatus copies.
    /// </summary>
    [Inject] private PersonalizationService personalization { get; set; } = default!;
    /// <summary>
    /// Every read here passes forceReloadFromDatabase: false, and OnInitialized,
    /// LoadOmsFieldsAsync, FieldSettings and Save each fetch settings again instead of sharing one
    /// instance.
    /// </summary>
    [Inject] private FiscalHelper.FiscalSettingsResolver fiscalSettingsResolver { get; set; } = default!;

    /// <summary>
    /// True while Save runs; it disables the save button and switches its label.
    /// </summary>
    private bool _saving;
    /// <summary>
    /// Both license flags change only in RefreshStatus, at start-up and after a successful save.
    /// _whiteLabelAllowed gates the whole link card, the smaller link-page logo copy and which link
    /// settings Save writes.
    /// </summary>
    private bool _logoAllowed;
    private bool _whiteLabelAllowed;
    /// <summary>
    /// Logo as plain base64 without a data-URI prefix, the form stored in CompanyLogoBase64; an
    /// empty string means no logo, and every check uses IsNullOrEmpty.
    /// </summary>
    private string _logoBase64 = "";
    /// <summary>
    /// Used only to build the preview data URI. Settings keep only the base64, so a logo loaded
    /// from settings is previewed as image/png until a new file is picked.
    /// </summary>
    private string _logoContentType = "image/png";
    /// <summary>
    /// Base64 PDF of the sample receipt; null hides the preview iframe, and it is reset when the
    /// logo changes so a preview built from the old logo is not shown.
    /// </summary>
    private string _samplePdf;
    /// <summary>
    /// Text of the toast rendered at the end of the page; null hides it, and _messageIsError picks
    /// the error or success style.
    /// </summary>
    private string _message;
    private bool _messageIsError;

    // Link do e-paragonu (tylko white-label).
    private bool _linkEnabled;
    /// <summary>
    /// Delivery and storage modes edited by the two selects in the link card; Save writes them only
    /// with a white-label license.
    /// </summary>
    private EReceiptLinkDelivery _linkDelivery;
    private EReceiptLinkStorage _linkStorage;
    /// <summary>
    /// Reduced logo copy for the link page, made by TryMakeLinkLogoAsync; empty when no copy fitted
    /// the size limit or white-label is not allowed.
    /// </summary>
    private string _linkLogoBase64 = "";
    /// <summary>
    /// Snapshot used only to render the section about where the link goes; replaced with the saved
    /// settings after a successful Save.
    /// </summary>
    private FiscalUserSettings _receiverSettings;

    /// <summary>
    /// All order fields last read from the order system, passed to the configuration validator;
    /// null until LoadOmsFieldsAsync or OnFieldsPrepared fills it.
    /// </summary>
    private IReadOnlyList<OmsFieldDefinition> _knownFields;
    /// <summary>
    /// Field assignments returned by the preparation component, one per role, with a later result
    /// replacing an earlier one for the same role. FieldSettings and Save apply them on top of
    /// freshly fetched settings, and a successful save clears them.
    /// </summary>
    private readonly Dictionary<EReceiptFieldRole, OmsFieldResult> _preparedFields = new();
    /// <summary>
    /// Flipped by the prepare-fields button to show or hide the OmsEReceiptFields component.
    /// </summary>
    private bool _showFields;
    /// <summary>
    /// Whether the application type has an order-field writer; when false, neither the order-field
    /// controls nor the OMS values in Save are used.
    /// </summary>
    private bool _omsSupported;
    private string _omsName = "";
    private bool _linkOmsWrite;
    /// <summary>
    /// Id of the order field that receives the link; 0 means none chosen, and the badge next to the
    /// label appears only for ids above zero.
    /// </summary>
    private int _linkOmsFieldId;
    /// <summary>
    /// Link-capable fields as id to name, passed to OmsFieldSelect. Null means no list has been
    /// loaded, which OnOmsWriteChanged uses to decide whether to fetch one.
    /// </summary>
    private Dictionary<int, string> _omsFields;
    /// <summary>
    /// _omsFieldsLoading shows the loading note and blocks a second fetch; a non-null
    /// _omsFieldsError shows the warning with a retry button.
    /// </summary>
    private bool _omsFieldsLoading;
    private string _omsFieldsError;

    /// <summary>
    /// Copies stored settings into the editable fields synchronously, so the first render already
    /// shows them. RefreshStatus comes last so the license flags are set before OnInitializedAsync
    /// reads _whiteLabelAllowed.
    /// </summary>
    protected override void OnInitialized()
    {
        var settings = fiscalSettingsResolver.GetFiscalUserSettings(forceReloadFromDatabase: false);
        _receiverSettings = settings;
        // A null logo in settings becomes an empty string, matching the no-logo convention used
        // throughout the page.
        _logoBase64 = settings.CompanyLogoBase64 ?? "";
        _linkEnabled = settings.EReceiptLinkEnabled;
        _linkDelivery = settings.EReceiptLinkDelivery;
        _linkStorage = settings.EReceiptLinkStorage;
        _linkLogoBase64 = settings.EReceiptLinkLogoBase64 ?? "";
        _omsSupported = EReceiptLinkOmsWriter.Supports(settings.ApplicationType);
        // Display name of the order system for labels and the field-list error; every application
        // type other than the first two falls to the last arm.
        _omsName = settings.ApplicationType switch
        {
            ApplicationType.Apilo => "Apilo",
            ApplicationType.Baselinker => "BaseLinkerze",
            _ => "Sellasist",
        };
        _linkOmsWrite = settings.EReceiptLinkOmsWriteEnabled;
        _linkOmsFieldId = settings.EReceiptLinkOmsFieldId;
        RefreshStatus();
    }

    /// <summary>
    /// Fetches the field list at start only when a populated select will be shown: white-label
    /// license, supported system, link on and OMS write on. Otherwise the list is loaded later,
    /// when OMS write is turned on or fields are prepared.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        if (_whiteLabelAllowed && _omsSupported && _linkEnabled && _linkOmsWrite)
            await LoadOmsFieldsAsync();
    }

    /// <summary>
    /// Uses a plain callback instead of a binder so that turning OMS write on can also load the
    /// field list.
    /// </summary>
    private async Task OnOmsWriteChanged(ChangeEventArgs e)
    {
        // Only a boxed true counts as checked; any other value, null included, turns OMS write
        // off.
        _linkOmsWrite = e.Value is true;
        // Loads only once: skipped when a list is present or a fetch is running. After a failed
        // fetch _omsFields is still null at first use, so toggling again retries.
        if (_linkOmsWrite && _omsFields == null && !_omsFieldsLoading)
            await LoadOmsFieldsAsync();
    }

    /// <summary>
    /// Fetches the order fields and keeps those matching the link role. Called at start-up, from
    /// the OMS write toggle and from the retry button.
    /// </summary>
    private async Task LoadOmsFieldsAsync()
    {
        _omsFieldsLoading = true;
        _omsFieldsError = null;
        // Renders before the await so the loading note is visible while the request runs.
        StateHasChanged();
        try
        {
            // Reads with freshly fetched settings, not with the unsaved edits on the page.
            _knownFields = await fieldService.ReadAsync(fiscalSettingsResolver.GetFiscalUserSettings(forceReloadFromDatabase: false));
            // ToDictionary throws on a repeated id; like a failed request, that lands in the catch
            // below and leaves _omsFields as it was.
            _omsFields = _knownFields.Where(f => f.Matches(EReceiptFieldRole.Link)).ToDictionary(f => f.Id, f => f.Name);
        }
        catch (Exception)
        {
            // Every failure shows one fixed message naming the order system; the exception text is
            // not shown.
            _omsFieldsError = $"Nie udało się pobrać listy pól z {_omsName}. Sprawdź połączenie ze sklepem w Ustawieniach.";
        }
        finally
        {
            // Cleared in finally so a failure cannot leave the select in the loading state; the
            // render after this method comes from the event or lifecycle method that awaited it.
            _omsFieldsLoading = false;
        }
    }

    /// <summary>
    /// Builds settings as they would look with the current link edits and pending assignments, for
    /// the validator and the field-preparation component. Unlike Save, it keeps the logo, storage
    /// mode and link logo as fetched, and sets the link and OMS-write values without checking the
    /// license flags.
    /// </summary>
    private FiscalUserSettings FieldSettings()
    {
        var settings = fiscalSettingsResolver.GetFiscalUserSettings(forceReloadFromDatabase: false);
        foreach (var assignment in _preparedFields.Values)
            OmsFieldService.Assign(settings, assignment);
        settings.EReceiptLinkEnabled = _linkEnabled;
        settings.EReceiptLinkDelivery = _linkDelivery;
        settings.EReceiptLinkOmsWriteEnabled = _linkOmsWrite;
        settings.EReceiptLinkOmsFieldId = _linkOmsFieldId;
        return settings;
    }

    /// <summary>
    /// Called by OmsEReceiptFields after it prepares fields. Assignments without a positive field
    /// id are dropped, and a null id is dropped too because `is &gt; 0` is false for null, so every
    /// stored entry has a value and the null-forgiving read below holds.
    /// </summary>
    private void OnFieldsPrepared(OmsFieldPreparation result)
    {
        foreach (var assignment in result.Results.Where(r => r.FieldId is > 0))
            _preparedFields[assignment.Role] = assignment;
        // Replaces both the full field list and the link-capable subset with what the preparation
        // returned, so the select can show a newly created field.
        _knownFields = result.Fields;
        _omsFields = result.Fields.Where(f => f.Matches(EReceiptFieldRole.Link)).ToDictionary(f => f.Id, f => f.Name);
        // A prepared link field is selected and OMS write turned on; for example, a Link result
        // with FieldId 17 sets _linkOmsFieldId to 17.
        if (_preparedFields.TryGetValue(EReceiptFieldRole.Link, out var link))
        {
            _linkOmsFieldId = link.FieldId!.Value;
            _linkOmsWrite = true;
        }
    }

    /// <summary>
    /// Reads the license flags again; called at start and after each successful save.
    /// </summary>
    private void RefreshStatus()
    {
        _logoAllowed = personalization.LogoAllowed;
        _whiteLabelAllowed = personalization.WhiteLabelAllowed;
    }

    /// <summary>
    /// Rejects files over 500 × 1024 = 512000 bytes, makes the link-page copy, then reads the full
    /// file into base64. Any exception ends in an error toast and leaves _logoBase64 as it was.
    /// </summary>
    private async Task OnLogoSelected(InputFileChangeEventArgs e)
    {
        // Clears an earlier toast so only the result of this upload is shown.
        _message = null;
        try
        {
            var file = e.File;
            // Checks the size the browser reports; the same limit is given to OpenReadStream
            // below, so a file that passes here is not refused by the read.
            if (file.Size > 500 * 1024)
            {
                ShowError("Logo jest za duże (max ~500 KB). Zmniejsz plik.");
                return;
            }

            // Egzemplarz na stronę e-paragonu jest mniejszy.
            _linkLogoBase64 = _whiteLabelAllowed ? await TryMakeLinkLogoAsync(file) : "";

            // The full-size read comes after the link copy, and both are made from the same
            // IBrowserFile.
            using var ms = new MemoryStream();
            await file.OpenReadStream(500 * 1024).CopyToAsync(ms);
            _logoBase64 = Convert.ToBase64String(ms.ToArray());
            // An empty content type from the browser falls back to image/png for the preview.
            _logoContentType = string.IsNullOrEmpty(file.ContentType) ? "image/png" : file.ContentType;
            // Drops the sample PDF built with the previous logo.
            _samplePdf = null;
        }
        catch (Exception ex)
        {
            ShowError("Nie udało się wczytać logo: " + ex.Message);
        }
    }

    /// <summary>
    /// Upper bound for the link-page logo: 90 × 1024 = 92160 bytes, used both to skip an oversized
    /// conversion and as the read limit.
    /// </summary>
    private const long LinkLogoMaxBytes = 90 * 1024;

    /// <summary>
    /// Asks the browser for a copy resized to fit 600 × 200, trying PNG first and JPEG second, and
    /// returns the first copy of at most 92160 bytes as base64. A format whose conversion throws or
    /// comes out too large is skipped; if neither fits, the empty string is returned.
    /// </summary>
    private static async Task<string> TryMakeLinkLogoAsync(IBrowserFile file)
    {
        foreach (var contentType in new[] { "image/png", "image/jpeg" })
        {
            try
            {
                // RequestImageFileAsync scales the image to fit within the given maximum width and
                // height, keeping its aspect ratio.
                var small = await file.RequestImageFileAsync(contentType, 600, 200);
                // For example, a PNG copy of 120000 bytes is skipped and the JPEG copy is tried
                // next.
                if (small.Size > LinkLogoMaxBytes) continue;
                using var ms = new MemoryStream();
                await small.OpenReadStream(LinkLogoMaxBytes).CopyToAsync(ms);
                return Convert.ToBase64String(ms.ToArray());
            }
            catch
            {
            }
        }
        // Neither format produced a small enough copy.
        return "";
    }

    /// <summary>
    /// Clears both logo copies and the preview in page state only. The removal reaches settings
    /// when Save writes an empty CompanyLogoBase64 and, with white-label, an empty link logo
    /// through its IsNullOrEmpty check.
    /// </summary>
    private void RemoveLogo()
    {
        _logoBase64 = "";
        _linkLogoBase64 = "";
        _samplePdf = null;
    }

    /// <summary>
    /// ShowError and ShowInfo set the toast text and style; the toast appears on the page's next
    /// render.
    /// </summary>
    private void ShowError(string text)
    {
        _message = text;
        _messageIsError = true;
    }

    private void ShowInfo(string text)
    {
        _message = text;
        _messageIsError = false;
    }

    /// <summary>
    /// Stores the page state. Fresh settings are fetched, pending field assignments applied and
    /// then the edited values. Only after a save reported as successful are the snapshot and
    /// pending assignments reset and the brand card sent.
    /// </summary>
    private async Task Save()
    {
        _message = null;
        _saving = true;
        // Renders now so the button shows the saving state during the awaits below.
        StateHasChanged();
        try
        {
            var settings = fiscalSettingsResolver.GetFiscalUserSettings(forceReloadFromDatabase: false);
            foreach (var assignment in _preparedFields.Values)
                OmsFieldService.Assign(settings, assignment);
            // The logo is saved whatever the license; the license card's banner says it reaches
            // receipts only with a logo or white-label package.
            settings.CompanyLogoBase64 = _logoBase64;
            // Link settings are written only with a white-label license; otherwise the stored link
            // values stay as they were.
            if (_whiteLabelAllowed)
            {
                settings.EReceiptLinkEnabled = _linkEnabled;
                settings.EReceiptLinkDelivery = _linkDelivery;
                settings.EReceiptLinkStorage = _linkStorage;
                // The link logo follows the main logo: with no main logo it is saved empty, even
                // if an older link copy is still in memory.
                settings.EReceiptLinkLogoBase64 = string.IsNullOrEmpty(_logoBase64) ? "" : _linkLogoBase64;
                // OMS-write values are written only when the application type has an order-field
                // writer.
                if (_omsSupported)
                {
                    settings.EReceiptLinkOmsWriteEnabled = _linkOmsWrite;
                    settings.EReceiptLinkOmsFieldId = _linkOmsFieldId;
                }
            }

            // Validates exactly the settings about to be saved; the result does not block the save
            // and only shapes the success message below.
            var check = EReceiptLinkConfigurationValidator.Check(settings, _knownFields);

            var save = await fiscalSettingsResolver.SaveFiscalUserSettings(settings);
            // Only Saved and SavedWithoutHistory count as success; any other result shows an
            // error, keeps the page state and skips the brand card.
            if (save != FiscalHelper.SettingsSaveResult.Saved && save != FiscalHelper.SettingsSaveResult.SavedWithoutHistory)
            {
                ShowError("Ustawienia nie zostały zapisane. Spróbuj ponownie po zakończeniu przerwy w pracy bazy.");
                return;
            }

            // The saved settings become the snapshot for the routing section, and the pending
            // assignments, now stored, are dropped.
            _receiverSettings = settings;
            _preparedFields.Clear();
            RefreshStatus();

            // Zapis personalizacji wysyła wizytówkę od razu. Bez tego zmiana logo czekałaby na pierwszy e-paragon
            // w kolejce.
            if (_whiteLabelAllowed && _linkEnabled)
            {
                // A null result, a wait for the first receipt and a dropped logo each get their
                // own message, and every branch returns before the generic success message.
                var brand = await linkService.EnsureBrandCardAsync();
                if (brand is null)
                {
                    ShowError("Zapisano. Wyglądu strony e-paragonu nie udało się teraz wysłać — program spróbuje ponownie przy następnym e-paragonie.");
                }
                else if (brand.WaitingForFirstReceipt)
                {
                    ShowInfo("Zapisano. Wygląd strony e-paragonu zostanie wysłany razem z pierwszym e-paragonem.");
                }
                else if (brand.LogoDropped)
                {
                    ShowError("Zapisano, ale logo jest za duże na stronę e-paragonu — wgraj je ponownie, program przygotuje mniejszą wersję.");
                }
                else
                {
                    // A validator warning containing 'niesprawdzone' switches to a message that
                    // names the chosen field id and points to the prepare-fields button.
                    ShowInfo(check.Warnings.Any(w => w.Contains("niesprawdzone"))
                        ? $"Zapisano. Pole na link: {_linkOmsFieldId} — kliknij Przygotuj pola, żeby sprawdzić."
                        : "Zapisano. Link do e-paragonu jest włączony.");
                }
                // Returns so the generic message below does not replace the link-specific one;
                // finally still runs.
                return;
            }

            ShowInfo("Zapisano ustawienia personalizacji.");
        }
        catch (Exception ex)
        {
            // Any exception from the steps above ends here, with its text in the toast.
            ShowError("Zapis nie powiódł się: " + ex.Message);
        }
        finally
        {
            // Runs on success, failure and early return alike, re-enabling the button and
            // rendering the outcome.
            _saving = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Builds the preview PDF synchronously. When the bundled sample is available it renders that
    /// sample's JWS with the current logo and white-label flag; when it is not available or that
    /// call throws, the generic personalization sample is used instead.
    /// </summary>
    private void ShowSample()
    {
        _message = null;
        try
        {
            // Invalid base64 throws here and reaches the outer catch; no logo gives null, which is
            // passed on to the PDF builders.
            var logo = string.IsNullOrEmpty(_logoBase64) ? null : Convert.FromBase64String(_logoBase64);
            try
            {
                _samplePdf = SampleEparagon.Available
                    ? ReceiptPdf.ConvertJWSPayloadToBase64PDF(SampleEparagon.Jws, "PRZYKLAD-001", "", logo,
                        whiteLabel: _whiteLabelAllowed)
                    : ReceiptPdf.ConvertPersonalizationSampleToBase64PDF(logo, _whiteLabelAllowed);
            }
            catch
            {
                // If this fallback throws too, the outer catch reports it and _samplePdf keeps its
                // previous value.
                _samplePdf = ReceiptPdf.ConvertPersonalizationSampleToBase64PDF(logo, _whiteLabelAllowed);
            }
        }
        catch (Exception ex)
        {
            ShowError("Nie udało się wygenerować podglądu: " + ex.Message);
        }
    }

    /// <summary>
    /// Badge CSS class: pers-badge plus pers-badge-ok when the feature is available, otherwise
    /// pers-badge-off.
    /// </summary>
    private static string BadgeClass(bool ok) => "pers-badge " + (ok ? "pers-badge-ok" : "pers-badge-off");

    /// <summary>
    /// Hand-written render tree. Each sequence number is a fixed literal, unique within the method,
    /// which Blazor's diffing relies on; new content needs new unused literals, not numbers
    /// computed at run time. Each Open call needs its matching Close, and the nesting runs: title,
    /// page wrapper, body wrapper, cards, save bar, then the toast and style block outside the
    /// wrappers.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sets the browser tab title through the PageTitle component.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Personalizacja e-paragonu - eParagon")));
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "sv sv-page pers-page");
        // Static page header; the icon refers to an SVG symbol by id.
        builder.AddMarkupContent(5, """<header class="sv-head"><div class="sv-wrap sv-head-row"><span class="sv-ph-icon" aria-hidden="true"><svg class="sv-i"><use href="#n-image"></use></svg></span><div class="sv-ph-title"><h1>Personalizacja e-paragonu</h1></div></div></header>""");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "sv-wrap sv-page-body");

        // Licencja
        builder.OpenElement(8, "div");
        // License card: explains the packages and shows one badge for each license flag.
        builder.AddAttribute(9, "class", "modern-card");
        builder.AddMarkupContent(10, """
            <div class="card-header-modern">Twoja licencja</div>
            <p style="margin-top:-.5rem; color:var(--global-palette6);">
                Personalizacja jest częścią <strong>Twojej licencji</strong> — to ten sam klucz, którym fiskalizujesz.
                Zakres zależy od wykupionego pakietu:
            </p>
            <ul style="margin:.25rem 0 1rem; padding-left:1.2rem; color:var(--global-palette3);"><li><strong>Logo firmy</strong> — Twoje logo na górze e-paragonu (logo WelviRo zostaje na dole).</li>
                <li><strong>White-label</strong> — Twoje logo na górze + usunięcie logo WelviRo z dołu.</li></ul>
            """);
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "style", "display:flex; gap:.5rem; flex-wrap:wrap;");
        builder.OpenElement(13, "span");
        builder.AddAttribute(14, "class", BadgeClass(_logoAllowed));
        builder.AddContent(15, "Logo: ");
        builder.AddContent(16, _logoAllowed ? "dostępne" : "niedostępne");
        builder.CloseElement();
        builder.OpenElement(17, "span");
        builder.AddAttribute(18, "class", BadgeClass(_whiteLabelAllowed));
        builder.AddContent(19, "White-label: ");
        builder.AddContent(20, _whiteLabelAllowed ? "dostępne" : "niedostępne");
        builder.CloseElement();
        builder.CloseElement();
        // Without the logo license the user can still upload and preview; this banner says the
        // logo will not appear on receipts yet.
        if (!_logoAllowed)
        {
            builder.AddMarkupContent(21, """
                <div class="info-banner" style="margin-top:1rem;">
                    Twój obecny pakiet nie obejmuje personalizacji. Możesz wgrać i podejrzeć logo poniżej, ale na e-paragonie
                    pojawi się dopiero po rozszerzeniu licencji o pakiet z logo lub white-label.
                </div>
                """);
        }
        builder.CloseElement();

        // Pakiety
        builder.OpenElement(22, "div");
        // Package card with two plans, at most one of them marked as current.
        builder.AddAttribute(23, "class", "modern-card");
        builder.AddMarkupContent(24, """
            <div class="card-header-modern">Pakiety personalizacji i zmiana licencji</div>
            <p style="margin-top:-.5rem; color:var(--global-palette6);">
                Personalizacja to rozszerzenie abonamentu e-paragonu — obejmuje ten sam klucz, którym fiskalizujesz.
                Wybierz pakiet i zmień typ licencji w panelu zakupowym:
            </p>
            """);
        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "pers-plans");

        // The logo plan counts as current only without white-label, so with both flags true only
        // the white-label plan is highlighted.
        var logoPlanActive = _logoAllowed && !_whiteLabelAllowed;
        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "pers-plan " + (logoPlanActive ? "pers-plan-active" : ""));
        if (logoPlanActive)
            builder.AddMarkupContent(29, """<div class="pers-plan-current">Twój pakiet</div>""");
        builder.AddMarkupContent(30, """
            <div class="pers-plan-name">Logo firmy</div>
            <div class="pers-plan-price">99 zł <span>/ mies.</span></div>
            <div class="pers-plan-quota">10 000 e-paragonów / mies.</div>
            <p class="pers-plan-desc">Twoje logo na górze e-paragonu. Logo WelviRo zostaje na dole.</p>
            """);
        builder.CloseElement();

        builder.OpenElement(31, "div");
        builder.AddAttribute(32, "class", "pers-plan " + (_whiteLabelAllowed ? "pers-plan-active" : ""));
        if (_whiteLabelAllowed)
            builder.AddMarkupContent(33, """<div class="pers-plan-current">Twój pakiet</div>""");
        builder.AddMarkupContent(34, """
            <div class="pers-plan-name">White-label</div>
            <div class="pers-plan-price">149 zł <span>/ mies.</span></div>
            <div class="pers-plan-quota">10 000 e-paragonów / mies.</div>
            <p class="pers-plan-desc">Twoje logo na górze i usunięcie logo WelviRo z dołu — pełny white-label.</p>
            """);
        builder.CloseElement();
        builder.CloseElement();

        // Button-styled link to the external purchase panel, opened in a new tab with noopener and
        // noreferrer.
        builder.AddMarkupContent(35, """
            <div class="pers-row" style="margin-top:1.25rem;"><a href="https://cart.easy.tools/customer/products" target="_blank" rel="noopener noreferrer" class="modern-btn btn-gradient-info" style="text-decoration:none;">Zmień typ licencji →</a>
                <span style="font-size:.85rem; color:var(--global-palette6);">
                    Otworzy panel zakupowy, w którym zmienisz lub rozszerzysz swój abonament.
                </span></div>
            """);
        builder.CloseElement();

        // Logo
        builder.OpenElement(36, "div");
        // Logo card: upload hints and file input on the left, sample logo and current logo preview
        // on the right.
        builder.AddAttribute(37, "class", "modern-card");
        builder.AddMarkupContent(38, """<div class="card-header-modern">Logo firmy</div>""");
        builder.OpenElement(39, "div");
        builder.AddAttribute(40, "class", "pers-logo-grid");
        builder.OpenElement(41, "div");
        builder.AddMarkupContent(42, """
            <p style="margin-top:-.25rem;">
                Format: <strong>PNG</strong> (najlepiej przezroczyste tło) lub <strong>JPG</strong>,
                orientacja pozioma, ok. <strong>600 × 200 px</strong>, do <strong>~300 KB</strong>.
                Czytelne też w skali szarości. Logo trafia na samą górę e-paragonu.
            </p>
            <div class="pers-row" style="margin-bottom:1rem;"><a href="_content/FenteBex.MAUI.Shared/img/przyklad-logo.png" download="przyklad-logo.png" class="modern-btn pers-btn-light" style="text-decoration:none;">⬇ Pobierz wzorcowe logo</a></div>
            <label style="font-size:.85rem; color:var(--global-palette6);">Wgraj swoje logo:</label>
            """);
        builder.OpenElement(43, "div");
        builder.AddAttribute(44, "style", "margin-top:.35rem;");
        builder.OpenComponent<InputFile>(45);
        // accept only filters what the file picker offers; OnLogoSelected still checks the size
        // itself.
        builder.AddComponentParameter(46, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, OnLogoSelected));
        builder.AddComponentParameter(47, "accept", "image/png,image/jpeg");
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(48, "div");
        builder.AddAttribute(49, "class", "pers-logo-preview");
        builder.AddMarkupContent(50, """
            <div class="pers-logo-caption">Wzór 600 × 200:</div>
            <img src="_content/FenteBex.MAUI.Shared/img/przyklad-logo.png" alt="Wzorcowe logo" class="pers-logo-img">
            """);
        // The user's logo and its remove button appear only while a logo is held.
        if (!string.IsNullOrEmpty(_logoBase64))
        {
            builder.AddMarkupContent(51, """<div class="pers-logo-caption" style="margin-top:.75rem;">Twoje logo:</div>""");
            builder.OpenElement(52, "img");
            // Data URI built from the remembered content type and the base64 text.
            builder.AddAttribute(53, "src", "data:" + _logoContentType + ";base64," + _logoBase64);
            builder.AddAttribute(54, "alt", "Twoje logo");
            builder.AddAttribute(55, "class", "pers-logo-img");
            builder.CloseElement();
            builder.OpenElement(56, "button");
            builder.AddAttribute(57, "class", "modern-btn pers-btn-light");
            builder.AddAttribute(58, "style", "margin-top:.5rem;");
            // Removing only clears page state; the change is stored only when Save is pressed.
            builder.AddAttribute(59, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RemoveLogo));
            builder.AddMarkupContent(60, "Usuń logo");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Podgląd
        builder.OpenElement(61, "div");
        // Preview card: the button builds the sample PDF and the iframe below shows it.
        builder.AddAttribute(62, "class", "modern-card");
        builder.AddMarkupContent(63, """<div class="card-header-modern">Podgląd</div>""");
        builder.OpenElement(64, "p");
        builder.AddAttribute(65, "style", "margin-top:-.25rem;");
        builder.AddMarkupContent(66, "Przykładowy e-paragon na <strong>prawdziwym układzie</strong> z Twoim logo");
        // The white-label note is added only with a white-label license, matching the flag passed
        // to the PDF builders.
        builder.AddContent(67, _whiteLabelAllowed ? " (white-label — bez stopki WelviRo)" : "");
        builder.AddMarkupContent(68, ".");
        builder.CloseElement();
        builder.OpenElement(69, "button");
        builder.AddAttribute(70, "class", "modern-btn btn-gradient-success");
        builder.AddAttribute(71, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowSample));
        builder.AddMarkupContent(72, "Pokaż przykładowy e-paragon");
        builder.CloseElement();
        if (_samplePdf != null)
        {
            builder.OpenElement(73, "div");
            builder.AddAttribute(74, "style", "margin-top:1rem;");
            builder.OpenElement(75, "iframe");
            // The PDF is embedded as a data URI, so the whole base64 string becomes part of the
            // rendered attribute.
            builder.AddAttribute(76, "src", "data:application/pdf;base64," + _samplePdf);
            builder.AddAttribute(77, "class", "pers-preview");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        // Link do e-paragonu
        if (_whiteLabelAllowed)
        {
            // Link card, rendered only with a white-label license; its controls edit the _link
            // fields that Save writes.
            builder.OpenElement(78, "div");
            builder.AddAttribute(79, "class", "modern-card");
            builder.AddMarkupContent(80, """
                <div class="card-header-modern">Link do e-paragonu</div>
                <p style="margin-top:-.25rem; color:var(--global-palette3);">
                    Kupujący dostaje w mailu przycisk <strong>„Zobacz e-paragon”</strong> i otworzy e-paragon w przeglądarce,
                    na stronie <strong>eparagon-link.example</strong> — z Twoim logo i nazwą firmy z e-paragonu. Może go pobrać albo
                    zapisać jako PDF, także na telefonie. E-paragon jest dostępny pod linkiem przez 3 lata.
                </p>
                <p style="color:var(--global-palette6); font-size:.9rem;">
                    E-paragon jest zaszyfrowany — otworzy go tylko ktoś, kto ma link. Działa dla e-paragonów wysyłanych mailem
                    i dla paragonów wystawianych przez inne programy (połączenie dla innych programów) — tam link dostaje
                    program, który zamówił paragon. Jeśli link się nie uda, kupujący dostanie mail jak dotąd, z plikami PDF.
                </p>
                """);

            builder.OpenElement(81, "div");
            builder.AddAttribute(82, "class", "form-grid");

            builder.OpenElement(83, "div");
            builder.AddAttribute(84, "class", "form-field");
            builder.AddMarkupContent(85, """<label class="form-label-modern">Link do e-paragonu</label>""");
            builder.OpenElement(86, "label");
            builder.AddAttribute(87, "class", "toggle-switch");
            builder.OpenElement(88, "input");
            builder.AddAttribute(89, "type", "checkbox");
            // Two-way binding written out: checked shows the value, CreateBinder writes the parsed
            // value back on change, and SetUpdatesAttributeName tells Blazor that the browser
            // updates checked itself.
            builder.AddAttribute(90, "checked", BindConverter.FormatValue(_linkEnabled));
            builder.AddAttribute(91, "onchange", EventCallback.Factory.CreateBinder(this, value => _linkEnabled = value, _linkEnabled));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(92, """<span class="toggle-slider"></span>""");
            builder.CloseElement();
            builder.OpenElement(93, "span");
            builder.AddAttribute(94, "style", "font-weight:600; margin-top:.5rem; color:" + (_linkEnabled ? "var(--global-palette1)" : "var(--global-palette6)") + ";");
            builder.AddContent(95, _linkEnabled ? "✓ Włączony" : "○ Wyłączony");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(96, "div");
            builder.AddAttribute(97, "class", "form-field");
            builder.AddMarkupContent(98, """<label class="form-label-modern">Co wysłać kupującemu</label>""");
            builder.OpenElement(99, "select");
            builder.AddAttribute(100, "class", "modern-input");
            // Delivery and storage selects are disabled while the link is off, but their values
            // are still saved.
            builder.AddAttribute(101, "disabled", !_linkEnabled);
            // Enum values are formatted and parsed through BindConverter, so each option value
            // below is an enum member.
            builder.AddAttribute(102, "value", BindConverter.FormatValue<EReceiptLinkDelivery>(_linkDelivery));
            builder.AddAttribute(103, "onchange", EventCallback.Factory.CreateBinder<EReceiptLinkDelivery>(this, value => _linkDelivery = value, _linkDelivery));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(104, "option");
            builder.AddAttribute(105, "value", EReceiptLinkDelivery.LinkAndFiles);
            builder.AddContent(106, "Link i pliki PDF (zalecane)");
            builder.CloseElement();
            builder.OpenElement(107, "option");
            builder.AddAttribute(108, "value", EReceiptLinkDelivery.LinkOnly);
            builder.AddContent(109, "Sam link");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(110, """
                <small style="color:var(--global-palette6);">
                    Mail bez załączników rzadziej trafia do spamu. Przy „Sam link” domyślna treść maila sama
                    dopasuje się do linku. Jeśli masz własną treść, sprawdź w Ustawieniach, czy nie wspomina o załącznikach.
                    Przy „Sam link”, gdy serwer chwilowo nie odpowiada, mail poczeka na link (program sam próbuje ponownie);
                    jeśli link nie powstanie w ciągu 24 godzin, kupujący dostanie mail z plikami PDF.
                </small>
                """);
            builder.CloseElement();

            builder.OpenElement(111, "div");
            builder.AddAttribute(112, "class", "form-field");
            builder.AddMarkupContent(113, """<label class="form-label-modern">Co przechowywać w programie</label>""");
            builder.OpenElement(114, "select");
            builder.AddAttribute(115, "class", "modern-input");
            builder.AddAttribute(116, "disabled", !_linkEnabled);
            builder.AddAttribute(117, "value", BindConverter.FormatValue<EReceiptLinkStorage>(_linkStorage));
            builder.AddAttribute(118, "onchange", EventCallback.Factory.CreateBinder<EReceiptLinkStorage>(this, value => _linkStorage = value, _linkStorage));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(119, "option");
            builder.AddAttribute(120, "value", EReceiptLinkStorage.ReceiptAndLink);
            builder.AddContent(121, "E-paragon (plik z drukarki) i link (zalecane)");
            builder.CloseElement();
            builder.OpenElement(122, "option");
            builder.AddAttribute(123, "value", EReceiptLinkStorage.LinkOnly);
            builder.AddContent(124, "Tylko link");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(125, """
                <small style="color:var(--global-palette6);">
                    Przy „Tylko link” program po utworzeniu linku nie trzyma kopii e-paragonu — podgląd PDF w programie
                    nie będzie dostępny. Jeśli usuniesz link albo minie 3 lata, programu nie da się już użyć do ponownego
                    wysłania pliku. Paragony wystawione przez inne programy zawsze zachowują plik.
                </small>
                """);
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(126, "<h3>Dokąd przekazywać link</h3>");
            // Routing summary built from the saved snapshot, not from unsaved edits.
            if (_receiverSettings != null)
            {
                if (_receiverSettings.ApiEnabled)
                {
                    builder.AddMarkupContent(127, "<p><strong>Do programu przez API</strong> — dla paragonów zamówionych przez API. Program zamawiający przekazuje link kupującemu.</p>");
                }
                // The mail-route text depends on the validator's reading of the snapshot: whether
                // it has a non-API source and whether mail routes are chosen.
                if (EReceiptLinkConfigurationValidator.HasNonApiSource(_receiverSettings))
                {
                    builder.OpenElement(128, "p");
                    builder.AddMarkupContent(129, "<strong>Mailem do kupującego</strong>: ");
                    builder.AddContent(130, EReceiptLinkConfigurationValidator.HasMailRoutes(_receiverSettings)
                        ? "wybrane serie lub wystawcy w Ustawieniach"
                        : "nie wybrano serii lub wystawców do wysyłki mailem");
                    builder.AddMarkupContent(131, ". ");
                    builder.AddMarkupContent(132, """<a href="/#sec-email">Ustaw mail, serie i wystawców</a>.""");
                    builder.CloseElement();
                    // Extra note for ApplicationType.Baselinker with ErpProvider None, asking for
                    // an order field for the link.
                    if (_receiverSettings.ApplicationType == ApplicationType.Baselinker && _receiverSettings.ErpProvider == ErpProviderType.None)
                    {
                        builder.AddMarkupContent(133, "<p>W Base wiadomość do kupującego wysyła Base — program nie zna jego adresu mailowego. Wybierz poniżej pole zamówienia na link i w panelu Base ustaw wysyłkę tego pola kupującemu.</p>");
                    }
                    builder.AddMarkupContent(134, "<p>Sam mail z Subiekta, nexo lub Optimy wymaga ustawień poczty i wystawców; nie wymaga połączenia ze sklepem.</p>");
                }
                // With the link on, the validator runs on every render against the current edits
                // and pending assignments; errors render as warning banners and warnings as plain
                // paragraphs.
                if (_linkEnabled)
                {
                    var check = EReceiptLinkConfigurationValidator.Check(FieldSettings(), _knownFields);
                    foreach (var error in check.Errors)
                    {
                        builder.OpenElement(135, "div");
                        builder.AddAttribute(136, "class", "warning-banner");
                        builder.AddContent(137, error);
                        builder.CloseElement();
                    }
                    foreach (var warning in check.Warnings)
                    {
                        builder.OpenElement(138, "p");
                        builder.AddContent(139, warning);
                        builder.CloseElement();
                    }
                }
            }

            // Order-field controls, shown only for supported systems.
            if (_omsSupported)
            {
                builder.OpenElement(140, "div");
                builder.AddAttribute(141, "class", "form-grid");
                builder.AddAttribute(142, "style", "margin-top:1rem;");

                builder.OpenElement(143, "div");
                builder.AddAttribute(144, "class", "form-field");
                builder.OpenElement(145, "label");
                builder.AddAttribute(146, "class", "form-label-modern");
                builder.AddMarkupContent(147, "Do pola w zamówieniu w ");
                builder.AddContent(148, _omsName);
                builder.CloseElement();
                builder.OpenElement(149, "label");
                builder.AddAttribute(150, "class", "toggle-switch");
                builder.OpenElement(151, "input");
                builder.AddAttribute(152, "type", "checkbox");
                // checked is set directly without SetUpdatesAttributeName; every change goes
                // through OnOmsWriteChanged.
                builder.AddAttribute(153, "checked", _linkOmsWrite);
                builder.AddAttribute(154, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnOmsWriteChanged));
                builder.AddAttribute(155, "disabled", !_linkEnabled);
                builder.CloseElement();
                builder.AddMarkupContent(156, """<span class="toggle-slider"></span>""");
                builder.CloseElement();
                builder.OpenElement(157, "span");
                // The colour marks the state active only when both OMS write and the link are on,
                // while the text follows OMS write alone.
                builder.AddAttribute(158, "style", "font-weight:600; margin-top:.5rem; color:" + (_linkOmsWrite && _linkEnabled ? "var(--global-palette1)" : "var(--global-palette6)") + ";");
                builder.AddContent(159, _linkOmsWrite ? "✓ Włączone" : "○ Wyłączone");
                builder.CloseElement();
                builder.AddMarkupContent(160, """
                    <small style="color:var(--global-palette6);">
                        Gdy link powstanie, program sam wpisze go do wybranego pola zamówienia — także dla zamówień,
                        których e-paragon idzie do sklepu, a nie mailem. Jeśli w polu jest już coś innego, program tego
                        nie nadpisze.
                    </small>
                    """);
                builder.CloseElement();

                builder.OpenElement(161, "div");
                builder.AddAttribute(162, "class", "form-field");
                builder.OpenElement(163, "label");
                builder.AddAttribute(164, "class", "form-label-modern");
                builder.AddMarkupContent(165, "Pole w zamówieniu ");
                // The current field id appears as a badge only when one is chosen.
                if (_linkOmsFieldId > 0)
                {
                    builder.OpenElement(166, "span");
                    builder.AddAttribute(167, "class", "label-badge");
                    builder.AddContent(168, _linkOmsFieldId);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.OpenComponent<OmsFieldSelect>(169);
                // _omsFields is passed as it stands, null before any list is loaded; the select is
                // disabled unless both the link and OMS write are on.
                builder.AddComponentParameter(170, "Fields", _omsFields);
                builder.AddComponentParameter(171, "Disabled", !_linkEnabled || !_linkOmsWrite);
                builder.AddComponentParameter(172, "Value", _linkOmsFieldId);
                // The chosen id stays in page state until Save.
                builder.AddComponentParameter(173, "ValueChanged", EventCallback.Factory.Create<int>(this, value => _linkOmsFieldId = value));
                builder.CloseComponent();
                // The loading note takes priority over an error, and the hint shows only when
                // neither applies.
                if (_omsFieldsLoading)
                {
                    builder.OpenElement(174, "small");
                    builder.AddAttribute(175, "style", "color:var(--global-palette6);");
                    builder.AddMarkupContent(176, "Pobieram listę pól z ");
                    builder.AddContent(177, _omsName);
                    builder.AddMarkupContent(178, "…");
                    builder.CloseElement();
                }
                else if (_omsFieldsError != null)
                {
                    builder.OpenElement(179, "div");
                    builder.AddAttribute(180, "class", "warning-banner");
                    builder.AddAttribute(181, "style", "margin-top:.5rem;");
                    builder.AddContent(182, _omsFieldsError);
                    builder.OpenElement(183, "button");
                    builder.AddAttribute(184, "type", "button");
                    builder.AddAttribute(185, "class", "modern-btn pers-btn-light");
                    builder.AddAttribute(186, "style", "margin-left:.5rem;");
                    // Retry calls the same loader, which clears the error before fetching.
                    builder.AddAttribute(187, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadOmsFieldsAsync));
                    builder.AddMarkupContent(188, "Spróbuj ponownie");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else
                {
                    builder.AddMarkupContent(189, """
                        <small style="color:var(--global-palette6);">
                            Wybierz pole tekstowe, którego nie używasz do niczego innego — najlepiej nowe, np. „Link do e-paragonu”.
                            Nie wybieraj pól, do których program wgrywa pliki e-paragonu.
                        </small>
                        """);
                }
                builder.CloseElement();
                builder.CloseElement();
            }

            // The button toggles the field-preparation component, which receives settings built
            // from the current edits and reports back through OnFieldsPrepared.
            if (_omsSupported)
            {
                builder.OpenElement(190, "button");
                builder.AddAttribute(191, "type", "button");
                builder.AddAttribute(192, "class", "modern-btn btn-gradient-primary");
                builder.AddAttribute(193, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _showFields = !_showFields));
                builder.AddContent(194, "Przygotuj pola e-paragonu");
                builder.CloseElement();
                if (_showFields)
                {
                    builder.OpenComponent<OmsEReceiptFields>(195);
                    // FieldSettings runs on every render while the component is shown, so it is
                    // handed the current edits each time.
                    builder.AddComponentParameter(196, "Settings", FieldSettings());
                    builder.AddComponentParameter(197, "Prepared", EventCallback.Factory.Create<OmsFieldPreparation>(this, OnFieldsPrepared));
                    builder.CloseComponent();
                }
            }

            if (_linkEnabled)
            {
                // Static sample of the button the buyer sees in the email.
                builder.AddMarkupContent(198, """
                    <div class="pers-link-preview"><div class="pers-logo-caption">Tak kupujący zobaczy przycisk w mailu:</div>
                        <span class="pers-link-btn">Zobacz e-paragon</span>
                        <div class="pers-link-sample">https://eparagon-link.example/13…</div></div>
                    """);
                // With no logo, a note says the page will show only the company name. The warning
                // below needs both a missing link copy and a main logo whose base64 is over 120000
                // characters, about 120000 × 3 / 4 = 90000 bytes, close to the 92160-byte link
                // limit.
                if (string.IsNullOrEmpty(_logoBase64))
                {
                    builder.AddMarkupContent(199, """<div class="info-banner" style="margin-top:1rem;">Bez logo strona e-paragonu pokaże samą nazwę firmy.</div>""");
                }
                else if (string.IsNullOrEmpty(_linkLogoBase64) && _logoBase64.Length > 120000)
                {
                    builder.AddMarkupContent(200, """
                        <div class="warning-banner" style="margin-top:1rem;">
                            Logo jest za duże na stronę e-paragonu. Wgraj je ponownie powyżej — program sam przygotuje mniejszą wersję.
                        </div>
                        """);
                }
            }
            builder.CloseElement();
        }

        // Zapis
        builder.OpenElement(201, "div");
        // Sticky save bar; the button is disabled while a save runs.
        builder.AddAttribute(202, "class", "modern-card pers-save-bar");
        builder.OpenElement(203, "button");
        builder.AddAttribute(204, "class", "modern-btn btn-gradient-success");
        builder.AddAttribute(205, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
        builder.AddAttribute(206, "disabled", _saving);
        builder.AddContent(207, _saving ? "Zapisuję…" : "Zapisz personalizację");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        // Toast rendered outside the page wrappers; its close button only clears the message.
        if (_message != null)
        {
            builder.OpenElement(208, "div");
            builder.AddAttribute(209, "class", "toast-notification " + (_messageIsError ? "toast-error" : "toast-success"));
            builder.OpenElement(210, "div");
            builder.AddAttribute(211, "class", "toast-content");
            builder.OpenElement(212, "span");
            builder.AddContent(213, _message);
            builder.CloseElement();
            builder.OpenElement(214, "button");
            builder.AddAttribute(215, "type", "button");
            builder.AddAttribute(216, "class", "toast-close-btn");
            builder.AddAttribute(217, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _message = null));
            builder.AddMarkupContent(218, "×");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Inline styles for the pers- classes used above; the plan grid and the logo grid collapse
        // to one column at widths of 760px or less.
        builder.AddMarkupContent(219, """
            <style>
                .pers-row { display:flex; gap:.6rem; flex-wrap:wrap; align-items:center; }

                .pers-badge { padding:.3rem .8rem; border-radius:999px; font-size:.85rem; font-weight:600; }
                .pers-badge-ok { background:rgba(0,146,68,.12); color:var(--global-palette1); }
                .pers-badge-off { background:#f1f5f9; color:var(--global-palette6); }

                .pers-btn-light { background:#eef2f5; color:var(--global-palette3); }
                .pers-btn-light:hover { background:#e2e8f0; }

                .pers-plans { display:grid; grid-template-columns:1fr 1fr; gap:1rem; }
                .pers-plan { position:relative; background:#f8fafc; border:1px solid #e2e8f0; border-radius:12px; padding:1.1rem 1.2rem; }
                .pers-plan-active { border-color:var(--global-palette1); box-shadow:0 0 0 1px var(--global-palette1) inset; background:rgba(0,146,68,.05); }
                .pers-plan-current { position:absolute; top:-.6rem; right:.9rem; background:var(--global-palette1); color:#fff; font-size:.7rem; font-weight:700; text-transform:uppercase; letter-spacing:.5px; padding:.2rem .6rem; border-radius:999px; }
                .pers-plan-name { font-weight:700; color:var(--global-palette3); font-size:1.05rem; }
                .pers-plan-price { font-size:1.6rem; font-weight:700; color:var(--global-palette1); margin:.35rem 0 .1rem; }
                .pers-plan-price span { font-size:.85rem; font-weight:600; color:var(--global-palette6); }
                .pers-plan-quota { font-size:.85rem; color:var(--global-palette6); }
                .pers-plan-desc { margin:.6rem 0 0; font-size:.9rem; color:var(--global-palette3); }
                @media (max-width:760px) { .pers-plans { grid-template-columns:1fr; } }

                .pers-logo-grid { display:grid; grid-template-columns:1fr 280px; gap:1.5rem; align-items:start; }
                .pers-logo-preview { background:#f8fafc; border:1px solid #e2e8f0; border-radius:10px; padding:1rem; text-align:center; }
                .pers-logo-caption { font-size:.75rem; color:var(--global-palette6); text-transform:uppercase; letter-spacing:.5px; margin-bottom:.4rem; }
                .pers-logo-img { max-width:100%; max-height:80px; background:#fff; border:1px solid #e2e8f0; border-radius:6px; padding:6px; }
                @media (max-width:760px) { .pers-logo-grid { grid-template-columns:1fr; } }

                .pers-preview { width:100%; height:680px; border:1px solid #cbd5e1; border-radius:10px; background:#525659; }

                .pers-link-preview { margin-top:1.25rem; background:#f8fafc; border:1px dashed #cbd5e1; border-radius:10px; padding:1rem 1.25rem; }
                .pers-link-btn { display:inline-block; margin:.35rem 0 .5rem; padding:.7rem 1.4rem; background:var(--global-palette1); color:#fff; border-radius:6px; font-weight:700; }
                .pers-link-sample { font-size:.8rem; color:var(--global-palette6); font-family:Consolas, monospace; }

                .pers-save-bar { display:flex; gap:1rem; align-items:center; flex-wrap:wrap; position:sticky; bottom:1rem; box-shadow:0 -2px 16px rgba(0,0,0,.10); border-left:4px solid var(--global-palette1); }
            </style>
            """);
    }
}
