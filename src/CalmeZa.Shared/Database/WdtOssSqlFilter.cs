namespace CalmeZa.Shared.Database;

/// <summary>
/// Warunki SQL wyłączające z zapytań dokumenty sprzedaży objęte WDT/OSS.
/// Każde ERP trzyma typ sprzedaży WDT/OSS w innym polu, dlatego dla każdego jest osobny fragment
/// zaczynający się od "AND", doklejany do zapytania.
/// </summary>
public static class WdtOssSqlFilter
{
    /// <summary>
    /// Each fragment begins with a newline and AND, so it is appended after an existing WHERE
    /// clause. ISNULL keeps rows with no value, because NULL NOT IN (...) would drop them.
    /// </summary>
    public const string SubiektGt = "\r\nand ISNULL(d.dok_RodzajOperacjiVat, 0) NOT IN (2, 23)\r\n";

    // Identyfikatory typów transakcji 'WDT oraz OSS' / 'WDT'.
    public const string Nexo = "\n  AND ISNULL(d.[TransakcjaHandlowaId], '00000000-0000-0000-0000-000000000000')\n      NOT IN ('F9781919-77D5-48B0-B1BD-C007E594BFCB', '582FA59D-3653-48F6-BBCC-EBBC09CE7AF8')";

    // 3 = 'WDT oraz OSS', 10 = 'WDT' (TrN_Export).
    public const string Optima = "\n  AND ISNULL(t.[TrN_Export], 0) NOT IN (3, 10)";
}
