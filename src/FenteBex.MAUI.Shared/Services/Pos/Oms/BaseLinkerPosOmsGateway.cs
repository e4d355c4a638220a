namespace FenteBex.MAUI.Shared.Services.Pos.Oms;

using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;

using static FenteBex.MAUI.Shared.Services.Pos.Oms.PosOmsHttpGateway;

/// <summary>
/// Kanał Base (BaseLinker — platforma sprzedaży Base) przez Connector API.
/// Wszystko to POST na jeden adres (<see cref="DefaultUrl"/>) z metodą w polu
/// <c>method</c> i JSON-em w polu <c>parameters</c>; klucz idzie w nagłówku
/// <c>X-BLToken</c>.
///
/// Produkt = rodzic, wariant = dziecko z własnym <c>variant_id</c>, a stan
/// magazynowy przychodzi jako mapa <c>bl_&lt;nr&gt;</c> → ilość na magazyn.
/// </summary>
public sealed class BaseLinkerPosOmsGateway : PosOmsHttpGateway, IPosOmsGateway
{
    private string? url;
    private string? token;

    public BaseLinkerPosOmsGateway(string? url, string? token, IHttpClientFactory httpFactory, PosOmsRateLimiter limiter,
        TimeProvider time, ILogger<BaseLinkerPosOmsGateway> log, int perMinute)
        : base(httpFactory, limiter, time, log, PosOmsRateLimiter.Key("baselinker", ApiUrl(url), token ?? ""), perMinute)
    { this.url = url; this.token = token; }

    /// <summary>Punkt wejścia Connector API.</summary>
    public const string DefaultUrl = "https://api.baselinker.com/connector.php";

    /// <summary>Produktów na stronę listy.</summary>
    internal const int ListPageSize = 1000;

    /// <summary>Identyfikatorów w jednym zapytaniu o dane produktów.</summary>
    internal const int DataChunk = 500;

    /// <summary>Bezpiecznik liczby stron listy (200 000 pozycji).</summary>
    internal const int MaxListPages = 200;

    /// <summary>
    /// Powyżej tylu zmian asortymentu przyrostowy odczyt ma mniejszy sens niż
    /// pełny katalog — wyjdzie z niego sporo partii zapytań, a i tak trzeba by
    /// całość odbudować.
    /// </summary>
    internal const int MaxChangedProducts = 2000;

    /// <inheritdoc />
    public PosOmsKind Kind => PosOmsKind.BaseLinker;

    /// <summary>Adres wykonania: z pola albo — gdyby był z innej platformy — domyślny Connector.</summary>
    public static string ApiUrl(string? configured) =>
        string.IsNullOrWhiteSpace(configured) || !configured.Contains("connector.php", StringComparison.OrdinalIgnoreCase)
            ? DefaultUrl
            : configured.Trim();

    private HttpRequestMessage Build(string method, object? parameters)
    {
        // A JsonNode is written as is; any other object is serialised, and null becomes an empty
        // object so "parameters" is always valid JSON.
        var body = parameters switch
        {
            JsonNode node => node.ToJsonString(),
            _ => JsonSerializer.Serialize(parameters ?? new { }),
        };
        var request = new HttpRequestMessage(HttpMethod.Post, ApiUrl(url))
        {
            Content = new FormUrlEncodedContent(
            [
                new KeyValuePair<string, string>("method", method),
                new KeyValuePair<string, string>("parameters", body),
            ]),
        };
        request.Headers.Add("X-BLToken", token);
        request.Headers.UserAgent.ParseAdd("WelviRo");
        return request;
    }

