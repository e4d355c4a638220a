/*
 * Plain record linking one Subiekt document's number, symbol and type codes to its KsefNumber and
 * that number's date; all strings default to empty instead of null.
 */
using System;

namespace CalmeZa.Shared.Database.SubiektModels;

public class SubiektKsefDocument
{
    public int DocId { get; set; }
    public string KsefNumber { get; set; } = "";
    public DateTime KsefNumberDate { get; set; }
    public string OrderId { get; set; } = "";
    public string DocNumber { get; set; } = "";
    public string DocSymbol { get; set; } = "";
    public int DocType { get; set; }
    public int DocSubtype { get; set; }
    public int VatOperationType { get; set; }
}
