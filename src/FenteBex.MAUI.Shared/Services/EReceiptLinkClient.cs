/*
 * Obtains upload permits and deletes objects through the e-receipt API servers, and uploads and
 * downloads object bytes directly against storage URLs. Permit requests and deletes walk the
 * configured API servers in order, main then backup. A 4xx response is a final answer; network
 * errors, timeouts and other statuses move on to the next server. Each request gets a fresh named
 * client from the factory. License headers go only on API calls; uploads carry the permit's own
 * headers. The usual order is RequestPermitAsync, then UploadAsync with the returned permit.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using BradeZo;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace FenteBex.MAUI.Shared.Services;

public sealed class EReceiptLinkClient
{
    /// <summary>
    /// Client() requests this name from the factory, so any configuration registered under it
    /// applies to every call here.
    /// </summary>
    public const string HttpClientName = "EReceiptLink";

    public const string PermitPath = "/api/link/v1/permit";
    public const string ObjectPath = "/api/link/v1/object";

    /// <summary>
    /// AddLicenseHeaders sends the Authorization value as this scheme, a space, then the trimmed
    /// license key.
    /// </summary>
    public const string AuthScheme = "ABLicense";
    public const string AppVersionHeader = "X-AB-App-Version";
    public const string LauncherHeader = "X-AB-Launcher";

    /// <summary>
    /// A 403 carrying this error code gets its own message in DescribePermitStatus.
    /// </summary>
    public const string BrandNotOwnedCode = "brand_not_owned";

    private readonly IHttpClientFactory _httpClientFactory;
    /// <summary>
    /// Private normalized copy built in the constructor, so Servers() sees a fixed server list for
    /// the client's lifetime.
    /// </summary>
    private readonly EReceiptLinkOptions _options;
    /// <summary>
    /// Captured once at construction; read on each API request for the optional version and
    /// launcher headers.
    /// </summary>
    private readonly LicenseOptions _license;

    /// <summary>
    /// The public path always passes allowAnyHost false; a null logger is replaced downstream, so
    /// normalization always receives one.
    /// </summary>
    public EReceiptLinkClient(
        IHttpClientFactory httpClientFactory,
        IOptions<EReceiptLinkOptions> options,
        IOptions<LicenseOptions> licenseOptions,
        ILogger<EReceiptLinkClient>? logger = null)
        : this(httpClientFactory, options, licenseOptions, logger, allowAnyHost: false)
    {
    }

    /// <param name="allowAnyHost">
    /// Poluzowuje <see cref="EReceiptLinkOptions.NormalizeApiServers"/> do dowolnego
    /// adresu. Konstruktor publiczny zawsze używa restrykcyjnego zachowania domyślnego.
    /// </param>
    internal EReceiptLinkClient(
        IHttpClientFactory httpClientFactory,
        IOptions<EReceiptLinkOptions> options,
        IOptions<LicenseOptions> licenseOptions,
        ILogger<EReceiptLinkClient>? logger,
        bool allowAnyHost)
    {
        _httpClientFactory = httpClientFactory;

        // Normalizacja działa na kopii — współdzielona instancja opcji
        // pozostaje niezmieniona.
        _options = new EReceiptLinkOptions
        {
            MainServerUrl = options.Value.MainServerUrl,
            BackupServerUrl = options.Value.BackupServerUrl,
            StorageBaseUrl = options.Value.StorageBaseUrl
        };

        // A null logger becomes the no-op logger, so NormalizeApiServers never receives null.
        _options.NormalizeApiServers(allowAnyHost, logger ?? NullLogger<EReceiptLinkClient>.Instance);

        _license = licenseOptions.Value;
    }

    /// <summary>
    /// Yields zero, one or two base URLs, main first, with blank entries skipped. Trailing slashes
    /// are removed so that appending a path starting with a slash yields a single slash.
    /// </summary>
    private IEnumerable<string> Servers()
    {
        if (!string.IsNullOrWhiteSpace(_options.MainServerUrl)) yield return _options.MainServerUrl.TrimEnd('/');
        if (!string.IsNullOrWhiteSpace(_options.BackupServerUrl)) yield return _options.BackupServerUrl.TrimEnd('/');
    }

    /// <summary>
    /// Awaria jednego serwera przechodzi do następnego; jest błędem całości
    /// dopiero, gdy żaden nie odpowie sensownie.
    /// </summary>
    public async Task<EReceiptLinkPermit> RequestPermitAsync(string licenseKey, string key, int size, CancellationToken ct)
    {
        // Holds the most recent retryable failure, which is thrown once every server has failed.
        // It stays null only when no server is configured.
        EReceiptLinkException? last = null;

        foreach (var server in Servers())
        {
            // Checked before each server, so a cancelled call never starts a request to the
            // backup.
            ct.ThrowIfCancellationRequested();

            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Post, server + PermitPath)
                {
                    Content = JsonContent.Create(new PermitRequest(key, size))
                };
                AddLicenseHeaders(req, licenseKey);

                // Only 200 counts as success. A 201, for example, is not 4xx, so it is recorded as
                // unavailable and the next server is tried.
                using var resp = await Client().SendAsync(req, ct).ConfigureAwait(false);

                if (resp.StatusCode == HttpStatusCode.OK)
                {
                    var body = await resp.Content.ReadFromJsonAsync<PermitResponse>(ct).ConfigureAwait(false);
                    // The permit is kept only with headers and an absolute HTTPS URL. Otherwise
                    // the exception is caught by the general handler below, and the backup server
                    // is asked. ExpiresAt is optional.
                    if (body is null
                        || string.IsNullOrWhiteSpace(body.Url)
                        || body.Headers is null
                        || !Uri.TryCreate(body.Url, UriKind.Absolute, out var permitUri)
                        || permitUri.Scheme != Uri.UriSchemeHttps)
                    {
                        throw new EReceiptLinkException(
                            EReceiptLinkFailure.PermitUnavailable,
                            "Serwer zwrócił niepełne pozwolenie.");
                    }

                    return new EReceiptLinkPermit(body.Url, body.Headers, body.ExpiresAt);
                }

                var status = (int)resp.StatusCode;
                var code = await ReadErrorCodeAsync(resp, ct).ConfigureAwait(false);

                // 4xx jest decyzją serwera, nie awarią — kolejny serwer z tego samego
                // powodu odpowiedziałby tak samo, więc nie ma po co go pytać.
                // Wszelkie inne statusy (5xx …) są chwilową awarią.
                if (status is >= 400 and < 500)
                {
                    // A rejection is rethrown by the first catch, so it leaves the loop without
                    // the backup being asked; for example, a 403 with brand_not_owned.
                    throw new EReceiptLinkException(
                        EReceiptLinkFailure.PermitRejected,
                        DescribePermitStatus(status, code),
                        status,
                        code);
                }

                // Statuses such as 503 are only recorded here, and the loop continues to the next
                // server.
                last = new EReceiptLinkException(
                    EReceiptLinkFailure.PermitUnavailable,
                    DescribePermitStatus(status, code),
                    status,
                    code);
            }
            catch (EReceiptLinkException ex) when (ex.Failure == EReceiptLinkFailure.PermitRejected)
            {
                // Without this filtered catch, the general handler below would swallow the
                // rejection and retry it.
                throw;
            }
            catch (EReceiptLinkException ex)
            {
                last = ex;
            }
            catch (HttpRequestException)
            {
                last = new EReceiptLinkException(
                    EReceiptLinkFailure.PermitUnavailable,
                    "Brak połączenia z serwerem e-paragonów.");
            }
            catch (TaskCanceledException) when (!ct.IsCancellationRequested)
            {
                // The exception arrives while the caller's token is still live, which marks a
                // client timeout; a real cancellation by the caller propagates unchanged.
                last = new EReceiptLinkException(
                    EReceiptLinkFailure.PermitUnavailable,
                    "Serwer e-paragonów nie odpowiedział na czas.");
            }
            catch (JsonException)
            {
                // Raised by ReadFromJsonAsync when a 200 body is not valid JSON for the permit
                // shape.
                last = new EReceiptLinkException(
                    EReceiptLinkFailure.PermitUnavailable,
                    "Serwer zwrócił nieczytelną odpowiedź.");
            }
        }

        // Reaching here with last null means Servers() yielded nothing.
        throw last ?? new EReceiptLinkException(
            EReceiptLinkFailure.PermitUnavailable,
            "Brak skonfigurowanego serwera e-paragonów.");
    }

    /// <summary>
    /// There is a single target, the permit URL, so there is no server loop. Header errors from
    /// BuildUploadRequest are thrown before the try. Any 2xx status counts as success.
    /// </summary>
    public async Task UploadAsync(EReceiptLinkPermit permit, byte[] body, CancellationToken ct)
    {
        using var req = BuildUploadRequest(permit, body);

        try
        {
            using var resp = await Client().SendAsync(req, ct).ConfigureAwait(false);

            if (!resp.IsSuccessStatusCode)
            {
                throw new EReceiptLinkException(
                    EReceiptLinkFailure.UploadFailed,
                    $"Magazyn odrzucił plik (HTTP {(int)resp.StatusCode}).",
                    (int)resp.StatusCode);
            }
        }
        catch (HttpRequestException)
        {
            throw new EReceiptLinkException(
                EReceiptLinkFailure.UploadFailed,
                "Brak połączenia z magazynem e-paragonów.");
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new EReceiptLinkException(
                EReceiptLinkFailure.UploadFailed,
                "Magazyn e-paragonów nie odpowiedział na czas.");
        }
    }

    /// <returns>
    /// Surowe bajty z magazynu albo <c>null</c>, gdy obiektu nie ma (HTTP 404/403).
    /// </returns>
    public async Task<byte[]?> DownloadObjectAsync(string key, CancellationToken ct)
    {
        try
        {
            // The key is appended as given after the trimmed storage base and one slash, with no
            // query or escaping.
            using var resp = await Client()
                .GetAsync(_options.StorageBaseUrl.TrimEnd('/') + "/" + key, ct).ConfigureAwait(false);

            // Both statuses map to null, so callers cannot tell a missing object from a forbidden
            // one.
            if (resp.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Forbidden)
                return null;

            if (!resp.IsSuccessStatusCode)
            {
                // Download errors reuse the UploadFailed kind, so callers see one failure value
                // for both directions of storage traffic.
                throw new EReceiptLinkException(
                    EReceiptLinkFailure.UploadFailed,
                    $"Magazyn e-paragonów zwrócił błąd (HTTP {(int)resp.StatusCode}).",
                    (int)resp.StatusCode);
            }

            return await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        }
        catch (HttpRequestException)
        {
            throw new EReceiptLinkException(
                EReceiptLinkFailure.UploadFailed,
                "Brak połączenia z magazynem e-paragonów.");
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new EReceiptLinkException(
                EReceiptLinkFailure.UploadFailed,
                "Magazyn e-paragonów nie odpowiedział na czas.");
        }
    }

    /// <summary>
    /// Returns an undisposed request that the caller owns. Content-Length from the permit is
    /// checked rather than copied: "1024" with a 1000-byte body throws. Host is dropped, and every
    /// other header must be accepted by one of the two header collections.
    /// </summary>
    public static HttpRequestMessage BuildUploadRequest(EReceiptLinkPermit permit, byte[] body)
    {
        var content = new ByteArrayContent(body);
        // Bez Content-Type, chyba że poda go samo pozwolenie.
        content.Headers.ContentType = null;

        var req = new HttpRequestMessage(HttpMethod.Put, permit.Url)
        {
            Content = content,
        };

        foreach (var (name, value) in permit.Headers)
        {
            if (string.Equals(name, "Content-Length", StringComparison.OrdinalIgnoreCase))
            {
                if (!long.TryParse(value, out var length) || length != body.Length)
                    throw new EReceiptLinkException(
                        EReceiptLinkFailure.UploadFailed,
                        "Rozmiar w pozwoleniu nie zgadza się z plikiem.");
                // Skipped after the check because the content computes its own length from the
                // byte array.
                continue;
            }

            // Skipped because the host comes from the permit URL on the request.
            if (string.Equals(name, "Host", StringComparison.OrdinalIgnoreCase))
                continue;

            // Content headers are rejected by the request's header collection, so they must be
            // added to the content instead.
            var ok = IsContentHeader(name)
                ? content.Headers.TryAddWithoutValidation(name, value)
                : req.Headers.TryAddWithoutValidation(name, value);

            // TryAddWithoutValidation returns false, for example, for a name the collection cannot
            // hold; the upload then stops instead of being sent without that header.
            if (!ok)
                throw new EReceiptLinkException(
                    EReceiptLinkFailure.UploadFailed,
                    "Pozwolenie zawiera nagłówek, którego nie da się wysłać.");
        }

        return req;
    }

    /// <summary>
    /// Awaria serwera nigdy nie jest trwałym potwierdzeniem usunięcia.
    /// </summary>
    public async Task<EReceiptLinkDeleteResult> DeleteAsync(string licenseKey, string key, CancellationToken ct)
    {
        // Never reassigned; leaving the loop means no server gave a definite answer.
        var result = EReceiptLinkDeleteResult.Failed;

        foreach (var server in Servers())
        {
            ct.ThrowIfCancellationRequested();

            try
            {
                using var req = new HttpRequestMessage(
                    HttpMethod.Delete,
                    server + "/api/link/v1/object?key=" + Uri.EscapeDataString(key));
                AddLicenseHeaders(req, licenseKey);

                using var resp = await Client().SendAsync(req, ct).ConfigureAwait(false);
                var status = (int)resp.StatusCode;

                if (resp.IsSuccessStatusCode)
                    return EReceiptLinkDeleteResult.Deleted;

                if (status == (int)HttpStatusCode.NotFound)
                    return EReceiptLinkDeleteResult.NotFound;

                // Other 4xx responses are final, like permit rejections, so the backup is not
                // asked.
                if (status is >= 400 and < 500)
                    return EReceiptLinkDeleteResult.Failed;
            }
            catch (HttpRequestException) { }
            catch (TaskCanceledException) when (!ct.IsCancellationRequested) { }
        }

        return result;
    }

    /// <summary>
    /// Optional headers are omitted when blank. The launcher value is trimmed; the app version is
    /// sent as stored.
    /// </summary>
    private void AddLicenseHeaders(HttpRequestMessage req, string licenseKey)
    {
        req.Headers.TryAddWithoutValidation("Authorization", AuthScheme + " " + licenseKey.Trim());

        if (!string.IsNullOrWhiteSpace(_license.AppVersion))
            req.Headers.TryAddWithoutValidation(AppVersionHeader, _license.AppVersion);

        if (!string.IsNullOrWhiteSpace(_license.Launcher))
            req.Headers.TryAddWithoutValidation(LauncherHeader, _license.Launcher.Trim());
    }

    private HttpClient Client() => _httpClientFactory.CreateClient(HttpClientName);

    /// <summary>
    /// Matches names that .NET keeps on content headers, such as "Content-MD5", "Expires",
    /// "Last-Modified" and "Allow". A name like "x-custom" goes to the request headers.
    /// </summary>
    private static bool IsContentHeader(string name) =>
        name.StartsWith("Content-", StringComparison.OrdinalIgnoreCase)
        || string.Equals(name, "Expires", StringComparison.OrdinalIgnoreCase)
        || string.Equals(name, "Last-Modified", StringComparison.OrdinalIgnoreCase)
        || string.Equals(name, "Allow", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Serwer zwraca błędy jako JSON `{"error":"stałe_słowo"}`; to słowo rozróżnia
    /// przyczyny przy tym samym statusie HTTP.
    ///
    /// Awaria odczytu ciała jest ignorowana bezgłośnie, nie tylko przy anulowaniu:
    /// brak kodu daje ten sam ogólny opis ze statusu.
    /// </summary>
    private static async Task<string?> ReadErrorCodeAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        try
        {
            // A declared length over 4096 skips reading the body entirely. When the length is
            // unknown, the body is read and checked afterwards.
            if (resp.Content.Headers.ContentLength is > 4096)
                return null;

            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(body) || body.Length > 4096)
                return null;

            using var doc = JsonDocument.Parse(body);
            // The code must be a 1–40 character string of ASCII letters, digits or underscores. So
            // {"error":"daily_bytes_limit"} gives that code, while {"error":"bad code!"} or a
            // non-object root gives null.
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("error", out var e)
                && e.ValueKind == JsonValueKind.String
                && e.GetString() is { Length: > 0 and <= 40 } code
                && code.All(c => char.IsAsciiLetterOrDigit(c) || c == '_')
                    ? code
                    : null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
        }

        return null;
    }

    /// <summary>
    /// Used for both rejected and unavailable permits; the code only refines 403 and 429. For
    /// example, 429 with "too_many_failures" gives the hourly-block message, 429 without a code
    /// gives the daily count limit, and 502 gives the generic text with its number.
    /// </summary>
    private static string DescribePermitStatus(int status, string? code = null) => status switch
    {
        400 => "Serwer odrzucił nazwę pliku (HTTP 400).",
        401 => "Serwer nie przyjął klucza licencji (HTTP 401).",
        403 => code == BrandNotOwnedCode
            ? "Serwer nie przyjął nowej wersji wyglądu strony e-paragonu: jego pierwszą "
                + "wersję wgrała inna licencja albo jej nie ma (HTTP 403)."
            : "Licencja nie obejmuje linku do e-paragonu (HTTP 403).",
        409 => "Plik o tej nazwie już istnieje (HTTP 409).",
        413 => "Plik jest za duży (HTTP 413).",
        429 => code switch
        {
            "daily_bytes_limit" => "Przekroczony dzienny limit rozmiaru e-paragonów z linkiem (HTTP 429).",
            "too_many_failures" => $"Za dużo prób z nieznanym kluczem licencji z tego adresu — "
                + $"serwer wstrzymał je na godzinę (HTTP 429).",
            _ => "Przekroczony dzienny limit e-paragonów z linkiem (HTTP 429).",
        },
        503 => "Serwer chwilowo nie wydaje pozwoleń (HTTP 503).",
        _ => $"Serwer e-paragonów zwrócił błąd (HTTP {status}).",
    };

    /// <summary>
    /// Serialized as {"key":…,"size":…} for the permit request body.
    /// </summary>
    private sealed record PermitRequest(
        [property: JsonPropertyName("key")] string Key,
        [property: JsonPropertyName("size")] int Size);

    /// <summary>
    /// All properties are nullable so that missing fields reach the checks in RequestPermitAsync
    /// instead of failing deserialization.
    /// </summary>
    private sealed class PermitResponse
    {
        [JsonPropertyName("url")] public string? Url { get; set; }
        [JsonPropertyName("headers")] public Dictionary<string, string>? Headers { get; set; }
        /// <summary>
        /// Passed through to the permit unchecked; nothing here compares it with the current time.
        /// </summary>
        [JsonPropertyName("expiresAt")] public DateTimeOffset? ExpiresAt { get; set; }
    }
}
