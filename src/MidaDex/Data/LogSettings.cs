/*
 * Plain data holders for the log store: a settings row, counts from the last day, size
 * measurements, viewer filters and one page of results, with no behavior beyond the property
 * initializers below.
 */
namespace MidaDex.Data;

/// <summary>Ustawienia sprzątania dziennika: jeden wiersz, Id = 1.</summary>
public class LogSettings
{
    public int Id { get; set; }
    public int Days { get; set; }
    public int MaxRows { get; set; }
    public long MaxMegabytes { get; set; }
    public DateTime UpdatedAt { get; set; }
}

/// <summary>Liczby wpisów z ostatniej doby i rozmiar bazy.</summary>
public class LogStats
{
    public long Errors24h { get; set; }
    public long Warnings24h { get; set; }
    public long Infos24h { get; set; }
    public long DbSizeMb { get; set; }
}

/// <summary>Zajętość bazy dziennika.</summary>
public class LogCapacity
{
    public DateTime MeasuredUtc { get; set; }
    public long FileBytes { get; set; }
    public long DataBytes { get; set; }
    /// <summary>
    /// Nullable, unlike MeasuredUtc, so a measurement can carry no oldest timestamp.
    /// </summary>
    public DateTime? OldestUtc { get; set; }
    public long Rows { get; set; }
    public long ContentBytes { get; set; }
    public long ContentBytesLast7Days { get; set; }
    public long MaxMegabytes { get; set; }
}

/// <summary>Filtry przeglądarki logów.</summary>
public class LogQueryParams
{
    public DateTime? Since { get; set; }
    /// <summary>
    /// These filter lists start empty rather than null, so callers can add to them directly.
    /// </summary>
    public List<string> Levels { get; set; } = new();
    public List<string> AppFilters { get; set; } = new();
    /// <summary>
    /// A list of pairs rather than a dictionary, so the same key may appear more than once.
    /// </summary>
    public List<(string Key, string Value)> PropertyFilters { get; set; } = new();
    public string? Search { get; set; }
    public string? SourceFilter { get; set; }
    /// <summary>
    /// Defaults to 200 entries per page when the caller leaves it unset.
    /// </summary>
    public int PageSize { get; set; } = 200;
    /// <summary>Następna strona zaczyna się poniżej najmniejszego pokazanego Id.</summary>
    public long? BeforeId { get; set; }
}

public record LogPage(List<LogEntry> Entries, long FilteredTotal);
