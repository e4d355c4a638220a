/*
 * Shows the finished-sale screen for one issued receipt and keeps it updated while it is open.
 * OnParametersSet resets the per-receipt state whenever ReceiptId changes and starts RunAsync.
 * RunAsync is a once-a-second loop that polls PosReceiptReader for the receipt status and
 * PosReceiptLinkReader for the e-receipt link, turns the link into a QR SVG, moves the auto-return
 * countdown and re-renders. BuildRenderTree only reads the fields that loop writes, so the
 * screen's texts follow the polling. The loop ends when it is cancelled, when the countdown hits
 * zero and OnNew runs, or when the timer stops; DisposeAsync cancels the root token that every
 * loop token is linked to.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using FenteBex.MAUI.Shared.Components.Kasa;
using FenteBex.MAUI.Shared.Services;
using FenteBex.MAUI.Shared.Services.Pos;

namespace FenteBex.MAUI.Shared.Pages.Kasa;

public class KasaDone : ComponentBase, IAsyncDisposable
{
    [Inject] private TimeProvider Time { get; set; } = null!;
    [Inject] private PosReceiptLinkReader Links { get; set; } = null!;
    [Inject] private PosReceiptReader Reader { get; set; } = null!;

    [Parameter, EditorRequired] public string ReceiptId { get; set; } = "";
    [Parameter, EditorRequired] public ReceiptIssueResult Result { get; set; } = null!;
    [Parameter] public string? OrderNumber { get; set; }
    [Parameter, EditorRequired] public PosTotals Totals { get; set; } = null!;
    [Parameter] public PosPayment  Payment { get; set; }
    [Parameter] public bool    Paper { get; set; }
    [Parameter] public string? DetailsHref { get; set; }
    [Parameter] public EventCallback OnNew { get; set; }
    /// <summary>
    /// Czy e-paragony są zapisywane? Tylko do wyboru etykiety stanu („jeszcze nie dotarł” albo
    /// „wysłany (program nie zapisuje e-paragonów)”).
    /// </summary>
    [Parameter] public bool EReceiptsStored { get; set; } = true;
    /// <summary>
    /// Sekundy do automatycznego powrotu do nowej sprzedaży; 0 wyłącza odliczanie.
    /// </summary>
    [Parameter] public int AutoReturnSeconds { get; set; } = 8;

    /// <summary>
    /// Root token for the component's lifetime; each run token is linked to it, so cancelling it in
    /// DisposeAsync stops whichever loop is running.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Token of the current RunAsync loop; the old one is cancelled and replaced each time a new
    /// ReceiptId arrives.
    /// </summary>
    private CancellationTokenSource? _run;
    private PosReceiptStatus? _status;
    private string?           _qrSvg;
    private bool              _linksEnabled;
    private bool              _pollingDone;
    private bool              _paused;
    /// <summary>
    /// Seconds left before returning to a new sale; null means the countdown hasn't started or was
    /// restarted, and the next Countdown call sets it to AutoReturnSeconds.
    /// </summary>
    private int?              _left;
    /// <summary>
    /// Moment the current receipt was first shown, taken from the injected TimeProvider so the
    /// 20-second QR wait uses the same clock as the timer.
    /// </summary>
    private DateTimeOffset    _shownAt;
    /// <summary>
    /// ReceiptId the state below belongs to; a repeated parameter set with the same id keeps the
    /// state instead of restarting polling.
    /// </summary>
    private string? _for;

    private static readonly TimeSpan QrWait = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Paper wins if either the parameter or the polled status says the receipt was printed.
    /// </summary>
    private bool IsPaper      => Paper || _status?.Paper == true;
    private bool ShowQrArea   => !IsPaper && (_linksEnabled || _qrSvg != null);
    /// <summary>
    /// Maps the seconds left onto at most 12 dots. Example: AutoReturnSeconds 20 with 10 s left
    /// gives ceil(10 * 12 / 20) = 6 lit dots; with 8 seconds and 5 left it gives ceil(5 * 8 / 8) =
    /// 5. Max(1, …) keeps the divisor above zero.
    /// </summary>
    private int  DotsOn       => _left is { } left ? (int)Math.Ceiling(left * Math.Min(AutoReturnSeconds, 12) / (double)Math.Max(1, AutoReturnSeconds)) : 0;

    /// <summary>
    /// Checked top to bottom and the first match wins: a ready QR, then a polled e-receipt (its
    /// text depends on links being on and polling finished), then a pending Elzab e-receipt from
    /// the issue result, then the stored-receipts wait, else the not-stored label.
    /// </summary>
    private string EReceiptText => _qrSvg != null ? "gotowy — pokaż klientowi kod QR"
      : _status is { HasEReceipt: true }         ? (!_linksEnabled ? "gotowy" : !_pollingDone ? "przygotowuję kod QR…" : "gotowy. Kod QR nie jest dostępny — sprawdź go później na liście paragonów.")
      : Result.ElzabEReceiptPending || Result.Status == ReceiptIssueStatus.ElzabPending ? "przygotowuję — program pobierze go z drukarki sam"
      : EReceiptsStored                            ? (!_pollingDone ? "przygotowuję…" : "jeszcze nie dotarł. Paragon jest wystawiony — sprawdź e-paragon później na liście paragonów")
      :                                               "wysłany (program nie zapisuje e-paragonów)";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "k-done");
        builder.AddAttribute(2, "role", "status");
        builder.AddAttribute(3, "aria-live", "polite");
        // Any pointer press on the screen pauses the countdown; the callback is bound to this
        // component, so it re-renders after Pause sets the flag.
        builder.AddAttribute(4, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, Pause));

        // Nagłówek: numer paragonu, zamówienie, kwota, płatność.
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "k-done-head");
        builder.OpenElement(7, "span");
        builder.AddAttribute(8, "class", "k-done-check");
        builder.AddAttribute(9, "aria-hidden", "true");
        // Icon uses four sequence numbers starting at the one passed (10 to 13), so the next
        // element resumes at 15; the same gap follows every Icon call below.
        Icon(builder, 10, "check", 28, "3");
        builder.CloseElement();

        builder.OpenElement(15, "div");
        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "k-done-title");
        if (string.IsNullOrEmpty(Result.FiscalNumber))
        {
            builder.AddContent(18, "Paragon wystawiony");
        }
        else
        {
            builder.AddContent(19, "Paragon wystawiony, nr ");
            builder.OpenElement(20, "strong");
            builder.AddAttribute(21, "id", "kasa-done-number");
            builder.AddContent(22, Result.FiscalNumber);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "k-done-meta");
        builder.AddContent(26, OrderNumber);
        builder.AddContent(27, " · ");
        builder.AddContent(28, PosFormat.Money(Totals.ToPay));
        builder.AddContent(29, " · ");
        builder.AddContent(30, PosReceiptFactory.PaymentText(Payment));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Treść: reszta albo zapłacono, stan wydruku / e-paragonu, mail, kod QR.
        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "class", "k-done-body");
        builder.OpenElement(34, "div");
        builder.AddAttribute(35, "class", "k-done-left");

        // Change is shown only for cash with a positive change; card payments, a null change or
        // exact cash show the amount paid instead.
        if (Payment == PosPayment.Cash && Totals.Change is { } change && change > 0)
        {
            builder.OpenElement(36, "div");
            builder.AddAttribute(37, "class", "k-done-change");
            builder.AddMarkupContent(38, "<span>Wydaj resztę</span> ");
            builder.OpenElement(39, "strong");
            builder.AddAttribute(40, "id", "kasa-done-change");
            builder.AddContent(41, PosFormat.Money(change));
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(42, "div");
            builder.AddAttribute(43, "class", "k-done-change k-done-paid");
            builder.AddMarkupContent(44, "<span>Zapłacono</span> ");
            builder.OpenElement(45, "strong");
            builder.AddContent(46, PosFormat.Money(Totals.ToPay));
            builder.CloseElement();
            builder.CloseElement();
        }

        // The already-issued note and the error note are checked separately, so both can appear
        // together.
        if (Result.Status == ReceiptIssueStatus.AlreadyIssued)
            builder.AddMarkupContent(47, "<div class=\"k-done-note\">Ten paragon był już wystawiony — nie drukowaliśmy go drugi raz.</div>");
        if (Result.Error != null)
            builder.AddMarkupContent(48, "<div class=\"k-done-note\">Paragon jest wystawiony, ale program nie dokończył zapisu szczegółów. Sprawdź go na liście paragonów.</div>");

        builder.OpenElement(49, "div");
        builder.AddAttribute(50, "class", "k-done-status");
        builder.AddAttribute(51, "id", "kasa-done-kind");
        // IsPaper can turn true once the polled status reports paper, which switches this line
        // from the e-receipt text to the print label.
        if (IsPaper)
        {
            Icon(builder, 52, "printer", 18);
            builder.AddContent(56, " ");
            builder.AddMarkupContent(57, "<span>Wydrukowano na papierze</span>");
        }
        else
        {
            Icon(builder, 58, "mail", 18);
            builder.AddContent(62, " ");
            builder.OpenElement(63, "span");
            builder.AddContent(64, "E-paragon: ");
            builder.AddContent(65, EReceiptText);
            builder.CloseElement();
        }
        builder.CloseElement();

        // The mail line appears only after a polled status reports email delivery; the text
        // prefers sent, then the send error, then waiting.
        if (_status is { EmailDelivery: true } mail)
        {
            builder.OpenElement(66, "div");
            builder.AddAttribute(67, "class", "k-done-status");
            Icon(builder, 68, "mail", 18);
            builder.AddContent(72, " ");
            builder.OpenElement(73, "span");
            builder.AddContent(74, mail.EmailSentAt != null ? "Wysłano na " + mail.BuyerEmail
                : !string.IsNullOrEmpty(mail.EmailSentError) ? "Mail nie wyszedł — " + mail.EmailSentError
                : "Mail wyjdzie razem z e-paragonem");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        if (ShowQrArea)
        {
            builder.OpenElement(75, "div");
            builder.AddAttribute(76, "class", "k-done-qr");
            // After polling finishes without a link the QR box stays empty; EReceiptText then
            // tells the cashier to check later.
            if (_qrSvg != null)
            {
                builder.OpenElement(77, "div");
                builder.AddAttribute(78, "class", "k-qr");
                builder.AddAttribute(79, "id", "kasa-done-qr");
                // The SVG from PosQrCode is inserted as raw markup, not escaped text.
                builder.AddContent(80, new MarkupString(_qrSvg));
                builder.CloseElement();
                builder.AddMarkupContent(81, "<span>Zeskanuj telefonem —<br>paragon zostanie z Tobą</span>");
            }
            else if (!_pollingDone)
            {
                builder.AddMarkupContent(82, "<div class=\"k-qr k-qr-wait\"><div class=\"k-spinner\" aria-hidden=\"true\"></div></div>");
                builder.AddMarkupContent(83, "<span>Kod QR e-paragonu pojawi się za chwilę…</span>");
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        // Stopka: nowa sprzedaż, odliczanie, szczegóły.
        builder.OpenElement(84, "div");
        builder.AddAttribute(85, "class", "k-done-foot");
        builder.OpenElement(86, "button");
        builder.AddAttribute(87, "type", "button");
        builder.AddAttribute(88, "class", "k-done-new");
        builder.AddAttribute(89, "id", "kasa-new");
        // The button calls OnNew directly, whatever the countdown or pause state.
        builder.AddAttribute(90, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnNew));
        builder.AddContent(91, "Nowa sprzedaż ");
        builder.AddMarkupContent(92, "<kbd>Enter</kbd>");
        builder.CloseElement();

        builder.OpenElement(93, "div");
        builder.AddAttribute(94, "class", "k-done-timer");
        builder.AddAttribute(95, "aria-live", "off");
        // Disabled shows an empty span, paused shows the stopped note, a running countdown shows
        // seconds and dots, and a null _left while enabled means Countdown is still holding for
        // the QR.
        if (AutoReturnSeconds <= 0)
        {
            builder.AddMarkupContent(96, "<span></span>");
        }
        else if (_paused)
        {
            builder.AddMarkupContent(97, "<span>Odliczanie zatrzymane</span>");
        }
        else if (_left is { } left)
        {
            builder.OpenElement(98, "span");
            builder.AddContent(99, "Wracam za ");
            builder.AddContent(100, left);
            builder.AddContent(101, " s");
            builder.CloseElement();
            builder.OpenElement(102, "span");
            builder.AddAttribute(103, "class", "k-done-dots");
            builder.AddAttribute(104, "aria-hidden", "true");
            // The dot count is capped at 12 whatever AutoReturnSeconds is; DotsOn maps the
            // remaining time onto the same cap.
            int dots = Math.Min(AutoReturnSeconds, 12);
            for (int i = 0; i < dots; i++)
            {
                builder.OpenElement(105, "i");
                builder.AddAttribute(106, "class", i < DotsOn ? "on" : "");
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(107, "<span>Przygotowuję kod QR…</span>");
        }
        builder.CloseElement();

        if (DetailsHref != null)
        {
            builder.OpenElement(108, "a");
            builder.AddAttribute(109, "class", "k-done-link");
            builder.AddAttribute(110, "href", DetailsHref);
            builder.AddContent(111, "Szczegóły paragonu");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Adds a KasaIcon with parameters at seq+1 to seq+3; Stroke is passed only when given, so
    /// otherwise the icon keeps its own default.
    /// </summary>
    private static void Icon(RenderTreeBuilder builder, int seq, string name, int size, string? stroke = null)
    {
        builder.OpenComponent<KasaIcon>(seq);
        builder.AddComponentParameter(seq + 1, "Name", name);
        builder.AddComponentParameter(seq + 2, "Size", size);
        if (stroke != null) builder.AddComponentParameter(seq + 3, "Stroke", stroke);
        builder.CloseComponent();
    }

    protected override void OnParametersSet()
    {
        // Same receipt: polling and countdown go on, so parent re-renders don't restart the
        // screen.
        if (_for == ReceiptId) return;
        // Every per-receipt field is reset before the new loop starts, so values from the previous
        // receipt never show.
        _for = ReceiptId; _status = null; _qrSvg = null; _pollingDone = false; _paused = false; _left = null;
        _shownAt = Time.GetUtcNow();

        // Ustawienie czytane RAZ.
        try { _linksEnabled = !Paper && Links.LinksEnabled; } catch { _linksEnabled = false; }

        // Fire-and-forget; the loop stops through _run when ReceiptId changes or the component is disposed.
        _run?.Cancel(); _run?.Dispose();
        // Linking to _cts means disposing the component also cancels this run; the previous run
        // was cancelled and disposed just above.
        _run = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
        // The id is passed as an argument, so the loop keeps polling the receipt it was started
        // for even after ReceiptId changes.
        _ = RunAsync(ReceiptId, _run.Token);
    }

    /// <summary>
    /// Dotknięcie ekranu zatrzymuje odliczanie.
    /// </summary>
    private void Pause() => _paused = true;

    /// <summary>
    /// Co sekundę doczytuje stan paragonu (najwyżej 30 razy, aż będzie komplet) i odlicza ekran.
    /// </summary>
    private async Task RunAsync(string receiptId, CancellationToken ct)
    {
        try
        {
            // The timer runs on the injected TimeProvider, so its ticks follow the same clock as
            // _shownAt.
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1), Time);
            for (int tick = 0; !ct.IsCancellationRequested; tick++)
            {
                // Polling stops after at most 30 ticks or once marked done; after that the loop
                // keeps ticking only for the countdown.
                if (tick < 30 && !_pollingDone)
                {
                    var status = await Reader.StatusAsync(receiptId, ct);
                    // Checked again after each await, so a run cancelled during the call doesn't
                    // overwrite state that now belongs to a newer receipt.
                    ct.ThrowIfCancellationRequested();
                    _status = status;

                    // The link is requested only while links are on and no QR exists yet; once a
                    // QR is built it is not fetched again.
                    bool takeLink = _linksEnabled && _qrSvg == null;
                    string? link = takeLink ? await Links.GetLinkAsync(receiptId, ct) : null;
                    ct.ThrowIfCancellationRequested();

                    if (link != null)
                    {
                        _qrSvg = PosQrCode.Svg(link);
                        // Null restarts the countdown from AutoReturnSeconds on this same tick,
                        // giving the customer the full time to scan.
                        _left  = null;   // odliczanie od nowa
                    }

                    // The fiscal part counts as complete for paper, for a null status, or when the
                    // e-receipt exists.
                    bool fiscal = IsPaper || _status is null || _status.HasEReceipt;
                    bool qrOk   = !_linksEnabled || _qrSvg != null;
                    // Mail counts as complete when no email delivery was asked for, when it was
                    // sent, or when an error was recorded.
                    bool mailOk = _status?.EmailDelivery != true || _status.EmailSentAt != null || !string.IsNullOrEmpty(_status.EmailSentError);

                    // Tick 29 is the 30th poll, so polling is marked done then even if something
                    // is still missing; Countdown then stops holding and the texts switch to their
                    // check-later forms.
                    if ((fiscal && qrOk && mailOk) || tick == 29) _pollingDone = true;
                }

                Countdown();
                // Rendering goes through InvokeAsync because after its awaits the loop may run
                // outside the renderer's context.
                await InvokeAsync(StateHasChanged);
                // When the countdown reaches 0 and the screen isn't paused, OnNew runs once and
                // the loop returns. With 8 seconds, the first counted tick sets 8 and the ninth
                // reaches 0.
                if (_left == 0 && !_paused) { await InvokeAsync(OnNew.InvokeAsync); return; }
                // Returns false once the timer is disposed; cancellation throws instead and is
                // caught below.
                if (!await timer.WaitForNextTickAsync(ct)) return;
            }
        }
        catch (OperationCanceledException) { }
        catch (ObjectDisposedException)    { }
    }

    /// <summary>Odlicza auto-powrót; czekając na kod QR (do 20 s) nie odlicza.</summary>
    private void Countdown()
    {
        // Nothing counts while auto-return is off or paused; _left keeps its value.
        if (AutoReturnSeconds <= 0 || _paused) return;
        // Holds the countdown while a QR may still come: links on, not paper, no QR, polling not
        // done and under 20 s since shown. After 20 s it counts down even without a QR.
        if (_linksEnabled && !IsPaper && _qrSvg == null && !_pollingDone && Time.GetUtcNow() - _shownAt < QrWait) return;

        // Starts at AutoReturnSeconds when null, then drops one per tick and never goes below 0.
        _left = _left is { } left ? Math.Max(0, left - 1) : AutoReturnSeconds;
    }

    /// <summary>
    /// The root token is cancelled first, so the linked run token is cancelled before it is
    /// disposed.
    /// </summary>
    public ValueTask DisposeAsync() { _cts.Cancel(); _run?.Dispose(); _cts.Dispose(); return ValueTask.CompletedTask; }
}
