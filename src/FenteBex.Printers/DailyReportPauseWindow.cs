namespace FenteBex.Printers
{
    /// <summary>
    /// Interval [<see cref="Threshold"/>, <see cref="ResumeAt"/>) during which receipt
    /// fiscalization is paused after the daily report.
    /// </summary>
    public readonly record struct DailyReportPauseWindow(DateTime Threshold, DateTime ResumeAt);
}
