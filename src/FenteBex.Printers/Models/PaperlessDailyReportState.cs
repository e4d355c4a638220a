namespace FenteBex.Printers.Models;

/// <summary>
/// Stan raportu dobowego bez papieru. <see cref="Supported"/> rozróżnia brak funkcji i jej błąd.
/// </summary>
public sealed record PaperlessDailyReportState(bool Supported, bool Enabled, string Message);
