using System;
using System.Text;
using System.Text.Json;

namespace FenteBex.Guard
{
    /// <summary>Parse sidecar/dev-derive naming.</summary>
    public static class InstanceNaming
    {
        public const string BaseDataDirName = "FenteBexEparagon";
        public const string BaseServiceName = "FenteBexEparagonWeb";
        public const string BaseDisplayName = "AB eParagon";
        public const string BaseGuardAutostartName = "FenteBexGuard";
        public const string BaseDesktopAutostartName = "FenteBex eParagon";
        public const string AppDirBaseName = "FenteBexEparagonApp"; // used by DeriveNameFromAppDirLeaf

        /// <summary>
        /// Reduces any input to ASCII letters, digits, '-' and '_', turning whitespace into '-' and
        /// dropping everything else, so the result is usable in service, mutex, registry and folder
        /// names. Example: "  Nowy Sącz " gives "Nowy-Scz". Leading and trailing '-' are trimmed
        /// and the result is capped at 32 chars; null or whitespace gives "".
        /// </summary>
        public static string Sanitize(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return "";
            var sb = new StringBuilder(raw.Length);
            var trimmed = raw.Trim();
            foreach (var c in trimmed)
            {
                if (char.IsWhiteSpace(c)) sb.Append('-');
                else if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-' || c == '_')
                    sb.Append(c);
            }
            // Trimming happens before the cut, so a name truncated at 32 chars can still end in
            // '-'.
            var s = sb.ToString().Trim('-');
            return s.Length > 32 ? s.Substring(0, 32) : s;
        }

        public static string SuffixFor(string raw)
        {
            var s = Sanitize(raw);
            return s.Length == 0 ? "" : "-" + s;
        }

        public static string DataDirNameFor(string raw) => BaseDataDirName + SuffixFor(raw);
        public static string ServiceNameFor(string raw) => BaseServiceName + SuffixFor(raw);
        public static string GuardAutostartValueNameFor(string raw) => BaseGuardAutostartName + SuffixFor(raw);
        public static string DesktopAutostartValueNameFor(string raw) => BaseDesktopAutostartName + SuffixFor(raw);
        public static string DisplayNameFor(string raw)
        {
            var inst = (raw ?? "").Trim();
            // The unsanitized name appears in the display name, but the check uses the sanitized
            // suffix so a name of only symbols still shows the base title.
            return SuffixFor(inst).Length == 0 ? BaseDisplayName : "AB eParagon (" + inst + ")";
        }

        /// <summary>Parse `instance.json` body. Format `{ "name": "krakow" }`. Returns "" on any error/invalid → caller falls back.</summary>
        public static string ParseInstanceName(string? json)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(json)) return "";
                using var doc = JsonDocument.Parse(json);
                if (!doc.RootElement.TryGetProperty("name", out var nameEl)) return "";
                var raw = (nameEl.GetString() ?? "").Trim();
                // Returns the trimmed raw name rather than the sanitized one, so callers keep the
                // original spelling for the display name and sanitize again when deriving
                // identifiers. A name with no usable chars counts as absent and lets the folder
                // fallback run.
                return Sanitize(raw).Length > 0 ? raw : "";
            }
            catch { return ""; }
        }

        /// <summary>Strip "FenteBexEparagonApp-" prefix from leaf folder name → instance part. Otherwise "".</summary>
        public static string DeriveNameFromAppDirLeaf(string appDirLeafName)
        {
            var leaf = (appDirLeafName ?? "").Trim();
            if (leaf.Length == 0) return "";
            if (string.Equals(leaf, AppDirBaseName, StringComparison.OrdinalIgnoreCase)) return ""; // base instance
            const string prefix = AppDirBaseName + "-";
            // A leaf that is exactly the prefix, e.g. "FenteBexEparagonApp-", has nothing after
            // the dash and maps to the base instance.
            if (leaf.Length <= prefix.Length) return "";
            if (!leaf.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return "";
            return Sanitize(leaf.Substring(prefix.Length));
        }
    }
}
