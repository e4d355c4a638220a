/*
 * Shows a banner while fiscalization is on and the pause evaluator reports an active pause after
 * the daily report, and lets the operator end that pause early through a two-step confirmation.
 * OnInitializedAsync subscribes to the evaluator's Changed event and the resolver's SettingsSaved
 * event, then loads settings and pause through RefreshAsync. Both handlers switch to the
 * renderer's context with InvokeAsync before touching fields. ResumeAsync asks the resolver to
 * lift the pause, re-reads the state and turns the outcome into an error or success toast, which
 * HideToastAfterDelayAsync clears after eight seconds. DisposeAsync unsubscribes and cancels both
 * token sources, and the _disposed flag makes late handlers return early.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using FenteBex.MAUI.Shared.FiscalHelper;
using FenteBex.MAUI.Shared.Services;

namespace FenteBex.MAUI.Shared.Components;

/// <summary>
/// Baner widoczny, gdy fiskalizacja jest wstrzymana po raporcie dobowym, a nowe paragony
/// czekają w kolejce ze względu na ustawienie „Wstrzymaj fiskalizację po wydruku
/// raportu dobowego". Pozwala operatorowi wznowić fiskalizację bez otwierania ustawień.
/// </summary>
public class DailyReportPauseBanner : ComponentBase, IAsyncDisposable
{
    [Inject] private ILogger<DailyReportPauseBanner> Log { get; set; } = default!;
    /// <summary>
    /// Used both for the local wall-clock time passed to the resume call and as the timer for the
    /// toast delay.
    /// </summary>
    [Inject] private TimeProvider Time { get; set; } = default!;
    [Inject] private FiscalSettingsResolver SettingsResolver { get; set; } = default!;
    [Inject] private DailyReportPauseEvaluator PauseEvaluator { get; set; } = default!;

    /// <summary>
    /// Zwarty wariant banera (dodatkowa klasa CSS <c>pause-banner-compact</c>).
    /// </summary>
    [Parameter] public bool Compact { get; set; }

    /// <summary>
    /// Wiersz siatki: baner osadzony w <c>div.sv-row.sv-row-full</c> z kluczami
    /// wyszukiwania dla scrollspy.
    /// </summary>
    [Parameter] public bool Rows { get; set; }

    /// <summary>
    /// The current pause, or null when there is none; the banner renders only when this is non-null
    /// and _fiscalActive is true.
    /// </summary>
    private FenteBex.MAUI.Shared.Services.DailyReportPauseInfo? _pause;
    /// <summary>
    /// Set from StartFiscalization only inside RefreshAsync, so OnPauseChanged alone never changes
    /// it.
    /// </summary>
    private bool _fiscalActive;
    /// <summary>
    /// True after the first button click; it switches the action area to the confirm and cancel
    /// pair, and it is reset after a resume attempt and whenever the pause disappears.
    /// </summary>
    private bool _confirming;
    /// <summary>
    /// Guards ResumeAsync against re-entry and disables every banner button while a resume runs.
    /// </summary>
    private bool _busy;
    private bool _disposed;
    /// <summary>
    /// An empty string means no toast; the close button or the delay resets it to empty.
    /// </summary>
    private string _err = "";
    private string _info = "";
    /// <summary>
    /// Cancels an in-flight GetCurrentAsync call when the component is disposed.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Replaced for each toast so that a newer toast restarts the eight-second timer and the older
    /// delay ends without clearing anything.
    /// </summary>
    private CancellationTokenSource? _toastCts;

    private static readonly TimeSpan ToastDuration = TimeSpan.FromSeconds(8);

    /// <summary>
    /// The banner and the toasts render independently, so a toast still shows after the pause has
    /// ended, which is how the success message appears once _pause becomes null.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        if (_fiscalActive && _pause is not null)
        {
            if (Rows)
            {
                // In Rows mode the banner sits in a grid row with an id and data-keys search
                // words. The two branches use sequences 4 and 5 so the diff can tell them apart.
                __builder.OpenElement(0, "div");
                __builder.AddAttribute(1, "class", "sv-row sv-row-full");
                __builder.AddAttribute(2, "id", "r-druk-przerwa");
                __builder.AddAttribute(3, "data-keys", "przerwa wstrzymana fiskalizacja raport dobowy wznów");
                __builder.AddContent(4, PauseBannerContent);
                __builder.CloseElement();
            }
            else
            {
                __builder.AddContent(5, PauseBannerContent);
            }
        }
        if (!string.IsNullOrEmpty(_err))
            RenderToast(__builder, 6, "toast-error", _err, () => _err = "");
        if (!string.IsNullOrEmpty(_info))
            RenderToast(__builder, 7, "toast-success", _info, () => _info = "");
    }

    /// <summary>
    /// Opens a region at the caller's sequence so the inner numbering can restart at 0 and be
    /// shared by both toasts without clashing. The close callback clears the matching field, and
    /// the EventCallback re-renders the component after it runs.
    /// </summary>
    private void RenderToast(RenderTreeBuilder __builder, int sequence, string kind, string text, Action close)
    {
        __builder.OpenRegion(sequence);
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "toast-notification " + kind);
        __builder.OpenElement(2, "div");
        __builder.AddAttribute(3, "class", "toast-content");
        __builder.OpenElement(4, "span");
        __builder.AddContent(5, text);
        __builder.CloseElement();
        __builder.AddMarkupContent(6, " ");
        __builder.OpenElement(7, "button");
        __builder.AddAttribute(8, "type", "button");
        __builder.AddAttribute(9, "class", "toast-close-btn");
        __builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, close));
        __builder.AddMarkupContent(11, "×");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseRegion();
    }

    private RenderFragment PauseBannerContent => __builder =>
    {
        // Copies _pause once so both the title and the text read their times from the same pause
        // object.
        var p = _pause;
        if (p is null) return;
        __builder.OpenElement(0, "div");
        // With Compact false the class string ends in a trailing space, which the browser ignores.
        __builder.AddAttribute(1, "class", "pause-banner " + (Compact ? "pause-banner-compact" : ""));
        __builder.AddAttribute(2, "role", "alert");
        __builder.AddMarkupContent(3, "<div class=\"pause-banner-icon\" aria-hidden=\"true\">⏸</div> ");
        __builder.OpenElement(4, "div");
        __builder.AddAttribute(5, "class", "pause-banner-body");

        __builder.OpenElement(6, "h2");
        __builder.AddAttribute(7, "class", "pause-banner-title");
        __builder.AddContent(8, "Fiskalizacja wstrzymana do ");
        __builder.AddContent(9, p.ResumeAt.ToString("HH:mm"));
        __builder.CloseElement();
        __builder.AddMarkupContent(10, " ");

        __builder.OpenElement(11, "p");
        __builder.AddAttribute(12, "class", "pause-banner-text");
        __builder.AddContent(13, "O ");
        __builder.AddContent(14, p.ReportPrintedAt.ToString("HH:mm"));
        // The wording depends on whether the report was really printed or skipped because there
        // were no sales since the previous one; ReportPrintedAt is shown in either case.
        if (p.ReportSkippedAsEmpty)
        {
            __builder.AddMarkupContent(15, " przypadał raport dobowy (nie był potrzebny — od poprzedniego raportu nie było sprzedaży).");
        }
        else
        {
            __builder.AddMarkupContent(16, " wydrukował się raport dobowy.");
        }
        __builder.AddMarkupContent(17, " W ustawieniach jest włączona opcja ");
        __builder.AddMarkupContent(18, "<strong>„Wstrzymaj fiskalizację po wydruku raportu dobowego\"</strong>, dlatego nowe paragony czekają i wydrukują się same po północy (od ");
        __builder.AddContent(19, p.ResumeAt.ToString("HH:mm"));
        __builder.AddMarkupContent(20, ").");
        __builder.CloseElement();
        __builder.AddMarkupContent(21, " ");

        __builder.OpenElement(22, "div");
        __builder.AddAttribute(23, "class", "pause-banner-actions");
        // The first click only sets _confirming; ResumeAsync runs from the second button, and
        // Cancel returns to the first state without calling any service.
        if (!_confirming)
        {
            __builder.AddMarkupContent(24, "<span class=\"pause-banner-question\">Chcesz pominąć dzisiejszą przerwę?</span> ");
            __builder.OpenElement(25, "button");
            __builder.AddAttribute(26, "type", "button");
            __builder.AddAttribute(27, "class", "modern-btn btn-gradient-success");
            __builder.AddAttribute(28, "disabled", _busy);
            __builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _confirming = true));
            __builder.AddMarkupContent(30, "▶ Wznów fiskalizację teraz");
            __builder.CloseElement();
        }
        else
        {
            __builder.AddMarkupContent(31, "<span class=\"pause-banner-question\"> Na pewno? Paragony wydrukowane przed północą trafią do następnego raportu dobowego. Jutrzejsza przerwa po raporcie zadziała normalnie. </span> ");
            __builder.OpenElement(32, "button");
            __builder.AddAttribute(33, "type", "button");
            __builder.AddAttribute(34, "class", "modern-btn btn-gradient-success");
            __builder.AddAttribute(35, "disabled", _busy);
            __builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResumeAsync));
            __builder.AddMarkupContent(37, "Tak, wznów teraz");
            __builder.CloseElement();
            __builder.AddMarkupContent(38, " ");
            __builder.OpenElement(39, "button");
            __builder.AddAttribute(40, "type", "button");
            __builder.AddAttribute(41, "class", "modern-btn btn-gradient-secondary");
            __builder.AddAttribute(42, "disabled", _busy);
            __builder.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _confirming = false));
            __builder.AddContent(44, "Anuluj");
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
    };

    /// <summary>
    /// Subscribing before the first refresh means a change raised while the load is awaited still
    /// reaches the handlers.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        PauseEvaluator.Changed += OnPauseChanged;
        SettingsResolver.SettingsSaved += OnSettingsSaved;
        await RefreshAsync();
    }

    /// <summary>
    /// Reads the settings synchronously, then awaits the evaluator with the lifetime token.
    /// Cancellation is swallowed, and other failures are only logged. If the settings read throws,
    /// neither field changes; if the evaluator throws, _fiscalActive is already updated while
    /// _pause keeps its old value. Callers must call StateHasChanged themselves.
    /// </summary>
    private async Task RefreshAsync()
    {
        // After disposal _cts is already disposed, so this return keeps its Token from being read.
        if (_disposed) return;
        try
        {
            var s = SettingsResolver.GetFiscalUserSettings();
            _fiscalActive = s.StartFiscalization;
            _pause = await PauseEvaluator.GetCurrentAsync(s, _cts.Token);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            Log.LogWarning(ex, "Nie udało się ocenić stanu przerwy po raporcie dobowym (baner).");
        }
    }

    /// <summary>
    /// An async void event handler that takes the evaluator's cached Current value instead of
    /// reloading it. It runs inside InvokeAsync because the event may be raised off the renderer's
    /// context, and it passes exceptions to ReportAsync so none escape.
    /// </summary>
    private async void OnPauseChanged()
    {
        try
        {
            await InvokeAsync(() =>
            {
                if (_disposed) return;
                _pause = PauseEvaluator.Current;
                // Dropping the confirm state when the pause ends means a later pause starts again
                // at the first button.
                if (_pause is null) _confirming = false;
                StateHasChanged();
            });
        }
        catch (Exception ex) { await ReportAsync(ex); }
    }

    /// <summary>
    /// Unlike OnPauseChanged, a saved settings change reloads both the fiscalization flag and the
    /// pause through RefreshAsync, since StartFiscalization may have changed.
    /// </summary>
    private async void OnSettingsSaved()
    {
        try
        {
            await InvokeAsync(async () =>
            {
                if (_disposed) return;
                await RefreshAsync();
                if (_pause is null) _confirming = false;
                StateHasChanged();
            });
        }
        catch (Exception ex) { await ReportAsync(ex); }
    }

    /// <summary>
    /// Hands the exception to the renderer's error handling through DispatchExceptionAsync. It is
    /// skipped after disposal, and any failure of the dispatch itself is swallowed so the async
    /// void caller never throws.
    /// </summary>
    private async Task ReportAsync(Exception ex)
    {
        if (_disposed) return;
        try { await DispatchExceptionAsync(ex); } catch { }
    }

    /// <summary>
    /// The message is chosen from the refreshed state, not from the call's result alone. If the
    /// call returns normally but a pause is still reported, the "still paused" error shows. If the
    /// call throws but the refresh finds no pause, the success info wins, because a null _pause
    /// clears _err.
    /// </summary>
    private async Task ResumeAsync()
    {
        if (_busy) return;
        _busy = true;
        _err = "";
        _info = "";
        try
        {
            var result = await SettingsResolver.ResumeAfterDailyReportPauseAsync(
                Time.GetLocalNow().DateTime);
            // The quiet-window result gets its own text, and because _err is then non-empty, the
            // generic "still paused" message below does not replace it.
            if (result == FiscalHelper.SettingsSaveResult.SkippedQuietWindow)
                _err = "Nie można teraz wznowić fiskalizacji — trwa okno wstrzymania "
                       + "połączeń z bazą. Spróbuj ponownie po jego zakończeniu.";
        }
        catch (Exception ex)
        {
            _err = "Nie udało się wznowić fiskalizacji: " + ex.Message;
        }
        // The refresh runs even after a failed call so the banner reflects the real state.
        await RefreshAsync();
        if (_pause is null)
        {
            _err = "";
            _info = "Fiskalizacja wznowiona — zaległe paragony zaczną się drukować w ciągu kilku sekund.";
        }
        else if (string.IsNullOrEmpty(_err))
        {
            _err = "Fiskalizacja nadal jest wstrzymana — spróbuj ponownie za chwilę.";
        }
        _confirming = false;
        _busy = false;
        // Renders before the delay starts so the toast is visible for its eight seconds.
        StateHasChanged();
        // Awaiting here keeps the click handler's task alive for the delay. When that task
        // completes, the event pipeline re-renders, and the cleared fields hide the toast.
        await HideToastAfterDelayAsync();
    }

    /// <summary>
    /// Cancels any earlier timer so only the latest toast's delay clears the fields; a cancelled
    /// delay returns without clearing. The delay runs on the injected TimeProvider.
    /// </summary>
    private async Task HideToastAfterDelayAsync()
    {
        if (_disposed) return;
        // Cancelling before disposing lets the previous awaiter observe OperationCanceledException
        // and return early.
        _toastCts?.Cancel();
        _toastCts?.Dispose();
        var cts = _toastCts = new CancellationTokenSource();
        try { await Task.Delay(ToastDuration, Time, cts.Token); }
        catch (OperationCanceledException) { return; }
        _err = "";
        _info = "";
    }

    public ValueTask DisposeAsync()
    {
        // Set first so handlers already queued through InvokeAsync see it and skip their work.
        _disposed = true;
        PauseEvaluator.Changed -= OnPauseChanged;
        SettingsResolver.SettingsSaved -= OnSettingsSaved;
        _cts.Cancel();
        _cts.Dispose();
        _toastCts?.Cancel();
        _toastCts?.Dispose();
        return ValueTask.CompletedTask;
    }
}
