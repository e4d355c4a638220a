using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using CalmeZa.Shared.Database.SubiektModels;
using CalmeZa.Shared.Interfaces;
using CalmeZa.Shared.UserInfo;

namespace CalmeZa.Shared.Database
{
    /// <summary>
    /// Rdzeń klienta Subiekta nexo: konfiguracja, logger, stałe schematu oraz zbiorcze odczyty cen i stanów
    /// używane przez GetProductsInfo.
    /// </summary>
    public partial class NexoSubiektAPI : IErpStockAPI
    {
        /// <summary>
        /// Interpolated into the SQL text as is, while runtime values go through Dapper parameters.
        /// </summary>
        private const string Schema = "[ModelDanychContainer]";
        private const string AsortymentAdv2TableSuffix = "Asortymenty_PolaWlasneAsortyment_Adv2";

        private readonly AppConfigService _appConfig;
        private readonly ILogger<NexoSubiektAPI> _logger;
        private readonly INexoImageProvider? _imageProvider;

        public NexoSubiektAPI(AppConfigService appConfig, ILogger<NexoSubiektAPI> logger, INexoImageProvider? imageProvider = null)
        {
            _appConfig = appConfig;
            _logger = logger;
            _imageProvider = imageProvider;
        }

        public static NexoSubiektAPI CreateNexoSubiektApi(UserSettings us, ILogger<NexoSubiektAPI> logger)
            => new NexoSubiektAPI(new AppConfigService(us), logger);

        public Task<Dictionary<string, SubiektProduct>> GetProductsInfo(bool byEan, bool byAF)
            => GetProductsInfo(string.Empty, byAF, null, byEan);

        /// <summary>
        /// A missing price, an unknown list and an id of 0 or below all give 0m, which cannot be
        /// told apart from a real zero price.
        /// </summary>
        private static decimal GetPriceFromDict(int priceListId, Dictionary<int, decimal>? prices)
            => priceListId > 0 && prices != null && prices.TryGetValue(priceListId, out var price) ? price : 0m;

        /// <summary>
        /// Ceny brutto z podanych cenników: SKU → (Id cennika → cena).
        /// </summary>
        private async Task<Dictionary<string, Dictionary<int, decimal>>> GetPricesForMultiplePriceListsAsync(IEnumerable<int> priceListIds)
        {
            await using var db = new SqlConnection(await _appConfig.GetNexoConnectionStringAsync());
            // NOLOCK can read uncommitted rows. Dapper expands @Ids into an IN list, and an empty
            // list returns no rows.
            string sql = $@"SELECT a.[Symbol] AS Sku, pc.[Cennik_Id] AS PriceListId, ISNULL(pc.[CenaBrutto], 0) AS Price
FROM {Schema}.[PozycjeCennika] pc WITH (NOLOCK)
INNER JOIN {Schema}.[Asortymenty] a WITH (NOLOCK) ON a.[Id] = pc.[Asortyment_Id]
WHERE pc.[Cennik_Id] IN @Ids AND a.[IsInRecycleBin] = 0 AND a.[Symbol] IS NOT NULL AND a.[Symbol] <> ''";

            // Case-insensitive, so "abc" and "ABC" merge into one entry, and a later row for the
            // same price list overwrites the earlier price.
            var result = new Dictionary<string, Dictionary<int, decimal>>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in await db.QueryAsync<(string Sku, int PriceListId, decimal Price)>(sql, new { Ids = priceListIds.ToArray() }))
            {
                if (!result.TryGetValue(row.Sku, out var prices))
                    result[row.Sku] = prices = new Dictionary<int, decimal>();
                prices[row.PriceListId] = row.Price;
            }
            return result;
        }

