/*
 * Holds the option sets for user settings: document issuing, product lookup, stock handling, ZK
 * orders, ERP and OMS choice, and KSeF sending. Each member carries a Polish label in its
 * Description attribute. Many enums start at 1, so a zero or uninitialized field matches none of
 * their members, while enums starting at 0 default to their first member.
 */
using System.ComponentModel;

namespace CalmeZa.Shared.UserInfo.SettingsEnums;

/// <summary>
/// Choices for an order without a NIP: issue an invoice, issue FSd plus a receipt, raise an error,
/// or issue and fiscalize an invoice.
/// </summary>
public enum MissingNipEnum
{
    [Description("Wystaw fakturę")] FS = 1,
    [Description("Wystaw FSd i paragon")] FSdAndReceipt = 2,
    [Description("Błąd")] Error = 3,
    [Description("Wystaw fakturę i zafiskalizuj")] FSAndFiscalization = 4
}

/// <summary>
/// Choices for an unmatched SKU: create no document, add a one-time service, note it in the
/// document remarks, or move the caller to the error status.
/// </summary>
public enum MissingSKUHandlingEnum
{
    [Description("Nie twórz dokumentu")] DontCreateDocument = 1,
    [Description("Dodaj usługę jednorazową")] AddOneTimeService = 2,
    [Description("Dodaj do uwag w dokumencie")] AddToComments = 3,
    [Description("Przenieś do statusu Błędu")] ChangeCallerStatus = 4,
}

/// <summary>
/// SKU_EAN and EAN_SKU try both codes in the order their names give, and AF matches on an
/// additional field.
/// </summary>
public enum ProductLookupEnum
{
    [Description("Po SKU")] SKU = 1,
    [Description("Po EAN")] EAN = 2,
    [Description("Najpierw SKU, później EAN")] SKU_EAN = 3,
    [Description("Najpierw EAN, później SKU")] EAN_SKU = 4,
    [Description("Pole dodatkowe")] AF = 5,
}

/// <summary>
/// WithoutStockMovements needs RwPw enabled and drops the stock effect only after RW/PW fails;
/// AlwaysWithoutStockMovements drops it without trying RW/PW.
/// </summary>
public enum ProductLackConfigurationEnum
{
    [Description("RW/PW - montowanie kompletów")] RwPw = 1,
    [Description("Wycofaj skutek magazynowy jeśli RW/PW nie zadziała (wymaga opcji RW/PW)")] WithoutStockMovements = 2,
    [Description("Wycofaj skutek magazynowy bez sprawdzania RW/PW")] AlwaysWithoutStockMovements = 3,
}

/// <summary>
/// Zero, LIKE_IN_DOCS, is the default and follows the document lookup setting instead of a fixed
/// code.
/// </summary>
public enum StockProductLookupEnum
{
    [Description("Tak jak dla dokumentów")] LIKE_IN_DOCS = 0,
    [Description("Po SKU")] SKU = 1,
    [Description("Po EAN")] EAN = 2,
}

/// <summary>
/// Members 4 and 5 repeat members 3 and 2 but leave the notes unchanged.
/// </summary>
public enum EventAfterCreatingZkInOms
{
    [Description("Usuń ZK")] RemoveZK = 1,
    [Description("Realizuj bez dokumentu i zmień flagę")] CompleteWithoutDoc = 2,
    [Description("Tylko zmień flagę")] OnlyChangeFlag = 3, 
    [Description("Tylko zmień flagę, nie zmieniaj uwag")] OnlyChangeFlagDontChangeNotes = 4, 
    [Description("Realizuj bez dokumentu i zmień flagę, nie zmieniaj uwag")] CompleteWithoutDocDontChangeNotes = 5
}

public enum SellDateTypeEnum
{
    [Description("Data wystawienia dokumentu")] IssueDate = 0,
    [Description("Data sprzedaży")] SellDate = 1
}

/// <summary>
/// Each label ends with the single-letter reservation code: B, C, R or S.
/// </summary>
public enum ErpZKStatusEnum
{
    [Description("Brak")] None = 0,
    [Description("Brak rezerwacji - B")] NoReservation = 1,
    [Description("Częściowa rezerwacja - C")] PartialReservation = 2,
    [Description("Pełna rezerwacja dostaw - R")] FullReservation = 3,
    [Description("Rezerwacja stanu - S")] StockReservation = 4
}

