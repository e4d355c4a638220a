using System.Text.Json;
using System.Text.RegularExpressions;

namespace CalmeZa.Shared.Utilities;

/// <summary>
/// Ewidencja instancji GT-Admina uruchomionych przez host, żeby zamykać dokładnie je, a nie
/// wszystkie. Czyste funkcje bez efektów ubocznych.
/// </summary>
public static class SubiektSferaInstance
{
    /// <param name="Pid">PID instancji GT-Admina.</param>
    /// <param name="StartUtc">Czas startu procesu (UTC).</param>
    /// <param name="OwnerPid">PID procesu, który zarejestrował instancję.</param>
    /// <param name="Operator">Login `/utp`.</param>
    /// <param name="Podmiot">Podmiot `/pdm`.</param>
    public sealed record Entry(int Pid, DateTime StartUtc, int OwnerPid, string Operator, string Podmiot);

    /// <summary>
    /// Wartość flagi z linii poleceń (`/utp LOGIN /pdm PODMIOT …`). Akceptuje wartość
    /// ograniczoną spacją oraz wartość w cudzysłowie.
    /// </summary>
    public static string? ExtractArg(string? cmdline, string flag)
    {
        if (string.IsNullOrEmpty(cmdline)) return null;
        // The flag must be followed by a space, so "/utpX" is not taken for "/utp"; a flag at the
        // very end yields null.
        var i = cmdline.IndexOf(flag + " ", StringComparison.OrdinalIgnoreCase);
        if (i < 0) return null;
        // Example: for "/utp ADMIN" with flag "/utp", i is 0 and start is 4, and the loop then
        // moves past the spaces to 'A'.
        var start = i + flag.Length;
        while (start < cmdline.Length && cmdline[start] == ' ') start++;
        if (start >= cmdline.Length) return null;
        if (cmdline[start] == '"')
        {
            var end = cmdline.IndexOf('"', start + 1);
            // An unclosed quote gives null rather than the rest of the line; a quoted value may
            // contain spaces.
            return end < 0 ? null : cmdline.Substring(start + 1, end - start - 1);
        }
        var stop = cmdline.IndexOf(' ', start);
        return cmdline.Substring(start, (stop < 0 ? cmdline.Length : stop) - start);
    }

    /// <summary>Samodzielny token `/gta` w linii poleceń.</summary>
    private static readonly Regex GtaToken = new(@"(^|\s)/gta(\s|$)", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// Czy linia poleceń to instancja GT-Admina (token `/gta`) tego operatora (`/utp`) i — gdy
    /// podany — tego podmiotu (`/pdm`). Porównania bez rozróżniania wielkości liter.
    /// </summary>
    public static bool IsSferaInstanceOf(string? cmdline, string operatorLogin, string? podmiot)
    {
        if (string.IsNullOrWhiteSpace(cmdline) || string.IsNullOrWhiteSpace(operatorLogin)) return false;
        // The regex needs whitespace or a line edge on both sides, so tokens like "/gtax" do not
        // count as GT-Admin.
        if (!GtaToken.IsMatch(cmdline)) return false;
        // A missing /utp becomes "", which never equals a non-blank login, so the instance is
        // rejected.
        if (!(ExtractArg(cmdline, "/utp") ?? "").Equals(operatorLogin, StringComparison.OrdinalIgnoreCase)) return false;
        // A blank podmiot skips the /pdm check and matches the operator's instances for any
        // podmiot.
        if (!string.IsNullOrWhiteSpace(podmiot))
        {
            var pdm = ExtractArg(cmdline, "/pdm");
            if (pdm is null || !pdm.Equals(podmiot, StringComparison.OrdinalIgnoreCase)) return false;
        }
        return true;
    }

    /// <summary>
    /// Pidy nowych instancji — obecnych w <paramref name="after"/>, których nie było w
    /// <paramref name="before"/>, w kolejności rosnącej.
    /// </summary>
    public static List<int> NewInstances(
        IReadOnlyDictionary<int, string> before,
        IReadOnlyDictionary<int, string> after,
        string operatorLogin,
        string? podmiot) =>
        after.Where(kv => !before.ContainsKey(kv.Key) && IsSferaInstanceOf(kv.Value, operatorLogin, podmiot))
             .Select(kv => kv.Key)
             .OrderBy(x => x)
             .ToList();

    /// <summary>
    /// Czy wpis w ewidencji wciąż odpowiada uruchomionemu procesowi: ten sam pid, czas startu
    /// z tolerancją 2 s i linia poleceń tego operatora i podmiotu.
    /// </summary>
    public static bool Matches(
        SubiektSferaInstance.Entry entry,
        int pid,
        DateTime startUtc,
        string? cmdline) =>
        entry.Pid == pid
        && Math.Abs((startUtc - entry.StartUtc).TotalSeconds) <= 2
        && IsSferaInstanceOf(cmdline, entry.Operator, entry.Podmiot);

    /// <summary>
    /// Wpisy sieroty: ich właściciel jest innym procesem niż bieżący i już nie żyje.
    /// </summary>
    public static List<SubiektSferaInstance.Entry> Orphans(
        IEnumerable<SubiektSferaInstance.Entry> entries,
        Func<int, bool> ownerAlive,
        int currentPid) =>
        entries.Where(e => e.OwnerPid != currentPid && !ownerAlive(e.OwnerPid)).ToList();

    /// <summary>
    /// Indented output keeps the registry file readable by eye; Parse reads it back whatever the
    /// layout.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>Zapis ewidencji do JSON: lista wpisów.</summary>
    public static string Serialize(IEnumerable<SubiektSferaInstance.Entry> entries) =>
        JsonSerializer.Serialize(entries.ToList(), JsonOptions);

    /// <summary>Odczyt ewidencji z JSON — pusta/uszkodzona → pusta lista.</summary>
    public static List<SubiektSferaInstance.Entry> Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new List<SubiektSferaInstance.Entry>();
        // Null JSON ("null") and entries whose Pid is not positive are dropped; only malformed
        // JSON is caught, other exceptions propagate.
        try { return JsonSerializer.Deserialize<List<SubiektSferaInstance.Entry>?>(json)?.Where(e => e is { Pid: > 0 }).ToList() ?? new List<SubiektSferaInstance.Entry>(); }
        catch (JsonException) { return new List<SubiektSferaInstance.Entry>(); }
    }
}
