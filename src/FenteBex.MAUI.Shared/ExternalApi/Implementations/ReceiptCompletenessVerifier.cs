/*
 * Holds back receipts from fiscal printing until their header data and fetched positions agree.
 * Reads and the error marking go through the injected delegates. VerifyAndRepairAsync runs a
 * bounded loop. Each pass reads header totals for the pending IDs and sorts every receipt into one
 * of four outcomes: ready, still changing, stuck, or gone. It then refetches positions for the
 * receipts still pending, writing them into the caller's dictionary. A ReceiptWriteState per
 * receipt keeps the last header snapshot and counts unchanged mismatching reads. Reaching the
 * threshold sends the receipt to MarkFiscalErrorAsync. The returned set lists the IDs the caller
 * must skip in this cycle.
 */
using CalmeZa.Shared.Database.SubiektModels;
using Microsoft.Extensions.Logging;

namespace FenteBex.MAUI.Shared.ExternalApi.Implementations;

/// <summary>
/// Ponownie odczytuje nagłówki i pozycje paragonów z bazy źródłowej bezpośrednio przed wydrukiem
/// na drukarce fiskalnej, żeby nie wydrukować paragonu, którego pozycje ERP wciąż dopisuje.
///
/// Paragon przechodzi dalej tylko wtedy, gdy suma pozycji zgadza się z wartością nagłówka
/// (w granicach <see cref="TolerancePln"/>) i liczba pobranych pozycji zgadza się z liczbą
/// pozycji w nagłówku.
///
/// Algorytm: iteracyjne odświeżanie (maks. <see cref="MaxIterations"/> prób, <see
/// cref="RetryDelaySeconds"/> s oczekiwania między nimi) — każdy paragon ma licznik stabilnych
/// niezgodności, zerowany przy jakiejkolwiek zmianie (liczba pozycji, suma pozycji lub wartość
/// nagłówka). Po <see cref="StableFailuresBeforeError"/> identycznych niezgodnych odczytach
/// paragon nie trafia na drukarkę i jest oznaczany w ERP jako błąd fiskalizacji.
/// </summary>
internal sealed class ReceiptCompletenessVerifier
{
    /// <summary>
    /// MismatchMarker tags per-iteration messages, stabilization and the header-query failure.
    /// UnresolvedMarker tags vanished, stuck or timed-out receipts and a failed error marking.
    /// </summary>
    public const string MismatchMarker = "[CHECKSUM-MISMATCH]";
    public const string UnresolvedMarker = "[CHECKSUM-UNRESOLVED]";
    /// <summary>
    /// The first mismatching read always counts as a change, because the state starts with
    /// sentinels. Example: iteration 1 resets to 0, iterations 2–4 give 1, 2, 3, so the error comes
    /// at iteration 4, after three 3 s waits.
    /// </summary>
    public const int StableFailuresBeforeError = 3;
    /// <summary>
    /// Worst case is 40 reads with 39 waits of 3 s, roughly 117 s plus query time.
    /// </summary>
    public const int MaxIterations = 40;
    public const int RetryDelaySeconds = 3;

    /// <summary>Dopuszczalna różnica między sumą pozycji a wartością nagłówka.</summary>
    public const decimal TolerancePln = 0.10m;

    private readonly ILogger _logger;
    private readonly string _erp;
    private readonly string _idLabel;
    private readonly string _errorStatusDescription;
    /// <summary>
    /// Must return one entry per existing receipt. An ID absent from the result is treated as
    /// deleted from the database.
    /// </summary>
    private readonly Func<List<int>, Task<List<SubiektReceiptHeaderTotal>>> _getHeaderTotals;
    private readonly Func<List<int>, Task<List<SubiektReceiptPosition>>> _getPositions;
    private readonly Func<int, Task> _markFiscalError;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;

    public ReceiptCompletenessVerifier(
        ILogger logger,
        string erp,
        string idLabel,
        string errorStatusDescription,
        Func<List<int>, Task<List<SubiektReceiptHeaderTotal>>> getHeaderTotals,
        Func<List<int>, Task<List<SubiektReceiptPosition>>> getPositions,
        Func<int, Task> markFiscalError,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _logger = logger;
        _erp = erp;
        _idLabel = idLabel;
        _errorStatusDescription = errorStatusDescription;
        _getHeaderTotals = getHeaderTotals;
        _getPositions = getPositions;
        _markFiscalError = markFiscalError;
        // A caller can pass a wait that returns at once. Otherwise Task.Delay is used, which
        // honours the cancellation token.
        _delay = delay ?? Task.Delay;
    }

