using CalmeZa.Shared.Database;
using Dapper;
using FenteBex.MAUI.Shared.ExternalApi.Interfaces;
using FenteBex.MAUI.Shared.FiscalHelper;
using FenteBex.Printers;
using FenteBex.Printers.Models;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace FenteBex.MAUI.Shared.ExternalApi.Implementations
{
    /// <summary>
    /// External ERP API implementation for Subiekt GT database.
    /// Reads receipts (PA) and invoices (FS) waiting for fiscalisation directly from the GT SQL tables
    /// and writes the fiscal result back (dok_StatusFiskal).
    /// </summary>
    [MidaDex.LogSourceAttribute("ERP: Subiekt GT")]
    internal class SubiektOMSApi(ILogger<SubiektOMSApi> logger, FiscalSettingsResolver fiscalSettingsResolver) : IErpAPI
    {
        /// <summary>
        /// This is the upper bound on documents returned by one GetReceipts call.
        /// </summary>
        private const int MaxReceiptsPerCycle = 20;

        /// <summary>dok_StatusFiskal: 0 — do fiskalizacji, 1 — zafiskalizowany, 2 — błąd drukarki.</summary>
        private const int FiscalPending = 0, FiscalDone = 1, FiscalError = 2;

        /// <summary>
        /// These default document types are used only when no types are selected in settings.
        /// </summary>
        private static readonly int[] DocumentTypes = [(int)SubiektDokumentTypeEnum.PA, (int)SubiektDokumentTypeEnum.FS];

        /// <summary>
        /// Dapper fills these records through the constructor, so the query column aliases must
        /// keep these names and compatible types.
        /// </summary>
        private sealed record GtDocument(int Id, string NrPelny, string? NrOryg, string? Uwagi, DateTime DataWyst,
            string? Platnosc, string? Nip, string? Email, string? Wystawil, decimal WartBrutto);

        private sealed record GtPosition(int DokId, string? Symbol, string Nazwa, decimal Ilosc, decimal CenaBrutto,
            decimal VatProc, int Rodzaj);

        /// <summary>
        /// A null database means the one from settings. ListDatabases passes master instead.
        /// </summary>
        private static string ConnectionString(FiscalUserSettings s, string? database = null)
        {
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = s.DbServer,
                InitialCatalog = database ?? s.DbName,
                TrustServerCertificate = true,
                Encrypt = SqlConnectionEncryptOption.Mandatory
            };
            // Windows authentication is also used when no user name is given, so a blank user
            // never sends SQL credentials.
            if (s.WindowsAuth || string.IsNullOrWhiteSpace(s.DbUser))
                builder.IntegratedSecurity = true;
            else
            {
                builder.UserID = s.DbUser;
                builder.Password = s.DbPassword ?? "";
            }
            return builder.ConnectionString;
        }

        /// <summary>
        /// Settings are read on every call, so a change takes effect on the next connection. The
        /// connection is returned closed, and Dapper opens it when needed.
        /// </summary>
        private SqlConnection Open() => new(ConnectionString(fiscalSettingsResolver.GetFiscalUserSettings(false)));

        public async Task TestConnection()
        {
            await using var db = Open();
            await db.OpenAsync();
            // This fails when dok__Dokument does not exist. An empty table still passes, because
            // the scalar is then 0.
            await db.ExecuteScalarAsync<int>("SELECT TOP 1 1 FROM dok__Dokument");
        }

        public async Task<List<string>> ListDatabases(string server, bool windowsAuth, string user, string password, CancellationToken ct = default)
        {
            var probe = new FiscalUserSettings { DbServer = server, WindowsAuth = windowsAuth, DbUser = user, DbPassword = password };
            await using var db = new SqlConnection(ConnectionString(probe, "master"));
            // A database_id above 4 skips the SQL Server system databases.
            var names = await db.QueryAsync<string>(new CommandDefinition(
                "SELECT name FROM sys.databases WHERE database_id > 4 ORDER BY name", cancellationToken: ct));
            return names.ToList();
        }

        public Task<List<Receipt>> GetReceipts(CancellationToken ct = default)
            => GetReceipts(new HashSet<string>(), ct);

        public async Task<List<Receipt>> GetReceipts(IReadOnlySet<string> skipReceiptIds, CancellationToken ct = default)
        {
            var settings = fiscalSettingsResolver.GetFiscalUserSettings(false);
            // The skip set is not part of the SQL. ErpReceiptWindow applies it, together with the
            // per-cycle cap, to the fetched rows.
            var documents = await QueryDocumentsAsync(settings, FiscalPending,
                ErpReceiptWindow.FetchLimit(MaxReceiptsPerCycle, skipReceiptIds.Count), ct);
            documents = ErpReceiptWindow.Select(documents, d => d.Id.ToString(), skipReceiptIds, MaxReceiptsPerCycle);
            if (documents.Count == 0)
                return [];

            // The wait happens only when there is work, and before positions are read, so the
            // positions come from after the wait.
            if (settings.ErpReceiptDelay > 0)
                await Task.Delay(TimeSpan.FromSeconds(settings.ErpReceiptDelay), ct);

            await using var db = Open();
            // Ordering by ob_Id keeps receipt lines in document order.
            var positions = (await db.QueryAsync<GtPosition>(new CommandDefinition("""
                SELECT p.ob_DokHanId AS DokId, t.tw_Symbol AS Symbol, ISNULL(t.tw_Nazwa, '') AS Nazwa,
                       p.ob_Ilosc AS Ilosc, p.ob_CenaBrutto AS CenaBrutto, p.ob_VatProc AS VatProc, ISNULL(t.tw_Rodzaj, 0) AS Rodzaj
                FROM dok_Pozycja p
                LEFT JOIN tw__Towar t ON t.tw_Id = p.ob_TowId
                WHERE p.ob_DokHanId IN @ids
                ORDER BY p.ob_DokHanId, p.ob_Id
                """, new { ids = documents.Select(d => d.Id).ToArray() }, cancellationToken: ct)))
                .GroupBy(p => p.DokId)
                .ToDictionary(g => g.Key, g => g.ToList());

            // A document with no positions yields no receipt and stays pending in Subiekt GT.
            return documents
                .Where(d => positions.ContainsKey(d.Id))
                .Select(d => ToReceipt(settings, d, positions[d.Id]))
                .ToList();
        }

        private static Receipt ToReceipt(FiscalUserSettings settings, GtDocument d, List<GtPosition> positions)
        {
            var orderNumber = ErpOrderNumber.Resolve(settings, d.Uwagi, d.NrOryg);
            var hasOmsOrderReference = !string.IsNullOrWhiteSpace(orderNumber);
            // When Resolve finds nothing, the full document number stands in and
            // HasOmsOrderReference stays false.
            if (string.IsNullOrWhiteSpace(orderNumber)) orderNumber = d.NrPelny;

            // wystawiający z listy „tylko wydruk” ma pierwszeństwo przed wysyłką mailem
            var creator = d.Wystawil;
            var bypassEParagon = !string.IsNullOrEmpty(creator) && settings.ERPPrintOnlyDocumentCreators.Contains(creator);
            // A creator on both lists gets BypassEParagon true and EmailDelivery false. An empty
            // creator gets neither.
            var emailDelivery = !bypassEParagon && !string.IsNullOrEmpty(creator) && settings.ERPEmailDeliveryDocumentCreators.Contains(creator);

            return new Receipt
            {
                PriceCurrency = "PLN",
                ReceiptId = d.Id.ToString(),
                ReceiptFullNr = d.NrPelny,
                OrderNumber = orderNumber,
                ErpOrderKey = ErpOrderNumber.FromSource(settings, d.Uwagi, d.NrOryg),
                HasOmsOrderReference = hasOmsOrderReference,
                DateAdd = d.DataWyst,
                PaymentMethod = d.Platnosc ?? "",
                Nip = d.Nip ?? "",
                Source = ReceiptSources.Erp,
                BypassEParagon = bypassEParagon,
                EmailDelivery = emailDelivery,
                BuyerEmail = ErpBuyerEmail.Resolve(settings, d.Email, d.Uwagi),
                Products = positions.Select(p => new ReceiptProduct
                {
                    Sku = p.Symbol ?? "",
                    Name = p.Nazwa,
                    PriceBrutto = p.CenaBrutto,
                    Quantity = p.Ilosc,
                    TaxRate = p.VatProc,
                    ReceiptId = d.Id.ToString(),
                    // tw_Rodzaj 8 — opakowanie zwrotne
                    IsPackaging = p.Rodzaj == 8 && settings.SubiektDetectPackagingByProductType
                }).ToList()
            };
        }

        private async Task<List<GtDocument>> QueryDocumentsAsync(FiscalUserSettings settings, int fiscalStatus, int limit, CancellationToken ct)
        {
            // Only the status enum value and the optional filter fragments are spliced into the
            // text; setting values are bound as parameters. A NULL dok_StatusFiskal counts as 0
            // (pending). The NIP comes from the payer's type-1 address, else from the buyer id on
            // the document.
            var sql = $"""
                SELECT TOP (@limit) d.dok_Id AS Id, d.dok_NrPelny AS NrPelny, d.dok_NrPelnyOryg AS NrOryg, d.dok_Uwagi AS Uwagi,
                       d.dok_DataWyst AS DataWyst, fp.fp_Nazwa AS Platnosc, ISNULL(a.adr_NIP, d.dok_NrIdentNabywcy) AS Nip,
                       k.kh_EMail AS Email, d.dok_Wystawil AS Wystawil, d.dok_WartBrutto AS WartBrutto
                FROM dok__Dokument d
                LEFT JOIN adr__Ewid a ON a.adr_IdObiektu = d.dok_PlatnikId AND a.adr_TypAdresu = 1
                LEFT JOIN kh__Kontrahent k ON k.kh_Id = d.dok_PlatnikId
                LEFT JOIN sl_FormaPlatnosci fp ON fp.fp_Id = d.dok_PlatnoscId
                WHERE d.dok_Typ IN @types AND d.dok_Status = {(int)SubiektDokumentStatus.Wykonany}
                  AND ISNULL(d.dok_StatusFiskal, 0) = @fiscalStatus
                  AND (@startDate IS NULL OR d.dok_DataWyst >= @startDate)
                  AND (@noCreators = 1 OR d.dok_Wystawil IN @creators)
                  AND (@noWarehouses = 1 OR d.dok_MagId IN @warehouses)
                {(settings.ERPSkipInvoicesWithNip ? NipSqlFilter.SubiektGt : "")}
                {(settings.ERPSkipWdtAndOssInvoices ? WdtOssSqlFilter.SubiektGt : "")}
                ORDER BY d.dok_DataWyst, d.dok_Id
                """;

            // Selected types replace the default PA and FS pair entirely.
            var types = settings.SelectedDocumentTypes.Count > 0 ? settings.SelectedDocumentTypes.ToArray() : DocumentTypes;
            await using var db = Open();
            // A limit of 0 means no cap. Empty creator and warehouse lists get one placeholder
            // value each, and the matching no-flag makes the IN test pass then. nipFaktury and
            // nipParagonyOd are not used by the main text; they are there for the optional filter
            // fragments.
            var rows = await db.QueryAsync<GtDocument>(new CommandDefinition(sql, new
            {
                limit = limit > 0 ? limit : int.MaxValue,
                types,
                fiscalStatus,
                startDate = settings.ERPStartDate,
                noCreators = settings.SelectedDocumentCreators.Count == 0 ? 1 : 0,
                creators = settings.SelectedDocumentCreators.DefaultIfEmpty("").ToArray(),
                noWarehouses = settings.SelectedWarehouseIds.Count == 0 ? 1 : 0,
                warehouses = settings.SelectedWarehouseIds.DefaultIfEmpty(0).ToArray(),
                nipFaktury = new[] { (int)SubiektDokumentTypeEnum.FS },
                nipParagonyOd = settings.ERPNipReceiptsFrom
            }, cancellationToken: ct));
            return rows.ToList();
        }

        public async Task<List<string>> GetPendingReceiptNumbers(CancellationToken ct = default)
        {
            var settings = fiscalSettingsResolver.GetFiscalUserSettings(false);
            // A limit of 0 returns every pending document, not just one cycle's worth.
            return (await QueryDocumentsAsync(settings, FiscalPending, 0, ct)).Select(d => d.NrPelny).ToList();
        }

        public async Task<bool> IsAwaitingFiscalization(string receiptId, CancellationToken ct = default)
        {
            await using var db = Open();
            // receiptId must be a decimal integer, or int.Parse throws FormatException. When no
            // document matches, the result is null and the method returns false.
            var status = await db.ExecuteScalarAsync<int?>(new CommandDefinition(
                "SELECT ISNULL(dok_StatusFiskal, 0) FROM dok__Dokument WHERE dok_Id = @id", new { id = int.Parse(receiptId) }, cancellationToken: ct));
            return status == FiscalPending;
        }

        public async Task<Dictionary<int, string>> GetWarehouses()
        {
            await using var db = Open();
            // Dapper maps columns to the value tuple by position, so the column order must stay
            // id, then name.
            var rows = await db.QueryAsync<(int Id, string Nazwa)>("SELECT mag_Id, mag_Nazwa FROM sl_Magazyn ORDER BY mag_Symbol");
            return rows.ToDictionary(r => r.Id, r => r.Nazwa ?? "");
        }

        public async Task<List<string>> GetDocumentCreators()
        {
            try
            {
                await using var db = Open();
                return (await db.QueryAsync<string>(
                    "SELECT DISTINCT dok_Wystawil FROM dok__Dokument WHERE dok_Wystawil IS NOT NULL AND dok_Wystawil <> '' ORDER BY dok_Wystawil")).ToList();
            }
            catch (Exception ex)
            {
                // Failures are logged and turned into an empty list, which callers cannot tell
                // apart from having no creators.
                logger.LogError("Subiekt GT: nie mogę pobrać listy wystawiających: {Message}", ex.Message);
                return [];
            }
        }

        public async Task SetReceipt(string receiptId, string receiptNumber, DateTime date, bool printerError, CancellationToken ct = default)
        {
            await using var db = Open();
            // Rows affected are not checked, so an unknown id changes nothing and raises no error.
            await db.ExecuteAsync(new CommandDefinition(
                "UPDATE dok__Dokument SET dok_StatusFiskal = @status WHERE dok_Id = @id",
                new { status = printerError ? FiscalError : FiscalDone, id = int.Parse(receiptId) }, cancellationToken: ct));
            logger.LogDebug("Subiekt GT: dokument {Id} oznaczony ({Status}), paragon {Number}.", receiptId, printerError ? "błąd" : "zafiskalizowany", receiptNumber);
        }

        public async Task<List<Receipt>> GetReceiptsWithFiscalError(CancellationToken ct = default)
        {
            var settings = fiscalSettingsResolver.GetFiscalUserSettings(false);
            // Positions are not read here, so each receipt carries an empty product list.
            return (await QueryDocumentsAsync(settings, FiscalError, 0, ct))
                .Select(d => ToReceipt(settings, d, []))
                .ToList();
        }

        public async Task ResetReceiptError(string receiptId, CancellationToken ct = default)
        {
            await using var db = Open();
            // Only a document still in error goes back to pending. A done or pending document is
            // left as it is.
            await db.ExecuteAsync(new CommandDefinition(
                "UPDATE dok__Dokument SET dok_StatusFiskal = @pending WHERE dok_Id = @id AND dok_StatusFiskal = @error",
                new { pending = FiscalPending, error = FiscalError, id = int.Parse(receiptId) }, cancellationToken: ct));
        }
    }
}
