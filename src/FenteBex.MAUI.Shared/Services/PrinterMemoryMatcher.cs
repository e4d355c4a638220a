using FenteBex.MAUI.Shared.Data;
using FenteBex.Printers;
using FenteBex.Printers.Memory;

namespace FenteBex.MAUI.Shared.Services;

// One issued fiscal receipt, reduced to what the matcher needs.
public sealed record PrinterMemoryReceiptCandidate(
    string ReceiptId,
    string OrderNumber,
    string FiscalId,
    DateTime FiscalizationDate,
    decimal Total,
    int ItemCount,
    // Elzab numbering: the receipt number within the day and the sales day.
    int? ElzabReceiptNo,
    int? ElzfenteBexDay);

/// <summary>
/// Matching is greedy in tier order: a receipt taken by an earlier tier or document is never
/// offered again, so documents earlier in the list win ties within a tier.
/// </summary>
public static class PrinterMemoryMatcher
{
    // Amount tolerance, printer total vs document total. One grosz per line.
    private static readonly decimal TolerancePerItem = 0.01m;
    public static readonly TimeSpan NumberDateWindow = TimeSpan.FromDays(1);
    public static readonly TimeSpan PaperTimeWindow = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Tolerance scales with line count; a receipt with 3 items accepts a 0.03 gap, and zero items
    /// still gets 0.01. A null printer total never equals.
    /// </summary>
    public static bool AmountEquals(decimal? printer, PrinterMemoryReceiptCandidate r)
        => printer is { } v && Math.Abs(v - r.Total) <= TolerancePerItem * Math.Max(1, r.ItemCount);

