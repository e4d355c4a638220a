/*
 * Records and reads a per-device history of system settings in the local database. Writers build
 * an entry from a change list they have already computed, storing a full snapshot plus the
 * serialized diff. TrimAsync is a separate call that keeps the table bounded. Every method opens
 * its own context from the factory, so no database context is shared between calls.
 * BuildRestoreAsync loads one entry's snapshot and applies it onto the caller's settings objects
 * in place, then diffs the result against a JSON copy taken before the apply.
 */
using System.Text.Json;
using FenteBex.MAUI.Shared.Data;
using FenteBex.Printers;
using FenteBex.Printers.Models;
using MidaDex;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace FenteBex.MAUI.Shared.Services;

/// <summary>
/// Historia zmian ustawień systemowych w lokalnej bazie urządzenia (<c>SettingsHistory</c>).
/// <para>
/// Każdy wpis to pełna migawka (<c>SettingsSnapshot</c>) wraz z zestawieniem
/// zmian (<c>DiffJson</c>).
/// </para>
/// </summary>
[LogSource("Historia ustawień")]
public sealed class SettingsHistoryService
{
    /// <summary>
    /// Upper bound enforced only when TrimAsync runs; BuildEntry itself never checks it, so the
    /// table can briefly exceed it.
    /// </summary>
    public const int MaxEntries = 200;

    /// <summary>
    /// The same options serialize diffs in BuildEntry and deserialize them in ReadChanges, keeping
    /// written and read formats aligned.
    /// </summary>
    private static readonly JsonSerializerOptions _diffOptions = new()
    {
        WriteIndented = false,
    };

    private readonly IDbContextFactory<ApplicationDbContext> _dbFactory;
    private readonly TimeProvider _time;
    private readonly ILogger<SettingsHistoryService> _log;

    public SettingsHistoryService(IDbContextFactory<ApplicationDbContext> dbFactory,
        TimeProvider timeProvider, ILogger<SettingsHistoryService> log)
    {
        _dbFactory = dbFactory;
        _time = timeProvider;
        _log = log;
    }

