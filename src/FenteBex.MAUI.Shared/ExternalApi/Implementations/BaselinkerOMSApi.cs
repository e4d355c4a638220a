/*
 * Adapts a Baselinker API client to the app's order-management interfaces by exposing string-keyed
 * order, status, custom-field and receipt operations and reading statuses, custom fields and
 * document series. The constructor reads the fiscal user settings once, configures the base client
 * and the optional shared limiter, and derives a pool key from the base URL and token. Each
 * throttled request then records itself against that key. Receipts are fetched in a portion that
 * passes over already handled IDs, each order is loaded at most once per pass, and each receipt
 * becomes a PLN print receipt or a rejected one.
 */
using FenteBex.MAUI.Shared.ExternalApi.Interfaces;
using CalmeZa.Shared.Baselinker;
using Microsoft.Extensions.Logging;
using CalmeZa.Shared.Baselinker;
using CalmeZa.Shared.Baselinker.Models;
using FenteBex.MAUI.Shared.FiscalHelper;
using FenteBex.MAUI.Shared.Services.Pos.Oms;
using FenteBex.Printers;
using FenteBex.Printers.Converters;
using FenteBex.Printers.Models;
using FenteBex.Printers.Currency;
using MidaDex;
using Microsoft.Extensions.Logging;

namespace FenteBex.MAUI.Shared.ExternalApi.Implementations;

[LogSource("OMS: Baselinker")]
internal class BaselinkerOMSApi : BaselinkerApi, IOmsAPI, IOmsReceiptFileApi, IOmsOrderFieldReader
{
    readonly FiscalSettingsResolver _fiscalSettingsResolver;
    /// <summary>
    /// Optional: when it is null, requests are throttled only by the base class and nothing is
    /// recorded in a shared pool.
    /// </summary>
    readonly PosOmsRateLimiter? _requestLimiter;
    private readonly ILogger<BaselinkerApi> _logger;
    readonly ILogger<BaselinkerOMSApi> _log;

    /// <summary>Klucz puli tego kanału Baselinkera — ustawiany razem z tokenem w <see cref="SetApiDetails"/>.</summary>
    string _receiptPoolKey = "";

    /// <summary>
    /// Settings are read a single time here, and TokenAPI is dereferenced with the null-forgiving
    /// operator. Configure gets the same settings object that was passed to SetApiDetails.
    /// </summary>
    public BaselinkerOMSApi(ILogger<BaselinkerApi> logger, ILogger<BaselinkerOMSApi> log, FiscalSettingsResolver fiscalSettingsResolver, PosOmsRateLimiter? requestLimiter = null) : base(logger)
    {
        var fs = fiscalSettingsResolver.GetFiscalUserSettings();
        SetApiDetails(fs.TokenAPI!, fs.ApiLimitPerMinute, "Baselinker", fs.ApiBaseUrl);
        _fiscalSettingsResolver = fiscalSettingsResolver;
        _requestLimiter = requestLimiter;
        requestLimiter?.Configure(fs);
        _logger = logger;
        _log = log;
    }

    /// <summary>
    /// Declared with new, so only calls through this type refresh the pool key, and a call through
    /// a BaselinkerApi reference reaches the base method alone.
    /// </summary>
    public new void SetApiDetails(string tokenApi, int callsPerMinute = 60, string apiName = "Baselinker", string _baseUrl = "", bool extendedLogs = false)
    {
        base.SetApiDetails(tokenApi, callsPerMinute, apiName, _baseUrl, extendedLogs);
        // An empty base URL is replaced by the default connector endpoint, so the key is built
        // from a real address and not from an empty string.
        var baseUrl = string.IsNullOrEmpty(_baseUrl) ? "https://api.baselinker.com/connector.php" : _baseUrl;
        _receiptPoolKey = PosOmsRateLimiter.Key("baselinker", baseUrl, tokenApi);
    }

    /// <summary>
    /// The base throttle runs first, so a request counts in the shared pool only after it has
    /// passed the base limiter.
    /// </summary>
    protected override async Task ThrotleRequest()
    {
        await base.ThrotleRequest().ConfigureAwait(false);
        _requestLimiter?.RecordReceipt(_receiptPoolKey);
    }

    /// <summary>
    /// long.Parse throws a FormatException on a non-numeric order number, and the same holds for
    /// the other string-keyed wrappers.
    /// </summary>
    public Task AddOrderFileField(string orderNumber, int fieldId, string base64String, string fileName, CancellationToken ct = default)
    {
        return SetOrderFileCustomExtraFields(long.Parse(orderNumber), fieldId, base64String, fileName, ct);
    }

    public Task ChangeOrderStatus(string orderNumber, long errorStatus, CancellationToken ct = default)
    {
        return ChangeOrderStatus(long.Parse(orderNumber), errorStatus, ct);
    }

