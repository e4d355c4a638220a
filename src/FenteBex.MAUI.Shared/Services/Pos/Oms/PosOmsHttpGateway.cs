using System.Net;
using System.Text.Json;
using FenteBex.MAUI.Shared.Data;
using Microsoft.Extensions.Logging;

namespace FenteBex.MAUI.Shared.Services.Pos.Oms;

/// <summary>
/// Szkielet bramki OMS: wspólny HTTP (nazwany klient), budżet zapytań
/// oraz pomocnicze odczyty pól w `JsonElement`.
///
/// Pola przychodzą jako string/liczba/bool — dostęp idzie przez <see cref="Str"/>/<see cref="Dec"/>, nigdy
/// przez twardy DTO, bo każdy sklep ma własną listę pól.
/// </summary>
public abstract class PosOmsHttpGateway
{
    /// <summary>Nazwa `HttpClient` używana przez bramki OMS.</summary>
    public const string HttpClientName = "PosOms";

    private readonly IHttpClientFactory _httpFactory;
    private readonly PosOmsRateLimiter _limiter;
    private readonly TimeProvider _time;
    private readonly ILogger _log;
    private readonly string _limiterKey;
    private readonly int _perMinute;

    /// <summary>Przerwy między ponowieniami odczytu.</summary>
    internal static TimeSpan[] ReadRetryDelays { get; set; } = [TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5)];

    private int _requestCount;

    protected PosOmsHttpGateway(
        IHttpClientFactory httpFactory, PosOmsRateLimiter limiter, TimeProvider time,
        ILogger log, string limiterKey, int perMinute)
    { _httpFactory = httpFactory; _limiter = limiter; _time = time; _log = log; _limiterKey = limiterKey; _perMinute = perMinute; }

    protected ILogger Log => _log;

    protected TimeProvider Time => _time;

    /// <summary>Łączna liczba wysłanych zapytań.</summary>
    public int RequestCount => Volatile.Read(ref _requestCount);

    protected HttpClient Client() => _httpFactory.CreateClient(HttpClientName);

    /// <summary>
    /// Jedno zapytanie z budżetem. Rozróżnia klasy błędu tak, żeby nie pomylić "nie poszło" z "nie wiemy":
    /// brak połączenia = Rejected (ta sama treść da się bezpiecznie przesłać ponownie),
    /// timeout, zerwanie lub odpowiedź, której nie odczytaliśmy = Uncertain (sklep mógł już zapisać).
    /// Metoda zwraca status i ciało — interpretację (użyteczny sukces / niepewność / odrzucenie) robi wywołujący.
    /// </summary>
    protected async Task<(HttpStatusCode Status, string Body)> SendOnceAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // Budżet zapytań liczony osobno dla klucza tej bramki.
        await _limiter.WaitAsync(_limiterKey, _perMinute, ct).ConfigureAwait(false);
        // The counter is bumped only after the budget wait, so it counts requests actually sent,
        // and Interlocked keeps it right across threads.
        Interlocked.Increment(ref _requestCount);
        try
        {
            using HttpResponseMessage response = await Client().SendAsync(request, ct).ConfigureAwait(false);
            string body;
            try
            {
                // The body is read with CancellationToken.None, so shutdown does not cut off a
                // reply the shop has already sent.
                body = await response.Content.ReadAsStringAsync(CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception bodyEx)
            {
                // Połączenie zerwane w trakcie sczytywania odpowiedzi — sklep mógł ją już przyjąć.
                throw new PosOmsUncertainException("Sklep przyjął zamówienie, ale odpowiedź nie dotarła w całości.", bodyEx);
            }
            // Any status code, error codes included, is returned to the caller without an
            // exception.
            return (response.StatusCode, body);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Anulowanie w trakcie zapytania — nie wiadomo, czy sklep go już przetworzył.
            throw new PosOmsUncertainException("Program został zamknięty w trakcie zakładania zamówienia.", null);
        }
        catch (TaskCanceledException tex)
        {
            // Timeout HTTP — to samo niepewne: zapytanie mogło dojść do sklepu.
            throw new PosOmsUncertainException("Sklep nie odpowiedział w wyznaczonym czasie.", tex);
        }
        catch (HttpRequestException hex) when (IsDefinitelyNotSent(hex))
        {
            // Only proven connect failures count as rejected, which means the same request may be
            // sent again.
            throw new PosOmsRejectedException("Brak połączenia ze sklepem: " + hex.Message, hex);
        }
        catch (HttpRequestException hex)
        {
            // Any other HTTP failure may have reached the shop, so it is reported as uncertain.
            throw new PosOmsUncertainException("Połączenie ze sklepem zerwane: " + hex.Message, hex);
        }
    }

    /// <summary>
    /// Odczyt (bez skutków w sklepie), więc można go powtórzyć: po błędzie sieci albo odpowiedzi 429/5xx
    /// czeka kolejno <see cref="ReadRetryDelays"/>. Po ostatniej próbie rzuca błąd tej próby
    /// (z podziałem odrzucone/niepewne z <see cref="SendOnceAsync"/>); inny kod niż 2xx to wyjątek.
    /// </summary>
    protected async Task<string> ReadAsync(Func<HttpRequestMessage> build, string what, CancellationToken ct)
    {
        for (int attempt = 0; ; attempt++)
        {
            bool last = attempt >= ReadRetryDelays.Length;
            try
            {
                using HttpRequestMessage request = build();
                var (status, body) = await SendOnceAsync(request, ct).ConfigureAwait(false);
                if ((int)status is >= 200 and < 300) return body;
                if (last || !(status == HttpStatusCode.TooManyRequests || (int)status >= 500))
                    throw new HttpRequestException($"Sklep odrzucił odczyt {what}: HTTP {(int)status} {Short(body)}", null, status);
                _log.LogWarning("Kasa|Odczyt {What}: HTTP {Status}, ponawiam", what, (int)status);
            }
            catch (Exception ex) when (!last && ex is PosOmsRejectedException or PosOmsUncertainException && !ct.IsCancellationRequested)
            {
                _log.LogWarning("Kasa|Odczyt {What} nie powiódł się, ponawiam: {Message}", what, ex.Message);
            }
            await Task.Delay(ReadRetryDelays[attempt], _time, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Czy brak połączenia (DNS/TCP) gwarantuje, że zapytanie NIE dotarło na serwer — wtedy bezpiecznie
    /// przesłać tę samą treść ponownie. Nie dotyczy timeoutów/zerwań (tam sklep mógł już zapisać).
    /// </summary>
    internal static bool IsDefinitelyNotSent(HttpRequestException ex)
    {
        // Only connection and name-resolution errors can qualify; anything else returns false
        // below.
        HttpRequestError kind = ex.HttpRequestError;
        bool connectFailure = kind is HttpRequestError.ConnectionError or HttpRequestError.NameResolutionError;
        if (connectFailure)
        {
            // Walk inner exceptions for a SocketException that proves no TCP handshake happened.
            for (Exception? e = ex; e != null; e = e.InnerException)
                if (e is System.Net.Sockets.SocketException soex)
                    switch (soex.SocketErrorCode)
                    {
                        // These socket codes mean the connection was never made, so no request
                        // bytes reached the server.
                        case System.Net.Sockets.SocketError.NetworkUnreachable:
                        case System.Net.Sockets.SocketError.ConnectionRefused:
                        case System.Net.Sockets.SocketError.HostUnreachable:
                        case System.Net.Sockets.SocketError.HostNotFound:
                        case System.Net.Sockets.SocketError.NoData:
                            return true;
                    }
            // A name-resolution failure also means the client never reached the host.
            return kind == HttpRequestError.NameResolutionError;
        }
        return false;
    }

    /// <summary>Skraca odpowiedź diagnostyczną (do Kind/Message — sklep bywa rozgadany w błędzie).</summary>
    protected static string Short(string body)
    {
        // Line breaks are flattened to spaces so the text stays on one line in a message.
        string flat = (body ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
        // The cut is at 300 characters with an ellipsis added; a 500-character body becomes 300
        // characters plus "…".
        return flat.Length <= 300 ? flat : flat[..300] + "…";
    }

    // ------------------------------------------------------------------
    // Dostęp do `JsonElement` — celowo liberalny (pole może być napisem lub liczbą, bywa brakujące).
    // ------------------------------------------------------------------

    /// <summary>Odczyt pola jako napisu; liczby/bool idą do tekstu potem parsowane na właściwy typ.</summary>
    protected static string? Str(JsonElement e, string name)
    {
        // A missing field and a non-object element both give null, never an exception.
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out JsonElement v)) return null;
        return v.ValueKind switch
        {
            JsonValueKind.String => v.GetString(),
            JsonValueKind.Number => v.GetRawText(),
            JsonValueKind.True => "1",
            JsonValueKind.False => "0",
            _ => null,
        };
    }

    /// <summary>Odczyt pola jako liczby (cena, stan, VAT).</summary>
    protected static decimal? Dec(JsonElement e, string name)
        => ParseDec(Str(e, name));

    /// <summary>Parsowanie liczby tekstowej: kropka lub przecinek jako separator dziesiętny, bez separatora tysięcy.</summary>
    protected static decimal? ParseDec(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        // The comma becomes a dot, so "1,5" gives 1.5, but "1.234,5" becomes "1.234.5" and fails
        // to parse, giving null.
        s = s.Trim().Replace(',', '.');
        return decimal.TryParse(s, System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture, out decimal v) ? v : null;
    }

    /// <summary>Czy pole jest jednoznacznie włączone (tekst `1`/`true`). Brak lub coś innego = false.</summary>
    protected static bool Bool(JsonElement e, string name)
    {
        string? s = Str(e, name);
        // Because Str maps JSON true to "1", both a boolean and the text "true" or "True" count as
        // on.
        return s is "1" or "true" or "True";
    }

    /// <summary>Iteracja po obiektach wynikowych odpowiedzi: przyjmuje i listę, i słownik z numerem jako kluczem.</summary>
    protected static IEnumerable<(string Key, JsonElement Value)> Items(JsonElement e)
    {
        if (e.ValueKind == JsonValueKind.Array)
        {
            int i = 0;
            // Array items get their index as the key ("0", "1", ...) so callers treat lists and
            // dictionaries the same way.
            foreach (JsonElement item in e.EnumerateArray()) yield return ((i++).ToString(System.Globalization.CultureInfo.InvariantCulture), item);
        }
        else if (e.ValueKind == JsonValueKind.Object)
        {
            foreach (JsonProperty p in e.EnumerateObject()) yield return (p.Name, p.Value);
        }
    }

    /// <summary>
    /// Stawka VAT ze sklepu do postaci `PosCatalogProduct.TaxRatePercent` (cały procent, `-1` = ZW).
    /// Rozpoznawane są tylko stawki 0, 5, 8, 23 i zwolnienie; inna wartość daje `null`.
    /// </summary>
    internal static decimal? MapTaxRate(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // A trailing percent sign and case are dropped, so " 23% " and "23" map the same.
        string t = raw.Trim().TrimEnd('%').Trim().ToLowerInvariant();
        // `zw` oznacza zwolnienie z VAT.
        if (t == "-1" || t == "zw" || t == "zw.") return decimal.MinusOne;
        decimal? v = ParseDec(t);
        if (v is null) return null;
        // A numeric -1 such as "-1.0" also means exempt; only "-1" itself is caught by the text
        // test above.
        if (v.Value == decimal.MinusOne) return decimal.MinusOne;
        // The comparison is by decimal value, so "23.00" matches 23, while 7 or 22 give null.
        return v.Value is 0m or 5m or 8m or 23m ? v : null;
    }
}
