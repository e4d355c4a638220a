using System.Text.Json;
using FenteBex.MAUI.Shared.Data;
using MidaDex;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace FenteBex.MAUI.Shared.Services.Pos;

/// <summary>
/// Ustawienia modułu Kasa — jeden wiersz w tabeli ustawień kasy. Gdy wiersza brak albo jego JSON jest
/// pusty lub nieczytelny, działa bezpieczna konfiguracja domyślna.
/// </summary>
/// <remarks>
/// Odczyt leniwy <c>AsNoTracking</c> z pamięcią podręczną, zapis przez <c>CreateDbContextAsync</c>,
/// po zapisie zdarzenie <see cref="Changed"/>.
/// </remarks>
[LogSource("Kasa")]
public sealed class PosSettingsService
{
    private readonly IDbContextFactory<ApplicationDbContext> _db;
    private readonly TimeProvider _time;
    private readonly ILogger<PosSettingsService> _log;
    private PosSettings? _cache;

    public PosSettingsService(IDbContextFactory<ApplicationDbContext> dbFactory, TimeProvider time, ILogger<PosSettingsService> log)
    {
        _db = dbFactory;
        _time = time;
        _log = log;
    }

    public event Action<PosSettings>? Changed;

    /// <summary>Bieżące ustawienia albo standardowe, gdy brak wiersza/pustym JSONie/błędzie odczytu. Zwraca kopię.</summary>
    public async Task<PosSettings> GetAsync(CancellationToken ct)
    {
        // Read the field once into a local so a concurrent Invalidate cannot null it between the
        // check and the Clone.
        var cached = _cache;
        // Callers always get a copy, so editing the returned object never alters the cached
        // instance.
        if (cached != null) return cached.Clone();
        await using var db = await _db.CreateDbContextAsync(ct).ConfigureAwait(false);
        var row = await db.PosSettings.AsNoTracking().FirstOrDefaultAsync(x => x.Id == 1, ct).ConfigureAwait(false);
        var parsed = Parse(row?.Json);
        // Defaults from a missing or unreadable row are cached too, so the database is not queried
        // again until Invalidate or a save.
        _cache = parsed;
        return parsed.Clone();
    }

    public void Invalidate() => _cache = null;

    /// <summary>
    /// Zwalidowuje i zapisuje ustawienia (wiersz id=1, upsert). Zwraca tekst błędu walidacji albo <c>null</c> gdy OK.
    /// </summary>
    public async Task<string?> SaveAsync(PosSettings settings, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var err = settings.Validate();
        // Validation failures are returned as text and nothing is written, cached, logged or
        // raised.
        if (err != null) return err;
        var json = JsonSerializer.Serialize(settings, PosJsonContext.Default.PosSettings);
        await using var db = await _db.CreateDbContextAsync(ct).ConfigureAwait(false);
        // Tracked query (no AsNoTracking) so the changed Json and UpdatedAt on an existing row are
        // saved by SaveChangesAsync.
        var row = await db.PosSettings.FirstOrDefaultAsync(x => x.Id == 1, ct).ConfigureAwait(false);
        if (row == null)
        {
            row = new PosSettingsRow { Id = 1 };
            db.PosSettings.Add(row);
        }
        row.Json = json;
        row.UpdatedAt = _time.GetUtcNow().UtcDateTime;
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        // The cache is replaced only after the save succeeds; if saving throws, the previous cache
        // stays.
        _cache = settings.Clone();
        _log.LogInformation(
            "Kasa|Zapisano ustawienia kasy: gotówka {CashMode}, próg rabatu {Threshold}%, kasjerzy {Cashiers}, katalog {Source}",
            settings.CashMode, settings.DiscountWithoutManagerPercent, settings.CashiersEnabled, settings.CatalogSource);
        // Each listener call gets its own copy; a throwing handler is logged and does not turn a
        // completed save into an error.
        try { Changed?.Invoke(settings.Clone()); }
        catch (Exception e) { _log.LogDebug(e, "Kasa|Powiadomienie o zmianie ustawień nie powiodło się"); }
        return null;
    }

    /// <summary>Parsowanie zapisanego JSON-a; pusty albo nieczytelny daje konfigurację standardową.</summary>
    internal PosSettings Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new PosSettings();
        // A JSON literal null deserializes to null and also falls back to defaults.
        try { return JsonSerializer.Deserialize<PosSettings>(json, PosJsonContext.Default.PosSettings) ?? new PosSettings(); }
        catch (JsonException e)
        {
            _log.LogWarning(e, "Kasa|Ustawienia kasy w bazie są nieczytelne — używam domyślnych");
            return new PosSettings();
        }
    }
}
