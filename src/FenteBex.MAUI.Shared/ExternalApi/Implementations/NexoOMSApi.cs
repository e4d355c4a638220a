using FenteBex.MAUI.Shared.ExternalApi.Interfaces;
using FenteBex.MAUI.Shared.FiscalHelper;
using FenteBex.Printers;
using FenteBex.Printers.Models;
using CalmeZa.Shared.Database;
using CalmeZa.Shared.UserInfo;
using Microsoft.Extensions.Logging;
using System.Security.Cryptography;

namespace FenteBex.MAUI.Shared.ExternalApi.Implementations
{
    /// <summary>
    /// External ERP API implementation for Subiekt Nexo (OMS) database.
    /// Uses direct SQL access via the ERP connector project.
    /// Reads receipts, warehouses and document creators directly from Nexo SQL tables.
    /// </summary>
    [MidaDex.LogSourceAttribute("ERP: Subiekt Nexo")]
    internal class NexoOMSApi : IErpAPI
    {
        private const int MaxReceiptsPerCycle = 20;
        private const int NexoFiscalStatusError = CalmeZa.Shared.Database.SubiektModels.SubiektReceiptFiscalStatus.Error;

        private readonly ILogger<NexoOMSApi> _logger;
        private readonly FiscalSettingsResolver _fiscalSettingsResolver;
        private readonly ILoggerFactory _loggerFactory;

        private CalmeZa.Shared.Database.NexoSubiektAPI? _nexoApi;
        private string? _connectionKey;

        public NexoOMSApi(ILogger<NexoOMSApi> logger, ILoggerFactory loggerFactory, FiscalSettingsResolver fiscalSettingsResolver)
        {
            _logger = logger;
            _fiscalSettingsResolver = fiscalSettingsResolver;
            _loggerFactory = loggerFactory;
        }

        /// <summary>
        /// Ensures the connector API is created with current connection settings.
        /// Re-creates it when connection settings change.
        /// </summary>
        private FenteBex.Printers.FiscalUserSettings EnsureERPApi()
        {
            // Settings are read on every call, so each public method sees the current
            // configuration without a restart.
            var settings = _fiscalSettingsResolver.GetFiscalUserSettings(false);
            // The key covers every connection field, password included, so a change to any of them
            // rebuilds the connector on the next call; with no change, the same instance is
            // reused.
            var newKey = $"{settings.DbServer}|{settings.DbName}|{settings.DbUser}|{settings.DbPassword}|{settings.WindowsAuth}";

            // Every public method calls this first, which is why the later uses of _nexoApi can
            // assume it is not null.
            if (_nexoApi == null || _connectionKey != newKey)
            {
                var userSettings = new UserSettings
                {
                    Server = settings.DbServer,
                    DbName = settings.DbName,
                    DbUser = settings.DbUser,
                    DbPassword = settings.DbPassword,
                    WindowsAuth = settings.WindowsAuth
                };
                _nexoApi = CalmeZa.Shared.Database.NexoSubiektAPI.CreateNexoSubiektApi(userSettings, _loggerFactory.CreateLogger<CalmeZa.Shared.Database.NexoSubiektAPI>());
                _connectionKey = newKey;
            }

            return settings;
        }

        /// <summary>
        /// Tests whether the SQL connection to the Subiekt Nexo database is working.
        /// </summary>
        public async Task TestConnection()
        {
            EnsureERPApi();
            await _nexoApi!.TestConnection();
        }

        /// <summary>
        /// Lists all available databases on the specified SQL Server instance.
        /// </summary>
        public Task<List<string>> ListDatabases(string server, bool windowsAuth, string user, string password, CancellationToken ct = default)
        {
            // Nexo connects through the configured database, so no list of databases is offered
            // and this always returns an empty list.
            return Task.FromResult(new List<string>());
        }

