namespace FenteBex.Printers.Models;

/// <summary>Log wykonań raportów dobowych — osobna tabela od <see cref="DailyReport"/>.</summary>
public class DailyReportHistory
{
    [System.ComponentModel.DataAnnotations.Key]
    public int Id { get; set; }

    public DateTime PrintedAt { get; set; }
    public bool Success { get; set; }
    /// <summary>
    /// Not initialised, so it may be null on successful entries.
    /// </summary>
    public string ErrorMessage { get; set; }

    // Drukarka, w której wykonano raport — żeby log nie mieszał wpisów z różnych urządzeń.
    public string PrinterSerialNumber { get; set; }
}