    /// <summary>
    /// Jedno wywołanie metody Connector'a; błąd na poziomie „status”/„error_code”
    /// jest odrzuceniem operacji, a nie niepewnym wynikiem — sieć nie odpadła.
    /// </summary>
    private async Task<JsonDocument> CallAsync(string method, object? parameters, CancellationToken ct)
    {
        var raw = await ReadAsync(() => Build(method, parameters), method, ct).ConfigureAwait(false);
        var document = JsonDocument.Parse(raw);
        try
        {
            // A reply without status SUCCESS is thrown as a refusal; the document is disposed on
            // that path because the caller never receives it.
            if (!string.Equals(Str(document.RootElement, "status"), "SUCCESS", StringComparison.OrdinalIgnoreCase))
            {
                var code = Str(document.RootElement, "error_code");
                var message = Str(document.RootElement, "error_message");
                throw new HttpRequestException(
                    $"Base odrzucił zapytanie {method} — {code}: {message}");
            }
            return document;
        }
        catch
        {
            document.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Pełny katalog: lista po 1000 pozycji na stronę, szczegóły w partiach
    /// po 500.
    /// </summary>
    public async Task<PosOmsCatalog> GetCatalogAsync(PosOmsCatalogRequest request, CancellationToken ct)
    {
        var inventory = RequireInventory(request);
        var before = RequestCount;
        var categories = await GetCategoryNamesAsync(inventory, ct).ConfigureAwait(false);

        var ids = new List<long>();
        var complete = false;
        for (var page = 1; page <= MaxListPages; page++)
        {
            using var document = await CallAsync("getInventoryProductsList",
                new { inventory_id = inventory, page }, ct).ConfigureAwait(false);
            var count = 0;
            if (document.RootElement.TryGetProperty("products", out var products))
            {
                foreach (var (key, p) in Items(products))
                {
                    count++;
                    // The id comes from the "id" field, else from the map key; non-numeric or
                    // non-positive ids are skipped.
                    if (long.TryParse(Str(p, "id") ?? key, out var id) && id > 0)
                        ids.Add(id);
                }
            }
            // A page with fewer than 1000 entries is the last one; if all 200 pages are full,
            // complete stays false and the catalogue is reported as possibly cut off.
            if (count < ListPageSize) { complete = true; break; }
        }

        // Duplicates across pages are removed before fetching details, so each product is
        // requested once.
        ids = ids.Distinct().ToList();
        // Warianty potomne trzeba najpierw rozpoznać jako dzieci, a ich
        // rodziców pobrać osobno.
        var items = await GetDataAsync(inventory, ids, request, categories, ct).ConfigureAwait(false);
        // The request count is the difference across this call, counting only the calls made here.
        return new PosOmsCatalog(items, complete, RequestCount - before);
    }

    /// <summary>
    /// Dziennik zmian katalogu zamiast pełnego odczytu. Zmienione produkty
    /// przechodzą przez ten sam tryb wariantów co przy pełnym odczycie.
    /// Przy zbyt wielu zmianach albo nieczytelnym dzienniku wynik to null —
    /// wtedy trzeba pobrać cały katalog.
    /// </summary>
    public async Task<IReadOnlyList<PosOmsCatalogItem>?> GetChangedItemsAsync(
        PosOmsCatalogRequest request, DateTime sinceUtc, CancellationToken ct)
    {
        var inventory = RequireInventory(request);
        long from = new DateTimeOffset(DateTime.SpecifyKind(sinceUtc, DateTimeKind.Utc)).ToUnixTimeSeconds();
        var changed = new HashSet<long>();
        // The change log is read at most 50 pages; a page under 100 entries ends it.
        for (var page = 1; page <= 50; page++)
        {
            try
            {
                using var document = await CallAsync("getInventoryProductLogs",
                    new { date_from = from, page }, ct).ConfigureAwait(false);
                var count = 0;
                // A reply with neither "products" nor "logs" is an unknown format, so the caller
                // falls back to the full catalogue.
                if (!document.RootElement.TryGetProperty("products", out var container)
                    && !document.RootElement.TryGetProperty("logs", out container))
                    return null;
                foreach (var (_, item) in Items(container))
                {
                    count++;
                    if (long.TryParse(Str(item, "product_id") ?? Str(item, "id"), out var id) && id > 0)
                        changed.Add(id);
                }
                // Checked after each page so a large log stops early instead of reading every
                // page.
                if (changed.Count > MaxChangedProducts) return null;
                if (count < 100) break;
            }
            // Dziennik w nieznanej formie nie zatrzymuje kasy — wracamy do
            // pełnego katalogu.
            catch (Exception x) when (x is JsonException or HttpRequestException)
            {
                Log.LogInformation("Kasa|Dziennik zmian Base niedostępny ({Reason}) — pobiorę cały katalog", x.Message);
                return null;
            }
        }
        // No changes gives an empty list, which means nothing to update, unlike null.
        if (changed.Count == 0) return [];
        var categories = await GetCategoryNamesAsync(inventory, ct).ConfigureAwait(false);
        return await GetDataAsync(inventory, changed.ToList(), request, categories, ct).ConfigureAwait(false);
    }

    private static string RequireInventory(PosOmsCatalogRequest request) =>
        string.IsNullOrWhiteSpace(request.InventoryId)
            ? throw new InvalidOperationException("Wybierz katalog Base w ustawieniach kasy.")
            : request.InventoryId.Trim();

    private async Task<Dictionary<string, string>> GetCategoryNamesAsync(string inventory, CancellationToken ct)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            using var document = await CallAsync("getInventoryCategories", new { inventory_id = inventory }, ct).ConfigureAwait(false);
            if (!document.RootElement.TryGetProperty("categories", out var categories)) return result;
            foreach (var (_, c) in Items(categories))
            {
                var id = Str(c, "category_id");
                var name = Str(c, "name");
                if (!string.IsNullOrEmpty(id) && !string.IsNullOrEmpty(name)) result[id] = name.Trim();
            }
        }
        // Brak drzewa kategorii pogarsza tylko etykietę raportu — sprzedaż nie ma przez to paść.
        catch (HttpRequestException x) { Log.LogInformation("Kasa|Nie pobrano kategorii z Base: {Reason}", x.Message); }
        return result;
    }

