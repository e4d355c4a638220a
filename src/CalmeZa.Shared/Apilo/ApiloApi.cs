/*
 * Wraps the Apilo REST API for reading orders and obtaining OAuth tokens. SetApiDetails must run
 * before any order call: it stores the base URL and access token, creates the shared call-counter
 * entry, and builds the cached RestClient. Order methods build a request with
 * GetRestRequestWithToken and pass it to CallApi, which throttles each attempt through a static
 * per-key timestamp list and retries failures with growing delays. Authorize and RefreshToken
 * exchange credentials for tokens over a separate HttpClient and leave the client state untouched.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using CalmeZa.Shared.Converters;
using Microsoft.Extensions.Logging;
using RestSharp;
using RestSharp.Authenticators;
using RestSharp.Authenticators.OAuth2;
using RestSharp.Serializers.Json;

namespace CalmeZa.Shared.Apilo;

public class ApiloApi
{
	/// <summary>
	/// Holds the URL and access token set by SetApiDetails; it is null until then, and GetClient
	/// dereferences it.
	/// </summary>
	private ApiloOauthToken? _apiloToken;
	private RestClient? _restClient;
	private bool _extendedLogs = false;
	private readonly ILogger<ApiloApi>? _logger;
	private bool _countRequested = false;
	/// <summary>
	/// Compared against the shared timestamp list; the default of 100 applies only until
	/// SetApiDetails replaces it.
	/// </summary>
	private int _callsLimitPerMinute = 100;
    /// <summary>
    /// Fixed key, so every instance records into the same list in the static calls dictionary and
    /// all instances are throttled together.
    /// </summary>
    private string callsCounterKey = "apilo";
    /// <summary>
    /// Static and guarded by a lock on itself: timestamps of recent calls per counter key, read and
    /// pruned by ThrotleRequest.
    /// </summary>
    static Dictionary<string, List<DateTime>> calls = new Dictionary<string, List<DateTime>>();
    public ApiloApi(ILogger<ApiloApi> logger)
	{
		_logger = logger;
	}

	/// <summary>
	/// Rebuilding the client here puts a new token and URL into use, because GetClient otherwise
	/// returns the cached client.
	/// </summary>
	public void SetApiDetails(string tokenApi, int callsPerMinute, string apiName, string _baseUrl, bool extendedLogs = false)
	{
		_apiloToken = new ApiloOauthToken();
		_apiloToken.ApiUrl = _baseUrl;
		_apiloToken.AccessToken = tokenApi;

		_callsLimitPerMinute = callsPerMinute;
		
		_extendedLogs = extendedLogs;
        // Creating the entry under the lock means ThrotleRequest can index calls[callsCounterKey]
        // without hitting a missing key.
        lock (calls)
        {
            if (!calls.ContainsKey(callsCounterKey))
            {
                calls[callsCounterKey] = new List<DateTime>();
            }
        }
        GetClient(true);
	}

    /// <summary>
    /// Pages by offset until a page is shorter than the limit; for example, 1100 orders come back
    /// as 512, 512 and 76, so three requests are made, while exactly 1024 orders take a third
    /// request that returns an empty page.
    /// </summary>
    public async Task<List<ApiloOrder>> GetAllOrdersBulk(DateTime createdAfter = new DateTime(), CancellationToken ct = default)
    {
        var ret = new List<ApiloOrder>();
        
        int offset = 0;
        int limit = 512;
        ApiloSimpleOrdersList? x;
        do
        {
            x = await GetOrdersBulk(offset,limit,createdAfter);
            // x is null when CallApi returns default after cancellation, so the loop stops with
            // whatever was collected.
            if (x?.Orders == null) break;
            ret.AddRange(x.Orders);
            offset += limit;
        } while (x.Orders.Count == limit);

        return ret;
    }

    public Task<ApiloSimpleOrdersList> GetOrdersBulk(int offset = 0, int limit = 512, DateTime createdAfter = new DateTime(),
        CancellationToken ct = default)
    {
        var req = this.GetRestRequestWithToken(Method.Get);
        // With the default createdAfter, the date is sent as 0001-01-01T00:00:00.
        req.Resource = $"rest/api/orders/?offset={offset}&limit={limit}&createdAfter={createdAfter:yyyy-MM-ddTHH:mm:ss}";

        return this.CallApi<ApiloSimpleOrdersList>(req, ct);
    }

    public Task<ApiloOrder> GetOrderById(string orderId,CancellationToken ct = default)
    {
        var req = this.GetRestRequestWithToken(Method.Get);
        req.Resource = $"rest/api/orders/{orderId}/";

        return this.CallApi<ApiloOrder>(req, ct);
    }
    
	/// <summary>
	/// Sends the authorization code with a Basic header built from clientId:clientSecret and reads
	/// the token JSON with a lenient date converter; a non-success status throws from
	/// EnsureSuccessStatusCode.
	/// </summary>
	public async Task<ApiloOauthToken?> Authorize(string apiUrl, string clientId, string clientSecret, string authCode)
	{
		var client = new HttpClient();
		client.BaseAddress = new Uri(apiUrl);
		var request = new HttpRequestMessage(HttpMethod.Post, "rest/auth/token/");
		request.Headers.Add("Accept", "application/json");
		var up = Convert.ToBase64String(Encoding.ASCII.GetBytes(clientId + ":" + clientSecret));
		request.Headers.Add("Authorization", "Basic  " + up);
		var content = new StringContent("{\"grantType\": \"authorization_code\", \"token\": \"" + authCode + "\"}", null, "application/json");
		request.Content = content;
        
		var response = await client.SendAsync(request);
        response.EnsureSuccessStatusCode();
        var options = new JsonSerializerOptions {Converters = { new DateTimeConverterUsingDateTimeParse() }};
        var r = await response.Content.ReadFromJsonAsync<ApiloOauthToken>(options);
        if (r == null) throw new Exception("Nie można uzyskać tokenu apilo!");
		// Storing the credentials and URL on the token lets RefreshToken later build its Basic
		// header and base address from it.
		r.ClientSecret = clientSecret;
		r.ClientId = clientId;
		r.ApiUrl = apiUrl;

		return r;
	}

	/// <summary>
	/// The returned token carries only what the server sent; unlike in Authorize, ClientId,
	/// ClientSecret and ApiUrl are not copied onto it.
	/// </summary>
	public async Task<ApiloOauthToken?> RefreshToken(ApiloOauthToken token)
	{
		var client = new HttpClient();
		client.BaseAddress = new Uri(token.ApiUrl);
		var request = new HttpRequestMessage(HttpMethod.Post, "rest/auth/token/");
		request.Headers.Add("Accept", "application/json");
		var up = Convert.ToBase64String(Encoding.ASCII.GetBytes($"{token.ClientId}:{token.ClientSecret}"));
		request.Headers.Add("Authorization", "Basic  " + up);
		var content = new StringContent("{\"grantType\": \"refresh_token\", \"token\": \"" + token.RefreshToken + "\"}", null, "application/json");
		request.Content = content;
		var response = await client.SendAsync(request);
		response.EnsureSuccessStatusCode();
		var options = new JsonSerializerOptions {Converters = { new DateTimeConverterUsingDateTimeParse() }};
		var r = await response.Content.ReadFromJsonAsync<ApiloOauthToken>(options);
		if (r == null) throw new Exception("Nie można uzyskać tokenu apilo!");
		
		return r;
	}
    /// <summary>
    /// A failed call is retried after 2, 4, 6 and 8 seconds, so there are five attempts at most;
    /// when tries reaches 5, the loop logs once more and breaks, and the exception below is thrown.
    /// </summary>
    private async Task CallApi(RestRequest req, CancellationToken ct = default)
    {
	    var client = GetClient();
	    var resp = await ExecuteRequestThrotled(client, req);
	    var tries = 1;

	    if ( _extendedLogs )_logger?.LogInformation( resp?.Content ?? "");
        while (!resp.IsSuccessful)
        {
	        // Cancellation ends the method quietly without throwing, even though the last response
	        // failed.
	        if (ct.IsCancellationRequested) return;
	        var delay = tries * 2000;
	        _logger?.LogWarning($"Błąd api Apilo... Powtarzam zapytanie za {delay / 1000} sekund");
	        if (tries > 4) break;
	        await Task.Delay(delay);
	        resp = await ExecuteRequestThrotled(client, req);
            tries++;
        }

	    if (!resp.IsSuccessful)
	    {
		    _logger?.LogError( resp?.Content ?? "");
		    _logger?.LogError($"Api Apilo jest niedostępne {req.Method} /{req.Resource}.Spróbuj później...\r\n{resp?.Content ?? ""}");
		    throw new Exception($"Api Apilo jest niedostępne {req.Method} /{req.Resource}.Spróbuj później");
	    }

    }    
    private async Task<T?> CallApi<T>(RestRequest req, CancellationToken ct = default) where T : new()
    {
	    var client = GetClient();
	    var resp = await ExecuteRequestThrotled<T>(client, req);
	    var tries = 1;
	    if ( _extendedLogs )_logger?.LogInformation( resp?.Content ?? "");
        while (!resp.IsSuccessful)
        {
	        // A 404 is treated as an empty result and yields new T() instead of retrying or
	        // throwing.
	        if (resp.StatusCode == HttpStatusCode.NotFound) // zwrotka 404 oznacza że nie ma tego czego oczekujemy.
	        {
		        return new T();	        
	        }
	        // Returns null, which GetAllOrdersBulk checks through x?.Orders.
	        if (ct.IsCancellationRequested) return default;
	        var delay = tries * 2000;
	        _logger?.LogWarning($"Błąd api Apilo... Powtarzam zapytanie za {delay / 1000} sekund");
	        if (tries > 4) break;
	        await Task.Delay(delay);
	        resp = await ExecuteRequestThrotled<T>(client, req);
            tries++;
        }

	    if (!resp.IsSuccessful)
	    {
		    _logger?.LogError( resp?.Content ?? "");
		    _logger?.LogError($"Api Apilo jest niedostępne {req.Method} /{req.Resource}. Spróbuj później...\r\n{resp?.Content ?? ""}");
		    throw new Exception($"Api Apilo jest niedostępne {req.Method} /{req.Resource}.Spróbuj później");
	    }
	    return resp.Data;
    }    
    
    #region Send Request

    private async Task ThrotleRequest()
    {
	    // Waits while more than the limit of calls falls within the last 60 seconds, pruning older
	    // entries each round and rechecking every 3 seconds; the call is then recorded.
	    while (true)
	    {   
		    lock (calls)
		    {
			    //stare  usuwamy z listy
			    calls[callsCounterKey].RemoveAll(x => x < DateTime.Now.AddSeconds(-60));
			    // For example, with a limit of 100 and 100 timestamps in the window, 100 <= 100
			    // lets the call through, and the window then holds 101.
			    if (calls[callsCounterKey].Count <= _callsLimitPerMinute)
			    {
				    calls[callsCounterKey].Add(DateTime.Now);
				    return;
			    }
			    //Jak nadal przekraczamy limit to w celu spowolnienia całej aplikacji  ( w sumie nie powinno to mieć znaczenia bo wyścig  z 
			    // Api Apilo jest wyścigiem między wątkami)
			    _logger?.LogInformation($"Zbyt dużo zapytań do Apilo {calls[callsCounterKey].Count}/{_callsLimitPerMinute}");
		    }
		    // The wait happens outside the lock, since C# does not allow await inside a lock
		    // statement; other callers can prune or record entries in the meantime.
		    await Task.Delay(3000);	    
	    }
    }

    private RestRequest GetRestRequestWithToken(Method method = Method.Post)
    {
	    var req = new RestRequest {Method = method};
	    // Forcing the content type lets RestSharp deserialize the body as JSON whatever type the
	    // server declares.
	    req.OnBeforeDeserialization = resp =>
	    {
		    resp.ContentType = "application/json";
	    };

	    // No token is added here; the Bearer header comes from the client's Authenticator set in
	    // GetClient.
	    req.AddHeader("Accept", "application/json");

	    return req;
    }

    /// <summary>
    /// Every attempt, including each retry, passes the throttle and is counted against the limit.
    /// </summary>
    private async Task<RestResponse<T>> ExecuteRequestThrotled<T>(RestClient client, RestRequest request)
    {
	    await ThrotleRequest();
	    return await client.ExecuteAsync<T>(request);
    }
    private async Task<RestResponse> ExecuteRequestThrotled(RestClient client, RestRequest request)
    {
	    await ThrotleRequest();
	    return await client.ExecuteAsync(request);
    }
    #endregion

    /// <summary>
	/// Tworzy klienta REST Apilo
	/// </summary>
	/// <param name="forceRefresh">Czy utworzyć klienta od nowa</param>
	private RestClient GetClient(bool forceRefresh = false)
	{
		// A client is reused across calls unless forceRefresh is set, so a token change takes
		// effect only through SetApiDetails.
		if (forceRefresh || _restClient == null)
		{
			_restClient = new RestClient(_apiloToken.ApiUrl);
			_restClient.UseSystemTextJson(new JsonSerializerOptions(JsonSerializerDefaults.Web)
			{
				NumberHandling = JsonNumberHandling.AllowReadingFromString,
				Converters = { new BoolJsonConverter(), new DateTimeConverterUsingDateTimeParse(), new DecimalJsonConverter(), new CustomExtraFieldConverter(), new IntegerJsonConverter(), new ForgivingStringConverter()}
			});

			_restClient.Authenticator = new OAuth2AuthorizationRequestHeaderAuthenticator(_apiloToken.AccessToken, "Bearer");

		}

		return _restClient;
	}


}
