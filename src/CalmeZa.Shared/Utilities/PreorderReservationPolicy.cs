/*
 * Decides preorder reservation questions from a list of selected series ids and runs the release
 * sequence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CalmeZa.Shared.Utilities;

public static class PreorderReservationPolicy
{
    public static bool IsSelectedSeries(IReadOnlyCollection<long>? seriesIds, long seriesId)
        => seriesIds?.Contains(seriesId) == true;

    /// <summary>
    /// &amp;&amp; binds tighter than ||. The result is true when the list is non-empty and the
    /// original series is null, or when the original series is in the list. So {5} with null gives
    /// true, {5} with 7 gives false, and a null list gives false.
    /// </summary>
    public static bool ShouldRemoveZkAfterCorrection(IReadOnlyCollection<long>? seriesIds, long? originalSeriesId)
        => seriesIds is { Count: > 0 } && originalSeriesId is null || seriesIds?.Contains(originalSeriesId ?? -1) == true;

    /// <summary>
    /// Runs release, then cleanup, then markCompleted. Release is skipped when alreadyReleased is
    /// true, so a retry after a cleanup failure does not repeat it. A false from either step
    /// throws, and markCompleted then does not run.
    /// </summary>
    public static async Task ReleaseAsync(
        bool alreadyReleased,
        Func<Task<bool>> release,
        Func<Task<bool>> cleanup,
        Func<Task> markCompleted)
    {
        if (!alreadyReleased && !await release())
            throw new InvalidOperationException(
                "SKUTEK: nie udało się wywołać skutku magazynowego. ZK pozostaje.");

        if (!await cleanup())
            throw new InvalidOperationException(
                "SKUTEK zapisany, ale ZK nie zostało jeszcze usunięte. Ponów operację SKUTEK.");

        await markCompleted();
    }
}