    // Assigns MatchedReceiptId and MatchState on each document and returns the receipt ids
    // that are already accounted for, so the caller can cross out the rest.
    //
    // Tiers and priority:
    //   1. ReceiptId echo.
    //   2. ElzfenteBexDay/ElzabReceiptNo - Elzab only.
    //   3. PrintoutNo == FiscalId, inside NumberDateWindow.
    //   4. Issue date and time within PaperTimeWindow plus the amount - Elzab only.
    //   5. NoInDay == FiscalId, close to the issue date - Elzab only, Uncertain at best.
    public static HashSet<string> Match(
        PrinterProtocol protocol,
        IReadOnlyList<PrinterMemoryDocument> docs,
        IReadOnlyList<PrinterMemoryReceiptCandidate> receipts)
    {
        // Receipt ids consumed so far; also the return value, so every tier must add through
        // Assign or directly here.
        var used = new HashSet<string>(StringComparer.Ordinal);

        // Duplicate receipt ids collapse to the first occurrence, so an echoed id can only claim
        // one of them.
        var byId = receipts
            .GroupBy(r => r.ReceiptId, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

        var target = new List<PrinterMemoryDocument>();
        foreach (var d in docs)
        {
            // Reset first, so a second run over the same documents starts from a clean state.
            d.MatchedReceiptId = null;
            d.MatchState = PrinterMemoryMatchState.NotChecked;
            // Cancelled documents take no part in matching and never consume a receipt.
            if (d.IsCancelled || d.DocType == PrinterMemoryDocType.Cancelled)
                d.MatchState = PrinterMemoryMatchState.CancelledInPrinter;
            else
                target.Add(d);
        }

        // 1. IdzReceiptId ECHO
        foreach (var d in target.ToList())
        {
            if (d.IdzReceiptId is not { } id) continue;
            // An echoed id whose receipt was already claimed falls through to the later tiers
            // instead of double-assigning.
            if (byId.TryGetValue(id, out var r) && !used.Contains(id))
            {
                // A missing printer total is not a difference: the echo alone counts as Matched.
                Assign(d, r, used, d.GrossTotal is not null && !AmountEquals(d.GrossTotal, r)
                    ? PrinterMemoryMatchState.AmountDiffers : PrinterMemoryMatchState.Matched);
                target.Remove(d);
            }
        }

        // 2. Elzab day/number.
        //
        // The receipt number restarts with each sales day, hence the day together with the
        // number. Documents without a sales day stay on the tiers below.
        if (protocol == PrinterProtocol.ELZAB)
            foreach (var d in target.ToList())
            {
                if (d.DayNo is not { } day || d.NoInDay is not { } no) continue;
                var cand = receipts
                    .Where(r => !used.Contains(r.ReceiptId)
                        && r.ElzfenteBexDay == day && r.ElzabReceiptNo == no)
                    .ToList();
                if (cand.Count == 0) continue;
                if (cand.Count > 1)
                {
                    // The day/number pair may be recorded more than once. Keep the receipt at
                    // the same amount if that narrows it down, otherwise leave it Uncertain
                    // with no guess.
                    var byAmount = cand.Where(r => AmountEquals(d.GrossTotal, r)).ToList();
                    // Uncertain documents leave the pool without claiming a receipt, so that
                    // receipt may still match elsewhere.
                    if (byAmount.Count != 1) { d.MatchState = PrinterMemoryMatchState.Uncertain; target.Remove(d); continue; }
                    cand = byAmount;
                }
                Assign(d, cand[0], used, d.GrossTotal is not null && !AmountEquals(d.GrossTotal, cand[0])
                    ? PrinterMemoryMatchState.AmountDiffers : PrinterMemoryMatchState.Matched);
                target.Remove(d);
            }

        // 3. PrintoutNo == FiscalId (+ amount)
        foreach (var d in target.ToList())
        {
            if (string.IsNullOrWhiteSpace(d.PrintoutNo)) continue;
            var cand = receipts.Where(r =>
                !used.Contains(r.ReceiptId)
                && string.Equals(r.FiscalId?.Trim(), d.PrintoutNo, StringComparison.Ordinal)
                // A number is only evidence of the same receipt within a day of the issue time.
                && (d.IssuedAt is not { } at || (r.FiscalizationDate - at).Duration() <= NumberDateWindow)).ToList();

            // On Elzab a receipt without a sales day only counts here at the same amount.
            if (protocol == PrinterProtocol.ELZAB)
                cand = cand.Where(r => r.ElzfenteBexDay is not null || AmountEquals(d.GrossTotal, r)).ToList();

            if (cand.Count == 0) continue;
            // With no printer total the amount cannot break a tie, so several candidates give
            // Uncertain.
            if (d.GrossTotal is null)
            {
                if (cand.Count > 1) { d.MatchState = PrinterMemoryMatchState.Uncertain; }
                else Assign(d, cand[0], used, PrinterMemoryMatchState.Matched);
                target.Remove(d);
                continue;
            }
            var sameAmount = cand.Where(r => AmountEquals(d.GrossTotal, r)).ToList();
            // One same-amount receipt wins; a single candidate at another amount is AmountDiffers;
            // anything else is Uncertain.
            if (sameAmount.Count == 1) Assign(d, sameAmount[0], used, PrinterMemoryMatchState.Matched);
            else if (sameAmount.Count == 0 && cand.Count == 1) Assign(d, cand[0], used, PrinterMemoryMatchState.AmountDiffers);
            else d.MatchState = PrinterMemoryMatchState.Uncertain;
            target.Remove(d);
        }

        // 4. ISSUE-DATE ANCHOR, otherwise 5. NUMBER-IN-DAY
        if (protocol == PrinterProtocol.ELZAB)
            foreach (var d in target.ToList())
            {
                // An approximate time (to the minute) is too weak to match on.
                if (d.GrossTotal is { } gt && d.IssuedAt is { } at && !d.IssuedAtIsApproximate)
                {
                    var cand = receipts.Where(r => !used.Contains(r.ReceiptId)
                            && (r.FiscalizationDate - at).Duration() <= PaperTimeWindow
                            && AmountEquals(gt, r))
                        .ToList();
                    // More than one at the same instant and the same amount: tenders that share a
                    // total, or reissues. The printer number narrows it where it is the fiscal id;
                    // otherwise leave it Uncertain rather than guess between them.
                    var tie = cand.Where(r => d.NoInDay is { } n
                        && r.FiscalId?.Trim() == n.ToString(System.Globalization.CultureInfo.InvariantCulture)).ToList();
                    // The tie-break applies only when it leaves exactly one; otherwise all
                    // same-time candidates stay.
                    if (tie.Count == 1) cand = tie;
                    // No candidate keeps the document in the pool for OnlyInPrinter; it does not
                    // fall back to number-in-day.
                    if (cand.Count == 0) continue;
                    if (cand.Count == 1) Assign(d, cand[0], used, PrinterMemoryMatchState.Matched);
                    else d.MatchState = PrinterMemoryMatchState.Uncertain;
                    target.Remove(d);
                    continue;
                }

                if (d.NoInDay is not { } nd) continue;
                var no = nd.ToString(System.Globalization.CultureInfo.InvariantCulture);
                // Only receipts without a sales day, since those with one were already covered by
                // tier 2.
                var byNumber = receipts.Where(r => !used.Contains(r.ReceiptId)
                        && r.ElzfenteBexDay is null
                        && r.FiscalId?.Trim() == no
                        // No issue time, so the date is open rather than wrong: the number decides.
                        && (d.IssuedAt is not { } issued
                            || (r.FiscalizationDate <= issued.AddHours(1) && r.FiscalizationDate >= issued.AddDays(-2))))
                    .ToList();
                if (byNumber.Count == 0) continue;
                // This tier never yields Matched; even a single hit stays Uncertain but still
                // claims the receipt.
                d.MatchState = PrinterMemoryMatchState.Uncertain;
                if (byNumber.Count == 1) { d.MatchedReceiptId = byNumber[0].ReceiptId; used.Add(byNumber[0].ReceiptId); }
                target.Remove(d);
            }

        // Whatever no tier settled, including non-Elzab leftovers, is reported as present only in
        // the printer.
        foreach (var d in target) d.MatchState = PrinterMemoryMatchState.OnlyInPrinter;
        return used;
    }

    // Receipts with a fiscal id inside the coverage window that no printer document accounts for.
    public static List<PrinterMemoryReceiptCandidate> MissingInPrinter(
        IReadOnlyList<PrinterMemoryReceiptCandidate> receipts, HashSet<string> used,
        DateTime coverageFrom, DateTime coverageTo)
        => receipts.Where(r => !used.Contains(r.ReceiptId) && !string.IsNullOrWhiteSpace(r.FiscalId)
                               && r.FiscalizationDate >= coverageFrom && r.FiscalizationDate <= coverageTo)
                   .OrderBy(r => r.FiscalizationDate).ToList();

    private static void Assign(PrinterMemoryDocument d, PrinterMemoryReceiptCandidate r, HashSet<string> used,
        PrinterMemoryMatchState state)
    {
        d.MatchedReceiptId = r.ReceiptId;
        d.MatchState = state;
        used.Add(r.ReceiptId);
    }
}
