/*
 * Reads uploaded import data into sheets of text cells. A ZIP upload is copied to a temporary file
 * under a size cap, and the shallowest .xlsx or .csv inside it is parsed by ReadCsv or ReadXlsx.
 * The temporary path and the names of the non-empty entries are handed to PosImportImages. On any
 * error the temporary file is deleted; on success the returned images object holds it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MidaDex;
using MiniExcelLibs;

namespace FenteBex.MAUI.Shared.Services.Pos;

public sealed partial class PosImportService
{
    /// <summary>
    /// Czyta arkusz: nagłówkiem jest pierwszy niepusty wiersz, puste
    /// wiersze są pomijane.
    /// </summary>
    private static PosImportSheet ReadSheet(Stream stream, string sheetName,
        ExcelType type, IConfiguration config)
    {
        var sheet = new PosImportSheet();
        // Counts every row MiniExcel yields, including skipped empty ones, so stored row numbers
        // follow the row's position in the sheet.
        int rowNumber = 0;
        string[]? header = null;

        foreach (object raw in MiniExcel.Query(stream,
            useHeaderRow: false, sheetName: sheetName, excelType: type,
            startCell: "A1", configuration: config))
        {
            rowNumber++;
            var row = (IDictionary<string, object?>)raw;

            if (header is null)
            {
                // Nagłówek: pierwszy niepusty wiersz.
                var cells = row.Values.Select(v => PosImportText.CellText(v)?.Trim() ?? "").ToList();
                if (cells.All(t => t.Length == 0)) continue;
                // Keeps the header row's column keys; later rows are read only through these keys,
                // so cells in columns the header row lacks are dropped.
                header = row.Keys.ToArray();
                sheet.Headers.AddRange(cells.Select(t => t.TrimStart('\uFEFF')));
                continue;
            }

            var cells2 = header
                .Select(k => row.TryGetValue(k, out var v) ? PosImportText.CellText(v)?.Trim() : null)
                .Select(t => t is { Length: > 0 } ? t : null)
                .ToArray();
            // Rows whose cells are all blank after trimming are skipped, but they still advance
            // rowNumber.
            if (cells2.All(c => c is null)) continue;
            sheet.Rows.Add((rowNumber, cells2));
            // The count is checked after adding, so at most 20002 rows are kept before reading
            // stops.
            if (sheet.Rows.Count > 20001) break;
        }
        return sheet;
    }

    /// <summary>
    /// Paczka z arkuszem towarów i zdjęciami. Zwraca null przy błędzie
    /// (powody dopisane do <paramref name="errors"/>).
    /// ZIP jest w całości na dysku, NIE w pamięci.
    /// </summary>
    private async Task<(PosImportSheet? Sheet, PosImportSheet? Modifiers, PosImportImages? Images)>
        ReadZipAsync(Stream file, List<string> errors, CancellationToken ct)
    {
        string temp = Path.Combine(Path.GetTempPath(), $"ab-kasa-import-{Guid.NewGuid():N}.zip");
        await using (var fs = File.Create(temp))
        {
            var buffer = new byte[81920];
            long read = 0;
            int n;
            while ((n = await file.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            {
                read += n;
                // After an oversized read the loop breaks, so the partial file is left only for
                // the cleanup below.
                if (read > MaxZipBytes) { errors.Add("Paczka ZIP jest za duża (najwyżej 200 MB)."); break; }
                await fs.WriteAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false);
            }
        }

        // Any entry in errors, including ones already there before the call, makes this delete the
        // temp file and return three nulls.
        if (errors.Count > 0) { File.Delete(temp); return (null, null, null); }

        PosImportSheet? sheet = null;
        PosImportSheet? modifiers = null;
        List<string> entryNames;
        using (var zip = ZipFile.OpenRead(temp))
        {
            // These names are collected before the sheet is chosen, so the spreadsheet entry
            // itself is among them.
            entryNames = zip.Entries
                .Where(e => !e.FullName.StartsWith("__MACOSX", StringComparison.OrdinalIgnoreCase)
                            && e.Length > 0)
                .Select(e => e.FullName).ToList();

            // XLSX i CSV z ZIP-a; jak jest ich kilka, brany
            // płytszy, a przy remisie pierwszy. Żadnego dobierania po
            // nazwie pliku.
            var sheetEntry = zip.Entries
                .Where(e => !e.FullName.StartsWith("__MACOSX", StringComparison.OrdinalIgnoreCase))
                .Where(e => e.Name.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase)
                            || e.Name.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
                .OrderBy(e => e.FullName.Count(c => c == '/'))
                .FirstOrDefault();
            if (sheetEntry is null) errors.Add("W paczce ZIP nie ma arkusza z towarami (.xlsx albo .csv).");
            else if (sheetEntry.Length > MaxSheetBytes) errors.Add("Arkusz w paczce ZIP jest za duży (najwyżej 50 MB).");
            else
            {
                await using var es = sheetEntry.Open();
                await using var ms = new MemoryStream();
                await es.CopyToAsync(ms, ct).ConfigureAwait(false);
                var bytes = ms.ToArray();
                if (sheetEntry.Name.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
                    sheet = ReadCsv(bytes);
                else
                    (sheet, modifiers) = ReadXlsx(bytes, errors);
            }
        }

        // On success the temp file is not deleted here; PosImportImages receives its path.
        if (errors.Count > 0) { File.Delete(temp); return (null, null, null); }
        return (sheet, modifiers, new PosImportImages(temp, entryNames));
    }

    /// <summary>
    /// Wczytuje plik do pamięci z limitem. Zwraca null, gdy limit
    /// przekroczony.
    /// </summary>
    private static async Task<byte[]?> ReadLimitedAsync(Stream stream, long limit, CancellationToken ct)
    {
        using var ms = new MemoryStream();
        var buffer = new byte[81920];
        int n;
        while ((n = await stream.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            // The check runs before writing, so a stream of exactly limit bytes is accepted; with
            // limit 100 and 90 bytes held, a further 20-byte read returns null.
            if (ms.Length + n > limit) return null;
            ms.Write(buffer, 0, n);
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Keeps the first max characters, so Cut("abcdef", 3) gives "abc".
    /// </summary>
    private static string Cut(string s, int max) =>
        s.Length <= max ? s : s[..max];
}