    private async Task<List<PosOmsCatalogItem>> GetDataAsync(
        string inventory, List<long> ids, PosOmsCatalogRequest request,
        Dictionary<string, string> categories, CancellationToken ct)
    {
        var items = new List<PosOmsCatalogItem>();
        var parents = new HashSet<long>();
        var done = new HashSet<long>();

        async Task Process(IEnumerable<long> batch)
        {
            // done.Add filters ids already fetched, so a parent that was also in the first list,
            // or named by several children, is requested only once.
            foreach (var chunk in batch.Where(done.Add).Chunk(DataChunk))
            {
                using var document = await CallAsync("getInventoryProductsData",
                    new { inventory_id = inventory, products = chunk }, ct).ConfigureAwait(false);
                if (!document.RootElement.TryGetProperty("products", out var products)) continue;
                foreach (var (key, p) in Items(products))
                {
                    // Dziecko ma parent_id != 0 — odsyłamy je do rodzica i
                    // pobieramy pod jego id, żeby podać nazwę produktu
                    // a nie wariantu.
                    if (long.TryParse(Str(p, "parent_id"), out var parent) && parent > 0)
                    {
                        // Children are not emitted on their own; their variants come from the
                        // parent's "variants" in the second pass.
                        parents.Add(parent);
                        continue;
                    }
                    items.AddRange(ParseProduct(key, p, request, categories));
                }
            }
        }

        await Process(ids).ConfigureAwait(false);
        // Only one parent pass runs; a parent returned in that pass with its own parent_id is
        // skipped and not followed further.
        if (parents.Count > 0)
            await Process(parents.ToList()).ConfigureAwait(false);
        return items;
    }

    /// <summary>
    /// Klucze ceny i stanu to identyfikatory grup cenowych i magazynów Base;
    /// brak mapy stanów zostawia stan nieokreślony, patrz
    /// komentarz przy <see cref="Stock"/>.
    /// </summary>
    internal static IEnumerable<PosOmsCatalogItem> ParseProduct(
        string key, JsonElement p, PosOmsCatalogRequest request, IReadOnlyDictionary<string, string> categories)
    {
        var productId = Str(p, "id") ?? key;
        var productName = ProductName(p);
        // Stawka jest wspólna dla rodzica i wszystkich jego wariantów.
        var tax = MapTaxRate(Str(p, "tax_rate"));
        var category = Str(p, "category_id") is { } cid && categories.TryGetValue(cid, out var cname) ? cname : null;
        var image = FirstImage(p);

        // A variants container that is present but empty is treated as no variants, giving one
        // item for the product.
        if (p.TryGetProperty("variants", out var variants) && variants.ValueKind is JsonValueKind.Object or JsonValueKind.Array
            && Items(variants).Any())
        {
            foreach (var (variantKey, v) in Items(variants))
            {
                var variantId = Str(v, "variant_id") ?? variantKey;
                var variantName = (Str(v, "name") ?? "").Trim();
                yield return new PosOmsCatalogItem
                {
                    ExternalId = productId,
                    ExternalVariantId = variantId,
                    Name = variantName.Length == 0 ? $"{productName} {variantId}"
                        : variantName.StartsWith(productName, StringComparison.OrdinalIgnoreCase) ? variantName : $"{productName} {variantName}",
                    TaxRate = tax,
                    Price = Price(v, request.PriceGroupId) ?? Price(p, request.PriceGroupId) ?? 0m,
                    Sku = Blank(Str(v, "sku")),
                    Ean = Blank(Str(v, "ean")),
                    Stock = Stock(v, request.WarehouseId),
                    ImageUrl = image,
                    Category = category,
                    VariantGroup = productName.Length == 0 ? null : productName,
                };
            }
            yield break;
        }

        // Produkt bez wariantów: jedna pozycja, identyfikowana numerem rodzica.
        yield return new PosOmsCatalogItem
        {
            ExternalId = productId,
            ExternalVariantId = "",
            Name = productName,
            TaxRate = tax,
            Price = Price(p, request.PriceGroupId) ?? 0m,
            Sku = Blank(Str(p, "sku")),
            Ean = Blank(Str(p, "ean")),
            Stock = Stock(p, request.WarehouseId),
            ImageUrl = image,
            Category = category,
        };
    }

