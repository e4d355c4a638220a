namespace FenteBex.Printers.Models;

/// <summary>
/// Wskazuje ostatni raport dobowy danej drukarki. Nie zawiera danych finansowych —
/// te wartości żyją w <see cref="DailyReport"/>.
/// </summary>
public sealed record DailyReportPointer(int LastReportNumber, string PrinterUniqueNumber)
{
    public const int MaxReportNumber = 100_000;

    /// <summary>
    /// Valid numbers are 1 to 100000 inclusive; zero and negatives are rejected.
    /// </summary>
    public static bool IsValidNumber(int number) =>
        number > 0 && number <= MaxReportNumber;

    /// <summary>
    /// Converts the printer's next report number into the last one made, for example next 57 gives
    /// last 56, and next 1 gives 0 when no report exists yet.
    /// </summary>
    public static int LastFromNext(int next)
    {
        if (!IsValidNumber(next))
            throw new InvalidOperationException("Drukarka podała numer raportu dobowego poza zakresem.");
        return next - 1;
    }
};
