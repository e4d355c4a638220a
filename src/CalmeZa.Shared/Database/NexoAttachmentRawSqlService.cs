using System.IO.Compression;
using Dapper;
using CalmeZa.Shared.Database.SubiektModels;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace CalmeZa.Shared.Database
{
    /// <summary>
    /// Czyste SQL-owe czytanie załączników produktu NEXO ERP — bez EF, bez Subiekt-a.
    ///
    /// <para>
    /// Tabele<br/>
    /// • <c>NEXO.ModelDanychContainer.Zalaczniki</c> — metadane załącznika
    ///   (Id, NazwaPliku, TypPliku — <c>TypPliku</c> to bez kropki, np. <c>"jpg"</c>, <c>"png"</c>)<br/>
    /// • <c>NEXO.ModelDanychContainer.PowiazaniaZalacznikow</c> — klucze obce
    ///   (<c>Asortyment_Id</c>, <c>Zalacznik_Id</c>)<br/>
    /// • <c>NEXO.ModelDanychContainer.ZawartosciObiektowBibliotekiDokumentow</c> — bajty pliku
    ///   (kolumny <c>Dane</c> i <c>Zalacznik_Id</c>).
    /// </para>
    ///
    /// Kompresja: NEXO zapisuje bajty pliku przez <see cref="System.IO.Compression.DeflateStream"/>
    /// bez wrappera (raw deflate). Czytanie → <c>new DeflateStream(stream, Decompress)</c>
    /// z całymi bajtami w <c>byte[]</c>.
    ///
    /// <para>
    /// Kolejność SQL fields wybrane pod <see cref="NexoAttachmentRow"/>:
    /// <c>Id, FileName, FileType, Dane</c>. Nazwy kolumn SQL muszą matchować property names
    /// w modelu (Dapper mapuje case-insensitive, ale alias <c>Z.NazwaPliku AS FileName</c>).
    /// </para>
    /// </summary>
    public class NexoAttachmentRawSqlService
    {
        /// <summary>
        /// The schema name is interpolated only into the first-image query and the diagnostic
        /// Asortymenty lookup. The other queries spell it out, and the INFORMATION_SCHEMA checks
        /// compare it as the bare literal without brackets. A rename therefore has to touch every
        /// one of these places.
        /// </summary>
        private const string Schema = "[ModelDanychContainer]";

        private readonly AppConfigService _appConfig;
        private readonly ILogger<NexoAttachmentRawSqlService> _logger;

        public NexoAttachmentRawSqlService(
            AppConfigService appConfig,
            ILogger<NexoAttachmentRawSqlService> logger)
        {
            _appConfig = appConfig;
            _logger = logger;
        }

        /// <summary>
        /// Listuje metadane załączników (bez treści) powiązanych z danym asortymentem.
        /// </summary>
        public async Task<List<NexoAttachmentRow>> ListByProductIdAsync(long asortymentId)
        {
            // The connection string is fetched on every call. Dapper opens the connection on
            // demand, and it is disposed when the method returns.
            var cs = await _appConfig.GetNexoConnectionStringAsync();
            await using var db = new SqlConnection(cs);

            const string sql = """
                SELECT
                    Z.Id          AS Id,
                    Z.NazwaPliku  AS FileName,
                    Z.TypPliku    AS FileType
                FROM [ModelDanychContainer].[PowiazaniaZalacznikow] PZ WITH (NOLOCK)
                INNER JOIN [ModelDanychContainer].[Zalaczniki] Z WITH (NOLOCK) ON PZ.Zalacznik_Id = Z.Id
                WHERE PZ.Asortyment_Id = @AsortymentId
                ORDER BY Z.Id
                """;

            // These rows carry metadata only, and this query never reads the content table.
            var rows = (await db.QueryAsync<NexoAttachmentRow>(sql, new { AsortymentId = asortymentId })).ToList();
            _logger.LogInformation("Nexo SQL: znaleziono {Count} załączników dla Asortymenty.Id={Id}.", rows.Count, asortymentId);
            return rows;
        }

        /// <summary>
        /// Listuje metadane załączników (bez treści) powiązanych z produktem po SKU
        /// (JOIN z Asortymentami po Symbol, pomija produkty w koszu).
        /// </summary>
        public async Task<List<NexoAttachmentRow>> ListByProductSkuAsync(string sku)
        {
            if (string.IsNullOrWhiteSpace(sku))
            {
                // A blank SKU gives an empty list without touching the database, so callers always
                // get a list and never null.
                return new List<NexoAttachmentRow>();
            }

            var cs = await _appConfig.GetNexoConnectionStringAsync();
            await using var db = new SqlConnection(cs);

            const string sql = """
                SELECT
                    Z.Id          AS Id,
                    Z.NazwaPliku  AS FileName,
                    Z.TypPliku    AS FileType
                FROM [ModelDanychContainer].[Asortymenty] A WITH (NOLOCK)
                INNER JOIN [ModelDanychContainer].[PowiazaniaZalacznikow] PZ WITH (NOLOCK) ON PZ.Asortyment_Id = A.Id
                INNER JOIN [ModelDanychContainer].[Zalaczniki] Z WITH (NOLOCK) ON PZ.Zalacznik_Id = Z.Id
                WHERE A.Symbol = @Sku
                  AND A.IsInRecycleBin = 0
                ORDER BY Z.Id
                """;

            // The trimmed SKU is sent to SQL, but the log line shows the value as passed in.
            var rows = (await db.QueryAsync<NexoAttachmentRow>(sql, new { Sku = sku.Trim() })).ToList();
            _logger.LogInformation("Nexo SQL: znaleziono {Count} załączników dla SKU={Sku}.", rows.Count, sku);
            return rows;
        }

        /// <summary>
        /// Pobiera <b>jeden konkretny załącznik</b> (po Id) wraz z bajtami z content store.
        /// Decompress = <c>true</c> próbuje odkompresować raw deflate; gdy to się nie uda,
        /// zwracane są surowe bajty.
        /// </summary>
        public async Task<NexoAttachmentContent?> GetContentAsync(long zalacznikId, bool decompress = true)
        {
            var cs = await _appConfig.GetNexoConnectionStringAsync();
            await using var db = new SqlConnection(cs);

            // Z + ZawartosciObiektowBibliotekiDokumentow jednym zapytaniem (Dane = byte[]).
            // Jeśli FILESTREAM (TEXTIMAGE off) — Dane byłoby NULL i trzeba by użyć
            // OPENROWSET(BULK), ale to wymaga uprawnień FILESTREAM AccessControl na serwerze
            // i na SQL Express raczej nie działa. Sprawdzamy Dane i raportujemy.
            const string sql = """
                SELECT TOP 1
                    Z.Id          AS Id,
                    Z.NazwaPliku  AS FileName,
                    Z.TypPliku    AS FileType,
                    ZOBD.Dane     AS Dane
                FROM [ModelDanychContainer].[Zalaczniki] Z WITH (NOLOCK)
                INNER JOIN [ModelDanychContainer].[ZawartosciObiektowBibliotekiDokumentow] ZOBD WITH (NOLOCK)
                    ON ZOBD.Zalacznik_Id = Z.Id
                WHERE Z.Id = @ZalacznikId
                """;

            // TOP 1 keeps QuerySingleOrDefault from throwing on several content rows for one
            // attachment. No match, including an attachment without a content row, yields null
            // through BuildContent.
            var row = await db.QuerySingleOrDefaultAsync<RawAttachmentRow>(sql, new { ZalacznikId = zalacznikId });
            return BuildContent(row, decompress);
        }

        /// <summary>
        /// Szuka <i>pierwszej</i> załączonej fotki produktu po SKU:
        /// tylko załączniki o typie obrazka (TypPliku w jpg/png/gif/webp/bmp/ico/svg),
        /// z content store, auto-decompress.
        ///
        /// <para>
        /// Filtrowanie typu: NEXO przechowuje ogólne załączniki (PDF, DOCX, ...) na {Asortyment}
        /// równie chętnie jak zdjęcia, więc bez filtra crash-bysz na PDF-ie zamiast na fotce.
        /// Stąd własny OR-lista typów (case-insensitive).
        /// </para>
        /// </summary>
        public Task<NexoAttachmentContent?> GetFirstImageByProductSkuAsync(string sku, bool decompress = true)
        {
            // A null SKU becomes an empty string, which the internal method turns into a null
            // result.
            return GetFirstImageInternalAsync(
                byColumn: "A.Symbol",
                paramName: "Sku",
                paramValue: sku?.Trim() ?? string.Empty,
                decompress: decompress);
        }

        /// <summary>Wariant po Asortyment.Id.</summary>
        public Task<NexoAttachmentContent?> GetFirstImageByProductIdAsync(long asortymentId, bool decompress = true)
        {
            return GetFirstImageInternalAsync(
                byColumn: "A.Id",
                paramName: "AsortymentId",
                paramValue: asortymentId,
                decompress: decompress);
        }

        private async Task<NexoAttachmentContent?> GetFirstImageInternalAsync(
            string byColumn, string paramName, object paramValue, bool decompress)
        {
            // A blank SKU returns null without opening a connection. A long id never takes this
            // branch, so id 0 is still queried.
            if (paramValue is string s && string.IsNullOrWhiteSpace(s))
            {
                return null;
            }

            var cs = await _appConfig.GetNexoConnectionStringAsync();
            await using var db = new SqlConnection(cs);

            // The column and parameter name are pasted into the SQL text, not bound. Only the two
            // public wrappers above call this, and each passes fixed literals. The lookup value
            // itself still travels as a bound parameter.
            var sql = $"""
                SELECT TOP 1
                    Z.Id          AS Id,
                    Z.NazwaPliku  AS FileName,
                    Z.TypPliku    AS FileType,
                    ZOBD.Dane     AS Dane
                FROM {Schema}.[Asortymenty] A WITH (NOLOCK)
                INNER JOIN {Schema}.[PowiazaniaZalacznikow] PZ WITH (NOLOCK) ON PZ.Asortyment_Id = A.Id
                INNER JOIN {Schema}.[Zalaczniki] Z WITH (NOLOCK) ON PZ.Zalacznik_Id = Z.Id
                INNER JOIN {Schema}.[ZawartosciObiektowBibliotekiDokumentow] ZOBD WITH (NOLOCK)
                    ON ZOBD.Zalacznik_Id = Z.Id
                WHERE {byColumn} = @{paramName}
                  AND A.IsInRecycleBin = 0
                  AND LOWER(Z.TypPliku) IN ('jpg','jpeg','png','gif','bmp','webp','ico','svg')
                ORDER BY Z.Id
                """;

            var parameters = new DynamicParameters();
            // DynamicParameters is used because the parameter name is chosen at run time. An
            // anonymous object would fix the name at compile time.
            parameters.Add(paramName, paramValue);

            // TOP 1 with ORDER BY Z.Id returns the image attachment with the lowest Id. That is
            // the "first" image. If the product has no image with a content row, the result is
            // null.
            var row = await db.QuerySingleOrDefaultAsync<RawAttachmentRow>(
                sql,
                parameters);

            return BuildContent(row, decompress);
        }

        private NexoAttachmentContent? BuildContent(RawAttachmentRow? row, bool decompress)
        {
            if (row == null)
            {
                return null;
            }

            // A NULL Dane column is treated the same as a zero-length one, so both take the
            // empty-content branch below.
            var raw = row.Dane ?? Array.Empty<byte>();
            if (raw.Length == 0)
            {
                _logger.LogWarning(
                    "Nexo SQL: załącznik Id={Id} ({FileName}) — kolumna Dane jest pusta. " +
                    "Możliwy FILESTREAM bez zamontowanego filegroup.", row.Id, row.FileName);
                // An empty result is still returned rather than null. Null means "no row matched",
                // while an empty Bytes array means "row found but no data", and callers can tell
                // the two apart.
                return new NexoAttachmentContent
                {
                    Id = row.Id,
                    FileName = row.FileName,
                    FileType = row.FileType,
                    Bytes = Array.Empty<byte>(),
                    IsImage = NexoAttachmentRow.IsImageExtension(row.FileType),
                    WasDecompressed = false
                };
            }

            // With decompress false the stored bytes are passed through untouched and
            // WasDecompressed stays false.
            var (bytes, wasDecompressed) = decompress
                ? TryDecompressDeflate(raw, row.Id, row.FileName)
                : (raw, false);

            return new NexoAttachmentContent
            {
                Id = row.Id,
                FileName = row.FileName,
                FileType = row.FileType,
                Bytes = bytes,
                IsImage = NexoAttachmentRow.IsImageExtension(row.FileType),
                WasDecompressed = wasDecompressed
            };
        }

        /// <summary>
        /// On any exception the input array itself is returned with false. A caller cannot tell
        /// "stored uncompressed" from "corrupt deflate" except through the logged warning.
        /// </summary>
        private (byte[] bytes, bool wasDecompressed) TryDecompressDeflate(
            byte[] input, long zalacznikId, string fileName)
        {
            try
            {
                // Raw deflate (bez wrappera gzip). NEXO zapisuje bez dodatkowego nagłówka.
                using var inMs = new MemoryStream(input);
                using var deflate = new DeflateStream(inMs, CompressionMode.Decompress);
                using var outMs = new MemoryStream();
                // The whole decompressed file is held in memory, so its size is bounded only by
                // what the stored stream expands to.
                deflate.CopyTo(outMs);
                var decompressed = outMs.ToArray();
                _logger.LogInformation(
                    "Nexo SQL: załącznik Id={Id} ({FileName}) — deflate OK, {RawLen} → {OutLen} bajtów.",
                    zalacznikId, fileName, input.Length, decompressed.Length);
                return (decompressed, true);
            }
            catch (Exception ex)
            {
                // Czasem NEXO GS trzyma bajty bez żadnej kompresji — bezpieczny fallback na raw.
                _logger.LogWarning(ex,
                    "Nexo SQL: załącznik Id={Id} ({FileName}) — deflate się nie powiódł, zwracam raw {RawLen} bajtów.",
                    zalacznikId, fileName, input.Length);
                return (input, false);
            }
        }

        /// <summary>
        /// Sonda diagnostyczna: pokazuje co dokładnie SQL widzi z punktu widzenia
        /// podłączonej bazy dla danego SKU, gdy szukanie pierwszego obrazka
        /// wraca null (żeby nie zgadywać „czemu").
        /// Zwraca szczegółową listę blokad: nie znaleziono Asortymentu, brak powiązań,
        /// powiązania istnieją ale brak zdjęć, brak treści w Zalaczniki itp.
        /// </summary>
        public async Task<NexoAttachmentDiagnosis> DiagnoseAsync(string sku)
        {
            // The trimmed SKU is stored first, so the lookup and every message use the same value
            // the first-image search would use.
            var result = new NexoAttachmentDiagnosis { Sku = sku?.Trim() ?? string.Empty };
            var cs = await _appConfig.GetNexoConnectionStringAsync();
            await using var db = new SqlConnection(cs);

            // Krok 1 — czy Asortyment istnieje po Symbol + czy nie w koszu?
            var asRow = await db.QuerySingleOrDefaultAsync<(long Id, int IsInRecycleBin)?>(
                $"SELECT TOP 1 Id, IsInRecycleBin FROM {Schema}.[Asortymenty] WHERE Symbol = @Sku",
                new { Sku = result.Sku });

            if (asRow is null)
            {
                result.Step = "asortyment-not-found";
                result.Message = $"Asortyment Symbol='{result.Sku}' nie istnieje w {Schema}.[Asortymenty].";
                return result;
            }

            result.AsortymentId = asRow.Value.Id;
            // Only the value 1 counts as binned, and any other value is treated as live.
            result.IsInRecycleBin = asRow.Value.IsInRecycleBin == 1;

            if (result.IsInRecycleBin is true)
            {
                result.Step = "asortyment-in-recyclebin";
                result.Message = $"Asortyment Id={result.AsortymentId} jest w koszu (IsInRecycleBin=1).";
                return result;
            }

            // Krok 2 — schema check: czy PowiazaniaZalacznikow ma kolumnę Asortyment_Id?
            var pzHasAs = await db.QuerySingleAsync<int>($"""
                SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS
                WHERE TABLE_SCHEMA = 'ModelDanychContainer'
                  AND TABLE_NAME = 'PowiazaniaZalacznikow'
                  AND COLUMN_NAME = 'Asortyment_Id'
                """);

            result.HasAsortymentIdColumnOnPowiazania = pzHasAs > 0;

            // When the base table lacks the column, the sub-tables are only listed. All link,
            // attachment, image and content counts then stay null, because none of the queries
            // below can run.
            if (!result.HasAsortymentIdColumnOnPowiazania)
            {
                // Schema mismatch — może być TPT (PowiazaniaZalacznikow jest bazowa,
                // a PowiazaniaDokumentyZalaczniki/PowiazaniaPozycjeDokumentow noszą referencje).
                var subTablesWithAs = await db.QueryAsync<string>($"""
                    SELECT TABLE_NAME FROM INFORMATION_SCHEMA.COLUMNS
                    WHERE TABLE_SCHEMA = 'ModelDanychContainer'
                      AND COLUMN_NAME = 'Asortyment_Id'
                      AND TABLE_NAME LIKE 'PowiazaniaZalacznikow%'
                    """);
                result.PowiazaniaSubTablesWithAsortymentId = subTablesWithAs.ToList();
            }

            // Krok 3 — JOIN diagnostics: ile wierszy per poziom.
            // 3a) ile powiązań istnieje dla tego asortymentu (bez względu na typ pliku)?
            if (result.HasAsortymentIdColumnOnPowiazania)
            {
                result.LinksCount = await db.QuerySingleAsync<int>($"""
                    SELECT COUNT(*) FROM [ModelDanychContainer].[PowiazaniaZalacznikow] WHERE Asortyment_Id = @Id
                    """, new { Id = result.AsortymentId });

                // 3b) ile powiązań po JOIN z Zalaczniki (czyli czy JOIN w ogóle zwraca)?
                result.AttachmentsCount = await db.QuerySingleAsync<int>($"""
                    SELECT COUNT(*)
                    FROM [ModelDanychContainer].[PowiazaniaZalacznikow] PZ
                    INNER JOIN [ModelDanychContainer].[Zalaczniki] Z ON PZ.Zalacznik_Id = Z.Id
                    WHERE PZ.Asortyment_Id = @Id
                    """, new { Id = result.AsortymentId });

                // This list of image types must match the one in GetFirstImageInternalAsync.
                // Otherwise the diagnosis and the real lookup disagree on what counts as a
                // picture.
                result.ImageAttachmentsCount = await db.QuerySingleAsync<int>($"""
                    SELECT COUNT(*)
                    FROM [ModelDanychContainer].[PowiazaniaZalacznikow] PZ
                    INNER JOIN [ModelDanychContainer].[Zalaczniki] Z ON PZ.Zalacznik_Id = Z.Id
                    WHERE PZ.Asortyment_Id = @Id
                      AND LOWER(Z.TypPliku) IN ('jpg','jpeg','png','gif','bmp','webp','ico','svg')
                    """, new { Id = result.AsortymentId });

                // 3c) ile rekordów content store (dostępnych do czytania)?
                result.ContentRowsCount = await db.QuerySingleAsync<int>($"""
                    SELECT COUNT(*)
                    FROM [ModelDanychContainer].[PowiazaniaZalacznikow] PZ
                    INNER JOIN [ModelDanychContainer].[Zalaczniki] Z ON PZ.Zalacznik_Id = Z.Id
                    INNER JOIN [ModelDanychContainer].[ZawartosciObiektowBibliotekiDokumentow] ZOBD ON ZOBD.Zalacznik_Id = Z.Id
                    WHERE PZ.Asortyment_Id = @Id
                    """, new { Id = result.AsortymentId });

                // 3d) preview — wszystkie załączniki (nie tylko obrazki) żeby zobaczyć co tam siedzi.
                var preview = await db.QueryAsync<NexoAttachmentRow>($"""
                    SELECT Z.Id AS Id, Z.NazwaPliku AS FileName, Z.TypPliku AS FileType
                    FROM [ModelDanychContainer].[PowiazaniaZalacznikow] PZ
                    INNER JOIN [ModelDanychContainer].[Zalaczniki] Z ON PZ.Zalacznik_Id = Z.Id
                    WHERE PZ.Asortyment_Id = @Id
                    ORDER BY Z.Id
                    """, new { Id = result.AsortymentId });
                result.Attachments = preview.ToList();
            }

            // Diagnoza step.
            if (!result.HasAsortymentIdColumnOnPowiazania)
            {
                result.Step = "schema-mismatch";
                result.Message = "PowiazaniaZalacznikow nie ma kolumny Asortyment_Id na bazowej tabeli — " +
                                 "schema NEXO używa TPT. Sprawdź pole PowiazaniaSubTablesWithAsortymentId.";
            }
            else if (result.LinksCount == 0)
            {
                result.Step = "no-links";
                result.Message = "Asortyment istnieje, ale nie ma ŻADNEGO powiązania w PowiazaniaZalacznikow. " +
                                 "Klient nie podpiął temu produktowi załączników (zdjęcia mogą siedzieć w galerii — ścieżka Sfery).";
            }
            else if (result.AttachmentsCount == 0)
            {
                result.Step = "links-but-no-zalaczniki";
                result.Message = "Powiązania są, ale nie ma rekordów w Zalaczniki — możliwy orphan / inna sub-tabela.";
            }
            else if (result.ImageAttachmentsCount == 0)
            {
                result.Step = "no-image-attachments";
                result.Message = $"Asortyment ma {result.AttachmentsCount} załączników, ale ŻADEN nie jest typu " +
                                 $"obrazkowego (TypPliku w jpg/png/...). Sprawdź pole Attachments.";
            }
            else if (result.ContentRowsCount == 0)
            {
                result.Step = "no-content-rows";
                result.Message = "Załączniki są, ale ZawartosciObiektowBibliotekiDokumentow nie ma im odpowiadających rekordów. " +
                                 "Bajty mogą być w innej tabeli content store NEXO.";
            }
            else
            {
                result.Step = "ok";
                result.Message = $"Wszystko gra: {result.ImageAttachmentsCount} obrazów dostępnych, " +
                                 $"{result.ContentRowsCount} rekordów w content store. Endpoint first-image powinien działać.";
            }

            return result;
        }

        /// <summary>
        /// The property names match the SQL aliases, which is how Dapper fills them.
        /// </summary>
        private class RawAttachmentRow
        {
            public long Id { get; set; }
            public string FileName { get; set; }
            public string FileType { get; set; }
            /// <summary>
            /// Dane is nullable because the content column can hold NULL.
            /// </summary>
            public byte[]? Dane { get; set; }
        }
    }

    /// <summary>
    /// Wynik <see cref="NexoAttachmentRawSqlService.DiagnoseAsync"/>.
    /// </summary>
    public class NexoAttachmentDiagnosis
    {
        public string Sku { get; set; } = string.Empty;
        /// <summary>
        /// Nullable fields stay null when the diagnosis stopped before measuring them. Null differs
        /// from a measured zero.
        /// </summary>
        public long? AsortymentId { get; set; }
        public bool? IsInRecycleBin { get; set; }
        public bool HasAsortymentIdColumnOnPowiazania { get; set; }
        public List<string> PowiazaniaSubTablesWithAsortymentId { get; set; } = new();
        public int? LinksCount { get; set; }
        public int? AttachmentsCount { get; set; }
        public int? ImageAttachmentsCount { get; set; }
        public int? ContentRowsCount { get; set; }

        /// <summary>Preview wszystkich załączników powiązanych (Id, NazwaPliku, TypPliku) — pomaga zobaczyć co tam siedzi.</summary>
        public List<NexoAttachmentRow> Attachments { get; set; } = new();

        /// <summary>Kod-step diagnostyczny: który poziom pipeline pęka.</summary>
        public string Step { get; set; } = "unknown";
        public string Message { get; set; } = string.Empty;
    }
}