/// <summary>
/// Values are explicit and jump from 2 to 18.
/// </summary>
public enum OMSZKCreationEvent
{
    [Description("Stworzenie zamówienia")] OrderCreation = 1,
    [Description("Potwierdzenie zamówienia")] OrderConfirmation = 2,
    [Description("Zmiana statusu zamówienia")] OrderStatusChange = 18
}

/// <summary>
/// Member Error is labelled as a stock-issue block with code B.
/// </summary>
public enum ErpDocStatusEnum
{
    [Description("Brak")] None = 0,
    [Description("Wykonany (W)")] Executed = 1,
    [Description("Rezerwacja (R)")] Reservation = 2,
    [Description("Częściowy (C)")] Partial = 3,
    [Description("Odłożony (O)")] Postponed = 4,
    [Description("Blokada wydania magazynowego (B)")] Error = 5
}

public enum ErpTypeEnum
{
    [Description("Subiekt GT")] Subiekt = 1,
    [Description("Navireo")] Navireo = 2,
    [Description("Nexo")] Nexo = 3
}

public enum OmsTypeEnum
{
    [Description("Baselinker")] Baselinker = 1,
    [Description("Sellasist")] Sellasist = 2
}

/// <summary>
/// Zero moves no stock, 1 issues from the source warehouse, and 2 also receives at the target.
/// </summary>
public enum MmStockEffectEnum
{
    [Description("Odłożony (bez ruchu na magazynach)")] Odlozony = 0,
    [Description("Wydany z magazynu źródłowego")] Wydany = 1,
    [Description("Wydany i przyjęty na magazyn docelowy")] WydanyIPrzyjety = 2
}

/// <summary>
/// Sposób obsługi kompletów na dokumencie.
/// </summary>
public enum BundleSetActionEnum
{
    [Description("Montuj (tworzy dokument ZP/PW/RW)")] Assemble = 1,
    [Description("Rozbij (rozbija komplet na składniki na dokumencie)")] Disassemble = 2,
    [Description("Przepisz bez montowania")] Rewrite = 3,
}

/// <summary>
/// Sposób korekty dokumentu WZ.
/// </summary>
public enum KwzCorrectionModeEnum
{
    [Description("Usuń WZ oraz ZK bez względu na ilość")] DeleteWzDocument = 1,
    [Description("Wystaw Dokument KWZ do WZ")] CreateWzCorrection = 2,
    [Description("MIX: Usuń WZ oraz ZK przy zwrocie 100% lub KWZ gdy zwrot jest częściowy.")] DeleteWzOnFullRefundElseCorrect = 3,
}

public enum NexoClientSearchTypeEnum
{
    [Description("NIP")] Nip = 1,
    [Description("Telefon")] Phone = 2,
}

/// <summary>
/// Phone is zero, so an unset mode searches by phone.
/// </summary>
public enum ClientDetailSearchModeEnum
{
    [Description("Telefon")] Phone = 0,
    [Description("E-mail znormalizowany")] Email = 1,
}

/// <summary>
/// Skąd brać numer telefonu dla przesyłki.
/// </summary>
public enum ZkShipmentPhoneSourceEnum
{
    [Description("Z kartoteki odbiorcy (gdy brak — z nabywcy)")] Receiver = 1,
    [Description("Z kartoteki nabywcy")] Buyer = 2,
}

/// <summary>
/// Do którego pola w ZK wpisywać uwagi z zamówienia
/// </summary>
public enum ZkNotesTargetEnum
{
    [Description("Pole dodatkowe zamówienia")] AdditionalField = 1,
    [Description("Komentarz zamówienia")] OrderComment = 2,
    [Description("Pole dodatkowe i komentarz")] Both = 3,
}

/// <summary>
/// KSeF
/// </summary>
public enum KsefSendingModeEnum   {
    /// <summary>
    /// None is zero, so KSeF sending is off unless a mode is chosen.
    /// </summary>
    [Description("Wyłączony")] None = 0,
    [Description("KSeF online")] Ksef = 1,
    [Description("KSeF offline (e-faktura)")] KsefOffline = 2,
    [Description("Faktura awaryjna")] KsefEmergency = 3
}
