using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using FenteBex.MAUI.Shared.Data;
using FenteBex.Printers;
using FenteBex.Printers.Models;
using MidaDex;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace FenteBex.MAUI.Shared.Services;

/// <summary>
/// Generowanie, listowanie, unieważnianie i sprawdzanie kluczy API. Sam klucz nie jest nigdzie
/// przechowywany: w bazie leży wyłącznie jego skrót, a w pamięci kopia skrótów odświeżana co
/// 30 sekund. Skrót liczony jest szybkim algorytmem, bo sam
/// klucz ma 256 bitów losu — wolne hasze po to, by chronić hasła, tu tylko spowalniałyby każde prześwietlenie.
/// </summary>
[LogSource("API")]
public sealed class ApiKeyService(IDbContextFactory<ApplicationDbContext> dbFactory, TimeProvider time, SqlQuietWindowState quietWindow, SettingsHistoryService history, ILogger<ApiKeyService> log) : IDisposable
{
    private readonly SemaphoreSlim _cacheGate = new(1, 1);
    private Snapshot? _snapshot;

    private readonly object _usageGate = new();
    private readonly Dictionary<int, DateTimeOffset> _lastUsageQueued = [];
    private readonly Channel<Usage> _usage = Channel.CreateBounded<Usage>(new BoundedChannelOptions(1024)
    {
        SingleReader = true,
        FullMode = BoundedChannelFullMode.Wait,
    });

    /// <summary>Wszystkie klucze: aktywne przed unieważnionymi, w każdej grupie najnowsze na górze.</summary>
    public async Task<IReadOnlyList<ApiKeyListItem>> ListAsync(CancellationToken ct = default)
    {
        EnsureDatabaseAvailable();
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        return await db.ApiKeys.AsNoTracking()
            .OrderBy(x => x.RevokedAtUtc != null)
            .ThenByDescending(x => x.CreatedAtUtc)
            .ThenByDescending(x => x.Id)
            .Select(x => new ApiKeyListItem(
                x.Id,
                x.Name,
                x.KeyPrefix,
                x.CreatedAtUtc,
                x.RevokedAtUtc,
                x.LastUsedAtUtc,
                x.LastUsedFrom))
            .ToListAsync(ct);
    }

