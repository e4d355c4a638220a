/*
 * Adapts a SQL-backed Optima DAO to the IErpAPI contract for fiscalisation. Every public member
 * except ListDatabases first calls EnsureERPApi, which reads the settings anew on each call and
 * rebuilds the DAO only when connection fields change. The DAO and its cache key are the only
 * mutable state. GetReceipts fetches headers filtered by the settings, trims them to the skip set
 * and the per-cycle cap, and optionally waits. It then loads all positions in one batch and maps
 * each header to a Receipt. SetReceipt and ResetReceiptError write the status back by the numeric
 * receipt id.
 */
using FenteBex.MAUI.Shared.ExternalApi.Interfaces;
using FenteBex.MAUI.Shared.FiscalHelper;
using FenteBex.Printers;
using FenteBex.Printers.Models;
using MidaDex;
using CalmeZa.Shared.Database;
using CalmeZa.Shared.Database.SubiektModels;
using CalmeZa.Shared.UserInfo;
using Microsoft.Extensions.Logging;

namespace FenteBex.MAUI.Shared.ExternalApi.Implementations;

/// <summary>
/// Optima ERP driver (Comarch). Routes to the Database/OptimaApi implementation of the shared
/// CalmeZa DAO by (re)building the OptimaApi instance from the resolver-fresh
/// FiscalUserSettings whenever the connection inputs change.
/// </summary>
[LogSource("ERP: Comarch Optima")]
internal class OptimaOMSApi : IErpAPI
{
    // How many new receipts are fetched per fiscalisation cycle — the unit of back-pressure.
    private const int MaxReceiptsPerCycle = 20;
    private readonly FiscalSettingsResolver _fiscalSettingsResolver;
    private readonly ILoggerFactory _loggerFactory;
    /// <summary>
    /// Built lazily by EnsureERPApi and paired with _connectionKey; the null-forgiving uses below
    /// rely on EnsureERPApi having run first in the same call.
    /// </summary>
    private OptimaApi? _optimaApi;
    private string? _connectionKey;

    public OptimaOMSApi(ILogger<OptimaOMSApi> logger, ILoggerFactory loggerFactory,
        FiscalSettingsResolver fiscalSettingsResolver)
    {
        _fiscalSettingsResolver = fiscalSettingsResolver;
        _loggerFactory = loggerFactory;
    }

    /// <summary>
    /// Ensures the underlying OptimaApi DAO is built against the current DB connection.
    /// Recreates it when the resolved connection inputs change.
    /// </summary>
    private FiscalUserSettings EnsureERPApi()
    {
        FiscalUserSettings fiscalSettings = _fiscalSettingsResolver.GetFiscalUserSettings(false);
        // All five connection inputs, password included, form the cache key, so a change to any
        // one of them forces a new DAO on the next call.
        string connectionKey = $"{fiscalSettings.DbServer}|{fiscalSettings.DbName}|{fiscalSettings.DbUser}|{fiscalSettings.DbPassword}|{fiscalSettings.WindowsAuth}";

        // Same key as the last build: the existing DAO is reused, but the freshly read settings
        // are still returned so filters and flags are never stale.
        if (_optimaApi is not null && _connectionKey == connectionKey)
        {
            return fiscalSettings;
        }

        UserSettings userSettings = new()
        {
            Server = fiscalSettings.DbServer,
            DbName = fiscalSettings.DbName,
            DbUser = fiscalSettings.DbUser,
            DbPassword = fiscalSettings.DbPassword,
            WindowsAuth = fiscalSettings.WindowsAuth
        };

        // Replacing the instance drops the old DAO; the key is updated only after construction
        // succeeds, so a throwing constructor leaves the next call to retry.
        _optimaApi = new OptimaApi(userSettings, _loggerFactory.CreateLogger<OptimaApi>());
        _connectionKey = connectionKey;

        return fiscalSettings;
    }

    public async Task TestConnection()
    {
        EnsureERPApi();
        await _optimaApi!.TestConnection();
    }

