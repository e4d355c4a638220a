/*
 * Reads product data from the ERP's SQL Server database and turns it into a keyed dictionary of
 * SubiektProduct for the stock interface. GetProductsInfo loads the settings, then starts the
 * price, per-warehouse stock and optional EAN queries in parallel. It can also add quantities of
 * sets that can be built from their components. It then runs one metadata query whose optional
 * columns are spliced in from the settings, combines each row with its summed stock and prices,
 * and stores it under an EAN, AF or SKU key. At the end all quantities are truncated toward zero
 * and a negative stock buffer is clamped, and any exception outside the set calculation is logged
 * and rethrown.
 */
using System.Globalization;
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using CalmeZa.Shared.Database.SubiektModels;
using CalmeZa.Shared.Interfaces;
using CalmeZa.Shared.UserInfo;
using CalmeZa.Shared.Utilities;

namespace CalmeZa.Shared.Database
{
    public partial class NexoSubiektAPI : IErpStockAPI
    {
        /// <summary>
        /// Key choice: byEan wins over byAF, and byAF wins over the SKU. The returned dictionary
        /// compares keys case-insensitively.
        /// </summary>
        public async Task<Dictionary<string, SubiektProduct>> GetProductsInfo(
            string scenarioName,
            bool byAF,
            List<string>? _,
            bool byEan,
            bool reduced = false)
        {
            // The catch below only logs and rethrows, so callers still get the original exception.
            // A failed sub-query inside Task.WhenAll also lands there.
            try
            {
                // ============================================================
                // 1) WCZYTANIE KONFIGURACJI.
                // ============================================================
                UserSettings cfg = await _appConfig.GetAppConfigAsync();
                // The connection string is derived from the settings loaded just above, so the
                // settings must be read first.
                string connStr = await _appConfig.GetNexoConnectionStringAsync(cfg);

                // This connection is used for the Adv2 column lookups and the metadata query.
                // await using closes it whenever the try block is left, on success or on error.
                await using var conn = new SqlConnection(connStr);
                await conn.OpenAsync();

                // ============================================================
                // 2) CENNIKI — bulk per price list + deduplikacja.
                //
                // Do domyślnego cennika (DefaultSgtPriceId) dochodzą cenniki z mapowania
                // (PriceListMappings, pierwsze 10) oraz IaiMinimalSgtPriceId, deduplikowane
                // żeby ten sam cennik nie był pobierany dwukrotnie.
                // ============================================================
                var priceListIdsToFetch = new HashSet<int>();
                // The HashSet drops repeats, so a list that is both the default and a mapped or
                // minimal price list is requested only once. Ids of zero or below mean unset and
                // are skipped.
                if (cfg.DefaultSgtPriceId > 0) priceListIdsToFetch.Add(cfg.DefaultSgtPriceId);
                var mappings = cfg.PriceListMappings ?? new();
                // Only the first ten mappings are used, matching the Price1..Price10 slots filled
                // later. trimmedMappings is reused there, so slot order follows the order in the
                // settings.
                var trimmedMappings = mappings.Take(10).ToList();
                foreach (var m in trimmedMappings)
                {
                    // A mapping with a non-positive id is not fetched, but it still keeps its slot
                    // position in the later price loop.
                    if (m.ErpPriceListId > 0) priceListIdsToFetch.Add(m.ErpPriceListId);
                }
                if (cfg.IaiMinimalSgtPriceId > 0) priceListIdsToFetch.Add(cfg.IaiMinimalSgtPriceId);

                // ============================================================
                // 3) MAGAZYNY — domyślny jest wybrany w config (DefaultWarehouseId).
                // Jeżeli nie jest podany, GetProductsInfo zlicza stany
                // ze WSZYSTKICH dostępnych magazynów.
                // ============================================================
                List<int> warehouseIds = new();
                // A positive DefaultWarehouseId limits stock to that one warehouse. Otherwise
                // every warehouse returned by GetWarehouses is summed, and if that returns none,
                // warehouse stock stays zero for every product.
                if (cfg.DefaultWarehouseId > 0)
                {
                    warehouseIds.Add(cfg.DefaultWarehouseId);
                }
                else
                {
                    var warehouses = await GetWarehouses();
                    warehouseIds = warehouses.Keys.ToList();
                    _logger.LogInformation(
                        "Nexo: GetProductsInfo — DefaultWarehouseId nieustawione, sumuję stany ze wszystkich {Count} magazynów.",
                        warehouseIds.Count);
                }

                // ============================================================
                // 4) WYSŁANIE QUERY BULK STANÓW, CEN I KODÓW EAN.
                // Robimy równolegle: ceny + stan WSZYSTKICH magazynów + EAN-y, potem agregacja.
                // ============================================================
                var pricesTask = priceListIdsToFetch.Count > 0
                    ? GetPricesForMultiplePriceListsAsync(priceListIdsToFetch)
                    : Task.FromResult(new Dictionary<string, Dictionary<int, decimal>>());

                // One stock query is started per warehouse, all at once, and
                // DontSubtractReservationsFromStock is passed through. Each result maps a SKU to
                // its available and in-stock quantities.
                var stockTasks = warehouseIds
                    .Select(id => GetSkuStockWithoutReservationsAsync(id, cfg.DontSubtractReservationsFromStock))
                    .ToArray();

                // EANs are loaded only when results are keyed by EAN. Otherwise an already
                // completed empty map keeps the later code uniform.
                var eansTask = byEan
                    ? GetAllEansByAsortymentIdAsync()
                    : Task.FromResult(new Dictionary<int, List<string>>());

                // Waits for prices, EANs and every warehouse query together. If any of them
                // throws, WhenAll throws and the outer catch logs and rethrows, so no partial
                // result is returned.
                await Task.WhenAll(new Task[] { pricesTask, eansTask }.Concat(stockTasks));

                // All tasks have completed at this point, so awaiting them and reading Result
                // below return at once without blocking.
                var skuPrices = await pricesTask;
                Dictionary<string, (decimal QtyAvailable, decimal QtyInStock)>[] stockResults =
                    stockTasks.Select(t => t.Result).ToArray();
                var eansByAsortymentId = await eansTask;

                // Ilość kompletów możliwych do zmontowania ze składników.
                var componentSetQty = new Dictionary<string, (decimal QtyAvailable, decimal QtyInStock)>();
                // Set quantities are optional. A failure here is only logged as a warning and
                // componentSetQty stays empty, so sets keep just their own stock instead of
                // aborting the whole run.
                if (cfg.CalculateSetsFromComponents)
                {
                    try
                    {
                        componentSetQty = await GetSetsQtyFromElementsAsync(warehouseIds, cfg.DontSubtractReservationsFromStock);
                    }
                    catch (Exception setsEx)
                    {
                        _logger.LogWarning(
                            setsEx,
                            "Nexo: GetProductsInfo — wyliczanie ilości kompletów ze składników nie powiodło się. Stan kompletów = wyłącznie ich własny stock (bez doliczania możliwych do zmontowania).");
                    }
                }

                // Bufor stanu z pola własnego: kolumna Adv2 rozstrzygana dynamicznie
                // ze schematu bazy, odczytywana jako liczba.
                string? stockBufferColumn = null;
                // The stock buffer needs both the flag and a field name. The name is resolved
                // against the database schema as a numeric Adv2 column.
                if (cfg.AddSubiektAdditionalFieldValueToStock &&
                    !string.IsNullOrWhiteSpace(cfg.AdditionalStockFieldInSubiekt))
                {
                    var (resolvedBufferColumn, bufferError) = await ResolveAsortymentAdv2ColumnAsync(
                        conn, cfg.AdditionalStockFieldInSubiekt, AsortymentAdv2ValueKindEnum.Number);
                    // An unresolved column only skips the buffer for this run: stockBufferColumn
                    // stays null, the query selects a NULL buffer and the final clamp is not
                    // applied.
                    if (resolvedBufferColumn is null)
                    {
                        _logger.LogError(
                            $"Nexo: GetProductsInfo — bufor stanu z pola własnego POMINIĘTY w tym cyklu: {bufferError}");
                    }
                    else
                    {
                        stockBufferColumn = resolvedBufferColumn;
                    }
                }

                // ============================================================
                // 5) META PRODUKTÓW — kody kreskowe, klucze AF, flagi web/aukcja.
                // ============================================================
                var pwColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                {
                    "PoleWlasne1", "PoleWlasne2", "PoleWlasne3", "PoleWlasne4",
                    "PoleWlasne5", "PoleWlasne6", "PoleWlasne7", "PoleWlasne8",
                };
                string additionalIdentifierColumn = cfg.AdditionalProductIdentifierFieldInSubiekt;
                // AFKey is read only when the configured identifier is one of PoleWlasne1..8,
                // compared case-insensitively. Any other name makes the query return an empty
                // AFKey for every row.
                bool additionalKeyInExtra = !string.IsNullOrWhiteSpace(additionalIdentifierColumn) &&
                                            pwColumns.Contains(additionalIdentifierColumn);

                // Lokalizacja do OMS (UpdateLocationInOMS): najpierw PoleWlasne,
                // w pozostałych przypadkach kolumna Adv2 rozstrzygana dynamicznie jako tekst.
                string? locationColumn = null;
                string additionalLocationInExtra = string.Empty;
                if (cfg.UpdateLocationInOMS && !string.IsNullOrWhiteSpace(cfg.LocationFieldInSubiekt))
                {
                    string locName = cfg.LocationFieldInSubiekt.Trim();
                    // TryGetValue returns the spelling stored in pwColumns, so the column name
                    // spliced into SQL is the listed one; for example, a setting of "polewlasne3"
                    // becomes PoleWlasne3.
                    if (pwColumns.TryGetValue(locName, out var locPwFb))
                    {
                        additionalLocationInExtra = locPwFb;
                    }
                    else
                    {
                        // Names outside PoleWlasne1..8 are looked up as a text Adv2 column. If
                        // that lookup fails, Location is selected as an empty string for this run.
                        var (resolvedLocationColumn, locationError) = await ResolveAsortymentAdv2ColumnAsync(
                            conn, locName, AsortymentAdv2ValueKindEnum.Text);
                        if (resolvedLocationColumn is null)
                        {
                            _logger.LogError(
                                $"Nexo: GetProductsInfo — lokalizacja do OMS z pola własnego POMINIĘTA w tym cyklu: {locationError}");
                        }
                        else
                        {
                            locationColumn = resolvedLocationColumn;
                        }
                    }
                }

                // SQL meta: jeden wiersz per asortyment, podstawowy kod kreskowy.
                string additionalKeyExtraColumn = additionalKeyInExtra ? $"ISNULL(pw.[{additionalIdentifierColumn}], '')" : "''";
                // TRY_CAST returns NULL for buffer text that is not a number, so a bad value
                // leaves StockBuffer null for that row instead of failing the whole query.
                string bufferExtraColumn = stockBufferColumn != null ? $"TRY_CAST(adv.[{stockBufferColumn}] AS DECIMAL(18,4))" : "CAST(NULL AS DECIMAL(18,4))";
                // A PoleWlasne location takes precedence over an Adv2 one. Both cannot be set at
                // once, because the Adv2 lookup runs only when the name is not in pwColumns.
                string locationExtraColumn = additionalLocationInExtra != string.Empty
                    ? $"ISNULL(pw.[{additionalLocationInExtra}], '')"
                    : locationColumn != null ? $"ISNULL(adv.[{locationColumn}], '')" : "''";
                // Each join is added only when a selected column reads from it, so the aliases pw
                // and adv exist exactly when the expressions above reference them.
                string joinDodatkowe = additionalKeyInExtra || additionalLocationInExtra != string.Empty ? "LEFT JOIN [ModelDanychContainer].[Asortymenty_PolaWlasneAsortyment] pw WITH (NOLOCK) ON pw.[Id] = a.[Id]" : string.Empty;
                string joinExtraColumns = stockBufferColumn != null || locationColumn != null ? "LEFT JOIN [ModelDanychContainer].[Asortymenty_PolaWlasneAsortyment_Adv2] adv WITH (NOLOCK) ON adv.[Id] = a.[Id]" : string.Empty;

                // Returns one row per product. Products in the recycle bin or with a null or empty
                // Symbol are excluded, and the left joins keep products that have no VAT rate,
                // barcode or custom fields.
                string sql = $@"
                    SELECT
                        a.[Id]                                          AS [Id],
                        a.[Symbol]                                      AS [Sku],
                        ISNULL(ean.[Kod], '')                           AS [Ean],
                        ISNULL(a.[Nazwa], '')                           AS [Name],
                        CAST(0 AS DECIMAL(18,4))                        AS [WeightKilograms],
                        CAST(0 AS DECIMAL(18,4))                        AS [Volume],
                        CAST(ISNULL(a.[SklepInternetowy], 0) AS BIT)    AS [ForWebshop],
                        CAST(ISNULL(a.[SerwisAukcyjny], 0) AS BIT)      AS [ForAuction],
                        ISNULL(sv.[Stawka] * 100, 0)                    AS [Vat],
                        {additionalKeyExtraColumn}                                        AS [AFKey],
                        {bufferExtraColumn}                                    AS [StockBuffer],
                        {locationExtraColumn}                                  AS [Location]
                    FROM {Schema}.[Asortymenty] a WITH (NOLOCK)
                    LEFT JOIN {Schema}.[StawkiVat] sv WITH (NOLOCK)
                        ON sv.[Id] = a.[StawkaVatSprzedaz_Id]
                    LEFT JOIN (
                        -- Podstawowy kod kreskowy: KodyKreskowe.JednostkaMiaryAsortymentuZKodemPodstawowym_Id
                        -- wskazuje na jednostkę miary, dla której ten kod jest podstawowy (FK do
                        -- JednostkiMiarAsortymentow). INNER JOIN automatycznie odsiewa nie-podstawowe
                        -- (NULL FK). MAX(Kod) zabezpiecza przed teoretycznymi duplikatami per asortyment.
                        SELECT jma.[Asortyment_Id] AS [AsortymentId], MAX(kk.[Kod]) AS [Kod]
                        FROM {Schema}.[KodyKreskowe] kk WITH (NOLOCK)
                        INNER JOIN {Schema}.[JednostkiMiarAsortymentow] jma WITH (NOLOCK)
                            ON jma.[Id] = kk.[JednostkaMiaryAsortymentuZKodemPodstawowym_Id]
                        WHERE kk.[Kod] IS NOT NULL AND kk.[Kod] <> ''
                        GROUP BY jma.[Asortyment_Id]
                    ) ean ON ean.[AsortymentId] = a.[Id]
                    {joinDodatkowe}
                    {joinExtraColumns}
                    WHERE a.[IsInRecycleBin] = 0
                      AND a.[Symbol] IS NOT NULL
                      AND a.[Symbol] <> ''";

                // Dapper maps the result columns by alias onto ProductMetaRow, so the aliases in
                // the query must match its property names.
                var productsRaw = (await conn.QueryAsync<ProductMetaRow>(sql)).ToList();

                // ============================================================
                // 6) AGREGACJA STANÓW — suma z magazynów, dwie definicje stanu:
                // pełny / bez rezerwacji.
                // ============================================================
                var productsInfo = new Dictionary<string, SubiektProduct>(StringComparer.OrdinalIgnoreCase);

                // Rows are processed in query order. When a key repeats, the first row supplies
                // every field except the two quantities, which are summed.
                foreach (var row in productsRaw)
                {
                    // The SKU is looked up unchanged in the stock, set and price maps, and is
                    // upper-cased only when stored on the product.
                    string sku = row.Sku ?? String.Empty;

                    // Suma stanu ze wszystkich uwzględnionych magazynów (Qty i QtyWithoutReservations).
                    decimal totalStockBeforeSets = 0m;
                    decimal totalStockBeforeSetsWithoutReservations = 0m;
                    // Example: a SKU with (3, 5) in one warehouse and (2, 2) in another gives Qty
                    // 5 and QtyWithoutReservations 7 before sets are added.
                    foreach (var stockMap in stockResults)
                    {
                        if (stockMap.TryGetValue(sku, out var pair))
                        {
                            totalStockBeforeSets += pair.QtyAvailable;
                            totalStockBeforeSetsWithoutReservations += pair.QtyInStock;
                        }
                    }

                    // Ilość kompletów wyliczona ze składników.
                    if (componentSetQty.TryGetValue(sku, out var componentPair))
                    {
                        // Buildable sets are added on top of the set's own warehouse stock, in
                        // both quantity definitions.
                        totalStockBeforeSets += componentPair.QtyAvailable;
                        totalStockBeforeSetsWithoutReservations += componentPair.QtyInStock;
                    }

                    // Cennik per SKU — z bulk-query.
                    skuPrices.TryGetValue(sku, out var prices);

                    // prices is null when the SKU has no price entry, and GetPriceFromDict
                    // receives that null along with the list id. StockBuffer is stored as
                    // invariant-culture text, e.g. "12.5000", and is clamped at the end.
                    var product = new SubiektProduct
                    {
                        Id = row.Id,
                        Sku = sku.ToUpperInvariant(),
                        Ean = row.Ean ?? String.Empty,
                        Name = row.Name?.Trim() ?? String.Empty,
                        WeightKilograms = row.WeightKilograms,
                        Volume = row.Volume,
                        ForWebshop = row.ForWebshop,
                        ForAuction = row.ForAuction,
                        Vat = row.Vat,
                        AFKey = row.AFKey ?? String.Empty,
                        Qty = totalStockBeforeSets,
                        QtyWithoutReservations = totalStockBeforeSetsWithoutReservations,
                        Price = GetPriceFromDict(cfg.DefaultSgtPriceId, prices),
                        IaiMinimalPrice = GetPriceFromDict(cfg.IaiMinimalSgtPriceId, prices),
                        AdditionalStock = row.StockBuffer?.ToString(CultureInfo.InvariantCulture),
                        Location = row.Location?.Trim() ?? String.Empty,
                    };

                    // Mapping i fills slot Price(i+1); for example, the third mapping becomes
                    // Price3. The i < 10 check matches the Take(10) above.
                    for (int i = 0; i < trimmedMappings.Count && i < 10; i++)
                    {
                        decimal v = GetPriceFromDict(trimmedMappings[i].ErpPriceListId, prices);
                        switch (i + 1)
                        {
                            case 1: product.Price1 = v; break;
                            case 2: product.Price2 = v; break;
                            case 3: product.Price3 = v; break;
                            case 4: product.Price4 = v; break;
                            case 5: product.Price5 = v; break;
                            case 6: product.Price6 = v; break;
                            case 7: product.Price7 = v; break;
                            case 8: product.Price8 = v; break;
                            case 9: product.Price9 = v; break;
                            case 10: product.Price10 = v; break;
                        }
                    }

                    // ============================================================
                    // 7) GRUPOWANIE WEDŁUG EAN — wielokrotne EAN-y → wiele kluczy.
                    // ============================================================
                    if (byEan)
                    {
                        // In EAN mode, a product with no EAN in eansByAsortymentId is left out of
                        // the result. The id is cast to int because that map is keyed by int.
                        if (eansByAsortymentId.TryGetValue((int)row.Id, out var eans) && eans.Count > 0)
                        {
                            foreach (var ean in eans)
                            {
                                var key = ProductKey.Normalize(ean, cfg.TrimProductKeys);
                                if (string.IsNullOrWhiteSpace(key)) continue;
                                // When several products share an EAN, the first one keeps it and
                                // later ones are skipped without adding their stock, unlike the
                                // SKU/AF branch below.
                                if (productsInfo.ContainsKey(key)) continue;

                                // Each EAN gets its own copy so that Ean and Key can differ per
                                // entry. The normalized key also replaces the primary barcode in
                                // Ean.
                                var copy = CloneSubiektProduct(product);
                                copy.Ean = key;
                                copy.Key = key;
                                productsInfo[key] = copy;
                            }
                        }
                    }
                    else
                    {
                        // Klucz według AF (gdy byAF=true) lub SKU — wielkrotne produkty razem (suma stocków).
                        product.Key = ProductKey.Normalize(byAF ? product.AFKey : product.Sku, cfg.TrimProductKeys);
                        // Rows whose key is blank after normalization are not added to the result.
                        if (string.IsNullOrWhiteSpace(product.Key)) continue;

                        // A repeated key merges into the first product. For example, two rows with
                        // Qty 4 and 6 under one AF key give 10, while name, prices and location
                        // stay those of the first row.
                        if (productsInfo.TryGetValue(product.Key, out var existing))
                        {
                            existing.Qty += product.Qty;
                            existing.QtyWithoutReservations += product.QtyWithoutReservations;
                        }
                        else
                        {
                            productsInfo[product.Key] = product;
                        }
                    }
                }

                // SUBIEKT: na ostatnim etapie wszystkie stany zaokrąglamy w kierunku zera.
                foreach (var item in productsInfo.Values)
                {
                    // MidpointRounding.ToZero truncates every fraction, not just halves: 7.9
                    // becomes 7 and -2.7 becomes -2. This runs after merging, so fractions are
                    // summed before truncation.
                    item.Qty = Math.Round(item.Qty, MidpointRounding.ToZero);
                    item.QtyWithoutReservations = Math.Round(item.QtyWithoutReservations, MidpointRounding.ToZero);

                    // Bufor AdditionalStock jest zaokrąglany w kierunku zera, a ujemny bufor
                    // nie może zejść poniżej −Qty, żeby stan po doliczeniu bufora nie spadł
                    // poniżej 0. Zapis do modelu po obcięciu.
                    if (stockBufferColumn != null && item.AdditionalStockNumber != decimal.Zero)
                    {
                        // The clamp uses Qty after truncation. Example: Qty 5 and a buffer of -8.6
                        // give -8, then max(-8, -5) = -5, so Qty plus the buffer is 0; a buffer of
                        // 3.9 becomes 3.
                        decimal cappedBuffer = Math.Max(
                            Math.Round(item.AdditionalStockNumber, MidpointRounding.ToZero),
                            -item.Qty);

                        item.AdditionalStock = cappedBuffer.ToString(CultureInfo.InvariantCulture);
                    }
                }

                return productsInfo;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Nexo: GetProductsInfo failed: {Message}", ex.Message);
                // throw; keeps the original stack trace for the caller after logging.
                throw;
            }
        }
    }
}
