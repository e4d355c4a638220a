/*
 * Finds counterparties (Podmioty rows) by tax number, symbol, phone digits or document, and reads
 * the own-company NIP. Every method opens its own connection and runs one parameterized Dapper
 * query. Blank text input returns null or an empty list, and so does a non-positive Id. Phone
 * lookups treat Sygnatura_PelnaSygnatura as possibly holding a phone number and also search
 * Kontakty rows with Rodzaj_Id 1. The last-9 variants compare only the final nine digits, so extra
 * leading digits on either side are ignored.
 */
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace CalmeZa.Shared.Database;

public partial class NexoSubiektAPI
{
    public async Task<string?> GetMyCompanyNipAsync()
    {
        var connectionString = await _appConfig.GetNexoConnectionStringAsync();
        await using var db = new SqlConnection(connectionString);
        await db.OpenAsync();

        const string sql = @"SELECT TOP 1 [NIP]
FROM [ModelDanychContainer].[Podmioty]
WHERE [__MdmDiscriminator__] = 'PodmiotMojaFirma'";

        var nip = await db.QueryFirstOrDefaultAsync<string?>(sql);
        // Strips dashes and spaces, so '123-456-78-90' becomes '1234567890'. The result is null
        // when no row has the own-company discriminator.
        return nip?.Replace("-", "").Replace(" ", "");
    }

    /// <summary>
    /// Returns null only when both identifiers are blank; one non-blank identifier is enough to
    /// search.
    /// </summary>
    public async Task<int?> FindClientIdByTaxIdAsync(string nipDigits, string taxIdNormalized)
    {
        if (string.IsNullOrWhiteSpace(nipDigits) && string.IsNullOrWhiteSpace(taxIdNormalized))
            return null;

        var connectionString = await _appConfig.GetNexoConnectionStringAsync();
        await using var db = new SqlConnection(connectionString);
        await db.OpenAsync();

        const string sql = @"SELECT TOP 1 Id
FROM [ModelDanychContainer].[Podmioty]
WHERE
    (@NipDigits <> '' AND NIP = @NipDigits)
    OR
    (@TaxId <> '' AND NIPUE = @TaxId)";

        // A null argument becomes '', and the <> '' guards in the SQL then disable that branch.
        // Either identifier alone can therefore match, and NIP is compared with the first value
        // while NIPUE is compared with the second.
        return await db.QueryFirstOrDefaultAsync<int?>(sql, new
        {
            NipDigits = nipDigits ?? "",
            TaxId = taxIdNormalized ?? ""
        });
    }

    /// <summary>
    /// Szuka wszystkich Podmiotów pasujących po NIP/NIPUE — zwraca (Id, Typ, MatchedByNip, Symbol, Name).
    /// </summary>
    public async Task<List<(int Id, int Typ, bool MatchedByNip, string? Symbol, string? Name)>> FindClientsByTaxIdWithTypeAsync(string nipDigits, string taxIdNormalized)
    {
        if (string.IsNullOrWhiteSpace(nipDigits) && string.IsNullOrWhiteSpace(taxIdNormalized))
            return new();

        var connectionString = await _appConfig.GetNexoConnectionStringAsync();
        await using var db = new SqlConnection(connectionString);
        await db.OpenAsync();

        // MatchedByNip is 1 only when the NIP column matched, so callers can tell NIP hits from
        // NIPUE-only hits. Rows come in ascending Id order.
        const string sql = @"SELECT Id, CAST(Typ AS int) AS Typ,
       CAST(CASE WHEN @NipDigits <> '' AND NIP = @NipDigits THEN 1 ELSE 0 END AS bit) AS MatchedByNip,
       Sygnatura_PelnaSygnatura AS Symbol, NazwaSkrocona AS Name
FROM [ModelDanychContainer].[Podmioty]
WHERE
    (@NipDigits <> '' AND NIP = @NipDigits)
    OR
    (@TaxId <> '' AND NIPUE = @TaxId)
ORDER BY Id";

        var rows = await db.QueryAsync<(int Id, int Typ, bool MatchedByNip, string? Symbol, string? Name)>(sql, new
        {
            NipDigits = nipDigits ?? "",
            TaxId = taxIdNormalized ?? ""
        });
        return rows.ToList();
    }

