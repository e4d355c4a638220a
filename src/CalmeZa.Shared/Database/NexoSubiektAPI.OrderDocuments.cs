/*
 * Reads order-related data from the ERP's SQL Server database through Dapper: document statuses,
 * custom field definitions, ZK order headers and lines, document categories, single-column
 * document lookups and lookups of documents already tied to an order key. Each public method gets
 * the connection string from _appConfig and creates its own SqlConnection, disposed when the
 * method ends, so calls share no connection state. GetZkHeadersByFlagAsync picks the ZK headers,
 * and their DocId values are meant to feed GetZkPositionsAsync, whose rows come ordered by
 * document and line number for grouping. The list queries log failures and return an empty list,
 * the single-column lookups let exceptions propagate, and the two order-key lookups rethrow as
 * InvalidOperationException. ResolveAsortymentAdv2ColumnAsync runs on a connection passed in by
 * the caller and reports problems as an error string rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using CalmeZa.Shared.Interfaces;


namespace CalmeZa.Shared.Database;

public partial class NexoSubiektAPI : IErpStockAPI
{
    public async Task<List<NexoDocumentStatusDto>> GetNexoDocumentStatusesAsync()
    {
        // Any failure, including reading the connection string, is logged and turned into an empty
        // list, so callers cannot tell an error from a database with no matching statuses.
        try
        {
            var nexoConnectionString = await _appConfig.GetNexoConnectionStringAsync();
            await using var dbConnection = new SqlConnection(nexoConnectionString);

            // [Przejsciowy] = 0 — bez statusów przejściowych.
            const string sql = @"SELECT s.Id,
       s.Nazwa AS Name,
       s.Mnemonik AS Mnemonic,
       CAST(s.Kolejnosc AS int) AS SortOrder,
       CAST(CASE WHEN EXISTS (
            SELECT 1 FROM [ModelDanychContainer].[Dokumenty] d
            WHERE d.Symbol = 'ZK' AND d.StatusDokumentuId = s.Id
       ) THEN 1 ELSE 0 END AS bit) AS UsedOnZk
FROM [ModelDanychContainer].[StatusyDokumentow] s
WHERE s.Przejsciowy = 0
ORDER BY s.Kolejnosc, s.Nazwa";

            // UsedOnZk is worked out per status with an EXISTS over ZK documents and cast to bit,
            // so it maps to a boolean-like flag; rows come sorted by Kolejnosc and then by name.
            var result = await dbConnection.QueryAsync<NexoDocumentStatusDto>(sql);
            return result?.ToList() ?? new List<NexoDocumentStatusDto>();
        }
        catch (Exception ex)
        {
            _logger.LogError($"Nie mogę pobrać statusów dokumentów NEXO: {ex.Message}");
            return new List<NexoDocumentStatusDto>();
        }
    }

    public async Task<List<NexoAdvancedFieldDto>> GetNexoZkAdvancedFieldsAsync(string tableSuffix = "Dokumenty_PolaWlasneDokumentZK_Adv2", IReadOnlyCollection<int>? typeIds = null)
    {
        try
        {
            var nexoConnectionString = await _appConfig.GetNexoConnectionStringAsync();
            await using var dbConnection = new SqlConnection(nexoConnectionString);

            const string sql = @"SELECT p.Id,
       p.Name,
       CAST(p.TypeId AS int) AS TypeId,
       CAST(p.PlaceholderIndex AS int) AS PlaceholderIndex,
       p.IsEditable,
       e.TableName
FROM [ModelDanychContainer].[ExtensionProperties] p
INNER JOIN [ModelDanychContainer].[ExtensionEntities] e ON e.Id = p.EntityId
WHERE RIGHT(e.TableName, LEN(@TableSuffix)) = @TableSuffix
  AND p.TypeId IN @TypeIds
ORDER BY p.DisplayIndex, p.Name";

            // Dapper expands the TypeIds array into an IN list; null typeIds falls back to the
            // single type 3, while an explicitly empty collection makes the IN list match no rows.
            var parameters = new
            {
                TableSuffix = tableSuffix,
                TypeIds = (typeIds ?? new[] { 3 }).ToArray()  // 3=Tekst, 1=Całkowita, 4=Zmiennoprzecinkowa
            };

            var result = await dbConnection.QueryAsync<NexoAdvancedFieldDto>(sql, parameters);
            return result?.ToList() ?? new List<NexoAdvancedFieldDto>();
        }
        catch (Exception ex)
        {
            // The suffix is included in the log message because the same method also serves the
            // assortment fields through GetNexoAsortymentAdvancedFieldsAsync.
            _logger.LogError($"Nie mogę pobrać pól własnych zaawansowanych NEXO ({tableSuffix}): {ex.Message}");
            return new List<NexoAdvancedFieldDto>();
        }
    }

    // Tylko liczbowe (całkowita TypeId=1 / zmiennoprzecinkowa TypeId=4) — pod bufor stanu.
    public Task<List<NexoAdvancedFieldDto>> GetNexoAsortymentAdvancedFieldsAsync()
        => GetNexoZkAdvancedFieldsAsync(AsortymentAdv2TableSuffix, new[] { 1, 4 });

    // Rozwiązuje nazwę pola własnego (advanced property) na nazwę kolumny w Adv2.
    // Walidacja typu i istnienia kolumny gwarantuje SQL-identyfikator (nigdy wartość) — bezpiecznie sklejamy w statement.
    private async Task<(string? Column, string? Error)> ResolveAsortymentAdv2ColumnAsync(SqlConnection conn, string fieldName, AsortymentAdv2ValueKindEnum kind)
    {
        // The field name is trimmed before comparison, and the entity is found by the same
        // table-suffix match used in GetNexoZkAdvancedFieldsAsync.
        const string sql = @"SELECT TOP (1)
       CAST(p.TypeId AS int) AS TypeId,
       CAST(p.PlaceholderIndex AS int) AS PlaceholderIndex
FROM [ModelDanychContainer].[ExtensionProperties] p
INNER JOIN [ModelDanychContainer].[ExtensionEntities] e ON e.Id = p.EntityId
WHERE RIGHT(e.TableName, LEN(@TableSuffix)) = @TableSuffix
  AND p.Name = @FieldName";

        // Reading into a nullable tuple makes "no such field" come back as null instead of a
        // default (0, 0) tuple, which could not be told apart from a real row.
        var prop = await conn.QueryFirstOrDefaultAsync<(int TypeId, int PlaceholderIndex)?>(sql, new { TableSuffix = AsortymentAdv2TableSuffix, FieldName = fieldName.Trim() });
        if (prop == null)
            return (null, $"Pole własne zaawansowane \"{fieldName}\" nie istnieje na asortymencie w NEXO.");

        // Number accepts TypeId 1 or 4 and Text accepts only 3; any other kind value fails the
        // check and gets the "not text" message, since the message choice only tests for Number.
        bool typeOk = kind switch
        {
            AsortymentAdv2ValueKindEnum.Number => prop.Value.TypeId is 1 or 4,
            AsortymentAdv2ValueKindEnum.Text => prop.Value.TypeId == 3,
            _ => false
        };
        if (!typeOk)
            return (null, kind == AsortymentAdv2ValueKindEnum.Number
                ? $"Pole własne zaawansowane \"{fieldName}\" nie jest liczbowe (TypeId={prop.Value.TypeId}) — bufor stanu wymaga pola typu liczba."
                : $"Pole własne zaawansowane \"{fieldName}\" nie jest tekstowe (TypeId={prop.Value.TypeId}) — lokalizacja wymaga pola typu tekst.");

        // The column name is taken from NexoAdvancedFieldDto.DisplayId, so it follows whatever
        // name that property builds from TypeId and PlaceholderIndex.
        var candidateColumn = new NexoAdvancedFieldDto { TypeId = prop.Value.TypeId, PlaceholderIndex = prop.Value.PlaceholderIndex }.DisplayId;

        // The verify query checks sys.columns for that name in one fixed schema and table, so a
        // field whose definition changed without a matching column is rejected before its name is
        // ever used in a statement.
        const string verifySql = @"SELECT TOP (1) 1
FROM sys.columns c
JOIN sys.tables t ON t.object_id = c.object_id
JOIN sys.schemas s ON s.schema_id = t.schema_id
WHERE s.name = 'ModelDanychContainer'
  AND t.name = 'Asortymenty_PolaWlasneAsortyment_Adv2'
  AND c.name = @ColumnName";

        var exists = await conn.QueryFirstOrDefaultAsync<int?>(verifySql, new { ColumnName = candidateColumn });
        if (exists == null)
            return (null, $"Kolumna \"{candidateColumn}\" pola \"{fieldName}\" nie istnieje w tabeli {AsortymentAdv2TableSuffix} — możliwa zmiana definicji pola w Subiekcie (wymagany restart NEXO/integratora).");

        // Doubling ] is how T-SQL escapes a closing bracket inside a [bracket-quoted] identifier,
        // so the returned name is meant to be placed between square brackets.
        return (candidateColumn.Replace("]", "]]"), null);
    }

    // Belki ZK spełniające predykat ekspedycji (flaga + status):
    //  - [Dokument_FlagaWlasna_Id] = flag,
    //  - [StatusDokumentuId] ∈ statusIds (z konfiguracji),
    //  - [Podtytul] IS NULL/empty (nie wysłane do OMS),
    //  - [NumerZewnetrzny] IS NULL/empty.
    // Filtr maxAgeDays pomija zamówienia starsze niż zadany horyzont.
    public async Task<List<NexoZkHeaderDto>> GetZkHeadersByFlagAsync(int flagId, IEnumerable<int> statusIds, int maxAgeDays)
    {
        // A zero or negative flag id returns an empty list without touching the database.
        if (flagId <= 0)
            return new List<NexoZkHeaderDto>();

        // Null statusIds are treated as an empty list; the list is materialised once because it is
        // used both for the Count check and as the query parameter.
        var statusList = (statusIds ?? Enumerable.Empty<int>()).ToList();

        // The ship-to address uses the first non-null of receiver delivery address, receiver
        // address and buyer address; each contact subquery takes the entry marked Podstawowy
        // first, then the lowest Id; text columns fall back to empty strings and currency to PLN,
        // while ExchangeRate, DeliveryMethodId, ReceiverId and contact values can still be null.
        string sql = @"SELECT
    d.[Id]                                        AS [DocId],
    d.[NumerWewnetrzny_PelnaSygnatura]            AS [FullNumber],
    ISNULL(d.[Uwagi], '')                         AS [Notes],
    ISNULL(d.[Wystawil], '')                      AS [CreatedBy],
    COALESCE(d.[DataWprowadzenia], d.[DataWydaniaWystawienia]) AS [DocumentDate],
    ISNULL(w.[Symbol], 'PLN')                     AS [Currency],
    kw.[Kurs]                                     AS [ExchangeRate],
    ISNULL(fp.[Nazwa], '')                        AS [PaymentMethodName],
    d.[SposobDostawyId]                           AS [DeliveryMethodId],
    ISNULL(sd.[Nazwa], '')                        AS [DeliveryMethodName],

    d.[PodmiotId]                                 AS [BuyerId],
    ISNULL(p.[NazwaSkrocona], '')                 AS [BuyerName],
    ISNULL(p.[NIP], '')                           AS [BuyerNip],
    ISNULL(p.[Sygnatura_PelnaSygnatura], '')      AS [BuyerSymbol],
    (SELECT TOP 1 k.[Wartosc] FROM [ModelDanychContainer].[Kontakty] k
      WHERE k.[Podmiot_Id] = p.[Id] AND k.[Rodzaj_Id] = 3
      ORDER BY k.[Podstawowy] DESC, k.[Id])       AS [BuyerEmail],
    (SELECT TOP 1 k.[Wartosc] FROM [ModelDanychContainer].[Kontakty] k
      WHERE k.[Podmiot_Id] = p.[Id] AND k.[Rodzaj_Id] = 1
      ORDER BY k.[Podstawowy] DESC, k.[Id])       AS [BuyerPhone],

    d.[OdbiorcaId]                                AS [ReceiverId],
    ISNULL(o.[NazwaSkrocona], '')                 AS [ReceiverName],
    (SELECT TOP 1 k.[Wartosc] FROM [ModelDanychContainer].[Kontakty] k
      WHERE k.[Podmiot_Id] = o.[Id] AND k.[Rodzaj_Id] = 1
      ORDER BY k.[Podstawowy] DESC, k.[Id])       AS [ReceiverPhone],

    ISNULL(bh.[Nazwa], '')                        AS [BillAddressName],
    ISNULL(bs.[Ulica], '')                        AS [BillStreet],
    ISNULL(bs.[NrDomu], '')                       AS [BillHouseNumber],
    ISNULL(bs.[NrLokalu], '')                     AS [BillFlatNumber],
    ISNULL(bs.[KodPocztowy], '')                  AS [BillPostCode],
    ISNULL(bs.[Miejscowosc], '')                  AS [BillCity],
    ISNULL(bp.[KodPanstwaUE], '')                 AS [BillCountryCode],

    ISNULL(sh.[Nazwa], '')                        AS [ShipAddressName],
    ISNULL(ss.[Ulica], '')                        AS [ShipStreet],
    ISNULL(ss.[NrDomu], '')                       AS [ShipHouseNumber],
    ISNULL(ss.[NrLokalu], '')                     AS [ShipFlatNumber],
    ISNULL(ss.[KodPocztowy], '')                  AS [ShipPostCode],
    ISNULL(ss.[Miejscowosc], '')                  AS [ShipCity],
    ISNULL(sp.[KodPanstwaUE], '')                 AS [ShipCountryCode]

FROM [ModelDanychContainer].[Dokumenty] d
LEFT JOIN [ModelDanychContainer].[Podmioty]         p  ON p.[Id]  = d.[PodmiotId]
LEFT JOIN [ModelDanychContainer].[Podmioty]         o  ON o.[Id]  = d.[OdbiorcaId]
LEFT JOIN [ModelDanychContainer].[FormyPlatnosci]   fp ON fp.[Id] = d.[FormaPlatnosciId]
LEFT JOIN [ModelDanychContainer].[SposobyDostaw]    sd ON sd.[Id] = d.[SposobDostawyId]
LEFT JOIN [ModelDanychContainer].[Waluty]           w  ON w.[Id]  = d.[Dokument_Waluta_Id]
LEFT JOIN [ModelDanychContainer].[KursyWalutyDokumentu] kw ON kw.[Id] = d.[Dokument_KursWalutyDokumentu_Id]

LEFT JOIN [ModelDanychContainer].[AdresHistorie]          bh ON bh.[Id] = d.[AdresKontrahentaId]
LEFT JOIN [ModelDanychContainer].[AdresSzczegolyHistorie] bs ON bs.[AdresHistoria_Id] = bh.[Id]
LEFT JOIN [ModelDanychContainer].[Panstwa]                bp ON bp.[Id] = bh.[Panstwo_Id]

LEFT JOIN [ModelDanychContainer].[AdresHistorie]          sh
       ON sh.[Id] = COALESCE(d.[AdresDostawOdbiorcyId], d.[AdresOdbiorcyId], d.[AdresKontrahentaId])
LEFT JOIN [ModelDanychContainer].[AdresSzczegolyHistorie] ss ON ss.[AdresHistoria_Id] = sh.[Id]
LEFT JOIN [ModelDanychContainer].[Panstwa]                sp ON sp.[Id] = sh.[Panstwo_Id]

WHERE d.[Symbol] = 'ZK'
  AND d.[Dokument_FlagaWlasna_Id] = @FlagId
  AND ISNULL(d.[Podtytul], '') = ''
  AND ISNULL(d.[NumerZewnetrzny], '') = ''";

        // The status filter is added only for a non-empty list, so an empty list means any status
        // rather than none, avoiding an IN list that would match nothing.
        if (statusList.Count > 0)
            sql += "\n  AND d.[StatusDokumentuId] IN @StatusIds";
        // With maxAgeDays 14 only documents whose entry date, or issue date when entry is null, is
        // at or after the server's current time minus 14 days are kept; zero or negative disables
        // the age filter.
        if (maxAgeDays > 0)
            sql += "\n  AND COALESCE(d.[DataWprowadzenia], d.[DataWydaniaWystawienia]) >= DATEADD(day, -@MaxAgeDays, GETDATE())";
        // ORDER BY is appended last because the optional filters are concatenated onto the WHERE
        // clause before it.
        sql += "\nORDER BY d.[Id]";

        try
        {
            var nexoConnectionString = await _appConfig.GetNexoConnectionStringAsync();
            await using var dbConnection = new SqlConnection(nexoConnectionString);

            // All three values are always supplied, including ones the SQL may not reference when
            // a filter was left out.
            var result = await dbConnection.QueryAsync<NexoZkHeaderDto>(sql, new { FlagId = flagId, StatusIds = statusList, MaxAgeDays = maxAgeDays });
            return result?.ToList() ?? new List<NexoZkHeaderDto>();
        }
        catch (Exception ex)
        {
            _logger.LogError($"Nie mogę pobrać ZK oznaczonych flagą {flagId} do wysyłki do OMS: {ex.Message}");
            return new List<NexoZkHeaderDto>();
        }
    }

    public async Task<List<NexoZkPositionDto>> GetZkPositionsAsync(IEnumerable<int> docIds)
    {
        // Null or empty input returns an empty list without a query, which also avoids sending an
        // empty IN list.
        var ids = (docIds ?? Enumerable.Empty<int>()).ToList();
        if (ids.Count == 0)
            return new List<NexoZkPositionDto>();

        // Sku and Name fall back from the current assortment to the history entry and then, for
        // Name, to the line description with CR removed and LF turned into a space, so "Line
        // A\r\nLine B" becomes "Line A Line B"; Ean is the lowest-Id barcode over all units of the
        // product; VatRate 0.23 becomes 23.00, and a missing rate gives 0.
        const string sql = @"SELECT
    pd.[Dokument_Id]                       AS [DocId],
    pd.[LP]                                AS [LineNumber],
    pd.[AsortymentAktualnyId]              AS [ProductId],
    COALESCE(a.[Symbol], ah.[Symbol], '')  AS [Sku],
    (SELECT TOP 1 kk.[Kod]
       FROM [ModelDanychContainer].[KodyKreskowe] kk
       INNER JOIN [ModelDanychContainer].[JednostkiMiarAsortymentow] jm ON jm.[Id] = kk.[JednostkaMiaryAsortymentu_Id]
       WHERE jm.[Asortyment_Id] = a.[Id]
       ORDER BY kk.[Id])                   AS [Ean],
    COALESCE(
        NULLIF(a.[Nazwa], ''),
        NULLIF(ah.[Nazwa], ''),
        LTRIM(RTRIM(REPLACE(REPLACE(ISNULL(pd.[Opis], ''), CHAR(13), ''), CHAR(10), ' ')))
    )                                      AS [Name],
    pd.[Ilosc]                             AS [Quantity],
    ROUND(pd.[Cena_BruttoPoRabacie], 2)    AS [GrossPrice],
    ROUND(ISNULL(sv.[Stawka], 0) * 100, 2) AS [VatRate]
FROM [ModelDanychContainer].[PozycjeDokumentu] pd
LEFT JOIN [ModelDanychContainer].[Asortymenty] a  ON a.[Id]  = pd.[AsortymentAktualnyId]
-- Usługa jednorazowa: bez asortymentu, nazwa i symbol w AsortymentyHistoria (Jednorazowy = 1).
LEFT JOIN [ModelDanychContainer].[AsortymentyHistoria] ah ON ah.[Id] = pd.[AsortymentWybranyId]
LEFT JOIN [ModelDanychContainer].[StawkiVat]   sv ON sv.[Id] = pd.[StawkaVatId]
WHERE pd.[Dokument_Id] IN @DocIds
ORDER BY pd.[Dokument_Id], pd.[LP]";

        try
        {
            var nexoConnectionString = await _appConfig.GetNexoConnectionStringAsync();
            await using var dbConnection = new SqlConnection(nexoConnectionString);

            var result = await dbConnection.QueryAsync<NexoZkPositionDto>(sql, new { DocIds = ids });
            return result?.ToList() ?? new List<NexoZkPositionDto>();
        }
        catch (Exception ex)
        {
            _logger.LogError($"Nie mogę pobrać pozycji ZK do wysyłki do OMS: {ex.Message}");
            return new List<NexoZkPositionDto>();
        }
    }

    // Kategorie przypisane do typu dokumentu (KategoriaDokumentuKonfiguracja1), bez kategorii w koszu.
    public async Task<List<NexoDocumentCategoryDto>> GetNexoDocumentCategoriesAsync(string docTypeSymbol = "ZK")
    {
        try
        {
            var nexoConnectionString = await _appConfig.GetNexoConnectionStringAsync();
            await using var dbConnection = new SqlConnection(nexoConnectionString);

            // DISTINCT collapses a category linked to more than one matching configuration row
            // into a single entry; categories in the recycle bin are excluded.
            const string sql = @"SELECT DISTINCT k.Id, k.Nazwa AS Name
FROM [ModelDanychContainer].[KategorieDokumentow] k
INNER JOIN [ModelDanychContainer].[KategoriaDokumentuKonfiguracja1] kk ON kk.KategorieDokumentu_Id = k.Id
INNER JOIN [ModelDanychContainer].[Konfiguracje] kf ON kf.Id = kk.Konfiguracje_Id
WHERE kf.Symbol = @DocTypeSymbol
  AND k.IsInRecycleBin = 0
ORDER BY k.Nazwa";

            var result = await dbConnection.QueryAsync<NexoDocumentCategoryDto>(sql, new { DocTypeSymbol = docTypeSymbol });
            return result?.ToList() ?? new List<NexoDocumentCategoryDto>();
        }
        catch (Exception ex)
        {
            _logger.LogError($"Nie mogę pobrać kategorii dokumentów dla '{docTypeSymbol}' (Nexo): {ex.Message}");
            return new List<NexoDocumentCategoryDto>();
        }
    }

    /// <summary>
    /// No try/catch here: connection and query errors reach the caller, while a missing document
    /// and a NULL column both come back as null.
    /// </summary>
    public async Task<int?> GetDocumentCategoryIdAsync(int docId)
    {
        var nexoConnectionString = await _appConfig.GetNexoConnectionStringAsync();
        await using var dbConnection = new SqlConnection(nexoConnectionString);

        const string sql = @"SELECT KategoriaDokumentuId FROM [ModelDanychContainer].[Dokumenty] WHERE Id = @DocId";

        return await dbConnection.QueryFirstOrDefaultAsync<int?>(sql, new { DocId = docId });
    }

    /// <summary>
    /// Same pattern as GetDocumentCategoryIdAsync, reading SposobDostawyId; null covers both a
    /// missing document and an unset delivery method.
    /// </summary>
    public async Task<int?> GetDocumentDeliveryMethodIdAsync(int docId)
    {
        var nexoConnectionString = await _appConfig.GetNexoConnectionStringAsync();
        await using var dbConnection = new SqlConnection(nexoConnectionString);

        const string sql = @"SELECT SposobDostawyId FROM [ModelDanychContainer].[Dokumenty] WHERE Id = @DocId";

        return await dbConnection.QueryFirstOrDefaultAsync<int?>(sql, new { DocId = docId });
    }

    /// <summary>
    /// Same pattern again for OdbiorcaId; null covers both a missing document and a document
    /// without a separate receiver.
    /// </summary>
    public async Task<int?> GetDocumentOdbiorcaIdAsync(int docId)
    {
        var nexoConnectionString = await _appConfig.GetNexoConnectionStringAsync();
        await using var dbConnection = new SqlConnection(nexoConnectionString);

        const string sql = @"SELECT OdbiorcaId FROM [ModelDanychContainer].[Dokumenty] WHERE Id = @DocId";

        return await dbConnection.QueryFirstOrDefaultAsync<int?>(sql, new { DocId = docId });
    }

    public async Task<ExistingDocDto?> CheckExistDocForOrderAsync(long orderId, string orderIdKey, string docSymbol)
    {
        // UWAGA: orderIdKey = OrderIdKey z klienta, NIE orderId ze sklepu.
        try
        {
            var nexoConnectionString = await _appConfig.GetNexoConnectionStringAsync();
            await using var dbConnection = new SqlConnection(nexoConnectionString);
            await dbConnection.OpenAsync();

            // The key is searched in Podtytul and NumerZewnetrzny, the two columns
            // GetZkHeadersByFlagAsync requires to be empty, so a ZK found here by its key is not
            // picked up there; the highest Id wins when several match.
            const string sql = @"SELECT TOP 1
    Id,
    NumerWewnetrzny_PelnaSygnatura AS Number
FROM [ModelDanychContainer].[Dokumenty]
WHERE (Podtytul = @OrderIdKey OR NumerZewnetrzny = @OrderIdKey)
    AND Symbol = @DocSymbol
ORDER BY Id DESC";

            // Only orderIdKey and docSymbol drive the lookup; orderId appears only in log and
            // exception messages. The command gets a 60-second timeout.
            var result = await dbConnection.QueryFirstOrDefaultAsync<ExistingDocDto>(
                sql,
                new { OrderIdKey = orderIdKey, DocSymbol = docSymbol },
                commandTimeout: 60
            );

            // Null means nothing matched; errors never reach this line because they are rethrown
            // below.
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError($"Błąd wyszukiwania dokumentu dla {orderId}: {ex.Message}");
            // Błąd wyszukiwania przerywa operację zamiast traktować go jak brak dokumentu.
            throw new InvalidOperationException(
                $"Pre-check dokumentu dla zamówienia {orderId} nie powiódł się — przerywam operację (ochrona przed duplikatami): {ex.Message}", ex);
        }
    }

    // Dokument realizujący zamówienie (po NumeryZewnetrzneDokumentowRealizowanych, dowolny symbol poza ZK):
    // dokument sprzedaży preferowany przed WZ, potem najnowszy.
    // Pusty wynik = nic nie znaleziono; błąd wyszukiwania = wyjątek („nie wiem” ≠ „nie istnieje”).
    public async Task<RealizingDocDto?> FindRealizingDocForOrderAsync(long orderId, string orderIdKey)
    {
        // UWAGA: orderIdKey = OrderIdKey z klienta, NIE orderId ze sklepu.
        try
        {
            var nexoConnectionString = await _appConfig.GetNexoConnectionStringAsync();
            await using var dbConnection = new SqlConnection(nexoConnectionString);
            await dbConnection.OpenAsync();

            // The column holds comma-separated keys, so four patterns cover exact, first, middle
            // and last position; key A7 matches "A7", "A7,B2", "B2,A7,C1" and "B2,A7", but not
            // "A77,B2", because each pattern requires a comma or the column's start or end next to
            // the key.
            const string sql = @"SELECT TOP 1
    Id,
    NumerWewnetrzny_PelnaSygnatura AS Number,
    Symbol,
    CAST(FormaFaktury AS int) AS FormaFaktury
FROM [ModelDanychContainer].[Dokumenty]
WHERE Symbol <> 'ZK'
    AND (
        NumeryZewnetrzneDokumentowRealizowanych = @Key
        OR NumeryZewnetrzneDokumentowRealizowanych LIKE @KeyHead
        OR NumeryZewnetrzneDokumentowRealizowanych LIKE @KeyMid
        OR NumeryZewnetrzneDokumentowRealizowanych LIKE @KeyTail
    )
-- Gdy ZK realizuje i WZ, i faktura/paragon — preferuj dokument sprzedaży (PDF faktury/paragonu),
-- WZ tylko gdy brak dokumentu sprzedaży. Potem najnowszy (ORDER BY Id DESC).
ORDER BY CASE WHEN Symbol = 'WZ' THEN 1 ELSE 0 END, Id DESC";

            // FormaFaktury is cast to int in SQL so it maps onto the DTO as an integer, together
            // with Symbol for telling a sales document from a WZ.
            return await dbConnection.QueryFirstOrDefaultAsync<RealizingDocDto>(
                sql,
                new
                {
                    Key = orderIdKey,
                    KeyHead = orderIdKey + ",%",
                    KeyMid = "%," + orderIdKey + ",%",
                    KeyTail = "%," + orderIdKey
                },
                commandTimeout: 60
            );
        }
        catch (Exception ex)
        {
            _logger.LogError($"Błąd wyszukiwania dokumentu realizującego dla {orderId}: {ex.Message}");
            // The original exception is kept as the inner exception, and the wrapping stops the
            // caller from reading a failed lookup as "no realizing document".
            throw new InvalidOperationException(
                $"Wyszukiwanie dokumentu realizującego zamówienie {orderId} nie powiodło się — przerywam operację: {ex.Message}", ex);
        }
    }

}
