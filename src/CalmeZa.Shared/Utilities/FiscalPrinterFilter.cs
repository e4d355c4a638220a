/*
 * Narrows a printer list to printers attached to the current computer by comparing bare host
 * names. Printers outside the filter are kept with a marker suffix when they are already selected.
 * When filtering is off or the data is missing, the full list comes back unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CalmeZa.Shared.Utilities;

public static class FiscalPrinterFilter
{
    /// <summary>
    /// Strips UNC backslashes, a trailing dot and any domain part: "\\PC01.corp.local." becomes
    /// "PC01". Null becomes "".
    /// </summary>
    internal static string Host(string value)
        => (value ?? "").Trim().TrimStart('\\').TrimEnd('.').Split('.')[0];

    public static bool IsOnComputer(string printerComputer, string currentComputer)
    {
        var p = Host(printerComputer);
        var c = Host(currentComputer);
        // An empty host on either side never matches, so a blank name cannot count as local.
        return p.Length > 0 && c.Length > 0 && p.Equals(c, StringComparison.OrdinalIgnoreCase);
    }

    public static Dictionary<int, string> Visible(
        IReadOnlyDictionary<int, string> all,
        IReadOnlyDictionary<int, string> computers,
        string currentComputer,
        bool onlyLocal,
        IEnumerable<int> selectedIds)
    {
        // Returns a copy rather than the input, so callers can modify the result.
        if (!onlyLocal || computers is null || string.IsNullOrWhiteSpace(currentComputer))
            return all.ToDictionary(x => x.Key, x => x.Value);
        var selected = selectedIds.ToHashSet();
        var v = new Dictionary<int, string>();
        foreach (var kv in all)
        {
            // A printer with no computer entry is treated as non-local and survives only if it is
            // selected.
            if (computers.TryGetValue(kv.Key, out var c) && IsOnComputer(c, currentComputer))
                v[kv.Key] = kv.Value;
            else if (selected.Contains(kv.Key))
                v[kv.Key] = kv.Value + " (wybrana spoza filtra)";
        }
        return v;
    }
}
