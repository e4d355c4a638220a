namespace FenteBex.MAUI.Shared.ExternalApi;

/// <summary>
/// Eldönti, mely bizonylatok kerüljenek feldolgozásra; a kihagyandó (már kezelt) azonosítókat
/// figyelmen kívül hagyja. Tiszta lista-szelekció, így tesztelhető.
/// </summary>
public static class OmsReceiptPick
{
    /// <summary>Ennél kevesebb tételű portiónál nem lapozunk tovább.</summary>
    public const int MinFullPortion = 10;

    /// <summary>Legfeljebb ennyi portiót kérünk le.</summary>
    public const int MaxPortions = 20;

    /// <summary>A kihagyott azonosítójú bizonylatok kiszűrése.
    /// `onlyOne` esetén csak az első megmaradó bizonylat, egyébként az összes megmaradó.</summary>
    public static List<T> Select<T>(IEnumerable<T> docs, Func<T, string> id,
                                    IReadOnlySet<string> skip, bool onlyOne)
    {
        // The skip set is compared against the id delegate's string, so id must produce the same
        // text form that was stored in skip.
        var pool = docs.Where(d => !skip.Contains(id(d)));
        // Evaluation is deferred until here; with onlyOne, Take(1) stops the scan at the first
        // unskipped document.
        return onlyOne ? pool.Take(1).ToList() : pool.ToList();
    }

    /// <summary>
    /// Addig lapoz előre (`fetch(from)`), amíg egy portióban nem talál a kizáró halmazban nem
    /// szereplő sorszámot, a portió a küszöb alá nem csökken, vagy el nem éri a korlátot.
    /// Visszaadja a talált portiót és a lekérések számát.
    /// </summary>
    public static async Task<(List<T> Docs, int Fetched)> FirstPortionWithWorkAsync<T>(
        Func<long, Task<List<T>>> fetch, Func<T, long> number, IReadOnlySet<string> skip,
        int minFullPortion = MinFullPortion, int maxPortions = MaxPortions)
    {
        List<T>? last = null;
        long from = 0;
        for (int i = 1; i <= maxPortions; i++)
        {
            // The first request always starts from 0; later requests start just past the highest
            // number seen.
            var page = await fetch(from);
            // A null or empty page on the first request returns a null list despite the
            // null-forgiving operator, since last is still unset.
            if (page is not { Count: > 0 })
                return (last!, i);                         // nincs több — az előző portióval térünk vissza
            // Numbers are matched as ToString() text, so skip entries must use the same
            // formatting, e.g. "123" rather than "0123".
            if (page.Any(d => !skip.Contains(number(d).ToString())))
                return (page, i);                          // újat hoztak — megyünk
            if (page.Count < minFullPortion)
                return (page, i);                          // rövid portió — leállunk
            last = page;
            // Paging is by number, not by page index: if the page's highest number is 57, the next
            // request starts at 58.
            var next = page.Max(number) + 1;               // a legnagyobb sorszám UTÁNIAKBÓL megyünk tovább
            // This guards against a source that returns overlapping or non-increasing numbers,
            // which would otherwise repeat the same page.
            if (next <= from) return (last, i);            // nem léptünk előre — leállunk
            from = next;
        }
        // Reaching here means every page was full and already handled; a maxPortions of zero or
        // less returns a null list.
        return (last!, maxPortions);                       // elértük a korlátot — az utolsó portió
    }
}
