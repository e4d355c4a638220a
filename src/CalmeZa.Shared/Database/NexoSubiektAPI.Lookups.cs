using System.Data;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Dapper;
using CalmeZa.Shared.Interfaces;
using CalmeZa.Shared.UserInfo;
using CalmeZa.Shared.Database.SubiektModels;

namespace CalmeZa.Shared.Database;

public partial class NexoSubiektAPI : IErpStockAPI
{
    /// <summary>
    /// Odczyt migawki dokumentów KSH dla zamówienia (przed zapisem), z jawnym sukcesem
    /// lub porażką. Zwraca id + numer WEWNĘTRZNY (NumerWewnetrzny_PelnaSygnatura),
    /// posortowane po Id malejąco. Błąd zapytania → wyjątek, NIGDY pusta lista —
    /// pusta migawka mogłaby prowadzić do duplikatu przy ponowieniu.
    /// </summary>
    public async Task<List<OrderDocRow>> GetOrderDocsSnapshotAsync(long orderId, string orderIdKey)
    {
        // Ochrona przed „pełnym odczytem": pusty klucz → WHERE '' = ''
        // = TRUE dla KAŻDEGO wiersza Dokumenty bez Podtytułu. Pusty klucz = błąd, nie pusty wynik.
        if (string.IsNullOrWhiteSpace(orderIdKey))
            throw new InvalidOperationException($"Migawka dokumentów dla zamówienia {orderId}: pusty klucz zamówienia — przerywam (zapytanie zwróciłoby całą tabelę Dokumenty).");
        // Any failure, including opening the connection, is turned into an exception. Callers
        // never receive an empty list that could be mistaken for "no documents yet".
        try
        {
            await using var db = new SqlConnection(await _appConfig.GetNexoConnectionStringAsync());
            await db.OpenAsync();
            const string sql = @"SELECT
    Id,
    Symbol,
    __MdmDiscriminator__ AS Discriminator,
    NumerWewnetrzny_PelnaSygnatura AS Number,
    CAST(StatusDokumentuId AS int) AS StatusDokumentuId,
    CAST(FormaFaktury AS int) AS FormaFaktury
FROM [ModelDanychContainer].[Dokumenty]
WHERE Podtytul = @OrderIdKey OR NumerZewnetrzny = @OrderIdKey";
            var rows = await db.QueryAsync<OrderDocRow>(sql, new { OrderIdKey = orderIdKey }, commandTimeout: 60);
            // Newest document first. Ordering is done in memory because the SQL has no ORDER BY.
            return rows.OrderByDescending(r => r.Id).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError($"Błąd pobierania migawki dokumentów dla {orderId}: {ex.Message}");
            // The original exception is kept as InnerException; the message repeats it for the
            // log.
            throw new InvalidOperationException($"Migawka dokumentów zamówienia {orderId} nie powiodła się — przerywam operację (ochrona przed duplikatami): {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Szuka w ERP dokumentów, które zrealizowały dane ZK, po kolumnie
    /// [NumeryDokumentowRealizowanych]: dokładne „=" albo LIKE 'ZK/X/2026,%'
    /// (lista rozdzielona przecinkami, zaczynająca się od numeru ZK).
    /// Pusty numer → pusta lista; błąd zapytania → wyjątek.
    /// </summary>
    public async Task<List<OrderDocRow>> FindDocsRealizingZkAsync(string zkFullNumber)
    {
        // Unlike the snapshot, a blank number here means "nothing to search" and returns an empty
        // list rather than throwing.
        if (string.IsNullOrWhiteSpace(zkFullNumber)) return new List<OrderDocRow>();
        try
        {
            await using var db = new SqlConnection(await _appConfig.GetNexoConnectionStringAsync());
            await db.OpenAsync();
            // The two UNION ALL branches cannot return the same row. The first needs the column to
            // equal the number exactly, and the second needs a comma right after it, so no
            // de-duplication is needed.
            const string sql = @"SELECT Id, Symbol, __MdmDiscriminator__ AS Discriminator, NumerWewnetrzny_PelnaSygnatura AS Number,
       CAST(StatusDokumentuId AS int) AS StatusDokumentuId, CAST(FormaFaktury AS int) AS FormaFaktury
FROM [ModelDanychContainer].[Dokumenty]
WHERE NumeryDokumentowRealizowanych = @Zk
UNION ALL
SELECT Id, Symbol, __MdmDiscriminator__ AS Discriminator, NumerWewnetrzny_PelnaSygnatura AS Number,
       CAST(StatusDokumentuId AS int) AS StatusDokumentuId, CAST(FormaFaktury AS int) AS FormaFaktury
FROM [ModelDanychContainer].[Dokumenty]
WHERE NumeryDokumentowRealizowanych LIKE @ZkHead";
            // The head pattern only matches when the ZK number is first in the comma-separated
            // list, e.g. "ZK/5/2026" becomes "ZK/5/2026,%". A ZK listed second or later is not
            // found.
            var rows = await db.QueryAsync<OrderDocRow>(sql, new { Zk = zkFullNumber, ZkHead = zkFullNumber + ",%" }, commandTimeout: 60);
            // Dokumenty inne niż WZ przed WZ, każda grupa po Id malejąco.
            return rows.OrderBy(r => string.Equals(r.Symbol, "WZ", StringComparison.OrdinalIgnoreCase) ? 1 : 0)
                       .ThenByDescending(r => r.Id)
                       .ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError("Błąd wyszukiwania dokumentów realizujących ZK " + zkFullNumber + ": " + ex.Message);
            throw new InvalidOperationException("Wyszukiwanie dokumentów realizujących ZK " + zkFullNumber + " nie powiodło się — przerywam operację: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Lista kas fiskalnych — w NEXO zdefiniowane jako urządzenia zewnętrzne z Typ=2.
    /// Name z [Nazwa], adres serwera z [Serwer_Adres].
    /// </summary>
    public async Task<List<FiscalPrinterDto>> GetFiscalPrintersAsync()
    {
        await using var db = new SqlConnection(await _appConfig.GetNexoConnectionStringAsync());
        await db.OpenAsync();
        const string sql = @"SELECT
    Id,
    Nazwa AS Name,
    Model,
    Serwer_Adres AS ServerAddress
FROM [ModelDanychContainer].[UrzadzeniaZewnetrzne]
WHERE IsInRecycleBin = 0 AND Typ = 2";
        // Only non-deleted devices of type 2 are returned.
        var rows = await db.QueryAsync<FiscalPrinterDto>(sql);
        return rows.ToList();
    }

    /// <summary>
    /// Aktywne wzorce wydruków Nexo do mapowania na typy dokumentów. Zwraca
    /// Typ (int) wierszy w bazie; filtr po podanych typach odbywa się na serwerze.
    /// </summary>
    public async Task<List<NexoPrintTemplateDto>> GetDocPrintTemplatesForMappingAsync(int[] targetTypes)
    {
        await using var db = new SqlConnection(await _appConfig.GetNexoConnectionStringAsync());
        await db.OpenAsync();
        const string sql = @"SELECT
    Id,
    Nazwa AS Name,
    CAST(Typ AS int) AS DocumentTypeId
FROM [ModelDanychContainer].[WzorceWydrukow]
WHERE Typ IN @Types AND Aktywny = 1
ORDER BY Nazwa ASC";
        // Dapper expands @Types into a parameter list. An empty array yields a condition that
        // matches nothing, so the result is empty.
        var rows = await db.QueryAsync<NexoPrintTemplateDto>(sql, new { Types = targetTypes });
        return rows.ToList();
    }

    /// <summary>
    /// Sonda schematu pól własnych karty towaru: kolumny [PoleWlasne%] tabeli
    /// Asortymenty_PolaWlasneAsortyment (sys.columns) w kolejności column_id.
    /// Brak kolumn → domyślne PoleWlasne1..8.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetAsortymentCustomFieldColumnsAsync()
    {
        await using var conn = new SqlConnection(await _appConfig.GetNexoConnectionStringAsync());
        await conn.OpenAsync();
        const string sql = @"SELECT c.name
FROM sys.columns AS c
INNER JOIN sys.objects AS o ON o.object_id = c.object_id
INNER JOIN sys.schemas AS s ON s.schema_id = o.schema_id
WHERE s.name = 'ModelDanychContainer'
  AND o.name = 'Asortymenty_PolaWlasneAsortyment'
  AND c.name LIKE 'PoleWlasne%'
ORDER BY c.column_id";
        var rows = await conn.QueryAsync<string>(sql);
        var list = rows.ToList();
        // If the probe finds no matching columns, for example because the table or schema name
        // differs, the method falls back to the default eight slots rather than an empty list.
        if (list.Count == 0)
            return new[] { "PoleWlasne1", "PoleWlasne2", "PoleWlasne3", "PoleWlasne4", "PoleWlasne5", "PoleWlasne6", "PoleWlasne7", "PoleWlasne8" };
        return list;
    }

    /// <summary>
    /// Lista tekstowych pól własnych asortymentu NEXO do dropdownu mapowania:
    /// 8 prostych PoleWlasne1..8 podpisanych nazwą pola z metadanych Subiekta
    /// (KonfiguracjePolWlasnych2/StandardEntities), z adnotacją dla pól wyłączonych,
    /// plus pola zaawansowane z tabeli o sufiksie AsortymentAdv2TableSuffix.
    /// Błąd odczytu → log i zwrot tego, co zebrano.
    /// </summary>
    public async Task<List<NexoAsortymentTextFieldDto>> GetAsortymentTextFieldOptionsAsync()
    {
        var result = new List<NexoAsortymentTextFieldDto>();
        try
        {
            var labels = await GetAsortymentBasicFieldLabelsAsync();
            for (int i = 1; i <= 8; i++)
            {
                string key = $"PoleWlasne{i}";
                string label = key;
                if (labels.TryGetValue(key, out var meta))
                {
                    // The label is decorated only when the Subiekt name differs from the column
                    // key, e.g. "Kolor (PoleWlasne2)". A name equal to the key leaves just
                    // "PoleWlasne2".
                    if (!string.IsNullOrWhiteSpace(meta.Name) && !string.Equals(meta.Name.Trim(), key, StringComparison.OrdinalIgnoreCase))
                        label = meta.Name.Trim() + " (" + key + ")";
                    if (!meta.IsActive)
                        label += " — wyłączone w Subiekcie";
                }
                result.Add(new NexoAsortymentTextFieldDto { Key = key, Label = label, IsAdvanced = false });
            }

            // Pola zaawansowane na końcu listy, bez powtórzeń kluczy pól prostych.
            foreach (var adv in await GetNexoZkAdvancedFieldsAsync(AsortymentAdv2TableSuffix, new[] { 3 }))
            {
                var name = adv.Name?.Trim();
                if (string.IsNullOrEmpty(name)) continue;
                // An advanced field whose name equals a basic key such as "PoleWlasne3" is
                // dropped, so the dropdown keys stay unique between the two groups.
                if (result.Any(r => !r.IsAdvanced && string.Equals(r.Key, name, StringComparison.OrdinalIgnoreCase)))
                    continue;
                result.Add(new NexoAsortymentTextFieldDto { Key = name, Label = name + " (" + adv.DisplayId + ")", IsAdvanced = true });
            }
        }
        catch (Exception ex)
        {
            // On failure the method returns whatever was collected so far. The caller may get the
            // 8 basic fields without the advanced ones, or an empty list.
            _logger.LogError("Nie mogę pobrać listy tekstowych pól własnych asortymentu NEXO: " + ex.Message);
        }

        return result;
    }

    /// <summary>
    /// Etykiety podstawowych pól własnych asortymentu: Name (Property{N}Name) i widoczność
    /// (Property{N}Visibility) ze StandardEntities, klucz z Property{N}Id albo PoleWlasne{N}.
    /// Brak metadanych lub błąd odczytu → pusty słownik, dropdown pokaże same nazwy kolumn.
    /// </summary>
    private async Task<Dictionary<string, (string? Name, bool IsActive)>> GetAsortymentBasicFieldLabelsAsync()
    {
        var labels = new Dictionary<string, (string? Name, bool IsActive)>(StringComparer.OrdinalIgnoreCase);
        try
        {
            await using var conn = new SqlConnection(await _appConfig.GetNexoConnectionStringAsync());
            // Dapper opens the closed connection itself for the query and closes it afterwards.
            const string sql = @"SELECT TOP (1) se.*
FROM [ModelDanychContainer].[KonfiguracjePolWlasnych2] k
INNER JOIN [ModelDanychContainer].[StandardEntities] se ON se.[Id] = k.[MetadaneProstychPolWlasnych_Id]
WHERE k.[TypRozszerzanejEncji] = 'InsERT.Moria.ModelDanych.Asortyment'";
            // Dapper's untyped row implements IDictionary<string, object>, so columns of se.* can
            // be probed by name. Any Property{N} column that is absent is simply skipped.
            var row = await conn.QueryFirstOrDefaultAsync(sql) as IDictionary<string, object?>;
            if (row == null)
            {
                _logger.LogWarning("Nexo: brak metadanych podstawowych pól własnych asortymentu (KonfiguracjePolWlasnych2/StandardEntities) — lista pokaże same nazwy kolumn.");
                return labels;
            }
            for (int i = 1; i <= 8; i++)
            {
                // The dictionary key is the slot id stored in Property{N}Id, trimmed. If it is
                // missing, not a string or blank, the key falls back to PoleWlasne{N}, which is
                // the key the caller looks up.
                string? slot = row.TryGetValue($"Property{i}Id", out var dbIdObj) && dbIdObj is string dbIdStr && !string.IsNullOrWhiteSpace(dbIdStr)
                    ? dbIdStr.Trim()
                    : $"PoleWlasne{i}";
                string? name = row.TryGetValue($"Property{i}Name", out var nm) ? nm as string : null;
                // A missing Visibility column or a NULL value counts as active. Only an explicit
                // false marks the field as disabled.
                bool isActive = !row.TryGetValue($"Property{i}Visibility", out var v) || v == null || Convert.ToBoolean(v);
                labels[slot] = (name, isActive);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Nexo: nie mogę odczytać etykiet podstawowych pól własnych asortymentu — lista pokaże same nazwy kolumn: " + ex.Message);
        }
        return labels;
    }

    /// <summary>
    /// Słownik przyczyn korekt (PrzyczynyKorekt) bez pozycji z kosza, posortowany po nazwie.
    /// </summary>
    public async Task<List<NexoCorrectionReasonDto>> GetCorrectionReasonsAsync()
    {
        await using var db = new SqlConnection(await _appConfig.GetNexoConnectionStringAsync());
        const string sql = @"SELECT
    Id,
    Nazwa AS Name
FROM [ModelDanychContainer].[PrzyczynyKorekt]
WHERE IsInRecycleBin = 0
ORDER BY Nazwa";
        var rows = await db.QueryAsync<NexoCorrectionReasonDto>(sql);
        return rows.ToList();
    }

    /// <summary>
    /// Aktywni operatorzy NEXO (Uzytkownicy.Login): nieukryci, spoza kosza, z niepustym loginem.
    /// </summary>
    public async Task<List<NexoEmployeeDto>> GetActiveEmployeesAsync(UserSettings cfg)
    {
        await using var db = new SqlConnection(await _appConfig.GetNexoConnectionStringAsync(cfg));
        await db.OpenAsync();
        const string sql = @"SELECT
    U.[Login] AS Login,
    U.[Nazwa] AS DisplayName
FROM [ModelDanychContainer].[Uzytkownicy] AS U
WHERE U.[IsInRecycleBin] = 0
  AND U.[Ukryty] = 0
  AND U.[Login] IS NOT NULL
  AND U.[Login] <> ''
ORDER BY U.[Nazwa]";
        var rows = await db.QueryAsync<NexoEmployeeDto>(sql);
        return rows.ToList();
    }

    public async Task<byte[]> GetProductImage(long productId)
    {
        // Without an image provider, an empty array is returned instead of throwing. Callers must
        // treat a zero-length result as "no image".
        if (_imageProvider == null)
        {
            _logger.LogWarning("Nexo: GetProductImage({ProductId}) wywołane bez INexoImageProvider (DI) — zwracam pustą tablicę.", productId);
            return Array.Empty<byte>();
        }
        return await _imageProvider.GetMainImageAsync(productId);
    }

    /// <summary>
    /// This is a field-by-field copy. A property added to SubiektProduct is not copied unless it is
    /// also listed here.
    /// </summary>
    private static SubiektProduct CloneSubiektProduct(SubiektProduct src) => new()
    {
        Id = src.Id, Sku = src.Sku, Ean = src.Ean, Name = src.Name,
        WeightKilograms = src.WeightKilograms, Volume = src.Volume,
        ForWebshop = src.ForWebshop, ForAuction = src.ForAuction, Vat = src.Vat, AFKey = src.AFKey,
        Qty = src.Qty, QtyWithoutReservations = src.QtyWithoutReservations,
        Price = src.Price, IaiMinimalPrice = src.IaiMinimalPrice,
        Price1 = src.Price1, Price2 = src.Price2, Price3 = src.Price3, Price4 = src.Price4, Price5 = src.Price5,
        Price6 = src.Price6, Price7 = src.Price7, Price8 = src.Price8, Price9 = src.Price9, Price10 = src.Price10,
        Key = src.Key, WeightedAvgBuyPrice = src.WeightedAvgBuyPrice,
        LastGoodsReceivingPrice = src.LastGoodsReceivingPrice, Location = src.Location,
        AdditionalStock = src.AdditionalStock
    };

    public async Task UpdateProductName(long twId, string name)
    {
        // A blank name is ignored without logging, so a product can never be renamed to an empty
        // string.
        if (string.IsNullOrWhiteSpace(name)) return;
        var trimmedName = name.Trim();
        // The connection string is read once, before the loop, so every retry uses the same value.
        // Each attempt opens a fresh connection.
        var cs = await _appConfig.GetNexoConnectionStringAsync();
        var sql = "UPDATE [ModelDanychContainer].[Asortymenty] SET Nazwa = @name WHERE Id = @twId";
        int tries = 0;
        while (true)
        {
            tries++;
            try
            {
                await using var db = new SqlConnection(cs);
                await db.ExecuteAsync(sql, new { twId, name = trimmedName });
                break;
            }
            catch (Exception) when (tries <= 5) { await Task.Delay(5000); }
            catch (Exception final) { _logger.LogError($"Nie mogę zaktualizować nazwy asortymentu Nexo ID {twId}: {final.Message}"); return; }
        }
    }

    /// <summary>Minimalny smoke-test połączenia — open + SELECT 1.</summary>
    public async Task TestConnection()
    {
        var cs = await _appConfig.GetNexoConnectionStringAsync();
        await using var db = new SqlConnection(cs);
        await db.OpenAsync();
        // QuerySingleAsync throws unless exactly one row comes back, so a broken query fails even
        // before the value check.
        var probe = await db.QuerySingleAsync<int>("SELECT 1");
        if (probe != 1) throw new InvalidOperationException("Test connection Nexo: nieoczekiwany wynik z SELECT 1.");
    }

    /// <summary>
    /// Receipts awaiting fiscalisation (fiscal status 0), with the full input filtering.
    /// </summary>
    public Task<List<SubiektReceipt>> GetReceiptsForFiscalisation(
        bool onlyWithSubtitle = true,
        List<string>? documentCreators = null,
        List<int>? warehouseIds = null,
        List<int>? documentTypes = null,
        bool addCreditNoteToReceipts = false,
        DateTime? erpStartDate = null,
        bool skipInvoicesWithNip = false,
        int fetchLimit = 0,
        List<string>? noPrintCreators = null,
        bool skipWdtAndOssInvoices = false,
        DateTime? nipReceiptsFrom = null)
        => GetReceiptsByFiscalStatus(0, onlyWithSubtitle, documentCreators, warehouseIds,
            documentTypes, addCreditNoteToReceipts, erpStartDate, skipInvoicesWithNip, fetchLimit,
            noPrintCreators, skipWdtAndOssInvoices, nipReceiptsFrom);

    /// <summary>
    /// Odczyt dokumentów NEXO w stanie fiskalnym Error z filtrowaniem po podtytule,
    /// wystawiających, magazynach, typach dokumentów i dacie początkowej —
    /// bez filtrów zaciągnęłoby całe archiwum.
    /// </summary>
    public Task<List<SubiektReceipt>> GetReceiptsWithFiscalError(
        bool detectCreditNoteAndAddProductPrefix = false,
        List<string>? documentCreators = null,
        List<int>? warehouseIds = null,
        List<int>? documentTypes = null,
        DateTime? startDate = null)
        => GetReceiptsByFiscalStatus(CalmeZa.Shared.Database.SubiektModels.SubiektReceiptFiscalStatus.Error,
            detectCreditNoteAndAddProductPrefix, documentCreators, warehouseIds, documentTypes, false, startDate, false, 0, null, false, null);

    /// <summary>
    /// Returns false both when the document does not exist and when its status is not 0.
    /// </summary>
    public async Task<bool> IsAwaitingFiscalization(int docId)
    {
        await using var db = new SqlConnection(await _appConfig.GetNexoConnectionStringAsync());
        const string sql = @"SELECT COUNT(1) FROM [ModelDanychContainer].[Dokumenty] WHERE [Id] = @docId AND [DokumentDS_StatusFiskalizacji] = 0";
        // COUNT(1) always returns one row, so the scalar is never null.
        var count = await db.ExecuteScalarAsync<int>(sql, new { docId });
        return count > 0;
    }

    /// <summary>
    /// Setting the status back to 0 returns the document to the set read by
    /// GetReceiptsForFiscalisation. A missing id updates nothing and raises no error.
    /// </summary>
    public async Task ResetFiscalStatus(int docId)
    {
        await using var db = new SqlConnection(await _appConfig.GetNexoConnectionStringAsync());
        const string sql = @"UPDATE [ModelDanychContainer].[Dokumenty] SET [DokumentDS_StatusFiskalizacji] = 0 WHERE [Id] = @docId";
        await db.ExecuteAsync(sql, new { docId });
    }

}
