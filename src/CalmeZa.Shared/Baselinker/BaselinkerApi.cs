/*
 * Wraps the BaseLinker connector API. Each public method builds a POST request that names an API
 * method and carries a JSON-encoded parameter object, sends it through a per-token rate limiter,
 * and returns one field of the typed response. Requests go through CreateRequest, then
 * ExecuteWithRetry (or straight to ExecuteRequestThrotled for the lookup methods), then
 * ThrotleRequest and RecordCall, and finally the cached RestClient from GetClient. The call log is
 * static and keyed by the token hash plus the API name, so every instance with the same key shares
 * one 60-second window. SetApiDetails must run before any request. Bulk helpers either split their
 * input into chunks or follow pages until a short page comes back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using CalmeZa.Shared.Baselinker.Models;
using CalmeZa.Shared.Converters;
using Microsoft.Extensions.Logging;
using RestSharp;
using RestSharp.Serializers.Json;

namespace CalmeZa.Shared.Baselinker
{
    /// <summary>
    /// Wrapper integracji z API BaseLinker używający biblioteki RestSharp z obsługą System.Text.Json.
    /// </summary>
    public abstract class BaselinkerApi : IDisposable
    {
        /// <summary>
        /// Sliding log of call timestamps per counter key, shared by all instances in the process.
        /// A list is created in SetApiDetails and read by ThrotleRequest, GetCallsCount and
        /// RecordCall, always under callsLock.
        /// </summary>
        private static Dictionary<string, List<DateTime>> calls = new Dictionary<string, List<DateTime>>();
        /// <summary>
        /// Guards every read and write of the shared call log, because instances on different
        /// threads can use the same key.
        /// </summary>
        private static readonly object callsLock = new object();
        /// <summary>
        /// Stays empty until SetApiDetails runs. Until then it names no list in the call log, so a
        /// request made before setup fails when the call count is read.
        /// </summary>
        private string callsCounterKey = "";
        private int _callsLimitPerMinute;
        private string baseUrl;
        private string token;
        private string _apiName;
        private bool _extendedLogs;
        private readonly ILogger<BaselinkerApi> _logger;
        private RestClient _restClient;
        /// <summary>
        /// Error codes that ClassifyReceiptLookup maps to NotFound instead of Error. Matching
        /// ignores case.
        /// </summary>
        private static readonly HashSet<string> ReceiptNotFoundErrorCodes = new(StringComparer.OrdinalIgnoreCase)
        {
            "ERROR_BAD_RECEIPT",
        };

        private bool _countRequested;

        /// <summary>
        /// Methods whose request and response payloads are not logged even when extended logging is
        /// on. These are the two bulk inventory calls, whose bodies can be large.
        /// </summary>
        private static readonly HashSet<string> PayloadLogSkipMethods = new(StringComparer.OrdinalIgnoreCase)
        {
            "getInventoryProductsList",
            "getInventoryProductsData",
        };

        /// <summary>
        /// Leaves the token, base URL and rate limit unset. SetApiDetails has to be called before
        /// any API method is used.
        /// </summary>
        public BaselinkerApi(ILogger<BaselinkerApi> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Stores the connection settings, registers this instance's key in the shared call log,
        /// and creates the HTTP client.
        /// </summary>
        public void SetApiDetails(string tokenBl, int callsPerMinute = 60, string apiName = "Baselinker", string _baseUrl = "https://api.baselinker.com/connector.php", bool extendedLogs = false)
        {
            token = tokenBl;
            _callsLimitPerMinute = callsPerMinute;
            _apiName = apiName;
            _extendedLogs = extendedLogs;
            // A null or empty URL falls back to the default connector endpoint.
            baseUrl = string.IsNullOrEmpty(_baseUrl) ? "https://api.baselinker.com/connector.php" : _baseUrl;
            // The key is the uppercase hex SHA-256 of the token, so the raw token is not used as a
            // dictionary key. With apiName "Baselinker" the key becomes that hex string followed
            // by "|Baselinker". Two instances with the same token but different API names get
            // separate rate windows.
            callsCounterKey = BitConverter.ToString(SHA256.HashData(Encoding.UTF8.GetBytes(tokenBl))).Replace("-", "");
            if (!string.IsNullOrEmpty(apiName))
                callsCounterKey += "|" + apiName;

            lock (callsLock)
            {
                // A list that already exists for the key is kept, so a second instance with the
                // same token and name counts against the same window.
                if (!calls.ContainsKey(callsCounterKey))
                    calls[callsCounterKey] = new List<DateTime>();
            }

            GetClient();
        }

        /// <summary>
        /// The parameter order differs from SetApiDetails (here extendedLogs comes before
        /// _baseUrl), and the call below passes them by position in the right order.
        /// </summary>
        public BaselinkerApi(ILogger<BaselinkerApi> logger, string tokenBl, int callsPerMinute, string apiName, bool extendedLogs = false, string _baseUrl = "https://api.baselinker.com/connector.php")
        {
            _logger = logger;
            SetApiDetails(tokenBl, callsPerMinute, apiName, _baseUrl, extendedLogs);
        }

        /// <summary>
        /// ONLY from inventory/warehouse that is with eanProducts configured for this warehouse
        /// </summary>
        public async Task<List<BaselinkerNewWarehouseProductFull>> GetAllInventoryProductsData(int inventoryId, List<long> productIds, CancellationToken ct = default)
        {
            var ret = new List<BaselinkerNewWarehouseProductFull>();
            // Each request carries at most 999 product ids. For 2500 ids this makes three requests
            // of 999, 999 and 502.
            foreach (var chunk in productIds.Chunk(999))
            {
                var d = await GetInventoryProductsData(inventoryId, chunk.ToArray(), ct).ConfigureAwait(false);
                // Cancellation makes the whole method return null, not the products gathered so
                // far.
                if (ct.IsCancellationRequested)
                {
                    return null;
                }
                if (d?.Products.Count > 0)
                {
                    ret.AddRange(d.Products.Values);
                }
            }
            return ret;
        }
        /// <summary>
        /// ONLY from inventory/warehouse that is with eanProducts configured for this warehouse
        /// </summary>
        private async Task<GetInventoryProductsDataResponse> GetInventoryProductsData(int inventoryId, long[] productIds, CancellationToken ct = default)
        {
            var req = CreateRequest("getInventoryProductsData", new { inventory_id = inventoryId, products = productIds });
            return await ExecuteWithRetry<GetInventoryProductsDataResponse>(req, ct);
        }
        /// <summary>
        /// Fetches pages starting at 1 and stops at the first page that does not hold exactly 1000
        /// products. For 2500 products the pages are 1000, 1000 and 500, so three calls. For
        /// exactly 2000 products a fourth call returns an empty page and ends the loop.
        /// </summary>
        public async Task<List<BaselinkerNewWarehouseProduct>> GetAllInventoryProductsList(int inventoryId, CancellationToken ct = default)
        {
            var ret = new List<BaselinkerNewWarehouseProduct>();
            var page = 1;
            GetInventoryProductsListResponse resp;
            do
            {
                resp = await GetInventoryProductsList(inventoryId, page, ct).ConfigureAwait(false);
                if (ct.IsCancellationRequested)
                {
                    return null;
                }
                if (resp.Products.Count > 0)
                {
                    ret.AddRange(resp.Products.Values);
                }
                page++;
            } while (resp.Products.Count == 1000);
            return ret;
        }
        /// <summary>
        /// Pobierz listę produktów magazynowych/cennika
        /// </summary>
        private async Task<GetInventoryProductsListResponse> GetInventoryProductsList(int inventoryId, int page, CancellationToken ct = default)
        {
            var req = CreateRequest("getInventoryProductsList", new { inventory_id = inventoryId, page = page });
            return await ExecuteWithRetry<GetInventoryProductsListResponse>(req, ct);
        }
        /// <summary>
        /// Sends the stock map in sequential batches of up to 999 products and discards each
        /// response. A batch that still fails after retrying throws and stops the later batches,
        /// while batches already sent stay applied.
        /// </summary>
        public async Task UpdateAllInventoryProductsStock(Dictionary<long, Dictionary<string, decimal>> updateList, int inventoryId, CancellationToken ct = default)
        {
            foreach (var chunk in updateList.Chunk(999))
            {
                await UpdateInventoryProductsStock(chunk.ToDictionary(x => x.Key, x => x.Value), inventoryId, ct);
            }
        }
        private async Task<UpdateInventoryProductsResponse> UpdateInventoryProductsStock(Dictionary<long, Dictionary<string, decimal>> updateList, int inventoryId, CancellationToken ct = default)
        {
            var req = CreateRequest("updateInventoryProductsStock", new
            {
                inventory_id = inventoryId,
                products = updateList
            });
            return await ExecuteWithRetry<UpdateInventoryProductsResponse>(req, ct);
        }
        /// <summary>
        /// Same batching as the stock update, but calls updateInventoryProductsPrices. A failure
        /// also leaves the earlier batches applied.
        /// </summary>
        public async Task UpdateAllInventoryProductsPrices(Dictionary<long, Dictionary<string, decimal>> updateList, int inventoryId, CancellationToken ct = default)
        {
            foreach (var chunk in updateList.Chunk(999))
            {
                await UpdateInventoryProductsPrices(chunk.ToDictionary(x => x.Key, x => x.Value), inventoryId, ct);
            }
        }

        private async Task<UpdateInventoryProductsResponse> UpdateInventoryProductsPrices(Dictionary<long, Dictionary<string, decimal>> updateList, int inventoryId, CancellationToken ct = default)
        {
            var req = CreateRequest("updateInventoryProductsPrices", new
            {
                inventory_id = inventoryId,
                products = updateList
            });
            return await ExecuteWithRetry<UpdateInventoryProductsResponse>(req, ct);
        }

        public async Task<BaselinkerCreateProductResponse> CreateProducts(BaselinkerProductCreate product, CancellationToken ct = default)
        {
            var req = CreateRequest("addInventoryProduct", product);
            return await ExecuteWithRetry<BaselinkerCreateProductResponse>(req, ct);
        }
        /// <summary>
        /// Follows the journal forward from lastLog. Each page starts after the id of the last log
        /// collected so far, and the loop stops when a page holds anything other than exactly 1000
        /// entries, or when a page is null.
        /// </summary>
        public async Task<List<BaselinkerJournalLog>> GetAllJournalsByLastLogId(long lastLog, int[] logTypes = null, CancellationToken ct = default)
        {
            var ret = new List<BaselinkerJournalLog>();
            List<BaselinkerJournalLog> r;
            do
            {
                r = await GetJournalByLastLogId(lastLog, logTypes, ct).ConfigureAwait(false);
                if (ct.IsCancellationRequested)
                {
                    return null;
                }
                if (r?.Count > 0)
                {
                    ret.AddRange(r);
                    lastLog = ret.Last().LogId;
                }
            } while (r?.Count == 1000);
            return ret;
        }
        public async Task<List<BaselinkerJournalLog>> GetJournalByLastLogId(long lastLog, int[] logTypes = null, CancellationToken ct = default)
        {
            // The pre-increment asks for logs after the given id. Passing 500 requests last_log_id
            // 501. Only the local copy changes.
            var req = CreateRequest("getJournalList", new { last_log_id = ++lastLog, logs_types = logTypes });
            // On cancellation ExecuteWithRetry returns null and the projection yields null. If it
            // throws, reading t.Result rethrows the error wrapped in an AggregateException.
            return await ExecuteWithRetry<GetJournalListResponse>(req, ct).ContinueWith(t => t.Result?.Logs);
        }
        public async Task<List<BaselinkerSeries>> GetSeries(CancellationToken ct = default)
        {
            var req = CreateRequest("getSeries");
            return await ExecuteWithRetry<GetSeriesResponse>(req, ct).ContinueWith(t => t.Result?.Series);
        }
        public async Task<Dictionary<string, Dictionary<int, string>>> GetOrderSources(CancellationToken ct = default)
        {
            var req = CreateRequest("getOrderSources");
            return await ExecuteWithRetry<GetOrderSourcesResponse>(req, ct).ContinueWith(t => t.Result?.OrderSources);
        }
        public async Task<List<BaselinkerStatus>> GetStatuses(CancellationToken ct = default)
        {
            var req = CreateRequest("getOrderStatusList");
            return await ExecuteWithRetry<GetOrderStatusListResponse>(req, ct).ContinueWith(t => t.Result?.Statuses);
        }
        public async Task<List<BaselinkerInventoryWarehouse>> GetWarehouses(CancellationToken ct = default)
        {
            var req = CreateRequest("getInventoryWarehouses");
            return await ExecuteWithRetry<GetBaselinkerInventoryWarehousesListResponse>(req, ct).ContinueWith(t => t.Result?.Warehouses);
        }
        /// <summary>
        /// Pobierz magazyny typu: magazyn produktów (warehouse => idostępnyriachunkuodGetWarehouses) lub cennik produktów (pricelist => idostępnyTaknachunkuodGetPriceGroups) na jakie masz uprawnienia. Metoda obsługuje stronicowanie
        /// </summary>
        public async Task<List<BaselinkerInventory>> GetInventories(CancellationToken ct = default)
        {
            var req = CreateRequest("getInventories");
            return await ExecuteWithRetry<GetBaselinkerInventoriesListResponse>(req, ct).ContinueWith(t => t.Result?.Inventories);
        }
        public async Task<List<BaselinkerPriceGroup>> GetInventoryPriceGroups(CancellationToken ct = default)
        {
            var req = CreateRequest("getInventoryPriceGroups");
            return await ExecuteWithRetry<GetBaselinkerInventoryPriceGroupsListResponse>(req, ct).ContinueWith(t => t.Result?.PriceGroups);
        }
        public async Task<BaselinkerOrder> GetOrderById(long orderId, bool getUnconfirmedOrders = true, CancellationToken ct = default)
        {
            // Asks for a single order by id, including extra fields. The first order in the
            // response is returned, or null if there is none.
            var req = CreateRequest("getOrders", new { order_id = orderId, get_unconfirmed_orders = getUnconfirmedOrders, with_extra_field = "true" });
            return await ExecuteWithRetry<GetOrdersResponse>(req, ct).ContinueWith(t => t.Result?.Orders?.FirstOrDefault());
        }
        /// <summary>
        /// Get all orders from one status. This function downloads only 100 orders from the API at a time and executes the next query based on the last order date, trying to bypass the 2000 call limit. Orders are added to the list only if they are not already there
        /// </summary>
        public Task<List<BaselinkerOrder>> GetAllOrdersFromStatus(long statusId, bool getUnconfirmedOrders = false, CancellationToken ct = default)
        {
            // Wraps GetAllOrdersFromStatuses with a single status, so it shares that method's
            // paging and deduplication.
            return GetAllOrdersFromStatuses(new[] { statusId }, getUnconfirmedOrders, ct);
        }
        /// <summary>
        /// Get all orders from all statuses. This function downloads only 100 orders from the API at a time and executes the next query based on the last order date, trying to bypass the 2000 call limit. Orders are added to the list only if they are not already there
        /// </summary>
        public async Task<List<BaselinkerOrder>> GetAllOrdersFromStatuses(long[] statusIds, bool getUnconfirmedOrders = false, CancellationToken ct = default)
        {
            // Order ids are deduplicated across all statuses and pages. Paging restarts from the
            // last returned order's date_confirmed, so the boundary orders are fetched again and have
            // to be skipped.
            var processedOrders = new HashSet<long>();
            var ret = new List<BaselinkerOrder>();
            foreach (var statusId in statusIds)
            {
                var lastUnixDate = 0L;
                List<BaselinkerOrder> r;
                do
                {
                    r = await GetOrdersByStatus(statusId, lastUnixDate, getUnconfirmedOrders, ct).ConfigureAwait(false);
                    if (ct.IsCancellationRequested)
                    {
                        return null;
                    }
                    if (r?.Count > 0)
                    {
                        var added = 0;
                        foreach (var o in r)
                        {
                            if (processedOrders.Add(o.OrderId))
                            {
                                ret.Add(o);
                                added++;
                            }
                        }
                        // The next page starts at the latest date_confirmed in r, the field the
                        // request filters on, and never goes back. If every order in r was already
                        // seen, the start moves on by at least one second, so the same page is not
                        // requested again.
                        lastUnixDate = Math.Max(r.Max(o => o.DateConfirmed), added > 0 ? lastUnixDate : lastUnixDate + 1);
                    }
                } while (r?.Count == 100);
            }
            return ret;
        }
        public async Task<List<BaselinkerOrder>> GetOrdersByStatus(long statusId, long lastUnixDate, bool getUnconfirmedOrders = true, CancellationToken ct = default)
        {
            // The filter is date_confirmed_from, which is inclusive of the given second. This is
            // why the paging caller deduplicates orders at page boundaries.
            var req = CreateRequest("getOrders", new { date_confirmed_from = lastUnixDate, status_id = statusId, get_unconfirmed_orders = getUnconfirmedOrders, with_extra_field = "true" });
            return await ExecuteWithRetry<GetOrdersResponse>(req, ct).ContinueWith(t => t.Result?.Orders);
        }
        public async Task<BaselinkerInvoice> GetInvoiceByInvoiceId(long invoiceId, CancellationToken ct = default)
        {
            var req = CreateRequest("getInvoices", new { invoice_id = invoiceId });
            return await ExecuteWithRetry<GetInvoicesResponse>(req, ct).ContinueWith(t => t.Result?.Invoices?.FirstOrDefault());
        }
        public async Task<BaselinkerInvoice> GetInvoiceByOrderId(long orderId, CancellationToken ct = default)
        {
            var req = CreateRequest("getInvoices", new { order_id = orderId });
            return await ExecuteWithRetry<GetInvoicesResponse>(req, ct).ContinueWith(t => t.Result?.Invoices?.FirstOrDefault());
        }
        /// <summary>
        /// Pobiera dodatkowe pola własne
        /// </summary>
        public async Task<List<BaselinkerOrderExtraField>> GetOrderExtraFields(CancellationToken ct = default)
        {
            var req = CreateRequest("getOrderExtraFields");
            // Only fields with an id above 3 are returned. If the response has no ExtraFields
            // list, the Where call throws inside the continuation.
            return await ExecuteWithRetry<GetOrderExtraFieldsResponse>(req, ct).ContinueWith(t =>
                t.Result?.ExtraFields.Where(x => x.ExtraFieldId > 3).ToList());
        }
        /// <summary>
        /// Lista pól Base używana wyłącznie w formularzach konfiguracji — bezpośrednie wywołanie HTTP bez ponawiania.
        /// </summary>
        public async Task<List<BaselinkerOrderExtraField>> GetOrderExtraFieldsForConfiguration(CancellationToken ct = default)
        {
            // Skips ExecuteWithRetry and makes a single attempt. Any failure is raised as an
            // HttpRequestException, so a configuration form can show the error at once.
            var req = CreateRequest("getOrderExtraFields");
            // WaitAsync lets the caller stop waiting on the throttle when cancelled. The call is
            // recorded only after the throttle lets it through.
            await ThrotleRequest().WaitAsync(ct);
            RecordCall(TimeProvider.System.GetLocalNow().DateTime);

            // A separate client is built and disposed for this call. It has a custom User-Agent
            // header and the web JSON defaults, but none of the custom converters the cached
            // client uses.
            using var client = new RestClient(baseUrl);
            client.AddDefaultHeader("User-Agent", "WelviRo");
            client.UseSystemTextJson(new JsonSerializerOptions(JsonSerializerDefaults.Web)
            {
                NumberHandling = JsonNumberHandling.AllowReadingFromString
            });

            var resp = await client.ExecuteAsync<GetOrderExtraFieldsResponse>(req, ct);
            ct.ThrowIfCancellationRequested();

            // Treats as failure a transport error, a status other than SUCCESS, or a missing field
            // list. The HTTP status code is carried on the exception.
            if (!resp.IsSuccessful || resp.Data?.Status != "SUCCESS" || resp.Data.ExtraFields == null)
            {
                throw new HttpRequestException(
                    "Nie udało się odczytać pól Base. Sprawdź klucz i dostęp do zamówień.",
                    resp.ErrorException,
                    resp.StatusCode);
            }

            return resp.Data.ExtraFields.Where(x => x.ExtraFieldId > 3).ToList();
        }

        public async Task<List<BaselinkerReceipt>> GetNewRecepits(long seriesId = 0, CancellationToken ct = default, long idFrom = 0)
        {
            // id_from is sent only when it is positive. With the default of 0, the request lists
            // new receipts for the series without a starting id.
            var req = idFrom > 0 ? 
                CreateRequest("getNewReceipts", new { series_id = seriesId, id_from = idFrom}) :
                CreateRequest("getNewReceipts", new { series_id = seriesId});
            return await ExecuteWithRetry<GetNewReceiptsResponse>(req, ct).ContinueWith(t => t.Result?.Orders);
        }
        public async Task<bool> SetOrderReceipt(long receiptId, string receiptNumber, DateTime printingDate, bool printerError = false, CancellationToken ct = default)
        {
            // The printing date is sent as a Unix timestamp produced by the ToUnixTimestamp
            // extension.
            var req = CreateRequest("setOrderReceipt", new { receipt_id = receiptId, receipt_number = receiptNumber, printing_date = printingDate.ToUnixTimestamp(), printer_error = printerError });
            return await ExecuteWithRetry<BaselinkerStatusOnlyResponse>(req, ct).ContinueWith(t => t.Result?.Status == "SUCCESS");
        }

        public async Task<bool> ChangeOrderStatus(long orderId, long newStatusId, CancellationToken ct = default)
        {
            // A status id of 0 means there is nothing to change. The method reports success
            // without calling the API.
            if (newStatusId == 0) return true;
            var req = CreateRequest("setOrderStatus", new { order_id = orderId, status_id = newStatusId });
            return await ExecuteWithRetry<BaselinkerStatusOnlyResponse>(req, ct).ContinueWith(t => t.Result?.Status == "SUCCESS");
        }
        public async Task<BaselinkerInvoice> GetCorrectiveInvoiceForOrder(long orderId, CancellationToken ct = default)
        {
            var req = CreateRequest("getInvoices", new { order_id = orderId });
            return await ExecuteWithRetry<GetInvoicesResponse>(req, ct).ContinueWith(t => t.Result?.Invoices?.FirstOrDefault(x => x.Type == InvoiceTypeEnum.Correcting));
        }
        public async Task<bool> AddOrderInvoiceFile(long invoiceId, string pdfInBase64, string externalInvoiceNumber, CancellationToken ct = default)
        {
            // An empty file or number counts as nothing to send and returns true without a
            // request. ReplaceOrderInvoiceFile, by contrast, returns false on missing input.
            if (string.IsNullOrEmpty(pdfInBase64) || string.IsNullOrEmpty(externalInvoiceNumber)) return true;
            var req = CreateRequest("addOrderInvoiceFile", new { invoice_id = invoiceId, invoice = pdfInBase64, external_invoice_number = externalInvoiceNumber });
            return await ExecuteWithRetry<AddOrderInvoiceFileResponse>(req, ct).ContinueWith(t => t.Result?.Status == "SUCCESS");
        }
        public async Task<bool> AddOrderReceiptFile(long receiptId, string pdfInBase64, string externalReceiptNumber, CancellationToken ct = default)
        {
            // The "data:" prefix is always prepended here, even if the string already starts with
            // it.
            var req = CreateRequest("addOrderReceiptFile", new { receipt_id = receiptId, receipt = "data:"+pdfInBase64, external_receipt_number = externalReceiptNumber });
            return await ExecuteWithRetry<AddOrderInvoiceFileResponse>(req, ct).ContinueWith(t => t.Result?.Status == "SUCCESS");
        }

        /// <summary>
        /// Znajduje paragon przypisany do zamówienia — wyjątek przy wywołaniu zwracany jako błąd.
        /// </summary>
        public async Task<BaselinkerReceiptLookup> FindReceiptByOrderId(long orderId, CancellationToken ct = default)
        {
            // Cancellation is checked before and after the call, but the token is not passed to
            // the HTTP request, so an in-flight request runs to completion.
            ct.ThrowIfCancellationRequested();
            var req = CreateRequest("getReceipt", new { order_id = orderId });
            RestResponse<GetReceiptResponse> resp;
            try
            {
                // Goes through the throttle but not the retry loop. Each failure, including a
                // thrown exception, becomes an Error lookup, so the caller can tell "no receipt"
                // from "could not ask".
                resp = await ExecuteRequestThrotled<GetReceiptResponse>(GetClient(), req);
            }
            catch (Exception ex)
            {
                return new BaselinkerReceiptLookup(BaselinkerReceiptLookupStatus.Error, 0, null, null, null, ex.Message);
            }

            if (ShouldLogPayload(GetMethodName(req)))
            {
                _logger?.LogInformation("{Content}", resp?.Content ?? "");
            }

            ct.ThrowIfCancellationRequested();
            // A missing response counts as unsuccessful, and the transport message is used only
            // when the body carries no error message.
            return ClassifyReceiptLookup(resp?.IsSuccessful ?? false, resp?.Data, resp?.ErrorMessage);
        }

        /// <summary>
        /// Klasyfikuje odpowiedź getReceipt. Najpierw HTTP success + TREŚĆ (nie ERROR_BAD_ORDER_ID —
        /// ten kod występuje też przy braku paragonu przy aktualnym zamówieniu).
        /// </summary>
        public static BaselinkerReceiptLookup ClassifyReceiptLookup(bool httpSuccessful, GetReceiptResponse data, string transportError = null)
        {
            // Any transport failure or missing body is an Error. The body's error code and message
            // are kept when present.
            if (!httpSuccessful || data == null)
            {
                return new BaselinkerReceiptLookup(
                    BaselinkerReceiptLookupStatus.Error, 0, null, null,
                    data?.ErrorCode,
                    data?.ErrorMessage ?? transportError);
            }

            if (data.Status == "SUCCESS")
            {
                if (data.ReceiptId <= 0)
                {
                    // Defensywnie: SUCCESS bez identyfikatora — nie nadpisujemy istniejącego B2,
                    // ale nie traktujemy jako „paragon znaleziony”.
                    return new BaselinkerReceiptLookup(BaselinkerReceiptLookupStatus.NotFound, 0, null, null);
                }

                return new BaselinkerReceiptLookup(
                    BaselinkerReceiptLookupStatus.Found,
                    data.ReceiptId,
                    data.ReceiptFullNr,
                    data.ExternalReceiptNumber);
            }

            // An ERROR status is NotFound only for a code in ReceiptNotFoundErrorCodes. For
            // example, ERROR_BAD_RECEIPT gives NotFound, while any other code, or an empty one,
            // falls through to Error.
            if (data.Status == "ERROR"
                && !string.IsNullOrEmpty(data.ErrorCode)
                && ReceiptNotFoundErrorCodes.Contains(data.ErrorCode))
            {
                return new BaselinkerReceiptLookup(BaselinkerReceiptLookupStatus.NotFound, 0, null, null, data.ErrorCode, data.ErrorMessage);
            }

            return new BaselinkerReceiptLookup(
                BaselinkerReceiptLookupStatus.Error,
                0, null, null,
                data.ErrorCode,
                data.ErrorMessage);
        }

        /// <summary>
        /// Znajduje najnowszą fakturę przypisaną do zamówienia — wyjątek przy wywołaniu zwracany jako błąd.
        /// </summary>
        public async Task<BaselinkerInvoiceLookup> FindInvoiceByOrderId(long orderId, CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();
            // Uses the same pattern as FindReceiptByOrderId: a single throttled attempt,
            // exceptions turned into an Error lookup, and cancellation checked on both sides of
            // the call.
            var req = CreateRequest("getInvoices", new { order_id = orderId });
            RestResponse<GetInvoicesResponse> resp;
            try
            {
                resp = await ExecuteRequestThrotled<GetInvoicesResponse>(GetClient(), req);
            }
            catch (Exception ex)
            {
                return new BaselinkerInvoiceLookup(BaselinkerInvoiceLookupStatus.Error, 0, null, null, null, ex.Message);
            }

            if (ShouldLogPayload(GetMethodName(req)))
            {
                _logger?.LogInformation("{Content}", resp?.Content ?? "");
            }

            ct.ThrowIfCancellationRequested();
            return ClassifyInvoiceLookup(resp?.IsSuccessful ?? false, resp?.Data, resp?.ErrorMessage);
        }

        /// <summary>
        /// Any status other than SUCCESS counts as Error here, unlike the receipt classifier, which
        /// has a NotFound error code. A successful response with no usable invoice is NotFound.
        /// </summary>
        public static BaselinkerInvoiceLookup ClassifyInvoiceLookup(bool httpSuccessful, GetInvoicesResponse data, string transportError = null)
        {
            if (!httpSuccessful || data == null || data.Status != "SUCCESS")
            {
                return new BaselinkerInvoiceLookup(
                    BaselinkerInvoiceLookupStatus.Error, 0, null, null,
                    data?.ErrorCode,
                    data?.ErrorMessage ?? transportError);
            }

            // Only normal invoices with a positive id qualify, and the highest id wins. For
            // example, from Normal 10, Correcting 12 and Normal 11, invoice 11 is returned.
            var invoice = data.Invoices?
                .Where(x => x != null && x.Type == InvoiceTypeEnum.Normal && x.InvoiceId > 0)
                .OrderByDescending(x => x.InvoiceId)
                .FirstOrDefault();

            return invoice != null
                ? new BaselinkerInvoiceLookup(BaselinkerInvoiceLookupStatus.Found, invoice.InvoiceId, invoice.Number, invoice.ExternalInvoiceNumber)
                : new BaselinkerInvoiceLookup(BaselinkerInvoiceLookupStatus.NotFound, 0, null, null);
        }

        /// <summary>
        /// Dosyła fakturę PDF do istniejącego dokumentu B3 (stabilny contract: invoice_id + base64 + numer faktury FS).
        /// </summary>
        public async Task<bool> ReplaceOrderInvoiceFile(long invoiceId, string pdfInBase64, string invoiceNumber, CancellationToken ct = default)
        {
            // Missing or non-positive input returns false without a request. Whitespace alone
            // counts as a missing invoice number.
            if (invoiceId <= 0 || string.IsNullOrEmpty(pdfInBase64) || string.IsNullOrWhiteSpace(invoiceNumber)) return false;
            // The "data:" prefix is added only when it is absent, so a string that already has it
            // is not prefixed twice.
            var data = pdfInBase64.StartsWith("data:")
                ? pdfInBase64
                : "data:" + pdfInBase64;
            var req = CreateRequest("addOrderInvoiceFile", new
            {
                invoice_id = invoiceId,
                invoice = data,
                external_invoice_number = invoiceNumber
            });
            var resp = await ExecuteWithRetry<AddOrderInvoiceFileResponse>(req, ct);
            return resp?.Status == "SUCCESS";
        }

        /// <summary>
        /// Ustawia pole w konkretnym zamówieniu
        /// </summary>
        public async Task SetOrderFileCustomExtraFields(long orderId, long extraFieldId, string fileBase64, string fileName, CancellationToken ct = default)
        {
            // The file value always gets a "data:" prefix. A string that already starts with it
            // ends up prefixed twice.
            var extraFields = new Dictionary<long, FileExtraField>()
            {
                { extraFieldId, new FileExtraField{ Title = fileName, File = "data:" + fileBase64 } }
            };
            var req = CreateRequest("setOrderFields", new { order_id = orderId, extra_fields = extraFields });
            _ = await ExecuteWithRetry<BaselinkerStatusOnlyResponse>(req, ct);
        }


        /// <summary>
        /// Ustawia pole w konkretnym zamówieniu
        /// </summary>
        public async Task SetOrderFileCustomExtraFieldsWithoutDataPrefix(long orderId, long extraFieldId, string fileBase64, string fileName, CancellationToken ct = default)
        {
            // Adds the "data:" prefix only when it is missing, so input with or without the prefix
            // is sent the same way.
            if (!fileBase64.StartsWith("data:")) fileBase64 = "data:" + fileBase64;
            
            var extraFields = new Dictionary<long, FileExtraField>()
            {
                { extraFieldId, new FileExtraField{ Title = fileName, File = fileBase64 } }
            };
            var req = CreateRequest("setOrderFields", new { order_id = orderId, extra_fields = extraFields });
            _ = await ExecuteWithRetry<BaselinkerStatusOnlyResponse>(req, ct);
        }

        /// <summary>
        /// Ustawia pole w konkretnym zamówieniu
        /// </summary>
        /// <param name="fieldValue">Value for the field. Cannot be empty</param>
        public async Task SetOrderCustomExtraFields(long orderId, long extraFieldId, string fieldValue, CancellationToken ct = default)
        {
            // A negative field id skips the call silently. Zero is still sent.
            if (extraFieldId < 0) return;
            var extraFields = new Dictionary<long, string>()
            {
                { extraFieldId, fieldValue }
            };
            var req = CreateRequest("setOrderFields", new { order_id = orderId, extra_fields = extraFields });
            _ = await ExecuteWithRetry<BaselinkerStatusOnlyResponse>(req, ct);
        }

        /// <summary>
        /// Ustawia dane produktu
        /// </summary>
        public async Task SetProductQty(long orderId, long productId, int productQty, CancellationToken ct = default)
        {
            var req = CreateRequest("setOrderProductFields", new { order_id = orderId, order_product_id = productId, product_quantity = productQty });
            _ = await ExecuteWithRetry<BaselinkerStatusOnlyResponse>(req, ct);
        }
        /// <summary>
        /// Usuwa pozycję produktową z zamówienia
        /// </summary>
        public async Task DeleteOrderProduct(long orderId, long productId, CancellationToken ct = default)
        {
            var req = CreateRequest("deleteOrderProduct", new { order_id = orderId, order_product_id = productId });
            _ = await ExecuteWithRetry<BaselinkerStatusOnlyResponse>(req, ct);
        }
        public async Task<BaselinkerAddOrderResponse> CreateOrder(BaselinkerAddOrderRequest order, CancellationToken ct = default)
        {
            var req = CreateRequest("addOrder", order);
            // Not retried: a request that timed out may already have created the order.
            return await ExecuteWithRetry<BaselinkerAddOrderResponse>(req, ct, retries: 0);
        }
        /// <summary>
        /// Waits only while the recorded count exceeds the limit, checking every 3 seconds. Entries
        /// older than 60 seconds are pruned only inside this loop, so the list grows until it
        /// passes the limit. For example, with a limit of 60 and 61 calls in the last minute, the
        /// method waits until one of them ages out. It is virtual so a subclass can replace the
        /// pacing.
        /// </summary>
        protected virtual async Task ThrotleRequest()
        {
            while (GetCallsCount() > _callsLimitPerMinute)
            {
                lock (callsLock) calls[callsCounterKey].RemoveAll(x => x < DateTime.Now.AddSeconds(-60));
                if (GetCallsCount() > _callsLimitPerMinute)
                {
                    _logger?.LogInformation($"{_apiName} {baseUrl} Zbyt dużo zapytań do Baselinker. Kolejkuję... {GetCallsCount()}/{_callsLimitPerMinute}");
                    await Task.Delay(3000);
                }
            }
        }

        private int GetCallsCount()
        {
            // The lock keeps the count consistent while other instances with the same key add or
            // prune entries.
            lock (callsLock) return calls[callsCounterKey].Count;
        }

        private void RecordCall(DateTime time)
        {
            lock (callsLock) calls[callsCounterKey].Add(time);
        }

        private bool ShouldLogPayload(string method)
        {
            // Extended logging must be on, and the method must not be one of the bulk inventory
            // calls.
            return _extendedLogs && !PayloadLogSkipMethods.Contains(method);
        }

        private static string GetMethodName(RestRequest req)
        {
            // Reads back the API method name stored by CreateRequest. It returns an empty string
            // if none was stored.
            return req.Parameters.FirstOrDefault(x => x.Name == "method")?.Value?.ToString() ?? "";
        }

        /// <summary>
        /// Every call is a POST carrying two form fields: the API method name, and the parameters
        /// serialized to JSON. A null parameter object becomes {}.
        /// </summary>
        private RestRequest CreateRequest(string method, object parameters = default, Method httpMethod = Method.Post)
        {
            var req = GetRestRequestWithToken(httpMethod);
            
            req.AddParameter("method", method, true);
            // Uses the default serializer options rather than the client's, so anonymous property
            // names such as inventory_id are sent exactly as written and the custom converters are
            // not applied to outgoing data.
            var parametersJson = JsonSerializer.Serialize(parameters ?? new{});
            
            req.AddParameter("parameters", parametersJson, true);
            if (ShouldLogPayload(method))
            {
                _logger?.LogInformation(parametersJson);
            }

            return req;
        }
        /// <summary>
        /// Returns the Data of a SUCCESS response. It returns default when cancelled between
        /// attempts and throws once attempts run out. If two consecutive attempts fail with the
        /// same non-empty BaseLinker error code, it throws at once without using the remaining
        /// retries.
        /// </summary>
        private async Task<T> ExecuteWithRetry<T>(RestRequest req, CancellationToken ct, int retries = 3)
            where T : BaselinkerResponseStatusBase, new()
        {
            var client = GetClient();

            var resp = await ExecuteRequestThrotled<T>(client, req);

            if (ShouldLogPayload(GetMethodName(req)))
                _logger?.LogInformation(resp?.Content ?? "");

            int i = 1;
            var lastBlError = "---";
            while (!resp.IsSuccessful || resp.Data.Status != "SUCCESS")
            {
                // The first failure never matches the placeholder "---". A repeated code such as
                // the same validation error on the second attempt throws here, while a transport
                // failure with no code resets the placeholder and keeps retrying.
                if (lastBlError == resp?.Data?.ErrorCode)
                    throw new Exception($"Błąd w trakcie zapytania do: {req.Parameters.FirstOrDefault(x => x.Name == "method")?.Value ?? ""}| {resp.Data.ErrorCode}: {resp.Data.ErrorMessage}");
                lastBlError = resp?.Data?.ErrorCode ?? "---";
                if (ct.IsCancellationRequested) return default(T);
                // The delay grows linearly with the attempt number. Retries wait 2 s, 4 s and 6 s,
                // and once the retries are used up the loop breaks before announcing another, so
                // there are at most retries + 1 calls in total.
                if (i > retries) break;
                int milisecs = i * 2000;
                _logger?.LogWarning($"Błąd w trakcie zapytania do: {req.Parameters.FirstOrDefault(x => x.Name == "method")?.Value ?? ""}| {resp?.Data?.ErrorCode ?? ""}: {resp?.Data?.ErrorMessage ?? ""}... Powtarzam zapytanie za {milisecs / 1000} sekund");
                await Task.Delay(milisecs);
                resp = await ExecuteRequestThrotled<T>(client, req);
                i++;
            }
            // Reached after the loop breaks with retries used up. With retries set to 0, one
            // failed call goes straight here.
            if (!resp.IsSuccessful || resp.Data.Status != "SUCCESS")
            {
                _logger?.LogError("Api baselinkera jest niedostępne. Spróbuj później...\r\n" + resp?.Content);
                throw new Exception($"Api baselinkera jest niedostępne. Spróbuj później");
            }

            return resp.Data;
        }

        private RestRequest GetRestRequestWithToken(Method method = Method.Post)
        {
            RestRequest rest = new RestRequest()
            {
                Method = method
            };
            // Forces the JSON content type so RestSharp deserializes the body as JSON whatever
            // content type the server returns.
            rest.OnBeforeDeserialization = resp =>
            {
                resp.ContentType = "application/json";
            };
            // The API token travels in the X-BLToken header on every request built here.
            rest.AddHeader("X-BLToken", token);
            return rest;
        }
        /// <summary>
        /// The call is recorded before it is sent, so failed and retried requests count against the
        /// limit too. No cancellation token reaches the HTTP call.
        /// </summary>
        private async Task<RestResponse<T>> ExecuteRequestThrotled<T>(RestClient client, RestRequest request)
        {
            await ThrotleRequest();
            RecordCall(DateTime.Now);
            return await client.ExecuteAsync<T>(request);
        }
        private async Task<RestResponse> ExecuteRequestThrotled(RestClient client, RestRequest request)
        {
            await ThrotleRequest();
            RecordCall(DateTime.Now);
            return await client.ExecuteAsync(request);
        }

        private async void ReportBaselinkerCallCount()
        {
            if (_countRequested)
                return;

            _countRequested = true;
            await Task.Delay(2000);
            _countRequested = false;
            await Task.Delay(100);
            Console.WriteLine($"BL CALL COUNT: {calls.Count}");
        }

        /// <summary>
        /// Disposes the cached client. A later request makes GetClient build a new one, because the
        /// field is reset to null.
        /// </summary>
        public void Dispose()
        {
            _restClient?.Dispose();
            _restClient = null;
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Creates the client lazily and reuses it for every request of this instance. The options
        /// use web defaults (case-insensitive property names) plus the custom converters, and also
        /// accept numbers sent as strings.
        /// </summary>
        private RestClient GetClient(bool forceRefresh = false)
        {
            if (forceRefresh || _restClient == null)
            {
                _restClient = new RestClient(baseUrl);
                _restClient.UseSystemTextJson(new JsonSerializerOptions(JsonSerializerDefaults.Web)
                {
                    // Konwertery dla specjalnych typów Baselinker
                    Converters =
                    {
                        new BoolJsonConverter(),
                        new DecimalJsonConverter(),
                        new CustomExtraFieldConverter()
                    },
                    
                    NumberHandling = JsonNumberHandling.AllowReadingFromString
                });
            }
            return _restClient;
        }
    }
}