    /// <summary>
    /// A null status list throws, while missing custom fields or series give empty dictionaries.
    /// GetNewRecepits without a series counts pending receipts across all series.
    /// </summary>
    public async Task<OMSConfigurationData> GetOMSConfigurationData()
    {
        var statuses = await GetStatuses() ?? throw new Exception("Błąd przy pobieraniu statusów z Sellasist");
        var customFields = await GetOrderExtraFields();
        var series = await GetSeries();
        var receipts = await GetNewRecepits();

        // Known type codes get Polish labels and unknown codes are left as they are. For example,
        // type INVOICE with name FV is shown as "Faktura FV".
        foreach (var item in series ?? new List<BaselinkerSeries>())
            switch (item.Type)
            {
                case "INVOICE":
                    item.Type = "Faktura";
                    break;

                case "CORRECTION":
                    item.Type = "Korekta";
                    break;

                case "RECEIPT":
                    item.Type = "Paragon";
                    break;
            }

        return new OMSConfigurationData()
        {
            Statuses = statuses.ToDictionary(x => x.Id, x => x.Name),
            CustomFields = customFields?.ToDictionary(x => (int)x.ExtraFieldId, x => x.Name) ?? new(),
            Series = series?.ToDictionary(x => x.Id, x => $"{x.Type} {x.Name}") ?? new(),
            PendingFiscalizationCount = receipts?.Count ?? 0,
            Messege = $"Ilość niezafiskalizowanych paragonów we wszystkich seriach: {receipts?.Count ?? 0}",
        };
    }

    public Task<List<Receipt>?> GetOMSRecepits(int seriesId, CancellationToken ct = default)
        => GetOMSRecepits(seriesId, new HashSet<string>(), ct);

    public async Task<List<Receipt>?> GetOMSRecepits(int seriesId, IReadOnlySet<string> skipReceiptIds, CancellationToken ct = default)
    {
        var settings = _fiscalSettingsResolver.GetFiscalUserSettings();

        var (receipts, pagesFetched) = await OmsReceiptPick.FirstPortionWithWorkAsync(
            from => GetNewRecepits(seriesId, ct, from),
            r => r.ReceiptId,
            skipReceiptIds);

        // More than one portion fetched is logged at information level, since it means the first
        // portions were passed over.
        if (pagesFetched > 1)
            _log.LogInformation(
                "BaseLinker: początek kolejki to paragony już obsługiwane — sprawdzono {Portions} porcji paragonów do druku.",
                pagesFetched);

        if (receipts is null || receipts.Count == 0)
            return null;

        var onList = receipts.Count;
        // Counted before Select, because Select removes these entries. The numeric ID is turned
        // into a string to match the skip set.
        var skipped = receipts.Count(r => skipReceiptIds.Contains(r.ReceiptId.ToString()));
        // Te już obsłużone usuwa z wyniku, a w jednym obiegu oddajemy limit wielkości — bez tego jedna platforma zagłodzi pozostałe.
        receipts = OmsReceiptPick.Select(receipts, r => r.ReceiptId.ToString(), skipReceiptIds,
            settings.PrintOnlyOneReceipt);
        _log.LogDebug(
            "BaseLinker: na liście {OnList} paragonów do druku, pomijam {Skipped} już obsługiwanych, do druku w tym obiegu {Count}{OneByOne}.",
            onList, skipped, receipts.Count, settings.PrintOnlyOneReceipt ? " („Pobieraj po jednym”)" : "");

        // The list can be empty here even though the queue was not. For example, three receipts
        // that are all in the skip set give null, the same result as an empty queue.
        if (receipts.Count == 0)
            return null;

        var result = new List<Receipt>();

        // Zamówienie pobiera się raz i pamięta w obiegu.
        var orders = new Dictionary<long, BaselinkerOrder>();
        // Stores null results too, so if an order can't be fetched, later receipts of that order
        // in the same pass don't ask for it again.
        async Task<BaselinkerOrder?> GetOrderOnceAsync(long id, CancellationToken token)
        {
            if (orders.TryGetValue(id, out var cached)) return cached;
            return orders[id] = await GetOrderById(id, true, token).ConfigureAwait(false);
        }

        foreach (var receipt in receipts)
        {
            try
            {
                if (receipt == null)
                    continue;

                // A null result means the order is unknown, so the receipt is left out and is
                // picked up again on a later pass.
                var toConvert = await ConvertForFiscalizationAsync(receipt, GetOrderOnceAsync, ct).ConfigureAwait(false);
                if (toConvert is not null)
                {
                    result.Add(toConvert);
                    continue;
                }

                // Bez zamówienia nie ma waluty — celowe puszczenie paragonu w błoto sprzeda polską złotówkę za cudzą cenę w euro.
                _log.LogWarning("BaseLinker: nie udało się pobrać zamówienia {Order} dla paragonu {Id}. Nie znam waluty — spróbuję ponownie.", receipt.OrderId, receipt.ReceiptId);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Cancellation is not caught and ends the whole pass. Any other error is logged,
                // and the loop goes on to the next receipt.
                _log.LogWarning(ex, "BaseLinker: nie udało się sprawdzić paragonu {Id}. Spróbuję ponownie.", receipt.ReceiptId);
            }
        }

        // Can be an empty list rather than null when every receipt failed or had no order.
        return result;
    }

