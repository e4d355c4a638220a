/*
 * Represents one product line of a receipt as a database entity linked to its Receipt through
 * ReceiptId. CopyForPrinter yields a shallow copy without the Receipt reference. GetPTU translates
 * the numeric TaxRate into the rate code the selected printer protocol expects, and throws for any
 * rate or protocol it does not map.
 */
using System.ComponentModel.DataAnnotations;

namespace FenteBex.Printers.Models;

public class ReceiptProduct
{
    [Key]
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string Sku { get; set; } = "";
    public string Ean { get; set; } = "";
    public decimal PriceBrutto { get; set; }
    public decimal TaxRate { get; set; }
    public decimal Quantity { get; set; }

    // FK
    public string ReceiptId { get; set; } = null!; // Foreign Key to Receipts
    /// <summary>
    /// The null! initialiser only suppresses the nullable warning, so the value is null until it is
    /// set.
    /// </summary>
    public Receipt Receipt { get; set; } = null!;
    public bool IsPackaging { get; set; }

    /// <summary>
    /// MemberwiseClone copies every property, so the copy keeps ReceiptId and all values. Its
    /// Receipt is then cleared, so it no longer points at the parent object graph.
    /// </summary>
    public  ReceiptProduct CopyForPrinter()
    {
        ReceiptProduct product = (ReceiptProduct)MemberwiseClone();
        product.Receipt = null!;
        return product;
    }

    /// <summary>
    /// Decimal constants match by value, so 23.00m hits the 22/23 case: POSNET returns "0", while
    /// NOVITUS and ELZAB return "A". Rates 7 and 8 share one code, as do 22 and 23.
    /// </summary>
    public string GetPTU(PrinterProtocol printerProtocol)
    {
        
        string ptu = "";
        switch (printerProtocol)
        {
            // POSNET uses digit codes and accepts rate 1 but not -2 or -3.
            case PrinterProtocol.POSNET:
                switch (TaxRate)
                {
                    case 7:
                    case 8:
                        ptu = "1";
                        break;
                    case decimal n when (n == 22 || n == 23):
                        ptu = "0";
                        break;
                    case 5:
                        ptu = "2";
                        break;
                    case 0:
                        ptu = "3";
                        break;
                    case -1:
                        ptu = "4";
                        break;
                    case 1:
                        ptu = "5";
                        break;
                    default:
                        // Any unlisted rate, such as 12, throws a plain Exception instead of
                        // getting a default code.
                        throw new Exception($"Nieprawidłowa stawka podatku VAT dla POSNET - {TaxRate}");
                }
                break;
            // NOVITUS and ELZAB use the same letter table, which accepts -2 and -3 but not 1.
            case PrinterProtocol.NOVITUS:
                    switch (TaxRate)
                    {
                        case 7:
                        case 8:
                            ptu = "B";
                            break;
                        case decimal n when (n == 22 || n == 23):
                            ptu = "A";
                            break;
                        case 5:
                            ptu = "C";
                            break;
                        case 0:
                            ptu = "D";
                            break;
                        case -1:
                            ptu = "E";
                            break;
                        case -2:
                            ptu = "F";
                            break;
                        case -3:
                            ptu = "G";
                            break;
                        default:
                            throw new Exception($"Nieprawidłowa stawka podatku VAT dla NOVITUS - {TaxRate}");
                    
                    }
                    break;
            case PrinterProtocol.ELZAB:
                    switch (TaxRate)
                    {
                        case 7:
                        case 8:
                            ptu = "B";
                            break;
                        case decimal n when (n == 22 || n == 23):
                            ptu = "A";
                            break;
                        case 5:
                            ptu = "C";
                            break;
                        case 0:
                            ptu = "D";
                            break;
                        case -1:
                            ptu = "E";
                            break;
                        case -2:
                            ptu = "F";
                            break;
                        case -3:
                            ptu = "G";
                            break;
                        default:
                            throw new Exception($"Nieprawidłowa stawka podatku VAT dla ELZAB - {TaxRate}");
                    }
                break;
            // Any protocol other than the three listed throws, so the empty initial ptu is never
            // returned.
            default:
                throw new Exception($"Nieobsługiwany protokół drukarki - {printerProtocol}");
        }
        return ptu;
    }
}
