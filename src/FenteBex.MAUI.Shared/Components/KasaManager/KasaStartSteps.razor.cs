/*
 * Shows a three-step start guide for the till: add products, check the printer, set a manager PIN.
 * After the first render it reads the device settings, the product count and the manager-PIN flag,
 * then marks itself loaded and re-renders; until then only an empty host div is emitted. The
 * printer step counts as done only while the stored check matches a key built from the current
 * connection settings. Both button handlers write their outcome through SaveAsync, and disposal
 * cancels the shared token.
 */
using FenteBex.MAUI.Shared.FiscalHelper;
using FenteBex.MAUI.Shared.Services;
using FenteBex.MAUI.Shared.Services.Device;
using FenteBex.MAUI.Shared.Services.Pos;
using FenteBex.Printers.Diagnostics;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace FenteBex.MAUI.Shared.Components.KasaManager;

public class KasaStartSteps : ComponentBase, IAsyncDisposable
{
    [Inject] private ILogger<KasaStartSteps> Log { get; set; } = default!;
    [Inject] private FiscalSettingsResolver SettingsResolver { get; set; } = default!;
    [Inject] private PrinterCheckService PrinterCheck { get; set; } = default!;
    [Inject] private IPosDeviceSettings Device { get; set; } = default!;
    [Inject] private PosUserService Users { get; set; } = default!;
    [Inject] private PosCatalogService Catalog { get; set; } = default!;