    /// <summary>Nazwa z pól tekstowych: najpierw „name”, potem pierwsze pole zaczynające się od „name”, na końcu pole główne produktu.</summary>
    private static string ProductName(JsonElement p)
    {
        if (p.TryGetProperty("text_fields", out var tf) && tf.ValueKind == JsonValueKind.Object)
        {
            if (Str(tf, "name") is { Length: > 0 } exact) return exact.Trim();
            foreach (var prop in tf.EnumerateObject())
                if (prop.Name.StartsWith("name", StringComparison.OrdinalIgnoreCase)
                    && prop.Value.ValueKind == JsonValueKind.String
                    && prop.Value.GetString() is { Length: > 0 } s)
                    return s.Trim();
        }
        return (Str(p, "name") ?? "").Trim();
    }

    private static string? FirstImage(JsonElement p)
    {
        if (!p.TryGetProperty("images", out var images)) return null;
        return Items(images)
            .OrderBy(x => int.TryParse(x.Key, out var index) ? index : int.MaxValue)
            .Select(x => x.Value.ValueKind == JsonValueKind.String ? x.Value.GetString() : null)
            .FirstOrDefault(u => !string.IsNullOrWhiteSpace(u));
    }

    private static decimal? Price(JsonElement p, string? priceGroup)
    {
        if (!p.TryGetProperty("prices", out var prices)) return null;
        var entries = Items(prices).ToList();
        if (entries.Count == 0) return null;
        var picked = string.IsNullOrWhiteSpace(priceGroup)
            ? default
            : entries.FirstOrDefault(x => x.Key == priceGroup.Trim());
        // When no price group is chosen or it isn't found, the first price entry is used.
        var value = picked.Key is null ? entries[0].Value : picked.Value;
        return ParseDec(value.ValueKind == JsonValueKind.Number ? value.GetRawText()
            : value.ValueKind == JsonValueKind.String ? value.GetString() : null);
    }

    /// <summary>
    /// Konkretny magazyn, jeśli jest wskazany, inaczej suma po wszystkich
    /// magazynach tego produktu. Gdy API nie zwróci mapy stanów (bywa, że go
    /// nie ma w ogóle), zostaje null — sprzedaż tego nie zatrzyma.
    /// </summary>
    private static decimal? Stock(JsonElement p, string? warehouse)
    {
        if (!p.TryGetProperty("stock", out var stock)) return null;
        var entries = Items(stock).ToList();
        if (entries.Count == 0) return null;
        if (!string.IsNullOrWhiteSpace(warehouse))
        {
            var wanted = warehouse.Trim();
            // The warehouse matches both its plain key and the "bl_" prefixed form, since the
            // stock map keys carry the prefix.
            var picked = entries.FirstOrDefault(x => x.Key == wanted || x.Key == "bl_" + wanted);
            // A chosen warehouse missing from the map gives null, not zero.
            return picked.Key is null ? null : StockValue(picked.Value);
        }
        // Without a warehouse, unreadable values count as zero in the sum.
        return entries.Sum(x => StockValue(x.Value) ?? 0m);
    }

