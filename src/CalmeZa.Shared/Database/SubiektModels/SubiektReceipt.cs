/*
 * Plain header of one receipt with order, payment and buyer data. Its strings start empty, while
 * the currency values, the expected PLN total and Email stay nullable.
 */
using System;

namespace CalmeZa.Shared.Database.SubiektModels;

public class SubiektReceipt
{
    public int ReceiptId { get; set; }
    public string ReceiptFullNr { get; set; } = "";
    public string OrderNumber { get; set; } = "";
    public string OrderNotes { get; set; } = "";
    public string PaymentMethod { get; set; } = "";
    public string Nip { get; set; } = "";
    public string? Currency { get; set; }
    public decimal? CurrencyRate { get; set; }
    public decimal? CurrencyUnits { get; set; }
    public decimal? ExpectedTotalPln { get; set; }
    public DateTime DateAdd { get; set; }
    public string Wystawil { get; set; } = "";
    public string? Email { get; set; }
}
