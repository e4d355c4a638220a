/*
 * Reads product gallery images straight from the Nexo SQL database with Dapper, finding a product
 * either by numeric id or by its symbol (SKU). The public image lookups hand off to two private
 * readers, each building one TOP 1 query: one joins the full document content, the other the
 * thumbnail table, and both pick the main-flagged image first. Each call fetches the connection
 * string from the config service and opens its own connection, disposed when the method ends. The
 * image readers turn an empty result or a query failure into null, while the existence checks let
 * exceptions reach the caller.
 */
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using CalmeZa.Shared.Database.SubiektModels;

namespace CalmeZa.Shared.Database;

public class NexoGalleryRawSqlService
{
    /// <summary>
    /// Table prefix spliced into every query; being const lets the SQL strings in the existence
    /// checks be const too.
    /// </summary>
    private const string Schema = "[ModelDanychContainer]";

    private readonly AppConfigService _appConfig;
    private readonly ILogger<NexoGalleryRawSqlService> _logger;

    public NexoGalleryRawSqlService(AppConfigService appConfig, ILogger<NexoGalleryRawSqlService> logger)
    {
        _appConfig = appConfig;
        _logger = logger;
    }

    public Task<NexoGalleryImage?> GetMainImageAsync(long asortymentId)
        => ReadFullImageAsync("MEA.Obiekt_Id", "AsortymentId", asortymentId, $"Id={asortymentId}");

    public Task<NexoGalleryImage?> GetMainImageBySkuAsync(string sku)
    {
        // A blank SKU returns null without touching the database; trimming lets " AB1 " match
        // symbol "AB1".
        if (string.IsNullOrWhiteSpace(sku)) return Task.FromResult<NexoGalleryImage?>(null);
        // joinAsortymenty must be true here because byColumn names alias A, which exists only once
        // the Asortymenty join is added.
        return ReadFullImageAsync("A.Symbol", "Sku", sku.Trim(), $"SKU='{sku.Trim()}'", joinAsortymenty: true);
    }

    public Task<NexoGalleryImage?> GetMainThumbnailAsync(long asortymentId)
        => ReadThumbnailAsync("MEA.Obiekt_Id", "AsortymentId", asortymentId, $"Id={asortymentId}");

    public Task<NexoGalleryImage?> GetMainThumbnailBySkuAsync(string sku)
    {
        if (string.IsNullOrWhiteSpace(sku)) return Task.FromResult<NexoGalleryImage?>(null);
        return ReadThumbnailAsync("A.Symbol", "Sku", sku.Trim(), $"SKU='{sku.Trim()}'", joinAsortymenty: true);
    }

    public async Task<bool> HasGalleryRowAsync(long asortymentId)
    {
        var connStr = await _appConfig.GetNexoConnectionStringAsync();
        await using var db = new SqlConnection(connStr);

        // Returns 1 when at least one gallery element is linked to the product id.
        const string sql = $@"SELECT TOP 1 1
FROM {Schema}.[MediaDokumentElementy_MediaDokumentElement_Asortyment] MEA WITH (NOLOCK)
INNER JOIN {Schema}.[MediaDokumentElementy] ME WITH (NOLOCK)
    ON ME.Id = MEA.Id
WHERE MEA.Obiekt_Id = @Id";

        // int? makes "no row" come back as null instead of 0, so HasValue means a link exists.
        var hit = await db.QuerySingleOrDefaultAsync<int?>(sql, new { Id = asortymentId });
        return hit.HasValue;
    }

    public async Task<bool> HasGalleryRowBySkuAsync(string sku)
    {
        if (string.IsNullOrWhiteSpace(sku)) return false;

        var connStr = await _appConfig.GetNexoConnectionStringAsync();
        await using var db = new SqlConnection(connStr);

        // The SKU path also requires the product not to be in the recycle bin.
        const string sql = $@"SELECT TOP 1 1
FROM {Schema}.[Asortymenty] A WITH (NOLOCK)
INNER JOIN {Schema}.[MediaDokumentElementy_MediaDokumentElement_Asortyment] MEA WITH (NOLOCK)
    ON MEA.Obiekt_Id = A.Id
INNER JOIN {Schema}.[MediaDokumentElementy] ME WITH (NOLOCK)
    ON ME.Id = MEA.Id
WHERE A.Symbol = @Sku
  AND A.IsInRecycleBin = 0";

        var hit = await db.QuerySingleOrDefaultAsync<int?>(sql, new { Sku = sku.Trim() });
        return hit.HasValue;
    }

