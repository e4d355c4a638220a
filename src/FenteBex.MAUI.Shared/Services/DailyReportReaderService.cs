using FenteBex.MAUI.Shared.FiscalHelper;
using FenteBex.Printers.Interfaces;
using FenteBex.Printers.Models;
using FenteBex.Printers.Printers;
using MidaDex;
using Microsoft.Extensions.Logging;

namespace FenteBex.MAUI.Shared.Services;

/// <summary>Wynik jednego przebiegu dociągania raportów dobowych z drukarki.</summary>
/// <param name="Saved">Ile raportów zapisano w tym przebiegu.</param>
/// <param name="LastReportNumber">Numer ostatniego raportu podany przez drukarkę.</param>
/// <param name="Error">Komunikat, gdy odczytu nie udało się dokończyć; <see langword="null"/> przy sukcesie.</param>
public sealed record DailyReportSyncResult(int Saved, int LastReportNumber, string? Error);

/// <summary>Wynik odczytu raportów dobowych za okres wskazany przez użytkownika.</summary>
/// <param name="Saved">Ile raportów zapisano w tym przebiegu.</param>
/// <param name="Read">Ile raportów odczytano z drukarki; raporty już obecne w bazie odczytu nie wymagają.</param>
/// <param name="Examined">Ile numerów raportów przejrzano zgodnie z numeracją drukarki.</param>
/// <param name="ReachedStart">Czy odczyt doszedł do daty początkowej lub do numeru 1.</param>
/// <param name="LimitReached">Czy przerwano na granicy 400 raportów wstecz.</param>
/// <param name="Error">Komunikat, gdy odczytu nie udało się dokończyć; <see langword="null"/> przy sukcesie.</param>
public sealed record DailyReportRangeSyncResult(
    int Saved, int Read, int Examined, bool ReachedStart, bool LimitReached, string? Error)
{
    /// <summary>Stały komunikat górnego limitu odczytu.</summary>
    public const string LimitMessage = "Odczytano 400 raportów wstecz; starszych program nie pobiera";
}

/// <summary>
/// Potwierdzenie raportu dobowego sprawdzone na drukarce.
/// </summary>
/// <param name="Confirmed">Czy drukarka potwierdziła nowy raport, czyli czy wzrósł numer ostatniego raportu.</param>
/// <param name="ReportNumber">Numer dobowego raportu fiskalnego, gdy drukarka go oddała; inaczej <see langword="null"/>.</param>
/// <param name="Message">Komunikat dla kasjera.</param>
public sealed record DailyReportConfirmation(bool Confirmed, int? ReportNumber, string Message);

