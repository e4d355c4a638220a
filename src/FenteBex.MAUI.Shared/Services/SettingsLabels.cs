using System.IO.Ports;

namespace FenteBex.MAUI.Shared.Services;

/// <summary>
/// Polskie etykiety dla właściwości <c>FiscalUserSettings</c> i
/// <c>PrinterConnectionDetails</c> — jedna tablica w jednym miejscu, używana
/// przy zapisie historii zmian i przy przywracaniu ustawień.
/// </summary>
public static class SettingsLabels
{
    /// <summary>
    /// Polska nazwa dnia tygodnia (małymi literami) albo trybu sterowania przepływem portu.
    /// </summary>
    public static bool TryGetEnumName(object value, out string name)
    {
        // The lookup misses for an enum value outside the tables, such as a combined or undefined
        // flag, and for any other type. The caller then gets false and formats the value itself.
        string? res = value switch
        {
            DayOfWeek day => DayNames.TryGetValue(day, out var dayName) ? dayName : null,
            Handshake handshake => HandshakeNames.TryGetValue(handshake, out var hsName) ? hsName : null,
            _ => null
        };
        // The out value is never null, so callers need no null check even when the lookup fails.
        name = res ?? "";
        return res != null;
    }

    /// <summary>
    /// Keys must match FiscalUserSettings property names exactly, because the lookup is ordinal and
    /// case-sensitive. Odd spellings such as "GetReceiptsIntervalInSecconds" must be kept. This
    /// table also acts as the allowlist for snapshots: a property with no entry here is neither
    /// captured nor restored. Renaming a property without changing its key here silently drops it
    /// from history and restore.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Settings = new Dictionary<string, string>
    {
        ["StartFiscalization"] = "Fiskalizacja włączona",
        ["GetReceiptsIntervalInSecconds"] = "Interwał sprawdzania (sekundy)",
        ["PrintOnlyOneReceipt"] = "Pobieraj po jednym",
        ["BlockSecondReceiptForSameOrder"] = "Nie fiskalizuj drugiego paragonu do tego samego zamówienia",
        ["EparagonUseBackupServer"] = "Wysyłaj e-paragony przez serwer awaryjny",
        ["PosDefaultPaperReceipt"] = "Kasa: domyślnie paragon na papierze",

        ["LicenseKey"] = "Klucz licencyjny",

        ["ApplicationType"] = "System OMS",
        ["ApiBaseUrl"] = "Adres sklepu",
        ["TokenAPI"] = "Klucz dostępu do sklepu",
        ["ApiReceiptReservePerMinute"] = "Zawsze zostaw dla e-paragonów (na minutę)",
        ["ApiLimitPerMinute"] = "Limit zapytań do sklepu (na minutę)",

        ["SeriesId"] = "Seria do fiskalizacji",
        ["ApiloPaymentMappings"] = "Apilo: formy płatności na paragonie",
        ["ApiloReceiptDocumentTypeId"] = "Apilo: typ dokumentu dla e-paragonu",
        ["ApiloEmailDelivery"] = "Apilo: e-paragon mailem zamiast do zamówienia",
        ["ApiloStartDate"] = "Apilo: drukuj paragony utworzone od",
        ["ErrorStatus"] = "Status po błędzie",
        ["SuccessStatus"] = "Status po wgraniu eparagonu",

        ["ErrorTextFieldId"] = "Pole tekstowe na treść błędu",
        ["FileExtraFieldIdForVisualisation"] = "Pole na wizualizację PDF",
        ["FileExtraFieldIdForJSON"] = "Pole na plik techniczny",

        ["BaselinkerEparagonTarget"] = "Miejsce wgrania e-paragonu w BaseLinkerze",
        ["BaselinkerMarkErpReceipts"] = "Oznaczaj paragon w BaseLinkerze jako wystawiony",

        ["OMSPrintOnlySeriesIds"] = "Serie ze zwykłym wydrukiem (bez e-paragonu)",
        ["OMSEmailDeliverySeriesIds"] = "Serie wysyłane mailem do klienta",
        ["DontUpdateNumberInOms"] = "Nie zmieniaj numeru w OMS",

        ["AddPtuLetter"] = "Dodaj PTU do nazwy",
        ["Always23Vat"] = "Zawsze 23% VAT",
        ["AddSkuToName"] = "Dodaj SKU do nazwy",
        ["VatExempt"] = "Zwolnienie z VAT",
        ["FooterType"] = "Stopka paragonu",
        ["BDO"] = "Numer BDO",

        ["ErpProvider"] = "Źródło paragonów ERP",
        ["DbServer"] = "Nazwa serwera bazy ERP",
        ["DbName"] = "Nazwa bazy danych (podmiotu)",
        ["WindowsAuth"] = "Uwierzytelnianie Windows",
        ["DbUser"] = "Użytkownik bazy danych",
        ["DbPassword"] = "Hasło bazy danych",
        ["ErpReceiptDelay"] = "Opóźnienie pobierania paragonów z ERP (sekundy)",
        ["ERPStartDate"] = "Data rozpoczęcia fiskalizacji",

        ["SelectedDocumentCreators"] = "Filtruj paragony po osobie wystawiającej",
        ["ERPPrintOnlyDocumentCreators"] = "Osoby ze zwykłym wydrukiem (bez e-paragonu)",
        ["ERPEmailDeliveryDocumentCreators"] = "Wystawcy z wysyłką mailem do klienta",
        ["ERPEmailNotesMode"] = "E-mail z uwag dokumentu (gdy kontrahent nie ma adresu)",
        ["ERPEmailNotesSeparator"] = "E-mail z uwag: znak podziału",
        ["ERPEmailNotesPart"] = "E-mail z uwag: numer części",
        ["ERPEmailNotesRegex"] = "E-mail z uwag: wzorzec",
        ["SelectedWarehouseIds"] = "Filtruj paragony po magazynie",
        ["SelectedDocumentTypes"] = "Typy dokumentów do fiskalizacji",

        ["ERPGetOrderNumberFromNotes"] = "Numer zamówienia z notatek",
        ["ERPStripNonNumericFromOrderNumber"] = "Usuń znaki niebędące liczbami z numeru zamówienia",
        ["ERPOrderNumberSeparator"] = "Separator numeru zamówienia",

        ["ERPSkipInvoicesWithNip"] = "Pomiń faktury VAT z NIP",
        ["ERPSkipWdtAndOssInvoices"] = "Pomiń faktury WDT i OSS",
        ["ERPSkipOmsUploadForInvoices"] = "Nie wysyłaj faktur do OMS",
        ["SubiektMarkInvoicesAsFP"] = "Przy fiskalizacji faktur oznaczaj je jako FP",

        ["SubiektDetectPackagingByProductType"] = "Wykrywaj opakowania po rodzaju towaru",
        ["PackagingSkuPrefixes"] = "Wzorce SKU opakowań",
        ["PackagingNamePrefixes"] = "Wzorce nazwy opakowań",

        ["SqlQuietHoursEnabled"] = "Okno wstrzymania połączeń z bazą ERP",
        ["SqlQuietHoursStart"] = "Wstrzymanie od godziny",
        ["SqlQuietHoursEnd"] = "Wznowienie o godzinie",

        ["DailyReportEnabled"] = "Włącz automatyczne drukowanie raportu dobowego",
        ["DailyReportTime"] = "Godzina drukowania raportu",
        ["DailyReportDays"] = "Dni tygodnia raportu dobowego",
        ["DailyReportPrintIfMissed"] = "Spróbuj wydrukować raport jeśli pominięto",
        ["DailyReportOnlyIfDocumentsFiscalized"] = "Drukuj raport tylko jeśli były zafiskalizowane dokumenty",
        ["PauseFiscalizationAfterDailyReport"] = "Wstrzymaj fiskalizację po wydruku raportu dobowego",

        ["EmailSmtpHost"] = "Serwer poczty wychodzącej",
        ["EmailSmtpPort"] = "Port serwera poczty",
        ["EmailSmtpUser"] = "Login do poczty",
        ["EmailSmtpPassword"] = "Hasło do poczty",
        ["EmailSmtpUseSsl"] = "Szyfrowanie połączenia z pocztą (SSL/TLS)",
        ["EmailFromAddress"] = "Adres nadawcy",
        ["EmailFromName"] = "Nazwa nadawcy",
        ["EmailSubjectTemplate"] = "Szablon tematu maila",
        ["EmailBodyTemplate"] = "Szablon treści maila",

        ["StoreInDatabase"] = "Zapisuj paragony w bazie",
        ["StoreInDatabaseForDays"] = "Przechowywanie paragonów (dni)",
        ["PdfClassicEngine"] = "Poprzedni generator PDF",
        ["StoreImagesInDatabase"] = "Zapisuj obrazy paragonów",

        ["ApiEnabled"] = "Połączenie dla innych programów",
        ["ApiRequireKey"] = "Wymagaj klucza API",

        ["CompanyLogoBase64"] = "Logo firmy na e-paragonie",

        ["EReceiptLinkEnabled"] = "Link do e-paragonu",
        ["EReceiptLinkDelivery"] = "Co wysłać kupującemu",
        ["EReceiptLinkStorage"] = "Co przechowywać w programie",
        ["EReceiptLinkOmsWriteEnabled"] = "Wpisz link do zamówienia w sklepie",
        ["EReceiptLinkOmsFieldId"] = "Pole zamówienia na link",
    };