        /// <summary>
        /// Retrieves receipts from the Nexo ERP that are ready for fiscal registration.
        /// Positions are fetched only for the selected receipt window; receipts that fail
        /// the completeness verification are left out.
        /// </summary>
        public Task<List<Receipt>> GetReceipts(CancellationToken ct = default)
            => GetReceipts(new HashSet<string>(), ct);
        public async Task<List<Receipt>> GetReceipts(IReadOnlySet<string> skipReceiptIds, CancellationToken ct = default)
        {
            var settings = EnsureERPApi();

            // An empty selection becomes null, which the connector takes as no filter on that
            // field.
            var documentCreators = settings.SelectedDocumentCreators.Count > 0 ? settings.SelectedDocumentCreators : null;
            var warehouses = settings.SelectedWarehouseIds.Count > 0 ? settings.SelectedWarehouseIds : null;
            var documentTypes = settings.SelectedDocumentTypes.Count > 0 ? settings.SelectedDocumentTypes : null;
            // With the order number taken from notes, credit notes are not detected separately but
            // are appended to the receipts, so these two flags always take opposite values.
            var nexoDetectCreditNote = !settings.ERPGetOrderNumberFromNotes;

            // Union of print-only and email-delivery creators: used as the pre-fetch SQL filter.
            var noPrintCreators = settings.ERPPrintOnlyDocumentCreators
                .Concat(settings.ERPEmailDeliveryDocumentCreators)
                .Where(c => !string.IsNullOrWhiteSpace(c))
                .Distinct()
                .ToList();

            var subiektReceipts = await _nexoApi!.GetReceiptsForFiscalisation(
                nexoDetectCreditNote, documentCreators, warehouses, documentTypes,
                addCreditNoteToReceipts: !nexoDetectCreditNote, erpStartDate: settings.ERPStartDate, skipInvoicesWithNip: settings.ERPSkipInvoicesWithNip,
                fetchLimit: ErpReceiptWindow.FetchLimit(MaxReceiptsPerCycle, skipReceiptIds.Count),
                noPrintCreators: noPrintCreators.Count > 0 ? noPrintCreators : null,
                skipWdtAndOssInvoices: settings.ERPSkipWdtAndOssInvoices,
                nipReceiptsFrom: settings.ERPNipReceiptsFrom);

            // The fetch asks for more rows than the cycle limit so that receipts in skipReceiptIds
            // can be removed and up to MaxReceiptsPerCycle (20) still remain; Select then trims to
            // that window.
            subiektReceipts = ErpReceiptWindow.Select(
                subiektReceipts, r => r.ReceiptId.ToString(), skipReceiptIds, MaxReceiptsPerCycle);

            if (subiektReceipts.Count == 0)
                return [];

            // The wait falls between the header fetch and the position fetch; cancelling the token
            // throws here before any positions are read.
            if (settings.ErpReceiptDelay > 0)
                    await Task.Delay(TimeSpan.FromSeconds(settings.ErpReceiptDelay), ct);

            var receiptIds = subiektReceipts.Select(r => r.ReceiptId).ToList();
            var allPositions = await _nexoApi!.GetReceiptPositions(receiptIds);

            var positionsByReceiptId = allPositions
                .GroupBy(p => p.ReceiptId)
                .ToDictionary(g => g.Key, g => g.ToList());

            // Receipts the verifier cannot resolve get Nexo fiscal status 64 (the same error code
            // SetReceipt writes on a printer failure), with empty device and number, and are
            // dropped from this cycle's result.
            var verifier = new ReceiptCompletenessVerifier(
                _logger,
                erp: "Nexo",
                idLabel: "Id",
                errorStatusDescription: "DokumentDS_StatusFiskalizacji = 64",
                getHeaderTotals: ids => _nexoApi!.GetReceiptHeaderTotals(ids),
                getPositions: ids => _nexoApi!.GetReceiptPositions(ids),
                markFiscalError: id => _nexoApi!.SetFiscalStatusAndDeviceBySql(id, NexoFiscalStatusError, "", ""));

            var unresolvedReceiptIds = await verifier.VerifyAndRepairAsync(positionsByReceiptId, ct);

            // A receipt is returned only if it passed verification and has at least one position;
            // a receipt whose positions came back empty is skipped silently rather than printed
            // with no products.
            return subiektReceipts
                .Where(sr => !unresolvedReceiptIds.Contains(sr.ReceiptId))
                .Where(sr => positionsByReceiptId.ContainsKey(sr.ReceiptId) && positionsByReceiptId[sr.ReceiptId].Count > 0)
                .Select(sr =>
                {
                    // HasOmsOrderReference records whether a real order number was found, before
                    // it is replaced by the receipt number as a fallback for display.
                    var orderNumber = FenteBex.Printers.ErpOrderNumber.Resolve(settings, sr.OrderNotes, sr.OrderNumber);
                    var hasOmsOrderReference = !string.IsNullOrWhiteSpace(orderNumber);
                    if (string.IsNullOrWhiteSpace(orderNumber)) orderNumber = sr.ReceiptFullNr;

                    // Print-only creators take precedence over email-delivery creators.
                    var creator = sr.Wystawil;
                    // A creator on both lists counts as print-only, and emailDelivery is then
                    // false, so the two flags are never both true. A null or empty creator sets
                    // neither.
                    bool bypassEParagon = !string.IsNullOrEmpty(creator) && settings.ERPPrintOnlyDocumentCreators.Contains(creator);
                    bool emailDelivery  = !bypassEParagon && !string.IsNullOrEmpty(creator) && settings.ERPEmailDeliveryDocumentCreators.Contains(creator);

                    var resolvedOrderNumber = orderNumber;

                    return new Receipt
                    {
                        PriceCurrency = "PLN",
                        ReceiptId = sr.ReceiptId.ToString(),
                        ReceiptFullNr = sr.ReceiptFullNr,
                        OrderNumber = resolvedOrderNumber,
                        ErpOrderKey = FenteBex.Printers.ErpOrderNumber.FromSource(settings, sr.OrderNotes, sr.OrderNumber),
                        HasOmsOrderReference = hasOmsOrderReference,
                        DateAdd = sr.DateAdd,
                        PaymentMethod = sr.PaymentMethod,
                        Nip = sr.Nip ?? "",
                        BypassEParagon = bypassEParagon,
                        EmailDelivery = emailDelivery,
                        BuyerEmail = FenteBex.Printers.ErpBuyerEmail.Resolve(settings, sr.Email, sr.OrderNotes),
                        Products = positionsByReceiptId[sr.ReceiptId].Select(p => new ReceiptProduct
                        {
                            Sku = p.Sku,
                            Name = p.Name,
                            PriceBrutto = p.GrossPriceAfterRebate,
                            Quantity = p.Quantity,
                            TaxRate = p.Vat,
                            ReceiptId = sr.ReceiptId.ToString(),
                            IsPackaging = p.IsPackaging && settings.SubiektDetectPackagingByProductType
                        }).ToList()
                    };
                })
                .ToList();
        }