    /// <summary>
    /// byColumn and paramName come from the public wrappers and are spliced into the SQL text,
    /// while the looked-up value travels as a parameter.
    /// </summary>
    private async Task<NexoGalleryImage?> ReadFullImageAsync(string byColumn, string paramName, object paramValue, string logCtx, bool joinAsortymenty = false)
    {
        var connStr = await _appConfig.GetNexoConnectionStringAsync();
        await using var db = new SqlConnection(connStr);

        // For id lookups the empty string leaves the FROM clause unchanged.
        var asortJoin     = joinAsortymenty
            ? $"INNER JOIN {Schema}.[Asortymenty] A WITH (NOLOCK) ON A.Id = MEA.Obiekt_Id AND A.IsInRecycleBin = 0"
            : string.Empty;

        // Main-flagged rows sort first, then the lowest Numer; rows (main 0, Numer 1) and (main 1,
        // Numer 3) yield Numer 3.
        var sql = $@"SELECT TOP 1
    ME.MediaDokument_Id  AS MediaDokumentId,
    ME.ZdjecieGlowne     AS IsMain,
    ME.Numer             AS Numer,
    ZD.Dane              AS Bytes
FROM {Schema}.[MediaDokumentElementy_MediaDokumentElement_Asortyment] MEA WITH (NOLOCK)
INNER JOIN {Schema}.[MediaDokumentElementy] ME WITH (NOLOCK)
    ON ME.Id = MEA.Id
INNER JOIN {Schema}.[ZawartosciDokumentow] ZD WITH (NOLOCK)
    ON ZD.DokumentDane_Id = ME.MediaDokument_Id
{asortJoin}
WHERE {byColumn} = @{paramName}
  AND ZD.Dane IS NOT NULL
ORDER BY ME.ZdjecieGlowne DESC, ME.Numer ASC";

        // DynamicParameters is used because the parameter name changes from caller to caller.
        var p = new DynamicParameters();
        p.Add(paramName, paramValue);

        try
        {
            // TOP 1 keeps the result to at most one row, so this never throws for multiple rows,
            // and no row gives null.
            var img = await db.QuerySingleOrDefaultAsync<NexoGalleryImage>(sql, p);
            // A row whose Length is 0 is treated the same as a missing image.
            if (img is null || img.Length == 0)
            {
                _logger.LogInformation("Nexo SQL Gallery: brak głównego zdjęcia ({Lookup}) — galeria pusta lub bajty empty.", logCtx);
                return null;
            }
            _logger.LogInformation("Nexo SQL Gallery: główne zdjęcie ({Lookup}) → {Length} bajtów, MediaDokumentId={Mid}.",
                logCtx, img.Length, img.MediaDokumentId);
            return img;
        }
        catch (Exception ex)
        {
            // Only the query sits inside the try; a failure while fetching the connection string
            // reaches the caller.
            _logger.LogWarning(ex, "Nexo SQL Gallery: błąd pobierania głównego zdjęcia ({Lookup}).", logCtx);
            return null;
        }
    }

    /// <summary>
    /// Same shape as ReadFullImageAsync, but reads the bytes from Miniatury keyed on
    /// MediaDokument_Id.
    /// </summary>
    private async Task<NexoGalleryImage?> ReadThumbnailAsync(string byColumn, string paramName, object paramValue, string logCtx, bool joinAsortymenty = false)
    {
        var connStr = await _appConfig.GetNexoConnectionStringAsync();
        await using var db = new SqlConnection(connStr);

        var asortJoin = joinAsortymenty
            ? $"INNER JOIN {Schema}.[Asortymenty] A WITH (NOLOCK) ON A.Id = MEA.Obiekt_Id AND A.IsInRecycleBin = 0"
            : string.Empty;

        var sql = $@"SELECT TOP 1
    ME.MediaDokument_Id  AS MediaDokumentId,
    ME.ZdjecieGlowne     AS IsMain,
    ME.Numer             AS Numer,
    M.Dane               AS Bytes
FROM {Schema}.[MediaDokumentElementy_MediaDokumentElement_Asortyment] MEA WITH (NOLOCK)
INNER JOIN {Schema}.[MediaDokumentElementy] ME WITH (NOLOCK)
    ON ME.Id = MEA.Id
INNER JOIN {Schema}.[Miniatury] M WITH (NOLOCK)
    ON M.MediaDokument_Id = ME.MediaDokument_Id
{asortJoin}
WHERE {byColumn} = @{paramName}
  AND M.Dane IS NOT NULL
ORDER BY ME.ZdjecieGlowne DESC, ME.Numer ASC";

        var p = new DynamicParameters();
        p.Add(paramName, paramValue);

        try
        {
            var img = await db.QuerySingleOrDefaultAsync<NexoGalleryImage>(sql, p);
            // Unlike the full-image reader, a missing thumbnail is not logged.
            if (img is null || img.Length == 0) return null;
            _logger.LogInformation("Nexo SQL Gallery: miniatura ({Lookup}) → {Length} bajtów.", logCtx, img.Length);
            return img;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Nexo SQL Gallery: błąd pobierania miniatury ({Lookup}).", logCtx);
            return null;
        }
    }
}
