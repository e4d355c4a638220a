using FenteBex.Printers;
using FenteBex.Printers.Models;
using System.Collections.Generic;

namespace FenteBex.MAUI.Shared.Services.Pos;

/// <summary>Wynik sprawdzenia paragonu przed drukowaniem — wszystkie błędy naraz, nie jeden po drugim</summary>
public sealed record PosValidation(IReadOnlyList<string> Errors)
{
    /// <summary>
    /// A single shared empty result, so callers compare it through IsValid rather than by list
    /// contents.
    /// </summary>
    public static PosValidation Ok { get; } = new(Array.Empty<string>());

    public bool IsValid => Errors.Count == 0;
}

/// <summary>Wynik próby wydruku: albo błędy sprawdzenia paragonu, albo odpowiedź drukarki</summary>
public sealed record PosIssueAttempt(IReadOnlyList<string> Errors, ReceiptIssueResult? Result, bool IsTraining = false)
{
    /// <summary>
    /// A failed check never reached the printer, so Result is null and the receipt is not marked as
    /// training.
    /// </summary>
    public static PosIssueAttempt Invalid(IReadOnlyList<string> errors) => new(errors, null);
}
