/*
 * Shows a warning that lists problems in the e-receipt link receiver setup, unless the license
 * mode is paper-only. The error list is computed from the saved fiscal settings in OnInitialized
 * and again whenever the resolver raises SettingsSaved. The component subscribes to that event in
 * OnInitialized and unsubscribes in DisposeAsync.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Logging;
using FenteBex.MAUI.Shared.FiscalHelper;
using FenteBex.MAUI.Shared.Services;

namespace FenteBex.MAUI.Shared.Components;

public class EReceiptLinkConfigurationNotice : ComponentBase, IAsyncDisposable
{
    [Inject] private ILogger<EReceiptLinkConfigurationNotice> Log { get; set; } = default!;
    [Inject] private FiscalSettingsResolver SettingsResolver { get; set; } = default!;
    [Inject] private FiscalLicenseMode LicenseMode { get; set; } = default!;
    [Inject] private SqlQuietWindowState QuietWindow { get; set; } = default!;
    /// <summary>
    /// Starts empty, so nothing renders until a check finds errors.
    /// </summary>
    private IReadOnlyList<string> _errors = System.Array.Empty<string>();

    protected override void OnInitialized()
    {
        SettingsResolver.SettingsSaved += OnSaved;
        Refresh();
    }

    private void Refresh()
    {
        // During the quiet window the settings are not read, and the previous error list stays in
        // place.
        if (QuietWindow.IsActive) return;
        var settings = SettingsResolver.GetFiscalUserSettings();
        _errors = EReceiptLinkConfigurationValidator.Check(settings).Errors;
    }

    /// <summary>
    /// An async void event handler that runs the refresh on the renderer's context and only logs
    /// failures, so none escape.
    /// </summary>
    private async void OnSaved()
    {
        try
        {
            await InvokeAsync(() =>
            {
                Refresh();
                StateHasChanged();
            });
        }
        catch (Exception ex)
        {
            Log.LogWarning(ex, "Nie udało się odświeżyć ostrzeżenia odbiornika linku.");
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        if (_errors.Count > 0 && !LicenseMode.IsPaperOnly)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "warning-banner");
            __builder.AddAttribute(2, "role", "status");
            __builder.AddMarkupContent(3, "<strong>Link do e-paragonu wymaga ustawienia odbiornika.</strong>");
            // Every paragraph reuses sequences 4 and 5, as Blazor loops do; with no keys, the diff
            // matches the paragraphs by position.
            foreach (var err in _errors)
            {
                __builder.OpenElement(4, "p");
                __builder.AddContent(5, err);
                __builder.CloseElement();
            }
            __builder.AddMarkupContent(6, "<p>Dotychczasowa fiskalizacja działa dalej. Popraw odbiornik przed zapisem zmienionej konfiguracji.\n            <a href=\"/personalizacja\">Ustaw odbiornik linku</a></p>");
            __builder.CloseElement();
        }
    }

    public ValueTask DisposeAsync()
    {
        SettingsResolver.SettingsSaved -= OnSaved;
        return ValueTask.CompletedTask;
    }
}
