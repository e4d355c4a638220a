using System;
using FenteBex.Printers;
using FenteBex.Printers.Models;

namespace FenteBex.MAUI.Shared.Services;

/// <summary>
/// Immutabilny zestaw opcji emisji paragonu fiskalnego.
/// </summary>
/// <param name="PrinterOverride">
/// Nadpisanie połączenia z drukarką dla pojedynczego zamówienia; <c>null</c> (domyślnie) oznacza konfigurację domyślną.
/// </param>
/// <param name="CheckSameOrder">Sprawdzenie idempotencji (możliwa odpowiedź <c>SameOrder</c>).</param>
/// <param name="EnsureEReceiptListener">Zapewnienie nasłuchu eReceipt przed emisją.</param>
/// <param name="CheckAlreadyIssued">Sprawdzenie, czy paragon nie został już wydany.</param>
/// <param name="InAppChecks">Tryb sprawdzenia in-app.</param>
/// <param name="Logger">Logger dla diagnostyki emisji.</param>
/// <param name="LogPrefix">Prefiks wpisów w diagnostyce.</param>
/// <param name="ErrorId">Numer ref. błędu.</param>
/// <param name="Progress">Raportowanie etapów emisji.</param>
public sealed record ReceiptIssueOptions(
    PrinterConnectionDetails PrinterOverride = null,
    bool CheckSameOrder = true,
    bool EnsureEReceiptListener = false,
    bool CheckAlreadyIssued = true,
    bool InAppChecks = false,
    Microsoft.Extensions.Logging.ILogger Logger = null,
    string LogPrefix = "Kasa",
    string ErrorId = null,
    IProgress<ReceiptIssueStage> Progress = null)
{
    /// <summary>Domyślny zestaw opcji dla kasy.</summary>
    public static ReceiptIssueOptions ForKasa() => new() {
        CheckSameOrder = false,
        EnsureEReceiptListener = true,
        CheckAlreadyIssued = true,
        InAppChecks = true,
    };
}
