using System.Text.RegularExpressions;
using FenteBex.Printers.Printers;

namespace FenteBex.Printers.Memory;

/// <summary>
/// Biała lista rozkazów <b>przeglądania pamięci drukarki</b> — tylko rozkazy z tej listy wolno wysłać do
/// drukarki przy odczycie pamięci.
/// <para>
/// Obok jest czarna lista (<see cref="Forbidden"/>) rozkazów, które zapisują lub zmieniają stan drukarki
/// i nie są odczytem pamięci.
/// </para>
/// </summary>
public static class PrinterMemoryCommands
{
    private const string GS = "\u001D";

    /// <summary>Lista dozwolonych odczytów pamięci dla protokołu drukarki.</summary>
    /// <remarks>
    /// Pozostałe protokoły nie mają dozwolonych odczytów pamięci — dla nich
    /// lista pusta i <see cref="IsAllowed"/> zawsze <c>false</c>.
    /// </remarks>
    public static IReadOnlyList<Regex> For(PrinterProtocol protocol) => protocol switch
    {
        PrinterProtocol.NOVITUS => Novitus,
        PrinterProtocol.ELZAB => Elzab,
        PrinterProtocol.POSNET => Posnet,
        _ => Array.Empty<Regex>(),
    };

    /// <summary>Czy <paramref name="command"/> jest na białej liście odczytów pamięci protokołu <paramref name="protocol"/>.</summary>
    public static bool IsAllowed(PrinterProtocol protocol, string command)
        => command is not null && For(protocol).Any(r => r.IsMatch(command));

    /// <summary>Straż przed wysłaniem: rozkaz spoza białej listy to wyjątek, a NIE wysłanie.</summary>
    /// <exception cref="InvalidOperationException">Rozkaz spoza białej listy odczytów pamięci protokołu.</exception>
    public static void EnsureAllowed(PrinterProtocol protocol, string command)
    {
        if (!IsAllowed(protocol, command))
            throw new InvalidOperationException(
                $"Rozkaz {protocol} '{Printable(command)}' nie jest na liście odczytów pamięci drukarki — nie został wysłany.");
    }

    /// <summary>Rozkaz czytelnie (separatory <c>GS</c>/<c>RS</c> zamienione na spacje) — do komunikatów i logu, nie do wysyłania.</summary>
    public static string Printable(string command) => (command ?? "").Replace('\u001D', ' ').Replace('\u001E', ' ');

    /// <summary>Wyrażenie, które dopuszcza <b>dokładnie</b> ten rozkaz i nic więcej.</summary>
    private static Regex Exact(string command) =>
        new("^" + Regex.Escape(command) + @"\z", RegexOptions.CultureInvariant);

    /// <summary>Novitus — dozwolone odczyty.</summary>
    public static readonly IReadOnlyList<Regex> Novitus =
    [
        Exact("ENQ"),
        Exact("1#e"),
        Exact("#n"),
        Exact("210#s"),
        // zakres:  [01]@PMI<od>/0/0/511/
        new Regex(@"^[01]@PMI[1-9]\d{0,9}/0/0/511/\z", RegexOptions.CultureInvariant),
    ];

    /// <summary>ELZAB — dozwolone odczyty.</summary>
    public static readonly IReadOnlyList<Regex> Elzab =
    [
        Exact("SER"),
        Exact("FNR"),
        Exact("SQR" + GS + "A6"),
        Exact("ySR" + GS + "R2"),
        new Regex(@"^dJR\x1DA[1-9]\d{0,5}\x1DB[1-9]\d{0,5}\x1DC[01]\z", RegexOptions.CultureInvariant),
    ];

    /// <summary>Posnet — dozwolone odczyty.</summary>
    public static readonly IReadOnlyList<Regex> Posnet =
    [
        Exact("strns"),
        Exact("scnt"),
        Exact("eparagonbuffercontextset ty0"),
        Exact("eparagonbuffercontextget"),
    ];

    /// <summary>Rozkazy zakazane przy odczycie pamięci — czarna lista dla każdego protokołu.</summary>
    /// <remarks>To uzupełnienie białej listy, nie jej zamiennik.</remarks>
    public static readonly IReadOnlyDictionary<PrinterProtocol, string[]> Forbidden = new Dictionary<PrinterProtocol, string[]>
    {
        [PrinterProtocol.NOVITUS] =
        [
            "@PR", "0@PR1/", "@PMR", "0@PMR1/", "@PML", "0@PML1/",
            "$o", "1$o", "!EDB", "0;!EDB1/",
            "@EPAR", "3@EPAR", "@p2/", "2@p", "0$e", "$e", "@EPNG",
            "0@PMI5/0/0/511/X",
            "0@PMF1/",
            "!e0/1/343/0/",
        ],
        [PrinterProtocol.ELZAB] =
        [
            "RDR" + GS + "A1", "dPC", "dPC" + GS + "YC1", "dPC" + GS + "YC1" + GS + "d",
            "RRP", "RRP" + GS + "I13", "RRP" + GS + "I14", "RPP", "LOR", "LCL" + GS + "RB", "LCL", "LIT", "LAL",
            "xHW", "YiW", "XCW", "dCR", "69o"
        ],
        [PrinterProtocol.POSNET] =
        [
            "ecprndoc", "eclastprintouts", "ecprnfv", "eparagonidzprev",
            "eparagonbufferdelrec", "eparagonbufferdelall", "eparagonbufferoverrideset",
            "eparagonscheduleset", "fspset", "fsppswdset", "svc", "svc id1",
            "eparagonbuffercontextset ty1", "trinit", "trend", "hardprncancel"
        ],
    };
}
