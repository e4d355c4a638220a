/*
 * Reads the documents stored in a POSNET printer's memory. One short connection first checks that
 * no transaction is open and takes the printer's unique number from scnt. If a file-service client
 * can be built, the electronic copy is then walked file by file through ReadElectronicCopy. Only
 * when that returns null is the e-document buffer read record by record. Both paths keep their
 * position in a cloned cursor attached to the result, so a later query can resume, and every
 * printer command goes through SendMemoryCommand's allow-list check.
 */
using FenteBex.Printers.Diagnostics;
using FenteBex.Printers.Memory;
using FenteBex.Printers.Posnet;
using FenteBex.Printers.Models;
using Microsoft.Extensions.Logging;
using System.Globalization;

namespace FenteBex.Printers.Printers;

// Odczyt pamięci e-dokumentów POSNET:
//  - kopia elektroniczna przez FSP (port 2121): pliki EJ0/DOC/<rok>/<miesiąc>/<dzień>/<numer>.JPK,
//    czytane od najnowszego;
//  - gdy FSP jest niedostępne — bufor e-dokumentów (eparagonbuffercontextget), do 500 rekordów.
public partial class PosnetConnector
{
    /// <summary>
    /// Label stored in results and cursors for the buffer path; FindCursor looks cursors up by
    /// unique number plus label, so the buffer and the electronic copy keep separate positions.
    /// </summary>
    public const string MemoryLabel = "bufor e-dokumentów";
    /// <summary>
    /// Label for the electronic-copy path, kept apart from the buffer cursor by FindCursor's label
    /// lookup.
    /// </summary>
    public const string EjMemoryLabel = "kopia elektroniczna";
    /// <summary>
    /// Byte limit passed to GetFileAsync for a single electronic-copy file.
    /// </summary>
    internal const int MaxEjFileBytes = 262144;
    /// <summary>
    /// Number of consecutive missing files, while walking backwards, after which the cursor is
    /// marked as having reached the start of memory.
    /// </summary>
    internal const int EjMissingInRowIsStart = 20;
    /// <summary>
    /// Protocol error code that NextBufferRecord turns into a null "no more records" result instead
    /// of an exception.
    /// </summary>
    internal const string BufferContextEndError = "1016";
    /// <summary>
    /// Value of the cursor's HighId at which buffer reading stops even if the printer still returns
    /// records.
    /// </summary>
    internal const int BufferMaxRecords = 500;

    /// <summary>Fabryka klienta FSP; bez niej klient łączy się z adresem IP drukarki na porcie 2121.</summary>
    internal Func<PosnetFspClient>? FspClientFactory { get; set; }

