/*
 * Wraps the Sellasist REST API for products, order journals, orders, invoices, receipts, operation
 * documents, shipments and order fields, and sends each call with an apiKey header built by
 * GetRestRequestWithToken. Public methods build a RestRequest and pass it to CallApi or
 * CallApi<T>. Those run it on one cached RestClient, retry failures with growing delays and, when
 * attempts run out, throw a message built by ApiFailureMessage. Every request first passes
 * ThrotleRequest, a sliding 60-second window kept in a static dictionary keyed by base URL and API
 * name, so all instances with the same key share one per-minute budget. The configuration methods
 * use a short-lived client and a single attempt instead of the retry loop. API details must be
 * set, by the full constructor or by SetApiDetails, before any request, because the window entry
 * for the key is created only there.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using CalmeZa.Shared.Common;
using CalmeZa.Shared.Converters;
using CalmeZa.Shared.Sellasist.Models;
using Microsoft.Extensions.Logging;
using RestSharp;
using RestSharp.Serializers.Json;

namespace CalmeZa.Shared.Sellasist
{
    [LogSourceName("Sellasist Api")]
    public class SellasistApi : IDisposable
    {
        /// <summary>
        /// Per-minute request budget enforced by ThrotleRequest. It stays at 50 until
        /// SetInternalApiDetails overwrites it, and any value below 1 acts as 1.
        /// </summary>
        private int _callsLimitPerMinute = 50;
        /// <summary>
        /// API root ending in "api/v1". It is the base address of both kinds of RestClient and
        /// appears in log and error messages.
        /// </summary>
        string baseUrl = "";
        /// <summary>
        /// When true, response bodies are written to the log; ShouldLogPayload still excludes
        /// products_bulk requests.
        /// </summary>
        private bool _extendedLogs = false;
        string token = "";

        private readonly ILogger<SellasistApi>? _logger;

        private string _apiName = "";

        /// <summary>
        /// Timestamps of recent requests, grouped by counter key (base URL, optionally followed by
        /// "|" and the API name). The field is static, so separate instances with the same key draw
        /// from one window, and every read or write of it happens under callsLock.
        /// </summary>
        static Dictionary<string, List<DateTime>> calls = new Dictionary<string, List<DateTime>>();
        /// <summary>
        /// Both the window timestamps and the throttle's waiting use this clock, so a substituted
        /// TimeProvider controls the whole rate limit.
        /// </summary>
        private readonly TimeProvider _clock;
        private static readonly object callsLock = new object();
        /// <summary>
        /// Key into calls. It stays empty until SetInternalApiDetails runs, and ThrotleRequest
        /// indexes calls with it directly.
        /// </summary>
        string callsCounterKey = "";
        /// <summary>
        /// Shared client, created lazily by GetClient and released by Dispose; the configuration
        /// methods never use it.
        /// </summary>
        private RestClient? _restClient;
        private bool _countRequested;

        public SellasistApi(ILogger<SellasistApi>? logger, string tokenApi, int callsPerMinute, string apiName, bool extendedLogs = false, string _baseUrl = "")
            : this(logger, tokenApi, callsPerMinute, apiName, extendedLogs, _baseUrl, TimeProvider.System)
        {
        }

        /// <summary>
        /// A null clock falls back to TimeProvider.System. API details are applied at once, which
        /// also registers the throttling window for the key.
        /// </summary>
        public SellasistApi(ILogger<SellasistApi>? logger, string tokenApi, int callsPerMinute, string apiName, bool extendedLogs, string _baseUrl, TimeProvider clock)
        {
            _logger = logger;
            _clock = clock ?? TimeProvider.System;
            SetInternalApiDetails(tokenApi, callsPerMinute, apiName, _baseUrl, extendedLogs);
        }

        public SellasistApi(ILogger<SellasistApi>? logger)
            : this(logger, TimeProvider.System) { }

        /// <summary>
        /// No token, URL or limit is set here, so SetApiDetails must run before any request.
        /// Otherwise ThrotleRequest looks up the empty key with the dictionary indexer and throws
        /// KeyNotFoundException, because registered keys always contain the base URL.
        /// </summary>
        public SellasistApi(ILogger<SellasistApi>? logger, TimeProvider clock)
        {
            _logger = logger;
            _clock = clock ?? TimeProvider.System;
        }

        /// <summary>
        /// Returns the composed root including "api/v1", not the value passed in.
        /// </summary>
        public string GetBaseUrl()
        {
            return baseUrl;
        }

        /// <summary>
        /// Example: base "shop" or "shop/" both yield "shop/api/v1", because the slash is appended
        /// only when missing. With apiName "main" the counter key becomes "shop/api/v1|main"; with
        /// an empty name it is just the URL, so unnamed instances on one URL share a window.
        /// </summary>
        private void SetInternalApiDetails(string tokenApi, int callsPerMinute, string apiName, string _baseUrl, bool extendedLogs = false)
        {
            token = tokenApi;
            _callsLimitPerMinute = callsPerMinute;
            _apiName = apiName;
            _extendedLogs = extendedLogs;

            if (!_baseUrl.EndsWith("/"))
            {
                _baseUrl += "/";
            }

            baseUrl = _baseUrl + "api/v1";

            callsCounterKey = baseUrl;
            if (!string.IsNullOrEmpty(apiName))
            {
                callsCounterKey = callsCounterKey + "|" + apiName;
            }
            // The list is created under the lock so that ThrotleRequest can use the indexer later.
            // An existing list is kept, so reconfiguring one instance never resets the count that
            // other instances share.
            lock (callsLock)
            {
                if (!calls.ContainsKey(callsCounterKey))
                {
                    calls[callsCounterKey] = new List<DateTime>();
                }
            }
        }

        /// <summary>
        /// Prunes entries older than 60 seconds and returns how many remain, i.e. requests made in
        /// the last minute by any instance with this key. Returns 0 when the key was never
        /// registered. It mutates the shared list, so it runs under callsLock.
        /// </summary>
        public int GetCurrentApiUsage()
        {
            lock (callsLock)
            {
                if (!calls.TryGetValue(callsCounterKey, out var windowCalls))
                {
                    return 0;
                }

                windowCalls.RemoveAll(x => x <= _clock.GetUtcNow().UtcDateTime.AddSeconds(-60));
                return windowCalls.Count;
            }
        }

        /// <summary>
        /// Re-keys the throttling window and rebuilds the cached client so that a new base URL
        /// takes effect. The token is read per request in GetRestRequestWithToken, so only later
        /// requests carry the new token.
        /// </summary>
        public void SetApiDetails(string tokenApi, int callsPerMinute, string apiName, string _baseUrl, bool extendedLogs = false)
        {
            SetInternalApiDetails(tokenApi, callsPerMinute, apiName, _baseUrl, extendedLogs);
            GetClient(forceRefresh: true);
        }

        /// <summary>
        /// Pages through products_bulk 10000 at a time until a page comes back shorter than the
        /// limit. Example: 25000 products take pages of 10000, 10000 and 5000, while exactly 20000
        /// need a third, empty request. A 404 on a page yields an empty list from CallApi&lt;T&gt;,
        /// which also ends the loop.
        /// </summary>
        public async Task<List<SellasistProductBulk>> GetAllProductsBulk(CancellationToken ct = default(CancellationToken))
        {
            var ret = new List<SellasistProductBulk>();
            int offset = 0;
            int limit = 10000;
            List<SellasistProductBulk> add;
            do
            {

                add = await GetProductsBulk(offset, limit);
                ret.AddRange(add);
                offset += limit;
            } while (add.Count == limit);
            return ret;
        }

        /// <summary>
        /// Returns only the product's additional fields. On a 404, CallApi&lt;T&gt; hands back a
        /// new, default SellasistProductDetails, so the result is whatever that object holds by
        /// default.
        /// </summary>
        public async Task<List<SellasistAdditionalField>> GetProductAdditionalFields(int id, CancellationToken ct = default(CancellationToken))
        {
            RestRequest req = GetRestRequestWithToken(Method.Get);
            req.Resource = $"products/{id}";
            return (await CallApi<SellasistProductDetails>(req, ct))?.AdditionalFields;
        }

        /// <summary>
        /// One page of products_bulk; offset and limit go into the query string as given, without
        /// checks.
        /// </summary>
        public Task<List<SellasistProductBulk>> GetProductsBulk(int offset = 0, int limit = 10000, CancellationToken ct = default(CancellationToken))
        {
            RestRequest req = GetRestRequestWithToken(Method.Get);
            req.Resource = $"products_bulk?offset={offset}&limit={limit}";
            return CallApi<List<SellasistProductBulk>>(req, ct);
        }

        /// <summary>
        /// Returns the legacy shipment label as base64, or an empty string when the call yields no
        /// object or no file.
        /// </summary>
        public async Task<string> GetShippingLabelBase64(long labelId, CancellationToken ct = default(CancellationToken))
        {
            RestRequest req = GetRestRequestWithToken(Method.Get);
            req.Resource = $"ordersshipments/{labelId}";
            return (await CallApi<SellasistOrdersShipment>(req, ct))?.File ?? "";
        }

        /// <summary>
        /// Same endpoint, addressed by a UUID string, with the response holding an array of base64
        /// files.
        /// </summary>
        public async Task<string[]> GetShippingLabelNewShipmentsBase64(string labelUuid, CancellationToken ct = default(CancellationToken))
        {
            RestRequest req = GetRestRequestWithToken(Method.Get);
            req.Resource = "ordersshipments/" + labelUuid;
            return (await CallApi<SellasistOrdersNewShipment>(req, ct))?.File;
        }

        /// <summary>
        /// Same endpoint as GetShippingLabelBase64, but Files is read as key/value pairs and only
        /// the values are returned, in the collection's order.
        /// </summary>
        public async Task<string[]> GetShippingLabelBase64GLS(long labelId, CancellationToken ct = default(CancellationToken))
        {
            RestRequest req = GetRestRequestWithToken(Method.Get);
            req.Resource = $"ordersshipments/{labelId}";
            return (await CallApi<SellasistOrdersShipmentArrayPdfs>(req, ct))?.Files.Select(x => x.Value).ToArray();
        }

        public Task<List<SellasistPrinterPoints>> GetPrinterPoints(CancellationToken ct = default(CancellationToken))
        {
            RestRequest req = GetRestRequestWithToken(Method.Get);
            req.Resource = "printerpoints";
            return CallApi<List<SellasistPrinterPoints>>(req, ct);
        }

        public Task<List<SellasistShippingMethod>> GetShippingMethods(CancellationToken ct = default(CancellationToken))
        {
            RestRequest req = GetRestRequestWithToken(Method.Get);
            req.Resource = "shipments";
            return CallApi<List<SellasistShippingMethod>>(req, ct);
        }

        public Task<List<SellasistPaymentMethod>> GetPaymentMethods(CancellationToken ct = default(CancellationToken))
        {
            RestRequest req = GetRestRequestWithToken(Method.Get);
            req.Resource = "payments";
            return CallApi<List<SellasistPaymentMethod>>(req, ct);
        }
        public async Task<List<SellasistProductsBulkLine>> PutProductsBulk(List<SellasistProductBulk> productsToUpdate, CancellationToken ct = default(CancellationToken))
        {
            var lines = new List<SellasistProductsBulkLine>();
            foreach (var prods in productsToUpdate.Chunk(1000))
            {
                var body = JsonSerializer.Serialize(prods);
                var req = GetRestRequestWithToken(Method.Put);
                req.Resource = "products_bulk";
                req.AddStringBody(body, "application/json");
                var response = SellasistProductsBulkResponse.Parse(await CallApi<JsonElement>(req, ct));
                foreach (var line in response.Lines)
                {
                    // The bounds check keeps a missing or out-of-range line number from indexing
                    // outside the chunk. Rows that already carry an ID pass through unchanged.
                    if (line.ProductId == null && line.VariantId == null && line.Line >= 1 && line.Line <= prods.Length)
                    {
                        // The bulk endpoint may omit identifiers from successful echo rows.
                        // Preserve the identity supplied in the request line as a fallback.
                        var requestProduct = prods[line.Line - 1];
                        // Null or non-positive request IDs become null rather than 0. Example:
                        // ProductId 15 with VariantId 0 gives 15 and null.
                        line.ProductId = requestProduct.ProductId is > 0 ? requestProduct.ProductId : null;
                        line.VariantId = requestProduct.VariantId is > 0 ? requestProduct.VariantId : null;
                    }
                    lines.Add(line);
                }
            }
            return lines;
        }

        /// <summary>
        /// Pages tagged journal entries for one operation tag from lastDate onward, 1000 per page,
        /// stopping at the first short page. 2000 matching entries take three requests (1000, 1000,
        /// 0).
        /// </summary>
        public async Task<List<SellasistLog>> GetAllJournalsFromDateByType(string tag, DateTime lastDate, CancellationToken ct = default(CancellationToken))
        {
            var ret = new List<SellasistLog>();
            int offset = 0;
            int limit = 1000;
            List<SellasistLog> add;
            do
            {
                add = await GetJournalsFromDateByType(tag, lastDate, offset, limit);
                ret.AddRange(add);
                offset += limit;
            } while (add.Count == limit);
            return ret;
        }

        /// <summary>
        /// The date is written with the "yyyy-MM-dd HH:mm:ss" format and no zone, so the DateTime's
        /// Kind plays no part. sort=asc means each later page holds later entries.
        /// </summary>
        public Task<List<SellasistLog>> GetJournalsFromDateByType(string tag, DateTime lastDate, int offset = 0, int limit = 1000, CancellationToken ct = default(CancellationToken))
        {
            RestRequest req = GetRestRequestWithToken(Method.Get);
            req.Resource = $"orders_logs?operation_tag={tag}&offset={offset}&limit={limit}&has_operation_tag=true&sort=asc&date_from={lastDate:yyyy-MM-dd HH:mm:ss}";
            return CallApi<List<SellasistLog>>(req, ct);
        }

        /// <summary>
        /// withoutTag switches to entries with has_operation_tag=false. Otherwise tagged entries
        /// are read, with show_all_operations added when requested. Paging stops at the first page
        /// shorter than 1000.
        /// </summary>
        public async Task<List<SellasistLog>> GetAllJournalsFromDate(DateTime lastDate, CancellationToken ct = default(CancellationToken), bool withoutTag = false, bool showAllOperations = false)
        {
            var ret = new List<SellasistLog>();
            int offset = 0;
            int limit = 1000;
            List<SellasistLog> add;
            do
            {
                if (withoutTag)
                {
                    add = await GetJournalsFromDateWithoutTag(lastDate, offset, limit);
                }
                else
                {
                    add = await GetJournalsFromDate(lastDate, offset, limit, showAllOperations);
                }
                ret.AddRange(add);
                offset += limit;
            } while (add.Count == limit);
            return ret;
        }

        /// <summary>
        /// show_all_operations is appended only when true and is never sent as false.
        /// </summary>
        public Task<List<SellasistLog>> GetJournalsFromDate(DateTime lastDate, int offset = 0, int limit = 1000, bool showAllOperations = false, CancellationToken ct = default(CancellationToken))
        {
            RestRequest req = GetRestRequestWithToken(Method.Get);
            req.Resource = $"orders_logs?offset={offset}&limit={limit}&has_operation_tag=true&sort=asc&date_from={lastDate:yyyy-MM-dd HH:mm:ss}";
            if (showAllOperations)
            {
                req.Resource += "&show_all_operations=true";
            }
            return CallApi<List<SellasistLog>>(req, ct);
        }

        public Task<List<SellasistLog>> GetJournalsFromDateWithoutTag(DateTime lastDate, int offset = 0, int limit = 1000, CancellationToken ct = default(CancellationToken))
        {
            RestRequest req = GetRestRequestWithToken(Method.Get);
            req.Resource = $"orders_logs?offset={offset}&limit={limit}&has_operation_tag=false&sort=asc&date_from={lastDate:yyyy-MM-dd HH:mm:ss}";
            return CallApi<List<SellasistLog>>(req, ct);
        }

        /// <summary>
        /// Pobiera jedną stronę dziennika z jawnym zakresem i kierunkiem
        /// sortowania.
        /// </summary>
        public Task<List<SellasistLog>> GetJournalWindow(
            DateTime fromDate,
            DateTime toDate,
            int offset = 0,
            int limit = 1000,
            CancellationToken ct = default(CancellationToken),
            bool descending = false)
        {
            // Rejects a reversed range, a negative offset and a limit outside 1..1000 with
            // ArgumentOutOfRangeException before any request is built.
            if (toDate < fromDate)
            {
                throw new ArgumentOutOfRangeException(nameof(toDate));
            }
            if (offset < 0 || limit is < 1 or > 1000)
            {
                throw new ArgumentOutOfRangeException(nameof(limit));
            }

            var req = GetRestRequestWithToken(Method.Get);
            // Unlike GetJournalsFromDate, both ends are bounded with date_from and date_to, and
            // the caller chooses the direction, e.g. desc to read the newest page of a window
            // first.
            req.Resource =
                $"orders_logs?offset={offset}&limit={limit}&has_operation_tag=true&show_all_operations=true" +
                $"&sort={(descending ? "desc" : "asc")}&date_from={fromDate:yyyy-MM-dd HH:mm:ss}&date_to={toDate:yyyy-MM-dd HH:mm:ss}";
            return CallApi<List<SellasistLog>>(req, ct);
        }

        /// <summary>
        /// Collects every journal entry, tagged or not, between lastDate and toDate. It returns
        /// null, not a partial list, when cancellation is seen before a page, so callers have to
        /// handle null.
        /// </summary>
        public async Task<List<SellasistLog>> GetAllJournalsFromDateWithAndWithoutTag(DateTime lastDate, DateTime toDate, CancellationToken ct = default(CancellationToken))
        {
            var ret = new List<SellasistLog>();
            int offset = 0;
            int limit = 1000;
            List<SellasistLog> add;
            do
            {
                if (ct.IsCancellationRequested)
                {
                    return null;
                }
                // Progress is logged from the second page on. ret.Last() cannot fail here, because
                // the loop only continues after a full, non-empty page.
                if (offset > 0)
                {
                    _logger?.LogInformation($"Pobieram dziennik zdarzeń Sellasist od {ret.Last().Date} - offset: {offset}");
                }
                add = await GetJournalsFromDateWithAndWithoutTag(lastDate, toDate, offset, limit);
                ret.AddRange(add);
                offset += limit;
            } while (add.Count == limit);
            return ret;
        }

        /// <summary>
        /// No has_operation_tag filter is sent, so tagged and untagged entries both come back.
        /// </summary>
        public Task<List<SellasistLog>> GetJournalsFromDateWithAndWithoutTag(DateTime fromDate, DateTime toDate, int offset = 0, int limit = 1000, CancellationToken ct = default(CancellationToken))
        {
            RestRequest req = GetRestRequestWithToken(Method.Get);

            req.Resource = $"orders_logs?offset={offset}&limit={limit}&sort=asc&date_from={fromDate:yyyy-MM-dd HH:mm:ss}&date_to={toDate:yyyy-MM-dd HH:mm:ss}";
            return CallApi<List<SellasistLog>>(req, ct);
        }

        /// <summary>
        /// Merges legacy series from documents_series with series from operationdocuments_series,
        /// adding 1000 to the IDs of the second group so both share one ID space. Example:
        /// operation series 7 is returned as 1007, and GetNewRecepitsNewDocs and
        /// GetReceiptsPagedNewDocs subtract 1000 again before querying. The objects of the second
        /// list are modified in place.
        /// </summary>
        public async Task<List<SellasistSeries>> GetSeries(CancellationToken ct = default)
        {
            RestRequest req = GetRestRequestWithToken(Method.Get);
            req.Resource = "documents_series";

            var oldSeries = await CallApi<List<SellasistSeries>>(req, ct);
            req = GetRestRequestWithToken(Method.Get);
            req.Resource = "operationdocuments_series";

            var series = await CallApi<List<SellasistSeries>>(req, ct);
            foreach (var serie in series)
            {
                serie.Id = serie.Id + 1000;
                oldSeries.Add(serie);
            }

            return oldSeries;

        }

        public Task<List<SellasistStatus>> GetStatuses(CancellationToken ct = default(CancellationToken))
        {
            RestRequest req = GetRestRequestWithToken(Method.Get);
            req.Resource = "statuses";
            return CallApi<List<SellasistStatus>>(req, ct);
        }

        public Task<List<SellasistPriceField>> GetPriceFields(CancellationToken ct = default(CancellationToken))
        {
            RestRequest req = GetRestRequestWithToken(Method.Get);
            req.Resource = "priceFields";
            return CallApi<List<SellasistPriceField>>(req, ct);
        }

        /// <summary>
        /// Drops sources named "apps", "beldarel" or "agent" by exact, case-sensitive comparison. A
        /// null list stays null.
        /// </summary>
        public async Task<List<SellasistOrderSource>> GetOrderSources(CancellationToken ct = default(CancellationToken))
        {
            RestRequest req = GetRestRequestWithToken(Method.Get);
            req.Resource = "sources";
            var sources = await CallApi<List<SellasistOrderSource>>(req, ct);
            return sources?.Where(s => s.Name != "apps" && s.Name != "beldarel" && s.Name != "agent").ToList();
        }

        public Task<List<SellasistOrderField>> GetOrderFields(CancellationToken ct = default(CancellationToken))
        {
            RestRequest req = GetRestRequestWithToken(Method.Get);
            req.Resource = "/orders_fields";
            return CallApi<List<SellasistOrderField>>(req, ct);
        }

        /// <summary>
        /// Reads order fields with a fresh client and one throttled attempt, outside the retry loop
        /// of CallApi&lt;T&gt;. A failure or an empty body throws HttpRequestException carrying the
        /// HTTP status, and the client is disposed in finally in every case.
        /// </summary>
        public async Task<List<SellasistOrderField>> GetOrderFieldsForConfiguration(CancellationToken ct = default(CancellationToken))
        {
            var req = GetRestRequestWithToken(Method.Get);
            req.Resource = "orders_fields";
            var client = CreateConfigurationClient();
            try
            {
                var response = await ExecuteRequestThrotled<List<SellasistOrderField>>(client, req, ct);
                // A cancelled token surfaces as OperationCanceledException here, rather than being
                // read as a failed response.
                ct.ThrowIfCancellationRequested();
                if (!response.IsSuccessful || response.Data == null)
                    throw new HttpRequestException(
                        "Nie udało się odczytać pól Sellasist.",
                        response.ErrorException,
                        response.StatusCode);
                return response.Data;
            }
            finally
            {
                client?.Dispose();
            }
        }

        /// <summary>
        /// Tworzy nowe pole zamówienia ("text" – podpowiedzi zewnętrzne). Operację
        /// traktuje jako zakończoną wyłącznie po poprawnej odpowiedzi z ID nowego pola –
        /// nie wolno ponawiać jej automatycznie (mogłaby zdublować pole w Sellasist).
        /// </summary>
        public async Task<int> CreateOrderField(string name, string type, CancellationToken ct = default(CancellationToken))
        {
            // Validation runs before any request: a blank name, or a type other than text, files
            // or saledocument, throws ArgumentException. The name is trimmed before sending.
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("Wpisz nazwę pola.", nameof(name));
            if (type is not ("text" or "files" or "saledocument"))
                throw new ArgumentException("Obsługiwane typy: text, files, saledocument.", nameof(type));
            var body = new Dictionary<string, string>
            {
                ["name"] = name.Trim(),
                ["type"] = type
            };
            // Only file fields carry file_type "document"; text and saledocument fields send just
            // name and type.
            if (type == "files")
            {
                body["file_type"] = "document";
            }

            var req = GetRestRequestWithToken(Method.Post);
            req.Resource = "orders_fields";
            req.AddStringBody(JsonSerializer.Serialize(body), "application/json");

            var client = CreateConfigurationClient();
            try
            {
                // One attempt through ExecuteRequestThrotled, outside CallApi's retry loop, so a
                // response lost after the field was created never leads to a second POST.
                var response = await ExecuteRequestThrotled<SellasistCreateResponse>(client, req, ct);
                ct.ThrowIfCancellationRequested();
                // Success needs both a successful response and a positive ID; a successful
                // response without an ID still throws.
                if (!response.IsSuccessful || response.Data is not { ID: > 0 })
                    throw new HttpRequestException(
                        "Nie udało się potwierdzić utworzenia pola Sellasist. Odśwież listę pól przed ponowieniem.",
                        response.ErrorException,
                        response.StatusCode);
                // The checked conversion throws OverflowException if the ID exceeds int.MaxValue,
                // instead of wrapping to a negative number.
                return checked((int)response.Data.ID);
            }
            finally
            {
                client?.Dispose();
            }
        }

        /// <summary>
        /// Releases only the shared client, because configuration clients are disposed per call.
        /// After Dispose, the next CallApi builds a new client through GetClient, since _restClient
        /// is null.
        /// </summary>
        public void Dispose()
        {
            _restClient?.Dispose();
            _restClient = null;
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Builds a short-lived client with the same base URL and User-Agent header as the shared
        /// one, but only web defaults and string-to-number reading, none of the custom converters.
        /// The caller owns it and must dispose it.
        /// </summary>
        private RestClient CreateConfigurationClient()
        {
            var client = new RestClient(baseUrl);
            client.AddDefaultHeader("User-Agent", "WelviRo");
            client.UseSystemTextJson(new JsonSerializerOptions(JsonSerializerDefaults.Web)
            {
                NumberHandling = JsonNumberHandling.AllowReadingFromString
            });
            return client;
        }

        /// <summary>
        /// Pobiera ID wszystkich typów paragonów z listy serii operationdocuments_series
        /// (typy "receipts"/"receipt" – Sellasist zwraca jedno z dwóch, rozpoznaj oba).
        /// Dodaje offset +1000, bo ID serii z operationdocuments_series ze sobą kolidują
        /// z ID serii z documents_series – tak samo jak GetSeries.
        /// </summary>
        public async Task<List<long>> GetReceiptSeriesForConfiguration(CancellationToken ct = default(CancellationToken))
        {
            var req = GetRestRequestWithToken(Method.Get);
            req.Resource = "operationdocuments_series";
            var client = CreateConfigurationClient();
            try
            {
                var response = await ExecuteRequestThrotled<List<SellasistSeries>>(client, req, ct);
                ct.ThrowIfCancellationRequested();
                if (!response.IsSuccessful || response.Data == null)
                    throw new HttpRequestException(
                        "Nie udało się odczytać serii Sellasist.",
                        response.ErrorException,
                        response.StatusCode);
                return response.Data
                    .Where(s => s.DocumentType is "receipts" or "receipt")
                    .Select(s => s.Id + 1000)
                    .ToList();
            }
            finally
            {
                client?.Dispose();
            }
        }

        public Task<List<SellasistProductField>> GetProductFields(CancellationToken ct = default(CancellationToken))
        {
            RestRequest req = GetRestRequestWithToken(Method.Get);
            req.Resource = "/products_fields";
            return CallApi<List<SellasistProductField>>(req, ct);
        }
        /// <summary>
        /// Status 0 counts as "no change": nothing is sent and a completed task is returned.
        /// Default serializer options keep the property name status_id exactly as written.
        /// </summary>
        public Task ChangeOrderStatus(long orderId, long newStatusId, CancellationToken ct = default(CancellationToken))
        {
            if (newStatusId == 0)
            {
                return Task.CompletedTask;
            }

            var body = JsonSerializer.Serialize(new { status_id = newStatusId });
            var req = GetRestRequestWithToken(Method.Put);
            req.Resource = $"orders/{orderId}";
            req.AddStringBody(body, "application/json");
            return CallApi<SellasistMessageResponse>(req, ct);
        }

        /// <summary>
        /// customJson is sent verbatim as the PUT body; nothing here parses or checks it.
        /// </summary>
        public async Task UpdateOrderWithCustomJson(long orderId, string customJson, CancellationToken ct)
        {
            var req = GetRestRequestWithToken(Method.Put);
            req.Resource = $"orders/{orderId}";
            req.AddStringBody(customJson, "application/json");
            await CallApi<SellasistMessageResponse>(req, ct);
        }

        public Task RemoveInvoice(long invoiceId, CancellationToken ct = default(CancellationToken))
        {
            return RemoveInvoice(invoiceId, ct, false);
        }

        /// <summary>
        /// An ID of 0 sends nothing. newDocs chooses the operationdocuments endpoint instead of
        /// invoices.
        /// </summary>
        public Task RemoveInvoice(long invoiceId, CancellationToken ct, bool newDocs)
        {
            if (invoiceId == 0)
            {
                return Task.CompletedTask;
            }

            var req = GetRestRequestWithToken(Method.Delete);
            req.Resource = $"{(newDocs ? "operationdocuments" : "invoices")}/{invoiceId}";
            return CallApi<SellasistMessageResponse>(req, ct);
        }

        public Task<long?> GetInvoiceIdByOrderId(long orderId, CancellationToken ct = default(CancellationToken))
        {
            return GetInvoiceIdByOrderId(orderId, ct, false);
        }

        /// <summary>
        /// With newDocs, this asks for a single sale invoice document for the order, sorted
        /// descending, and returns its Id. Otherwise it returns the first invoice listed for the
        /// order. The result is null when nothing is found, including on a 404, which
        /// CallApi&lt;T&gt; turns into an empty list.
        /// </summary>
        public async Task<long?> GetInvoiceIdByOrderId(long orderId, CancellationToken ct, bool newDocs)
        {
            RestRequest req = GetRestRequestWithToken(Method.Get);
            if (newDocs)
            {
                req.Resource = $"operationdocuments?type=sale&subtype=invoice&order_id={orderId}&limit=1&offset=0&sort=desc";
                return (await CallApi<List<SellasistNewDocument>?>(req, ct))?.FirstOrDefault()?.Id;
            }

            req.Resource = $"invoices?order_id={orderId}";
            return (await CallApi<List<SellasistInvoice>?>(req, ct))?.FirstOrDefault()?.Id;
        }

        public Task<SellasistInvoice> GetInvoiceByInvoiceId(long invoiceId, CancellationToken ct = default(CancellationToken))
        {
            RestRequest req = GetRestRequestWithToken(Method.Get);
            req.Resource = $"invoices/{invoiceId}";
            return CallApi<SellasistInvoice>(req, ct);
        }

        public Task<List<SellasistInvoice>> GetInvoicesForOrder(long orderId, CancellationToken ct = default(CancellationToken))
        {
            RestRequest req = GetRestRequestWithToken(Method.Get);
            req.Resource = $"invoices?order_id={orderId}";
            return CallApi<List<SellasistInvoice>>(req, ct);
        }

        public Task<SellasistInvoice> GetCorrectInvoiceByICorrectId(long correctId, CancellationToken ct = default(CancellationToken))
        {
            RestRequest req = GetRestRequestWithToken(Method.Get);
            req.Resource = $"corrects/{correctId}";
            return CallApi<SellasistInvoice>(req, ct);
        }

        /// <summary>
        /// The single-document endpoint is deserialized as a list.
        /// </summary>
        public Task<List<SellasistNewDocument>> GetNewDocsById(long id, CancellationToken ct = default(CancellationToken))
        {
            RestRequest req = GetRestRequestWithToken(Method.Get);
            req.Resource = $"operationdocuments/{id}";
            return CallApi<List<SellasistNewDocument>>(req, ct);
        }

        /// <summary>
        /// Lists unprinted, unsuspended legacy receipts, oldest first. A seriesId of 0 or less
        /// means all series, and a positive ID is sent as given, without the 1000 offset.
        /// </summary>
        public async Task<List<SellasistReceipt>> GetNewRecepits(int seriesId, CancellationToken ct = default(CancellationToken))
        {
            RestRequest req = GetRestRequestWithToken(Method.Get);
            req.Resource = $"receipts?printed=false&print_suspended=false&sort=asc";
            if (seriesId > 0)
            {
                req.Resource += $"&series_id={seriesId}";
            }
            return await CallApi<List<SellasistReceipt>>(req, ct);
        }

        /// <summary>
        /// seriesId uses the merged numbering from GetSeries: 1007 goes out as series_id=7, and
        /// 1000 itself would go out as 0.
        /// </summary>
        public async Task<List<SellasistNewDocument>> GetNewRecepitsNewDocs(int seriesId, CancellationToken ct = default(CancellationToken))
        {
            RestRequest req = GetRestRequestWithToken(Method.Get);
            req.Resource = $"operationdocuments?type=sale&subtype=receipt&is_printed=false&sort=desc&print_suspended=false&only_ready=true";
            if (seriesId > 0)
            {
                seriesId = seriesId - 1000;
                req.Resource += $"&series_id={seriesId}";
            }
            return await CallApi<List<SellasistNewDocument>>(req, ct);
        }

        /// <summary>
        /// The receipt endpoint returns a list; its first entry is taken, or null when the list is
        /// empty.
        /// </summary>
        public async Task<SellasistReceipt> GetReceiptByReceiptId(long receiptId, CancellationToken ct = default(CancellationToken))
        {
            RestRequest req = GetRestRequestWithToken(Method.Get);
            req.Resource = $"receipts/{receiptId}";
            return (await CallApi<List<SellasistReceipt>>(req, ct))?.FirstOrDefault();
        }

        public Task<SellasistReceipt> GetCorrectReceiptByCorrectId(long correctId, CancellationToken ct = default(CancellationToken))
        {
            RestRequest req = GetRestRequestWithToken(Method.Get);
            req.Resource = $"receiptcorrects/{correctId}";
            return CallApi<SellasistReceipt>(req, ct);
        }

        public Task<SellasistOrder> GetOrderById(long orderId, bool fetchProducts = false, CancellationToken ct = default(CancellationToken))
        {
            RestRequest req = GetRestRequestWithToken(Method.Get);
            req.Resource = $"orders/{orderId}";
            return CallApi<SellasistOrder>(req, ct);
        }

        /// <summary>
        /// Handles one status at a time, paging orders 100 at a time until a short page and
        /// appending everything to one list; orders are not de-duplicated across statuses. It
        /// returns null if cancellation is seen before a page, dropping what was collected.
        /// withCarts switches to orders_with_carts.
        /// </summary>
        public async Task<List<SellasistOrder>> GetOrdersByStatuses(long[] statusesIds, bool withCarts = false, CancellationToken ct = default(CancellationToken))
        {
            var ret = new List<SellasistOrder>();
            foreach (var status in statusesIds)
            {
                int offset = 0;
                int limit = 100;
                List<SellasistOrder> add;
                do
                {
                    if (ct.IsCancellationRequested)
                    {
                        return null;
                    }
                    if (withCarts)
                    {
                        add = await GetOrdersWithCartsByStatuses(status, offset, limit, ct);
                    }
                    else
                    {
                        add = await GetOrdersByStatuses(status, offset, limit, ct);
                    }
                    ret.AddRange(add);
                    offset += limit;
                } while (add.Count == limit);
            }
            return ret;
        }

        public Task<List<SellasistOrder>> GetOrdersByStatuses(long statusId, int offset = 0, int limit = 100, CancellationToken ct = default(CancellationToken))
        {
            RestRequest req = GetRestRequestWithToken(Method.Get);
            req.Resource = $"orders?offset={offset}&limit={limit}&status_id={statusId}";
            return CallApi<List<SellasistOrder>>(req, ct);
        }

        public Task<List<SellasistOrder>> GetOrdersWithCartsByStatuses(long statusId, int offset = 0, int limit = 100, CancellationToken ct = default(CancellationToken))
        {
            RestRequest req = GetRestRequestWithToken(Method.Get);
            req.Resource = $"orders_with_carts?offset={offset}&limit={limit}&status_id={statusId}";
            return CallApi<List<SellasistOrder>>(req, ct);
        }

        /// <summary>
        /// The request object is serialized with default JsonSerializer options, so the JSON keys
        /// come from that type's own attributes or property names.
        /// </summary>
        public Task<SellasistCreateResponse> CreateOrder(SellasistCreateOrderRequest p, CancellationToken ct = default(CancellationToken))
        {
            string strValue = JsonSerializer.Serialize(p);
            RestRequest req = GetRestRequestWithToken(Method.Post);
            req.Resource = "orders";
            req.AddStringBody(strValue, "application/json");
            return CallApi<SellasistCreateResponse>(req, ct);
        }

        public Task<SellasistCreateResponse> CreateShippment(SellasistCreateShippmentRequest p, CancellationToken ct = default(CancellationToken))
        {
            string strValue = JsonSerializer.Serialize(p);
            RestRequest req = GetRestRequestWithToken(Method.Post);
            req.Resource = "ordersshipments";
            req.AddStringBody(strValue, "application/json");
            return CallApi<SellasistCreateResponse>(req, ct);
        }

        public Task<SellasistCreateProductResponse> AddNewProduct(SellasistNewProductRequest p, CancellationToken ct = default(CancellationToken))
        {
            string strValue = JsonSerializer.Serialize(p);
            RestRequest req = GetRestRequestWithToken(Method.Post);
            req.Resource = "products";
            req.AddStringBody(strValue, "application/json");
            return CallApi<SellasistCreateProductResponse>(req, ct);
        }

        /// <summary>
        /// The title is sent both as name and as title, and order is fixed at 1.
        /// </summary>
        public Task AddProductImage(long productId, string base64Content, string title, CancellationToken ct = default(CancellationToken))
        {
            var strValue = JsonSerializer.Serialize(new
            {
                productId,
                base64Content,
                name = title,
                title,
                order = 1
            });
            RestRequest req = GetRestRequestWithToken(Method.Post);
            req.Resource = "images";
            req.AddStringBody(strValue, "application/json");
            return CallApi(req, ct);
        }

        public Task PrintFile(SellasistPrintFileRequest p, string identifier = null, CancellationToken ct = default(CancellationToken))
        {
            string strValue = JsonSerializer.Serialize(p);
            RestRequest req = GetRestRequestWithToken(Method.Post);
            req.Resource = "printfile";
            // When an identifier is given it is sent as the order_id query parameter.
            if (identifier != null)
            {
                if (identifier.Length > 50)
                {
                    identifier = identifier.Substring(0, 10);
                }
                req.Resource = req.Resource + "?order_id=" + identifier;
                Console.WriteLine(req.Resource);
            }
            req.AddStringBody(strValue, "application/json");
            return CallApi(req, ct);
        }

        /// <summary>
        /// Estimates the decoded size of a base64 string in whole megabytes, rounded down. Every 4
        /// characters carry 3 bytes, minus one byte for each '=' among the last two characters.
        /// Example: 1398104 characters without padding give 1048578 bytes, hence 1; anything below
        /// 1 MiB gives 0.
        /// </summary>
        public int GetOriginalLengthInMBytes(string base64string)
        {
            if (string.IsNullOrEmpty(base64string))
            {
                return 0;
            }
            int length = base64string.Length;
            int padding = base64string.Substring(length - 2, 2).Count(delegate (char c)
            {
                return c == '=';
            });
            return (3 * (length / 4) - padding) / 1024 / 1024;
        }

        // SETTERS 

        public Task SetOrderReceiptNewDocs(long receiptId, string receiptNumber, DateTime printingDate, bool printerError, CancellationToken ct)
        {
            // A printer error stores the number but marks the document print-suspended instead of
            // printed; the two flags are always opposite.
            string strValue = JsonSerializer.Serialize(new
            {
                number = receiptNumber,
                is_printed = !printerError,
                print_suspended = printerError
            });
            var req = GetRestRequestWithToken(Method.Put);
            req.Resource = $"operationdocuments/{receiptId}";
            req.AddStringBody(strValue, "application/json");
            return CallApi(req, ct);
        }

        public Task SetOrderInvoiceNewDocs(long invoiceId, string invoiceNumber, CancellationToken ct)
        {
            string strValue = JsonSerializer.Serialize(new
            {
                number = invoiceNumber
            });
            var req = GetRestRequestWithToken(Method.Put);
            req.Resource = $"operationdocuments/{invoiceId}";
            req.AddStringBody(strValue, "application/json");
            return CallApi(req, ct);
        }

        /// <summary>
        /// The server returns every suspended receipt page by page; fromDate is applied on the
        /// client side only.
        /// </summary>
        public Task<List<SellasistNewDocument>> GetSuspendedReceiptsNewDocs(int seriesId, DateTime fromDate, CancellationToken ct = default(CancellationToken))
        {
            return GetReceiptsPagedNewDocs("is_printed=false&print_suspended=true", seriesId, fromDate, ct);
        }

        public Task<List<SellasistNewDocument>> GetPendingReceiptsNewDocs(int seriesId, CancellationToken ct = default(CancellationToken))
        {
            return GetReceiptsPagedNewDocs("is_printed=false&print_suspended=false", seriesId, null, ct);
        }

        /// <summary>
        /// Shared pager for operation-document receipts: pages of 100, sorted descending. It stops
        /// at an empty or short page, at cancellation (returning what it has gathered) or after 100
        /// pages. minIssueDate filters each downloaded page and never stops paging early.
        /// </summary>
        private async Task<List<SellasistNewDocument>> GetReceiptsPagedNewDocs(string extraFilters, int seriesId, DateTime? minIssueDate, CancellationToken ct)
        {
            var result = new List<SellasistNewDocument>();
            const int pageSize = 100;
            int offset = 0;
            int guard = 0;   // ~10 000 paragonów zabezpieczenia przed pętlą bez końca

            // The guard counts pages, so at most 100 requests, about 10000 documents, are read.
            while (guard++ < 100)
            {
                if (ct.IsCancellationRequested)
                {
                    break;
                }
                var req = GetRestRequestWithToken(Method.Get);
                req.Resource = $"operationdocuments?type=sale&subtype=receipt&only_ready=true&sort=desc&{extraFilters}&offset={offset}&limit={pageSize}";
                // Merged numbering again: 1005 is sent as series_id=5.
                if (seriesId > 0)
                {
                    int apiSeriesId = seriesId - 1000;
                    req.Resource += $"&series_id={apiSeriesId}";
                }

                var page = await CallApi<List<SellasistNewDocument>>(req, ct);
                // A null page also covers cancellation inside CallApi<T>, which returns
                // default(T).
                if (page == null || page.Count == 0)
                {
                    break;
                }

                result.AddRange(minIssueDate == null
                    ? page
                    : page.Where(d => d.IssueDate >= minIssueDate.Value));

                if (page.Count < pageSize)
                {
                    break;   // ostatnia strona
                }
                offset += pageSize;
            }

            return result;
        }

        public Task ClearPrintSuspendedNewDocs(long receiptId, CancellationToken ct = default(CancellationToken))
        {
            return PutOperationDocumentFlags(receiptId, new { print_suspended = false }, ct);
        }

        public Task SuspendPrintNewDocs(long receiptId, CancellationToken ct = default(CancellationToken))
        {
            return PutOperationDocumentFlags(receiptId, new { print_suspended = true }, ct);
        }

        public Task MarkReceiptPrintedNewDocs(long receiptId, CancellationToken ct = default(CancellationToken))
        {
            return PutOperationDocumentFlags(receiptId, new { is_printed = true }, ct);
        }

        /// <summary>
        /// Sends only the given flags in a PUT to the operation document, using the anonymous
        /// object's property names as JSON keys.
        /// </summary>
        private Task PutOperationDocumentFlags(long receiptId, object flags, CancellationToken ct)
        {
            var req = GetRestRequestWithToken(Method.Put);
            req.Resource = $"operationdocuments/{receiptId}";
            req.AddStringBody(JsonSerializer.Serialize(flags), "application/json");
            return CallApi(req, ct);
        }

        /// <summary>
        /// The legacy receipt endpoint uses the flag printed where operation documents use
        /// is_printed.
        /// </summary>
        public Task SetOrderReceipt(long receiptId, string receiptNumber, DateTime printingDate, bool printerError, CancellationToken ct)
        {
            string strValue = JsonSerializer.Serialize(new
            {
                number = receiptNumber,
                printed = !printerError,
                print_suspended = printerError
            });
            var req = GetRestRequestWithToken(Method.Put);
            req.Resource = $"receipts/{receiptId}";
            req.AddStringBody(strValue, "application/json");
            return CallApi(req, ct);
        }

        public Task SetOrderInvoice(long invoiceId, string invoiceNumber, CancellationToken ct)
        {
            string strValue = JsonSerializer.Serialize(new
            {
                number = invoiceNumber
            });
            var req = GetRestRequestWithToken(Method.Put);
            req.Resource = $"invoices/{invoiceId}";
            req.AddStringBody(strValue, "application/json");
            return CallApi(req, ct);
        }

        public Task SetOrderCorrectiveReceipt(long receiptId, string receiptNumber, CancellationToken ct)
        {
            string strValue = JsonSerializer.Serialize(new
            {
                number = receiptNumber
            });
            var req = GetRestRequestWithToken(Method.Put);
            req.Resource = $"receiptcorrects/{receiptId}";
            req.AddStringBody(strValue, "application/json");
            return CallApi(req, ct);
        }

        public Task SetOrderCorrectiveInvoice(long invoiceId, string invoiceNumber, CancellationToken ct)
        {
            string strValue = JsonSerializer.Serialize(new
            {
                number = invoiceNumber
            });
            var req = GetRestRequestWithToken(Method.Put);
            req.Resource = $"corrects/{invoiceId}";
            req.AddStringBody(strValue, "application/json");
            return CallApi(req, ct);
        }

        /// <summary>
        /// document_number is always sent. The file field is added only for a non-blank payload, so
        /// a blank one updates just the number. Every occurrence of "data:" is removed from the
        /// value, not only a leading prefix.
        /// </summary>
        public Task AddOrderDocumentAndNumber(long orderId, string pdfInBase64, int documentFieldId, string docNumber, CancellationToken ct = default(CancellationToken))
        {
            var p = new Dictionary<string, object>
            {
                {
                    "document_number",
                    docNumber
                }
            };

            if (!string.IsNullOrWhiteSpace(pdfInBase64))
            {
                p["additional_fields"] = new List<SellasistAdditionalField>
                {
                    new SellasistAdditionalField
                    {
                        FieldId = documentFieldId,
                        FieldValue = pdfInBase64.Replace("data:", "")
                    }
                };
            }
            string strValue = JsonSerializer.Serialize(p);
            RestRequest req = GetRestRequestWithToken(Method.Put);
            req.Resource = $"orders/{orderId}";
            req.AddStringBody(strValue, "application/json");
            return CallApi(req, ct);
        }

        /// <summary>
        /// Writes one additional field of the order with the base64 value after removing "data:",
        /// the same body shape as AddOrderDocument.
        /// </summary>
        public Task AddOrderFileField(long orderId, int fieldId, string pdfInBase64, CancellationToken ct = default(CancellationToken))
        {
            string strValue = JsonSerializer.Serialize(new
            {
                additional_fields = new List<SellasistAdditionalField>
                {
                    new SellasistAdditionalField
                    {
                        FieldId = fieldId,
                        FieldValue = pdfInBase64.Replace("data:", "")
                    }
                }
            });
            RestRequest req = GetRestRequestWithToken(Method.Put);
            req.Resource = $"orders/{orderId}";
            req.AddStringBody(strValue, "application/json");
            return CallApi(req, ct);
        }

        public Task SetOrderDocumentNumber(long orderId, string docNumber, CancellationToken ct = default(CancellationToken))
        {
            string strValue = JsonSerializer.Serialize(new
            {
                document_number = docNumber
            });
            var req = GetRestRequestWithToken(Method.Put);
            req.Resource = $"orders/{orderId}";
            req.AddStringBody(strValue, "application/json");
            return CallApi(req, ct);
        }

        public Task AddOrderDocument(long orderId, string pdfInBase64, int fieldId, CancellationToken ct = default(CancellationToken))
        {
            string strValue = JsonSerializer.Serialize(new
            {
                additional_fields = new List<SellasistAdditionalField>
                {
                    new SellasistAdditionalField
                    {
                        FieldId = fieldId,
                        FieldValue = pdfInBase64.Replace("data:", "")
                    }
                }
            });
            var req = GetRestRequestWithToken(Method.Put);
            req.Resource = $"orders/{orderId}";
            req.AddStringBody(strValue, "application/json");
            return CallApi(req, ct);
        }

        /// <summary>
        /// The value is sent unchanged, unlike the document methods, which strip "data:".
        /// </summary>
        public Task SetOrderTextField(long orderId, string value, int fieldId, CancellationToken ct = default(CancellationToken))
        {
            string strValue = JsonSerializer.Serialize(new
            {
                additional_fields = new List<SellasistAdditionalField>
                {
                    new SellasistAdditionalField
                    {
                        FieldId = fieldId,
                        FieldValue = value
                    }
                }
            });
            var req = GetRestRequestWithToken(Method.Put);
            req.Resource = $"orders/{orderId}";
            req.AddStringBody(strValue, "application/json");
            return CallApi(req, ct);
        }

        /// <summary>
        /// Wysyła wszystkie pola w jednym żądaniu PUT. Wywołania jednopolowe są operacjami
        /// replace, więc dedykowane konektory muszą przechować pełny zestaw 1..N i przesłać go razem.
        /// </summary>
        public Task SetOrderTextFields(long orderId, List<SellasistAdditionalField> fields, CancellationToken ct = default(CancellationToken))
        {
            // The list is serialized as given; its order and contents are not checked here.
            string strValue = JsonSerializer.Serialize(new
            {
                additional_fields = fields
            });
            var req = GetRestRequestWithToken(Method.Put);
            req.Resource = $"orders/{orderId}";
            req.AddStringBody(strValue, "application/json");
            return CallApi(req, ct);
        }

        /// <summary>
        /// Zewnętrzne pola pozycji mają osobny endpoint PUT /orders_lines/{id}
        /// (additional_fields w payloadzie). Pusta wartość kasuje pole, jak w polach zamówienia.
        /// </summary>
        public Task SetOrderCartLineAdditionalFields(long cartLineId, List<SellasistAdditionalField> fields, CancellationToken ct = default(CancellationToken))
        {
            string strValue = JsonSerializer.Serialize(new
            {
                additional_fields = fields
            });
            var req = GetRestRequestWithToken(Method.Put);
            req.Resource = $"orders_lines/{cartLineId}";
            req.AddStringBody(strValue, "application/json");
            return CallApi(req, ct);
        }

        private bool ShouldLogPayload(RestRequest req)
        {
            if (!_extendedLogs)
                return false;

            // Bardzo duże odpowiedzi, nie chcemy stępić serwera logami.
            var path = req.Resource; // to jest wyłącznie ścieżka (bez schema/host)
            // The comparison is case-insensitive and looks only at the start of the resource, so
            // query parameters after products_bulk do not affect it.
            var isBulkProducts = path?.StartsWith("products_bulk",
                                   StringComparison.OrdinalIgnoreCase) ?? false;
            return !isBulkProducts;
        }
        /// <summary>
        /// Path for calls whose response body is ignored. Tracing wraps the call only when
        /// StageTrace is enabled. The compiler fills caller with the public method's name, giving
        /// labels such as "API SetOrderInvoice".
        /// </summary>
        private Task CallApi(RestRequest req, CancellationToken ct = default(CancellationToken), [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
        {
            if (!CalmeZa.Shared.Diagnostics.StageTrace.Enabled)
            {
                return CallApiCore(req, ct);
            }
            return CalmeZa.Shared.Diagnostics.StageTrace.Measure("API " + caller,
                () => CallApiCore(req, ct), WriteTrace);
        }

        /// <summary>
        /// Runs the request on the shared client with up to five attempts, waiting tries × 2
        /// seconds after each failure. Cancellation is checked only before each retry and ends the
        /// method quietly, without an exception. When the attempts run out it logs and throws an
        /// Exception built by ApiFailureMessage.
        /// </summary>
        private async Task CallApiCore(RestRequest req, CancellationToken ct)
        {
            RestClient client = GetClient(false);

            var result = await ExecuteRequestThrotled(client, req);
            int tries = 1;

            if (ShouldLogPayload(req))
                _logger?.LogInformation(result?.Content ?? "");

            // Trace: the first failure waits 2 s, the next ones 4, 6 and 8 s. The fifth failure
            // reaches tries 5 and breaks, so five requests are made with 20 seconds of waiting in
            // between.
            while (!result.IsSuccessful)
            {
                if (ct.IsCancellationRequested)
                {
                    return;
                }

                var ms = tries * 2000;
                _logger?.LogWarning($"Błąd api sellasist {baseUrl}... Powtarzam zapytanie za {ms / 1000} sekund");
                if (tries > 4)
                {
                    break;
                }
                await Task.Delay(ms);
                result = await ExecuteRequestThrotled(client, req);
                tries++;
            }

            if (!result.IsSuccessful)
            {
                _logger?.LogError(result?.Content ?? "");
                _logger?.LogError($"Api sellasist {baseUrl} jest niedostępne {req.Method} /{req.Resource}.Spróbuj później...\r\n{result?.Content ?? ""}");
                throw new Exception(ApiFailureMessage(req, result));
            }
        }

        /// <summary>
        /// Unlike the non-generic overload, this path always goes through StageTrace.Measure.
        /// </summary>
        private Task<T> CallApi<T>(RestRequest req, CancellationToken ct = default(CancellationToken), [System.Runtime.CompilerServices.CallerMemberName] string caller = "") where T : new()
        {
            return CalmeZa.Shared.Diagnostics.StageTrace.Measure("API " + caller,
                () => CallApiCore<T>(req, ct), WriteTrace);
        }

        /// <summary>
        /// Uses the same retry schedule as CallApiCore, but each failure is first checked against
        /// status rules. A 404 returns new T() (an empty list for list types), a 401 throws at once
        /// without retrying, and cancellation returns default(T), which is null for reference
        /// types. The delays receive the token, so cancelling during a wait throws
        /// TaskCanceledException instead.
        /// </summary>
        private async Task<T> CallApiCore<T>(RestRequest req, CancellationToken ct) where T : new()
        {
            RestClient client = this.GetClient(false);
            var result = await this.ExecuteRequestThrotled<T>(client, req, ct);
            int tries = 1;

            if (this.ShouldLogPayload(req))
                this._logger?.LogInformation((result?.Content ?? ""));

            while (!result.IsSuccessful)
            {
                if (result.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    return new T();
                }

                if (result.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    throw new Exception("Brak autoryzacji API: " + result.Content);
                }

                // A response with status 200 that still counts as unsuccessful, seen on the second
                // attempt with "id":null in its body, becomes new T() instead of being retried
                // further.
                if (result.StatusCode == System.Net.HttpStatusCode.OK && tries == 2 && result.Content != null && result.Content.Contains("\"id\":null"))
                {
                    return new T();
                }

                if (ct.IsCancellationRequested)
                {
                    return default(T);
                }

                int delayMs = tries * 2000;
                this._logger?.LogWarning($"Błąd api sellasist {this.baseUrl}... Powtarzam zapytanie za {delayMs / 1000} sekund");
                if (tries > 4)
                {
                    break;
                }
                await Task.Delay(delayMs, ct);
                result = await this.ExecuteRequestThrotled<T>(client, req, ct);
                tries++;
            }

            if (!result.IsSuccessful)
            {
                this._logger?.LogError((result?.Content ?? ""));
                this._logger?.LogError($"Api sellasist {this.baseUrl} jest niedostępne {req.Method} /{req.Resource}.Spróbuj później...\r\n{result?.Content ?? ""}");
                throw new Exception(ApiFailureMessage(req, result));
            }

            return result.Data;
        }

        /// <summary>
        /// Komunikat o niepowodzeniu wywołania API sfanie specyficzną dla HTTP, a nie surowy
        /// wyjątek .NET ("Connection refused"). Odpowiedź sklepu (content) jest dołączana w
        /// skróconej postaci wyłącznie gdy faktycznie istnieje.
        /// </summary>
        private string ApiFailureMessage(RestRequest req, RestResponse result)
        {
            // Example: a 503 gives "HTTP 503 ServiceUnavailable", while a refused connection has
            // StatusCode 0 and uses the error message instead. The body is flattened to one line,
            // cut to 500 characters plus an ellipsis, and left out when blank.
            var reason = result == null ? "brak odpowiedzi" :
                result.StatusCode == 0 ? "brak połączenia (" + result.ErrorMessage + ")" :
                $"HTTP {(int)result.StatusCode} {result.StatusCode}";
            var body = (result?.Content ?? "").Trim().Replace("\r", " ").Replace("\n", " ");
            if (body.Length > 500)
            {
                body = body.Substring(0, 500) + "…";
            }
            var detail = string.IsNullOrWhiteSpace(body) ? "" : " Odpowiedź sklepu: " + body;
            return $"Sklep {baseUrl} odrzucił zapytanie {req.Method} /{req.Resource} — {reason}.{detail}";
        }

        private void WriteTrace(string text)
        {
            // The text goes through a logging message template, so braces are doubled to keep
            // ILogger from reading them as placeholders.
            _logger?.LogInformation(text.Replace("{", "{{").Replace("}", "}}"));
        }

        /// <summary>
        /// Okno 60s jest wspólne per URL+ApiName. Czekanie jest asynchroniczne,
        /// aby nie zajmować wątku thread-poola.
        /// </summary>
        protected virtual async Task ThrotleRequest(CancellationToken ct = default(CancellationToken))
        {
            // The window slides. Entries older than 60 s are pruned, and a free slot is claimed by
            // recording the current time while still under the lock, so two callers cannot take
            // the last slot. When the window is full, the method waits until the first, oldest
            // entry leaves, plus 100 ms, and tries again. Example: limit 50, 50 entries, the
            // oldest 20 s old: the wait is 40.1 s.
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                TimeSpan wait;
                lock (callsLock)
                {
                    var now = _clock.GetUtcNow().UtcDateTime;
                    var windowCalls = calls[callsCounterKey];
                    windowCalls.RemoveAll(x => x <= now.AddSeconds(-60.0));
                    // Math.Max makes a zero or negative limit behave as one request per minute.
                    if (windowCalls.Count < Math.Max(1, _callsLimitPerMinute))
                    {
                        windowCalls.Add(now);
                        return;
                    }

                    wait = windowCalls[0].AddSeconds(60.0) - now + TimeSpan.FromMilliseconds(100);
                }

                // The wait happens outside the lock and runs on _clock, so a fake TimeProvider
                // controls it; cancelling during the wait throws.
                await Task.Delay(wait, _clock, ct);
            }
        }

        /// <summary>
        /// Every request carries the token in an apiKey header, read when the request is built. The
        /// response content type is forced to JSON before deserialization, so the JSON serializer
        /// is used whatever header the server sends.
        /// </summary>
        private RestRequest GetRestRequestWithToken(Method method = Method.Post)
        {
            var req = new RestRequest
            {
                Method = method,
                OnBeforeDeserialization = delegate (RestResponse resp)
                {
                    resp.ContentType = "application/json";
                }
            };
            req.AddHeader("apiKey", token);
            return req;
        }

        private async Task<RestResponse<T>> ExecuteRequestThrotled<T>(RestClient client, RestRequest request, CancellationToken ct = default(CancellationToken))
        {
            // The throttle always comes before the HTTP call, and a slot is taken even if the
            // request then fails, so retries count against the limit too.
            await ThrotleRequest(ct);
            return await client.ExecuteAsync<T>(request, ct);
        }

        private async Task<RestResponse> ExecuteRequestThrotled(RestClient client, RestRequest request, CancellationToken ct = default(CancellationToken))
        {
            await ThrotleRequest(ct);
            return await client.ExecuteAsync(request, ct);
        }

        /// <summary>
        /// Returns the cached client unless a rebuild is forced or none exists yet. The serializer
        /// uses web defaults (camelCase names, case-insensitive matching), six custom converters,
        /// and reads numbers given as strings.
        /// </summary>
        private RestClient GetClient(bool forceRefresh = false)
        {
            if (!forceRefresh && _restClient != null)
            {
                return _restClient;
            }

            // [RestClient]/[HttpMessageInvoker] oraz JsonSerializerOptions są thread-safe.
            // Współdzielona instancja pozwala ponownie używać połączeń TLS i serializerów
            // we wszystkich wywołaniach strony bez mieszania limitów API.
            var newClient = new RestClient(baseUrl);
            newClient.AddDefaultHeader("User-Agent", "WelviRo");
            newClient.Options.UserAgent = "WelviRo";

            newClient.UseSystemTextJson(new JsonSerializerOptions(JsonSerializerDefaults.Web)
            {
                Converters = 
                {
                    new BoolJsonConverter(), 
                    new DecimalJsonConverter(), 
                    new CustomExtraFieldConverter(), 
                    new IntegerJsonConverter(), 
                    new ForgivingStringConverter(),
                    new DictionaryListConverter()
                },
                NumberHandling = JsonNumberHandling.AllowReadingFromString
            });
            // The new client is stored only after it is fully configured, so callers never get a
            // half-built one.
            _restClient = newClient;
            return _restClient;
        }
    }
}
