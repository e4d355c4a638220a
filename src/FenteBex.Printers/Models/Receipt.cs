using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json;
using System.Text.Json.Serialization;
using FenteBex.Printers.Currency;
using FenteBex.Printers.Elzab;
using CalmeZa.Shared.Eparagon.EParagonResponses;

namespace FenteBex.Printers.Models;

/// <summary>
/// Dane DTO paragonu. Id paragonu jest unikalnym identyfikatorem paragonu przekazywanym przez 
/// systemy zewnetrzne jako ID transakcji.
/// </summary>
public class Receipt
{
    /// <summary>
    /// Identyfikator paragonu fiskalnego.
    /// </summary>
    [Key]
    public string ReceiptId { get; set; }

    /// <summary>Wypełniane przez system macierzysty; nie jest zapisywane w bazie.</summary>
    [NotMapped]
    [JsonIgnore]
    public bool? HasOmsOrderReference { get; set; }

    /// <summary>
    /// Data dodania transakcji paragonu (data wydruku fiskalnego).
    /// </summary>
    public DateTime DateAdd { get; set; }

    /// <summary>
    /// Lista produktów przyporządkowanych do paragonu fiskalnego.
    /// </summary>
    public List<ReceiptProduct> Products { get; set; }

    /// <summary>
    /// Numer paragonu fiskalnego.
    /// </summary>
    public string FiscalId { get; set; }

    /// <summary>
    /// Odpowiedź JSON drukarki o e-paragonie (format zależny od protokołu, p. <see cref="GetJWS"/>).
    /// </summary>
    public string PrinterEreceiptResponse { get; set; }

    /// <summary>Pobrany bezpośrednio z drukarki numer paragonu (Elzab).</summary>
    public int? ElzabReceiptNo { get; set; }

    /// <summary>Doba fiskalna drukarki.</summary>
    public int? ElzfenteBexDay { get; set; }

    /// <summary>Oczekiwana suma brutto transakcji.</summary>
    public decimal? ElzabExpectedTotal { get; set; }

    /// <summary>Identyfikacja urządzenia, do którego paragon został wysłany.</summary>
    public string? ElzabPrinterIdentity { get; set; }

    /// <summary>
    /// Pierwsze oczekiwanie na e-paragon z drukarki.
    /// </summary>
    public DateTime? ElzabFirstPendingAt { get; set; }

    /// <summary>
    /// Najwcześniejsza dozwolona kolejna próba pobrania e-paragonu.
    /// </summary>
    public DateTime? ElzabNextRetryAt { get; set; }

    /// <summary>Pobrany e-paragon oczekujący na przekazanie dalej.</summary>
    public string? ElzabPendingJson { get; set; }

    public string? ElzabLastError { get; set; }

    /// <summary>Próby pobrania e-paragonu zakończone bez powodzenia.</summary>
    public DateTime? ElzabExpiredAt { get; set; }

    /// <summary>Zgłoszenie błędu e-paragonu.</summary>
    public DateTime? ElzabErrorReportedAt { get; set; }

    /// <summary>Operator pominął pobieranie e-paragonu; paragonu nie wolno wystawiać ponownie.</summary>
    public DateTime? ElzabJwsSkippedAt { get; set; }

    public DateTime? OutcomeUnknownMarkPendingAt { get; set; }

    /// <summary>
    /// Kiedy oznaczyć wynik fiskalny w systemie zamówień.
    /// </summary>
    public DateTime? OmsMarkDueAt { get; set; }

    /// <summary>
    /// Klucz zamówienia w systemie macierzystym.
    /// </summary>
    public string ErpOrderKey { get; set; }

    public string OmsMarkError { get; set; }

    /// <summary>Ostateczne błędy Apilo.</summary>
    [JsonIgnore]
    public DateTime? ApiloErrorStopAt { get; set; }

    /// <summary>Oczekujące oznaczenie w Apilo.</summary>
    [JsonIgnore]
    public DateTime? ApiloMarkPendingAt { get; set; }

    /// <summary>Planowany czas następnej próby wysłania plików, oddzielny od oznaczenia.</summary>
    [JsonIgnore]
    public DateTime? ApiloFileNextRetryAt { get; set; }

    [JsonIgnore]
    public DateTime? ApiloFileFirstFailedAt { get; set; }

    /// <summary>
    /// Stan dostarczenia e-paragonu do pokazania kasjerowi. Null, gdy nie ma nic do zgłoszenia.
    /// </summary>
    [NotMapped]
    [JsonIgnore]
    public string? ElzabDeliveryStatus
    {
        get
        {
            // Checks run in priority order: a skip overrides expiry, and expiry overrides a
            // pending retry, so only one message is shown.
            if (ElzabJwsSkippedAt != null) return "Pobieranie e-paragonu pominięte. Paragon został już wystawiony — nie wystawiaj go ponownie.";
            if (ElzabExpiredAt != null) return ElzabExpiredMessage;
            // Same text as ElzabWaitingMessage; ElzabReasonForMessage compares against that
            // constant, so keep both identical.
            if (ElzabNextRetryAt != null) return "Czeka na e-paragon z drukarki — program pobierze go automatycznie.";
            return null;
        }
    }

