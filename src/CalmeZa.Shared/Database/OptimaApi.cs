/*
 * Reads sales documents from the ERP's SQL Server database with Dapper and writes fiscalisation
 * results back onto their headers. Every method opens its own short-lived SqlConnection from
 * ConnectionString, which is rebuilt from UserSettings on each access, so calls share no
 * connection state. Both public receipt queries delegate to GetReceiptsByStatus, which builds its
 * WHERE clause from optional filters, and GetReceiptPositions then loads line items for the
 * returned ids. SetFiscalStatusAndDeviceBySql moves a document out of the pending set and
 * ResetFiscalStatus moves a failed one back, forming a status cycle the queries rely on.
 */
using Dapper;
using CalmeZa.Shared.Database.SubiektModels;
using CalmeZa.Shared.UserInfo;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace CalmeZa.Shared.Database;

/// <summary>
/// Natywny klient bazy Optima.
///
/// Schemat Optimy:
/// - <c>CDN.TraNag</c> / <c>CDN.TraElem</c> – nagłówki i pozycje sprzedaży.
/// - <c>CDN.Magazyny</c> (Mag_MagId), <c>CDN.Operatorzy</c> w bazie
///   <c>CDN_KNF_Konfiguracja</c> (Ope_OpeID) – słowniki.
/// - <c>TrN_Rodzaj</c>: 305000 paragon, 302000 faktura VAT.
/// - Wynik fiskalizacji zapisujemy w <c>TrN_Fiskalna/TrN_FiskalnaErr</c> na nagłówku.
///
/// Zakres MVP API:
/// - <see cref="GetReceiptsForFiscalisation"/> – paragony do fiskalizacji.
/// - <see cref="SetFiscalStatusAndDeviceBySql"/> – zapis wyniku fiskalizacji.
/// </summary>
public class OptimaApi
{
    /// <summary>
    /// Written to TrN_FiskalnaErr for any status other than 1; an error code above zero is what
    /// GetReceiptsWithFiscalError and ResetFiscalStatus treat as a failed fiscalisation.
    /// </summary>
    private const int FISCAL_ERROR_FLAG = 9999;

    private readonly UserSettings _userSettings;
    private readonly ILogger<OptimaApi> _logger;

    public OptimaApi(UserSettings userSettings, ILogger<OptimaApi> logger)
    {
        _userSettings = userSettings;
        _logger = logger;
    }

