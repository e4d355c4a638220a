/*
 * One stored log row; Properties holds JSON text that LogReader filters with json_extract, and
 * Message may be rebuilt from a template when read.
 */
namespace MidaDex.Data;

public class LogEntry
{
    public long Id { get; set; }
    public DateTime Timestamp { get; set; }
    public string Level { get; set; } = "";
    public string Message { get; set; } = "";
    public string? Exception { get; set; }
    public string? SourceContext { get; set; }
    public string? LogSource { get; set; }
    public string? Properties { get; set; }
    public string App { get; set; } = "";
}