/// <summary>
/// Odczyt raportów dobowych z drukarki fiskalnej i wpisanie ich do bazy.
/// </summary>
/// <remarks>
/// Odczyt zaczyna się od numeru ostatniego raportu podanego przez drukarkę, a nie od kalendarza.
/// </remarks>
[LogSource("Raport dobowy")]
public sealed class DailyReportReaderService(
    DailyReportsService store,
    FiscalSettingsResolver resolver,
    TimeProvider time,
    ILogger<DailyReportReaderService> log)
{
    /// <summary>Domyślnie 62 raporty wstecz.</summary>
    public const int DefaultMaxBack = 62;

    /// <summary>Na życzenie kasjera, nie dalej niż 400 raportów wstecz.</summary>
    public const int OlderMaxBack = 400;
    /// <summary>Odstęp między pytaniami drukarki o numer ostatniego raportu przy potwierdzaniu.</summary>
    internal TimeSpan ConfirmPollInterval { get; set; } = TimeSpan.FromSeconds(3);

    /// <summary>Jak długo czekać na potwierdzenie raportu przez drukarkę.</summary>
    internal TimeSpan ConfirmTimeout { get; set; } = TimeSpan.FromSeconds(60);

    /// <summary>Pauza między kolejnymi odczytami raportów z drukarki.</summary>
    internal TimeSpan BackfillPause { get; set; } = TimeSpan.FromMilliseconds(300);
    private readonly SemaphoreSlim _sync = new(1, 1);

    /// <summary>Czy właśnie trwa odczyt.</summary>
    public bool IsSyncing => _sync.CurrentCount == 0;

    private IPrinterConnector? CurrentPrinter()
        => resolver.GetFiscalUserSettings(false).PrinterConnectionDetails?.PrinterConnector;

    /// <summary>
    /// Numer ostatniego raportu dobowego w drukarce — punkt odniesienia do potwierdzenia raportu.
    /// </summary>
    /// <returns><see langword="null"/>, gdy drukarka nie odpowiedziała.</returns>
    public async Task<DailyReportPointer?> TryGetPointerAsync(IPrinterConnector printer, CancellationToken ct = default)
    {
        try { return await printer.GetLastDailyReportNumber(ct); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            log.LogWarning("Nie odczytano numeru ostatniego raportu dobowego przed raportem: {Reason}", ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Potwierdza raport dobowy z drukarki i zapisuje jego dane.
    /// </summary>
    /// <param name="printer">Drukarka, z której odczytano stan przed raportem.</param>
    /// <param name="before">Punkt odniesienia odczytany przed raportem; <see langword="null"/>, gdy drukarka wtedy nie odpowiedziała.</param>
    /// <param name="paperless">Czy raport szedł bez papieru.</param>
    /// <param name="ct">Anulowanie.</param>
    public async Task<DailyReportConfirmation> ReadAfterProgramReportAsync(
        IPrinterConnector printer, DailyReportPointer? before, bool paperless, CancellationToken ct = default)
    {
        // With no reference number, a rise cannot be told apart from a report that was already
        // there, so the result is never marked as confirmed.
        if (before is null)
        {
            // Bez punktu odniesienia raportu nie da się potwierdzić; dociąga się brakujące raporty.
            var sync = await SyncAsync(printer, maxBack: DefaultMaxBack, includeOlderGaps: false, ct);
            return new DailyReportConfirmation(false, null,
                sync.Error is null
                    ? "Raport wykonany. Nie udało się sprawdzić numeru przed raportem — dane raportów dociągnięte z drukarki."
                    : "Raport wykonany, ale nie udało się go odczytać z drukarki: " + sync.Error);
        }

        // The deadline is measured from the injected TimeProvider, so a fake clock can drive the
        // timeout without real waiting; the first check happens only after one poll interval has
        // already passed.
        var start = time.GetUtcNow();
        string? lastError = null;
        DailyReportConfirmation verdict;

        for (;;)
        {
            // Waiting before each query gives the printer time to finish printing the report; with
            // the defaults of 3 s and 60 s that is about 20 queries before giving up.
            await Task.Delay(ConfirmPollInterval, ct);
            DailyReportPointer? now = null;
            try { now = await printer.GetLastDailyReportNumber(ct); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A failed query does not end the loop; the last message is kept only so that it
                // can go into the timeout log.
                lastError = ex.Message;
            }

            // Confirmation rests only on the last report number rising above the value read before
            // the report, so any newer number counts, even if it jumped by more than one.
            if (now is not null && now.LastReportNumber > before.LastReportNumber)
            {
                // This waits for the lock instead of giving up, because a background sync holding
                // it would otherwise make the confirmed report's data reading fail; the wait still
                // honours cancellation.
                await _sync.WaitAsync(ct);
                try
                {
                    var data = await printer.ReadDailyReport(now.LastReportNumber, ct);
                    if (data is null)
                    {
                        // Potwierdzenie zapadło, dane są wtórne i dociągnie je najbliższy odczyt.
                        verdict = new DailyReportConfirmation(true, now.LastReportNumber,
                            $"Drukarka potwierdziła raport nr {now.LastReportNumber}, ale nie oddała jego danych.");
                        break;
                    }
                    // Reports returned without their own unique number take the one from the
                    // pointer, so the stored record stays tied to the same printer as the report
                    // numbers.
                    if (string.IsNullOrEmpty(data.PrinterUniqueNumber)) data.PrinterUniqueNumber = now.PrinterUniqueNumber;
                    await store.SaveAsync(
                        DailyReport.FromData(data, DailyReportSource.SentViaProgram, !paperless, ReadAt()), ct);
                    log.LogInformation("Raport dobowy nr {Number} odczytany z drukarki i zapisany (sprzedaż {Gross} zł, VAT {Tax} zł)",
                        data.ReportNumber, data.GrossTotal, data.TaxTotal);
                    verdict = new DailyReportConfirmation(true, data.ReportNumber, $"Raport dobowy nr {data.ReportNumber} zapisany w programie.");
                    break;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Raport potwierdzony; jego dane dociągnie kolejny odczyt.
                    log.LogWarning("Raport dobowy nr {Number} potwierdzony, ale odczyt danych się nie udał: {Reason}", now.LastReportNumber, ex.Message);
                    verdict = new DailyReportConfirmation(true, now.LastReportNumber,
                        $"Raport nr {now.LastReportNumber} wykonany; dane dociągnę przy następnym odczycie ({ex.Message}).");
                    break;
                }
                finally { _sync.Release(); }
            }

            // Reaching here means the number has not risen yet or the data read did not leave the
            // loop; every other path breaks out with a verdict.
            if (time.GetUtcNow() - start >= ConfirmTimeout)
            {
                log.LogWarning("Raport dobowy nie potwierdzony przez drukarkę — numer ostatniego raportu się nie zmienił ({Number}). {Reason}",
                    before.LastReportNumber, lastError ?? "");
                return new DailyReportConfirmation(false, null,
                    "Drukarka nie potwierdziła raportu dobowego — numer ostatniego raportu się nie zmienił. Sprawdź drukarkę.");
            }
        }
        return verdict;
    }

    /// <summary>
    /// Odczytuje z drukarki raporty dobowe, których nie ma jeszcze w bazie.
    /// </summary>
    /// <param name="printer">Drukarka, z której wczytuje się raporty.</param>
    /// <param name="maxBack">Najwyżej ile raportów wstecz od ostatniego — ograniczenie drogich odczytów.</param>
    /// <param name="includeOlderGaps">
    /// Czy przejrzeć cały zakres wstecz, a nie tylko raporty nowsze od najwyższego już zapisanego.
    /// </param>
    /// <param name="ct">Anulowanie.</param>
    /// <returns>Ile raportów zapisano, numer ostatniego raportu i ewentualny komunikat błędu.</returns>
    public async Task<DailyReportSyncResult> SyncAsync(
        IPrinterConnector printer, int maxBack, bool includeOlderGaps, CancellationToken ct = default)
    {
        // A zero timeout means a second caller returns at once with a message instead of queuing
        // behind a long read.
        if (!await _sync.WaitAsync(0, ct))
            return new DailyReportSyncResult(0, 0, "Odczyt raportów już trwa.");

        int saved = 0;
        int last = 0;
        try
        {
            var pointer = await printer.GetLastDailyReportNumber(ct);
            last = pointer.LastReportNumber;
            // A number outside 0..100000 is taken as a bad answer from the printer and ends up in
            // the general error result.
            if (last is < 0 or > 100000) throw new InvalidOperationException("Drukarka podała numer raportu dobowego poza zakresem.");
            // The requested depth is clamped to 0..400, so a negative or oversized value can never
            // widen the read.
            var limit = int.Clamp(maxBack, 0, OlderMaxBack);
            // Zero means the printer has no reports yet, or the caller asked for none; either way
            // there is nothing to read.
            if (last == 0 || limit == 0) return new DailyReportSyncResult(0, last, null);

            var unique = pointer.PrinterUniqueNumber?.Trim() ?? "";
            // Stored reports are looked up by the unique number, so without it neither the gap
            // search nor the saves could be matched to this printer.
            if (unique.Length == 0)
            {
                log.LogWarning("Drukarka nie podała numeru unikatowego — pomijam odczyt raportów dobowych.");
                return new DailyReportSyncResult(0, last, "Drukarka nie podała swojego numeru unikatowego.");
            }

            // For example, with last = 500 and limit = 62, lowest is 439; with last = 30, it stops
            // at 1.
            var lowest = Math.Max(1, last - limit + 1);
            var from = lowest;
            if (!includeOlderGaps)
            {
                var highest = await store.GetHighestReportNumberAsync(unique, ct);
                if (highest >= last) return new DailyReportSyncResult(0, last, null);
                // When only newer reports are wanted, reading starts right after the highest
                // stored number, but never below the depth limit, for example highest 480 → from
                // 481.
                from = Math.Max(lowest, highest + 1);
            }
            if (from > last) return new DailyReportSyncResult(0, last, null);

            var stored = await store.GetStoredNumbersAsync(unique, from, last, ct);
            // The examined counter caps the loop at limit numbers in addition to the last number,
            // even though from already lies within the limit.
            for (int n = from, examined = 0; examined < limit && n <= last; examined++, n++)
            {
                ct.ThrowIfCancellationRequested();
                if (stored.Contains(n)) continue;
                var data = await printer.ReadDailyReport(n, ct);
                // A number the printer does not return is skipped without being counted as an
                // error.
                if (data is null) continue;
                if (string.IsNullOrEmpty(data.PrinterUniqueNumber)) data.PrinterUniqueNumber = unique;
                if (await store.SaveAsync(DailyReport.FromData(data, DailyReportSource.BackfilledFromPrinter, null, ReadAt()), ct) == DailyReportSaveOutcome.Inserted)
                    saved++;
                // The pause is skipped after the last number, so a run never ends with an idle
                // wait.
                if (n < last && BackfillPause > TimeSpan.Zero)
                    await Task.Delay(BackfillPause, ct);
            }
            if (saved > 0) log.LogInformation("Dociągnięto z drukarki {Count} raportów dobowych (ostatni nr {Last})", saved, last);
            return new DailyReportSyncResult(saved, last, null);
        }
        catch (PrinterBusyException ex)
        {
            log.LogInformation("Odczyt raportów dobowych odłożony — drukarka zajęta: {Reason}", ex.Message);
            // Any counts made before the printer reported busy are still returned, so partial
            // progress is not lost.
            return new DailyReportSyncResult(saved, last, "Drukarka jest zajęta — spróbuj za chwilę.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            log.LogWarning("Odczyt raportów dobowych z drukarki nie powiódł się: {Reason}", ex.Message);
            return new DailyReportSyncResult(saved, last, ex.Message);
        }
        finally { _sync.Release(); }
    }

    /// <summary>
    /// Odczytuje wszystkie raporty dobowe dostępne z drukarki za (domknięty) okres.
    /// </summary>
    /// <param name="printer">Drukarka, z której wczytuje się raporty.</param>
    /// <param name="from">Najstarszy wybrany dzień włącznie.</param>
    /// <param name="to">Najnowszy wybrany dzień włącznie.</param>
    /// <param name="ct">Anulowanie.</param>
    /// <returns>Ile raportów zapisano, ile odczytano z drukarki oraz czy sięgnięto początku zakresu.</returns>
    /// <remarks>
    /// Czyta od najnowszego numeru wstecz, pomijając raporty obecne w bazie, aż do raportu sprzed daty początkowej
    /// albo do granicy 400 raportów.
    /// </remarks>
    public async Task<DailyReportRangeSyncResult> SyncRangeAsync(
        IPrinterConnector printer, DateOnly from, DateOnly to, CancellationToken ct = default)
    {
        // The date order is checked before taking the lock, so a bad range never blocks other
        // reads.
        if (from > to) return new DailyReportRangeSyncResult(0, 0, 0, false, false,
            "Data „Od” nie może być późniejsza niż data „Do”.");
        if (!await _sync.WaitAsync(0, ct))
            return new DailyReportRangeSyncResult(0, 0, 0, false, false, "Odczyt raportów już trwa.");

        int saved = 0;
        int read = 0;
        int examined = 0;
        try
        {
            var pointer = await printer.GetLastDailyReportNumber(ct);
            var last = pointer.LastReportNumber;
            if (last is < 0 or > 100000) throw new InvalidOperationException("Drukarka podała numer raportu dobowego poza zakresem.");
            if (last == 0) return new DailyReportRangeSyncResult(0, 0, 0, true, false, null);

            var unique = pointer.PrinterUniqueNumber?.Trim() ?? "";
            if (unique.Length == 0) throw new InvalidOperationException("Drukarka nie podała swojego numeru unikatowego.");
            // The range read always looks back the full 400 reports, whatever the default depth
            // is.
            var lowest = Math.Max(1, last - OlderMaxBack + 1);
            var dates = await store.GetStoredDatesAsync(unique, lowest, last, ct);

            var requestedRead = false;
            for (int n = last; n >= lowest; n--)
            {
                ct.ThrowIfCancellationRequested();
                examined++;
                // A stored report dated before from proves every lower number is older too,
                // assuming report numbers rise with date, so the walk stops there as having
                // reached the start.
                if (dates.TryGetValue(n, out var stored))
                {
                    if (DateOnly.FromDateTime(stored) < from)
                        return new DailyReportRangeSyncResult(saved, read, examined, true, false, null);
                    continue;
                }
                // The pause comes before every printer read except the first; numbers already
                // found in the database cause no delay.
                if (requestedRead && BackfillPause > TimeSpan.Zero) await Task.Delay(BackfillPause, ct);
                requestedRead = true;
                var data = await printer.ReadDailyReport(n, ct);
                if (data is null) continue;
                read++;
                if (string.IsNullOrEmpty(data.PrinterUniqueNumber)) data.PrinterUniqueNumber = unique;
                if (await store.SaveAsync(DailyReport.FromData(data, DailyReportSource.BackfilledFromPrinter, null, ReadAt()), ct) == DailyReportSaveOutcome.Inserted)
                    saved++;
                // The first report read from the printer that falls before the start date ends the
                // walk; it is still saved first, although it lies outside the range.
                if (DateOnly.FromDateTime(data.ReportAt) < from)
                    return new DailyReportRangeSyncResult(saved, read, examined, true, false, null);
            }
            // When the loop runs out, reaching number 1 means the whole history was covered, while
            // a lowest above 1 means the 400-report limit was hit.
            return new DailyReportRangeSyncResult(saved, read, examined, lowest == 1, lowest > 1, null);
        }
        catch (PrinterBusyException ex)
        {
            log.LogInformation("Odczyt zakresu raportów dobowych odłożony — drukarka zajęta: {Reason}", ex.Message);
            return new DailyReportRangeSyncResult(saved, read, examined, false, false, "Drukarka jest zajęta — spróbuj za chwilę.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            log.LogWarning("Odczyt zakresu raportów dobowych nie powiódł się: {Reason}", ex.Message);
            return new DailyReportRangeSyncResult(saved, read, examined, false, false, ex.Message);
        }
        finally
        {
            // This summary is logged in finally, so partial progress is also reported after a busy
            // printer or an error.
            if (saved > 0) log.LogInformation("Odczyt zakresu raportów: zapisano {Saved}, odczytano {Read}, sprawdzono {Examined} numerów",
                saved, read, examined);
            _sync.Release();
        }
    }

    /// <summary>Odczyt raportów za okres z aktualnie skonfigurowanej drukarki.</summary>
    public Task<DailyReportRangeSyncResult> SyncCurrentPrinterRangeAsync(
        DateOnly from, DateOnly to, CancellationToken ct = default)
    {
        // This repeats the date check so that an invalid range is reported before any printer
        // lookup.
        if (from > to) return Task.FromResult(new DailyReportRangeSyncResult(
            0, 0, 0, false, false, "Data „Od” nie może być późniejsza niż data „Do”."));
        var printer = CurrentPrinter();
        return printer is null
            ? Task.FromResult(new DailyReportRangeSyncResult(0, 0, 0, false, false, "Drukarka nie jest skonfigurowana."))
            : SyncRangeAsync(printer, from, to, ct);
    }

    /// <summary>
    /// Dociąga raporty z aktualnie skonfigurowanej drukarki.
    /// </summary>
    /// <param name="olderReports">
    /// Decyzja kasjera na pasku odczytu: <see langword="false"/> bierze tylko brakujące raporty z bieżącej historii,
    /// <see langword="true"/> przeszukuje również wcześniejszą numerację.
    /// </param>
    public Task<DailyReportSyncResult> SyncCurrentPrinterAsync(bool olderReports, CancellationToken ct = default)
    {
        var printer = CurrentPrinter();
        if (printer is null) return Task.FromResult(new DailyReportSyncResult(0, 0, "Drukarka nie jest skonfigurowana."));
        // Older reports mean both the 400 depth and scanning for gaps below the highest stored
        // number; otherwise only the last 62 and only newer numbers are read.
        return SyncAsync(printer, maxBack: olderReports ? OlderMaxBack : DefaultMaxBack, includeOlderGaps: olderReports, ct);
    }

    /// <summary>
    /// The read time is stored as local wall-clock time from the injected provider, not as UTC.
    /// </summary>
    private DateTime ReadAt() => time.GetLocalNow().DateTime;
}
