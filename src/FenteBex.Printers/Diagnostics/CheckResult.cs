namespace FenteBex.Printers.Diagnostics;

public enum CheckSeverity { Ok, Info, Warning, Error, Skipped }

/// <summary>
/// Wiersz listy diagnostyki. Id stabilne — po nim znajdujemy auto-naprawę.
/// </summary>
public sealed record CheckResult(
    string Id,
    string Group,
    string Title,
    CheckSeverity Severity,
    string Message,
    string? Hint = null,
    string? FixAction = null,
    string? Details = null);
