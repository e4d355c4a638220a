/*
 * Reverts the newest product-catalog import by restoring the JSON snapshot saved before it, and
 * defines the import sheet's column layout. LastImportAsync offers only the newest backup row, and
 * only if it is not yet undone and still within UndoWindow. UndoLastImportAsync repeats that
 * check, then restores the snapshot and stamps UndoneAt inside one transaction. The log entry,
 * audit entry and image cleanup follow only after the commit.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using FenteBex.MAUI.Shared.Data;

namespace FenteBex.MAUI.Shared.Services.Pos;

public sealed partial class PosImportService
{
    #region Undo — cofanie ostatniego importu (przez 24 h)

    /// <summary>Co da się cofnąć (ostatni import w oknie 24 h); null — nie ma co cofać.</summary>
    public async Task<PosImportUndoInfo?> LastImportAsync(CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // Only the highest Id is considered, so once the newest backup is undone, older backups
        // are never offered.
        var last = await db.PosImportBackups.AsNoTracking()
            .OrderByDescending(b => b.Id)
            .Select(b => new { b.Id, b.CreatedAt, b.FileName, b.Summary, b.UndoneAt })
            .FirstOrDefaultAsync(ct).ConfigureAwait(false);
        // The undo deadline returned to callers is CreatedAt plus UndoWindow, the same limit
        // checked here.
        if (last is null || last.UndoneAt is not null || time.GetUtcNow().UtcDateTime - last.CreatedAt > UndoWindow) return null;
        return new PosImportUndoInfo(last.Id, last.CreatedAt, last.FileName, last.Summary, last.CreatedAt + UndoWindow);
    }

    /// <summary>Cofa ostatni import: przywraca katalog sprzed niego. Zwraca null przy sukcesie lub komunikat o błędzie.</summary>
    public async Task<string?> UndoLastImportAsync(PosUserInfo? user, CancellationToken ct = default)
    {
        // Going through LastImportAsync applies the same undone and window checks as the preview.
        var info = await LastImportAsync(ct).ConfigureAwait(false);
        if (info is null) return "Nie ma importu do cofnięcia (cofnąć można ostatni import przez 24 godziny).";

        await using var db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // Restore and the UndoneAt stamp commit together; any return or exception before
        // CommitAsync disposes the transaction uncommitted.
        await using var tx = await db.Database.BeginTransactionAsync(ct).ConfigureAwait(false);

        var backup = await db.PosImportBackups.FirstAsync(b => b.Id == info.BackupId, ct).ConfigureAwait(false);
        PosCatalogSnapshot? snap;
        try { snap = JsonSerializer.Deserialize(backup.Json, PosJsonContext.Default.PosCatalogSnapshot); }
        catch (JsonException ex) { log.LogError(ex, "Kasa|Kopia katalogu sprzed importu {Id} jest nieczytelna", backup.Id); snap = null; }
        // A null or unreadable snapshot returns a message without touching the catalog.
        if (snap is null) return "Kopia katalogu sprzed importu jest uszkodzona — nie da się cofnąć.";

        await snap.RestoreAsync(db, ct).ConfigureAwait(false);
        // Once this is committed, LastImportAsync returns null for this backup, so it cannot be
        // undone twice.
        backup.UndoneAt = time.GetUtcNow().UtcDateTime;
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        await tx.CommitAsync(ct).ConfigureAwait(false);

        log.LogWarning("Kasa|Cofnięto import towarów {File} z {At} ({Summary})", backup.FileName, backup.CreatedAt, backup.Summary);
        await audit.LogAsync("Cofnięcie importu", user, $"{backup.FileName}: {backup.Summary}", ct: ct).ConfigureAwait(false);
        // obrazki, które zostały wyłącznie z kopii (usuniętych/podmienionych produktów) — nieużywane od dziś
        await CleanupImagesAsync(ct).ConfigureAwait(false);
        return null;
    }
    #endregion

    #region Kolumny arkusza importu

    /// <summary>Kolumny arkusza z towarami.</summary>
    internal enum Col
    {
        /// <summary>
        /// Members run from 0 to 15 without gaps.
        /// </summary>
        Name = 0,
        DisplayName = 1,
        Price = 2,
        Vat = 3,
        Code = 4,
        Ean = 5,
        Category = 6,
        Color = 7,
        Image = 8,
        Unit = 9,
        Deposit = 10,
        Favorite = 11,
        Order = 12,
        Modifiers = 13,
        VariantGroup = 14,
        Active = 15,
    }

    /// <summary>Pola w kolumnie modyfikatorów.</summary>
    internal enum ModCol
    {
        Group = 0,
        Required = 1,
        Min = 2,
        Max = 3,
        Option = 4,
        ShortName = 5,
        Price = 6,
        Default = 7,
    }
    #endregion
}
