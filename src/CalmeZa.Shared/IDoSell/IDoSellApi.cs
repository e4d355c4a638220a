/*
 * Wraps the IdoSell admin API for product search, product creation, stock updates and parcel label
 * creation. Each public method builds a RestRequest that carries the API key, then sends it
 * through CallApi. CallApi retries failed attempts, and each attempt passes through
 * ExecuteRequestThrotled and ThrotleRequest. Call timestamps are kept in a static dictionary keyed
 * by base URL plus API name, so instances with the same URL and name share one per-minute budget.
 * Writes are split into batches of 100 products with their results merged, and reads page through
 * 100 products at a time until a page comes back short.
 */
using CalmeZa.Shared.Converters;
using CalmeZa.Shared.IDoSell.Models;
using Microsoft.Extensions.Logging;
using RestSharp;
using RestSharp.Serializers.Json;
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalmeZa.Shared.IDoSell
{
	public class IDoSellApi
	{
		bool _extendedLogs = false;
		string baseUrl = "";
		string token = "";
		string _apiName = "";
		private readonly ILogger<IDoSellApi> _logger;
		private RestClient _restClient;
		bool _countRequested;
		/// <summary>
		/// Key into the shared calls dictionary; GetCallsCount indexes it directly, so the entry
		/// created in SetInternalApiDetails must exist before any request.
		/// </summary>
		string callsCounterKey = "";
		/// <summary>
		/// Number of calls allowed in a rolling 60-second window, checked by ThrotleRequest.
		/// </summary>
		int _callsLimitPerMinute = 50;
		/// <summary>
		/// Tworzy klienta API IdoSell
		/// </summary>
		public IDoSellApi(ILogger<IDoSellApi> logger, string tokenApi, int callsPerMinute, string apiName, bool extendedLogs = false, string _baseUrl = "")
		{
			_logger = logger;
			SetInternalApiDetails(tokenApi, callsPerMinute, apiName, _baseUrl, extendedLogs);
		}


		/// <summary>
		/// Leaves token, base URL and counter key unset, so SetApiDetails has to run before any API
		/// call.
		/// </summary>
		public IDoSellApi(ILogger<IDoSellApi> logger)
		{
			_logger = logger;
		}

		private void SetInternalApiDetails(string tokenApi, int callsPerMinute, string apiName, string _baseUrl = "", bool extendedLogs = false)
		{
			token = tokenApi;
			_callsLimitPerMinute = callsPerMinute;
			_apiName = apiName;
			_extendedLogs = extendedLogs;

			// Makes the suffix join with a slash; for example, a base of "x" becomes
			// "x/api/admin/v7".
			if (!_baseUrl.EndsWith("/"))
			{
				_baseUrl += "/";
			}
			baseUrl = _baseUrl + "api/admin/v7";
			// Two instances with the same URL but different apiName values throttle independently;
			// an empty apiName leaves the key as the bare URL.
			callsCounterKey = baseUrl;
			if (!string.IsNullOrEmpty(apiName))
				callsCounterKey += "|" + apiName;
			// The list is created only once per key, so reconfiguring to a key already in use
			// keeps that key's recent call history.
			lock (calls)
				if (!calls.ContainsKey(callsCounterKey))
					calls[callsCounterKey] = new List<DateTime>();
		}


		/// <summary>
		/// Drops timestamps older than 60 seconds and returns how many remain; returns 0 when no
		/// list exists for the key.
		/// </summary>
		public int GetCurrentApiUsage()
		{
			lock (calls)
			{
				if (!calls.ContainsKey(callsCounterKey))
					return 0;

				calls[callsCounterKey].RemoveAll(x => x < DateTime.Now.AddSeconds(-60));
				if (!calls.ContainsKey(callsCounterKey))
					return -1;
				return calls[callsCounterKey].Count;
			}
		}
		public void SetApiDetails(string tokenApi, int callsPerMinute, string apiName, string _baseUrl, bool extendedLogs = false)
		{
			SetInternalApiDetails(tokenApi, callsPerMinute, apiName, _baseUrl, extendedLogs);
			// GetClient caches the RestClient, so it is rebuilt here for a changed base URL to
			// take effect.
			GetClient(true); // RECREATE CLIENT - JUST IN CASE
		}


		/// <summary>
		/// Pages from 0 at 100 per page and stops at the first page holding fewer than 100; for
		/// example, 250 products take three requests returning 100, 100 and 50.
		/// </summary>
		public async Task<List<IDoSellGetProductsPutResult>> GetAllProductsBulk(CancellationToken ct = default)
		{
			List<IDoSellGetProductsPutResult> ret = new List<IDoSellGetProductsPutResult>();
			int page = 0;
			int limit = 100;
			IDoSellProductsGetResponse batch;
			do
			{
				batch = await GetProductQuantities(page, limit, default);
				ret.AddRange(batch.Results);
				page++;
			} while (batch.Results.Count == limit);

			return ret;
		}


		public Task<IDoSellCreateSmilePackageResponse> CreateSmilePackage(IDoSellPackageSize size, long orderId, CancellationToken ct = default)
		{
			// The size goes into the parcel gauge value through its ToString() and orderId becomes
			// the event id; doubled braces are literal braces in the interpolated string.
			var jsonData = @$"{{
  ""params"": {{
    ""eventId"": {orderId},
    ""eventType"": ""order"",
    ""parcelParameters"": [
      {{
        ""id"": ""defaultParcelGauge"",
        ""value"": ""{size}""
      }}
    ]
  }}
}}";
			var request = GetRestRequestWithToken(Method.Post);
			request.AddStringBody(jsonData, "application/json");
			request.Resource = $"packages/labels";
			return CallApi<IDoSellCreateSmilePackageResponse>(request, ct);
		}

		public Task<IDoSellProductsGetResponse> GetProductQuantities(int page = 0, int limit = 100, CancellationToken ct = default)
		{
			// The requested return elements match the fields of IDoSellGetProductsPutResult:
			// sizes, quantities, parameters and both price fields.
			var jsonData = @$"{{
  ""params"": {{
    ""returnElements"": [
      ""sizes_attributes"",
      ""quantities"",
      ""parameters"",
      ""minimal_price"",
      ""automatic_calculation_price""
    ],
    ""resultsPage"": {page},
    ""resultsLimit"": {limit}
  }}
}}";
			var request = GetRestRequestWithToken(Method.Post);
			request.AddStringBody(jsonData, "application/json");
			request.Resource = $"products/products/search";
			return CallApi<IDoSellProductsGetResponse>(request, ct);
		}

		public async Task<IDoSellUpdateStockResponse> CreateProducts(IDoSellCreateProductRequest createRequest, bool simulateAdding = false, CancellationToken ct = default)
		{
			IDoSellUpdateStockResponse ret = new IDoSellUpdateStockResponse();
			ret.Results = new Results()
			{
				ProductsResults = new List<ProductsResult>()
			};

			// Sends at most 100 products per PUT; for example, 230 products go out as 100, 100 and
			// 30, and each batch's ProductsResults are appended in order.
			foreach (var batch in createRequest.Params.Products.Chunk(100))
			{
				var batchingRequest = new IDoSellCreateProductRequest();
				batchingRequest.Params = new IDoSellCreateProductRequestParams();
				batchingRequest.Params.Products = batch.ToList();
				// Null options mean serializer defaults, so names come from the JsonPropertyName
				// attributes, not from the client's Web options.
				var jsonData = JsonSerializer.Serialize(batchingRequest, (JsonSerializerOptions?)null);
				_logger.LogInformation("IDOSELL JSON: " + jsonData);
				// With simulateAdding set, batches are only serialized and logged and the returned
				// result list stays empty.
				if (!simulateAdding)
				{
					var request = GetRestRequestWithToken(Method.Put);
					request.Resource = $"products/products";

					request.AddStringBody(jsonData, "application/json");

					var result = await CallApi<IDoSellUpdateStockResponse>(request, ct);
					ret.Results.ProductsResults.AddRange(result.Results.ProductsResults);
				}
			}
			return ret;
		}

		public async Task<IDoSellUpdateStockResponse> UpdateProductsStock(IDoSellUpdateStockRequest updateRequest, CancellationToken ct = default)
		{
			IDoSellUpdateStockResponse ret = new IDoSellUpdateStockResponse();
			ret.Results = new Results()
			{
				ProductsResults = new List<ProductsResult>()
			};

			foreach (var batch in updateRequest.Params.Products.Chunk(100))
			{
				var batchingRequest = new IDoSellUpdateStockRequest();
				batchingRequest.Params = new IDoSellUpdateStockRequestParams();
				// Every batch carries the same Settings object as the incoming request.
				batchingRequest.Params.Settings = updateRequest.Params.Settings;
				batchingRequest.Params.Products = batch.ToList();
				var jsonData = JsonSerializer.Serialize(batchingRequest, (JsonSerializerOptions?)null);
				var request = GetRestRequestWithToken(Method.Put);
				request.Resource = $"products/products";

				request.AddStringBody(jsonData, "application/json");

				var result = await CallApi<IDoSellUpdateStockResponse>(request, ct);
				ret.Results.ProductsResults.AddRange(result.Results.ProductsResults);
			}
			return ret;
		}


		private async Task CallApi(RestRequest req, CancellationToken ct = default)
		{
			var client = GetClient();
			RestResponse? res = await ExecuteRequestThrotled(client, req);
			int tries = 1;
			if (_extendedLogs)
				_logger?.LogInformation(res?.Content ?? "");

			// After the first failure it waits 2, 4, 6 and then 8 seconds between attempts, so at
			// most five requests are sent; after the fifth failure the loop breaks without waiting
			// and falls through to the exception. The token is checked only between attempts.
			while (!res.IsSuccessful)
			{
				if (ct.IsCancellationRequested)
					return;
				var delay = tries * 2000;
				_logger?.LogWarning($"Błąd api idosell... Powtarzam zapytanie za {delay / 1000} sekund");
				if (tries > 4) break;
				await Task.Delay(delay);
				res = await ExecuteRequestThrotled(client, req);
				tries++;
			}
			if (!res.IsSuccessful)
			{
				_logger?.LogError(res?.Content ?? "");
				_logger?.LogError($"Api idosell jest niedostępne {req.Method} /{req.Resource}.Spróbuj później...\r\n{res?.Content ?? ""}");
				throw new Exception($"Api idosell jest niedostępne {req.Method} /{req.Resource}.Spróbuj później");
			}
		}
		private async Task<T?> CallApi<T>(RestRequest req, CancellationToken ct = default) where T : new()
		{
			var client = GetClient();
			RestResponse<T>? res = await ExecuteRequestThrotled<T>(client, req);
			int tries = 1;
			if (_extendedLogs)
				_logger?.LogInformation(res?.Content ?? "");
			while (!res.IsSuccessful)
			{
				// A 404 is not retried and yields a new empty T instead of an exception, which is
				// why T needs a parameterless constructor.
				if (res.StatusCode == HttpStatusCode.NotFound)
					return new T();
				// Cancellation returns default (null for reference types) rather than throwing.
				if (ct.IsCancellationRequested)
					return default;
				var delay = tries * 2000;
				_logger?.LogWarning($"Błąd api idosell... Powtarzam zapytanie za {delay / 1000} sekund");
				if (tries > 4) break;
				await Task.Delay(delay);
				res = await ExecuteRequestThrotled<T>(client, req);
				tries++;
			}
			if (!res.IsSuccessful)
			{
				_logger?.LogError(res?.Content ?? "");
				_logger?.LogError($"Api idosell jest niedostępne {req.Method} /{req.Resource}. Spróbuj później...\r\n{res?.Content ?? ""}");
				throw new Exception($"Api idosell jest niedostępne {req.Method} /{req.Resource}.Spróbuj później");
			}
			// Data is deserialized with the System.Text.Json settings configured in GetClient.
			return res.Data;
		}
		/// <summary>
		/// Waits in 3-second steps while more than _callsLimitPerMinute calls fall in the last 60
		/// seconds, pruning old entries on each round; with a limit of 50, a request is held once
		/// 51 recent calls are recorded.
		/// </summary>
		private async Task ThrotleRequest()
		{
			while (GetCallsCount() > _callsLimitPerMinute)
			{
				lock (calls) calls[callsCounterKey].RemoveAll(x => x < DateTime.Now.AddSeconds(-60));
				if (GetCallsCount() > _callsLimitPerMinute)
				{
					_logger?.LogInformation($"{_apiName} Zbyt dużo zapytań do idosell {GetCallsCount()}/{_callsLimitPerMinute}");
					await Task.Delay(3000);
				}
			}
		}
		private RestRequest GetRestRequestWithToken(Method method = Method.Post)
		{
			var request = new RestRequest
			{
				Method = method,
				OnBeforeDeserialization = resp =>
				{
					new RestResponse { ContentType = "application/json" };
				}
			};
			// Each request sends the token in the X-API-KEY header.
			request.AddHeader("X-API-KEY", $"{token}");
			return request;
		}

		/// <summary>
		/// Static so call timestamps are shared by all instances in the process; every access locks
		/// the dictionary.
		/// </summary>
		private static Dictionary<string, List<DateTime>> calls = new();
		private int GetCallsCount()
		{
			lock (calls) return calls[callsCounterKey].Count;
		}
		/// <summary>
		/// The timestamp is recorded before sending, so failed attempts and retries also count
		/// against the limit.
		/// </summary>
		private async Task<RestResponse<T>> ExecuteRequestThrotled<T>(RestClient client, RestRequest request)
		{
			await ThrotleRequest();
			lock (calls) calls[callsCounterKey].Add(DateTime.Now);
			return await client.ExecuteAsync<T>(request);
		}
		private async Task<RestResponse> ExecuteRequestThrotled(RestClient client, RestRequest request)
		{
			await ThrotleRequest();
			lock (calls) calls[callsCounterKey].Add(DateTime.Now);
			return await client.ExecuteAsync(request);
		}
		/// <summary>
		/// Built once and reused. Web defaults give camelCase, case-insensitive property names, and
		/// AllowReadingFromString accepts numbers sent as JSON strings.
		/// </summary>
		private RestClient GetClient(bool forceRefresh = false)
		{
			if (forceRefresh || _restClient == null)
			{
				_restClient = new RestClient(baseUrl);
				_restClient.UseSystemTextJson(new JsonSerializerOptions(JsonSerializerDefaults.Web)
				{
					Converters = { new BoolJsonConverter(), new DecimalJsonConverter(), new CustomExtraFieldConverter() },
					NumberHandling = JsonNumberHandling.AllowReadingFromString
				});
			}
			return _restClient;
		}
	}
}