    internal static decimal? StockValue(JsonElement e) =>
        ParseDec(e.ValueKind == JsonValueKind.Number ? e.GetRawText()
            : e.ValueKind == JsonValueKind.String ? e.GetString() : null);

    private static string? Blank(string? s) =>
        string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    public async Task<IReadOnlyList<PosOmsOption>> GetInventoriesAsync(CancellationToken ct)
    {
        using var document = await CallAsync("getInventories", null, ct).ConfigureAwait(false);
        return document.RootElement.TryGetProperty("inventories", out var items)
            ? Items(items).Select(x => new PosOmsOption(Str(x.Value, "inventory_id") ?? "", Str(x.Value, "name") ?? "")).Where(o => o.Id.Length > 0).ToList()
            : [];
    }

    /// <summary>Identyfikator w rejestrze to „typ”_„identyfikator", ponieważ sam numer nie wystarczy do zapytania o stan magazynowy — klucz w mapie wynikowej jest zawsze prefiksowany typem.</summary>
    public async Task<IReadOnlyList<PosOmsOption>> GetWarehousesAsync(string? inventoryId, CancellationToken ct)
    {
        using var document = await CallAsync("getInventoryWarehouses", null, ct).ConfigureAwait(false);
        if (!document.RootElement.TryGetProperty("warehouses", out var items)) return [];
        return Items(items)
            .Select(x =>
            {
                // A missing type defaults to "bl", so a warehouse id of 5 becomes "bl_5".
                var type = Str(x.Value, "warehouse_type") ?? "bl";
                var id = Str(x.Value, "warehouse_id") ?? "";
                return new PosOmsOption(id.Length == 0 ? "" : $"{type}_{id}", Str(x.Value, "name") ?? id);
            })
            .Where(o => o.Id.Length > 0)
            .ToList();
    }

    public async Task<IReadOnlyList<PosOmsOption>> GetPriceGroupsAsync(string? inventoryId, CancellationToken ct)
    {
        using var document = await CallAsync("getInventoryPriceGroups", null, ct).ConfigureAwait(false);
        return document.RootElement.TryGetProperty("price_groups", out var items)
            ? Items(items).Select(x => new PosOmsOption(Str(x.Value, "price_group_id") ?? "", Str(x.Value, "name") ?? "")).Where(o => o.Id.Length > 0).ToList()
            : [];
    }

    public async Task<IReadOnlyList<PosOmsOption>> GetStatusesAsync(CancellationToken ct)
    {
        using var document = await CallAsync("getOrderStatusList", null, ct).ConfigureAwait(false);
        return document.RootElement.TryGetProperty("statuses", out var items)
            ? Items(items).Select(x => new PosOmsOption(Str(x.Value, "id") ?? "", Str(x.Value, "name") ?? "")).Where(o => o.Id.Length > 0).ToList()
            : [];
    }

    // Tych dwóch słowników Connector nie udostępnia — listy zostają puste.
    public Task<IReadOnlyList<PosOmsOption>> GetPaymentMethodsAsync(CancellationToken ct) => Task.FromResult<IReadOnlyList<PosOmsOption>>([]);
    public Task<IReadOnlyList<PosOmsOption>> GetDeliveryMethodsAsync(CancellationToken ct) => Task.FromResult<IReadOnlyList<PosOmsOption>>([]);

    /// <summary>
    /// Zamówienie z markerem sprzedaży w polu niestandardowym; pozycja
    /// z katalogu Base jest powiązana z produktem i wariantem w wybranym katalogu.
    /// </summary>
    public async Task<string> CreateOrderAsync(PosOmsOrderDraft draft, CancellationToken ct)
    {
        // The order goes through a single send with no retry, so a repeated request cannot create
        // a second order; an unclear outcome is resolved by looking up the marker instead.
        using var request = Build("addOrder", BuildOrderJson(draft, Time));
        var (status, body) = await SendOnceAsync(request, ct).ConfigureAwait(false);
        return ParseCreateResponse(status, body);
    }

