/*
 * Holds SQL WHERE fragments for three database schemas. Each keeps a row when its document type is
 * not in @nipFaktury and its date is not before @nipParagonyOd (a null value disables the date
 * check). A row whose buyer has no tax ID is kept either way.
 */
namespace CalmeZa.Shared.Database
{
    public static class NipSqlFilter
    {
        /// <summary>
        /// Parameter names without '@' that match the placeholders in every fragment.
        /// </summary>
        public const string InvoiceTypesParameter = "nipFaktury";
        public const string ReceiptsFromParameter = "nipParagonyOd";

        public const string SubiektGt =
            "\r\nand ((dok_Typ NOT IN @nipFaktury and (@nipParagonyOd IS NULL or d.dok_DataWyst >= @nipParagonyOd)) or ISNULL(LTRIM(RTRIM(ISNULL(a.adr_NIP, dok_NrIdentNabywcy))), '') = '')\r\n";

        /// <summary>
        /// Here a buyer counts as having no tax ID only when both NIP and NIPUE are blank.
        /// </summary>
        public const string Nexo =
            "\n  AND ((d.[Symbol] NOT IN @nipFaktury\n        AND (@nipParagonyOd IS NULL OR COALESCE(d.[DataWprowadzenia], d.[DataWydaniaWystawienia]) >= @nipParagonyOd))\n       OR (LTRIM(RTRIM(ISNULL(p.[NIP], ''))) = ''\n           AND LTRIM(RTRIM(ISNULL(p.[NIPUE], ''))) = ''))";

        public const string Optima =
            "\n  AND ((t.[TrN_Rodzaj] NOT IN @nipFaktury AND (@nipParagonyOd IS NULL OR t.[TrN_DataWys] >= @nipParagonyOd)) OR ISNULL(LTRIM(RTRIM(t.[TrN_PodNipE])), '') = '')";
    }
}
