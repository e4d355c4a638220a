/*
 * Holds the state of one point-of-sale cart and drives the receipt through the stages Editing,
 * Issuing, Done, Unknown and TrainingDone, with one lock guarding the shared fields. An issue
 * request goes from IssueAsync to RunAsync to IssueCoreAsync. There the cart is validated, its PLU
 * lines are checked, card or BLIK is authorised, an order number is drawn and the receipt is
 * printed and audited. RunAsync then maps the outcome back to a stage. Training mode swaps in a
 * paper cart, completes sales without printing and expires after an idle limit. The Changed event
 * tells views about each state change, and PosCash computes suggested cash amounts.
 */
using FenteBex.MAUI.Shared.Data;
using FenteBex.MAUI.Shared.FiscalHelper;
using FenteBex.Printers;
using MidaDex;
using Microsoft.Extensions.Logging;

namespace FenteBex.MAUI.Shared.Services.Pos;

/// <summary>Stan koszyka i wystawiania paragonu.</summary>
[LogSource("Kasa")]
public sealed class PosCartState(ReceiptIssuingService issuing, PosNumberService numbers,
                                 PosPluGuard pluGuard, FiscalSettingsResolver settingsResolver,
                                 FiscalLicenseMode license, PosAuditService audit, PosPaymentService payments,
                                 PosManagerSession managerSession, TimeProvider time,
                                 ILogger<PosCartState> log)
{
    /// <summary>Czas bezczynności, po którym kończy się ćwiczenie.</summary>
    public static readonly TimeSpan TrainingIdleLimit = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Guards the cart, stage, pending task, session and training fields. Most mutators take it
    /// before touching them.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Holds the in-flight issue task. It is set in IssueAsync and cleared at the end of RunAsync,
    /// and while it is set, repeat calls get this same task.
    /// </summary>
    private Task<PosIssueAttempt>? _pending;
    /// <summary>
    /// _paperAfterTraining holds the cart's paper choice from before training, so that ending
    /// training restores it.
    /// </summary>
    private bool _training, _paperAfterTraining;
    /// <summary>
    /// The time of the last training activity, which ExpireTrainingCore compares with
    /// TrainingIdleLimit.
    /// </summary>
    private DateTimeOffset _trainingActivity;
    /// <summary>
    /// Gets a new value on every reset or replacement of the cart. Because it is part of
    /// PosSaleContext, a context captured for an earlier cart no longer matches.
    /// </summary>
    private Guid _cartSession = Guid.NewGuid();

    public PosCart Cart { get; private set; } = new();
    public PosUserInfo? Cashier { get; private set; }
    public string ReceiptId { get; private set; } = NewReceiptId();
    public string? OrderNumber { get; private set; }
    public PosCartStage Stage { get; private set; } = PosCartStage.Editing;
    public ReceiptIssueResult? LastResult { get; private set; }
    public DateTimeOffset? IssuingSince { get; private set; }

    /// <summary>Sumy paragonu w chwili wydruku. Ponowne zliczenie po wyczyszczeniu koszyka dawaloby
    /// zero i w podsumowaniu wyszło by „Paragon zapisany. Do zapłaty 0,00 zł”.</summary>
    public PosTotals? DoneTotals { get; private set; }
    /// <summary>
    /// Captured together with DoneTotals when a receipt reaches Done or a training sale completes.
    /// </summary>
    public PosPayment? DonePayment { get; private set; }
    public bool Initialized { get; private set; }

    /// <summary>Wywoływane po zmianie koszyka lub stanu wydruku. Wołającym należy odświeżać widok na wątku UI.</summary>
    public event Action? Changed;

    public bool CanEdit => Stage == PosCartStage.Editing;

    /// <summary>Id paragonu kasy: „KASA” i 8 znaków z Guid.</summary>
    public static string NewReceiptId() => "KASA" + Guid.NewGuid().ToString("N")[..8];

    /// <summary>Paragon elektroniczny nie jest dostępny w licencji tylko na papier lub bez
    /// ustawionego eParagonActive. Nie zależy od preferencji koszyka.</summary>
    public bool EReceiptAllowed(FiscalUserSettings settings) =>
        !license.IsPaperOnly && (settings.PrinterConnectionDetails?.eParagonActive ?? false);

    /// <summary>KID wymaga e-paragonu oraz protokołu Posnet.</summary>
    public static bool KidSupported(PrinterConnectionDetails? printer) =>
        printer is not null && printer.PrinterProtocol == PrinterProtocol.POSNET && printer.eParagonActive;

    /// <summary>Przełącznik KID jest widoczny wyłącznie w Posnet i podczas zwykłej sprzedaży.</summary>
    public bool KidAllowed(FiscalUserSettings settings, PosSettings pos) =>
        pos.EReceiptKidEnabled && !IsTraining && EReceiptAllowed(settings) &&
        KidSupported(settings.PrinterConnectionDetails);

    public void EnsureInitialized()
    {
        if (Initialized) return;
        NewCart();
    }

    public void NewCart()
    {
        lock (_sync)
        {
            // While a print is running the request is ignored, and no Notify is raised, so the
            // cart being printed is not replaced.
            if (Stage == PosCartStage.Issuing) return;
            // Paragon papierowy, chyba że ustawienia wybierają e-paragon i jest on dozwolony.
            FiscalUserSettings? s = _training ? null : settingsResolver.GetFiscalUserSettings(false);
            ResetCart(s is null || s.PosDefaultPaperReceipt || !EReceiptAllowed(s));
        }
        Notify();
    }

    private void ResetCart(bool paper)
    {
        Cart = new PosCart { Paper = paper };
        _cartSession = Guid.NewGuid();
        ApplyCashier(Cart);
        ReceiptId = NewReceiptId();
        OrderNumber = null;
        Stage = PosCartStage.Editing;
        LastResult = null;
        DoneTotals = null;
        IssuingSince = null;
        Initialized = true;
    }

    /// <summary>Wybór kasjera z ekranu logowania. Koszyk utworzony wcześniej dostaje nazwę.</summary>
    public void SetCashier(PosUserInfo? cashier)
    {
        lock (_sync)
        {
            // Ending training resets the cart with the old cashier's name, and the line below then
            // stamps it with the new cashier, since the stage is Editing after the reset.
            EndTraining("Tryb szkoleniowy wyłączony przy zmianie lub wylogowaniu kasjera.");
            Cashier = cashier;
            // A Done or Unknown cart keeps the name it was issued or checked under.
            if (Stage == PosCartStage.Editing) ApplyCashier(Cart);
        }
        Notify();
    }

    /// <summary>Zastępuje koszyk i jego znacznik sesji jako jedną widoczną zmianę stanu.</summary>
    public bool ReplaceCart(PosCart cart)
    {
        ArgumentNullException.ThrowIfNull(cart);
        lock (_sync)
        {
            // A receipt whose print outcome is unresolved cannot be replaced. The method returns
            // false and raises no Notify. A Done cart can be replaced.
            if (Stage is PosCartStage.Issuing or PosCartStage.Unknown) return false;
            Cart = cart;
            _cartSession = Guid.NewGuid();
            ApplyCashier(Cart);
            ReceiptId = NewReceiptId();
            OrderNumber = null;
            Stage = PosCartStage.Editing;
            LastResult = null;
            DoneTotals = null;
            IssuingSince = null;
            Initialized = true;
        }
        Notify();
        return true;
    }

    private void ApplyCashier(PosCart cart)
    {
        cart.CashierUserId = Cashier?.Id;
        cart.CashierName = Cashier?.Name;
    }

    public void Touch() => Notify();

    /// <summary>Wystawia paragon. Drugie wywołanie przy trwającym wydruku dostaje ten sam wynik
    /// zamiast drugiego paragonu — zamknięty koszyk i pojedyncze kliknięcie nie pozwalają na duplikat.</summary>
    public Task<PosIssueAttempt> IssueAsync(CancellationToken ct) =>
        IssueAsync(new PosSaleContext(PosSaleMode.Normal, SaleContext.CartSession), ct);

    /// <summary>Wystawia wyłącznie paragon widoczny na ekranie, gdy tryb sprzedaży pozostał niezmieniony.</summary>
    public Task<PosIssueAttempt> IssueAsync(PosSaleContext sale, CancellationToken ct)
    {
        Task<PosIssueAttempt> pending;
        lock (_sync)
        {
            // IsCurrentSale may first expire idle training, which resets the session and makes
            // this context stale.
            if (!IsCurrentSale(sale))
                return Task.FromResult(PosIssueAttempt.Invalid(
                    ["Tryb lub koszyk się zmienił. Wybierz płatność ponownie."]));
            // This is checked before the stage, because during a print the stage is Issuing and
            // the caller would otherwise get an error instead of the running task.
            if (_pending is not null) return _pending;
            if (Stage != PosCartStage.Editing)
                return Task.FromResult(PosIssueAttempt.Invalid([Stage == PosCartStage.Done
                    ? "Ten paragon jest już wystawiony — zacznij nowy."
                    : "Najpierw sprawdź, czy poprzedni paragon został wystawiony."]));
            // A training sale completes synchronously, with no Issuing stage and no pending task.
            if (sale.Mode == PosSaleMode.Training) return Task.FromResult(CompleteTraining());
            Stage = PosCartStage.Issuing;
            IssuingSince = time.GetUtcNow();
            // The task is stored inside the lock, so any later caller sees it.
            pending = _pending = RunAsync(ct);
        }
        Notify();
        return pending;
    }

    private async Task<PosIssueAttempt> RunAsync(CancellationToken ct)
    {
        // Oddajemy wątek, żeby `_pending` zostało przypisane pod `lock` przed dalszą pracą.
        await Task.Yield();
        PosIssueAttempt attempt;
        // Exceptions become an Invalid attempt with no Result, so the stage below returns to
        // Editing.
        try { attempt = await IssueCoreAsync(ct).ConfigureAwait(false); }
        catch (Exception ex)
        {
            log.LogError(ex, "Kasa|{ReceiptId}|Nie udało się przygotować paragonu", ReceiptId);
            attempt = PosIssueAttempt.Invalid(["Nie udało się przygotować paragonu: " + ex.Message]);
        }
        lock (_sync)
        {
            // An attempt without a Result, such as a validation or payment failure, keeps the
            // previous LastResult.
            LastResult = attempt.Result ?? LastResult;
            // Mapping: no result goes to Editing, issued goes to Done with captured totals,
            // Unknown status goes to Unknown, and any other status goes back to Editing.
            if (attempt.Result is null) Stage = PosCartStage.Editing;
            else if (attempt.Result.IsIssued)
            {
                Stage = PosCartStage.Done;
                DoneTotals = PosCartCalculator.Compute(Cart);
                DonePayment = Cart.Payment;
            }
            else
                Stage = attempt.Result.Status == ReceiptIssueStatus.Unknown
                    ? PosCartStage.Unknown : PosCartStage.Editing;
            IssuingSince = null;
            _pending = null;
        }
        Notify();
        return attempt;
    }

    private async Task<PosIssueAttempt> IssueCoreAsync(CancellationToken ct)
    {
        FiscalUserSettings settings = settingsResolver.GetFiscalUserSettings(false);
        bool eReceiptAllowed = EReceiptAllowed(settings);
        // e-paragon tylko bez preferencji papieru i z ustawionym serwerem SMTP.
        bool eReceiptCapable = eReceiptAllowed && !Cart.Paper && !string.IsNullOrWhiteSpace(settings.EmailSmtpHost);
        // Validation gets the name limit PosNames.MaxFor gives for the configured printer, and
        // whether an electronic receipt can actually be sent.
        PosValidation checkResult = PosCartCalculator.Validate(Cart,
            PosNames.MaxFor(settings.PrinterConnectionDetails), eReceiptCapable);
        if (!checkResult.IsValid) return PosIssueAttempt.Invalid(checkResult.Errors);

        // Any returned message aborts the sale before payment is taken.
        IReadOnlyList<string> removedLines = await pluGuard.CheckLinesAsync(Cart.Lines, ct).ConfigureAwait(false);
        if (removedLines.Count > 0) return PosIssueAttempt.Invalid(removedLines);

        // Karta i BLIK: autoryzacja przed wydrukiem — odmowa i brak połączenia nie wystawiają paragonu.
        // Pozostałe płatności nie przechodzą autoryzacji.
        if (Cart.Payment is PosPayment.Card or PosPayment.Blik)
        {
            // Uses the same calculator as the printed receipt, so the terminal is charged the
            // receipt's amount.
            decimal amount = PosCartCalculator.Compute(Cart).ToPay;
            // Ten sam paragon, płatność i kwota dają ten sam identyfikator operacji na terminalu.
            string attemptId = $"{ReceiptId}-{Cart.Payment}-{(long)(amount * 100)}";
            string title = PosReceiptFactory.PaymentText(Cart.Payment);
            PosPaymentRecord payment = await payments.PayAsync(attemptId, amount, title, ReceiptId,
                ct).ConfigureAwait(false);
            // A declined or unknown payment returns no Result, so the stage returns to Editing and
            // the cart stays for another try.
            if (payment.Status != PaymentTerminalStatus.Approved)
                return PosIssueAttempt.Invalid([payment.Status == PaymentTerminalStatus.Unknown
                    ? "Nie wiadomo, czy płatność przeszła — sprawdź na terminalu i spróbuj ponownie."
                    : "Płatność nie przeszła. Sprawdź na terminalu i spróbuj ponownie."]);
        }

        // Raz nadany numer zostaje na ponownych próbach tego samego paragonu.
        OrderNumber ??= await numbers.NextAsync(ct).ConfigureAwait(false);
        var receipt = PosReceiptFactory.Build(Cart, ReceiptId, OrderNumber, settings, eReceiptAllowed,
            time.GetLocalNow().DateTime);
        // It is given CancellationToken.None, so cancelling ct after payment does not interrupt
        // the print.
        ReceiptIssueResult result = await issuing.IssueAsync(receipt, ReceiptIssueOptions.ForKasa(),
            CancellationToken.None).ConfigureAwait(false);
        // Sumy minione przez wydruk, zanim koszyk zostanie wyczyszczony.
        PosTotals totals = PosCartCalculator.Compute(Cart);
        log.LogInformation("Kasa|{Order}|Paragon {ReceiptId}: {Status}, numer {Number}, kwota {Total} zł, kasjer {Cashier}",
            OrderNumber, ReceiptId, result.Status, result.FiscalNumber, totals.ToPay, Cart.CashierName);
        if (result.IsIssued)
        {
            // An audit failure is only logged. The issued result is still returned, so the stage
            // becomes Done.
            try { await AuditIssuedAsync(totals).ConfigureAwait(false); }
            catch (Exception ex)
            {
                log.LogError(ex, "Kasa|{ReceiptId}|Nie udało się zapisać wpisu audytu paragonu", ReceiptId);
            }
        }
        // The third argument is false here and true for a training sale.
        return new PosIssueAttempt([], result, false);
    }

    private async Task AuditIssuedAsync(PosTotals totals)
    {
        // The audit user is rebuilt from the cart's stored cashier with the Cashier role, or is
        // null when the cart has no cashier id.
        PosUserInfo? who = Cart.CashierUserId is { } cashierId
            ? new PosUserInfo(cashierId, Cart.CashierName ?? "", Data.PosRole.Cashier) : null;
        await audit.LogAsync("Paragon", who, $"{OrderNumber}: {totals.ToPay:0.00} zł, " +
            $"{PosReceiptFactory.PaymentText(Cart.Payment)}, pozycji {totals.ItemCount}", ReceiptId,
            CancellationToken.None).ConfigureAwait(false);
        // With no discount only the receipt entry is written.
        if (totals.Discount <= 0) return;
        // Każdy rabat z powodem i zgodą.
        List<string> lines = Cart.Lines.Where(l => l.DiscountAmount > 0)
            .Select(l => $"{l.Name} −{l.DiscountAmount:0.00} zł{Reason(l.Discount.Reason, l.Discount.ApprovedByName)}")
            .ToList();
        if (totals.CartDiscount > 0)
            lines.Add($"na całość −{totals.CartDiscount:0.00} zł{Reason(Cart.DiscountReason, Cart.DiscountApprovedByName)}");
        await audit.LogAsync("Rabat", who, $"{OrderNumber}: −{totals.Discount:0.00} zł ({string.Join("; ", lines)})",
            ReceiptId, CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>
    /// Empty parts are left out. For example, Reason("", "Kierownik") gives ", zgoda: Kierownik",
    /// and two blank values give "".
    /// </summary>
    internal static string Reason(string reason, string approvedBy) =>
        (string.IsNullOrWhiteSpace(reason) ? "" : ", powód: " + reason) +
        (string.IsNullOrWhiteSpace(approvedBy) ? "" : ", zgoda: " + approvedBy);

    /// <summary>Sprawdzenie stanu wydruku zakwestionowanego paragonu.</summary>
    public async Task<ReceiptIssueResult> RecheckAsync(CancellationToken ct)
    {
        // Outside the Unknown stage, or in training, a Rejected result is returned without asking
        // the printer or changing state.
        if (IsTraining || Stage != PosCartStage.Unknown)
            return new ReceiptIssueResult(ReceiptIssueStatus.Rejected, ReceiptId, null,
                "W ćwiczeniu nie sprawdzamy paragonu w drukarce.", null, false, null, null);
        // The printer is queried outside the lock.
        ReceiptIssueResult result = await issuing.RecheckAsync(ReceiptId, ct).ConfigureAwait(false);
        lock (_sync)
        {
            LastResult = result;
            // Stage is checked again because it may have changed during the await. A not-issued
            // answer leaves Unknown, so the seller can still reopen.
            if (Stage == PosCartStage.Unknown && result.IsIssued)
            {
                Stage = PosCartStage.Done;
                DoneTotals = PosCartCalculator.Compute(Cart);
                DonePayment = Cart.Payment;
            }
        }
        Notify();
        return result;
    }

    /// <summary>Sklep potwierdził, że paragonu nie ma. Na nowym id drukarka wydrukuje paragon ponownie.</summary>
    public void ReopenAsNewReceipt()
    {
        lock (_sync)
        {
            if (Stage != PosCartStage.Unknown) return;
            log.LogWarning("Kasa|{Order}|Sprzedawca potwierdził, że paragonu {ReceiptId} nie ma w drukarce — nowy paragon z tymi samymi pozycjami", OrderNumber, ReceiptId);
            // A new id makes the printer treat it as a different receipt. The order number is
            // cleared so the next issue draws a fresh one, while the lines and payment stay.
            ReceiptId = NewReceiptId();
            OrderNumber = null;
            Stage = PosCartStage.Editing;
            LastResult = null;
        }
        Notify();
    }

    private void Notify()
    {
        // Handler exceptions are logged at Debug and swallowed, so a failed view refresh does not
        // reach the method that changed the state.
        try { Changed?.Invoke(); }
        catch (Exception ex) { log.LogDebug(ex, "Kasa|Odświeżenie ekranu nie powiodło się"); }
    }

    public bool IsTraining { get { lock (_sync) return _training; } }
    public PosSaleContext SaleContext
    { get { lock (_sync) return new PosSaleContext(_training ? PosSaleMode.Training : PosSaleMode.Normal, _cartSession); } }
    public string? TrainingEndMessage { get; private set; } = "Włączona zwykła sprzedaż. Tryb szkoleniowy jest wyłączony.";

    /// <summary>Ćwiczenie wymaga odblokowanej sesji kierownika z identyfikatorem.</summary>
    public bool TryStartTraining()
    {
        lock (_sync)
        {
            // Requires an unlocked manager session with a numeric manager id, and no print in
            // progress or unresolved.
            if (!managerSession.IsUnlocked || managerSession.ManagerUserId is not int || Stage is PosCartStage.Issuing or PosCartStage.Unknown)
                return false;
            // Saved only when training starts fresh, so a restart does not overwrite it with the
            // training cart's paper setting.
            if (!_training) _paperAfterTraining = Cart.Paper;
            _training = true;
            _trainingActivity = time.GetUtcNow();
            TrainingEndMessage = null;
            ResetCart(true);
        }
        Notify();
        return true;
    }

    public void EndTraining(string reason = "Ćwiczenie zakończone.")
    {
        lock (_sync)
        {
            // Outside training this does nothing, so SetCashier can call it unconditionally.
            if (!_training) return;
            EndTrainingCore(reason);
        }
    }

    private void EndTrainingCore(string reason)
    {
        ResetCart(_paperAfterTraining);
        _training = false;
        TrainingEndMessage = reason + " Włączona zwykła sprzedaż. Koszyk jest pusty.";
        Notify();
    }

    public void DismissTrainingMessage() { TrainingEndMessage = null; Notify(); }

    /// <summary>Kończy ćwiczenie po przekroczeniu limitu bezczynności i zwraca, czy wygasło.</summary>
    public bool ExpireTraining() { lock (_sync) return ExpireTrainingCore(); }

    private bool ExpireTrainingCore()
    {
        // Example: with activity at 10:00, a check at 10:09 is under the limit and returns false,
        // while at 10:10 the difference equals the limit and training ends.
        if (!_training || time.GetUtcNow() - _trainingActivity < TrainingIdleLimit) return false;
        EndTrainingCore("Tryb szkoleniowy wyłączony po 10 minutach bezczynności.");
        return true;
    }

    public void TouchActivity()
    {
        lock (_sync)
        {
            // Expiry runs first, so activity after an idle period ends the training instead of
            // reviving it.
            ExpireTrainingCore();
            if (_training) _trainingActivity = time.GetUtcNow();
        }
    }

    public bool IsCurrentSale(PosSaleContext sale)
    {
        lock (_sync)
        {
            ExpireTrainingCore();
            // The sale must match both the current mode and the cart session, and any mode other
            // than Normal or Training is rejected.
            return sale == SaleContext && sale.Mode is PosSaleMode.Normal or PosSaleMode.Training;
        }
    }

    private PosIssueAttempt CompleteTraining()
    {
        // Validation uses a fixed limit of 40 and no electronic receipt. No payment, number or
        // printer is involved.
        PosValidation validation = PosCartCalculator.Validate(Cart, 40, false);
        if (!validation.IsValid) return PosIssueAttempt.Invalid(validation.Errors);
        DoneTotals = PosCartCalculator.Compute(Cart);
        DonePayment = Cart.Payment;
        LastResult = null;
        // In the TrainingDone stage IssueAsync rejects further sales until a new cart is started.
        Stage = PosCartStage.TrainingDone;
        _trainingActivity = time.GetUtcNow();
        log.LogInformation("Kasa|Ćwiczenie: {Method}, kwota {Total} zł; paragon nie został wystawiony",
            Cart.Payment, DoneTotals.ToPay);
        Notify();
        return new PosIssueAttempt([], null, true);
    }
}

/// <summary>Tryb ekranu oraz unikalny identyfikator koszyka użyty do jego otwarcia.</summary>
public readonly record struct PosSaleContext(PosSaleMode Mode, Guid CartSession);

/// <summary>Kwota banknotowa z odpowiadającym mu przyciskiem dla szybkiego przyjęcia.</summary>
public sealed record PosQuickCash(decimal Amount, bool IsExact);

/// <summary>Propozycje kwot kasjera dla przyjęcia gotówki.</summary>
public static class PosCash
{
    private static readonly decimal[] Denominations = [5, 10, 20, 50, 100, 200, 500];

    /// <summary>Kwoty podane przyciskami; wyliczane z ceny, żeby kasjer nie wpisywał wszystkiego ręcznie.</summary>
    public static IReadOnlyList<PosQuickCash> QuickAmounts(decimal total, int maxRounded = 4)
    {
        // A zero or negative total gives no suggestions.
        if (total <= 0) return [];
        List<PosQuickCash> result = [new PosQuickCash(total, true)];
        // Example: a total of 37.50 rounds up to 40, 40, 40, 50, 100, 200, 500, and these become
        // 40, 50, 100, 200. The strict comparison drops amounts equal to the total, which would
        // duplicate the exact button.
        IEnumerable<decimal> rounded = Denominations
            .Select(d => Math.Ceiling(total / d) * d)
            .Where(a => a > total).Distinct().Order().Take(maxRounded);
        result.AddRange(rounded.Select(a => new PosQuickCash(a, false)));
        return result;
    }

    /// <summary>
    /// Returns null when the received amount is too small. For example, 50 received for 37.50 gives
    /// 12.50 in change.
    /// </summary>
    public static decimal? Change(decimal total, decimal received) =>
        received >= total ? received - total : null;
}
