/*
 * Defines the diagnostic list's group names with their display order, and a fixed set of read
 * commands for each printer protocol. EnsureAllowed looks up the set through For and throws on any
 * command that is not in it. Printable makes Elzab control separators readable in that error
 * message.
 */
namespace FenteBex.Printers.Diagnostics;

/// <summary>Nazwy grup (kolumna Grupa na liście) i ich kolejność.</summary>
public static class CheckGroups
{
    public const string Connection = "Połączenie";
    public const string Network = "Sieć drukarki";
    public const string Eparagon = "E-paragony";
    public const string State = "Stan drukarki";
    public const string Program = "Program";
    public const string Details = "Szczegóły drukarki";

    /// <summary>
    /// Each of the six group constants appears once, and the array order is the group order on the
    /// list.
    /// </summary>
    public static readonly string[] Order =
        { Connection, Network, Eparagon, State, Program, Details };
}

/// <summary>
/// Rozkazy odczytu dozwolone w diagnostyce (jedyne, które tam wysyłamy do drukarki).
/// </summary>
public static class DiagnosticCommands
{
    /// <summary>
    /// The three known protocols get shared static sets. Any other protocol gets a new empty set on
    /// each call, so EnsureAllowed rejects every command for it.
    /// </summary>
    public static IReadOnlySet<string> For(PrinterProtocol protocol) => protocol switch
    {
        PrinterProtocol.POSNET => Posnet,
        PrinterProtocol.NOVITUS => Novitus,
        PrinterProtocol.ELZAB => Elzab,
        _ => new HashSet<string>()
    };

    /// <summary>Blokada w warstwie protokołu — rzuca dla rozkazu spoza listy.</summary>
    public static void EnsureAllowed(PrinterProtocol protocol, string command)
    {
        // The match is ordinal and exact, so case, spacing and separators must agree. For example,
        // "pccfgget pi1" passes but "pccfgget  pi1" does not.
        if (!For(protocol).Contains(command))
            throw new InvalidOperationException(
                $"Rozkaz {protocol} '{Printable(command)}' nie jest na liście odczytów „Sprawdź drukarkę”.");
    }

    /// <summary>
    /// Example: "ySR" + GS + "R1" becomes "ySR R1".
    /// </summary>
    public static string Printable(string command) =>
        command.Replace(GS, ' ').Replace(RS, ' ');

    /// <summary>
    /// These are the separator characters inside multi-part Elzab commands.
    /// </summary>
    private const char GS = '\u001D';
    private const char RS = '\u001E';

    public static readonly IReadOnlySet<string> Posnet = new HashSet<string>(StringComparer.Ordinal)
    {
        "!sdev",            // model + firmware
        "strns",
        "scomm",
        "sfsk",
        "sprn",
        "repositoryeventhubstate",
        "repositorywebapistate",
        "rtcget",           // czas drukarki
        "tcpipcfgget",      // konfiguracja sieci
        "pccfgget pi1",
        "pccfgget pi2",
        "usbdrvtypeget",    // sterownik USB
        "eparagonstatusget",
        "eparagondefaultget",
        "eparagonbuffersummaryget",
        "sid"
    };

    public static readonly IReadOnlySet<string> Novitus = new HashSet<string>(StringComparer.Ordinal)
    {
        "ENQ", "DLE",
        "#n", "1#e",
        "50$i",
        "?PROC",
        "0;?if", "4?ifi",
        "0;?EDB2/4/0/",
        "0;?EDB2/5/0/",
        "#c",
        "2?EPAR",
        "?e",
        "101#s",
        "#v",
        "0^c"
    };

    /// <summary>
    /// Entries are concatenated from the GS and RS constants, so callers must send the same control
    /// characters to match.
    /// </summary>
    public static readonly IReadOnlySet<string> Elzab = new HashSet<string>(StringComparer.Ordinal)
    {
        "SER", "LPC", "XCR", "FNR",
        "ySR" + GS + "R1",
        "ySR" + GS + "R2",
        "ySR" + GS + "R3",
        "xHR" + GS + "zA1" + RS + "E",
        "YJR" + GS + "A",
        "YiR" + GS + "A1"
    };
}