    public Task<List<string>> ListDatabases(string server, bool windowsAuth, string user, string password, CancellationToken ct = default)
    {
        // Returns an empty list whatever the arguments; no database is queried.
        return Task.FromResult(new List<string>());
    }

    /// <summary>
    /// Overload with an empty skip set, so only the per-cycle cap limits the result.
    /// </summary>
    public Task<List<Receipt>> GetReceipts(CancellationToken ct = default)
        => GetReceipts(new HashSet<string>(), ct);

    public async Task<List<Receipt>> GetReceipts(IReadOnlySet<string> skipReceiptIds, CancellationToken ct = default)
    {
        FiscalUserSettings settings = EnsureERPApi();

        // An empty selection becomes null, which is passed to the DAO in place of the empty list.
        List<string>? documentCreators = settings.SelectedDocumentCreators.Count > 0 ? settings.SelectedDocumentCreators : null;
        List<int>? warehouseIds = settings.SelectedWarehouseIds.Count > 0 ? settings.SelectedWarehouseIds : null;
        List<int>? documentTypes = settings.SelectedDocumentTypes.Count > 0 ? settings.SelectedDocumentTypes : null;
        // The flag sent to the DAO is the negation of the setting, and the second flag equals the
        // setting. For example, ERPGetOrderNumberFromNotes = true gives orderNumberFromNotes =
        // false and fetchReceiptsWaitingForFiscalError = true.
        bool orderNumberFromNotes = !settings.ERPGetOrderNumberFromNotes;
        bool fetchReceiptsWaitingForFiscalError = !orderNumberFromNotes;

        // Both bypass-sales-receipt facilities union into a single source list.
        List<string> bypassCreators = [.. settings.ERPPrintOnlyDocumentCreators
            .Concat(settings.ERPEmailDeliveryDocumentCreators)
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Distinct()];

        List<SubiektReceipt> erpReceipts = await _optimaApi!.GetReceiptsForFiscalisation(
            orderNumberFromNotes,
            documentCreators,
            warehouseIds,
            documentTypes,
            fetchReceiptsWaitingForFiscalError,
            settings.ERPStartDate,
            settings.ERPSkipInvoicesWithNip,
            fetchLimit: ErpReceiptWindow.FetchLimit(MaxReceiptsPerCycle, skipReceiptIds.Count),
            sourceDocumentCreators: bypassCreators.Count > 0 ? bypassCreators : null,
            skipWdtAndOssInvoices: settings.ERPSkipWdtAndOssInvoices,
            nipReceiptsFrom: settings.ERPNipReceiptsFrom);

        // Apply the skip set and the per-cycle cap.
        erpReceipts = ErpReceiptWindow.Select(
            erpReceipts,
            r => r.ReceiptId.ToString(),
            skipReceiptIds,
            MaxReceiptsPerCycle);

        // Returning early avoids both the configured delay and the positions query when nothing is
        // left after the skip and cap.
        if (erpReceipts.Count == 0)
        {
            return [];
        }

        // Waits ErpReceiptDelay seconds before reading positions; a cancelled ct makes Task.Delay
        // throw. This is the only place ct is observed in this method.
        if (settings.ErpReceiptDelay > 0)
        {
            await Task.Delay(TimeSpan.FromSeconds(settings.ErpReceiptDelay), ct);
        }

        List<int> receiptIds = [.. erpReceipts.Select(r => r.ReceiptId)];
        // One query fetches the positions for the whole batch; grouping by ReceiptId then lets
        // each header find its lines in the dictionary.
        List<CalmeZa.Shared.Database.SubiektModels.SubiektReceiptPosition> positions = await _optimaApi.GetReceiptPositions(receiptIds);
        Dictionary<int, List<CalmeZa.Shared.Database.SubiektModels.SubiektReceiptPosition>> positionsByReceiptId = positions
            .GroupBy(p => p.ReceiptId)
            .ToDictionary(g => g.Key, g => g.ToList());

        // Headers with no positions are dropped, so the result can be shorter than the selected
        // batch.
        return [.. erpReceipts
            .Where(sr => positionsByReceiptId.ContainsKey(sr.ReceiptId) && positionsByReceiptId[sr.ReceiptId].Count > 0)
            .Select(sr => {
                // HasOmsOrderReference reflects only the resolved order number. When it is blank,
                // the receipt number is used as OrderNumber, but the flag stays false.
                string? orderNumber = ErpOrderNumber.Resolve(settings, sr.OrderNotes, sr.OrderNumber);
                bool hasOmsOrderReference = !string.IsNullOrWhiteSpace(orderNumber);
                if (string.IsNullOrWhiteSpace(orderNumber))
                {
                    orderNumber = sr.ReceiptFullNr;
                }

                // Print-only takes precedence: a creator listed in both the print-only and e-mail
                // lists gets BypassEParagon = true and EmailDelivery = false.
                bool bypassEP = !string.IsNullOrEmpty(sr.Wystawil) && settings.ERPPrintOnlyDocumentCreators.Contains(sr.Wystawil);
                bool emailDelivery = !bypassEP && !string.IsNullOrEmpty(sr.Wystawil)
                    && settings.ERPEmailDeliveryDocumentCreators.Contains(sr.Wystawil);

                return new Receipt
            {
                PriceCurrency = "PLN",
                ReceiptId = sr.ReceiptId.ToString(),
                ReceiptFullNr = sr.ReceiptFullNr,
                OrderNumber = orderNumber,
                ErpOrderKey = ErpOrderNumber.FromSource(settings, sr.OrderNotes, sr.OrderNumber),
                HasOmsOrderReference = hasOmsOrderReference,
                DateAdd = sr.DateAdd,
                PaymentMethod = sr.PaymentMethod,
                Nip = sr.Nip ?? "",
                BypassEParagon = bypassEP,
                EmailDelivery = emailDelivery,
                BuyerEmail = ErpBuyerEmail.Resolve(settings, sr.Email, sr.OrderNotes),
                Products = [.. positionsByReceiptId[sr.ReceiptId].Select(p => new ReceiptProduct
                {
                    Sku = p.Sku,
                    Name = p.Name,
                    PriceBrutto = p.GrossPriceAfterRebate,
                    Quantity = p.Quantity,
                    TaxRate = p.Vat,
                    ReceiptId = sr.ReceiptId.ToString()
                })]
            };
            })];
    }