    /// <summary>Sama budowa zapytania, bez sieci — z tego samego powodu co w pozostałych bramach OMS.</summary>
    internal static JsonObject BuildOrderJson(PosOmsOrderDraft d, TimeProvider time)
    {
        var products = new JsonArray();
        foreach (var l in d.Lines)
        {
            // A quantity counts as whole pieces only when it is positive and has no fraction; zero
            // or negative quantities also go as one piece priced at the line total.
            var counted = l.Quantity == Math.Round(l.Quantity) && l.Quantity > 0m;
            var quantity = counted ? (int)l.Quantity : 1;
            // Przy ilości w sztukach idzie cena jednostkowa; przy ułamkowej
            // ilości (ważenie) idzie jedna sztuka w cenie całej pozycji,
            // a ilość trafia do nazwy.
            var price = counted ? l.UnitPrice
                : Math.Round(l.UnitPrice * l.Quantity, 2, MidpointRounding.AwayFromZero);
            var name = counted ? l.Name
                : $"{l.Name} ({l.Quantity.ToString("0.###", CultureInfo.GetCultureInfo("pl-PL"))})";
            var product = new JsonObject
            {
                ["name"] = name,
                ["sku"] = l.Sku ?? "",
                ["ean"] = l.Ean ?? "",
                ["price_brutto"] = price,
                ["tax_rate"] = l.TaxRate,
                ["quantity"] = quantity,
                ["weight"] = 0,
            };
            // Pozycja z katalogu Base wiąże się z produktem (i wariantem)
            // w wybranym katalogu; pozycja spoza katalogu idzie bez powiązania.
            if (!string.IsNullOrWhiteSpace(l.ExternalId)
                && !string.IsNullOrWhiteSpace(d.InventoryId)
                && int.TryParse(d.InventoryId, out var storageId))
            {
                product["storage"] = "db";
                product["storage_id"] = storageId;
                product["product_id"] = l.ExternalId;
                // Variant "0" links the line to the parent product itself when the item has no
                // variant.
                product["variant_id"] = string.IsNullOrWhiteSpace(l.ExternalVariantId) ? "0" : l.ExternalVariantId;
            }
            else
            {
                product["storage"] = "";
                product["storage_id"] = 0;
                product["product_id"] = "";
                product["variant_id"] = "";
            }
            products.Add(product);
        }
        // SoldAt is taken as local wall time of the provider's zone, so date_add is the true
        // instant; a SoldAt of UTC kind would be shifted by the offset.
        var dateAdd = new DateTimeOffset(
            DateTime.SpecifyKind(d.SoldAt, DateTimeKind.Unspecified),
            time.LocalTimeZone.GetUtcOffset(d.SoldAt));
        var request = new JsonObject
        {
            ["order_status_id"] = int.TryParse(d.StatusId, out var status) ? status : 0,
            ["date_add"] = dateAdd.ToUnixTimeSeconds(),
            ["user_comments"] = "",
            ["admin_comments"] = d.Comment,
            ["phone"] = "",
            ["email"] = d.BuyerEmail ?? "",
            ["user_login"] = "",
            ["currency"] = "PLN",
            ["payment_method"] = string.IsNullOrWhiteSpace(d.PaymentMethod) ? "Kasa" : d.PaymentMethod,
            ["payment_method_cod"] = false,
            ["paid"] = true,
            ["delivery_method"] = string.IsNullOrWhiteSpace(d.DeliveryMethod) ? "Odbiór osobisty" : d.DeliveryMethod,
            ["delivery_price"] = 0,
            ["delivery_fullname"] = "Sprzedaż w kasie",
            ["delivery_company"] = "",
            ["delivery_address"] = "",
            ["delivery_city"] = "",
            ["delivery_postcode"] = "",
            ["delivery_country_code"] = "PL",
            ["invoice_fullname"] = "",
            ["invoice_company"] = "",
            ["invoice_nip"] = d.Nip ?? "",
            ["invoice_address"] = "",
            ["invoice_city"] = "",
            ["invoice_postcode"] = "",
            ["invoice_country_code"] = "PL",
            ["want_invoice"] = false,
            ["extra_field_1"] = "",
            ["extra_field_2"] = "",
            // Własne pole z markerem sprzedaży; klucz to numer pola wybrany
            // w ustawieniach.
            ["custom_extra_fields"] = new JsonObject { [d.MarkerFieldId.ToString(CultureInfo.InvariantCulture)] = d.Marker },
            ["products"] = products,
        };
        return request;
    }