        /// <summary>
        /// Stan jednego magazynu per SKU: QtyAvailable (bez rezerwacji, chyba że ich nie odejmujemy) i QtyInStock (pełny stan).
        /// </summary>
        private async Task<Dictionary<string, (decimal QtyAvailable, decimal QtyInStock)>> GetSkuStockWithoutReservationsAsync(int warehouseId, bool dontSubtractReservations)
        {
            await using var db = new SqlConnection(await _appConfig.GetNexoConnectionStringAsync());
            // Example: 10 available, 2 dispatched and 1 plus 0 reserved give QtyAvailable 7 and
            // QtyInStock 10. With DontSubtract both are 10. QtyAvailable can go negative.
            string sql = $@"SELECT a.[Symbol] AS Sku,
       SUM(ISNULL(s.[IloscDostepna], 0)
           - CASE WHEN @DontSubtract = 1 THEN 0 ELSE ISNULL(s.[IloscZadysponowana], 0) + ISNULL(s.[IloscZarezerwowanaIlosciowo], 0) + ISNULL(s.[IloscZarezerwowanaDostawowo], 0) END) AS QtyAvailable,
       SUM(ISNULL(s.[IloscDostepna], 0)) AS QtyInStock
FROM {Schema}.[StanyMagazynowe] s WITH (NOLOCK)
INNER JOIN {Schema}.[Asortymenty] a WITH (NOLOCK) ON a.[Id] = s.[Asortyment_Id]
WHERE s.[Magazyn_Id] = @WarehouseId AND a.[IsInRecycleBin] = 0 AND a.[Symbol] IS NOT NULL AND a.[Symbol] <> ''
GROUP BY a.[Symbol]";

            var rows = await db.QueryAsync<(string Sku, decimal QtyAvailable, decimal QtyInStock)>(sql,
                new { WarehouseId = warehouseId, DontSubtract = dontSubtractReservations });
            // If two rows' SKUs differ only in case, the last row wins instead of the two being
            // summed.
            var result = new Dictionary<string, (decimal QtyAvailable, decimal QtyInStock)>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in rows)
                result[row.Sku] = (row.QtyAvailable, row.QtyInStock);
            return result;
        }

        /// <summary>
        /// Ilość kompletów możliwych do zmontowania ze składników (suma stanów z podanych magazynów):
        /// dla każdego kompletu najmniejsza liczba całych kompletów, na jaką starcza składników.
        /// </summary>
        private async Task<Dictionary<string, (decimal QtyAvailable, decimal QtyInStock)>> GetSetsQtyFromElementsAsync(List<int> warehouseIds, bool dontSubtractReservations)
        {
            var result = new Dictionary<string, (decimal QtyAvailable, decimal QtyInStock)>(StringComparer.OrdinalIgnoreCase);

            var stock = new Dictionary<string, (decimal QtyAvailable, decimal QtyInStock)>(StringComparer.OrdinalIgnoreCase);
            // Stock is summed across warehouses, so an id listed twice is counted twice.
            foreach (var warehouseId in warehouseIds)
            {
                foreach (var (sku, qty) in await GetSkuStockWithoutReservationsAsync(warehouseId, dontSubtractReservations))
                {
                    stock.TryGetValue(sku, out var sum);
                    stock[sku] = (sum.QtyAvailable + qty.QtyAvailable, sum.QtyInStock + qty.QtyInStock);
                }
            }

            await using var db = new SqlConnection(await _appConfig.GetNexoConnectionStringAsync());
            // Tabela składników kompletów ma różne nazwy w wersjach nexo - ta sama reguła co w GetKitComponentsAsync.
            const string tablesSql = @"SELECT t.name
FROM sys.tables t
INNER JOIN sys.schemas s ON s.schema_id = t.schema_id
INNER JOIN sys.columns k ON k.object_id = t.object_id AND k.name = 'Komplet_Id'
WHERE s.name = 'ModelDanychContainer'
  AND EXISTS (SELECT 1 FROM sys.columns c WHERE c.object_id = t.object_id AND c.name IN ('Skladnik_Id', 'Asortyment_Id'))
ORDER BY CASE WHEN t.name LIKE 'Skladnik%Komplet%' THEN 0 ELSE 1 END, t.name";
            // Takes the first match: names like Skladnik…Komplet win, then alphabetical order.
            var table = await db.QueryFirstOrDefaultAsync<string>(tablesSql);
            // Without such a table the result is empty, so no kit gets a computed quantity.
            if (table == null)
            {
                _logger.LogWarning("Nexo: brak tabeli składników kompletów - ilości kompletów nie są wyliczane ze składników.");
                return result;
            }

            var columns = (await db.QueryAsync<string>(
                    "SELECT c.name FROM sys.columns c INNER JOIN sys.tables t ON t.object_id = c.object_id WHERE t.name = @Table",
                    new { Table = table }))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var skladnikCol = columns.Contains("Skladnik_Id") ? "Skladnik_Id" : "Asortyment_Id";
            // When no quantity column exists, each component counts as needed once per kit.
            var quantityExpr = columns.Contains("Ilosc") ? "sk.[Ilosc]" : columns.Contains("Liczba") ? "sk.[Liczba]" : "1";
            // The table name comes from the catalog and is bracket-quoted with "]" doubled, so the
            // identifier stays intact.
            string sql = $@"SELECT kit.[Symbol] AS KitSku, skl.[Symbol] AS ComponentSku, CAST({quantityExpr} AS DECIMAL(18,4)) AS Quantity
FROM {Schema}.[{table.Replace("]", "]]")}] sk WITH (NOLOCK)
JOIN {Schema}.[Asortymenty] kit WITH (NOLOCK) ON kit.[Id] = sk.[Komplet_Id]
JOIN {Schema}.[Asortymenty] skl WITH (NOLOCK) ON skl.[Id] = sk.[{skladnikCol}]
WHERE kit.[IsInRecycleBin] = 0 AND kit.[Symbol] IS NOT NULL AND kit.[Symbol] <> ''";

            var rows = await db.QueryAsync<(string KitSku, string ComponentSku, decimal Quantity)>(sql);
            foreach (var kit in rows.GroupBy(r => r.KitSku, StringComparer.OrdinalIgnoreCase))
            {
                // MaxValue marks that no component has been counted yet.
                decimal available = decimal.MaxValue, inStock = decimal.MaxValue;
                foreach (var component in kit)
                {
                    // Non-positive quantities are skipped, which also prevents division by zero.
                    if (component.Quantity <= 0) continue;
                    // A component with no stock row counts as 0, which makes the kit 0.
                    stock.TryGetValue(component.ComponentSku, out var qty);
                    // Example: 2 of A needed with 7 available and 1 of B needed with 5 available
                    // gives min(3, 5) = 3 kits.
                    available = Math.Min(available, Math.Floor(qty.QtyAvailable / component.Quantity));
                    inStock = Math.Min(inStock, Math.Floor(qty.QtyInStock / component.Quantity));
                }
                // A kit whose component quantities are all 0 or less gets no entry.
                if (available == decimal.MaxValue) continue;
                // Negative availability from subtracted reservations is clamped to 0.
                result[kit.Key] = (Math.Max(available, 0m), Math.Max(inStock, 0m));
            }
            return result;
        }
    }
}
