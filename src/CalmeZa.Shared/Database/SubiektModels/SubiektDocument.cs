/*
 * Carries one Subiekt document's header: buyer, receiver, delivery and payer address fields, the
 * amounts paid by each method, currency data, and its list of positions. Two computed properties
 * pick a single payment method and its amount from the split amounts using a shared priority
 * order. HasSeparateReceiver compares the receiver and payer ids.
 */
using System;
using System.Collections.Generic;
using CalmeZa.Shared.Database.SubiektModels;

namespace CalmeZa.Shared.Database.SubiektModels;

public class SubiektDocument
{
    public long DocId { get; set; }

    public SubiektDokumentTypeEnum DokumentType { get; set; }
    public SubiektDokumentStatus DocStatus { get; set; }
    public string FullNumber { get; set; }
    public string? Subtitle { get; set; }
    public string? Notes { get; set; }
    public string? Email { get; set; }
    public string? KntSymbol { get; set; }
    public string? KntSymbolNabywca { get; set; }

    public string? NIP { get; set; }
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    
    public string? ReceiverFirstName { get; set; }
    public string? ReceiverLastName { get; set; }
    public string? Name { get; set; }
    public string? Street { get; set; }
    public string? StreetNumber { get; set; }
    public string? PostCode { get; set; }
    public string? City { get; set; }
    public string? CountryISO2 { get; set; }

    /// <summary>Adres dostawy (dok__AdresDostawyNazwa1/2 → nagłówek Subiekta).</summary>
    public string? DeliveryName { get; set; }
    public string? DeliveryStreet { get; set; }
    public string? DeliveryStreetNumber { get; set; }
    public string? DeliveryPostCode { get; set; }
    public string? DeliveryCity { get; set; }

    /// <summary>Adres płatnika (dok__FirmaNazwa1/2, FirmaAdres → PN1/2, ulica z nr domu).</summary>
    public string? PayerName { get; set; }
    public string? PayerStreet { get; set; }
    public string? PayerStreetNumber { get; set; }
    public string? PayerPostCode { get; set; }
    public string? PayerCity { get; set; }
    public string? PayerNIP { get; set; }
    public string? PayerPhone { get; set; }
    /// <summary><c>dok__FirmaKraj</c> — obcy kraj płatnika na ukośnej (sentinel <c>"PL"</c> = brak).</summary>
    public string? PayerCountryISO2 { get; set; }

    public long OdbiorcaId { get; set; }
    public long PlatnikId { get; set; }
    
    
    /// <summary>
    /// True only when a receiver id is set and differs from the payer. OdbiorcaId 0 gives false, 5
    /// with PlatnikId 5 gives false, and 5 with PlatnikId 9 gives true.
    /// </summary>
    public bool HasSeparateReceiver => OdbiorcaId != 0 && OdbiorcaId != PlatnikId;

    public string Phone { get; set; }
    public string CreatedBy { get; set; }
    public string Currency { get; set; }
    public decimal ExchangeRate { get; set; }
    public decimal Cash { get; set; }
    public decimal Transfer { get; set; }
    public decimal Card { get; set; }
    public int CardId { get; set; }
    public decimal Credit { get; set; }
    public int CreditId { get; set; }
    public int DocType { get; set; }
    public decimal CustomerCredit { get; set; }
    public int MagReceiving { get; set; }
    public int MagSource { get; set; }
    public int? FlagId { get; set; }
    public DocumentMode DocumentMode { get; set; }
    public DateTime CreatedDate { get; set; }
    public DateTime? PaymentDueDate { get; set; }
    public decimal? GrossValue { get; set; }
    public int LineCount { get; set; }
    /// <summary>
    /// Nothing here initializes the list, so it is null until assigned.
    /// </summary>
    public List<SubiektDocumentPosition> SubiektDocumentPositions { get; set; }
    /// <summary>
    /// Picks the first positive amount in the order Cash, Card, Credit, CustomerCredit, Transfer,
    /// and later amounts are ignored: Card 50 with Transfer 100 gives PlatnoscKartaKwota. When no
    /// amount is positive, the getter throws NotImplementedException, so callers must ensure at
    /// least one amount is above zero.
    /// </summary>
    public SubiektPaymentTypeEnum SubiektPaymentType => this switch
    {
        { Cash: > 0 } => SubiektPaymentTypeEnum.PlatnoscGotowkaKwota,
        { Card: > 0 } => SubiektPaymentTypeEnum.PlatnoscKartaKwota,
        { Credit: > 0 } => SubiektPaymentTypeEnum.PlatnoscRatyKwota,
        { CustomerCredit: > 0 } => SubiektPaymentTypeEnum.PlatnoscKredytKwota,
        { Transfer: > 0 } => SubiektPaymentTypeEnum.PlatnoscPrzelewKwota,
        _ => throw new NotImplementedException()
    };

    /// <summary>
    /// Uses the same order as SubiektPaymentType, so the two always agree: Card 50 with Transfer
    /// 100 returns 50. It throws the same way when no amount is positive.
    /// </summary>
    public decimal SubiektPaymentAmount
    {
        get
        {
            return this switch
            {
                { Cash: > 0 } => Cash,
                { Card: > 0 } => Card,
                { Credit: > 0 } => Credit,
                { CustomerCredit: > 0 } => CustomerCredit,
                { Transfer: > 0 } => Transfer,
                _ => throw new NotImplementedException()
            };
        }
    }
}