    /// <summary>
    /// Uses the same filters as GetReceipts but ignores the skip set and does not check positions.
    /// The returned numbers can therefore include receipts that GetReceipts would drop for having
    /// no lines.
    /// </summary>
    public async Task<List<string>> GetPendingReceiptNumbers(CancellationToken ct = default)
    {
        FiscalUserSettings settings = EnsureERPApi();

        List<string>? documentCreators = settings.SelectedDocumentCreators.Count > 0 ? settings.SelectedDocumentCreators : null;
        List<int>? warehouseIds = settings.SelectedWarehouseIds.Count > 0 ? settings.SelectedWarehouseIds : null;
        List<int>? documentTypes = settings.SelectedDocumentTypes.Count > 0 ? settings.SelectedDocumentTypes : null;
        bool orderNumberFromNotes = !settings.ERPGetOrderNumberFromNotes;
        bool fetchReceiptsWaitingForFiscalError = !orderNumberFromNotes;

        List<string> bypassCreators = [.. settings.ERPPrintOnlyDocumentCreators
            .Concat(settings.ERPEmailDeliveryDocumentCreators)
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Distinct()];

        // Uncapped on purpose — a count must not include the per-cycle batch limit.
        List<SubiektReceipt> erpReceipts = await _optimaApi!.GetReceiptsForFiscalisation(
            orderNumberFromNotes,
            documentCreators,
            warehouseIds,
            documentTypes,
            fetchReceiptsWaitingForFiscalError,
            settings.ERPStartDate,
            settings.ERPSkipInvoicesWithNip,
            fetchLimit: 0,
            sourceDocumentCreators: bypassCreators.Count > 0 ? bypassCreators : null,
            skipWdtAndOssInvoices: settings.ERPSkipWdtAndOssInvoices,
            nipReceiptsFrom: settings.ERPNipReceiptsFrom);

        // Returns full receipt numbers, not ids, one per header the DAO matched.
        return [.. erpReceipts.Select(r => r.ReceiptFullNr)];
    }

