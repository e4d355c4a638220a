using System;
using System.Collections.Generic;
using FenteBex.Printers.Elzab;
using FenteBex.Printers.Models;
using FenteBex.Printers.Novitus;
using FenteBex.Printers.Posnet;

namespace FenteBex.Printers.Printers;

/// <summary>
/// Drukarka nie może wydrukować NOWEGO paragonu, dopóki nie zostanie wykonany raport dobowy.
/// Wykrywane po kodzie błędu drukarki z wyjątku wysłania komendy i sygnalizowane osobnym flagowym
/// polem odpowiedzi (<see cref="PrintReceiptResponse.DailyReportRequired"/>), żeby aplikacja
/// mogła pokazać operatorowi dokładnie ten komunikat zamiast ogólnego "Błąd drukarki".
/// </summary>
public static class DailyReportRequirement
{
    public const string UserMessage = "Drukarka wymaga raportu dobowego — wykonaj raport dobowy i ponów wystawienie paragonu";

    /// <summary>
    /// Kody błędów drukarki wymagające raportu dobowego: ELZAB = 411 / 416, NOVITUS = 1116, POSNET = 383.
    /// </summary>
    public static readonly IReadOnlySet<string> ElzabCodes = new HashSet<string> { "411", "416" };
    public static readonly IReadOnlySet<string> NovitusCodes = new HashSet<string> { "1116" };
    public static readonly IReadOnlySet<string> PosnetCodes = new HashSet<string> { "383" };

    /// <summary>
    /// Wyszukuje w całym łańcuchu InnerException pierwszy wyjątek protokołowy ELZAB/NOVITUS/POSNET
    /// niosący kod błędu wymagający raportu dobowego; zwraca ten kod lub null, gdy w łańcuchu nie ma
    /// żadnego takiego.
    /// </summary>
    public static string? FindCode(Exception ex)
    {
        // Walks the whole InnerException chain, so a matching protocol exception wrapped by other
        // exceptions is still found; the first match from the outermost exception wins.
        for (Exception? e = ex; e != null; e = e.InnerException)
        {
            // Each vendor's codes are checked only against that vendor's exception type, so a code
            // like 383 raised by a different printer family does not match.
            switch (e)
            {
                case ElzabProtocolException elz when ElzabCodes.Contains(elz.ErrorCode):
                    return elz.ErrorCode;
                case NovitusProtocolException nov when NovitusCodes.Contains(nov.ErrorCode):
                    return nov.ErrorCode;
                case PosnetProtocolException pos when PosnetCodes.Contains(pos.ErrorCode):
                    return pos.ErrorCode;
            }
        }
        return null;
    }

    /// <summary>
    /// Ustawia odpowiedź jako nieudaną z komunikatem wymagania raportu dobowego i podnosi
    /// flagę <see cref="PrintReceiptResponse.DailyReportRequired"/>.
    /// </summary>
    public static void Apply(PrintReceiptResponse ret, string prefix, string code)
    {
        ret.Sucess = false;
        ret.Outcome = PrintOutcome.Failed;
        ret.DailyReportRequired = true;
        // Clears any receipt number and ELZAB e-receipt JSON set before the failure, so no partial
        // receipt data goes back with a failed result.
        ret.ReceiptNumber = "";
        ret.ElzrenleNixJson = null;
        // The prefix is prepended as is, without a separator, so callers supply their own trailing
        // space or punctuation.
        ret.Message = $"{prefix}{UserMessage} (kod błędu drukarki {code})";
    }
}
