/*
 * A modal that runs a printer diagnostic as soon as it first renders and shows the outcome as a
 * colored summary, result rows grouped by category, a collapsible details section with raw command
 * reads, and an optional copyable report. Every check goes through the injected
 * PrinterCheckService with the bound settings and the modal's cancellation token. Progress text
 * streams into the spinner while a check runs. A fix offered by a result row must be confirmed in
 * a banner before it runs, and each successful fix is followed by a fresh check. The flags
 * _running and _fixing drive which buttons are disabled. Closing, Escape and disposal all cancel
 * the shared token, so a pending check stops quietly.
 */
using System.Text.RegularExpressions;
using FenteBex.MAUI.Shared.Services;
using FenteBex.Printers;
using FenteBex.Printers.Diagnostics;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;

namespace FenteBex.MAUI.Shared.Components;

/// <summary>Modal "Sprawdź drukarkę" — diagnostyka konfiguracji + szybkie naprawy.</summary>
public class PrinterCheckModal : ComponentBase, IDisposable
{
    /// <summary>
    /// Group name excluded from the ordered group loop and rendered instead inside the collapsible
    /// details element, so these rows stay hidden until expanded.
    /// </summary>
    private const string DetailsGroup = "Szczegóły drukarki";

    [Inject] private ILogger<PrinterCheckModal> Log { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private PrinterCheckService CheckService { get; set; } = default!;
    [Inject] private FiscalLicenseMode LicenseMode { get; set; } = default!;

    /// <summary>
    /// Supplies the protocol that decides whether the connection-test button appears, and is passed
    /// to every check, fix and connection test.
    /// </summary>
    [Parameter, EditorRequired] public FiscalUserSettings Settings { get; set; } = default!;
    [Parameter] public EventCallback OnClose { get; set; }
    /// <summary>Raport dobowy — wykonuje rodzic (panel raportu u nas, bridge na Androidzie), po nim nas zamykają.</summary>
    [Parameter] public EventCallback OnDailyReport { get; set; }

    /// <summary>
    /// Captured during rendering so OnAfterRenderAsync can focus the overlay, which carries the
    /// Escape key handler.
    /// </summary>
    private ElementReference _overlay;
    /// <summary>
    /// Starts true so the first render focuses the overlay; RunAsync and RunConnectionTestAsync set
    /// it again so the render after they finish refocuses it.
    /// </summary>
    private bool _focus = true;
    /// <summary>
    /// True while a check or connection test is in progress; it swaps the body for the spinner and
    /// disables the footer actions.
    /// </summary>
    private bool _running;
    /// <summary>
    /// True while a confirmed fix runs; it is passed to every CheckRow as Busy and disables the
    /// confirm and rerun buttons.
    /// </summary>
    private bool _fixing;
    private string _step = "";
    /// <summary>
    /// Shared by the whole modal lifetime and never recreated, so once CloseAsync or Dispose
    /// cancels it, later checks get an already-cancelled token.
    /// </summary>
    private CancellationTokenSource _cts = new();

    /// <summary>
    /// Null until the first check completes; a failed or cancelled check leaves the previous run in
    /// place.
    /// </summary>
    private PrinterCheckRun? _run;
    /// <summary>
    /// Cleared by every RunAsync, so a connection test result is only shown until the next full
    /// check.
    /// </summary>
    private CheckResult? _connectionTest;
    /// <summary>
    /// The result whose fix is waiting for confirmation; non-null shows the confirmation banner.
    /// </summary>
    private CheckResult? _confirm;
    private string? _message;
    private bool _messageIsError;
    /// <summary>
    /// Set only when clipboard copy fails, to reveal a read-only textarea the user can copy from by
    /// hand.
    /// </summary>
    private bool _showReportText;

    /// <summary>Wyniki sprawdzenia, a po teście łącza także jego wynik na końcu.</summary>
    private IEnumerable<CheckResult> Results => _run == null
        ? Array.Empty<CheckResult>()
        : _connectionTest == null ? _run.Results : _run.Results.Append(_connectionTest);

    /// <summary>
    /// Sequence numbers are fixed literals per source position, as Blazor's diffing requires; rows
    /// rendered in loops reuse the same numbers on each iteration.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "modal-overlay");
        builder.AddAttribute(2, "id", "printer-check-modal");
        builder.AddAttribute(3, "tabindex", "-1");
        builder.AddAttribute(4, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDown));
        builder.AddElementReferenceCapture(5, r => _overlay = r);

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "modal-content printer-check-content");
        builder.AddAttribute(8, "role", "dialog");
        builder.AddAttribute(9, "aria-labelledby", "printer-check-title");

        // nagłówek
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "modal-header printer-check-header");
        builder.AddMarkupContent(12, "<h2 id=\"printer-check-title\">🩺 Sprawdź drukarkę</h2>\n");
        builder.OpenElement(13, "button");
        builder.AddAttribute(14, "type", "button");
        builder.AddAttribute(15, "class", "toast-close-btn");
        builder.AddAttribute(16, "id", "printer-check-x");
        builder.AddAttribute(17, "title", "Zamknij");
        builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAsync));
        builder.AddMarkupContent(19, "×");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(20, "\n");

        // treść
        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "modal-body printer-check-body");
        // While a check runs, the spinner replaces the results entirely, even if an earlier run
        // exists.
        if (_running)
        {
            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "printer-check-progress");
            builder.AddMarkupContent(25, "<div class=\"spinner\"></div>\n");
            builder.OpenElement(26, "div");
            builder.AddMarkupContent(27, "<strong>Sprawdzam drukarkę…</strong>\n");
            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "printer-check-step");
            builder.AddContent(30, _step);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (_run != null)
        {
            // Picks the first error, or, if there is none, the first warning, as the single
            // message shown under the summary. For example, results [Ok, Warning A, Error B] give
            // Error B.
            var worst = _run.Results.FirstOrDefault(x => x.Severity == CheckSeverity.Error)
                        ?? _run.Results.FirstOrDefault(x => x.Severity == CheckSeverity.Warning);
            // A null worst means no errors or warnings; otherwise any error makes the summary red.
            // With [Ok, Warning A] the class is check-warning.
            var summaryClass = worst == null
                ? "check-ok"
                : _run.Results.Any(x => x.Severity == CheckSeverity.Error) ? "check-error" : "check-warning";

            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "id", "printer-check-summary");
            builder.AddAttribute(33, "class", "printer-check-summary " + summaryClass);
            builder.OpenElement(34, "strong");
            builder.AddContent(35, _run.Summary);
            builder.CloseElement();
            if (worst != null)
            {
                builder.OpenElement(36, "div");
                builder.AddContent(37, worst.Message);
                builder.CloseElement();
            }
            builder.CloseElement();

            // Groups are shown in CheckGroups.Order, so a result whose Group is not in that list
            // is never rendered here. Results also includes the connection test, which appears
            // under its own group.
            foreach (var group in CheckGroups.Order.Where(g => g != DetailsGroup))
            {
                var items = Results.Where(x => x.Group == group).ToList();
                // Empty groups are skipped, so no heading is rendered without rows.
                if (items.Count == 0) continue;

                builder.OpenElement(38, "h4");
                builder.AddAttribute(39, "class", "printer-check-group");
                builder.AddContent(40, group);
                builder.CloseElement();
                builder.AddMarkupContent(41, "\n");
                builder.OpenElement(42, "div");
                builder.AddAttribute(43, "class", "check-list");
                foreach (var item in items)
                {
                    builder.OpenComponent<CheckRow>(44);
                    builder.AddComponentParameter(45, "Item", item);
                    builder.AddComponentParameter(46, "Busy", _fixing);
                    builder.AddComponentParameter(47, "OnFix", EventCallback.Factory.Create<CheckResult>(this, AskFix));
                    builder.CloseComponent();
                }
                builder.CloseElement();
            }

            // szczegóły drukarki + surowe odczyty
            builder.OpenElement(48, "details");
            builder.AddAttribute(49, "class", "printer-check-details");
            builder.AddMarkupContent(50, "<summary>Szczegóły drukarki</summary>\n");
            builder.OpenElement(51, "div");
            builder.AddAttribute(52, "class", "check-list");
            foreach (var item in Results.Where(x => x.Group == DetailsGroup))
            {
                builder.OpenComponent<CheckRow>(53);
                builder.AddComponentParameter(54, "Item", item);
                builder.AddComponentParameter(55, "Busy", _fixing);
                builder.AddComponentParameter(56, "OnFix", EventCallback.Factory.Create<CheckResult>(this, AskFix));
                builder.CloseComponent();
            }
            builder.CloseElement();
            // Raw reads come from the run's snapshot. Each one shows the command, then either the
            // masked response or the error text, then its duration in milliseconds.
            if (_run.Snapshot.Reads.Count > 0)
            {
                builder.OpenElement(57, "div");
                builder.AddAttribute(58, "class", "printer-check-reads");
                foreach (var read in _run.Snapshot.Reads)
                {
                    builder.OpenElement(59, "div");
                    builder.OpenElement(60, "code");
                    builder.AddContent(61, read.Command);
                    builder.CloseElement();
                    builder.AddMarkupContent(62, " → ");
                    builder.AddContent(63, read.Error == null ? PrinterCheckEvaluator.MaskUrl(read.Response) : "błąd: " + read.Error);
                    builder.AddContent(64, " ");
                    builder.OpenElement(65, "span");
                    builder.AddAttribute(66, "class", "printer-check-ms");
                    builder.AddContent(67, "(");
                    builder.AddContent(68, read.Ms);
                    builder.AddContent(69, " ms)");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();

            // The textarea shows only _run.ReportText; CopyReportAsync builds its text separately.
            if (_showReportText)
            {
                builder.AddMarkupContent(70, "<label class=\"form-label-modern\" for=\"printer-check-report\">Raport do skopiowania</label>\n");
                builder.OpenElement(71, "textarea");
                builder.AddAttribute(72, "id", "printer-check-report");
                builder.AddAttribute(73, "class", "modern-input printer-check-report");
                builder.AddAttribute(74, "readonly");
                builder.AddContent(75, _run.ReportText);
                builder.CloseElement();
            }
        }

        // The banner renders independently of _running, but RunAsync clears _confirm, so a pending
        // confirmation disappears when a new check starts.
        if (_confirm != null)
        {
            builder.OpenElement(76, "div");
            builder.AddAttribute(77, "class", "warning-banner printer-check-confirm");
            builder.AddAttribute(78, "id", "printer-check-confirm");
            builder.OpenElement(79, "div");
            builder.AddContent(80, ConfirmText(_confirm.FixAction));
            builder.CloseElement();
            builder.AddMarkupContent(81, "\n");
            builder.OpenElement(82, "div");
            builder.AddAttribute(83, "class", "printer-check-confirm-actions");
            builder.OpenElement(84, "button");
            builder.AddAttribute(85, "class", "modern-btn btn-gradient-success");
            builder.AddAttribute(86, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmFixAsync));
            builder.AddAttribute(87, "disabled", _fixing);
            builder.AddContent(88, "Tak, wykonaj");
            builder.CloseElement();
            builder.AddMarkupContent(89, "\n");
            builder.OpenElement(90, "button");
            builder.AddAttribute(91, "class", "modern-btn btn-gradient-secondary");
            // Declining only clears the pending fix; nothing else changes.
            builder.AddAttribute(92, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _confirm = null; }));
            builder.AddAttribute(93, "disabled", _fixing);
            builder.AddContent(94, "Nie");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        if (!string.IsNullOrEmpty(_message))
        {
            builder.OpenElement(95, "div");
            builder.AddAttribute(96, "class", (_messageIsError ? "warning-banner" : "success-banner") + " printer-check-message");
            builder.AddAttribute(97, "id", "printer-check-message");
            builder.AddContent(98, _message);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(99, "\n");

        // stopka
        builder.OpenElement(100, "div");
        builder.AddAttribute(101, "class", "modal-footer");
        builder.OpenElement(102, "button");
        builder.AddAttribute(103, "class", "modern-btn btn-gradient-info");
        builder.AddAttribute(104, "id", "printer-check-copy");
        builder.AddAttribute(105, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CopyReportAsync));
        // Copy needs a finished run and is blocked while a check is in progress.
        builder.AddAttribute(106, "disabled", _run == null || _running);
        builder.AddMarkupContent(107, "📋 Kopiuj raport");
        builder.CloseElement();
        builder.AddMarkupContent(108, "\n");
        builder.OpenElement(109, "button");
        builder.AddAttribute(110, "class", "modern-btn btn-gradient-success");
        builder.AddAttribute(111, "id", "printer-check-rerun");
        builder.AddAttribute(112, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RunAsync));
        // A rerun is blocked while a check or fix runs, so two checks never overlap from this
        // button.
        builder.AddAttribute(113, "disabled", _running || _fixing);
        builder.AddMarkupContent(114, "🔄 Sprawdź ponownie");
        builder.CloseElement();
        // The connection test is offered only for the ELZAB protocol and only when the license
        // mode is not paper-only.
        if (Settings.PrinterConnectionDetails.PrinterProtocol == PrinterProtocol.ELZAB && !LicenseMode.IsPaperOnly)
        {
            builder.OpenElement(115, "button");
            builder.AddAttribute(116, "class", "modern-btn btn-gradient-primary");
            builder.AddAttribute(117, "id", "printer-check-linktest");
            builder.AddAttribute(118, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RunConnectionTestAsync));
            builder.AddAttribute(119, "disabled", _running || _fixing);
            builder.AddMarkupContent(120, "⏱\uFE0F Test łącza e-paragonu (do 2 min)");
            builder.CloseElement();
        }
        builder.OpenElement(121, "button");
        builder.AddAttribute(122, "class", "modern-btn btn-gradient-secondary");
        builder.AddAttribute(123, "id", "printer-check-close");
        builder.AddAttribute(124, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAsync));
        builder.AddContent(125, "Zamknij");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Runs after each render. Focus is applied only when _focus was set, and the automatic check
    /// starts only once, after the very first render.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_focus)
        {
            _focus = false;
            // A focus failure is swallowed, so the initial check still starts.
            try { await _overlay.FocusAsync(); } catch { }
        }
        if (firstRender)
            await RunAsync();
    }

    /// <summary>
    /// Resets messages, the pending confirmation, the connection test result and the report
    /// textarea before rendering the spinner, so stale output never shows beside a new check.
    /// </summary>
    private async Task RunAsync()
    {
        _running = true;
        _message = null;
        _confirm = null;
        _connectionTest = null;
        _showReportText = false;
        _step = "";
        StateHasChanged();
        // Progress<T> posts the callback through the synchronization context captured here, and
        // InvokeAsync re-renders through the renderer's dispatcher so the step text updates live.
        var progress = new Progress<string>(s => { _step = s; InvokeAsync(StateHasChanged); });
        try
        {
            _run = await CheckService.RunAsync(Settings, progress, _cts.Token);
        }
        catch (OperationCanceledException) when (_cts.IsCancellationRequested)
        {
            // modal zamknięty w trakcie — nic nie rób
        }
        catch (Exception e)
        {
            // Przerwanie w trakcie (np. drukarka nie odpowiedziała) — nie zostawiaj przycisków zamrożonych, daj poradę.
            Log.LogWarning(e, "Sprawdź drukarkę przerwane: {Message}", e.Message);
            _message = "Sprawdzenie przerwane — drukarka nie odpowiedziała w wyznaczonym czasie. Spróbuj ponownie.";
            _messageIsError = true;
        }
        finally
        {
            // Runs on success, cancellation and failure alike, so the buttons are always
            // re-enabled and the overlay regains focus.
            _running = false;
            _focus = true;
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>Test prawdziwego wysłania do Elzabu (może trwać do 2 minut).</summary>
    private async Task RunConnectionTestAsync()
    {
        _running = true;
        _step = "Drukarka łączy się z serwerem e-paragonów (może potrwać do 2 minut)…";
        StateHasChanged();
        try { _connectionTest = await CheckService.RunConnectionTestAsync(Settings); }
        finally
        {
            _running = false;
            _focus = true;
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Clearing the message keeps an earlier success or error banner from showing alongside the new
    /// confirmation.
    /// </summary>
    private void AskFix(CheckResult item)
    {
        _message = null;
        _confirm = item;
    }

    /// <summary>
    /// Maps each fix action key to its confirmation question; unknown keys fall back to a generic
    /// prompt.
    /// </summary>
    private static string ConfirmText(string action) => action switch
    {
        "cancel-transaction" => "Anulować niezakończony paragon w drukarce? Zrób to tylko wtedy, gdy nikt teraz nie sprzedaje na tej drukarce.",
        "send-settings" => "Wysłać do drukarki ustawienia e-paragonu i kodowania z programu?",
        "set-encoding" => "Ustawić w drukarce kodowanie polskich znaków (Windows 1250) dla portu, którym łączy się program?",
        "daily-report" => "Wykonać raport dobowy? Po raporcie drukarka znów przyjmie paragony.",
        _ => "Wykonać naprawę?"
    };

    /// <summary>
    /// The pending item is captured and cleared first, so the banner disappears and a second click
    /// cannot start the same fix twice.
    /// </summary>
    private async Task ConfirmFixAsync()
    {
        var item = _confirm;
        if (item?.FixAction == null) return;
        _confirm = null;
        // The daily report is delegated to the parent and returns before _fixing is set, so no
        // re-check or message follows here.
        if (item.FixAction is "daily-report")
        {
            // raport dobowy wykonuje rodzic
            await OnDailyReport.InvokeAsync();
            return;
        }

        _fixing = true;
        StateHasChanged();
        try
        {
            var done = await CheckService.FixAsync(item.FixAction, Settings);
            // Cleared before the re-check so the rows and rerun button rendered by RunAsync are
            // not shown as busy.
            _fixing = false;
            await RunAsync(); // odśwież stan drukarki po naprawie
            // Set after RunAsync because RunAsync clears _message at its start; in the other order
            // the fix result text would be erased.
            _message = done;
            _messageIsError = false;
        }
        catch (Exception e)
        {
            // A failed fix skips the re-check, so the results still describe the state from before
            // the attempt.
            Log.LogWarning(e, "Sprawdź drukarkę: naprawa {Action} nie powiodła się: {Message}", item.FixAction, e.Message);
            _message = "Nie udało się: " + e.Message;
            _messageIsError = true;
        }
        finally
        {
            _fixing = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Appends the connection test line, in the report's icon-title-message format, only when a
    /// test result exists.
    /// </summary>
    private async Task CopyReportAsync()
    {
        if (_run == null) return;
        var text = _connectionTest == null
            ? _run.ReportText
            : _run.ReportText + $"{PrinterCheckReport.Icon(_connectionTest.Severity)} {_connectionTest.Title}: {_connectionTest.Message}{Environment.NewLine}";
        try
        {
            await JS.InvokeVoidAsync("navigator.clipboard.writeText", text);
            _message = "Raport skopiowany — wklej go w wiadomości do nas.";
            _messageIsError = false;
        }
        catch (Exception e) when (e is JSException or InvalidOperationException or TaskCanceledException)
        {
            _showReportText = true;
            _message = "Nie udało się skopiować automatycznie — zaznacz raport poniżej i skopiuj go (Ctrl+C).";
            _messageIsError = true;
        }
    }

    private void OnKeyDown(KeyboardEventArgs e)
    {
        // The close is started without awaiting it, because the key handler is synchronous.
        if (e.Key == "Escape") _ = CloseAsync();
    }

    /// <summary>
    /// Cancels any running check before notifying the parent, so an in-flight RunAsync ends in its
    /// filtered cancellation catch.
    /// </summary>
    private async Task CloseAsync()
    {
        _cts.Cancel();
        await OnClose.InvokeAsync();
    }

    /// <summary>
    /// Cancels before disposing so a check still running is told to stop rather than left holding a
    /// disposed token source.
    /// </summary>
    public void Dispose()
    {
        _cts.Cancel();
        _cts.Dispose();
    }
}
