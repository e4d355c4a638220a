/*
 * Renders the per-device register settings form straight into the render tree and saves each
 * change as soon as it is made. Settings are read once after the first render and kept in _s. They
 * are replaced whenever the settings service raises Changed, and until that first read finishes
 * the run-as-register switch stays disabled. Every switch or choice button builds a modified copy
 * of _s and hands it to SaveAsync, which stores it, adopts it only on success and reports the
 * outcome in a closable toast. Turning run-as-register on first needs approval, and a refusal
 * resets the switch by re-keying its input.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using FenteBex.MAUI.Shared.Components.KasaManager;
using FenteBex.MAUI.Shared.Services;
using FenteBex.MAUI.Shared.Services.Device;

namespace FenteBex.MAUI.Shared.Components.KasaDevice;

public class KasaDeviceSettingsSection : ComponentBase, IDisposable
{
    [Inject] private ILogger<KasaDeviceSettingsSection> Log { get; set; } = null!;
    [Inject] private IFormFactor FormFactor { get; set; } = null!;
    /// <summary>
    /// Asked for consent only when run-as-register is being switched on, never when switching it
    /// off.
    /// </summary>
    [Inject] private IKasaEnableApproval Approval { get; set; } = null!;
    [Inject] private IKioskMode Kiosk { get; set; } = null!;
    /// <summary>
    /// Read once after the first render and written on every change; its Changed event pushes
    /// settings saved elsewhere into this form.
    /// </summary>
    [Inject] private IPosDeviceSettings Device { get; set; } = null!;

    /// <summary>
    /// Value and caption pairs for the theme buttons; the array order is the order the buttons
    /// appear in.
    /// </summary>
    private static readonly (PosTheme Value, string Label)[] Themes =
    {
        (PosTheme.Light, "Jasny"), (PosTheme.Dark, "Ciemny"), (PosTheme.Auto, "Automatycznie"),
    };

    /// <summary>
    /// Same layout for tile size: three sizes, rendered left to right in this order.
    /// </summary>
    private static readonly (PosTileSize Value, string Label)[] Tiles =
    {
        (PosTileSize.S, "Małe"), (PosTileSize.M, "Średnie"), (PosTileSize.L, "Duże"),
    };

    /// <summary>
    /// Holds default values until the first read; it is only ever replaced by a whole new object
    /// built with with, never edited in place.
    /// </summary>
    private PosDeviceSettings _s = new();
    /// Pierwszy odczyt ustawień — dopiero wtedy przełączniki są już nasze, nie domyślne.
    private bool _loaded;
    /// Trwa zapis — przełączniki nie reagują na kolejny dotyk.
    private bool _busy;
    /// <summary>
    /// Null or empty hides the toast; otherwise it stays until closed or replaced by the next save
    /// result.
    /// </summary>
    private string? _toast;
    private bool _toastError;
    /// <summary>
    /// Key of the run-as-register checkbox; bumping it makes Blazor drop and recreate that input
    /// element.
    /// </summary>
    private int _rev;

    /// Tylko w przeglądarce — w natywnej apce podawanie adresu kasy nie ma sensu.
    private bool IsBrowser => FormFactor.GetApplicationMode() == "Web";

    /// „Tym urządzeniu” już samo mówi, którego — „(w tej przeglądarce)” tylko w przeglądarce.
    private string DeviceName => IsBrowser ? "tym urządzeniu (w tej przeglądarce)" : "tym urządzeniu";

    /// <summary>
    /// Each section gets its own region, so helpers can number from zero without clashes. The kiosk
    /// fields and the toast can then appear or vanish without shifting the diff of their
    /// neighbours.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "form-grid kasa-device");
        builder.AddAttribute(2, "style", "margin-top: 1rem;");

        builder.OpenRegion(3);
        BuildRunAsKasa(builder);
        builder.CloseRegion();

        // Screen and pinning options are hidden, not just disabled, while the device does not run
        // as a register.
        if (_s.RunAsKasa)
        {
            builder.OpenRegion(4);
            BuildKioskFields(builder);
            builder.CloseRegion();
        }

        builder.OpenRegion(5);
        // The pick lambda reads _s at click time, so it copies the latest settings; for example,
        // with Dark current, a click on Jasny saves a copy with Theme = Light.
        BuildChoice(builder, "kasa-theme-label", "Wygląd kasy", Themes, _s.Theme, v => _s with { Theme = v });
        builder.CloseRegion();

        builder.OpenRegion(6);
        BuildChoice(builder, "kasa-tile-label", "Wielkość kafelków", Tiles, _s.TileSize, v => _s with { TileSize = v });
        builder.CloseRegion();

        builder.OpenRegion(7);
        // A checkbox change event carries a bool, hence the cast; only this flag differs in the
        // saved copy.
        BuildSwitchField(builder, "kasa-scan-sound", "Dźwięk po zeskanowaniu aparatem", _s.ScanSound,
            e => SaveAsync(_s with { ScanSound = (bool)e.Value! }));
        builder.CloseRegion();

        builder.OpenRegion(8);
        BuildSwitchField(builder, "kasa-scan-continuous", "Skanuj aparatem seriami", _s.ContinuousScan,
            e => SaveAsync(_s with { ContinuousScan = (bool)e.Value! }),
            Hint("Aparat zostaje włączony po odczycie — kolejne towary skanujesz bez dotykania ekranu."));
        builder.CloseRegion();

        builder.CloseElement();

        if (!string.IsNullOrEmpty(_toast))
        {
            builder.OpenRegion(9);
            BuildToast(builder);
            builder.CloseRegion();
        }
    }

    private void BuildRunAsKasa(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "form-field");
        builder.AddAttribute(2, "style", "grid-column: 1 / -1;");

        builder.OpenElement(3, "label");
        builder.AddAttribute(4, "class", "form-label-modern");
        builder.AddAttribute(5, "for", "kasa-run-as");
        builder.AddContent(6, "Uruchamiaj jako kasę na " + DeviceName);
        builder.CloseElement();

        // Disabled until the first read ends and while saving or awaiting approval; _rev as key
        // lets a refusal reset the checkbox.
        BuildSwitch(builder, 7, "kasa-run-as", _s.RunAsKasa, !_loaded || _busy, ToggleRunAsKasa, _rev);

        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "id", "kasa-run-as-status");
        builder.AddAttribute(10, "style",
            $"font-weight: 600; color: {(_s.RunAsKasa ? "var(--global-palette1)" : "var(--global-palette6)")}; margin-top: 0.5rem;");
        // The status follows _s, so it only flips after a save succeeds.
        builder.AddContent(11, _s.RunAsKasa ? "✓ Program otwiera się od razu w kasie" : "○ Program otwiera się na stronie głównej");
        builder.CloseElement();

        builder.OpenElement(12, "small");
        builder.AddAttribute(13, "style", "color: var(--global-palette6); margin-top: 0.5rem;");
        builder.AddContent(14,
            $"Dla tabletu albo komputera przy ladzie. Ustawienie dotyczy tylko {DeviceName} — na innych urządzeniach program działa jak dotąd.");
        // Appended as markup to the same small element so the strong tag renders, and only when
        // IsBrowser holds.
        if (IsBrowser)
        {
            builder.AddMarkupContent(15,
                " Zakładka z adresem kasy kończącym się na <strong>kasa?kiosk=1</strong> włącza to samo na tablecie.");
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Keep-screen-on is always offered; the pin switch and its help appear only when Kiosk reports
    /// pinning support.
    /// </summary>
    private void BuildKioskFields(RenderTreeBuilder builder)
    {
        BuildSwitchField(builder, "kasa-keep-on", "Nie wygaszaj ekranu w kasie", _s.KeepScreenOn,
            e => SaveAsync(_s with { KeepScreenOn = (bool)e.Value! }));

        if (!Kiosk.SupportsPinning) return;

        // Help under the pin switch: the hint text, then a button that calls
        // Kiosk.OpenPinningSettings.
        RenderFragment pinningHelp = b =>
        {
            b.AddContent(0, Hint("Kasjer nie wyjdzie z programu przyciskiem „Wstecz” ani „Ekran główny”. Telefon zapyta o zgodę. " +
                                 "Odpięcie: przytrzymaj jednocześnie „Wstecz” i „Ostatnie aplikacje”."));
            b.OpenElement(1, "button");
            b.AddAttribute(2, "type", "button");
            b.AddAttribute(3, "class", "modern-btn btn-gradient-secondary");
            b.AddAttribute(4, "style", "align-self: flex-start; margin-top: 0.5rem;");
            b.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Kiosk.OpenPinningSettings));
            b.AddContent(6, "Włącz przypinanie w ustawieniach telefonu");
            b.CloseElement();
        };

        BuildSwitchField(builder, "kasa-pin", "Przypnij kasę", _s.PinApp,
            e => SaveAsync(_s with { PinApp = (bool)e.Value! }), pinningHelp);
    }

    /// <summary>
    /// The switch here is disabled only while _busy, and after, when null, renders nothing.
    /// </summary>
    private void BuildSwitchField(RenderTreeBuilder builder, string id, string caption, bool on,
        Func<ChangeEventArgs, Task> onChange, RenderFragment? after = null)
    {
        builder.OpenRegion(0);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "form-field");

        builder.OpenElement(2, "label");
        builder.AddAttribute(3, "class", "form-label-modern");
        builder.AddAttribute(4, "for", id);
        builder.AddContent(5, caption);
        builder.CloseElement();

        BuildSwitch(builder, 6, id, on, _busy, onChange);

        builder.AddContent(7, after);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The label wraps the checkbox and slider span, so a tap anywhere on it toggles the input; a
    /// key is set only when one is given.
    /// </summary>
    private void BuildSwitch(RenderTreeBuilder builder, int sequence, string id, bool on, bool disabled,
        Func<ChangeEventArgs, Task> onChange, object? key = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "class", "toggle-switch");

        builder.OpenElement(2, "input");
        builder.AddAttribute(3, "id", id);
        builder.AddAttribute(4, "type", "checkbox");
        // The browser flips the DOM checkbox on tap by itself; if _s keeps the old value the diff
        // sees no change, which is why a refusal re-keys instead.
        builder.AddAttribute(5, "checked", on);
        builder.AddAttribute(6, "disabled", disabled);
        builder.AddAttribute(7, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, onChange));
        if (key is not null) builder.SetKey(key);
        builder.CloseElement();

        builder.AddMarkupContent(8, "<span class=\"toggle-slider\"></span>");
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Buttons form an ARIA radiogroup labelled by the caption span; the one equal to current under
    /// EqualityComparer&lt;T&gt;.Default is marked checked. Clicking any button, even the selected
    /// one, saves pick(value), and all are locked while _busy.
    /// </summary>
    private void BuildChoice<T>(RenderTreeBuilder builder, string labelId, string caption,
        (T Value, string Label)[] items, T current, Func<T, PosDeviceSettings> pick)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "form-field");
        builder.AddAttribute(2, "style", "grid-column: 1 / -1;");

        builder.OpenElement(3, "span");
        builder.AddAttribute(4, "class", "form-label-modern");
        builder.AddAttribute(5, "id", labelId);
        builder.AddContent(6, caption);
        builder.CloseElement();

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "role", "radiogroup");
        builder.AddAttribute(9, "aria-labelledby", labelId);
        builder.AddAttribute(10, "style", "display: flex; flex-wrap: wrap; gap: 0.5rem;");
        foreach (var (value, label) in items)
        {
            var selected = EqualityComparer<T>.Default.Equals(current, value);
            builder.OpenElement(11, "button");
            builder.AddAttribute(12, "type", "button");
            builder.AddAttribute(13, "role", "radio");
            builder.AddAttribute(14, "aria-checked", selected ? "true" : "false");
            builder.AddAttribute(15, "disabled", _busy);
            builder.AddAttribute(16, "class", "modern-btn " + (selected ? "btn-gradient-success" : "btn-gradient-secondary"));
            builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SaveAsync(pick(value))));
            builder.AddContent(18, label);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Closing only clears _toast; the event callback re-renders and the toast block drops out.
    /// </summary>
    private void BuildToast(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "toast-notification " + (_toastError ? "toast-error" : "toast-success"));
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "toast-content");

        builder.OpenElement(4, "span");
        builder.AddContent(5, _toast);
        builder.CloseElement();

        builder.OpenElement(6, "button");
        builder.AddAttribute(7, "type", "button");
        builder.AddAttribute(8, "class", "toast-close-btn");
        builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _toast = null; }));
        builder.AddContent(10, "×");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Shared by field after-content and the pinning help.
    /// </summary>
    private static RenderFragment Hint(string text) => b =>
    {
        b.OpenElement(0, "small");
        b.AddAttribute(1, "style", "color: var(--global-palette6); margin-top: 0.5rem;");
        b.AddContent(2, text);
        b.CloseElement();
    };

    /// <summary>
    /// The first render shows defaults with the run-as switch disabled. Subscribing waits until the
    /// read is done, and StateHasChanged is needed because an after-render step does not render
    /// again by itself.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool first)
    {
        if (!first) return;
        _s = await Device.GetAsync();
        _loaded = true;
        Device.Changed += OnChanged;
        StateHasChanged();
    }

    /// <summary>
    /// InvokeAsync moves the update onto the renderer's context in case Changed fires outside it.
    /// </summary>
    private void OnChanged(object? sender, PosDeviceSettings s) => InvokeAsync(() => { _s = s; StateHasChanged(); });

    /// Odmowa wraca do wyświetlanej wartości przez remount, nie przez zapis — ten jest właśnie zakazany.
    private async Task ToggleRunAsKasa(ChangeEventArgs e)
    {
        // Only a boxed true counts as on; anything else, including null, means off.
        var on = e.Value is true;
        if (on)
        {
            // Locks the form while approval is pending; the finally clears it before SaveAsync
            // sets it again.
            _busy = true;
            try
            {
                if (!await Approval.RequestEnableKioskAsync())
                {
                    // Example: _rev goes from 0 to 1, the checkbox is recreated unchecked, and _s
                    // is left as it was.
                    _rev++;
                    return;
                }
            }
            finally { _busy = false; }
        }
        await SaveAsync(_s with { RunAsKasa = on });
    }

    /// <summary>
    /// next goes into _s only after the service accepts it, so a failure keeps the old values on
    /// screen. Any exception is logged and shown in an error toast instead of propagating, and the
    /// awaiting event callback re-renders with _busy set and again when done.
    /// </summary>
    private async Task SaveAsync(PosDeviceSettings next)
    {
        _busy = true;
        try
        {
            await Device.SaveAsync(next);
            _s = next;
            _toastError = false;
            _toast = "Zapisano ustawienia kasy na tym urządzeniu.";
        }
        catch (Exception ex)
        {
            Log.LogWarning(ex, "Zapis ustawień kasy tego urządzenia nie powiódł się");
            _toastError = true;
            _toast = "Nie udało się zapisać ustawień kasy: " + ex.Message;
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// Stops the service calling into a removed component.
    /// </summary>
    public void Dispose() => Device.Changed -= OnChanged;
}
