/*
 * Marks a locally stored receipt that has no printer number as issued when an e-receipt arrives
 * carrying its identifier and a matching amount, then reports that number to the ERP or, if no ERP
 * is configured, to the OMS. TryHealAsync takes a per-receipt gate shared with the fiscalization
 * loop. If the gate is busy, it starts RunDeferredAsync in the background, which polls until the
 * gate frees or a deadline passes. Both paths run HealCoreAsync only while holding the gate and
 * release it in a finally block. HealCoreAsync checks the receipt, validates the e-receipt and
 * saves the number locally before any external call.
 */
using FenteBex.MAUI.Shared.Data;
using FenteBex.MAUI.Shared.ExternalApi.Interfaces;
using FenteBex.Printers;
using FenteBex.Printers.Models;
using MidaDex;
using Microsoft.Extensions.Logging;

namespace FenteBex.MAUI.Shared.Services;

/// <summary>
/// Wynik próby uzdrowienia paragonu przez e-paragon (<see cref="EReceiptHealer"/>).
/// </summary>
public enum EReceiptHealOutcome
{
    /// <summary>Nie dotyczy (brak paragonu, paragon z aplikacji albo błąd) — nic nie zmieniono.</summary>
    NotApplicable,
    /// <summary>Paragon ma już numer z drukarki — e-paragon niczego nie zmienia.</summary>
    AlreadyFiscalized,
    /// <summary>E-paragon odrzucony: brak numeru dokumentu albo inna kwota.</summary>
    Rejected,
    /// <summary>Paragon jest lokalnie oznaczony jako wystawiony, ale systemu zewnętrznego nie dało się dotknąć.</summary>
    HealedLocallyOnly,
    /// <summary>Paragon obsługiwany przez pętlę fiskalizacji — sprawdzenie odroczone.</summary>
    Deferred,
    /// <summary>Paragon wyleczony lokalnie i w systemie zewnętrznym.</summary>
    Healed
}

/// <summary>
/// Uzdrawia paragony zapisane bez numeru z drukarki: gdy przyjdzie e-paragon z identyfikatorem
/// paragonu i zgodną kwotą, zapisuje numer lokalnie i oznacza paragon w ERP albo OMS.
/// </summary>
[LogSource("eParagony (WebSocket)")]
public sealed class EReceiptHealer
{
    private readonly ILogger<EReceiptHealer> _log;
    private readonly DatabaseTools _db;
    private readonly ReceiptProcessingGate _gate;
    private readonly TimeProvider _time;
    /// <summary>
    /// Internal setters let code in the same assembly change the timing. With the defaults of 5
    /// seconds and 5 minutes, a deferred check makes about 60 attempts before giving up.
    /// </summary>
    internal TimeSpan DeferredPollInterval { get; set; } = TimeSpan.FromSeconds(5);
    internal TimeSpan DeferredMaxWait { get; set; } = TimeSpan.FromMinutes(5);

    public EReceiptHealer(ILogger<EReceiptHealer> log, DatabaseTools db, ReceiptProcessingGate gate, TimeProvider time) 
    { _log = log; _db = db; _gate = gate; _time = time; }

    // Ostatnie odroczone sprawdzenie (zadanie w tle).
    internal Task? LastDeferred { get; private set; }