    public Task<bool> IsAwaitingFiscalization(string receiptId, CancellationToken ct = default)
    {
        EnsureERPApi();
        // The id must parse as an int; ids produced here come from ReceiptId.ToString(), and
        // anything else throws FormatException.
        return _optimaApi!.IsAwaitingFiscalization(int.Parse(receiptId));
    }

    public async Task<Dictionary<int, string>> GetWarehouses()
    {
        EnsureERPApi();
        return await _optimaApi!.GetWarehouses();
    }

    public async Task<List<string>> GetDocumentCreators()
    {
        EnsureERPApi();
        return await _optimaApi!.GetDocumentCreators();
    }

    public Task SetReceipt(string receiptId, string receiptNumber, DateTime date, bool printerError, CancellationToken ct = default)
    {
        FiscalUserSettings fiscalSettings = EnsureERPApi();

        // printerError selects status 128; otherwise status 1 is written.
        int status = printerError ? 128 : 1;
        // The device serial number comes from the current printer connection settings, not from
        // the receipt.
        string serialNumber = fiscalSettings.PrinterConnectionDetails.SerialNumber;

        // Optima driver writes the fiscal status update directly via SQL.
        return _optimaApi!.SetFiscalStatusAndDeviceBySql(int.Parse(receiptId), status, serialNumber, receiptNumber);
    }

    public async Task<List<Receipt>> GetReceiptsWithFiscalError(CancellationToken ct = default)
    {
        // Applies only the creator, warehouse, type and start-date filters; bypass creators, NIP
        // and WDT/OSS settings are not passed here.
        FiscalUserSettings settings = EnsureERPApi();

        List<string>? documentCreators = settings.SelectedDocumentCreators.Count > 0 ? settings.SelectedDocumentCreators : null;
        List<int>? warehouseIds = settings.SelectedWarehouseIds.Count > 0 ? settings.SelectedWarehouseIds : null;
        List<int>? documentTypes = settings.SelectedDocumentTypes.Count > 0 ? settings.SelectedDocumentTypes : null;

        // The first argument is always false here, whereas GetReceipts derives it from the
        // settings.
        List<SubiektReceipt> erpReceipts = await _optimaApi!.GetReceiptsWithFiscalError(
            false,
            documentCreators,
            warehouseIds,
            documentTypes,
            settings.ERPStartDate);

        // Receipts are returned without their positions.
        return [.. erpReceipts.Select(sr => new Receipt
        {
            PriceCurrency = "PLN",
            ReceiptId = sr.ReceiptId.ToString(),
            ReceiptFullNr = sr.ReceiptFullNr,
            OrderNumber = ErpOrderNumber.FromSource(settings, sr.OrderNotes, sr.OrderNumber),
            ErpOrderKey = ErpOrderNumber.FromSource(settings, sr.OrderNotes, sr.OrderNumber),
            DateAdd = sr.DateAdd,
            PaymentMethod = sr.PaymentMethod,
            Nip = sr.Nip ?? "",
            Products = []
        })];
    }

    /// <summary>
    /// Clears the fiscal status for a numeric id, undoing what SetReceipt wrote so that the receipt
    /// can be picked up again.
    /// </summary>
    public Task ResetReceiptError(string receiptId, CancellationToken ct = default)
    {
        EnsureERPApi();
        return _optimaApi!.ResetFiscalStatus(int.Parse(receiptId));
    }
}