        /// <summary>
        /// Retrieves receipt numbers (pending/failed) for ERP-to-printer number check.
        /// </summary>
        public async Task<List<string>> GetPendingReceiptNumbers(CancellationToken ct = default)
        {
            var settings = EnsureERPApi();

            var documentCreators = settings.SelectedDocumentCreators.Count > 0 ? settings.SelectedDocumentCreators : null;
            var warehouses = settings.SelectedWarehouseIds.Count > 0 ? settings.SelectedWarehouseIds : null;
            var documentTypes = settings.SelectedDocumentTypes.Count > 0 ? settings.SelectedDocumentTypes : null;

            var nexoDetectCreditNote = !settings.ERPGetOrderNumberFromNotes;

            var noPrintCreators = settings.ERPPrintOnlyDocumentCreators
                .Concat(settings.ERPEmailDeliveryDocumentCreators)
                .Where(c => !string.IsNullOrWhiteSpace(c))
                .Distinct()
                .ToList();

            // A fetch limit of 0 is passed here, where GetReceipts passes a computed limit, and no
            // verification runs; the list holds the receipt numbers as the ERP returns them.
            var subiektReceipts = await _nexoApi!.GetReceiptsForFiscalisation(
                nexoDetectCreditNote, documentCreators, warehouses, documentTypes,
                addCreditNoteToReceipts: !nexoDetectCreditNote, erpStartDate: settings.ERPStartDate, skipInvoicesWithNip: settings.ERPSkipInvoicesWithNip,
                fetchLimit: 0,
                noPrintCreators: noPrintCreators.Count > 0 ? noPrintCreators : null,
                skipWdtAndOssInvoices: settings.ERPSkipWdtAndOssInvoices,
                nipReceiptsFrom: settings.ERPNipReceiptsFrom);

            return subiektReceipts.Select(r => r.ReceiptFullNr).ToList();
        }

