using FenteBex.Printers.Models;

namespace FenteBex.Printers.Printers;

/// <summary>
/// Bezpiecznik rabatu: rabat równy albo większy od sumy pozycji na plus daje paragon na zero lub
/// na minus, którego drukarka nie zafiskalizuje.
/// </summary>
public static class ReceiptDiscountGuard
{
    /// <summary>
    /// Komunikat błędu albo null, gdy rabat jest dopuszczalny. <paramref name="inGrosze"/>: kwoty
    /// podane w groszach (POSNET), w komunikacie pokazywane w złotych.
    /// </summary>
    public static string? Validate(decimal discount, decimal positiveSum, string orderNumber, bool inGrosze)
    {
        if (discount <= 0 || discount < positiveSum)
            return null;
        decimal divisor = inGrosze ? 100m : 1m;
        return $"Zamówienie {orderNumber} | Rabat {discount / divisor:0.00} zł jest równy lub większy od sumy pozycji {positiveSum / divisor:0.00} zł — paragonu nie da się zafiskalizować. Popraw rabat w zamówieniu.";
    }

    /// <summary>
    /// Kontrola rabatu paragonu z cenami w złotych (NOVITUS, ELZAB): pozycje na plus i rabat liczone
    /// tak jak przy wysyłce — zaokrąglone do grosza, bez opakowań.
    /// </summary>
    internal static string? ValidateInZloty(Receipt r)
    {
        decimal sumaPlus = 0, rabat = 0;
        foreach (var p in r.Products ?? [])
        {
            if (p.IsPackaging)
                continue;
            if (p.PriceBrutto > 0)
                sumaPlus += Math.Round(p.Quantity * p.PriceBrutto, 2, MidpointRounding.AwayFromZero);
            else
                rabat += Math.Round(p.Quantity * Math.Abs(p.PriceBrutto), 2, MidpointRounding.AwayFromZero);
        }
        return Validate(rabat, sumaPlus, r.OrderNumber, false);
    }

    /// <summary>Odrzucenie na stałe: ponawianie nie naprawi treści paragonu.</summary>
    public static PrintReceiptResponse Rejected(string message) => new()
    {
        Sucess = false,
        Outcome = PrintOutcome.Failed,
        Message = message,
    };
}
