using FenteBex.Printers.Models;
using System.Text.RegularExpressions;

namespace FenteBex.Printers
{
    /// <summary>
    /// Detects packaging products (material indicator / opakowań) on a fiscal receipt based
    /// on user-configured SKU / product-name prefixes. Wildcards can be expressed either as
    /// an explicit trailing asterisk or implicitly — the receipt is packaging when its
    /// SKU / product name starts with one of the configured prefixes.
    /// </summary>
    public static class PackagingDetector
    {
        /// <summary>
        /// Tests whether <paramref name="value"/> starts with any of the prefixes configured
        /// by the user. A trailing asterisk is implied when missing. Empty patterns never
        /// match (so users can leave a list entry blank without breaking the rest of the set).
        /// </summary>
        public static bool Matches(string value, IReadOnlyCollection<string> patterns)
        {
            // A null or empty value never matches, so products without a SKU or name are left
            // unmarked.
            if (string.IsNullOrEmpty(value)
                || patterns is null
                || patterns.Count == 0)
                return false;

            foreach (string rawPattern in patterns)
            {
                if (string.IsNullOrWhiteSpace(rawPattern))
                    continue;

                string pattern = rawPattern.Trim();
                // Blank patterns, and patterns made only of asterisks, are skipped. A lone "*"
                // would otherwise mark every item as packaging.
                if (pattern.Length == 0 || pattern.Trim('*').Length == 0)
                    continue;

                // A pattern with no asterisk becomes a prefix match. With an asterisk anywhere, it
                // is used as written and must match the whole value, so "AB*C" does not match
                // "ABCD".
                if (!pattern.Contains('*'))
                    pattern = pattern + "*";

                // Regex.Escape turns "*" into "\*", which is then replaced by ".*". Every other
                // character matches literally, and matching ignores case.
                string regexSource = "^"
                    + Regex.Escape(pattern).Replace("\\*", ".*")
                    + "$";

                if (Regex.IsMatch(value, regexSource, RegexOptions.IgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Marks <see cref="Receipt.Products"/> entries as packaging when their SKU or
        /// product name matches one of the configured prefixes.
        /// </summary>
        public static void Apply(Receipt? receipt, FiscalUserSettings settings)
        {
            if (receipt?.Products is null || receipt.Products.Count == 0)
                return;

            List<string>? skuPatterns = settings.PackagingSkuPrefixes;
            List<string>? namePatterns = settings.PackagingNamePrefixes;
            // When both lists are empty, the loop is skipped entirely.
            if ((skuPatterns is null || skuPatterns.Count == 0)
                && (namePatterns is null || namePatterns.Count == 0))
                return;

            foreach (ReceiptProduct product in receipt.Products)
            {
                // Items already marked, for example by another detection method, are never
                // unmarked here.
                if (product.IsPackaging)
                    continue;

                // A null pattern list is allowed, because Matches returns false for it. The
                // null-forgiving operator only silences the compiler.
                if (Matches(product.Sku, skuPatterns!)
                    || Matches(product.Name, namePatterns!))
                {
                    product.IsPackaging = true;
                }
            }
        }
    }
}
