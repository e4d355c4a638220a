using System.Collections.Concurrent;
using FenteBex.MAUI.Shared.Data;
using Microsoft.Extensions.DependencyInjection;

namespace FenteBex.MAUI.Shared.Services.Pos;

/// <summary>
/// Tile image as a fetchable src: a <c>data:</c> URI, or the URL of the service GET
/// endpoint in Web mode — depending on <c>ApplicationMode</c>. The data URI is cached
/// by image path.
/// </summary>
public sealed class PosTileImages
{
    public PosTileImages(PosImageStore store, IServiceProvider services)
    {
        _store = store;
        // Web mode is fixed once, at construction; a missing IFormFactor counts as non-Web, so
        // data URIs are used.
        _service = services.GetService<IFormFactor>()?.GetApplicationMode() == "Web";
    }

    /// <summary><c>null</c> = no image (the tile stays without one) or
    /// the file is missing.</summary>
    public async ValueTask<string> SrcAsync(PosProduct product, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(product.ImagePath))
            return null;
        // In Web mode the URL is built without touching the store or cache, so a missing file is
        // not detected here.
        if (_service)
            return PosImageStore.ServiceUrl(product);

        if (Cache.TryGetValue(product.ImagePath, out var cached))
            return cached;
        var uri = await _store.GetDataUriAsync(product.ImagePath, ct).ConfigureAwait(false);
        if (uri is null)
            return null;
        // Clearing everything at the limit keeps the static cache at most 400 entries without
        // per-entry eviction; after a clear, the next requests load their data URIs from the store
        // again.
        if (Cache.Count >= MaxCached)
            Cache.Clear(); // the cache must not grow without bound
        Cache[product.ImagePath] = uri;
        return uri;
    }

    /// <summary>Batch resolution for a page of products (PosProductId → src);
    /// products without an image are left out. The same product is resolved once.</summary>
    public async Task<Dictionary<int, string>> ForAsync(IEnumerable<PosProduct> products,
        CancellationToken ct)
    {
        var result = new Dictionary<int, string>();
        foreach (var p in products)
        {
            // Duplicate ids are skipped only after one succeeded; a product that resolved to null
            // is retried on each later duplicate.
            if (result.ContainsKey(p.Id))
                continue;
            var src = await SrcAsync(p, ct).ConfigureAwait(false);
            if (src is not null)
                result[p.Id] = src;
        }
        return result;
    }

    private readonly PosImageStore _store;
    private readonly bool _service;
    /// <summary>
    /// The cache is static, so it is shared by every instance and survives across them; the ordinal
    /// comparer treats paths that differ only in case as separate keys.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> Cache = new(StringComparer.Ordinal);
    private const int MaxCached = 400;
}