    /// <summary>
    /// A blank id returns NotApplicable without touching the gate. Any exception that escapes
    /// healing, such as a database or matcher failure, is logged and mapped to NotApplicable, so
    /// callers never see a throw.
    /// </summary>
    internal async Task<EReceiptHealOutcome> TryHealAsync(
        FiscalUserSettings settings, IOmsAPI? api, IErpAPI? erpApi,
        string receiptId, string eReceiptJson, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(receiptId)) return EReceiptHealOutcome.NotApplicable;
        try
        {
            // Jeden paragon naraz: bramka wspólna z pętlą fiskalizacji.
            if (!_gate.TryEnter(receiptId))
            {
                // Paragon obsługuje właśnie pętla fiskalizacji — sprawdzenie odroczone do jej zakończenia.
                LastDeferred = Task.Run(() => RunDeferredAsync(settings, api, erpApi, receiptId, eReceiptJson, ct));
                // The caller gets Deferred at once. Only the most recent background task is kept
                // in LastDeferred, and it receives the same cancellation token.
                _log.LogDebug("Paragon {ReceiptId} jest właśnie obsługiwany przez pętlę fiskalizacji — sprawdzę go po zakończeniu.", receiptId);
                return EReceiptHealOutcome.Deferred;
            }
            try
            {
                // The gate is released in finally even when HealCoreAsync throws, so a failed
                // attempt never leaves the receipt locked for the fiscalization loop.
                return await HealCoreAsync(settings, api, erpApi, receiptId, eReceiptJson, ct).ConfigureAwait(false);
            }
            finally { _gate.Exit(receiptId); }
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Nie udało się sprawdzić, czy paragon {ReceiptId} trzeba oznaczyć jako wystawiony: {Msg}",
                receiptId, ex.Message);
            return EReceiptHealOutcome.NotApplicable;
        }
    }

    /// <summary>
    /// The delay comes before the first check, so even a gate that frees immediately waits one
    /// interval. IsBusy is checked first, but TryEnter can still lose a race to another caller; the
    /// loop then simply retries. The heal outcome is discarded. Cancellation or any failure is only
    /// logged, so the task always completes without faulting.
    /// </summary>
    private async Task RunDeferredAsync(
        FiscalUserSettings settings, IOmsAPI? api, IErpAPI? erpApi,
        string receiptId, string eReceiptJson, CancellationToken ct)
    {
        try
        {
            var deadline = _time.GetUtcNow() + DeferredMaxWait;
            do
            {
                await Task.Delay(DeferredPollInterval, _time, ct).ConfigureAwait(false);
                // Czekamy, aż bramka zwolni paragon.
                if (!_gate.IsBusy(receiptId) && _gate.TryEnter(receiptId))
                {
                    try
                    {
                        await HealCoreAsync(settings, api, erpApi, receiptId, eReceiptJson, ct).ConfigureAwait(false);
                        return;
                    }
                    finally { _gate.Exit(receiptId); }
                }
            } while (_time.GetUtcNow() < deadline);
            // The cast truncates the minutes, so a 90-second limit would be logged as 1.
            _log.LogDebug("Paragon {ReceiptId} nadal obsługiwany po {Minutes} min — rezygnuję z odroczonego sprawdzenia e-paragonu.",
                receiptId, (int)DeferredMaxWait.TotalMinutes);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Odroczone sprawdzenie e-paragonu dla paragonu {ReceiptId} nie powiodło się: {Msg}",
                receiptId, ex.Message);
        }
    }

    /// <summary>
    /// The caller must already hold the gate for receiptId. The checks run in order: receipt
    /// missing, already numbered, then issued in the app. Only after all three pass is the
    /// e-receipt JSON examined.
    /// </summary>
    private async Task<EReceiptHealOutcome> HealCoreAsync(
        FiscalUserSettings settings, IOmsAPI? api, IErpAPI? erpApi,
        string receiptId, string eReceiptJson, CancellationToken ct)
    {
        var receipt = await _db.GetReceiptWithProducts(receiptId).ConfigureAwait(false);
        if (receipt is null) return EReceiptHealOutcome.NotApplicable;              // paragonu już nie ma
        if (receipt.FiscalId is not null)
        {
            _log.LogDebug("{Order}|Paragon {ReceiptId} ma już numer z drukarki ({Number}) — e-paragon niczego nie zmienia.",
                receipt.OrderNumber, receiptId, receipt.FiscalId);
            return EReceiptHealOutcome.AlreadyFiscalized;
        }
        // Paragon wystawiony w aplikacji — e-paragon go tu nie dotyczy.
        if (ReceiptSources.IsIssuedInApp(receipt.Source)) return EReceiptHealOutcome.NotApplicable;

        // NoDocumentNumber and AmountMismatch reject the e-receipt. AmountUnknown only logs and
        // then continues to heal. Every other result falls through to saving m.Number.
        var m = EReceiptMatcher.Check(eReceiptJson, receipt.Products);
        switch (m.Result)
        {
            case EReceiptMatchResult.NoDocumentNumber:
                _log.LogWarning("{Order}|Odebrano e-paragon bez numeru dokumentu dla paragonu {ReceiptId} zapisanego bez numeru — nie mogę oznaczyć go jako wystawionego.",
                    receipt.OrderNumber, receiptId);
                return EReceiptHealOutcome.Rejected;
            case EReceiptMatchResult.AmountMismatch:
                // Ten sam identyfikator, inna kwota — paragonu nie oznaczamy.
                _log.LogError("{Order}|Odebrano e-paragon z identyfikatorem tego paragonu (dokument {Number}), ale z inną kwotą: {EReceiptTotal} zł zamiast {Expected} zł. Nie oznaczam paragonu jako wystawionego — sprawdź w drukarce, czy paragon dla tego zamówienia istnieje.",
                    receipt.OrderNumber, m.Number, m.EReceiptTotal, m.ExpectedTotal);
                return EReceiptHealOutcome.Rejected;  // nie oznaczamy jako wystawionego
            case EReceiptMatchResult.AmountUnknown:
                _log.LogWarning("{Order}|E-paragon (dokument {Number}) nie zawiera kwoty — nie mogę porównać jej z kwotą paragonu {Expected} zł.",
                    receipt.OrderNumber, m.Number, m.ExpectedTotal);
                break;
        }

        // The local write happens before any external system is touched. Later failures return
        // HealedLocallyOnly without undoing this write.
        await _db.AssignPrinterReceiptNumber(receiptId, m.Number).ConfigureAwait(false);
        _log.LogWarning("{Order}|E-paragon potwierdził wystawienie paragonu {Number}, który był zapisany z błędem — oznaczam go jako wystawiony.",
            receipt.OrderNumber, m.Number);

        // Local time is what gets sent to the ERP or OMS as the receipt time, while the mark-due
        // record below uses UTC.
        var now = _time.GetLocalNow().DateTime;
        // Zapis terminu oznaczenia paragonu w BaseLinkerze.
        if (ErpBaseReceiptMarker.IsEnabled(settings))
        {
            try
            {
                // A failure here is only logged and never changes the outcome returned below.
                await _db.SetOmsMarkDue(receiptId, _time.GetUtcNow().UtcDateTime).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "{Order}|Nie mogę zapisać, że paragon {ReceiptId} trzeba oznaczyć w BaseLinkerze: {Msg}",
                    receipt.OrderNumber, receiptId, ex.Message);
            }
        }
        // Once an ERP provider is set, the OMS is never called, even when the ERP is unreachable
        // or its call fails.
        if (settings.ErpProvider != ErpProviderType.None)                              // ERP ma pierwszeństwo przed OMS
        {
                    if (erpApi is null) 
                    { 
                _log.LogWarning("{Order}|Paragon {Number} zapisany lokalnie, ale brak połączenia z {App} — nie oznaczę go tam.",
                    receipt.OrderNumber, m.Number, settings.ErpProvider); 
                        return EReceiptHealOutcome.HealedLocallyOnly; 
                    }
            try { await erpApi.SetReceipt(receiptId, m.Number, now, false, ct).ConfigureAwait(false); } 
            catch (Exception ex) 
            { 
                _log.LogError(ex, "{Order}|Paragon {Number} zapisany lokalnie, ale nie udało się oznaczyć go w {App}: {Msg}",
                    receipt.OrderNumber, m.Number, settings.ErpProvider, ex.Message); 
                return EReceiptHealOutcome.HealedLocallyOnly; 
            }
            // Healed is returned only after the ERP call completes without throwing.
            return EReceiptHealOutcome.Healed;
        }
        // This is reached only with no ERP provider configured; a missing OMS client leaves the
        // receipt healed locally only.
        if (api is null) 
        { 
            _log.LogWarning("{Order}|Paragon {Number} zapisany lokalnie, ale brak skonfigurowanego {App} — nie oznaczę go tam.",
                    receipt.OrderNumber, m.Number, settings.ApplicationType); 
            return EReceiptHealOutcome.HealedLocallyOnly; 
        }
        try { await api.SetOMSReceipt(receiptId, m.Number, now, false, ct).ConfigureAwait(false); }
        catch (Exception ex) 
        { 
            _log.LogError(ex, "{Order}|Paragon {Number} zapisany lokalnie, ale nie udało się oznaczyć go w {App}: {Msg}",
                receipt.OrderNumber, m.Number, settings.ApplicationType, ex.Message); 
            return EReceiptHealOutcome.HealedLocallyOnly; 
        }
        return EReceiptHealOutcome.Healed;
    }
}
