/*
 * Picks each cycle's batch: fetch perCycle + skipCount items, then drop skipped ids and keep at
 * most perCycle.
 */
namespace FenteBex.MAUI.Shared.ExternalApi
{
    public static class ErpReceiptWindow
    {
        public static int FetchLimit(int perCycle, int skipCount) => perCycle + skipCount;

        public static List<T> Select<T>(IEnumerable<T> docs, Func<T, string> id, IReadOnlySet<string> skip, int perCycle)
            => docs.Where(d => !skip.Contains(id(d))).Take(perCycle).ToList();
    }
}
