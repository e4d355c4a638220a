/*
 * Imports a product catalogue from an uploaded XLSX, CSV or ZIP file in two stages, and exports
 * the catalogue back to XLSX or ZIP. PreviewAsync reads the file into a products sheet, an
 * optional modifiers sheet and optional ZIP images, evaluates them against the database and
 * returns a preview with per-row statuses and summary counts. CommitAsync takes that preview and
 * evaluates it again. It saves images first, outside any transaction. Inside one transaction it
 * then captures a catalogue snapshot, applies modifier groups, deposit products, products, extra
 * codes and modifier assignments, and stores the snapshot as a backup record. Images saved during
 * a failed commit are deleted, and orphan image cleanup runs only after a successful commit.
 */
using System.IO.Compression;
using System.Text.Json;
using FenteBex.MAUI.Shared.Data;
using MiniExcelLibs;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace FenteBex.MAUI.Shared.Services.Pos;

/// <summary>
/// Import i eksport katalogu towarów z arkusza Excel/CSV.
/// Przed zmianami powstaje pełny backup JSON katalogu.
/// </summary>
[MidaDex.LogSource("Kasa")]
public sealed partial class PosImportService(
    IDbContextFactory<ApplicationDbContext> dbFactory,
    PosPluGuard pluGuard,
    PosImageStore images,
    PosAuditService audit,
    TimeProvider time,
    ILogger<PosImportService> log)
{
    /// <summary>Najwięcej wierszy w jednym imporcie.</summary>
    public const int MaxRows = 20000;
    /// <summary>Najwięcej danych z jednego pliku importu: arkusz (XLSX/CSV) i cała paczka ZIP.</summary>
    public const long MaxZipBytes = 200L * 1024 * 1024;
    /// <summary>
    /// Size limit for .xlsx, .csv and .txt files (50 × 1024 × 1024 = 52,428,800 bytes); the error
    /// messages in PreviewAsync quote "50 MB" as text, so they must change together with this
    /// value.
    /// </summary>
    public const long MaxSheetBytes = 50L * 1024 * 1024;
    /// <summary>Największy plik zdjęcia.</summary>
    public const long MaxImageBytes = 5L * 1024 * 1024;

    /// <summary>Nazwa arkusza towarów.</summary>
    public const string ProductsSheet = "Towary";
    /// <summary>Nazwa arkusza dodatków.</summary>
    public const string ModifiersSheet = "Dodatki";
    /// <summary>Nazwa arkusza eksportu z krótką instrukcją obsługi.</summary>
    public const string InstructionSheet = "Instrukcja";
    /// <summary>Znacznik czyszczenia pola w imporcie (np. zdjęcia towaru).</summary>
    public const string ClearMarker = "-";

    /// <summary>Sprawdza plik i przygotowuje listę zmian bez ruszania bazy danych.</summary>
    public async Task<PosImportPreview> PreviewAsync(
        Stream file, string fileName, int maxNameLength, CancellationToken ct)
    {
        // Holds file-level problems: any entry stops PreviewAsync before evaluation and makes
        // CommitAsync refuse the preview.
        var errors = new List<string>();
        PosImportSheet? products = null, modifiers = null;
        PosImportImages? zipImages = null;
        try
        {
            // The branch is chosen only by the file name's extension, matched case-insensitively,
            // so "Katalog.XLSX" takes the .xlsx branch; the content is not sniffed here.
            switch (Path.GetExtension(fileName).ToLowerInvariant())
            {
                case ".xlsx":
                    var bytes = await ReadLimitedAsync(file, MaxSheetBytes, ct).ConfigureAwait(false);
                    // ReadLimitedAsync gives null when the stream exceeds the limit; breaking out
                    // leaves products null, so evaluation is skipped.
                    if (bytes is null) { errors.Add("Plik jest za duży (najwyżej 50 MB)."); break; }
                    (products, modifiers) = ReadXlsx(bytes, errors);
                    break;

                case ".csv":
                case ".txt":
                    var text = await ReadLimitedAsync(file, MaxSheetBytes, ct).ConfigureAwait(false);
                    if (text is null) { errors.Add("Plik jest za duży (najwyżej 50 MB)."); break; }
                    // A CSV yields only the products sheet; modifiers and images stay null.
                    products = ReadCsv(text);
                    break;

                case ".zip":
                    (products, modifiers, zipImages) = await ReadZipAsync(file, errors, ct).ConfigureAwait(false);
                    break;

                default:
                    errors.Add("Wybierz plik .xlsx (Excel), .csv albo .zip (arkusz ze zdjęciami).");
                    break;
            }
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or InvalidOperationException
                                       or FormatException or ArgumentException or System.Xml.XmlException
                                       or KeyNotFoundException)
        {
            // Parsing failures of the listed exception types collapse into one generic user error;
            // any other exception type propagates to the caller.
            log.LogWarning(ex, "Kasa|Nie udało się odczytać pliku importu {File}", fileName);
            errors.Add("Nie udało się odczytać pliku — sprawdź, czy to arkusz Excel (.xlsx) albo plik CSV.");
        }

        // Only the name part of the path is kept, so "C:\dane\towary.xlsx" becomes "towary.xlsx".
        var preview = new PosImportPreview
        {
            FileName = Path.GetFileName(fileName),
            FileErrors = errors,
            Products = products,
            Modifiers = modifiers,
            Images = zipImages
        };
        // With file errors or no products sheet, the preview is returned with empty Rows and no
        // Summary.
        if (errors.Count > 0 || products is null)
            return preview;

        var plan = await EvaluateAsync(preview, maxNameLength, ct).ConfigureAwait(false);
        preview.Rows.AddRange(plan.Rows.Select(r => r.Row));

        // Warnings are counted only on rows that are not errors, so a row with both an error and a
        // warning adds to the error count alone; groups split into new (no ExistingId) and
        // existing ones marked Changed.
        preview.Summary = new PosImportSummary(
            plan.Rows.Count(r => r.Row.Status == PosImportRowStatus.New),
            plan.Rows.Count(r => r.Row.Status == PosImportRowStatus.Changed),
            plan.Rows.Count(r => r.Row.Status == PosImportRowStatus.Unchanged),
            plan.Rows.Count(r => r.Row.Status == PosImportRowStatus.Error),
            plan.Rows.Count(r => r.Row.Status != PosImportRowStatus.Error && r.Row.HasWarnings),
            plan.Groups.Count(g => g.ExistingId is null),
            plan.Groups.Count(g => g.ExistingId is not null && g.Changed));
        return preview;
    }

    /// <summary>Wykonuje import: backup → kategorie/dodatki → towary → zdjęcia.</summary>
    public async Task<PosImportCommitResult> CommitAsync(
        PosImportPreview preview, int maxNameLength, PosUserInfo user, CancellationToken ct)
    {
        // Same gate as the early return in PreviewAsync, so a preview with file errors can never
        // be committed.
        if (preview.FileErrors.Count > 0 || preview.Products is null)
            return new PosImportCommitResult(0, 0, 0, Array.Empty<string>(), "Ten plik ma błędy — popraw go i wczytaj ponownie.");

        // The plan is rebuilt rather than taken from preview.Rows, so statuses reflect the
        // database at commit time.
        var plan = await EvaluateAsync(preview, maxNameLength, ct).ConfigureAwait(false);
        var toApply = plan.Rows.Where(r => r.Row.Status is PosImportRowStatus.New or PosImportRowStatus.Changed).ToList();
        var skipped = plan.Rows.Count(r => r.Row.Status == PosImportRowStatus.Error);
        // The import stops only when no row is New or Changed and no modifier group is new or
        // changed; a file that alters only modifier groups still goes ahead.
        if (toApply.Count == 0 && !plan.Groups.Any(g => g.ExistingId is null || g.Changed))
            return new PosImportCommitResult(0, 0, skipped, Array.Empty<string>(),
                "Nie ma nic do zaimportowania — wszystkie wiersze są bez zmian albo z błędami.");

        var warnings = new List<string>();
        var newFiles = new List<string>();

        // Zdjęcia najpierw, poza transakcją: wolne i mogące paść, nie powinny blokować bazy.
        foreach (var row in toApply.Where(r => r.ImageSource is not null and not ClearMarker))
        {
            var r = row;
            // ZIP images are read with the 5 MB cap and saved locally, other sources are
            // downloaded; rows marked with ClearMarker are excluded by the loop filter because
            // they clear the image instead.
            var result = r.ImageFromZip
                ? (preview.Images?.Read(r.ImageSource!, MaxImageBytes) is { } file
                    ? await images.SaveAsync(file, ct).ConfigureAwait(false)
                    : PosImageResult.Fail("brak pliku w paczce ZIP albo plik większy niż 5 MB"))
                : await images.DownloadAsync(r.ImageSource!, ct).ConfigureAwait(false);
            if (result.Ok)
            {
                r.ImageFileName = result.FileName;
                // Every saved file is recorded so it can be deleted if the database step fails.
                newFiles.Add(result.FileName!);
            }
            else
            {
                // With ImageSource null and ImageFileName unset, the product's current image is
                // left untouched later on.
                r.ImageSource = null;   // towar i tak wchodzi — bez zdjęcia
                warnings.Add($"Wiersz {r.Row.RowNumber} („{r.Row.Name}”): zdjęcie nie do pobrania — {result.Error}");
            }
        }

        // One timestamp is shared by all created and updated products and by the backup record.
        var now = time.GetUtcNow().UtcDateTime;
        var created = 0;
        var updated = 0;

        try
        {
            await using var db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
            await using var tx = await db.Database.BeginTransactionAsync(ct).ConfigureAwait(false);

            // Captured inside the transaction before any change, so the backup written at the end
            // holds the catalogue as it was before this import.
            var snapshot = await PosCatalogSnapshot.CaptureAsync(db, ct).ConfigureAwait(false);

            var groupIds = await ApplyModifierGroupsAsync(db, plan.Groups, ct).ConfigureAwait(false);
            var depositIds = await EnsureDepositProductsAsync(db, toApply, now, ct).ConfigureAwait(false);
            // Falls back to 0 on an empty table, so the first new product gets SortOrder 1; with a
            // current maximum of 41, new rows get 42, 43 and so on.
            var nextSort = (await db.PosProducts.MaxAsync(p => (int?)p.SortOrder, ct).ConfigureAwait(false) ?? 0) + 1;
            var nextFavorite = (await db.PosProducts.MaxAsync(p => (int?)p.FavoriteOrder, ct).ConfigureAwait(false) ?? 0) + 1;

            foreach (var r in toApply)
            {
                PosProduct product;
                if (r.Row.ProductId is { } id)
                {
                    // FirstAsync throws InvalidOperationException if the product has disappeared
                    // since evaluation; the catch below then abandons the whole import.
                    product = await db.PosProducts.FirstAsync(p => p.Id == id, ct).ConfigureAwait(false);
                    updated++;
                }
                else
                {
                    product = new PosProduct { CreatedAt = now, Origin = PosProductOrigin.File };
                    product.SortOrder = nextSort++;
                    db.PosProducts.Add(product);
                    created++;
                }

                var t = r.Target;
                // FavoriteOrder is assigned only when a product becomes a favourite, so existing
                // favourites keep their position.
                if (t.IsFavorite && !product.IsFavorite)
                    product.FavoriteOrder = nextFavorite++;

                product.Name = t.Name;
                product.NameKey = PosNames.Key(t.Name);
                product.DisplayName = t.DisplayName;
                product.TaxRate = t.TaxRate;
                product.PriceBrutto = t.Price;
                // Packaging products never have a price set at sale and never allow fractional
                // quantities, whatever the row says.
                product.PriceAtSale = t.PriceAtSale && !t.IsPackaging;
                product.Sku = t.Sku;
                product.Ean = t.Ean;
                product.Unit = t.Unit;
                product.AllowFractionalQuantity = !t.IsPackaging && t.AllowFractional;
                product.IsPackaging = t.IsPackaging;
                product.IsFavorite = t.IsFavorite;
                // An explicit sort order from the file overrides the one assigned to a new product
                // above.
                if (t.SortOrder is { } sort) product.SortOrder = sort;
                product.Color = t.Color;
                product.VariantGroup = t.VariantGroup;
                product.IsArchived = t.IsArchived;

                // KeepCategory leaves the category as it is; otherwise a null category name clears
                // it.
                if (!t.KeepCategory)
                {
                    if (t.CategoryName is null)
                        product.CategoryId = null;
                    else
                    {
                        var category = await PosCategoryService.GetOrCreateAsync(db, t.CategoryName, ct).ConfigureAwait(false);
                        // An Id of 0 means the category has no database key yet, so changes are
                        // saved to obtain one before it is assigned.
                        if (category.Id == 0)
                            await db.SaveChangesAsync(ct).ConfigureAwait(false);
                        product.CategoryId = category.Id;
                    }
                }
                // depositIds is indexed by amount, so EnsureDepositProductsAsync must hold an
                // entry for every positive deposit amount of a non-packaging row.
                product.DepositProductId = !t.IsPackaging && t.DepositAmount is > 0
                    ? depositIds[t.DepositAmount.Value]
                    : null;
                // ClearMarker removes both path and URL; a downloaded image keeps its source as
                // the URL, while a ZIP image gets none.
                if (r.ImageSource == ClearMarker)
                {
                    product.ImagePath = null;
                    product.ImageUrl = null;
                }
                else if (r.ImageFileName is not null)
                {
                    product.ImagePath = r.ImageFileName;
                    product.ImageUrl = r.ImageFromZip ? null : r.ImageSource;
                }

                product.UpdatedAt = now;
                // Saving per row gives a new product its Id before extra codes and modifier
                // assignments reference product.Id.
                await db.SaveChangesAsync(ct).ConfigureAwait(false);

                if (t.ExtraCodes is not null)
                {
                    // A non-null list replaces all extra codes: ExecuteDeleteAsync runs at once
                    // inside the transaction, an empty list just deletes them, and a code equal to
                    // the EAN is not stored twice.
                    await db.PosProductCodes.Where(c => c.ProductId == product.Id).ExecuteDeleteAsync(ct).ConfigureAwait(false);
                    db.PosProductCodes.AddRange(t.ExtraCodes.Where(c => c != t.Ean)
                        .Select(c => new PosProductCode { ProductId = product.Id, Code = c }));
                }

                if (t.ModifierGroups is not null)
                {
                    // Names are looked up in upper case; an unknown group yields 0 and is dropped.
                    var ids = t.ModifierGroups.Select(n => groupIds.GetValueOrDefault(n.ToUpperInvariant())).Where(x => x > 0).ToList();
                    await PosModifierService.AssignAsync(db, product.Id, ids, ct).ConfigureAwait(false);
                }
            }

            // Flushes the extra codes added for the last row.
            await db.SaveChangesAsync(ct).ConfigureAwait(false);

            var summary = $"{created} nowych, {updated} zmienionych"
                        + (skipped > 0 ? $", {skipped} pominiętych (błędy)" : "");
            // Cut trims file name and summary to 260 and 500 characters before the backup is
            // stored.
            db.PosImportBackups.Add(new PosImportBackup
            {
                CreatedAt = now,
                FileName = Cut(preview.FileName, 260),
                Summary = Cut(summary, 500),
                Json = JsonSerializer.Serialize(snapshot, PosJsonContext.Default.PosCatalogSnapshot)
            });
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
            // The audit entry is written only after the commit succeeds.
            await tx.CommitAsync(ct).ConfigureAwait(false);

            log.LogInformation("Kasa|Import towarów z {File}: {Created} nowych, {Updated} zmienionych, {Skipped} z błędami, ostrzeżeń zdjęć {Warnings}",
                preview.FileName, created, updated, skipped, warnings.Count);
            await audit.LogAsync("Import towarów", user, $"{preview.FileName}: {summary}", ct: ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is DbUpdateException or InvalidOperationException)
        {
            // The transaction is disposed without commit, so the database rolls back; images saved
            // earlier are deleted so none are left unreferenced, and the photo warnings are still
            // returned.
            foreach (var f in newFiles)
                images.Delete(f);
            log.LogError(ex, "Kasa|Import towarów z {File} nie powiódł się — katalog bez zmian", preview.FileName);
            return new PosImportCommitResult(0, 0, skipped, warnings,
                "Import nie powiódł się — katalog został bez zmian. Spróbuj ponownie.");
        }

        // Sprzątanie zdjęć — po zatwierdzeniu bazy: lepiej chwilę później „zostanie" plik
        // niż skasować zdjęcie, które właśnie trafiło do towaru.
        await CleanupImagesAsync(ct).ConfigureAwait(false);

        // A null message marks success.
        return new PosImportCommitResult(created, updated, skipped, warnings, null);
    }

    private async Task CleanupImagesAsync(CancellationToken ct)
    {
        // Failures while removing orphan images are only logged, so a committed import still
        // reports success.
        try { await images.CleanupOrphansAsync(null, ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            log.LogWarning(ex, "Kasa|Sprzątanie zdjęć towarów nie powiodło się");
        }
    }

    /// <summary>Eksport katalogu do XLSX — na powrót w ten sam format, z osobnym arkuszem dodatków.</summary>
    public async Task ExportXlsxAsync(Stream output, bool includeArchived, CancellationToken ct)
    {
        // With imageFileNames false the exported rows are built for a standalone workbook; the ZIP
        // export passes true so the Zdjęcie column names files that go into the archive.
        var (products, modifiers) = await ExportRowsAsync(includeArchived, imageFileNames: false, ct).ConfigureAwait(false);
        WriteWorkbook(output, products, modifiers);
    }

    /// <summary>Eksport do paczki ZIP: towary.xlsx plus folder zdjecia/ z plikami z tabletu.</summary>
    public async Task ExportZipAsync(Stream output, bool includeArchived, CancellationToken ct)
    {
        var (products, modifiers) = await ExportRowsAsync(includeArchived, imageFileNames: true, ct).ConfigureAwait(false);

        // leaveOpen keeps the caller's stream usable; the archive is finalised when it is disposed
        // at the end of the method.
        using var zip = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true);
        var entry = zip.CreateEntry("towary.xlsx", CompressionLevel.Optimal);
        await using (var es = entry.Open())
        using (var ms = new MemoryStream())
        {
            WriteWorkbook(ms, products, modifiers);
            // The memory stream is rewound after writing, otherwise copying would start at its end
            // and write nothing into the entry.
            ms.Position = 0;
            await ms.CopyToAsync(es, ct).ConfigureAwait(false);
        }

        // Distinct keeps a file shared by several products from being added twice.
        foreach (var file in products.Select(p => p["Zdjęcie"] as string)
                                     .Where(f => !string.IsNullOrEmpty(f)).Distinct())
        {
            var path = images.GetPath(file!);
            // Files no longer present on disk are skipped, and the row still names them.
            if (path is null)
                continue;
            // Each image is stored uncompressed under zdjecia/ with the same name the Zdjęcie
            // column holds.
            var e = zip.CreateEntry("zdjecia/" + file, CompressionLevel.NoCompression);
            await using var s = e.Open();
            await using var fs = File.OpenRead(path!);
            await fs.CopyToAsync(s, ct).ConfigureAwait(false);
        }
    }
}