    /// <summary>
    /// Weryfikuje kompletność paragonów i zastępuje <paramref name="positionsByReceiptId"/>
    /// najnowszym odczytem pozycji.
    /// Zwraca zestaw ID paragonów, które NIE trafią do dalszego przetwarzania w tym cyklu:
    /// trwale niespójne (oznaczone w ERP jako błąd fiskalizacji — ręczna obsługa), nieustabilizowane
    /// w limicie iteracji albo znikłe z bazy między pobraniem a weryfikacją.
    /// </summary>
    public async Task<HashSet<int>> VerifyAndRepairAsync(
        Dictionary<int, List<SubiektReceiptPosition>> positionsByReceiptId,
        CancellationToken ct)
    {
        var excluded = new HashSet<int>();
        // Empty input issues no queries at all.
        if (positionsByReceiptId.Count == 0)
            return excluded;

        var pending = positionsByReceiptId.Keys.ToList();
        // Every receipt gets its state up front, so the states[id] lookup below cannot miss.
        var states = pending.ToDictionary(id => id, _ => new ReceiptWriteState());

        for (var iteration = 1; iteration <= MaxIterations && pending.Count > 0; iteration++)
        {
            if (iteration > 1)
                await _delay(TimeSpan.FromSeconds(RetryDelaySeconds), ct);

            List<SubiektReceiptHeaderTotal> totals;
            try
            {
                totals = await _getHeaderTotals(pending);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex,
                    "{Marker} {Erp}: iteracja {Iteration}: pobranie sum nagłówków rzuciło wyjątek — {Count} paragonów WSTRZYMANYCH, nie trafiły na drukarkę i wrócą w kolejnym cyklu.",
                    MismatchMarker, _erp, iteration, pending.Count);
                // Exceptions from the header query end verification. Every remaining pending
                // receipt is excluded too and comes back in a later cycle.
                excluded.UnionWith(pending);
                return excluded;
            }

            // A duplicate ReceiptId in the result makes ToDictionary throw here, outside the try
            // block.
            var totalsById = totals.ToDictionary(t => t.ReceiptId);
            var stillPending = new List<int>();

            foreach (var id in pending)
            {
                // A vanished receipt is excluded but not marked as an error in the ERP.
                if (!totalsById.TryGetValue(id, out var t))
                {
                    _logger.LogError(
                        "{Marker} {Erp}: paragon {IdLabel}={ReceiptId} zniknął z bazy między pobraniem a weryfikacją — nie trafił na drukarkę.",
                        UnresolvedMarker, _erp, _idLabel, id);
                    excluded.Add(id);
                    continue;
                }

                var state = states[id];
                // The count comes from the caller's dictionary, refetched in earlier iterations; a
                // missing key counts as 0 positions.
                var fetchedCount = positionsByReceiptId.TryGetValue(id, out var fetched) ? fetched.Count : 0;
                var mismatch = t.PositionsSum - t.ExpectedTotal;
                // Example: sum 100.05 against header 100.00 gives 0.05 ≤ 0.10, so the receipt is
                // consistent if the counts match too. A difference of 0.11 or a count of 4 against
                // 5 is not.
                var consistent = Math.Abs(mismatch) <= TolerancePln && fetchedCount == t.PositionCount;

                if (consistent)
                {
                    if (iteration > 1)
                        _logger.LogInformation(
                            "{Marker} {Erp}: paragon {IdLabel}={ReceiptId} ustabilizował się w iteracji {Iteration} — {PositionCount} pozycji, {ExpectedTotal:F2} zł. Idzie na drukarkę w komplecie.",
                            MismatchMarker, _erp, _idLabel, id, iteration, t.PositionCount, t.ExpectedTotal);
                    // Consistent receipts are neither excluded nor kept pending, so the caller
                    // prints them with the positions now in the dictionary.
                    continue; // stabilny paragon — gotowy do wydruku
                }

                // Only the header snapshot is compared. A change in the fetched position count
                // alone does not reset the stable-failure counter.
                if (state.HasChangedSince(t))
                {
                    state.Update(t, resetFailures: true);
                    _logger.LogWarning(
                        "{Marker} {Erp}: iteracja {Iteration}: paragon {IdLabel}={ReceiptId} wciąż rośnie — pobrano {FetchedCount} z {PositionCount} pozycji, suma pozycji {PositionsSum:F2} vs wartość nagłówka {ExpectedTotal:F2} (różnica {Diff:F2}). Ponawiam odczyt.",
                        MismatchMarker, _erp, iteration, _idLabel, id, fetchedCount, t.PositionCount,
                        t.PositionsSum, t.ExpectedTotal, mismatch);
                    stillPending.Add(id);
                    continue;
                }

                // An unchanged mismatching read adds one stable failure.
                state.Update(t, resetFailures: false);
                if (state.StableFailures < StableFailuresBeforeError)
                {
                    _logger.LogWarning(
                        "{Marker} {Erp}: iteracja {Iteration}: paragon {IdLabel}={ReceiptId} bez zmian od poprzedniego odczytu ({Stable}/{Max}) — pobrano {FetchedCount} z {PositionCount} pozycji, suma pozycji {PositionsSum:F2} vs wartość nagłówka {ExpectedTotal:F2} (różnica {Diff:F2}).",
                        MismatchMarker, _erp, iteration, _idLabel, id, state.StableFailures,
                        StableFailuresBeforeError, fetchedCount, t.PositionCount, t.PositionsSum, t.ExpectedTotal, mismatch);
                    stillPending.Add(id);
                    continue;
                }

                _logger.LogError(
                    "{Marker} {Erp}: paragon {IdLabel}={ReceiptId} jest trwale niespójny — {Stable} identyczne odczyty z rzędu: pobrano {FetchedCount} z {PositionCount} pozycji, suma pozycji {PositionsSum:F2} vs wartość nagłówka {ExpectedTotal:F2} (różnica {Diff:F2}). NIE trafił na drukarkę; oznaczony w ERP jako błąd fiskalizacji ({ErrorStatus}) i wymaga ręcznej obsługi.",
                    UnresolvedMarker, _erp, _idLabel, id, state.StableFailures, fetchedCount, t.PositionCount,
                    t.PositionsSum, t.ExpectedTotal, mismatch, _errorStatusDescription);
                // Excluded before marking, so the receipt stays off the printer even if marking
                // throws.
                excluded.Add(id);
                await MarkFiscalErrorAsync(id);
            }

            if (stillPending.Count == 0)
            {
                // Clearing pending keeps the timeout loop below from logging anything.
                pending = new List<int>();
                break;
            }

            // Refetch positions for still-pending receipts before the next iteration.
            await RefetchPositionsAsync(positionsByReceiptId, stillPending, iteration);
            pending = stillPending;
        }