        /// <summary>
        /// Returns false if the receipt has already been fiscalized in Nexo — no changes should be applied.
        /// </summary>
        public Task<bool> IsAwaitingFiscalization(string receiptId, CancellationToken ct = default)
        {
            EnsureERPApi();
            // receiptId must be the numeric Nexo id as text; int.Parse throws on anything else.
            // SetReceipt and ResetReceiptError follow the same rule.
            return _nexoApi!.IsAwaitingFiscalization(int.Parse(receiptId));
        }

        /// <summary>
        /// Retrieves warehouses from the Nexo ERP database.
        /// </summary>
        public async Task<Dictionary<int, string>> GetWarehouses()
        {
            EnsureERPApi();
            return await _nexoApi!.GetWarehouses();
        }

        /// <summary>
        /// Retrieves unique document creators from the Nexo ERP database.
        /// </summary>
        public async Task<List<string>> GetDocumentCreators()
        {
            EnsureERPApi();
            return await _nexoApi!.GetDocumentCreators();
        }

        /// <summary>
        /// Updates a receipt in the Nexo ERP with the fiscal printer result.
        /// </summary>
        public Task SetReceipt(string receiptId, string receiptNumber, DateTime date, bool printerError, CancellationToken ct = default)
        {
            var settings = EnsureERPApi();
            // Status 1 marks the receipt as fiscalised and stores the printer serial number and
            // receipt number; on error, 64 is written together with the same device data.
            return _nexoApi!.SetFiscalStatusAndDeviceBySql(int.Parse(receiptId), printerError ? NexoFiscalStatusError : 1, settings.PrinterConnectionDetails.SerialNumber, receiptNumber);
        }

        // Retrieves all receipts with fiscal error flag set.
        public async Task<List<Receipt>> GetReceiptsWithFiscalError(CancellationToken ct = default)
        {
            var settings = EnsureERPApi();

            var documentCreators = settings.SelectedDocumentCreators.Count > 0 ? settings.SelectedDocumentCreators : null;
            var warehouses = settings.SelectedWarehouseIds.Count > 0 ? settings.SelectedWarehouseIds : null;
            var documentTypes = settings.SelectedDocumentTypes.Count > 0 ? settings.SelectedDocumentTypes : null;

            // Credit-note detection is turned off here, and the creator delivery lists and NIP
            // filters are not applied, unlike the fiscalisation fetch.
            var subiektReceipts = await _nexoApi!.GetReceiptsWithFiscalError(
                detectCreditNoteAndAddProductPrefix: false,
                documentCreators,
                warehouses,
                documentTypes,
                settings.ERPStartDate);

            // Error receipts come back with no products; they are meant for listing and resetting,
            // not for printing.
            return subiektReceipts.Select(sr => new Receipt
            {
                PriceCurrency = "PLN",
                ReceiptId = sr.ReceiptId.ToString(),
                ReceiptFullNr = sr.ReceiptFullNr,
                OrderNumber = FenteBex.Printers.ErpOrderNumber.FromSource(settings, sr.OrderNotes, sr.OrderNumber),
                ErpOrderKey = FenteBex.Printers.ErpOrderNumber.FromSource(settings, sr.OrderNotes, sr.OrderNumber),
                DateAdd = sr.DateAdd,
                PaymentMethod = sr.PaymentMethod,
                Nip = sr.Nip ?? "",
                Products = []
            }).ToList();
        }

        /// <summary>
        /// Resets the fiscal error flag for a specific receipt in Nexo.
        /// </summary>
        public Task ResetReceiptError(string receiptId, CancellationToken ct = default)
        {
            EnsureERPApi();
            return _nexoApi!.ResetFiscalStatus(int.Parse(receiptId));
        }
    }
}
