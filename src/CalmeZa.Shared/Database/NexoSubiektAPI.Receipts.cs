/*
 * Reads fiscal receipts and related data from the Nexo SQL database with Dapper, and writes a
 * document's fiscal status back. GetReceiptsByFiscalStatus builds its WHERE clause step by step
 * from optional filters and returns receipt headers. Their ReceiptId values feed
 * GetReceiptPositions and GetReceiptHeaderTotals, which fetch line items and header-versus-lines
 * totals for the same documents. Each method gets the connection string from _appConfig and opens
 * its own SqlConnection, so the methods share no connection state. Most read methods log failures
 * and return an empty list, while GetWarehouses and SetFiscalStatusAndDeviceBySql log and rethrow.
 */
using System.Data;
using Dapper;
using CalmeZa.Shared.Database.SubiektModels;
using CalmeZa.Shared.Interfaces;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CalmeZa.Shared.Database
{
    public partial class NexoSubiektAPI : IErpStockAPI
    {
        /// <summary>
        /// Pobiera paragony o zadanym statusie fiskalnym.
        /// Domyślnie typ dokumentu zawężamy do PA/PI/PF (paragony).
        /// </summary>
        private async Task<List<SubiektReceipt>> GetReceiptsByFiscalStatus(
            int statusFiskal,
            bool onlyWithSubtitle,
            List<string> documentCreators,
            List<int> warehouseIds,
            List<int> documentTypes,
            bool onlyWithNotes,
            DateTime? startDate,
            bool skipInvoicesWithNip = false,
            int maxReceipts = 0,
            List<string> referenceExemptCreators = null,
            bool skipWdtAndOssInvoices = false,
            DateTime? nipReceiptsFrom = null)
        {
            // Mapujemy typy z parametru wejściowego — numery Subiektowe (21 = paragony)
            // na symbole Nexo (PA/PI/PF). Jeśli pusto, default = wszystkie paragony.
            List<string> docSymbols = documentTypes != null && documentTypes.Count > 0
                ? documentTypes.SelectMany(MapSubiektTypeToNexoSymbols).Distinct().ToList()
                : new List<string> { "PA", "PI", "PF" };

            // The list is empty when every number in documentTypes is unmapped, for example [5],
            // because each maps to an empty array. The method then returns an empty result without
            // querying, so a list of unknown types never widens to all receipts.
            if (docSymbols.Count == 0)
                return new List<SubiektReceipt>();

            // TOP is added only when maxReceipts is positive, so 0 or a negative value means no
            // limit. The Email column takes the first contact value containing '@' for the
            // document's subject, ordered by contact Id. Only when the subject has none does it
            // fall back to the receiver's contacts. The currency join keeps only PLN documents,
            // and the INNER JOIN also drops documents whose currency row is missing.
            string sql = $@"SELECT {(maxReceipts > 0 ? "TOP (@maxReceipts) " : "")}
    d.[Id] AS [ReceiptId],
    d.[NumerWewnetrzny_PelnaSygnatura] AS [ReceiptFullNr],
    ISNULL(d.[Podtytul], '') AS [OrderNumber],
    ISNULL(d.[Uwagi], '') AS [OrderNotes],
    COALESCE(d.[DataWprowadzenia], d.[DataWydaniaWystawienia]) AS [DateAdd],
    ISNULL(fp.[Nazwa], '') AS [PaymentMethod],
    ISNULL(p.[NIP], '') AS [Nip],
    -- E-mail kontrahenta dokumentu: podmiot, a gdy nie ma adresu — odbiorca (jak w Subiekcie GT).
    COALESCE(
        (SELECT TOP 1 k.[Wartosc]
           FROM {Schema}.[Kontakty] k
           WHERE k.[Podmiot_Id] = p.[Id] AND k.[Wartosc] LIKE '%@%'
           ORDER BY k.[Id]),
        (SELECT TOP 1 ko.[Wartosc]
           FROM {Schema}.[Kontakty] ko
           WHERE ko.[Podmiot_Id] = d.[OdbiorcaId] AND ko.[Wartosc] LIKE '%@%'
           ORDER BY ko.[Id])) AS [Email],
    ISNULL(d.[Wystawil], '') AS [Wystawil]
FROM {Schema}.[Dokumenty] d
LEFT JOIN {Schema}.[Podmioty] p ON d.[PodmiotId] = p.[Id]
LEFT JOIN {Schema}.[FormyPlatnosci] fp ON d.[FormaPlatnosciId] = fp.[Id]
INNER JOIN {Schema}.[Waluty] w ON d.[Dokument_Waluta_Id] = w.[Id]
WHERE d.[Symbol] IN @docSymbols
  AND d.[DokumentDS_StatusFiskalizacji] = @statusFiskal
  AND w.[Symbol] = 'PLN'";

            // Osoby z referenceExemptCreators są zwolnione z wymogu NR/Uwagi.
            bool hasReferenceExempts = referenceExemptCreators != null && referenceExemptCreators.Count > 0;

            // With exempt creators, a receipt passes if its subtitle is non-empty or its Wystawil
            // is in the list. For example, an empty Podtytul issued by an exempt person is kept,
            // while the same receipt from anyone else is dropped.
            if (onlyWithSubtitle)
            {
                sql += hasReferenceExempts
                    ? "\n  AND ((d.[Podtytul] IS NOT NULL AND d.[Podtytul] <> '') OR d.[Wystawil] IN @referenceExemptCreators)"
                    : "\n  AND d.[Podtytul] IS NOT NULL AND d.[Podtytul] <> ''";
            }

            // Same rule as the subtitle filter, applied to Uwagi. When both flags are set, each
            // condition must hold on its own, and an exempt creator satisfies both.
            if (onlyWithNotes)
            {
                sql += hasReferenceExempts
                    ? "\n  AND ((d.[Uwagi] IS NOT NULL AND d.[Uwagi] <> '') OR d.[Wystawil] IN @referenceExemptCreators)"
                    : "\n  AND d.[Uwagi] IS NOT NULL AND d.[Uwagi] <> ''";
            }

            // The IN clause is appended only for a non-empty list, so a null or empty
            // documentCreators means any creator. The same holds for warehouseIds.
            if (documentCreators != null && documentCreators.Count > 0)
            {
                sql += "\n  AND d.[Wystawil] IN @documentCreators";
            }

            if (warehouseIds != null && warehouseIds.Count > 0)
            {
                sql += "\n  AND d.[MagazynId] IN @warehouseIds";
            }

            // The date test uses the same COALESCE as the DateAdd column: DataWprowadzenia, and
            // DataWydaniaWystawienia when that is NULL. The filter therefore matches the date the
            // caller sees.
            if (startDate.HasValue)
            {
                sql += "\n  AND COALESCE(d.[DataWprowadzenia], d.[DataWydaniaWystawienia]) >= @startDate";
            }

            // Dokumenty kontrahentów z NIP-em (lub NIP UE) pomijamy, gdy są fakturami (nipFaktury)
            // albo gdy są starsze niż nipReceiptsFrom (null = bez ograniczenia daty).
            if (skipInvoicesWithNip)
            {
                // A row is kept when it is not an FS document and is on or after nipReceiptsFrom,
                // if one is given, or when both NIP and NIPUE are blank after trimming. Example:
                // an FS for a subject with NIP '123' is dropped. A PA with a NIP dated before
                // nipReceiptsFrom is dropped. A PA with no NIP at all is kept whatever its symbol
                // or date. Because p is a LEFT JOIN, a document with no subject has NULL NIPs,
                // counts as blank and is kept.
                sql += "\n  AND ((d.[Symbol] NOT IN @nipFaktury"
                     + "\n        AND (@nipParagonyOd IS NULL OR COALESCE(d.[DataWprowadzenia], d.[DataWydaniaWystawienia]) >= @nipParagonyOd))"
                     + "\n       OR (LTRIM(RTRIM(ISNULL(p.[NIP], ''))) = ''"
                     + "\n           AND LTRIM(RTRIM(ISNULL(p.[NIPUE], ''))) = ''))";
            }

            // Pomijamy dokumenty z transakcjami handlowymi WDT/OSS.
            if (skipWdtAndOssInvoices)
            {
                // ISNULL is needed because NULL NOT IN (...) evaluates to unknown in SQL. Without
                // it, documents with no trade transaction would be filtered out as well.
                sql += "\n  AND ISNULL(d.[TransakcjaHandlowaId], '00000000-0000-0000-0000-000000000000')"
                     + "\n      NOT IN ('F9781919-77D5-48B0-B1BD-C007E594BFCB', '582FA59D-3653-48F6-BBCC-EBBC09CE7AF8')";
            }

            // Sortujemy po wewnętrznym Id dla deterministycznego limitu
            if (maxReceipts > 0)
            {
                // Paragony bez pozycji nie zużywają limitu.
                sql += "\n  AND EXISTS (SELECT 1 FROM [ModelDanychContainer].[PozycjeDokumentu] poz WHERE poz.[Dokument_Id] = d.[Id])";
                // Ordering by Id makes TOP take the lowest Ids that match, so repeated calls over
                // unchanged data return the same batch. Without a limit no ORDER BY is added and
                // row order is unspecified.
                sql += "\n  ORDER BY d.[Id]";
            }

            // Everything from fetching the connection string to reading results sits inside the
            // try. A configuration failure is handled the same way as a query failure.
            try
            {
                string constr = await _appConfig.GetNexoConnectionStringAsync();
                await using var db = new SqlConnection(constr);

                // Dapper expands each list parameter into an IN list. All parameters are always
                // passed, but a null list is only referenced by SQL fragments that are added when
                // that list is non-empty. nipFaktury is the FS symbol set built from
                // MapSubiektTypeToNexoSymbols(2).
                var receipts = await db.QueryAsync<SubiektReceipt>(sql, new
                {
                    docSymbols = docSymbols,
                    documentCreators = documentCreators,
                    warehouseIds = warehouseIds,
                    startDate = startDate,
                    statusFiskal = statusFiskal,
                    maxReceipts = maxReceipts,
                    referenceExemptCreators = referenceExemptCreators,
                    nipFaktury = NexoFakturaSymbole,
                    nipParagonyOd = nipReceiptsFrom
                });
                return receipts.ToList();
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so a caller receives an empty list both when
                // nothing matches and when the query fails.
                _logger.LogError("Nexo: nie mogę pobrać paragonów (status fiskal {StatusFiskal}): {Message}",
                    statusFiskal, ex.Message);
                return new List<SubiektReceipt>();
            }
        }

        /// <summary>
        /// Mapowanie typu Subiekta (numer z UI) na symbole NEXO. Subiekt 2 = faktury (FS),
        /// Subiekt 21 = paragony (PA, PI, PF).
        /// </summary>
        public static readonly string[] NexoFakturaSymbole = MapSubiektTypeToNexoSymbols(2).ToArray();

        /// <summary>
        /// Any type other than 2 or 21 yields an empty sequence. SelectMany in
        /// GetReceiptsByFiscalStatus then contributes nothing for it. NexoFakturaSymbole is built
        /// from case 2.
        /// </summary>
        public static IEnumerable<string> MapSubiektTypeToNexoSymbols(int subiektType) => subiektType switch
        {
            2  => new[] { "FS" },                  // Faktura VAT
            21 => new[] { "PA", "PI", "PF" },      // Paragony
            _  => Array.Empty<string>()
        };

        /// <summary>
        /// Pobiera pozycje (linie) paragonów — SKU, nazwy, ceny brutto z rabatem i ilości.
        /// Joinowane zarówno przez AsortymentAktualnyId (aktualny katalog) jak i AsortymentWybranyId.
        /// </summary>
        public async Task<List<SubiektReceiptPosition>> GetReceiptPositions(List<int> receiptIds)
        {
            // A null or empty id list returns immediately, so no SQL is run with an empty IN list.
            if (receiptIds == null || receiptIds.Count == 0)
                return new List<SubiektReceiptPosition>();

            // Pobieramy pozycje z dokumentów, joinujemy z Asortymenty/AsortymentyHistoria,
            // z StawkiVat dla stawki VAT, z JednostkiMiarAsortymentow dla wariantu nazwy.
            // PRIORYTET NAZWY: JednostkaMiaryAsortymentu (nazwa dla urządzenia fiskalnego) → Asortymenty.Nazwa
            // → AsortymentyHistoria.Nazwa → surowy Opis.
            string sql = @"SELECT
    pd.[Dokument_Id] AS [ReceiptId],
    COALESCE(a.[Symbol], ah.[Symbol], '') AS [Sku],
    COALESCE(
        NULLIF(jma.[NazwaAsortymentuDlaUrzadzeniaFiskalnego], ''),
        NULLIF(a.[Nazwa], ''),
        NULLIF(ah.[Nazwa], ''),
        LTRIM(RTRIM(REPLACE(REPLACE(ISNULL(pd.[Opis], ''), CHAR(13), ''), CHAR(10), ' ')))
    ) AS [Name],
    ROUND(pd.[Cena_BruttoPoRabacie], 2) AS [GrossPriceAfterRebate],
    pd.[Ilosc] AS [Quantity],
    ROUND(sv.[Stawka] * 100, 2) AS [Vat],
    CAST(CASE WHEN ISNULL(a.[Rodzaj_Id], 0) = 3 THEN 1 ELSE 0 END AS BIT) AS [IsPackaging]
FROM [ModelDanychContainer].[PozycjeDokumentu] pd
LEFT JOIN [ModelDanychContainer].[Asortymenty] a
    ON pd.[AsortymentAktualnyId] = a.[Id]
LEFT JOIN [ModelDanychContainer].[AsortymentyHistoria] ah
    ON pd.[AsortymentWybranyId] = ah.[Id]
LEFT JOIN [ModelDanychContainer].[JednostkiMiarAsortymentow] jma
    ON pd.[JednostkaMiaryAsId] = jma.[Id]
LEFT JOIN [ModelDanychContainer].[StawkiVat] sv
    ON pd.[StawkaVatId] = sv.[Id]
WHERE pd.[Dokument_Id] IN @receiptIds
ORDER BY pd.[LP]";

            // The name falls back from the fiscal-device name of the unit to the current product
            // name, then the historical name, then the raw Opis. NULLIF turns empty strings into
            // NULL so COALESCE moves on. For Opis, CR is removed, LF becomes a space and the
            // result is trimmed, so 'Mug\r\nblack' becomes 'Mug black'. Vat is the rate times 100,
            // so 0.23 gives 23.00. IsPackaging is 1 only when the current product's Rodzaj_Id
            // equals 3. Rows are ordered by LP only, so lines from different receipts interleave,
            // and callers must group by ReceiptId.
            try
            {
                string constr = await _appConfig.GetNexoConnectionStringAsync();
                await using var db = new SqlConnection(constr);

                // The anonymous object's property name receiptIds matches the @receiptIds
                // parameter, which Dapper expands into the IN list.
                var positions = await db.QueryAsync<SubiektReceiptPosition>(sql, new { receiptIds });
                return positions.ToList();
            }
            catch (Exception ex)
            {
                _logger.LogError("Nexo: nie mogę pobrać pozycji paragonów: {Message}", ex.Message);
                return new List<SubiektReceiptPosition>();
            }
        }

        /// <summary>
        /// Nagłówek paragonu: oczekiwana suma (<c>Wartosc_BruttoPoRabacie</c>), suma pozycji i liczba pozycji.
        /// </summary>
        public async Task<List<SubiektReceiptHeaderTotal>> GetReceiptHeaderTotals(List<int> receiptIds)
        {
            // An empty input returns an empty list without touching the database.
            if (receiptIds == null || receiptIds.Count == 0)
                return new List<SubiektReceiptHeaderTotal>();

            // ExpectedTotal is the header value and PositionsSum adds the lines' values, so a
            // caller can compare them. For example, a header of 100.00 with lines of 60.00 and
            // 40.00 gives PositionsSum 100.00 and PositionCount 2. A receipt with no lines gets
            // PositionsSum 0 and PositionCount 0. An id with no document produces no row at all.
            string sql = @"SELECT
    d.[Id] AS [ReceiptId],
    ISNULL(d.[Wartosc_BruttoPoRabacie], 0) AS [ExpectedTotal],
    ISNULL((SELECT SUM(p.[Wartosc_BruttoPoRabacie])
            FROM [ModelDanychContainer].[PozycjeDokumentu] p
            WHERE p.[Dokument_Id] = d.[Id]), 0) AS [PositionsSum],
    (SELECT COUNT(*) FROM [ModelDanychContainer].[PozycjeDokumentu] p2
      WHERE p2.[Dokument_Id] = d.[Id]) AS [PositionCount]
FROM [ModelDanychContainer].[Dokumenty] d
WHERE d.[Id] IN @receiptIds";

            try
            {
                string constr = await _appConfig.GetNexoConnectionStringAsync();
                await using var db = new SqlConnection(constr);

                var totals = await db.QueryAsync<SubiektReceiptHeaderTotal>(sql, new { receiptIds });
                return totals.ToList();
            }
            catch (Exception ex)
            {
                _logger.LogError("Nexo: nie mogę pobrać sum nagłówków paragonów: {Message}", ex.Message);
                return new List<SubiektReceiptHeaderTotal>();
            }
        }

        /// <summary>
        /// DisplayId combines a letter chosen by TypeId with PlaceholderIndex. TypeId 2 with index
        /// 3 gives 'G3', and an unlisted TypeId such as 9 with index 3 gives '?3'.
        /// </summary>
        public sealed class NexoAdvancedFieldDto
        {
            public int Id { get; set; }
            public string Name { get; set; }
            public int TypeId { get; set; }
            public int PlaceholderIndex { get; set; }  // G3 -> 3, S5 -> 5
            public bool IsEditable { get; set; }
            public string TableName { get; set; }

            // Identyfikator w formie:
            // I{N}/G{N}/S{N}/D{N}/T{N}/B{N}.
            public string DisplayId => TypeId switch
            {
                1 => $"I{PlaceholderIndex}",
                2 => $"G{PlaceholderIndex}",
                3 => $"S{PlaceholderIndex}",
                4 => $"D{PlaceholderIndex}",
                5 => $"T{PlaceholderIndex}",
                6 => $"B{PlaceholderIndex}",
                _ => $"?{PlaceholderIndex}"
            };
        }

        public sealed class NexoFlagDto
        {
            public int Id { get; set; }
            public string? Name { get; set; }
            public string? Color { get; set; }
            public int Shape { get; set; }
            public bool IsQuickFlag { get; set; }
            public int? Domain { get; set; }
        }

        public sealed class NexoDeliveryMethodDto
        {
            public int Id { get; set; }
            public string? Name { get; set; }
            public string? Carrier { get; set; }
        }

        /// <summary>
        /// The three collections start empty, so they are never null unless a caller assigns null.
        /// SampleAsortymentyRow stays null until it is set.
        /// </summary>
        public sealed class SchemaDiagnosticResult
        {
            public List<string> AsortymentyColumns { get; set; } = new();
            public List<string> RodzajTables { get; set; } = new();
            public Dictionary<string, List<string>> RodzajTableColumns { get; set; } = new();
            public Dictionary<string, object?>? SampleAsortymentyRow { get; set; }
        }

        /// <summary>
        /// Stawka VAT i wartość brutto pozycji dokumentu.
        /// </summary>
        public sealed class DocPositionVatRow
        {
            /// <summary>
            /// AsortymentId is nullable, so a position with no product row can still carry its VAT
            /// rate id and gross value.
            /// </summary>
            public int? AsortymentId { get; set; }
            public Guid StawkaVatId { get; set; }
            public decimal Gross { get; set; }
        }

        private sealed class AddressRow
        {
            public string? Street { get; set; }
            public string? PostCode { get; set; }
            public string? City { get; set; }
        }

        // Wynik odczytu statusu VAT kontrahenta.
        private sealed class VatStatusRow
        {
            /// <summary>
            /// Nip and NipUe are nullable strings, while PodatnikUE is a plain bool that defaults
            /// to false.
            /// </summary>
            public string? Nip { get; set; }
            public string? NipUe { get; set; }
            public bool PodatnikUE { get; set; }
            public string? CountryCode { get; set; }
        }

        private sealed class KitComponentRow
        {
            public string ComponentSku { get; set; } = string.Empty;
            public decimal Quantity { get; set; }
        }

        private sealed class ProductMetaRow
        {
            /// <summary>
            /// Id is a long here, while the other DTOs in this file use int ids. StockBuffer is
            /// nullable, so an absent buffer stays distinct from zero.
            /// </summary>
            public long Id { get; set; }
            public string? Sku { get; set; }
            public string? Ean { get; set; }
            public string? Name { get; set; }
            public decimal WeightKilograms { get; set; }
            public decimal Volume { get; set; }
            public bool ForWebshop { get; set; }
            public bool ForAuction { get; set; }
            public decimal Vat { get; set; }
            public string? AFKey { get; set; }
            public decimal? StockBuffer { get; set; }
            public string? Location { get; set; }
        }

        /// <summary>
        /// Rekord wystawionego dokumentu — Id plus pełny numer z Nexo.
        /// </summary>
        public sealed record ExistingDocDto(int Id, string Number);

        /// <summary>
        /// Wiersz dokumentu testowego.
        /// </summary>
        public sealed class TestDocRow
        {
            public int Id { get; set; }
            public string Symbol { get; set; } = string.Empty;
            public string? Numer { get; set; }
            public string? Podtytul { get; set; }
            public int StatusId { get; set; }
        }

        public sealed class TestClientRow
        {
            public int Id { get; set; }
            public string? Name { get; set; }
            public string? Email { get; set; }
        }

        /// <summary>
        /// Wiersz słownika statusów dokumentów; <c>UsedOnZk</c> = status używany przy ZK.
        /// </summary>
        public sealed class NexoDocumentStatusDto
        {
            public int Id { get; set; }
            public string? Name { get; set; }
            public string? Mnemonic { get; set; }
            public int SortOrder { get; set; }
            public bool UsedOnZk { get; set; }
        }

        /// <summary>
        /// Nagłówek dokumentu ZK z danymi nabywcy, odbiorcy oraz adresami.
        /// </summary>
        public sealed class NexoZkHeaderDto
        {
            /// <summary>
            /// Every header field except DocId is nullable, so a ZK document with no buyer,
            /// receiver or address maps without error.
            /// </summary>
            public int DocId { get; set; }
            public string? FullNumber { get; set; }
            public string? Notes { get; set; }
            public string? CreatedBy { get; set; }
            public DateTime? DocumentDate { get; set; }
            public string? Currency { get; set; }
            public decimal? ExchangeRate { get; set; }
            public string? PaymentMethodName { get; set; }
            public int? DeliveryMethodId { get; set; }
            public string? DeliveryMethodName { get; set; }

            // Nabywca (Kontrahent)
            public int? BuyerId { get; set; }
            public string? BuyerName { get; set; }
            public string? BuyerNip { get; set; }
            public string? BuyerSymbol { get; set; }
            public string? BuyerEmail { get; set; }
            public string? BuyerPhone { get; set; }

            // Odbiorca (informacyjny)
            public int? ReceiverId { get; set; }
            public string? ReceiverName { get; set; }
            public string? ReceiverPhone { get; set; }

            // Adres wystawienia i wysyłki
            public string? BillAddressName { get; set; }
            public string? BillStreet { get; set; }
            public string? BillHouseNumber { get; set; }
            public string? BillFlatNumber { get; set; }
            public string? BillPostCode { get; set; }
            public string? BillCity { get; set; }
            public string? BillCountryCode { get; set; }

            public string? ShipAddressName { get; set; }
            public string? ShipStreet { get; set; }
            public string? ShipHouseNumber { get; set; }
            public string? ShipFlatNumber { get; set; }
            public string? ShipPostCode { get; set; }
            public string? ShipCity { get; set; }
            public string? ShipCountryCode { get; set; }
        }

        public sealed class NexoZkPositionDto
        {
            public int DocId { get; set; }
            public int LineNumber { get; set; }
            /// <summary>
            /// ProductId is nullable for lines that have no linked product, while Quantity,
            /// GrossPrice and VatRate are non-nullable decimals.
            /// </summary>
            public int? ProductId { get; set; }
            public string? Sku { get; set; }
            public string? Ean { get; set; }
            public string? Name { get; set; }
            public decimal Quantity { get; set; }
            public decimal GrossPrice { get; set; }
            public decimal VatRate { get; set; }
        }

        public sealed class NexoAsortymentTextFieldDto
        {
            public string Key { get; set; } = "";
            public string Label { get; set; } = "";
            public bool IsAdvanced { get; set; }
        }

        /// <summary>
        /// Zwraca listę magazynów: Id → Nazwa.
        /// Sortowanie po Symbol.
        /// </summary>
        public async Task<Dictionary<int, string>> GetWarehouses()
        {
            // The query orders by Symbol, but the result is returned as a dictionary keyed by Id.
            string sql = @"SELECT [Id], [Nazwa] FROM [ModelDanychContainer].[Magazyny] ORDER BY [Symbol]";

            try
            {
                string constr = await _appConfig.GetNexoConnectionStringAsync();
                await using var db = new SqlConnection(constr);
                var rows = await db.QueryAsync<object>(sql);
                var dict = new Dictionary<int, string>();
                // Rows are read as dynamic and Id is cast to int. A NULL Nazwa becomes an empty
                // string. A repeated Id would overwrite the earlier entry instead of throwing.
                foreach (dynamic? r in rows)
                {
                    int id = (int)r!.Id;
                    string? name = r.Nazwa as string;
                    dict[id] = name ?? "";
                }
                return dict;
            }
            catch (Exception ex)
            {
                _logger.LogError("Nexo: nie mogę pobrać magazynów: {Message}", ex.Message);
                // Unlike the receipt readers, this method rethrows after logging, so callers must
                // handle the exception.
                throw;
            }
        }

        /// <summary>
        /// Zwraca nazwy aktywnych, widocznych użytkowników Nexo z loginem — osoby wystawiające dokumenty.
        /// </summary>
        public async Task<List<string>> GetDocumentCreators()
        {
            // Only users who are not in the recycle bin, not hidden and have a non-empty login are
            // returned, sorted by name.
            string sql = @"SELECT U.[Nazwa]
FROM [ModelDanychContainer].[Uzytkownicy] AS U
WHERE U.[IsInRecycleBin] = 0
  AND U.[Ukryty] = 0
  AND U.[Login] IS NOT NULL
  AND U.[Login] <> ''
ORDER BY U.[Nazwa]";

            try
            {
                string constr = await _appConfig.GetNexoConnectionStringAsync();
                await using var db = new SqlConnection(constr);
                var names = await db.QueryAsync<string>(sql);
                // Blank or whitespace-only names are dropped in memory, after the SQL filters.
                return names.Where(name => !string.IsNullOrWhiteSpace(name)).ToList();
            }
            catch (Exception ex)
            {
                _logger.LogError("Nexo: nie mogę pobrać listy osób wystawiających: {Message}", ex.Message);
                return new List<string>();
            }
        }

        private sealed class SkuTypeRow
        {
            public string Symbol { get; set; } = string.Empty;
            public string? RodzajSymbol { get; set; }
        }

        /// <summary>
        /// The method overwrites the device id, fiscal status and fiscal document id of one
        /// document in a single UPDATE statement.
        /// </summary>
        public async Task SetFiscalStatusAndDeviceBySql(int docId, int status, string deviceId, string fiscalDocId)
        {
            string sql = @"UPDATE [ModelDanychContainer].[Dokumenty]
SET [DokumentDS_DeviceID] = @deviceId,
    [DokumentDS_StatusFiskalizacji] = @status,
    [FiscalDocID] = @fiscalDocId
WHERE [Id] = @docId;";

            try
            {
                string constr = await _appConfig.GetNexoConnectionStringAsync();
                await using var db = new SqlConnection(constr);
                // The affected row count is not checked, so an unknown docId completes without
                // error and changes nothing.
                await db.ExecuteAsync(sql, new { docId, status, deviceId, fiscalDocId });
            }
            catch (Exception ex)
            {
                // Failures are logged and rethrown, so a caller can tell whether the
                // status was recorded.
                _logger.LogError("Nexo: nie mogę zaktualizować statusu fiskalizacji dokumentu {DocId}: {Message}", docId, ex.Message);
                throw;
            }
        }
    }
}