        // Anything still pending here used up MaxIterations. It is excluded without an ERP error
        // mark, so it returns in a later cycle.
        foreach (var id in pending)
        {
            var fetchedCount = positionsByReceiptId.TryGetValue(id, out var fetched) ? fetched.Count : 0;
            _logger.LogWarning(
                "{Marker} {Erp}: paragon {IdLabel}={ReceiptId} nie ustabilizował się w {Max} iteracjach (pobrano {FetchedCount} pozycji) — WSTRZYMANY, nie trafił na drukarkę. ERP najprawdopodobniej wciąż zapisuje dokument; paragon zostaje niezafiskalizowany i wróci w kolejnym cyklu.",
                UnresolvedMarker, _erp, _idLabel, id, MaxIterations, fetchedCount);
            excluded.Add(id);
        }

        return excluded;
    }

    /// <summary>
    /// Swallows and logs exceptions, so one failed status update does not stop the checks of the
    /// remaining receipts.
    /// </summary>
    private async Task MarkFiscalErrorAsync(int receiptId)
    {
        try
        {
            await _markFiscalError(receiptId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "{Marker} {Erp}: nie udało się ustawić statusu błędu dla paragonu {IdLabel}={ReceiptId} — na drukarkę nie trafił, ale zostaje niezafiskalizowany i wróci w kolejnym cyklu.",
                UnresolvedMarker, _erp, _idLabel, receiptId);
        }
    }

    /// <summary>
    /// Replaces the dictionary entries only for the given IDs. A receipt with no returned positions
    /// gets an empty list, which counts as 0. On an exception, all entries keep their previous
    /// read.
    /// </summary>
    private async Task RefetchPositionsAsync(
        Dictionary<int, List<SubiektReceiptPosition>> positionsByReceiptId,
        List<int> receiptIds,
        int iteration)
    {
        try
        {
            var freshPositions = await _getPositions(receiptIds);
            // Groups the flat position list by receipt, so each ID can be looked up in one step.
            var grouped = freshPositions
                .GroupBy(p => p.ReceiptId)
                .ToDictionary(g => g.Key, g => g.ToList());

            foreach (var id in receiptIds)
                positionsByReceiptId[id] = grouped.TryGetValue(id, out var list) ? list : [];
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "{Marker} {Erp}: iteracja {Iteration}: ponowny odczyt pozycji dla {Count} paragonów rzucił wyjątek — zostaje poprzedni odczyt.",
                MismatchMarker, _erp, iteration, receiptIds.Count);
        }
    }

    /// <summary>Per-receipt stability tracking for the checksum gate loop.</summary>
    private sealed class ReceiptWriteState
    {
        /// <summary>
        /// Sentinels that no real header can match, which forces HasChangedSince to return true on
        /// the first read.
        /// </summary>
        private int _positionCount = -1;
        private decimal _positionsSum = decimal.MinValue;
        private decimal _expectedTotal = decimal.MinValue;

        public int StableFailures { get; private set; }

        /// <summary>
        /// Uses exact decimal equality, so even a 0.01 change in either total counts as progress.
        /// </summary>
        public bool HasChangedSince(SubiektReceiptHeaderTotal t) =>
            t.PositionCount != _positionCount ||
            t.PositionsSum != _positionsSum ||
            t.ExpectedTotal != _expectedTotal;

        public void Update(SubiektReceiptHeaderTotal t, bool resetFailures)
        {
            _positionCount = t.PositionCount;
            _positionsSum = t.PositionsSum;
            _expectedTotal = t.ExpectedTotal;
            // A detected change restarts the count at 0; an identical read increments it.
            StableFailures = resetFailures ? 0 : StableFailures + 1;
        }
    }
}
