/*
 * Sends REST calls to one Apilo account. The account URL and tokens come from the connection
 * store, and expired or soon-expiring access tokens are refreshed first. The public verbs all go
 * through SendAsync. It gets a token from GetAccessTokenAsync, and on each attempt it waits in
 * ThrottleAsync before sending. After a 401 it refreshes once and retries. After a 403, a 429 or a
 * 5xx it retries up to three more times. Token requests, whoami checks and normal calls all share
 * one request spacing (_nextRequestAt). Refreshes are serialized by _tokenLock, so concurrent
 * callers reuse one new token instead of each refreshing.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace CalmeZa.Shared.Apilo
{
    // Blokuje token i limit, czeka 1 s po błędzie Apilo.
    public class ApiloClient
    {
        /// <summary>
        /// Name of the IHttpClientFactory client that every request in this class is sent through.
        /// </summary>
        public const string HttpClientName = "Apilo";
        private const string NotConnectedMessage =
            "Program nie jest połączony z Apilo. Kliknij „Połącz z Apilo” w ustawieniach.";
        private const string ReconnectMessage =
            "Połączenie z Apilo wygasło. Załóż nowy kod autoryzacji w Apilo i kliknij „Połącz z Apilo”.";
        /// <summary>
        /// An access token that expires within this window is refreshed ahead of time (see
        /// NeedsRefresh).
        /// </summary>
        private static readonly TimeSpan RefreshBefore = TimeSpan.FromDays(3);
        /// <summary>
        /// After an early refresh fails while the old token still works, the next early attempt is
        /// pushed back by this much.
        /// </summary>
        private static readonly TimeSpan EarlyRefreshRetry = TimeSpan.FromHours(1);
        private readonly IHttpClientFactory _http;
        private readonly IApiloConnectionStore _store;
        private readonly TimeProvider _time;
        /// <summary>
        /// Serializes token refreshes so that only one caller at a time reads, refreshes and saves
        /// the stored connection.
        /// </summary>
        private readonly SemaphoreSlim _tokenLock = new(1, 1);
        /// <summary>
        /// Held during the whole wait in ThrottleAsync, so concurrent callers queue one behind
        /// another.
        /// </summary>
        private readonly SemaphoreSlim _throttleLock = new(1, 1);
        /// <summary>
        /// Earliest time the next request may go out; it starts at the default value, so the first
        /// call never waits.
        /// </summary>
        private DateTimeOffset _nextRequestAt;
        /// <summary>
        /// Starts at the default value, so early refresh is allowed right away until a failure
        /// pushes it forward.
        /// </summary>
        private DateTimeOffset _nextEarlyRefreshAt;

        /// <summary>
        /// Minimum gap between any two requests; the default of 1 s means 60 calls per minute.
        /// </summary>
        public TimeSpan MinInterval { get; set; } = TimeSpan.FromSeconds(1);
        public TimeSpan RetryDelay { get; set; } = TimeSpan.FromSeconds(1);

        public ApiloClient(IHttpClientFactory http, IApiloConnectionStore store, TimeProvider time)
        {
            _http = http;
            _store = store;
            _time = time;
        }

        /// <summary>
        /// The limit is clamped to 1..150 calls per minute. For example, 120 gives 0.5 s; 0 or a
        /// negative value becomes 1, which gives one minute; 1000 becomes 150, which gives 0.4 s.
        /// </summary>
        public void SetLimit(int callsPerMinute)
        {
            MinInterval = TimeSpan.FromMinutes(1.0 / Math.Clamp(callsPerMinute, 1, 150));
        }

        /// <summary>
        /// Paths are relative to "rest/" under the stored account URL; non-error statuses such as
        /// 404 come back in the response and are not thrown.
        /// </summary>
        public Task<ApiloResponse> GetAsync(string path, CancellationToken ct = default)
            => SendAsync(HttpMethod.Get, path, null, ct);

        /// <summary>
        /// The body is passed as a factory, so each retry attempt serializes it into new content.
        /// </summary>
        public Task<ApiloResponse> PostAsync(string path, object body, CancellationToken ct = default)
            => SendAsync(HttpMethod.Post, path, () => JsonContent(body), ct);

        public Task<ApiloResponse> PutAsync(string path, object body, CancellationToken ct = default)
            => SendAsync(HttpMethod.Put, path, () => JsonContent(body), ct);

        public Task<ApiloResponse> DeleteAsync(string path, CancellationToken ct = default)
            => SendAsync(HttpMethod.Delete, path, null, ct);

        /// <summary>
        /// Posts the raw bytes to rest/media/ as an attachment with the given file name; the array
        /// is wrapped again on every attempt.
        /// </summary>
        public Task<ApiloResponse> UploadPdfAsync(byte[] pdf, string fileName, CancellationToken ct = default) =>
            SendAsync(HttpMethod.Post, "media/", () => new ByteArrayContent(pdf)
            {
                Headers =
                {
                    ContentType = new MediaTypeHeaderValue("application/octet-stream"),
                    ContentDisposition = new ContentDispositionHeaderValue("attachment")
                    {
                        FileName = fileName
                    }
                }
            }, ct);

        /// <summary>
        /// Does not write to the store; the caller gets the new tokens and expiries filled into the
        /// returned data and must save it. Rejected credentials raise
        /// ApiloReconnectRequiredException.
        /// </summary>
        public async Task<ApiloConnectionData> ExchangeCodeAsync(
            string accountUrl, string clientId, string clientSecret, string code,
            CancellationToken ct = default)
        {
            var data = new ApiloConnectionData
            {
                AccountUrl = accountUrl,
                ClientId = clientId,
                ClientSecret = clientSecret
            };
            await RequestTokensAsync(data, "authorization_code", code, ct).ConfigureAwait(false);
            return data;
        }

        /// <summary>
        /// Checks the connection with the given data, not the stored data, and makes one throttled
        /// attempt with no refresh or retry. A 401 or 403 becomes ApiloPermissionException, and any
        /// other failed status becomes ApiloException.
        /// </summary>
        public async Task<ApiloWhoAmI> CheckConnectionAsync(
            ApiloConnectionData data, CancellationToken ct = default)
        {
            await ThrottleAsync(ct).ConfigureAwait(false);
            using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(new Uri(data.AccountUrl), "rest/api/whoami/"));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", data.AccessToken);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            var client = _http.CreateClient(HttpClientName);
            HttpResponseMessage sent;
            // Network errors, and timeouts (a TaskCanceledException while the caller has not
            // cancelled), become ApiloTransportException; a real cancellation by the caller
            // propagates as is.
            try
            {
                sent = await client.SendAsync(request, ct).ConfigureAwait(false);
            }
            catch (Exception error) when ((error is HttpRequestException or TaskCanceledException)
                && !ct.IsCancellationRequested)
            {
                throw new ApiloTransportException();
            }
            using var response = sent;
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                throw new ApiloPermissionException((int) response.StatusCode);
            }
            if (!response.IsSuccessStatusCode)
            {
                throw new ApiloException($"Apilo nie potwierdziło połączenia (kod {(int) response.StatusCode}).");
            }
            var json = new ApiloResponse(response.StatusCode,
                await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false)).Json();
            // The whoami body may wrap its fields in a "content" object or not. For
            // {"content":{"name":"a"}} the inner object is read.
            var content = json.ValueKind == JsonValueKind.Object &&
                json.TryGetProperty("content", out var nested)
                ? nested
                : json;
            string? name = null;
            DateTimeOffset? validTo = null;
            // Missing or non-string fields leave name or validTo null, and a validTo that cannot
            // be parsed also gives null.
            if (content.ValueKind == JsonValueKind.Object)
            {
                if (content.TryGetProperty("name", out var nameElement)
                    && nameElement.ValueKind == JsonValueKind.String)
                {
                    name = nameElement.GetString();
                }
                if (content.TryGetProperty("validTo", out var validElement)
                    && validElement.ValueKind == JsonValueKind.String)
                {
                    validTo = ApiloDates.TryParse(validElement.GetString());
                }
            }
            return new ApiloWhoAmI(name, validTo);
        }

        private static HttpContent JsonContent(object body) => new StringContent(
            JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

        private async Task<ApiloResponse> SendAsync(
            HttpMethod method, string path, Func<HttpContent>? content, CancellationToken ct)
        {
            // With no stored connection this fails before any request. A relative path like this
            // replaces the base URL's last path segment unless the base ends with '/'.
            var uri = new Uri(new Uri(_store.Load()?.AccountUrl ?? throw new ApiloException(NotConnectedMessage)), "rest/" + path);
            string? access;
            try
            {
                // A reconnect-required error found here is rethrown as a plain ApiloException that
                // keeps the same message.
                access = await GetAccessTokenAsync(ct).ConfigureAwait(false);
            }
            catch (ApiloReconnectRequiredException error)
            {
                throw new ApiloException(error.Message);
            }

            for (var attempt = 1; ; attempt++)
            {
                // A new request message is built on every attempt because HttpClient refuses to
                // send the same message twice.
                using var request = new HttpRequestMessage(method, uri);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", access);
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                if (content != null) request.Content = content();
                // Throttling happens on every attempt, retries included, just before the send.
                await ThrottleAsync(ct).ConfigureAwait(false);
                var client = _http.CreateClient(HttpClientName);
                using var response = await client.SendAsync(request, ct).ConfigureAwait(false);
                // Only the first attempt may refresh after a 401. If the refresh succeeds, the
                // request is repeated with the new token. A 401 on any later attempt, or a
                // connection that cannot be refreshed, ends in ApiloReconnectRequiredException,
                // which is not converted here.
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    if (attempt == 1
                        && await TryRefreshRejectedAsync(access, ct).ConfigureAwait(false))
                    {
                        access = _store.Load()?.AccessToken;
                        continue;
                    }
                    throw new ApiloReconnectRequiredException(ReconnectMessage);
                }
                // 403, 429 and 5xx are retried. Attempts 1 to 3 wait RetryDelay and loop again; a
                // fourth such status throws ApiloPermissionException, so there are at most four
                // sends.
                if (response.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.TooManyRequests
                    || (int) response.StatusCode >= 500)
                {
                    var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                    if (attempt > 3)
                        throw new ApiloPermissionException((int) response.StatusCode);
                    // The delay runs on the injected TimeProvider, so a test clock can advance it.
                    await Task.Delay(RetryDelay, _time, ct).ConfigureAwait(false);
                    continue;
                }
                return new ApiloResponse(
                    response.StatusCode,
                    await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            }
        }

        /// <summary>
        /// Waits until the reserved slot arrives, then reserves the next one. With MinInterval 1 s,
        /// a call 0.2 s after the previous send waits 0.8 s.
        /// </summary>
        private async Task ThrottleAsync(CancellationToken ct)
        {
            await _throttleLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                var wait = _nextRequestAt - _time.GetUtcNow();
                if (wait > TimeSpan.Zero)
                    await Task.Delay(wait, _time!, ct).ConfigureAwait(false);
                // The next slot is measured from the time after waiting, so an idle period does
                // not build up credit for a burst.
                _nextRequestAt = _time.GetUtcNow() + MinInterval;
            }
            finally
            {
                _throttleLock.Release();
            }
        }

        /// <summary>
        /// Double-checked refresh: a fast path without the lock, then a reload under the lock,
        /// since another caller may have refreshed in between.
        /// </summary>
        private async Task<string> GetAccessTokenAsync(CancellationToken ct)
        {
            var data = _store.Load() ?? throw new ApiloReconnectRequiredException(NotConnectedMessage);
            if (!NeedsRefresh(data)) return data.AccessToken!;
            await _tokenLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                data = _store.Load() ?? throw new ApiloReconnectRequiredException(NotConnectedMessage);
                if (!NeedsRefresh(data)) return data.AccessToken!;
                // Counts as still valid only when the expiry is known and lies in the future; a
                // null expiry is not treated as valid here.
                var stillValid = data.AccessTokenExpiresAt is { } active && active > _time.GetUtcNow();
                // Without a refresh token or client credentials, a token that still works is used
                // as is; otherwise the user has to reconnect.
                if (!CanRefresh(data))
                {
                    if (stillValid) return data.AccessToken!;
                    throw new ApiloReconnectRequiredException(ReconnectMessage);
                }
                // If an early refresh fails while the old token still works, the old token is
                // returned and the next try waits EarlyRefreshRetry. When the token has already
                // expired, the error propagates.
                try
                {
                    await RefreshAndSaveAsync(data, ct).ConfigureAwait(false);
                }
                catch (ApiloException) when (stillValid)
                {
                    _nextEarlyRefreshAt = _time.GetUtcNow() + EarlyRefreshRetry;
                    return data.AccessToken!;
                }
                // RequestTokensAsync updated data in place, so this returns the new token.
                return data.AccessToken!;
            }
            finally
            {
                _tokenLock.Release();
            }
        }

        /// <summary>
        /// An empty token always needs a refresh. A token with no known expiry never does, so only
        /// a 401 triggers its refresh. Otherwise a refresh is needed once the token has expired, or
        /// when it expires within 3 days and the backoff has passed: 2 days left gives true, 5 days
        /// left gives false.
        /// </summary>
        private bool NeedsRefresh(ApiloConnectionData data)
        {
            if (string.IsNullOrEmpty(data.AccessToken)) return true;
            if (data.AccessTokenExpiresAt is not { } expires) return false;
            var now = _time.GetUtcNow();
            return expires <= now
                || (expires - now <= RefreshBefore && now >= _nextEarlyRefreshAt);
        }

        private static bool CanRefresh(ApiloConnectionData data) =>
            !string.IsNullOrEmpty(data.RefreshToken) && !string.IsNullOrEmpty(data.ClientId)
            && !string.IsNullOrEmpty(data.ClientSecret);

        /// <summary>
        /// If the stored token already differs from the one that was rejected, another caller has
        /// refreshed it, and true is returned without a request. Refresh errors propagate to
        /// SendAsync.
        /// </summary>
        private async Task<bool> TryRefreshRejectedAsync(string? rejectedToken, CancellationToken ct)
        {
            await _tokenLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                var data = _store.Load() ?? throw new ApiloReconnectRequiredException(NotConnectedMessage);
                if (data.AccessToken != rejectedToken) return true;
                if (!CanRefresh(data)) return false;
                await RefreshAndSaveAsync(data, ct).ConfigureAwait(false);
                return true;
            }
            finally
            {
                _tokenLock.Release();
            }
        }

        private async Task RefreshAndSaveAsync(ApiloConnectionData data, CancellationToken ct)
        {
            // A refresh token whose known expiry has passed is not sent at all; with an unknown
            // expiry the refresh is attempted.
            if (data.RefreshTokenExpiresAt is { } refreshUntil && refreshUntil <= _time.GetUtcNow())
            {
                throw new ApiloReconnectRequiredException(ReconnectMessage);
            }
            await RequestTokensAsync(data, "refresh_token", data.RefreshToken!, ct).ConfigureAwait(false);
            // The data is saved only after a successful token request; on failure, both the store
            // and the data stay unchanged.
            _store.Save(data);
        }

        /// <summary>
        /// Posts a JSON body with grantType and token to rest/auth/token/, authenticated with Basic
        /// base64(clientId:clientSecret), and throttled like any other request.
        /// </summary>
        private async Task RequestTokensAsync(
            ApiloConnectionData data, string grantType, string token, CancellationToken ct)
        {
            await ThrottleAsync(ct).ConfigureAwait(false);
            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(new Uri(data.AccountUrl), "rest/auth/token/"));
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes(data.ClientId + ":" + data.ClientSecret)));
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            request.Content = JsonContent(new Dictionary<string, string>
            {
                ["grantType"] = grantType,
                ["token"] = token
            });
            var client = _http.CreateClient(HttpClientName);
            HttpResponseMessage sent;
            try
            {
                sent = await client.SendAsync(request, ct).ConfigureAwait(false);
            }
            catch (Exception error) when ((error is HttpRequestException or TaskCanceledException)
                && !ct.IsCancellationRequested)
            {
                throw new ApiloTransportException();
            }
            using var response = sent;
            // These statuses mean the code or refresh token was refused. The message depends on
            // whether a first authorization or a refresh failed.
            if (response.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized
                or HttpStatusCode.Forbidden or HttpStatusCode.UnprocessableEntity)
            {
                throw new ApiloReconnectRequiredException(grantType == "authorization_code"
                    ? "Apilo nie przyjęło tych danych. Sprawdź Client ID i Client Secret i wygeneruj nowy kod autoryzacji."
                    : ReconnectMessage);
            }
            if (!response.IsSuccessStatusCode)
            {
                throw new ApiloException($"Apilo nie wydało klucza (kod {(int) response.StatusCode}). Spróbuj ponownie za chwilę.");
            }
            var json = new ApiloResponse(response.StatusCode,
                await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false)).Json();
            var access = Text(json, "accessToken");
            var refresh = Text(json, "refreshToken");
            // Both tokens must be present; otherwise nothing in data changes.
            if (string.IsNullOrWhiteSpace(access) || string.IsNullOrWhiteSpace(refresh))
            {
                throw new ApiloException("Apilo nie wydało klucza. Spróbuj ponownie za chwilę.");
            }
            data.AccessToken = access;
            data.RefreshToken = refresh;
            // The expiry is taken from the response field; if that is absent or cannot be parsed,
            // from the JWT exp claim; otherwise it stays null, which NeedsRefresh treats as never
            // expiring.
            data.AccessTokenExpiresAt = ApiloDates.TryParse(Text(json, "accessTokenExpireAt")) ?? ApiloDates.JwtExpiry(access);
            data.RefreshTokenExpiresAt = ApiloDates.TryParse(Text(json, "refreshTokenExpireAt")) ?? ApiloDates.JwtExpiry(refresh);
        }

        private static string? Text(JsonElement json, string property) =>
            json.ValueKind == JsonValueKind.Object
                && json.TryGetProperty(property, out var value)
                && value.ValueKind == JsonValueKind.String
                    ? value.GetString()
                    : null;
    }
}