    public async Task<int?> FindClientIdBySymbolAsync(string symbol)
    {
        if (string.IsNullOrWhiteSpace(symbol))
            return null;

        var connectionString = await _appConfig.GetNexoConnectionStringAsync();
        await using var db = new SqlConnection(connectionString);
        await db.OpenAsync();

        // When several rows share the symbol, ORDER BY Id DESC returns the highest Id.
        const string sql = @"SELECT TOP 1 Id
FROM [ModelDanychContainer].[Podmioty]
WHERE Sygnatura_PelnaSygnatura = @Symbol
ORDER BY Id DESC";

        return await db.QueryFirstOrDefaultAsync<int?>(sql, new { Symbol = symbol });
    }

    public async Task<int?> FindClientTypByIdAsync(int podmiotId)
    {
        if (podmiotId <= 0) return null;

        var connectionString = await _appConfig.GetNexoConnectionStringAsync();
        await using var db = new SqlConnection(connectionString);
        await db.OpenAsync();

        const string sql = "SELECT Typ FROM [ModelDanychContainer].[Podmioty] WHERE Id = @Id";
        // Null is returned both when no row has this Id and when its Typ is null.
        return await db.QueryFirstOrDefaultAsync<int?>(sql, new { Id = podmiotId });
    }

    public async Task<int?> FindClientIdByNipAsync(string nip)
    {
        if (string.IsNullOrWhiteSpace(nip))
            return null;

        var connectionString = await _appConfig.GetNexoConnectionStringAsync();
        await using var db = new SqlConnection(connectionString);
        await db.OpenAsync();

        // One value is tried against NIP, NIPUE and the symbol column at once. Among all matches,
        // the highest Id wins.
        const string sql = @"SELECT TOP 1 Id
FROM [ModelDanychContainer].[Podmioty]
WHERE NIP = @Nip
   OR NIPUE = @Nip
   OR Sygnatura_PelnaSygnatura = @Nip
ORDER BY Id DESC";

        return await db.QueryFirstOrDefaultAsync<int?>(sql, new { Nip = nip });
    }

    public async Task<int?> FindDocumentClientIdAsync(int docId)
    {
        if (docId <= 0) return null;

        var connectionString = await _appConfig.GetNexoConnectionStringAsync();
        await using var db = new SqlConnection(connectionString);
        await db.OpenAsync();

        const string sql = "SELECT PodmiotId FROM [ModelDanychContainer].[Dokumenty] WHERE Id = @DocId";
        // Returns the document's PodmiotId, or null when no document has that Id.
        return await db.QueryFirstOrDefaultAsync<int?>(sql, new { DocId = docId });
    }

    public async Task<int?> FindClientIdByPhoneLegacy9DigitsAsync(string phoneDigits)
    {
        if (string.IsNullOrWhiteSpace(phoneDigits) || phoneDigits.Length < 9)
            return null;

        // Keeps the last nine characters, so '12345678901' becomes '345678901'. Inputs shorter
        // than nine characters were rejected above.
        var last9 = phoneDigits.Length > 9 ? phoneDigits[^9..] : phoneDigits;
        var connectionString = await _appConfig.GetNexoConnectionStringAsync();
        await using var db = new SqlConnection(connectionString);
        await db.OpenAsync();

        // Only an exact match on the symbol column counts here, unlike the list methods below,
        // which also search contacts.
        const string sql = @"SELECT TOP 1 Id
FROM [ModelDanychContainer].[Podmioty]
WHERE Sygnatura_PelnaSygnatura = @Phone9
ORDER BY Id DESC";

        return await db.QueryFirstOrDefaultAsync<int?>(sql, new { Phone9 = last9 });
    }