    /// <summary>
    /// Sukces ma w odpowiedzi niezerowe „order_id"; odrzucenie Base podaje
    /// w „error_code"/„error_message". HTTP 5xx zostawia wynik niepewny
    /// (zamówienie mogło powstać), HTTP 4xx to odrzucenie.
    /// </summary>
    internal static string ParseCreateResponse(HttpStatusCode status, string body)
    {
        var code = (int)status;
        // Server errors leave the outcome unknown because the order may already be stored; client
        // errors mean it was refused.
        if (code >= 500)
            throw new PosOmsUncertainException(
                $"Base odpowiedział błędem serwera (HTTP {code}) — zamówienie mogło powstać.");
        if (code >= 400)
            throw new PosOmsRejectedException($"Base odrzucił zamówienie (HTTP {code}). {Short(body)}");
        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(body);
        }
        catch (JsonException x)
        {
            // The request was accepted but the reply can't be read, so the order may exist and
            // this stays uncertain rather than rejected.
            throw new PosOmsUncertainException($"Base przyjął zapytanie, ale odpowiedź jest nieczytelna. {Short(body)}", x);
        }
        using (document)
        {
            var root = document.RootElement;
            var result = Str(root, "status");
            if (string.Equals(result, "SUCCESS", StringComparison.OrdinalIgnoreCase)
                && Str(root, "order_id") is { Length: > 0 } orderId && orderId != "0")
                return orderId;
            if (string.Equals(result, "ERROR", StringComparison.OrdinalIgnoreCase))
                throw new PosOmsRejectedException(
                    $"Base odrzucił zamówienie — {Str(root, "error_code")}: {Str(root, "error_message")}");
        }
        throw new PosOmsUncertainException($"Base nie podał numeru zamówienia. {Short(body)}");
    }

    /// <summary>
    /// Szuka zamówienia po markerze w polu niestandardowym (numer pola
    /// z ustawień), od dnia przed podaną datą, stronami po 100, opcjonalnie
    /// tylko w jednym statusie.
    /// </summary>
    public async Task<string?> FindOrderByMarkerAsync(string markerPrefix, int markerFieldId,
        string? statusId, DateTime fromUtc, CancellationToken ct)
    {
        // The search starts one day before the given time, so an order whose date_add was set in
        // local time or slightly earlier is still inside the window.
        long from = new DateTimeOffset(DateTime.SpecifyKind(fromUtc, DateTimeKind.Utc)).AddDays(-1).ToUnixTimeSeconds();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var field = markerFieldId.ToString(CultureInfo.InvariantCulture);
        for (var page = 0; page < 50; page++)
        {
            var parameters = new JsonObject
            {
                ["date_from"] = from,
                ["get_unconfirmed_orders"] = true,
                ["include_custom_extra_fields"] = true,
            };
            // The status filter is sent only for a positive integer id; an empty or non-numeric
            // status searches all statuses.
            if (int.TryParse(statusId, out var status) && status > 0) parameters["status_id"] = status;
            using var document = await CallAsync("getOrders", parameters, ct).ConfigureAwait(false);
            // A response without "orders" is treated as no match rather than an error.
            if (!document.RootElement.TryGetProperty("orders", out var orders)) return null;
            var total = 0;
            var fresh = 0;
            var newest = from;
            foreach (var (_, o) in Items(orders))
            {
                total++;
                var id = Str(o, "order_id");
                if (string.IsNullOrWhiteSpace(id) || !seen.Add(id)) continue;
                fresh++;
                if (long.TryParse(Str(o, "date_add"), out var stamp) && stamp > newest) newest = stamp;
                if (o.TryGetProperty("custom_extra_fields", out var extra)
                    && extra.ValueKind == JsonValueKind.Object
                    && extra.TryGetProperty(field, out var value)
                    && (value.ValueKind == JsonValueKind.String ? value.GetString() : Str(value, "title")) is { } marker
                    && marker.Trim().StartsWith(markerPrefix, StringComparison.OrdinalIgnoreCase))
                    return id;
            }
            // Pages are 100 orders; a short page ends the search, and so does a page with no new
            // order ids, since the next page could only repeat the same window.
            if (total < 100 || fresh == 0) break;
            // The next page starts at the newest date_add seen, so orders sharing that second come
            // back again; the seen set skips them, keeping each order checked once.
            from = newest;
        }
        return null;
    }
}