    /// <summary>
    /// Tworzy nowy klucz. Zwracana wartość nie jest nigdzie zapisywana w czytelnej postaci; po
    /// wyjściu stąd istnieje już tylko jego skrót. Historia zmian nie zawiera wartości klucza ani
    /// jego skrótu, wyłącznie przedrostek — na tej samej zasadzie co wartości techniczne w ustawieniach.
    /// </summary>
    public async Task<string> GenerateAsync(string name, CancellationToken ct = default)
    {
        // Trimming first means a name of only spaces ends up empty and is rejected by the length
        // check below.
        name = name.Trim();
        if (name.Length is < 1 or > 100 || name.Any(char.IsControl))
            throw new ArgumentException("Wpisz nazwę klucza (od 1 do 100 znaków).", nameof(name));

        EnsureDatabaseAvailable();

        // 32 random bytes give 44 Base64 characters ending in one '='. Trimming it leaves 43
        // URL-safe characters, and with "abe_" the key is 47 long, which is the length
        // ValidateAsync accepts.
        var key = "abe_" + Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var row = new ApiKey
        {
            Name = name,
            KeyPrefix = key.Substring(4, 8),
            KeyHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))),
            CreatedAtUtc = time.GetUtcNow().UtcDateTime,
        };

        // Writes hold the same gate as ValidateAsync, so a validation cannot reload the cache
        // between the save and the reset of _snapshot.
        await _cacheGate.WaitAsync(ct);
        try
        {
            // Checked again after the wait, because the maintenance window may have started while
            // this call waited for the gate.
            EnsureDatabaseAvailable();
            await using var db = await dbFactory.CreateDbContextAsync(ct);
            db.ApiKeys.Add(row);
            // The history entry goes into the same SaveChangesAsync as the key, so both are stored
            // or neither is.
            await AddHistoryAsync(db, row, "Wygenerowano", ct);
            await db.SaveChangesAsync(ct);
            // Pamięć podręczna jest unieważniana dopiero po udanym zapisie, więc nowy skrót
            // trafia do niej z bazy przy następnym sprawdzeniu.
            _snapshot = null;
        }
        finally
        {
            _cacheGate.Release();
        }

        log.LogInformation("Wygenerowano klucz API {Name} ({Prefix}…)", row.Name, row.KeyPrefix);
        return key;
    }

    /// <summary>
    /// Unieważnia klucz: wpis zostaje w bazie, znajomość klucza przestaje wystarczać.
    /// Ponowne wywołanie na już unieważnionym kluczu nic nie zmienia i nic nie zapisuje.
    /// </summary>
    public async Task RevokeAsync(int id, CancellationToken ct = default)
    {
        EnsureDatabaseAvailable();
        await _cacheGate.WaitAsync(ct);
        try
        {
            // Checked again after the wait, because the maintenance window may have started while
            // this call waited for the gate.
            EnsureDatabaseAvailable();
            await using var db = await dbFactory.CreateDbContextAsync(ct);
            // An unknown id throws. Only a known, already revoked id counts as a no-op.
            var key = await db.ApiKeys.SingleOrDefaultAsync(x => x.Id == id, ct)
                ?? throw new InvalidOperationException("Nie znaleziono klucza API.");

            if (key.RevokedAtUtc is not null)
            {
                // Nothing is written here, but the cache is still dropped, so the next validation
                // reflects the stored state.
                _snapshot = null;
                return;
            }

            key.RevokedAtUtc = time.GetUtcNow().UtcDateTime;
            await AddHistoryAsync(db, key, "Unieważniono", ct);
            await db.SaveChangesAsync(ct);
            // Pamięć podręczna jest unieważniana dopiero po udanym zapisie, więc następne
            // sprawdzenie wczyta już unieważniony klucz z bazy.
            _snapshot = null;
            // Forgets the per-minute throttle for this key. The writer's RevokedAtUtc filter
            // already keeps usage from being written after revocation.
            lock (_usageGate) _lastUsageQueued.Remove(id);

            log.LogInformation("Unieważniono klucz API {Name} ({Prefix}…)", key.Name, key.KeyPrefix);
        }
        finally
        {
            _cacheGate.Release();
        }
    }

    /// <summary>
    /// Sprawdza przyjęty klucz. Na pytanie o unieważnienie odpowiada najpóźniej po
    /// 30 sekundach, bez zapytania do bazy przy każdym żądaniu.
    /// </summary>
    public async Task<ApiKeyValidation> ValidateAsync(string? key, CancellationToken ct = default)
    {
        EnsureDatabaseAvailable();
        await _cacheGate.WaitAsync(ct);
        try
        {
            // Checked again after the wait, because the maintenance window may have started while
            // this call waited for the gate.
            EnsureDatabaseAvailable();
            var now = time.GetUtcNow();
            // The cache lives for 30 seconds. A key loaded at 12:00:00 is reread on the first call
            // at or after 12:00:30.
            if (_snapshot is null || now - _snapshot.LoadedAt >= TimeSpan.FromSeconds(30))
            {
                await using var db = await dbFactory.CreateDbContextAsync(ct);
                var rows = await db.ApiKeys.AsNoTracking()
                    .Select(x => new { x.Id, x.Name, x.KeyHash, x.RevokedAtUtc })
                    .ToListAsync(ct);
                _snapshot = new Snapshot(rows
                    .Select(x => new CachedKey(x.Id, x.Name, Convert.FromHexString(x.KeyHash), x.RevokedAtUtc.HasValue))
                    .ToArray(), now);
            }

            var snapshot = _snapshot;
            // Computed before any rejection, so every result reports whether active keys exist,
            // including for a missing key.
            var anyActive = snapshot.Keys.Any(x => !x.Revoked);

            if (string.IsNullOrWhiteSpace(key))
                return new ApiKeyValidation(null, "brak klucza", anyActive);

            // Wartość spoza formatu generatora odrzucana jest bez liczenia.
            if (key.Length != 47 || !key.StartsWith("abe_", StringComparison.Ordinal))
                return new ApiKeyValidation(null, "nieznany klucz", anyActive);

            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(key));
            foreach (var cached in snapshot.Keys)
            {
                // A constant-time comparison, so response timing does not reveal how many leading
                // bytes of the hash matched.
                if (!CryptographicOperations.FixedTimeEquals(hash, cached.Hash)) continue;
                return cached.Revoked
                    ? new ApiKeyValidation(null, $"unieważniony klucz „{cached.Name}”", anyActive)
                    : new ApiKeyValidation(new ApiKeyIdentity(cached.Id, cached.Name), null, anyActive);
            }
            return new ApiKeyValidation(null, "nieznany klucz", anyActive);
        }
        finally
        {
            _cacheGate.Release();
        }
    }

    /// <summary>
    /// Zapamiętuje ostatnie użycie. Wpis najwyżej raz na minutę na klucz, nigdy w oknie
    /// konserwacji (zapis tam i tak nie przejdzie) ani gdy kolejka jest pełna. Wywoławca nie czeka
    /// na zapis — ten odbywa się w osobnym zadaniu.
    /// </summary>
    public void RecordUsage(ApiKeyIdentity key, string? remoteIp)
    {
        if (quietWindow.IsActive) return;
        lock (_usageGate)
        {
            var now = time.GetUtcNow();
            // Drops the usage if one was queued for this key less than a minute ago. A usage at
            // 12:00:30 after one queued at 12:00:00 is skipped.
            if (_lastUsageQueued.TryGetValue(key.Id, out var queued) && now - queued < TimeSpan.FromMinutes(1)) return;

            // With FullMode.Wait, TryWrite returns false instead of waiting when 1024 items are
            // queued, so the caller never blocks.
            if (_usage.Writer.TryWrite(new Usage(key.Id, now.UtcDateTime, remoteIp)))
            {
                // The time is stored only after a successful enqueue, so a usage dropped on a full
                // queue can be retried on the next call.
                _lastUsageQueued[key.Id] = now;
            }
            else
            {
                log.LogWarning("Nie zapisano ostatniego użycia klucza API {Name}: kolejka jest pełna", key.Name);
            }
        }
    }

    /// <remarks>Internal so that tests can run the writer against a database fake; call via <see cref="Task.Run(Func{Task})"/>.</remarks>
    internal async Task RunUsageWriterAsync(CancellationToken ct)
    {
        try
        {
            // Only one reader may run, matching SingleReader = true.
            await foreach (var usage in _usage.Reader.ReadAllAsync(ct))
            {
                // Usages dequeued during maintenance are discarded, not postponed.
                if (quietWindow.IsActive) continue;
                try
                {
                    await using var db = await dbFactory.CreateDbContextAsync(ct);
                    // Checked again, because the window may have opened while the context was
                    // being created.
                    if (quietWindow.IsActive) continue;
                    // Nie nadpisuje wpisu nowszego niż minutę przed tym użyciem.
                    var cutoff = usage.Utc.AddMinutes(-1);
                    // The filter skips revoked keys and rows already updated within the minute
                    // before this usage. That covers out-of-order or repeated writes.
                    await db.ApiKeys
                        .Where(x => x.Id == usage.Id && x.RevokedAtUtc == null && (x.LastUsedAtUtc == null || x.LastUsedAtUtc <= cutoff))
                        .ExecuteUpdateAsync(s => s
                            .SetProperty(x => x.LastUsedAtUtc, (DateTime?)usage.Utc)
                            .SetProperty(x => x.LastUsedFrom, usage.Ip), ct);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
                catch (Exception ex)
                {
                    // Ostatnie użycie to tylko wskazówka: utrata jednego wpisu nie wpływa na żądanie.
                    log.LogWarning(ex, "Nie udało się zapisać ostatniego użycia klucza API {KeyId}", usage.Id);
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
    }

    /// <summary>
    /// Dodaje wpis o zmianie klucza do historii zmian ustawień, o ile istnieją ustawienia, i
    /// usuwa z historii wpisy starsze niż 199 najnowszych.
    /// </summary>
    private async Task AddHistoryAsync(ApplicationDbContext db, ApiKey key, string action, CancellationToken ct)
    {
        // Without a settings row, nothing is written to history. The key change itself still
        // saves.
        var settings = await db.FiscalUserSettings.OrderBy(x => x.Id).FirstOrDefaultAsync(ct);
        if (settings is null) return;

        // BuildEntry needs connection details. An empty object is used when no row exists.
        settings.PrinterConnectionDetails = await db.PrinterConnectionDetails.OrderBy(x => x.Id).FirstOrDefaultAsync(ct)
            ?? new PrinterConnectionDetails();
        var entry = history.BuildEntry(
            [new("ApiKeys", "Klucze API", null, $"{action}: {key.Name} (abe_{key.KeyPrefix}…)")],
            settings,
            settings.PrinterConnectionDetails,
            SettingsChangeOrigin.User, null, null);
        if (entry is not null) db.SettingsHistory.Add(entry);

        // This reads saved rows only, so the entry added above is not counted yet. The 200th
        // newest id becomes the cutoff, and it and every older row are removed. After saving, 199
        // old entries plus the new one remain.
        var cutoff = await db.SettingsHistory.OrderByDescending(x => x.Id).Select(x => (int?)x.Id).Skip(199).FirstOrDefaultAsync(ct);
        if (cutoff is not null)
        {
            // When fewer than 200 entries exist, cutoff is null and nothing is removed.
            var stale = await db.SettingsHistory.Where(x => x.Id <= cutoff.Value).ToListAsync(ct);
            db.SettingsHistory.RemoveRange(stale);
        }
    }

    private void EnsureDatabaseAvailable()
    {
        if (quietWindow.IsActive)
            throw new InvalidOperationException("Trwa okno konserwacji bazy. Spróbuj ponownie po jego zakończeniu.");
    }

    public void Dispose() => _cacheGate.Dispose();

    private sealed record CachedKey(int Id, string Name, byte[] Hash, bool Revoked);

    private sealed record Snapshot(CachedKey[] Keys, DateTimeOffset LoadedAt);

    private sealed record Usage(int Id, DateTime Utc, string? Ip);
}