    /// <summary>
    /// Telefon w Podmioty.Sygnatura_PelnaSygnatura LUB w Kontakty.OczyszczonaWartosc (Rodzaj_Id = 1).
    /// </summary>
    public async Task<List<int>> FindClientIdsByPhoneContactAsync(string phoneDigits)
    {
        if (string.IsNullOrWhiteSpace(phoneDigits))
            return new List<int>();

        var connectionString = await _appConfig.GetNexoConnectionStringAsync();
        await using var db = new SqlConnection(connectionString);
        await db.OpenAsync();

        // UNION and DISTINCT collapse an Id found both by symbol and by contact into one entry.
        // The whole digit string must match exactly, and the result order is not fixed.
        const string sql = @"SELECT DISTINCT Podmiot_Id
FROM
(
    SELECT P.Id AS Podmiot_Id
    FROM [ModelDanychContainer].[Podmioty] AS P
    WHERE P.Sygnatura_PelnaSygnatura = @PhoneDigits

    UNION

    SELECT K.Podmiot_Id
    FROM [ModelDanychContainer].[Kontakty] AS K
    WHERE K.Rodzaj_Id = 1
    AND K.OczyszczonaWartosc = @PhoneDigits
) AS X";

        var rows = await db.QueryAsync<int>(sql, new { PhoneDigits = phoneDigits });
        return rows.ToList();
    }

    public async Task<List<int>> FindClientIdsByPhoneLast9Async(string phoneDigits)
    {
        if (string.IsNullOrWhiteSpace(phoneDigits) || phoneDigits.Length < 9)
            return new List<int>();

        // After the length guard, the slice always yields exactly nine characters.
        var last9 = phoneDigits[^9..];
        var connectionString = await _appConfig.GetNexoConnectionStringAsync();
        await using var db = new SqlConnection(connectionString);
        await db.OpenAsync();

        // RIGHT(x, 9) compares the final nine characters, and the LEN guard excludes shorter
        // stored values. Results come highest Id first.
        const string sql = @"SELECT DISTINCT Podmiot_Id
FROM
(
    SELECT P.Id AS Podmiot_Id
    FROM [ModelDanychContainer].[Podmioty] AS P
    WHERE LEN(P.Sygnatura_PelnaSygnatura) >= 9
      AND RIGHT(P.Sygnatura_PelnaSygnatura, 9) = @Last9

    UNION

    SELECT K.Podmiot_Id
    FROM [ModelDanychContainer].[Kontakty] AS K
    WHERE K.Rodzaj_Id = 1
      AND LEN(K.OczyszczonaWartosc) >= 9
      AND RIGHT(K.OczyszczonaWartosc, 9) = @Last9
) AS X
ORDER BY Podmiot_Id DESC";

        var rows = await db.QueryAsync<int>(sql, new { Last9 = last9 });
        return rows.ToList();
    }

    public async Task<List<(int Id, int Typ)>> FindClientIdsByPhoneLast9WithTypeAsync(string phoneDigits)
    {
        if (string.IsNullOrWhiteSpace(phoneDigits) || phoneDigits.Length < 9)
            return new List<(int Id, int Typ)>();

        var last9 = phoneDigits[^9..];
        var connectionString = await _appConfig.GetNexoConnectionStringAsync();
        await using var db = new SqlConnection(connectionString);
        await db.OpenAsync();

        // Contacts are joined back to Podmioty to read Typ. Because Typ comes from the same
        // Podmioty row in both branches, DISTINCT over (Id, Typ) yields one row per counterparty.
        const string sql = @"SELECT DISTINCT X.Podmiot_Id AS Id, X.Typ
FROM
(
    SELECT P.Id AS Podmiot_Id, P.Typ
    FROM [ModelDanychContainer].[Podmioty] AS P
    WHERE LEN(P.Sygnatura_PelnaSygnatura) >= 9
      AND RIGHT(P.Sygnatura_PelnaSygnatura, 9) = @Last9

    UNION

    SELECT P.Id AS Podmiot_Id, P.Typ
    FROM [ModelDanychContainer].[Kontakty] AS K
    JOIN [ModelDanychContainer].[Podmioty] AS P ON P.Id = K.Podmiot_Id
    WHERE K.Rodzaj_Id = 1
      AND LEN(K.OczyszczonaWartosc) >= 9
      AND RIGHT(K.OczyszczonaWartosc, 9) = @Last9
) AS X
ORDER BY X.Podmiot_Id DESC";

        var rows = await db.QueryAsync<(int Id, int Typ)>(sql, new { Last9 = last9 });
        return rows.ToList();
    }
}
