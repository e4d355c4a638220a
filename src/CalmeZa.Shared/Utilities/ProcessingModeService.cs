/*
 * Tracks config-only mode and manages three flag files under a data root: maintenance, staleness
 * acknowledgement and journal reset. Configure must run first; until then the paths are null,
 * every flag operation does nothing, and every flag reads as absent. File errors are swallowed
 * throughout. Changed is raised only by SetConfigOnly, and nothing in this class clears
 * config-only mode.
 */
using System;
using System.IO;

namespace CalmeZa.Shared.Utilities;

public sealed class ProcessingModeService
{
    private string? _maintenancePath;
    private string? _staleAckPath;
    private string? _journalResetPath;

    public event Action? Changed;

    public bool IsConfigOnly { get; private set; }
    public ConfigOnlyReason Reason { get; private set; }
    public int ThresholdHours { get; private set; }
    public DateTime? LastJournalDate { get; set; }

    public void Configure(int thresholdHours, string dataRoot)
    {
        ThresholdHours = thresholdHours;
        _maintenancePath = Path.Combine(dataRoot, "maintenance.flag");
        _staleAckPath = Path.Combine(dataRoot, "staleness-ack.flag");
        _journalResetPath = Path.Combine(dataRoot, "journal-reset.flag");
    }

    public bool MaintenanceFlagExists => _maintenancePath is not null && File.Exists(_maintenancePath);
    public bool StaleAckExists => _staleAckPath is not null && File.Exists(_staleAckPath);

    public void SetConfigOnly(ConfigOnlyReason reason)
    {
        IsConfigOnly = true;
        Reason = reason;
        Changed?.Invoke();
    }

    public void SetMaintenance(bool on)
    {
        if (on) WriteFlag(_maintenancePath);
        else DeleteFlag(_maintenancePath);
    }

    public void WriteStaleAck() => WriteFlag(_staleAckPath);

    public void RequestJournalReset(DateTime? date)
    {
        if (_journalResetPath is null) return;
        // Writes the date in round-trip "o" format, or an empty file when no date is given.
        try { File.WriteAllText(_journalResetPath, date?.ToString("o") ?? ""); } catch { }
    }

    public bool JournalResetPending => _journalResetPath is not null && File.Exists(_journalResetPath);

    /// <summary>
    /// Returns true whenever the file existed, even if its content is empty or unparsable, in which
    /// case date stays null. The file is deleted afterwards, so each reset is consumed once.
    /// </summary>
    public bool TryConsumeJournalReset(out DateTime? date)
    {
        date = null;
        if (_journalResetPath is null || !File.Exists(_journalResetPath)) return false;
        try
        {
            if (DateTime.TryParse(
                File.ReadAllText(_journalResetPath), null,
                System.Globalization.DateTimeStyles.RoundtripKind, out var d))
                date = d;
        }
        catch { }
        DeleteFlag(_journalResetPath);
        return true;
    }

    public void NotifyJournalDate(DateTime lastJournalDate)
    {
        // A threshold of zero or less disables the check. Otherwise the acknowledgement is removed
        // once the journal is fresh again: with 24 hours and a last date 3 hours ago, the flag is
        // deleted.
        if (ThresholdHours <= 0) return;
        if (StaleAckExists &&
            DateTime.Now - lastJournalDate <= TimeSpan.FromHours(ThresholdHours))
            DeleteFlag(_staleAckPath);
    }

    private static void WriteFlag(string? path)
    {
        if (path is null) return;
        // The timestamp is informational; the properties only test whether the file exists.
        try { File.WriteAllText(path, DateTime.Now.ToString("o")); } catch { }
    }

    private static void DeleteFlag(string? path)
    {
        if (path is null) return;
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }
}