    /// <summary>
    /// Built anew on every read, so edits to the shared UserSettings take effect on the next query
    /// without recreating this object.
    /// </summary>
    private string ConnectionString
    {
        get
        {
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = _userSettings.Server,
                InitialCatalog = _userSettings.DbName,
                TrustServerCertificate = true,
                Encrypt = SqlConnectionEncryptOption.Mandatory,
                MultipleActiveResultSets = true
            };

            // Integrated security is used either when requested or when no SQL login is set, so a
            // blank DbUser never sends an empty user name.
            if (_userSettings.WindowsAuth || string.IsNullOrWhiteSpace(_userSettings.DbUser))
            {
                builder.IntegratedSecurity = true;
            }
            else
            {
                builder.UserID = _userSettings.DbUser;
                // A null password becomes an empty string so the builder always receives a value.
                builder.Password = _userSettings.DbPassword ?? "";
            }

            return builder.ConnectionString;
        }
    }

    /// <summary>
    /// Throws on a failed open or an unexpected result; success is signalled only by returning
    /// normally.
    /// </summary>
    public async Task TestConnection()
    {
        await using var db = new SqlConnection(ConnectionString);
        await db.OpenAsync();
        var result = await db.QuerySingleAsync<int>("SELECT 1");
        if (result != 1)
        {
            throw new InvalidOperationException("Test connection Optima: nieoczekiwany wynik z SELECT 1.");
        }
    }

    /// <summary>
    /// Maps warehouse id to name; unlike the receipt queries, a database error here is logged and
    /// rethrown rather than swallowed.
    /// </summary>
    public async Task<Dictionary<int, string>> GetWarehouses()
    {
        const string sql = """
            SELECT
                [Mag_MagId] AS [Id],
                [Mag_Nazwa] AS [Nazwa]
            FROM [CDN].[Magazyny]
            ORDER BY [Mag_Symbol]
        """;
        try
        {
            await using var db = new SqlConnection(ConnectionString);
            var rows = await db.QueryAsync(sql);
            var result = new Dictionary<int, string>();
            foreach (var r in rows)
            {
                // Rows are dynamic, so this cast expects Mag_MagId to arrive as an int; a null
                // name becomes an empty string on the next line.
                int id = (int)r.Id;
                string nazwa = r.Nazwa as string ?? "";
                // Indexer assignment means a repeated id keeps the last name instead of throwing
                // as Add would.
                result[id] = nazwa;
            }
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError("Optima: nie mogę pobrać magazynów: {Message}", ex.Message);
            throw;
        }
    }

    public async Task<List<string>> GetDocumentCreators()
    {
        // Operators sit in a separate configuration database reached by a three-part name, so it
        // must be on the same server as the catalog in the connection string.
        const string sql = """
            SELECT [Ope_Nazwisko]
            FROM [CDN_KNF_Konfiguracja].[CDN].[Operatorzy]
            WHERE [Ope_Nazwisko] IS NOT NULL AND [Ope_Nazwisko] <> ''
            ORDER BY [Ope_Nazwisko]
        """;
        try
        {
            await using var db = new SqlConnection(ConnectionString);
            var rows = await db.QueryAsync<string>(sql);
            // SQL only drops empty strings; this also drops whitespace-only names and collapses
            // duplicate surnames shared by several operators.
            return rows.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError("Optima: nie mogę pobrać operatorów: {Message}", ex.Message);
            // Any failure yields an empty list, which callers cannot tell apart from a database
            // with no operators.
            return new List<string>();
        }
    }

    /// <summary>
    /// Returns documents not yet fiscalised (TrN_Fiskalna = 0); fetchLimit 0 means no limit.
    /// </summary>
    public Task<List<SubiektReceipt>> GetReceiptsForFiscalisation(
        bool onlyWithSubtitle = true,
        List<string>? documentCreators = null,
        List<int>? warehouseIds = null,
        List<int>? documentTypes = null,
        bool onlyWithNotes = false,
        DateTime? startDate = null,
        bool skipInvoicesWithNip = false,
        int fetchLimit = 0,
        List<string>? sourceDocumentCreators = null,
        bool skipWdtAndOssInvoices = false,
        DateTime? nipReceiptsFrom = null)
        => GetReceiptsByStatus(
            forErrors: false,
            onlyWithSubtitle: onlyWithSubtitle,
            documentCreators: documentCreators,
            warehouseIds: warehouseIds,
            documentTypes: documentTypes,
            onlyWithNotes: onlyWithNotes,
            startDate: startDate,
            skipInvoicesWithNip: skipInvoicesWithNip,
            maxReceipts: fetchLimit,
            referenceExemptCreators: sourceDocumentCreators,
            skipWdtAndOssInvoices: skipWdtAndOssInvoices,
            nipReceiptsFrom: nipReceiptsFrom);

    /// <summary>
    /// Selects documents already marked fiscalised but carrying an error code; unlike
    /// GetReceiptsForFiscalisation it applies no limit, NIP, export or exemption filters and
    /// defaults onlyWithSubtitle to false.
    /// </summary>
    public Task<List<SubiektReceipt>> GetReceiptsWithFiscalError(
        bool onlyWithSubtitle = false,
        List<string>? documentCreators = null,
        List<int>? warehouseIds = null,
        List<int>? documentTypes = null,
        DateTime? startDate = null)
        => GetReceiptsByStatus(
            forErrors: true,
            onlyWithSubtitle: onlyWithSubtitle,
            documentCreators: documentCreators,
            warehouseIds: warehouseIds,
            documentTypes: documentTypes,
            onlyWithNotes: false,
            startDate: startDate);

    /// <summary>
    /// Builds one SELECT from fixed conditions plus one AND clause per supplied filter and binds
    /// all values as Dapper parameters; lists used with IN are expanded by Dapper into one
    /// placeholder per element. Optional clauses are appended only for non-empty lists, so an empty
    /// filter means no restriction rather than no match.
    /// </summary>
    private async Task<List<SubiektReceipt>> GetReceiptsByStatus(
        bool forErrors,
        bool onlyWithSubtitle,
        List<string>? documentCreators,
        List<int>? warehouseIds,
        List<int>? documentTypes,
        bool onlyWithNotes,
        DateTime? startDate,
        bool skipInvoicesWithNip = false,
        int maxReceipts = 0,
        List<string>? referenceExemptCreators = null,
        bool skipWdtAndOssInvoices = false,
        DateTime? nipReceiptsFrom = null)
    {
        // documentTypes w UI Beldarel trzyma natywne typy Subiekta (2 = faktura, 21 = paragon).
        // Tłumaczymy na rodzaje Optimy; null/puste = domyślnie paragony (kanał fiskalizacji).
        int[] rodzaje;
        if (documentTypes != null && documentTypes.Count > 0)
        {
            // Example: documentTypes [2, 21, 2] yields the four invoice kinds plus the four
            // receipt kinds, eight values after Distinct.
            rodzaje = documentTypes.SelectMany(MapSubiektTypeToOptimaRodzaj).Distinct().ToArray();
            // Only unknown types were requested, e.g. [99]; returning early avoids querying with
            // an empty IN list and yields no documents.
            if (rodzaje.Length == 0)
            {
                return new List<SubiektReceipt>();
            }
        }
        else
        {
            // Without a type filter only receipt kinds are fetched, so invoices appear only when
            // type 2 is requested.
            rodzaje = PARAGON_RODZAJE;
        }

        // Pending documents have TrN_Fiskalna = 0; failed ones have TrN_Fiskalna = 1 with an error
        // code above zero, which SetFiscalStatusAndDeviceBySql writes for any status other than 1.
        string fiscalFilter = forErrors
            ? "AND t.[TrN_Fiskalna] = 1 AND ISNULL(t.[TrN_FiskalnaErr], 0) > 0"
            : "AND t.[TrN_Fiskalna] = 0";

        // Only fragments chosen in code are interpolated; caller values stay as @ parameters.
        // Aliases must match SubiektReceipt property names for Dapper's mapping. Base conditions
        // require the document to be out of the buffer, not cancelled and with a blank currency.
        string sql = $$"""
            SELECT {{(maxReceipts > 0 ? "TOP (@maxReceipts) " : "")}}
                t.[TrN_TrNID]      AS [ReceiptId],
                t.[TrN_NumerPelny] AS [ReceiptFullNr],
                ISNULL(t.[TrN_NumerObcy], '') AS [OrderNumber],
                ISNULL(t.[TrN_Opis], '')      AS [OrderNotes],
                t.[TrN_DataWys]    AS [DateAdd],
                ISNULL(fp.[FPl_Nazwa], N'Inny') AS [PaymentMethod],
                ISNULL(t.[TrN_PodNipE], '') AS [Nip],
                ISNULL(t.[TrN_OdbEmail], '') AS [Email],
                ISNULL(op.[Ope_Nazwisko], '') AS [Wystawil]
            FROM [CDN].[TraNag] t
            LEFT JOIN [CDN].[FormyPlatnosci] fp ON fp.[FPl_FPlId] = t.[TrN_FPlId]
            LEFT JOIN [CDN_KNF_Konfiguracja].[CDN].[Operatorzy] op ON op.[Ope_OpeID] = t.[TrN_OpeZalID]
            WHERE t.[TrN_Rodzaj] IN @rodzaje
              AND ISNULL(t.[TrN_Bufor], 0) = 0
              AND ISNULL(t.[TrN_Anulowany], 0) = 0
              AND ISNULL(LTRIM(RTRIM(t.[TrN_Waluta])), '') = ''
              {{fiscalFilter}}
            """;

        // The exemption list lets documents created by listed operators bypass the
        // reference-number and notes requirements; a document with no joined operator has a null
        // surname and is never exempt.
        bool refExempt = referenceExemptCreators != null && referenceExemptCreators.Count > 0;

        if (onlyWithSubtitle)
        {
            // Example: a document with an empty TrN_NumerObcy still passes when its creating
            // operator's surname is in referenceExemptCreators.
            sql += refExempt
                ? "\n  AND ((t.[TrN_NumerObcy] IS NOT NULL AND t.[TrN_NumerObcy] <> '') OR op.[Ope_Nazwisko] IN @referenceExemptCreators)"
                : "\n  AND t.[TrN_NumerObcy] IS NOT NULL AND t.[TrN_NumerObcy] <> ''";
        }

        if (onlyWithNotes)
        {
            sql += refExempt
                ? "\n  AND ((t.[TrN_Opis] IS NOT NULL AND t.[TrN_Opis] <> '') OR op.[Ope_Nazwisko] IN @referenceExemptCreators)"
                : "\n  AND t.[TrN_Opis] IS NOT NULL AND t.[TrN_Opis] <> ''";
        }

        // Filters on the source warehouse column TrN_MagZrdId, using ids of the kind GetWarehouses
        // returns.
        if (warehouseIds != null && warehouseIds.Count > 0)
        {
            sql += "\n  AND t.[TrN_MagZrdId] IN @warehouseIds";
        }

        if (documentCreators != null && documentCreators.Count > 0)
        {
            // Creators are matched by surname through a subquery, so all operators sharing a
            // listed surname are included.
            sql += "\n  AND t.[TrN_OpeZalID] IN (SELECT [Ope_OpeID] FROM [CDN_KNF_Konfiguracja].[CDN].[Operatorzy] WHERE [Ope_Nazwisko] IN @documentCreators)";
        }

        if (startDate.HasValue)
        {
            sql += "\n  AND t.[TrN_DataWys] >= @startDate";
        }

        // Dokumenty z NIP-em odbiorcy: faktury pomijamy, paragony bierzemy tylko
        // od daty nipReceiptsFrom (gdy podana). Dokumenty bez NIP-u przechodzą zawsze.
        if (skipInvoicesWithNip)
        {
            // A document passes if its recipient NIP is blank, or if it is not an invoice kind
            // and, when nipReceiptsFrom is set, is dated on or after it. Example: an invoice with
            // a NIP is dropped; a receipt with a NIP dated before nipReceiptsFrom is dropped; with
            // nipReceiptsFrom null that receipt passes.
            sql += "\n  AND ((t.[TrN_Rodzaj] NOT IN @nipFaktury" +
                "\n        AND (@nipParagonyOd IS NULL OR t.[TrN_DataWys] >= @nipParagonyOd))" +
                "\n     OR ISNULL(LTRIM(RTRIM(t.[TrN_PodNipE])), '') = '')";
        }

        // Pomijamy dokumenty WDT / OSS (TrN_Export = 3 lub 10).
        if (skipWdtAndOssInvoices)
        {
            // ISNULL makes documents with no export value count as 0, so they are kept.
            sql += "\n  AND ISNULL(t.[TrN_Export], 0) NOT IN (3, 10)";
        }

        if (maxReceipts > 0)
        {
            // EXISTS: bez pozycji fiskalizacja paragonu nie ma sensu.
            sql += "\n  AND EXISTS (SELECT 1 FROM [CDN].[TraElem] poz WHERE poz.[TrE_TrNId] = t.[TrN_TrNID])";
        }

        // ASC przy górnej granicy: limit bierze najstarsze, a nie najnowsze.
        sql += maxReceipts > 0
            ? "\nORDER BY t.[TrN_DataWys], t.[TrN_NumerPelny]"
            : "\nORDER BY t.[TrN_DataWys] DESC, t.[TrN_NumerPelny]";

        try
        {
            await using var db = new SqlConnection(ConnectionString);
            // Every filter value is supplied each time; clauses that were not appended simply
            // never reference theirs.
            var receipts = await db.QueryAsync<SubiektReceipt>(sql, new
            {
                rodzaje,
                warehouseIds,
                documentCreators,
                startDate,
                maxReceipts,
                referenceExemptCreators,
                nipFaktury = OptimaFakturaRodzaje,
                nipParagonyOd = nipReceiptsFrom
            });
            return receipts.ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError("Optima: nie mogę pobrać paragonów (forErrors={ForErrors}): {Message}", forErrors, ex.Message);
            // Errors are logged and swallowed, so a failing query looks to callers like no
            // documents to process.
            return new List<SubiektReceipt>();
        }
    }

    /// <summary>
    /// Loads line items for many documents in one query; a null or empty id list returns an empty
    /// list without touching the database.
    /// </summary>
    public async Task<List<SubiektReceiptPosition>> GetReceiptPositions(List<int> receiptIds)
    {
        if (receiptIds == null || receiptIds.Count == 0)
        {
            return new List<SubiektReceiptPosition>();
        }

        // Unit price is gross line value divided by quantity, rounded to two places, e.g. 10.00
        // for 3 units gives 3.33; a zero or null quantity gives 0 instead of a division error. A
        // null or empty item name falls back to the description with CR and LF removed. Rows come
        // grouped by document in line order.
        const string sql = """
            SELECT
                te.[TrE_TrNId] AS [ReceiptId],
                ISNULL(te.[TrE_TwrKod], '') AS [Sku],
                COALESCE(
                    NULLIF(te.[TrE_TwrNazwa], ''),
                    REPLACE(REPLACE(ISNULL(te.[TrE_TwrOpis], ''), CHAR(13), ''), CHAR(10), '')
                ) AS [Name],
                CAST(
                    ROUND(
                        CASE
                            WHEN ISNULL(te.[TrE_Ilosc], 0) = 0 THEN 0
                            ELSE te.[TrE_WartoscBrutto] / te.[TrE_Ilosc]
                        END
                    , 2)
                AS decimal(18,2)) AS [GrossPriceAfterRebate],
                te.[TrE_Ilosc] AS [Quantity],
                te.[TrE_Stawka] AS [Vat]
            FROM [CDN].[TraElem] te
            WHERE te.[TrE_TrNId] IN @receiptIds
            ORDER BY te.[TrE_TrNId], te.[TrE_Lp]
        """;

        try
        {
            await using var db = new SqlConnection(ConnectionString);
            // Each row carries its ReceiptId so callers can regroup positions by document.
            var positions = await db.QueryAsync<SubiektReceiptPosition>(sql, new { receiptIds });
            return positions.ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError("Optima: nie mogę pobrać pozycji paragonów: {Message}", ex.Message);
            return new List<SubiektReceiptPosition>();
        }
    }

    /// <summary>
    /// Optima przechowuje status fiskalizacji na nagłówku (TraNag.TrN_Fiskalna/FiskalnaErr).
    /// </summary>
    public async Task SetFiscalStatusAndDeviceBySql(int docId, int status, string deviceId, string fiscalDocId)
    {
        // Only status 1 counts as success; any other value, such as 0 or 2, records the error
        // flag.
        int fiscalErr = status == 1 ? 0 : FISCAL_ERROR_FLAG;

        // TrN_Fiskalna becomes 1 in both outcomes, so the document leaves the pending query either
        // way; a failure then shows only in GetReceiptsWithFiscalError until ResetFiscalStatus
        // clears it.
        const string sql = """
            UPDATE [CDN].[TraNag]
            SET [TrN_Fiskalna] = 1,
                [TrN_FiskalnaErr] = @fiscalErr
            WHERE [TrN_TrNID] = @docId
              AND [TrN_Rodzaj] IN @rodzaje
              AND ISNULL([TrN_Bufor], 0) = 0
              AND ISNULL([TrN_Anulowany], 0) = 0
        """;

        try
        {
            await using var db = new SqlConnection(ConnectionString);
            int updated = await db.ExecuteAsync(sql, new { docId, fiscalErr, rodzaje = FISKALIZOWANE_RODZAJE });
            // A missing row is only logged as a warning, so the caller carries on when the
            // document was excluded by kind, buffer or cancellation.
            if (updated == 0)
            {
                _logger.LogWarning("Optima: SetFiscalStatus dla doc {DocId} nie zaktualizował żadnego wiersza (poza buforem? anulowany? niewłaściwy rodzaj?).", docId);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("Optima: błąd zapisu statusu fiskalizacji doc {DocId}: {Message}", docId, ex.Message);
            // Database errors, unlike an unmatched row, propagate to the caller.
            throw;
        }
    }

    /// <summary>
    /// Czy dokument czeka jeszcze na fiskalizację w Optimie? True dla niefiskalizowanego,
    /// wystawionego i nieanulowanego dokumentu (ten sam warunek statusu co w
    /// <see cref="GetReceiptsForFiscalisation"/>).
    /// </summary>
    public async Task<bool> IsAwaitingFiscalization(int docId)
    {
        // Unlike the receipt queries, this check ignores document kind and currency and looks only
        // at status, buffer and cancellation.
        const string sql = """
            SELECT COUNT(1) FROM [CDN].[TraNag]
            WHERE [TrN_TrNID] = @docId
              AND [TrN_Fiskalna] = 0
              AND ISNULL([TrN_Bufor], 0) = 0
              AND ISNULL([TrN_Anulowany], 0) = 0
        """;
        // No try block here, so connection or query errors reach the caller directly.
        await using var db = new SqlConnection(ConnectionString);
        int count = await db.ExecuteScalarAsync<int>(sql, new { docId });
        return count > 0;
    }

    /// <summary>
    /// Reset fiskalizacji: cofa status dokumentu z błędem fiskalizacji (<c>TrN_FiskalnaErr &gt; 0</c>)
    /// do stanu niefiskalizowanego (Fiskalna=0, Err=NULL), żeby został ponownie wybrany przez
    /// <see cref="GetReceiptsForFiscalisation"/>.
    ///
    /// Dotyczy tylko dokumentów finalnych (<c>TrN_Finalny = 1</c>), fiskalizowanych rodzajów,
    /// poza buforem i nieanulowanych.
    /// </summary>
    public async Task ResetFiscalStatus(int docId)
    {
        // Example: a failed document with Fiskalna 1 and Err 9999 becomes 0 and NULL, and the next
        // GetReceiptsForFiscalisation call selects it again if its other filters still match.
        const string sql = """
            UPDATE [CDN].[TraNag]
            SET [TrN_Fiskalna] = 0,
                [TrN_FiskalnaErr] = NULL
            WHERE [TrN_TrNID] = @docId
              AND ISNULL([TrN_FiskalnaErr], 0) > 0
              AND [TrN_Finalny] = 1
              AND [TrN_Rodzaj] IN @rodzaje
              AND ISNULL([TrN_Bufor], 0) = 0
              AND ISNULL([TrN_Anulowany], 0) = 0
        """;

        try
        {
            await using var db = new SqlConnection(ConnectionString);
            // Both updates limit kinds to FISKALIZOWANE_RODZAJE, so receipts and invoices can be
            // marked or reset whatever documentTypes filter fetched them.
            int updated = await db.ExecuteAsync(sql, new { docId, rodzaje = FISKALIZOWANE_RODZAJE });
            if (updated == 0)
            {
                _logger.LogWarning("Optima: ResetFiscalStatus doc {DocId} nie zaktualizował żadnego wiersza (brak błędu, niefinalny, w buforze lub anulowany).", docId);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("Optima: błąd resetu statusu fiskalizacji doc {DocId}: {Message}", docId, ex.Message);
            throw;
        }
    }

    // Rodzaje dokumentów Optimy (TrN_Rodzaj):
    private static readonly int[] PARAGON_RODZAJE = { 305000, 305004, 305008, 305100 };
    private static readonly int[] FAKTURA_RODZAJE = { 302000, 302004, 302008, 302009 };
    /// <summary>
    /// Static initialisers run in declaration order, so this concatenation and OptimaFakturaRodzaje
    /// below rely on both arrays being declared above them; moving those declarations lower would
    /// leave them null here.
    /// </summary>
    private static readonly int[] FISKALIZOWANE_RODZAJE = PARAGON_RODZAJE.Concat(FAKTURA_RODZAJE).ToArray();

    /// <summary>
    /// Tłumaczy natywny typ dokumentu Subiekta (2 = faktura, 21 = paragon) na rodzaje Optimy.
    /// </summary>
    public static IEnumerable<int> MapSubiektTypeToOptimaRodzaj(int subiektType) => subiektType switch
    {
        2 => FAKTURA_RODZAJE,
        21 => PARAGON_RODZAJE,
        _ => Array.Empty<int>()
    };

    // Rodzaje faktur Optimy; przy skipInvoicesWithNip faktury z NIP-em odbiorcy są pomijane.
    public static readonly int[] OptimaFakturaRodzaje = MapSubiektTypeToOptimaRodzaj(2).ToArray();
}
