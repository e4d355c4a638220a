using System.Text;

namespace FenteBex.Printers.Diagnostics;

/// <summary>Raport „Sprawdź drukarkę” w postaci tekstu do skopiowania i zgłoszenia.</summary>
public static class PrinterCheckReport
{
    /// <summary>Polska odmiana po liczbie: 1 — <paramref name="one"/>, 2–4 (bez 12–14) — <paramref name="few"/>, reszta — <paramref name="many"/>.</summary>
    public static string Plural(int n, string one, string few, string many)
    {
        // Only exactly 1 takes "one". For example, 21 gives many, 22 gives few, 12 gives many and
        // 0 gives many.
        if (n == 1) return one;
        // Math.Abs makes negative counts follow the same endings.
        int last = Math.Abs(n) % 10, lastTwo = Math.Abs(n) % 100;
        return last is >= 2 and <= 4 && lastTwo is not (>= 12 and <= 14) ? few : many;
    }

    /// <summary>
    /// Any severity outside these four gets the last icon.
    /// </summary>
    public static string Icon(CheckSeverity severity) => severity switch
    {
        CheckSeverity.Ok => "✅",
        CheckSeverity.Info => "ℹ️",
        CheckSeverity.Warning => "⚠️",
        CheckSeverity.Error => "❌",
        _ => "⏭️",
    };

    public static string ToPlainText(IReadOnlyList<CheckResult> results, PrinterDiagnosticsSnapshot snap, PrinterCheckContext ctx,
        DateTimeOffset at, string? version, string instance, long elapsedMs)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"Sprawdź drukarkę — {at:yyyy-MM-dd HH:mm:ss}, program {version ?? "?"}, instancja {instance}, {elapsedMs} ms");
        sb.AppendLine($"Drukarka: {ctx.Protocol}, " + (ctx.Connection == ConnectionType.SerialPort
            ? $"{ctx.SerialPort} {ctx.SerialSpeed} bit/s" : $"{ctx.IpAddress}:{ctx.IpPort}"));
        // Only errors and warnings are counted. Ok and Info rows are left out.
        int errors = results.Count(x => x.Severity == CheckSeverity.Error);
        int warnings = results.Count(x => x.Severity == CheckSeverity.Warning);
        sb.AppendLine($"Błędy: {errors}, ostrzeżenia: {warnings}");
        // Wiersze w kolejności grup, a w grupie — w kolejności oceny.
        foreach (var group in results.GroupBy(x => x.Group).OrderBy(g => GroupIndex(g.Key)))
        {
            sb.AppendLine();
            sb.AppendLine("[" + group.Key + "]");
            foreach (var x in group)
            {
                sb.AppendLine($"{Icon(x.Severity)} {x.Id} {x.Title}: {x.Message}");
                if (!string.IsNullOrWhiteSpace(x.Hint)) sb.AppendLine("   Co zrobić: " + x.Hint);
                // Details and printer responses go through MaskUrl before ending up in text the
                // user copies out. A failed read shows its error instead of a response.
                if (!string.IsNullOrWhiteSpace(x.Details)) sb.AppendLine("   Szczegóły: " + PrinterCheckEvaluator.MaskUrl(x.Details));
            }
        }
        if (snap.Reads.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("[Odczyty]");
            foreach (var read in snap.Reads)
                sb.AppendLine($"{read.Command} ({read.Ms} ms): {(read.Error is null ? PrinterCheckEvaluator.MaskUrl(read.Response) : "błąd: " + read.Error)}");
        }
        return sb.ToString();
    }

    private static int GroupIndex(string group)
    {
        // Groups missing from CheckGroups.Order sort last. OrderBy is stable, so they keep the
        // order in which they first appeared.
        int i = Array.IndexOf(CheckGroups.Order, group);
        return i < 0 ? int.MaxValue : i;
    }
}