    private string ElzabExpiredMessage
    {
        get
        {
            var reason = ElzabReasonForMessage();
            // A stored ElzabPendingJson means the e-receipt was downloaded and only forwarding
            // failed.
            if (!string.IsNullOrEmpty(ElzabPendingJson))
                return $"E-paragon jest pobrany z drukarki, ale nie udało się go przekazać dalej{(reason == null ? "" : ": " + reason)}. Użyj „Pobierz teraz” w szczegółach paragonu. Nie wystawiaj paragonu ponownie.";
            if (reason != null)
                return $"Nie udało się pobrać e-paragonu z drukarki: {reason}. Użyj „Pobierz teraz” w szczegółach paragonu. Nie wystawiaj paragonu ponownie.";
            return "Nie udało się pobrać e-paragonu z drukarki — sprawdź połączenie i użyj „Pobierz teraz” w szczegółach paragonu. Nie wystawiaj paragonu ponownie.";
        }
    }

    /// <summary>
    /// Komunikat: paragon zafiskalizowany, ale bez e-paragonu — nie należy wystawiać go ponownie.
    /// </summary>
    [NotMapped]
    [JsonIgnore]
    public string ElzfenteBexizedWithoutEReceiptMessage
    {
        get
        {
            var reason = ElzabReasonForMessage();
            var because = reason == null ? "" : ": " + reason;
            var what = string.IsNullOrEmpty(ElzabPendingJson)
                ? "Drukarka nie oddała e-paragonu"
                : "E-paragon pobrany, ale nie przekazany dalej";
            // ElzabReceiptNo and ElzfenteBexDay print as empty text when null.
            return $"Paragon zafiskalizowany (nr {ElzabReceiptNo}, doba {ElzfenteBexDay}). {what}{because}. Nie wystawiaj go ponownie.";
        }
    }

    /// <summary>
    /// Powód wprost, jeżeli `ElzabLastError` go zna — bez powtarzania generycznych komunikatów,
    /// które i tak są doklejane.
    /// </summary>
    private string? ElzabReasonForMessage()
    {
        // Pierwszy wiersz, brak końcowej kropki i małej literki na początku, żeby zdanie nie
        // zlepiało się z nagłówkiem ani nie dublowało kropki.
        var s = ElzabLastError?.Split(['\r', '\n'])[0].Trim().TrimEnd('.');
        // Returns null for the waiting text and for errors that already start like the headers
        // added around them, so the sentence is not repeated.
        if (string.IsNullOrEmpty(s)
            || ElzabLastError == ElzabWaitingMessage
            || s.StartsWith("Nie udało się pobrać e-paragonu z drukarki", StringComparison.Ordinal)
            || s.StartsWith("E-paragon jest pobrany z drukarki", StringComparison.Ordinal))
            return null;
        // Lower-cases only a capitalised word such as "Timeout", leaving acronyms like "HTTP" as
        // they are.
        if (s.Length > 1 && char.IsUpper(s[0]) && char.IsLower(s[1]))
        {
            s = char.ToLowerInvariant(s[0]) + s[1..];
        }
        // Reasons longer than 120 characters are cut, trailing space removed, and an ellipsis
        // added.
        return s.Length > ElzabReasonMaxLength ? s[..ElzabReasonMaxLength].TrimEnd() + "…" : s;
    }

    private const int ElzabReasonMaxLength = 120;

    public const string ElzabWaitingMessage = "Czeka na e-paragon z drukarki — program pobierze go automatycznie.";

    public string? BuyerEmail { get; set; }

    /// <summary>
    /// Pomija obsługę e-paragonu dla tego paragonu.
    /// </summary>
    public bool BypassEParagon { get; set; }

    /// <summary>true: paragon jest dostarczany pocztą e-mail.</summary>
    public bool EmailDelivery { get; set; }

    /// <summary>Ostatnia próba wysyłki maila tego paragonu; `EmailSentError` zawiera ewentualny błąd.</summary>
    public DateTime? EmailSentAt { get; set; }
    public string? EmailSentError { get; set; }

    /// <summary>
    /// Nadpisanie serwera e-paragonów dla wydruku. Patrz <see cref="EReceiptKid"/> — oba pola idą razem.
    /// </summary>
    [NotMapped]
    [JsonIgnore]
    public string? EparagonServerOverride { get; set; }

    /// <summary>Opcjonalny `kid` nadpisania serwera e-paragonów dla wydruku. Musi towarzyszyć <see cref="EparagonServerOverride"/>.</summary>
    [NotMapped]
    [JsonIgnore]
    public string? EReceiptKid { get; set; }

    /// <summary>
    /// Identyfikator kasjera, który obsłużył transakcję.
    /// </summary>
    [JsonIgnore]
    public int? CashierUserId { get; set; }

    public string? CashierName { get; set; }

    /// <summary>Tajny token linku do paragonu.</summary>
    public string? LinkSecret { get; set; }

