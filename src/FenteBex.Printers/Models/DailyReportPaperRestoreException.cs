/*
 * Marks a daily report that completed but whose paper-printing restore went unconfirmed; the cause
 * is kept as the inner exception.
 */
namespace FenteBex.Printers.Models;

public sealed class DailyReportPaperRestoreException : InvalidOperationException
{
    public DailyReportPaperRestoreException(Exception innerException)
        : base("Raport dobowy wykonany, ale nie udało się potwierdzić przywrócenia raportu na papierze. Sprawdź ustawienie drukarki.", innerException) { }

}