    /// <summary>
    /// Zamienia paragon z Baselinkera na paragon do wydruku, już przeliczony na złotówki.
    /// Brak zamówienia zwraca <c>null</c> i paragon wraca na początek kolejki; nieudane przeliczenie
    /// daje paragon odrzucony z komunikatem błędu.
    /// </summary>
    internal static async Task<Receipt?> ConvertForFiscalizationAsync(
        BaselinkerReceipt receipt,
        Func<long, CancellationToken, Task<BaselinkerOrder?>> getOrder,
        CancellationToken ct)
    {
        // The order lookup comes in as a delegate, so the caller decides where orders come from,
        // here the per-pass cache.
        var order = await getOrder(receipt.OrderId, ct).ConfigureAwait(false);

        // Zamówienia nie ma albo nie jest tym, o które zapytaliśmy — czyli nie wiemy o nim NIC (nie: widzimy, że błądzi).
        if (order is null || order.OrderId != receipt.OrderId)
            return null;

        // Only PlnConversionException becomes a rejected receipt, and any other exception goes to
        // the caller.
        try
        {
            return ReceiptConverters.FromBaselinkerReceipt(receipt, order);
        }
        catch (PlnConversionException ex)
        {
            var msg = ex.Message;
            // DateAdd is Unix seconds turned into local time, and a missing full receipt number
            // becomes an empty string.
            return ReceiptConverters.Rejected(receipt.ReceiptId.ToString(), receipt.ReceiptFullNr ?? "",
                receipt.OrderId.ToString(), DateTimeOffset.FromUnixTimeSeconds(receipt.DateAdd).LocalDateTime,
                receipt.SeriesId.ToString(), msg);
        }
    }

    public Task SetOMSReceipt(string receiptId, string receiptNumber, DateTime date, bool printerError, CancellationToken ct = default)
    {
        return SetOrderReceipt(long.Parse(receiptId), receiptNumber, date, printerError, ct);
    }

    public Task SetOrderCustomTextField(string orderNumber, int errorTextFieldId, string msg, CancellationToken ct = default)
    {
        return SetOrderCustomExtraFields(long.Parse(orderNumber), errorTextFieldId, msg, ct);
    }

    public async Task<OmsOrderFieldValue> GetOrderTextField(string orderNumber, int fieldId, CancellationToken ct = default)
    {
        // A missing order gives found = false, while an existing order without the field gives
        // found = true with a null value. Text is preferred over a file URL.
        var order = await GetOrderById(long.Parse(orderNumber), true, ct);
        if (order is null)
            return new OmsOrderFieldValue(false, null);

        string? value = null;
        if (order.CustomExtraFields is not null && order.CustomExtraFields.TryGetValue(fieldId, out var field))
            value = field?.String ?? field?.File?.Url;

        return new OmsOrderFieldValue(true, value);
    }

    // --- IOmsReceiptFileApi: pliki odpowiedzi fiskalnej i synchronizacja paragonu z zamówienia ---

    Task<BaselinkerReceiptLookup?> IOmsReceiptFileApi.FindReceiptByOrderId(long orderId, CancellationToken ct)
        => FindReceiptByOrderId(orderId, ct);

    /// <summary>
    /// Like the other explicit implementations, this one forwards to the base client and can only
    /// be reached through an IOmsReceiptFileApi reference.
    /// </summary>
    Task<bool> IOmsReceiptFileApi.AddOrderReceiptFile(long receiptId, string pdfInBase64, string externalReceiptNumber, CancellationToken ct)
        => AddOrderReceiptFile(receiptId, pdfInBase64, externalReceiptNumber, ct);

    Task<BaselinkerInvoiceLookup?> IOmsReceiptFileApi.FindInvoiceByOrderId(long orderId, CancellationToken ct)
        => FindInvoiceByOrderId(orderId, ct);

    Task<bool> IOmsReceiptFileApi.ReplaceOrderInvoiceFile(long invoiceId, string pdfInBase64, string invoiceNumber, CancellationToken ct)
        => ReplaceOrderInvoiceFile(invoiceId, pdfInBase64, invoiceNumber, ct);
}
