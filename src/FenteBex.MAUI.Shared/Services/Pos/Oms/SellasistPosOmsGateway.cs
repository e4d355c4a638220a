/*
 * Connects the point of sale to Sellasist over its REST API. Every GET builds its request through
 * Get, which sends the API key in a header, and goes through the base class's ReadAsync. Order
 * creation instead makes a single SendOnceAsync call. The catalog comes from paged products_bulk
 * data, with images and categories optionally merged in from the products list. After an order
 * send whose outcome is uncertain, FindOrderByMarkerAsync can look for the order by a marker
 * stored in an additional field. Inventories, warehouses and price groups are answered with empty
 * lists, and the changed-items query always returns null.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;

namespace FenteBex.MAUI.Shared.Services.Pos.Oms;

/// <summary>Integracja kasy z platformą e-commerce Sellasist: katalog towarów z wariantami, słowniki statusów,
/// płatności i wysyłek oraz zamówienia ze sprzedaży w kasie.</summary>
public sealed class SellasistPosOmsGateway : PosOmsHttpGateway, IPosOmsGateway
{
    string accountUrl;
    string apiKey;

    /// <summary>
    /// The rate-limiter key uses the normalized ApiRoot rather than the raw URL, so account URLs
    /// that differ only by a trailing slash or an explicit /api/v1 produce the same key arguments.
    /// </summary>
    public SellasistPosOmsGateway(string accountUrl, string apiKey, IHttpClientFactory httpFactory, PosOmsRateLimiter limiter,
        TimeProvider time, ILogger<SellasistPosOmsGateway> log, int perMinute)
        : base(httpFactory, limiter, time, log, PosOmsRateLimiter.Key("sellasist", ApiRoot(accountUrl), apiKey), perMinute)
    { this.accountUrl = accountUrl; this.apiKey = apiKey; }

    public PosOmsKind Kind => PosOmsKind.Sellasist;

    /// <summary>Korzeń API na podstawie adresu konta. Zachowuje oryginalny prefiks (także "/api/v1") i tylko dopina
    /// brakujące segmenty, aby nie tworzyć ścieżek typu v1/api/v1.</summary>
    public static string ApiRoot(string accountUrl)
    {
        // A null URL becomes "", so the result is just "api/v1/". A bare host gets "/api/v1/"
        // appended, and a base already ending in "/api/v1" only gains the trailing slash.
        var fixedPath = (accountUrl ?? "").Trim();
        if (!fixedPath.EndsWith('/')) fixedPath += "/";
        // Dopisuj /api/v1/ tylko, gdy baza tego nie zawiera.
        if (!fixedPath.EndsWith("api/v1/", StringComparison.OrdinalIgnoreCase)) fixedPath += "api/v1/";
        return fixedPath;
    }

    HttpRequestMessage Get(string resource)
    {
        // The root is recomputed from accountUrl on every request, and resource is appended as-is,
        // so callers must escape any query values themselves.
        var message = new HttpRequestMessage(HttpMethod.Get, ApiRoot(this.accountUrl) + resource);
        // Klucz API w nagłówku — nigdy w adresie.
        message.Headers.Add("apiKey", this.apiKey);
        message.Headers.UserAgent.ParseAdd("WelviRo");
        message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        return message;
    }

    public async Task<PosOmsCatalog> GetCatalogAsync(PosOmsCatalogRequest request, CancellationToken ct)
    {
        // The difference in RequestCount before and after is reported in the catalog result as the
        // number of calls this load used.
        var start = this.RequestCount;
        var items = new List<PosOmsCatalogItem>();
        var complete = false;
        // At most 20 pages of 10000 products, i.e. 200000 products. If the 20th page is still
        // full, the loop ends with complete left false.
        for (var page = 0; page < 20; page++)
        {
            var offset = page * BulkPageSize;
            var json = await ReadAsync(() => Get($"products_bulk?offset={offset}&limit={BulkPageSize}"), "products_bulk", ct).ConfigureAwait(false);
            using var document = JsonDocument.Parse(json);
            var count = 0;
            // The page is counted in products, not in produced items, because one product can
            // yield several variant items. A short page therefore means the listing is exhausted.
            foreach (var (_, product) in Items(document.RootElement))
            {
                count++;
                items.AddRange(ParseBulkProduct(product));
            }
            if (count < BulkPageSize) { complete = true; break; }
        }
        // Błąd pobierania zdjęć nie przerywa pobierania katalogu.
        var extra = new Dictionary<string, (string? Image, string? Category)>(StringComparer.Ordinal);
        if (request.IncludeImages)
        {
            // Cancellation requested through ct is rethrown. Any other failure, including a
            // timeout-style OperationCanceledException while ct is not cancelled, is only logged,
            // and the catalog is returned without images.
            try { extra = await GetImagesAsync(ct).ConfigureAwait(false); }
            catch (Exception exception) when (exception is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                Log.LogWarning("Kasa|Nie pobrano zdjęć towarów z Sellasist: {Reason}", exception.Message);
            }
        }
        // The lookup is keyed by product id, so all variants of one product get the same image and
        // category. A null image or category keeps the item's existing value.
        if (extra.Count > 0) items = items.Select(i => extra.TryGetValue(i.ExternalId, out var e)
            ? i with { ImageUrl = e.Image ?? i.ImageUrl, Category = e.Category ?? i.Category } : i).ToList();
        return new PosOmsCatalog(items, complete, this.RequestCount - start);
    }

    internal const int BulkPageSize = 10000;

    internal const int ListPageSize = 100;
    internal const int MaxListPages = 1000;

    /// <summary>Mapowanie jednej pozycji products_bulk na pozycje katalogu — po jednej na wariant.</summary>
    internal static IEnumerable<PosOmsCatalogItem> ParseBulkProduct(JsonElement p)
    {
        // An id of "0" is treated like a missing id, and the product is skipped entirely.
        var id = Str(p, "product_id") ?? Str(p, "id");
        if (string.IsNullOrWhiteSpace(id) || id == "0") yield break;
        var model = (Str(p, "title") ?? Str(p, "name") ?? "").Trim();
        var rate = MapTaxRate(Str(p, "vat"));
        var archived = Bool(p, "archived");
        if (p.TryGetProperty("variants", out var variants) && variants.ValueKind == JsonValueKind.Array && variants.GetArrayLength() > 0)
            foreach (var v in variants.EnumerateArray())
            {
                // Each variant becomes its own item sharing the product's ExternalId, tax rate and
                // archived flag. Variants without an id or with id "0" are dropped.
                var vid = Str(v, "id") ?? Str(v, "variant_id");
                if (string.IsNullOrWhiteSpace(vid) || vid == "0") continue;
                var sku = Blank(Str(v, "symbol"));
                var ean = Blank(Str(v, "ean"));
                // The variant label falls back through name, SKU, EAN and variant id. For example,
                // model "Shirt" with a blank name and symbol "S-01" gives the item name "Shirt
                // S-01". An empty model leaves just the label after Trim.
                var name = Blank(Str(v, "name")) ?? sku ?? ean ?? vid;
                yield return new PosOmsCatalogItem
                {
                    ExternalId = id,
                    ExternalVariantId = vid,
                    Name = $"{model} {name}".Trim(),
                    TaxRate = rate,
                    Price = Dec(v, "price") ?? Dec(p, "price") ?? 0m, // cena wariantu, inaczej towaru
                    Sku = sku,
                    Ean = ean,
                    Stock = Dec(v, "quantity"),
                    VariantGroup = model.Length > 0 ? model : null,
                    Archived = archived,
                };
            }
        else // towar bez wariantów: jedna pozycja bez id wariantu
        {
            // A product without variants gets ExternalVariantId "" and no VariantGroup. Its SKU
            // falls back from symbol to catalog_number.
            yield return new PosOmsCatalogItem
            {
                ExternalId = id,
                ExternalVariantId = "",
                Name = model,
                TaxRate = rate,
                Price = Dec(p, "price") ?? 0m,
                Sku = Blank(Str(p, "symbol")) ?? Blank(Str(p, "catalog_number")),
                Ean = Blank(Str(p, "ean")),
                Stock = Dec(p, "quantity"),
                Archived = archived,
            };
        }
    }

    /// <summary>Zdjęcia i kategorie z listy products, według id towaru.</summary>
    async Task<Dictionary<string, (string? Image, string? Category)>> GetImagesAsync(CancellationToken ct)
    {
        var result = new Dictionary<string, (string? Image, string? Category)>(StringComparer.Ordinal);
        // Pages of 100 products, up to 1000 pages.
        for (var page = 0; page < MaxListPages; page++)
        {
            var offset = page * ListPageSize;
            var json = await ReadAsync(() => Get($"products?offset={offset}&limit={ListPageSize}"), "products", ct).ConfigureAwait(false);
            using var document = JsonDocument.Parse(json);
            var count = 0;
            var added = 0;
            foreach (var (_, p) in Items(document.RootElement))
            {
                count++;
                var id = Str(p, "id");
                // The first entry seen for an id wins, and later duplicates are ignored.
                if (string.IsNullOrWhiteSpace(id) || result.ContainsKey(id)) continue;
                var category = Blank(Str(p, "category_name")) ?? Blank(Str(p, "category"));
                result[id] = (Blank(Str(p, "image_url")), category);
                added++;
            }
            // The loop also stops when a full page adds no new id, for example when every entry on
            // it was already seen or had no id.
            if (count < ListPageSize || added == 0) break;
        }
        return result;
    }

    /// <summary>
    /// Returns null rather than an empty list, for every request and date.
    /// </summary>
    public Task<IReadOnlyList<PosOmsCatalogItem>?> GetChangedItemsAsync(PosOmsCatalogRequest request, DateTime sinceUtc, CancellationToken ct)
        => Task.FromResult<IReadOnlyList<PosOmsCatalogItem>?>(null);

    static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    public Task<IReadOnlyList<PosOmsOption>> GetInventoriesAsync(CancellationToken ct) => Task.FromResult<IReadOnlyList<PosOmsOption>>(Array.Empty<PosOmsOption>());
    public Task<IReadOnlyList<PosOmsOption>> GetWarehousesAsync(string inventoryId, CancellationToken ct) => Task.FromResult<IReadOnlyList<PosOmsOption>>(Array.Empty<PosOmsOption>());
    public Task<IReadOnlyList<PosOmsOption>> GetPriceGroupsAsync(string inventoryId, CancellationToken ct) => Task.FromResult<IReadOnlyList<PosOmsOption>>(Array.Empty<PosOmsOption>());
    public Task<IReadOnlyList<PosOmsOption>> GetStatusesAsync(CancellationToken ct) => ListAsync("statuses", ct);
    public Task<IReadOnlyList<PosOmsOption>> GetPaymentMethodsAsync(CancellationToken ct) => ListAsync("payments", ct);
    public Task<IReadOnlyList<PosOmsOption>> GetDeliveryMethodsAsync(CancellationToken ct) => ListAsync("shipments", ct);

    async Task<IReadOnlyList<PosOmsOption>> ListAsync(string resource, CancellationToken ct)
    {
        var json = await ReadAsync(() => Get(resource), resource, ct).ConfigureAwait(false);
        using var document = JsonDocument.Parse(json);
        // The tuple's second element is the JSON entry. Entries with no id are dropped, and a
        // missing name falls back to title and then to "".
        return Items(document.RootElement)
            .Select(x => new PosOmsOption(Str(x.Item2, "id") ?? "", Str(x.Item2, "name") ?? Str(x.Item2, "title") ?? ""))
            .Where(o => o.Id.Length > 0).ToList();
    }

    /// <summary>Tworzy zamówienie w Sellasist jednym wywołaniem, bez ponowień.</summary>
    public async Task<string> CreateOrderAsync(PosOmsOrderDraft draft, CancellationToken ct)
    {
        // The body is built before any network call. Unlike Get, this request sets no Accept
        // header, and it is sent exactly once.
        var json = BuildOrderJson(draft).ToJsonString();
        using var message = new HttpRequestMessage(HttpMethod.Post, ApiRoot(this.accountUrl) + "orders")
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json"),
        };
        message.Headers.Add("apiKey", this.apiKey);
        message.Headers.UserAgent.ParseAdd("WelviRo");
        var (status, body) = await SendOnceAsync(message, ct).ConfigureAwait(false);
        return ParseCreateResponse(status, body);
    }

    internal static JsonObject BuildOrderJson(PosOmsOrderDraft d)
    {
        // Gross is the sum of line totals, each rounded to two places away from zero before
        // summing. For example, 3 × 3.335 = 10.005 gives 10.01, and this value is sent as the
        // amount paid.
        var gross = d.Lines.Sum(l => Math.Round(l.UnitPrice * l.Quantity, 2, MidpointRounding.AwayFromZero));
        var carts = new JsonArray();
        foreach (var line in d.Lines)
        {
            // A negative tax rate is sent as 0.
            var cart = new JsonObject { ["name"] = line.Name, ["quantity"] = line.Quantity, ["price"] = line.UnitPrice, ["tax"] = line.TaxRate < 0m ? 0m : line.TaxRate };
            // Only lines whose ExternalId parses as a positive long are linked to a product and
            // marked stock_update 1. The variant id is added only for such lines, and only when it
            // is also a positive long.
            if (long.TryParse(line.ExternalId, out var productId) && productId > 0)
            {
                cart["product_id"] = productId;
                if (long.TryParse(line.ExternalVariantId, out var variantId) && variantId > 0) cart["variant_id"] = variantId;
                cart["stock_update"] = 1;
            }
            else cart["stock_update"] = 0;
            if (!string.IsNullOrWhiteSpace(line.Sku)) cart["symbol"] = line.Sku;
            if (!string.IsNullOrWhiteSpace(line.Ean)) cart["ean"] = line.Ean;
            carts.Add(cart);
        }
        var order = new JsonObject
        {
            ["status"] = int.TryParse(d.StatusId, out var st) ? st : 0,
            ["currency"] = "PLN",
            ["date"] = d.SoldAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
            ["email"] = d.BuyerEmail ?? "",
            ["payment_status"] = "paid",
            ["paid"] = gross,
            ["shipment_price"] = 0,
            ["invoice"] = 0,
            ["comment"] = d.Comment,
        };
        // The billing name is fixed. company_nip is sent as JSON null when the tax id is blank.
        order["bill_address"] = new JsonObject { ["name"] = "Sprzedaż", ["surname"] = "w kasie", ["company_nip"] = string.IsNullOrWhiteSpace(d.Nip) ? null : d.Nip };
        order["carts"] = carts;
        order["additional_fields"] = new JsonArray(new JsonObject { ["field_id"] = d.MarkerFieldId, ["field_value"] = d.Marker });
        // Payment and shipment ids are included only when they parse as positive integers.
        // Otherwise the keys are omitted.
        if (int.TryParse(d.PaymentMethod, out var payment) && payment > 0) order["payment_id"] = payment;
        if (int.TryParse(d.DeliveryMethod, out var delivery) && delivery > 0) order["shipment_id"] = delivery;
        return order;
    }

    // Błąd serwera (5xx) może znaczyć, że zamówienie powstało; 4xx = odmowa.
    internal static string ParseCreateResponse(HttpStatusCode status, string body)
    {
        // 5xx responses throw the uncertain exception so the caller can check whether the order
        // exists. 4xx responses throw the rejected exception with a shortened body. Any lower
        // code, such as 201, is parsed for an id.
        var code = (int)status;
        if (code >= 500) throw new PosOmsUncertainException($"Sellasist odpowiedział błędem serwera (HTTP {code}) — zamówienie mogło powstać.", null);
        if (code >= 400) throw new PosOmsRejectedException($"Sellasist odrzucił zamówienie (HTTP {code}). {Short(body)}", null);
        try
        {
            using var d = JsonDocument.Parse(body);
            var id = Str(d.RootElement, "id");
            // An id that is empty or "0" falls back to order_id. Invalid JSON and a missing id
            // both end in the uncertain exception.
            if (string.IsNullOrEmpty(id) || id == "0") id = Str(d.RootElement, "order_id");
            if (!string.IsNullOrWhiteSpace(id) && id != "0") return id;
        }
        catch (JsonException) { }
        throw new PosOmsUncertainException("Sellasist przyjął zamówienie, ale nie podał jego numeru. " + Short(body), null);
    }

    /// <summary>Szuka zamówienia w danym statusie od podanej daty, którego pole dodatkowe zaczyna się od znacznika.</summary>
    public async Task<string?> FindOrderByMarkerAsync(string markerPrefix, int markerFieldId, string statusId, DateTime fromUtc, CancellationToken ct)
    {
        // date_from w czasie lokalnym; cofaj o pełną dobę.
        var local = TimeZoneInfo.ConvertTimeFromUtc(fromUtc, Time.LocalTimeZone).AddDays(-1);
        // The zone comes from the injected TimeProvider, and the date goes back a full day. For
        // example, a start of 10:00 UTC in a UTC+2 zone becomes 12:00 local on the previous day.
        var from = local.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        // Scans at most 50 pages of 100 orders, i.e. 5000 orders, and returns the first matching
        // order id in listing order.
        for (var page = 0; page < 50; page++)
        {
            var offset = page * ListPageSize;
            var resource = $"orders?offset={offset}&limit={ListPageSize}&status_id={Uri.EscapeDataString(statusId)}&date_from={Uri.EscapeDataString(from)}";
            var json = await ReadAsync(() => Get(resource), "orders", ct).ConfigureAwait(false);
            using var document = JsonDocument.Parse(json);
            var count = 0;
            foreach (var (_, o) in Items(document.RootElement))
            {
                count++;
                var id = Str(o, "id");
                if (string.IsNullOrWhiteSpace(id)) continue;
                string? value;
                // When the list entry has no additional_fields array, one extra GET is made for
                // that order. An exception from that call propagates and ends the whole search.
                if (o.TryGetProperty("additional_fields", out var af) && af.ValueKind == JsonValueKind.Array)
                    value = FieldValue(af, markerFieldId);
                else
                    value = await ReadOrderFieldAsync(id, markerFieldId, ct).ConfigureAwait(false); // awaria pojedynczego odczytu przerywa wykrywanie
                // The field value is trimmed and compared case-insensitively as a prefix, so "
                // abc-123" matches the prefix "ABC".
                if (value != null && value.Trim().StartsWith(markerPrefix, StringComparison.OrdinalIgnoreCase)) return id;
            }
            if (count < ListPageSize) break;
        }
        return null;
    }

    // Pojedynczy odczyt: GET /orders/{id} → additional_fields[] z field_id/field_value.
    async Task<string?> ReadOrderFieldAsync(string orderId, int fieldId, CancellationToken ct)
    {
        var json = await ReadAsync(() => Get("orders/" + Uri.EscapeDataString(orderId)), "orders/{id}", ct).ConfigureAwait(false);
        using var document = JsonDocument.Parse(json);
        var r = document.RootElement;
        // Returns null when the order has no additional_fields property.
        return r.TryGetProperty("additional_fields", out var af) ? FieldValue(af, fieldId) : null;
    }

    static string? FieldValue(JsonElement fields, int fieldId)
    {
        foreach (var (_, f) in Items(fields))
            if (Str(f, "field_id") == fieldId.ToString(CultureInfo.InvariantCulture)) return Str(f, "field_value");
        return null;
    }
}
