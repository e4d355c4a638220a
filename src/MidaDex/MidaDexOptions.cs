namespace MidaDex;

/// <summary>
/// Ustawienia MidaDex z sekcji konfiguracji <c>MidaDex</c>.
/// </summary>
public class MidaDexOptions
{
    public const string SectionName = "MidaDex";

    /// <summary>Połączenie SQLite bazy dziennika.</summary>
    public string ConnectionString { get; set; } = "";

    public string AppName { get; set; } = "";

    /// <summary>Przestrzenie nazw aplikacji, rozdzielone przecinkami; ich źródła dostają <see cref="AppLevel"/>.</summary>
    public string? AppNamespace { get; set; }

    public int FlushIntervalSeconds { get; set; } = 1;

    public RetentionOptions Retention { get; set; } = new();

    public string? DefaultLevel { get; set; } = "Information";

    public string? AppLevel { get; set; }

    /// <summary>Poziom dla kategorii (prefiksu nazwy źródła).</summary>
    public Dictionary<string, string> LevelOverrides { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Przeglądarka logów w trybie <c>InteractiveServer</c> (tylko host webowy).</summary>
    public bool InteractiveServer { get; set; }

    /// <summary>Zapisuje szablony wiadomości w słowniku MessageTemplates zamiast pełnego tekstu.</summary>
    public bool StoreMessageTemplates { get; set; }

    /// <summary>
    /// Wywoływane przed usunięciem wpisów: zwraca najwyższe <c>LogEntry.Id</c> objęte kopią
    /// zapasową; null lub wartość ujemna wstrzymuje sprzątanie.
    /// </summary>
    public Func<CancellationToken, Task<long?>>? BeforeRetentionAsync { get; set; }
}

public class RetentionOptions
{
    public int Days { get; set; } = 30;
    public int MaxRows { get; set; } = 100_000;
    public long MaxMegabytes { get; set; }
    public int IntervalMinutes { get; set; } = 60;
}
