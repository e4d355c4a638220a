/*
 * Maps a failed printer memory read's exception to a Polish message for the user. The switch tries
 * the arms in order and takes the first type match, so a fixed text is used for known failures.
 * Protocol rejections report the error code or the shortened message. Any other exception falls to
 * the last arm, which adds the shortened message.
 */
using FenteBex.Printers.Elzab;
using FenteBex.Printers.Novitus;
using FenteBex.Printers.Posnet;
using FenteBex.Printers.Printers;

namespace FenteBex.Printers.Memory;

/// <summary>Czytelny opis niepowodzenia odczytu pamięci drukarki.</summary>
/// <remarks>
/// Z komunikatu wyjątku trafia do opisu wyłącznie pierwszy wiersz, skrócony do 160 znaków.
/// </remarks>
public static class PrinterMemoryErrors
{
    /// <summary>Opis dla użytkownika; mówi wprost, że odczyt się zatrzymał.</summary>
    public static string Describe(Exception ex) => ex switch
    {
        PrinterMemoryTransactionOpenException open => open.Message,
        PrinterBusyException => "Drukarka jest zajęta (trwa wystawianie paragonów). Odczyt zatrzymany — kliknij ponownie, program wznowi od miejsca przerwania.",
        PrinterConnectionException => "Brak połączenia z drukarką. Odczyt zatrzymany — sprawdź drukarkę i kliknij ponownie, program wznowi od miejsca przerwania.",
        TimeoutException => "Drukarka nie odpowiedziała w czasie. Odczyt zatrzymany — kliknij ponownie, program wznowi od miejsca przerwania.",
        ElzabProtocolException e => "Drukarka odrzuciła odczyt (kod " + e.ErrorCode + "). Odczyt zatrzymany.",
        NovitusProtocolException e => "Drukarka odrzuciła odczyt (" + FirstLine(e.Message) + "). Odczyt zatrzymany.",
        PosnetProtocolException e => "Drukarka odrzuciła odczyt (kod " + e.ErrorCode + "). Odczyt zatrzymany.",
        _ => "Odczyt pamięci drukarki przerwany: " + FirstLine(ex.Message),
    };

    /// <summary>
    /// Shortens a message to its first line, capped at 160 characters.
    /// </summary>
    private static string FirstLine(string m)
    {
        // Null becomes empty, so IndexOfAny and slicing can still run.
        m ??= "";
        // Either CR or LF ends the line, so "a\r\nb" gives "a".
        var nl = m.IndexOfAny(['\r', '\n']);
        if (nl >= 0) m = m[..nl];
        // A 200-character line becomes its first 160 characters plus "…", 161 in all; exactly 160
        // stays unchanged.
        return m.Length > 160 ? m[..160] + "…" : m;
    }
}
