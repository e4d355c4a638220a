/*
 * Mutable holder for two integer counters and two strings, empty by default.
 */
namespace FenteBex.Printers.Elzab;

public class ElzrenleNix
{
    public int ReceiptNo { get; set; }
    public int FiscalRepNo { get; set; }
    public string IDZ { get; set; } = "";
    public string JWS { get; set; } = "";
}