    /// <summary>
    /// Strona historii od najnowszych.
    /// </summary>
    public async Task<IReadOnlyList<SettingsHistoryListItem>> GetPageAsync(int skip, int take,
        CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // Id breaks ties between entries with equal ChangedAt, giving a stable order across pages;
        // without it Skip/Take could repeat or drop rows at page boundaries.
        return await db.SettingsHistory.AsNoTracking()
            .OrderByDescending(h => h.ChangedAt).ThenByDescending(h => h.Id)
            .Skip(skip).Take(take)
            .Select(h => new SettingsHistoryListItem(h.Id, h.ChangedAt, h.ChangedBy, h.MachineName,
                h.InstanceName, h.Origin, h.ChangeCount, h.RestoredFromChangedAt))
            .ToListAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Liczba wszystkich wpisów historii (do paginacji).</summary>
    public async Task<int> GetTotalCountAsync(CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        return await db.SettingsHistory.AsNoTracking().CountAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Pojedynczy wpis do szczegółów — z pełnym odczytem <c>DiffJson</c>.
    /// </summary>
    public async Task<SettingsHistoryDetail?> GetDetailAsync(int id, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var entry = await db.SettingsHistory.AsNoTracking().FirstOrDefaultAsync(h => h.Id == id, ct)
            .ConfigureAwait(false);
        // An unknown id gives null rather than an exception, so callers must check for it.
        if (entry is null) return null;
        return new SettingsHistoryDetail(new SettingsHistoryListItem(entry.Id, entry.ChangedAt,
            entry.ChangedBy, entry.MachineName, entry.InstanceName, entry.Origin, entry.ChangeCount,
            entry.RestoredFromChangedAt), ReadChanges(entry.DiffJson, entry.Id));
    }

    /// <summary>
    /// Buduje wpis historii z <b>już skomponowanych</b> zmian.
    /// </summary>
    /// <returns>
    /// <c>null</c>, gdy zmian brak, a pochodzenie jest inne niż <i>Import</i>.
    /// </returns>
    public SettingsHistory? BuildEntry(IReadOnlyList<SettingsChange> changes,
        FiscalUserSettings newSettings, PrinterConnectionDetails newPrinter,
        SettingsChangeOrigin origin, int? restoredFromId, DateTime? restoredFromChangedAt)
    {
        ArgumentNullException.ThrowIfNull(changes);
        ArgumentNullException.ThrowIfNull(newSettings);
        ArgumentNullException.ThrowIfNull(newPrinter);

        // An import is recorded even when nothing changed; any other origin with zero changes
        // yields null, and callers must skip saving in that case.
        if (changes.Count == 0 && origin != SettingsChangeOrigin.Import)
            return null;

        // The restore-source fields are stored only for the Restored origin; values passed with
        // any other origin are discarded.
        var isRestore = origin == SettingsChangeOrigin.Restored;
        // The entity is only constructed here, not added to a context or saved.
        return new SettingsHistory
        {
            ChangedAt = _time.GetLocalNow().DateTime,
            ChangedBy = ReadEnvironment(() => Environment.UserName),
            MachineName = ReadEnvironment(() => Environment.MachineName),
            InstanceName = InstanceInfo.Name,
            Origin = origin,
            ChangeCount = changes.Count,
            RestoredFromId = isRestore ? restoredFromId : null,
            RestoredFromChangedAt = isRestore ? restoredFromChangedAt : null,
            SnapshotJson = SettingsSnapshot.Create(newSettings, newPrinter),
            DiffJson = JsonSerializer.Serialize(changes, _diffOptions),
        };
    }

    /// <summary>
    /// Zachowuje najnowsze <see cref="MaxEntries"/> wpisów (po <c>Id</c> malejąco), resztę usuwa w
    /// jednym zapytaniu.
    /// </summary>
    public async Task TrimAsync(CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // Finds the Id at position MaxEntries + 1 in descending Id order. For example, with 250
        // rows numbered 1 to 250, skipping 200 lands on Id 50, so Ids 1 to 50 are deleted and 200
        // remain. Unlike the page query, this orders by Id rather than ChangedAt.
        var cutoffId = await db.SettingsHistory.OrderByDescending(h => h.Id)
            .Skip(MaxEntries).Select(h => (int?)h.Id)
            .FirstOrDefaultAsync(ct).ConfigureAwait(false);
        if (cutoffId is null) return; // do limitu jest luźno

        // ExecuteDeleteAsync issues one set-based delete in the database without loading or
        // tracking the rows.
        var removed = await db.SettingsHistory.Where(h => h.Id <= cutoffId.Value)
            .ExecuteDeleteAsync(ct).ConfigureAwait(false);
        if (removed > 0)
            _log.LogInformation("Historia ustawień przycięta do {Max} wpisów — usunięto {Removed}.",
                MaxEntries, removed);
    }

    /// <summary>
    /// Wylicza podgląd przywrócenia wskazanego wpisu względem aktualnych ustawień.
    /// Migawka wpisu jest nakładana na przekazane ustawienia.
    /// </summary>
    public async Task<RestorePreview?> BuildRestoreAsync(int id, FiscalUserSettings current,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(current);
        // The printer details are required both as the target of the snapshot apply and as an
        // input to the diff.
        ArgumentNullException.ThrowIfNull(current.PrinterConnectionDetails);

        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var source = await db.SettingsHistory.AsNoTracking().Where(h => h.Id == id)
            .Select(h => new { h.SnapshotJson, h.ChangedAt })
            .FirstOrDefaultAsync(ct).ConfigureAwait(false);
        if (source is null) return null;

        // Kopia przez JSON, a nie płytki klon — stan sprzed nałożenia migawki musi być
        // niezależny od obiektów, na które migawka jest nakładana.
        var oldCopy = current.CloneByJson();
        // This mutates the caller's objects, so current holds the restored state from here on,
        // even if the preview is never confirmed.
        SettingsSnapshot.Apply(source.SnapshotJson, current, current.PrinterConnectionDetails);

        // The pre-apply copy goes first and the mutated objects second; swapping them would report
        // the restore in reverse.
        var changes = SettingsDiffer.Diff(oldCopy, oldCopy.PrinterConnectionDetails,
            current, current.PrinterConnectionDetails);
        return new RestorePreview(current, changes, source.ChangedAt);
    }

    private IReadOnlyList<SettingsChange> ReadChanges(string diffJson, int id)
    {
        // Blank diff text yields an empty list instead of a parse error, and a JSON null literal
        // is also mapped to an empty list below.
        if (string.IsNullOrWhiteSpace(diffJson)) return Array.Empty<SettingsChange>();
        try
        {
            return JsonSerializer.Deserialize<List<SettingsChange>>(diffJson, _diffOptions)
                   ?? (IReadOnlyList<SettingsChange>)Array.Empty<SettingsChange>();
        }
        catch (JsonException ex)
        {
            // A corrupt diff is logged with the entry id and degrades to an empty list, so the
            // detail view still loads.
            _log.LogWarning(ex, "Nie udało się odczytać listy zmian z wpisu historii {Id}.", id);
            return Array.Empty<SettingsChange>();
        }
    }

    /// <summary>
    /// Only InvalidOperationException is absorbed, yielding an empty string; any other exception
    /// propagates out of BuildEntry.
    /// </summary>
    private static string ReadEnvironment(Func<string> read)
    {
        try
        {
            return read() ?? "";
        }
        catch (InvalidOperationException)
        {
            return "";
        }
    }
}