    /// <summary>
    /// Odczyt dokumentów z pamięci drukarki: najpierw kopia elektroniczna przez FSP,
    /// a gdy jest niedostępna — bufor e-dokumentów.
    /// </summary>
    public async Task<PrinterMemoryReadResult> ReadMemoryDocuments(PrinterMemoryQuery query, IProgress<PrinterMemoryProgress>? progress, CancellationToken ct = default)
    {
        // The result defaults to the buffer label; when the electronic copy is read, a separate
        // result with its own label is returned instead.
        var result = new PrinterMemoryReadResult { MemoryLabel = MemoryLabel };

        try
        {
            // The first step only checks for an open transaction and reads the unique number; the
            // connection is closed before the electronic copy is tried, because that path uses its
            // own file-service client.
            using (await query.StepAsync(ct))
            {
                try
                {
                    OpenConnection();
                    // Throws PrinterMemoryTransactionOpenException when a transaction is open; the
                    // outer catch turns it into result.Error, so no document is read.
                    await EnsureNoOpenTransactionForMemory();
                    var information = await SendMemoryCommand("scnt", []);
                    // A missing nu field leaves an empty unique number, which still keys the
                    // cursor lookups below.
                    result.PrinterUniqueNo = FieldOrNull(information, "nu") ?? "";
                }
                finally
                {
                    CloseConnection();
                }
            }

            // Kopia elektroniczna przez FSP — gdy jest dostępna, ma pierwszeństwo przed buforem.
            if (FspClientFactory is not null || (_printerConnectionDetails.ConnectionType == ConnectionType.Ip && !string.IsNullOrWhiteSpace(_printerConnectionDetails.IpAddress)))
            {
                // A null result means the file service was unreachable or held no documents, and
                // reading falls through to the buffer.
                var electronic = await ReadElectronicCopy(query, progress, result.PrinterUniqueNo, ct);
                if (electronic is not null) return electronic;
            }

            // The stored cursor is cloned before it is changed; with no stored cursor, HighId is
            // null and reading starts at the first buffer record.
            var cursor = query.FindCursor(result.PrinterUniqueNo, MemoryLabel)?.Clone()
                ?? new PrinterMemoryCursorState { PrinterUniqueNo = result.PrinterUniqueNo, MemoryLabel = MemoryLabel };
            // ReachedStart from an earlier pass would end reading at once, so HighId and the flag
            // are reset and the whole buffer is read again.
            if (cursor.ReachedStart)
            {
                // Bufor był już przeczytany do końca — czytamy go od nowa.
                cursor.HighId = null;
                cursor.ReachedStart = false;
            }
            // The cursor is attached before reading, so a stop or an error still returns the
            // position reached.
            result.Cursor = cursor;
            int read = 0;

            // Each outer pass is one query step with a fresh connection; it continues until the
            // buffer ends, MaxDocuments is reached or the inner loop yields.
            while (!result.Completed && read < query.MaxDocuments)
            {
                ct.ThrowIfCancellationRequested();
                using (await query.StepAsync(ct))
                {
                    try
                    {
                        OpenConnection();
                        await EnsureNoOpenTransactionForMemory();
                        // Resetting the buffer context makes the next get return the first record
                        // again, which is why every step must skip the records it already read.
                        await SendMemoryCommand("eparagonbuffercontextset", ["ty0"]); // 0 = wszystko
                        // pomijamy rekordy już przeczytane
                        for (int position = (int)(cursor.HighId ?? 0); position > 0; position--)
                        {
                            ct.ThrowIfCancellationRequested();
                            // If the buffer runs out while skipping, no new records exist, so the
                            // pass is marked complete and as having reached the start.
                            if (await NextBufferRecord() is null) { cursor.ReachedStart = true; result.Completed = true; break; }
                        }
                        // inStep counts the records read in this step.
                        int inStep = 0;
                        while (!result.Completed && read < query.MaxDocuments)
                        {
                            ct.ThrowIfCancellationRequested();
                            var record = await NextBufferRecord();
                            // Koniec bufora albo jego pojemność (500 rekordów).
                            if (record is null || (cursor.HighId ?? 0) >= BufferMaxRecords)
                            { cursor.ReachedStart = true; result.Completed = true; break; }
                            // HighId is advanced for every record read, including records the
                            // parser rejects, so skipping stays aligned with the printer's order.
                            cursor.HighId = (cursor.HighId ?? 0) + 1;
                            read++; inStep++;
                            // Skip(1) drops the first response field, which holds the command
                            // name, before the record is parsed.
                            var document = PrinterMemoryParsers.ParsePosnetBufferRecord(record.Skip(1), result.PrinterUniqueNo, MemoryLabel);
                            if (document is not null)
                            {
                                result.Documents.Add(document);
                                // OldestAt holds the earliest IssuedAt seen across all steps,
                                // because the cursor is carried between steps.
                                if (document.IssuedAt is { } issued && (cursor.OldestAt is null || issued < cursor.OldestAt))
                                    cursor.OldestAt = issued;
                            }
                            // When the query asks to yield, the step ends early; the outer loop
                            // then opens a new step that re-skips up to HighId.
                            if (query.ShouldYield())
                                break;
                        }
                        // Progress reports the documents collected so far and the running record
                        // count.
                        progress?.Report(new PrinterMemoryProgress(result.Documents.Count, $"Bufor e-dokumentów: {cursor.HighId ?? 0} rekordów"));
                    }
                    finally
                    {
                        // Closing in finally frees the port even when a step throws or is
                        // cancelled.
                        CloseConnection();
                    }
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { result.Stopped = true; }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Other failures keep the documents already read and return a description instead of
            // throwing; an OperationCanceledException not caused by ct matches neither filter and
            // propagates.
            result.Error = PrinterMemoryErrors.Describe(ex);
            _logger?.LogWarning("Odczyt bufora e-dokumentów POSNET przerwany po {Count} rekordach: {Reason}", result.Documents.Count, result.Error);
        }
        return result;
    }

    /// <summary>Kopia elektroniczna przez FSP; null → brak połączenia.</summary>
    private async Task<PrinterMemoryReadResult?> ReadElectronicCopy(PrinterMemoryQuery query, IProgress<PrinterMemoryProgress>? progress, string unique, CancellationToken ct)
    {
        // Uses the injected factory when present, otherwise the printer's IP address on
        // PosnetFspClient.Port; the client is disposed when the method returns.
        using var fsp = FspClientFactory?.Invoke() ?? new PosnetFspClient(_printerConnectionDetails.IpAddress!, PosnetFspClient.Port);
        long last;
        // Only the listed network, server and data errors mean "no electronic copy"; any other
        // exception propagates to ReadMemoryDocuments' catch.
        try { last = await NewestEjFileNo(fsp, ct); }
        catch (Exception ex) when (ex is TimeoutException or FspServerException or System.Net.Sockets.SocketException or InvalidDataException)
        {
            _logger?.LogInformation("Kopia elektroniczna POSNET niedostępna przez sieć ({Reason}) — czytam bufor e-dokumentów.", ex.Message);
            // Null tells the caller to fall back to the e-document buffer.
            return null;
        }

        var result = new PrinterMemoryReadResult { PrinterUniqueNo = unique, MemoryLabel = EjMemoryLabel };
        // The electronic-copy cursor is looked up under its own label, so it never mixes with the
        // buffer cursor.
        var cursor = query.FindCursor(unique, EjMemoryLabel)?.Clone()
            ?? new PrinterMemoryCursorState { PrinterUniqueNo = unique, MemoryLabel = EjMemoryLabel };
        result.Cursor = cursor;
        // processed counts fetched file numbers, including missing files; missingInRow counts
        // consecutive misses while walking backwards.
        int processed = 0, missingInRow = 0;

        try
        {
            while (true)
            {
                // NextJpkId gives null when nothing remains, or the next file number plus whether
                // it lies above the cursor (forward) or below it.
                var next = NovitusConnector.NextJpkId(cursor, last, query.From);
                if (next is null) { result.Completed = true; break; }
                // The limit counts files requested, not documents found, so a run of missing files
                // also uses it up.
                if (processed >= query.MaxDocuments) break;
                ct.ThrowIfCancellationRequested();
                var (id, forward) = next.Value;

                byte[]? data;
                using (await query.StepAsync(ct))
                    data = await fsp.GetFileAsync(PosnetEjParser.PathFor(id), MaxEjFileBytes, ct);
                processed++;
                // A missing file still advances the cursor below, so it is not requested again.
                PosnetEjDocument? document = data is null ? null : PosnetEjParser.Parse(data);

                // Najnowszy w górę, najstarszy w dół.
                if (forward)
                {
                    // Going forward moves HighId up to the newest file read; LowId is only set if
                    // this is the first file seen.
                    cursor.HighId = id;
                    cursor.LowId ??= id;
                }
                else
                {
                    // Going backward moves LowId down; OldestAt takes the finish time, or the
                    // print time, of the oldest document parsed.
                    cursor.LowId = id;
                    cursor.HighId ??= id;
                    if ((document?.FinishedAt ?? document?.PrintedAt) is { } issued)
                        cursor.OldestAt = issued;
                    // Any found file resets the miss counter; for example, if files 100 down to 81
                    // are all missing, the count reaches 20 and the start of memory is assumed.
                    missingInRow = data is null ? missingInRow + 1 : 0;
                    // Numer 1 albo 20 brakujących plików z rzędu — początek pamięci.
                    if (id <= 1 || missingInRow >= EjMissingInRowIsStart)
                        cursor.ReachedStart = true;
                }

                // ToRecord can return null, in which case the file moves the cursor but adds no
                // document.
                if (document is not null && PosnetEjParser.ToRecord(document, unique, EjMemoryLabel, id) is { } record)
                    result.Documents.Add(record);
                progress?.Report(new PrinterMemoryProgress(result.Documents.Count,
                    (document?.FinishedAt ?? document?.PrintedAt) is { } documentTime ? $"Dokument z {documentTime:dd.MM.yyyy HH:mm}" : "Sprawdzam kolejny dokument"));
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { result.Stopped = true; }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Failures keep the partial result; the finally ends the file-service session with
            // CancellationToken.None so it runs even after cancellation.
            result.Error = PrinterMemoryErrors.Describe(ex);
            _logger?.LogWarning("Odczyt kopii elektronicznej POSNET przerwany po {Count} dokumentach: {Reason}", result.Documents.Count, result.Error);
        }
        finally { await fsp.ByeAsync(CancellationToken.None); }
        // The result is returned even when stopped or failed, with the cursor showing how far
        // reading got.
        return result;
    }

    /// <summary>
    /// Numer najnowszego pliku w `EJ0/DOC` przez listing katalogów: latest rok → latest miesiąc → latest dzień → max(NNNNNNNNNNNNN.JPK).
    /// Dzień bez plików o rozpoznanym numerze jest pomijany.
    /// </summary>
    internal static async Task<long> NewestEjFileNo(PosnetFspClient fsp, CancellationToken ct)
    {
        // Years, months and days are tried newest first; the first day holding any parsable file
        // name gives the newest number, and empty days fall back to the previous day, then the
        // previous month.
        foreach (var year in Descending(await fsp.ListAsync("EJ0/DOC", ct)))
            foreach (var month in Descending(await fsp.ListAsync($"EJ0/DOC/{year}", ct)))
                foreach (var day in Descending(await fsp.ListAsync($"EJ0/DOC/{year}/{month}", ct)))
                {
                    // Names that FileNo cannot parse return null and are filtered out before the
                    // maximum is taken.
                    var ids = (await fsp.ListAsync($"EJ0/DOC/{year}/{month}/{day}", ct))
                        .Select(e => PosnetEjParser.FileNo(e.Name)).Where(n => n is not null).Select(n => n!.Value).ToList();
                    if (ids.Count > 0) return ids.Max();
                }
        // An empty memory throws InvalidDataException, which ReadElectronicCopy catches to fall
        // back to the buffer.
        throw new InvalidDataException("Pamięć drukarki nie ma dokumentów.");
    }

    // Katalogi o nazwach liczbowych od najnowszego; kolejność listingu nie jest gwarantowana.
    internal static IEnumerable<string> Descending(IEnumerable<FspEntry> entries) =>
        [.. entries.Where(e => e.IsDirectory && e.Name.Length > 0 && e.Name.All(char.IsAsciiDigit)).OrderByDescending(e => int.Parse(e.Name, CultureInfo.InvariantCulture)).Select(e => e.Name)];

    /// <summary>
    /// Returns the next buffer record; any other protocol error propagates to the caller's catch.
    /// </summary>
    private async Task<string[]?> NextBufferRecord()
    {
        // Koniec bufora drukarka zgłasza błędem 1016.
        try { return await SendMemoryCommand("eparagonbuffercontextget", []); }
        catch (PosnetProtocolException ex) when (ex.ErrorCode == BufferContextEndError) { return null; }
    }

    // Odczyt pamięci nie może przerwać otwartej transakcji.
    private async Task EnsureNoOpenTransactionForMemory()
    {
        // Only a present to field other than "0" blocks reading; a reply without to lets reading
        // go on.
        var status = await SendMemoryCommand("strns", []);
        var transaction = FieldOrNull(status, "to");
        if (transaction is not null && transaction != "0") throw new PrinterMemoryTransactionOpenException();
    }

    /// <summary>
    /// Każdy rozkaz odczytu pamięci przechodzi przez listę rozkazów dozwolonych dla odczytu.
    /// </summary>
    private Task<string[]?> SendMemoryCommand(string cmd, string[] parameters)
    {
        // The allow-list sees the command and its parameters joined by spaces, for example
        // "eparagonbuffercontextset ty0".
        PrinterMemoryCommands.EnsureAllowed(PrinterProtocol.POSNET, parameters.Length == 0 ? cmd : cmd + " " + string.Join(" ", parameters));
        // Memory commands always ask for returned data, so SendCommand parses each reply and
        // throws on a printer error.
        return SendCommand(cmd, parameters, true);
    }
}