    /// <summary>
    /// One token source is shared by every async call; DisposeAsync cancels it, and the catch
    /// filters treat an OperationCanceledException as expected only when this source was the one
    /// cancelled.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Starts as default settings and is replaced by the loaded value, then by each value SaveAsync
    /// stores; rendering reads StartGuideHidden, PrinterCheckedAt and CheckedPrinter from it.
    /// </summary>
    private PosDeviceSettings _device = new();
    private int _products;
    private bool _managerPin;
    /// <summary>
    /// _busy is true only while CheckAsync runs and disables both buttons; HideAsync does not set
    /// it.
    /// </summary>
    private bool _loaded, _busy;
    private string? _message;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals that Blazor uses to diff the tree; each must stay
        // unique and must not be computed, or the renderer can match the wrong elements between
        // renders.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", "kasa-start-host");
        // A null value drops the attribute, so data-ready appears only after OnAfterRenderAsync
        // has loaded everything.
        builder.AddAttribute(2, "data-ready", _loaded ? "1" : null);
        // The guide disappears once it is hidden or all three steps are done; if loading failed,
        // _loaded stays false and only the host div is shown.
        if (_loaded && !_device.StartGuideHidden && Completed < 3)
        {
            builder.OpenElement(3, "section");
            builder.AddAttribute(4, "class", "modern-card km-start");
            builder.AddAttribute(5, "id", "kasa-start-steps");
            builder.AddAttribute(6, "aria-labelledby", "kasa-start-title");

            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "km-start-head");
            builder.OpenElement(9, "div");
            builder.AddMarkupContent(10, "<h2 id=\"kasa-start-title\">Zacznij w 3 krokach</h2>");
            builder.OpenElement(11, "p");
            builder.AddContent(12, Completed);
            builder.AddContent(13, " z 3 gotowe");
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(14, "button");
            builder.AddAttribute(15, "type", "button");
            builder.AddAttribute(16, "class", "modern-btn btn-gradient-secondary");
            builder.AddAttribute(17, "disabled", _busy);
            builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HideAsync));
            builder.AddContent(19, "Ukryj");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(20, "ol");
            builder.AddAttribute(21, "class", "km-start-list");

            builder.OpenElement(22, "li");
            builder.OpenElement(23, "span");
            builder.AddAttribute(24, "class", "km-start-mark");
            builder.AddContent(25, _products > 0 ? "✓" : "1");
            builder.CloseElement();
            builder.OpenElement(26, "div");
            builder.AddMarkupContent(27, "<strong>Dodaj towary</strong>");
            builder.OpenElement(28, "p");
            builder.AddContent(29, _products > 0 ? $"Aktywne towary: {_products}." : "Dodaj pierwszy towar lub wgraj listę z pliku.");
            builder.CloseElement();
            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "km-start-actions");
            builder.OpenElement(32, "a");
            builder.AddAttribute(33, "class", "modern-btn btn-gradient-success");
            builder.AddAttribute(34, "href", "kasa/kierownik/towary");
            builder.AddContent(35, "Dodaj towar");
            builder.CloseElement();
            builder.OpenElement(36, "a");
            builder.AddAttribute(37, "class", "modern-btn btn-gradient-primary");
            builder.AddAttribute(38, "href", "kasa/kierownik/import");
            builder.AddContent(39, "Importuj z Excela");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(40, "li");
            builder.OpenElement(41, "span");
            builder.AddAttribute(42, "class", "km-start-mark");
            builder.AddContent(43, PrinterReady ? "✓" : "2");
            builder.CloseElement();
            builder.OpenElement(44, "div");
            builder.AddMarkupContent(45, "<strong>Sprawdź drukarkę</strong>");
            builder.OpenElement(46, "p");
            builder.AddContent(47, PrinterReady ? $"Sprawdzona {_device.PrinterCheckedAt:g}." : "Sprawdzimy połączenie i gotowość. Bez drukowania.");
            builder.CloseElement();
            builder.OpenElement(48, "button");
            builder.AddAttribute(49, "type", "button");
            builder.AddAttribute(50, "class", "modern-btn btn-gradient-info");
            builder.AddAttribute(51, "id", "kasa-start-printer");
            builder.AddAttribute(52, "disabled", _busy);
            builder.AddAttribute(53, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CheckAsync));
            builder.AddContent(54, _busy ? "Sprawdzam…" : "Sprawdź drukarkę");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(55, "li");
            builder.OpenElement(56, "span");
            builder.AddAttribute(57, "class", "km-start-mark");
            builder.AddContent(58, _managerPin ? "✓" : "3");
            builder.CloseElement();
            builder.OpenElement(59, "div");
            builder.AddMarkupContent(60, "<strong>Ustaw PIN kierownika</strong>");
            builder.OpenElement(61, "p");
            builder.AddContent(62, _managerPin ? "Aktywny kierownik ma już PIN." : "PIN chroni ustawienia kasy.");
            builder.CloseElement();
            builder.OpenElement(63, "a");
            builder.AddAttribute(64, "class", "modern-btn btn-gradient-primary");
            builder.AddAttribute(65, "href", "kasa/kierownik/kasjerzy");
            builder.AddContent(66, "Kierownik i kasjerzy");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();

            if (_message != null)
            {
                builder.OpenElement(67, "p");
                builder.AddAttribute(68, "class", "km-start-result");
                builder.AddAttribute(69, "role", "status");
                builder.AddContent(70, _message);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Loading runs once, after the first render, so the page appears without waiting for the
        // three reads.
        if (!firstRender) return;
        try
        {
            _device = await Device.GetAsync(_cts.Token);
            // The count includes archived products (includeArchived: true), so step 1 counts as done
            // even when every product is deactivated.
            _products = (await Catalog.ListAsync(includeArchived: true, _cts.Token)).Count;
            _managerPin = await Users.HasManagerPinAsync(_cts.Token);
            if (_cts.IsCancellationRequested) return;
            _loaded = true;
            // Needed because OnAfterRenderAsync, unlike an event handler, does not trigger a
            // re-render by itself.
            StateHasChanged();
        }
        catch (OperationCanceledException) when (_cts.IsCancellationRequested) { }
        catch (Exception ex) { Log.LogWarning(ex, "Kasa|Nie udało się wczytać kroków startowych"); }
    }

    private async Task HideAsync()
    {
        // Reads fresh settings instead of copying _device, so fields changed elsewhere since
        // loading are kept; the with expression copies them with only StartGuideHidden set. The
        // event callback re-renders after the save, and the set flag makes the guide vanish.
        try { await SaveAsync(await Device.GetAsync(_cts.Token) with { StartGuideHidden = true }); }
        catch (OperationCanceledException) when (_cts.IsCancellationRequested) { }
        catch (Exception ex)
        {
            Log.LogWarning(ex, "Kasa|Nie udało się ukryć kroków startowych");
            _message = "Nie udało się zapamiętać ukrycia. Spróbuj ponownie.";
        }
    }

    private async Task SaveAsync(PosDeviceSettings value)
    {
        // _device is replaced only after the save succeeds; on failure the caller's catch runs and
        // the shown state stays as before.
        await Device.SaveAsync(value, _cts.Token);
        _device = value;
    }

    private async Task CheckAsync()
    {
        // Set before the first await; Blazor re-renders when the handler yields, so the button
        // shows its busy text and both buttons stay disabled during the check.
        _busy = true; _message = null;
        // Taken before the check runs, so the saved key describes the settings the check actually
        // used.
        var key = PrinterKey;
        try
        {
            var run = await PrinterCheck.RunAsync(SettingsResolver.GetFiscalUserSettings(false), null, _cts.Token);
            // Ready needs a responding device, at least one result, and no result of severity
            // Error or Warning; an empty result list counts as not ready.
            var ready = run.Snapshot.Responded
                && run.Results.Count > 0
                && run.Results.All(r => r.Severity is not (CheckSeverity.Error or CheckSeverity.Warning));
            // A failed check stores nulls, which clears an earlier success, so step 2 goes back to
            // undone.
            var value = await Device.GetAsync(_cts.Token) with
            {
                PrinterCheckedAt = ready ? run.At : null,
                CheckedPrinter = ready ? key : null
            };
            await SaveAsync(value);
            // Quotes the first Error or Warning result; if there is none, for example when the
            // device did not respond, a generic hint follows.
            _message = ready
                ? "Drukarka jest gotowa. Niczego nie wydrukowano."
                : "Drukarka wymaga uwagi. "
                  + (run.Results.FirstOrDefault(r => r.Severity is CheckSeverity.Error or CheckSeverity.Warning)?.Message
                     ?? "Sprawdź połączenie i ustawienia drukarki.");
        }
        catch (OperationCanceledException) when (_cts.IsCancellationRequested) { }
        catch (Exception ex)
        {
            Log.LogWarning(ex, "Kasa|Sprawdzenie drukarki nie powiodło się");
            _message = "Nie udało się sprawdzić drukarki. Sprawdź połączenie i spróbuj ponownie.";
        }
        finally { _busy = false; }
    }

    private string PrinterKey
    {
        get
        {
            // Serialises only the connection fields, so changing any of them, say IpPort from 5000
            // to 5001, yields a different key and PrinterReady turns false until a new check.
            var s = SettingsResolver.GetFiscalUserSettings(false).PrinterConnectionDetails;
            return JsonSerializer.Serialize(new
            {
                s.PrinterProtocol,
                s.ConnectionType,
                s.IpAddress,
                s.IpPort,
                s.SerialPort,
                s.SerialPortSpeed,
                s.eParagonActive
            });
        }
    }
    /// <summary>
    /// Reads the resolver on every call, so the printer step follows current settings without
    /// reloading the component.
    /// </summary>
    private bool PrinterReady => _device.PrinterCheckedAt is not null && _device.CheckedPrinter == PrinterKey;
    /// <summary>
    /// Counts done steps from 0 to 3; for example, products present, no valid check and a PIN set
    /// give 1 + 0 + 1 = 2, rendered as "2 z 3 gotowe".
    /// </summary>
    private int Completed => (_products > 0 ? 1 : 0) + (PrinterReady ? 1 : 0) + (_managerPin ? 1 : 0);
    public ValueTask DisposeAsync()
    {
        // Cancelling lets pending awaits end through the filtered catches instead of updating a
        // disposed component.
        _cts.Cancel(); _cts.Dispose();
        return ValueTask.CompletedTask;
    }
}