    /// <summary>
    /// Allowlist and labels for PrinterConnectionDetails, used the same way as Settings. A property
    /// added to the printer model stays out of snapshots until it has a key here.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Printer = new Dictionary<string, string>
    {
        ["PrinterProtocol"] = "Protokół drukarki",
        ["ConnectionType"] = "Sposób połączenia z drukarką",
        ["IpAddress"] = "Adres IP drukarki",
        ["IpPort"] = "Port IP drukarki",
        ["SerialPort"] = "Port szeregowy (COM)",
        ["SerialPortSpeed"] = "Prędkość portu szeregowego",
        ["Handshake"] = "Sterowanie przepływem portu",
        ["CashierName"] = "Nazwa kasjera",
        ["MachineNumber"] = "Numer kasy",
        ["SerialNumber"] = "Numer seryjny drukarki",
        ["MaxLineLength"] = "Szerokość wydruku (znaki)",
        ["eParagonActive"] = "e-Paragon włączony",
        ["eParagonServer"] = "Serwer e-Paragonu",
    };

    /// <summary>
    /// Właściwości poza listą etykiet — techniczne pola, które nie trafiają do historii zmian.
    /// </summary>
    public static readonly IReadOnlySet<string> Ignored = new HashSet<string>
    {
        "Id",
        "PrinterConnectionDetails",
        "PrinterConnector",
        "PauseAfterDailyReportResumedAt",
        "EReceiptLinkLogoBase64",
        "EReceiptLinkBrandId",
        "EReceiptLinkBrandVersion",
        "EReceiptLinkBrandHash",
        "DailyReportPaperless",
        "ERPNipReceiptsFrom",
    };

    /// <summary>
    /// Covers all seven DayOfWeek values, so a defined day always gets a name.
    /// </summary>
    public static readonly IReadOnlyDictionary<DayOfWeek, string> DayNames =
        new Dictionary<DayOfWeek, string>
        {
            [DayOfWeek.Monday] = "poniedziałek",
            [DayOfWeek.Tuesday] = "wtorek",
            [DayOfWeek.Wednesday] = "środa",
            [DayOfWeek.Thursday] = "czwartek",
            [DayOfWeek.Friday] = "piątek",
            [DayOfWeek.Saturday] = "sobota",
            [DayOfWeek.Sunday] = "niedziela",
        };

    /// <summary>
    /// Only these four Handshake values get a Polish name; any other value fails TryGetEnumName.
    /// </summary>
    public static readonly IReadOnlyDictionary<Handshake, string> HandshakeNames =
        new Dictionary<Handshake, string>
        {
            [Handshake.None] = "Brak",
            [Handshake.XOnXOff] = "XON/XOFF (programowe)",
            [Handshake.RequestToSend] = "RTS (sprzętowe)",
            [Handshake.RequestToSendXOnXOff] = "RTS + XON/XOFF",
        };
}