    /// <summary>Klucz obiektu po udanym zapisie pliku linku.</summary>
    public string? LinkObjectKey { get; set; }
    public DateTime? LinkUploadedAt { get; set; }
    public DateTime? LinkRevokedAt { get; set; }

    /// <summary>Ostatni błąd zapisu pliku linku.</summary>
    public string? LinkError { get; set; }

    /// <summary>Plik linku oczekujący na zapis.</summary>
    public string? LinkPendingFile { get; set; }

    /// <summary>
    /// Licznik prób zapisu linku, podstawa do wyliczania odstępu kolejnej próby.
    /// </summary>
    public int LinkRetryCount { get; set; }
    public DateTime? LinkNextRetryAt { get; set; }
    public DateTime? LinkFirstFailedAt { get; set; }

    /// <summary>Mail z linkiem czeka na wysyłkę.</summary>
    public bool LinkMailWaiting { get; set; }

    public DateTime? LinkRequestedAt { get; set; }

    /// <summary>Zapis linku w systemie zamówień i stan jego ponowień.</summary>
    public DateTime? LinkOmsWrittenAt { get; set; }
    public DateTime? LinkOmsNextRetryAt { get; set; }
    public int LinkOmsRetryCount { get; set; }
    public DateTime? LinkOmsFirstFailedAt { get; set; }
    public string? LinkOmsError { get; set; }

    /// <summary>Odczytuje JWS e-paragonu z zapisanej odpowiedzi drukarki danego protokołu.</summary>
    public string GetJWS(PrinterProtocol printerProtocol)
    {
        var json = PrinterEreceiptResponse ?? string.Empty;
        // Throws JsonException when the stored response is empty or not JSON; for NOVITUS an empty
        // Eparagon list also throws.
        if (printerProtocol == PrinterProtocol.NOVITUS)
            return JsonSerializer.Deserialize<NovitusEParagon>(json)?.Eparagon[0].JWS ?? "";
        if (printerProtocol == PrinterProtocol.POSNET)
            return JsonSerializer.Deserialize<PosnetParagon>(json)?.Data ?? "";
        if (printerProtocol == PrinterProtocol.ELZAB)
            return JsonSerializer.Deserialize<ElzrenleNix>(json)?.JWS ?? "";
        // Any other protocol throws instead of returning an empty JWS.
        throw new Exception("Nieobsługiwany protokół drukarki");
    }

    /// <summary>
    /// Błąd wykryty przed fiskalizacją; blokuje wydruk paragonu.
    /// </summary>
    [NotMapped]
    [JsonIgnore]
    public string? PreFiscalizationError { get; set; }

    /// <summary>
    /// Kod waluty cen paragonu; drukowane są tylko paragony w PLN.
    /// </summary>
    [NotMapped]
    [JsonIgnore]
    public string? PriceCurrency { get; set; }

    public void VerifyReceipt()
    {
        // Error and currency checks run before the product checks, so their messages reach the
        // caller first.
        if (!string.IsNullOrWhiteSpace(PreFiscalizationError))
            throw new PlnConversionException(PreFiscalizationError);

        // A null PriceCurrency skips the currency check, so receipts with no currency set are
        // treated as PLN.
        if (PriceCurrency != null && !PlnConversion.IsPln(PriceCurrency))
            throw new PlnConversionException(
                "Ceny paragonu są w " + PlnConversion.CurrencyCode(PriceCurrency) +
                ", a nie w złotówkach. Program drukuje tylko paragony przeliczone na PLN.");

        if (Products == null)
            throw new Exception("Brak produktów na paragonie");
        if (Products.Count < 1)
            throw new Exception("Brak produktów na paragonie");

       
        // Rejects a zero or negative total across all lines, while single lines may still be
        // negative if the sum stays above zero.
        if (Products.Sum(x => x.PriceBrutto* x.Quantity) <= 0)
            throw new Exception("Suma zamówienia jest mniejsza lub równa 0");
        foreach (var prod in Products)
        {
            // Called for each product only so that an invalid tax group throws here before
            // printing; the result is discarded.
            prod.GetPTU(PrinterProtocol.NOVITUS);
        }
    }

    public Receipt CopyForPrinter()
    { 
        // MemberwiseClone is shallow, so every reference field other than Products is shared with
        // the original.
        var copy = (Receipt)MemberwiseClone(); 
        // A null Products becomes an empty list in the copy, and each product is copied separately
        // so printer-side changes stay off the original.
        copy.Products = (Products ?? new List<ReceiptProduct>()).Select(p => p.CopyForPrinter()).ToList();
        return copy; 
    }

    /// <summary>
    /// Numer serii paragonu.
    /// </summary>
    public string SeriesId { get; set; } = "";

    public string ReceiptFullNr { get; set; } = "";

    public string OrderNumber { get; set; } = "";

    /// <summary>
    /// DateTime.MinValue marks a receipt that has not been fiscalised yet.
    /// </summary>
    public DateTime FiscalizationDate { get; set; } = DateTime.MinValue;

    public string PaymentMethod { get; set; } = "";

    public string Nip { get; set; } = "";

    public string Source { get; set; } = "OMS";
}
