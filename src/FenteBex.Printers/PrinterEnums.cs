using System.ComponentModel;

namespace FenteBex.Printers
{
    /// <summary>
    /// Protokół drukarki. POSNET musi mieć wartość 0: wystawianie paragonów przelicza ceny na grosze
    /// tylko dla protokołu domyślnego, a baza trzyma wartość liczbową.
    /// </summary>
    public enum PrinterProtocol
    {
        [Description("POSNET")]
        POSNET = 0,
        [Description("NOVITUS")]
        NOVITUS = 1,
        [Description("ELZAB")]
        ELZAB = 2,
    }

    /// <summary>Rodzaj połączenia z drukarką; wartość 0 = sieć.</summary>
    public enum ConnectionType
    {
        [Description("Sieć (TCP/IP)")]
        Ip = 0,
        [Description("Port szeregowy (COM/USB)")]
        SerialPort = 1,
    }

    /// <summary>Wynik wydruku paragonu. NotSet = 0 oznacza „nie ustawiono”, Unknown — nie wiadomo, czy paragon powstał.</summary>
    public enum PrintOutcome
    {
        NotSet = 0,
        Unknown,
        Printed,
        NotPrintedRetry,
        Failed,
    }

    public enum CipherOption
    {
        [Description("Brak")]
        None,
        [Description("Tak")]
        Yes,
    }

    public enum EParagonFormat
    {
        [Description("Dane")]
        Data,
        [Description("Obraz")]
        Image,
        [Description("Obraz i dane")]
        ImageAndData,
    }

    public enum EParagonProtocol
    {
        [Description("Posnet")]
        Posnet,
        [Description("Thermal")]
        Thermal,
    }

    public enum EParagonMode
    {
        [Description("Tylko wysyłka")]
        OnlySend,
    }

    /// <summary>Wynik porównania e-paragonu z paragonem.</summary>
    public enum EReceiptMatchResult
    {
        Confirmed,
        SigningDisabled,
        NoDocumentNumber,
        AmountUnknown,
        AmountMismatch,
    }

    /// <summary>Dokąd wgrywać e-paragony w trybie BaseLinkera.</summary>
    public enum BaselinkerEparagonTarget
    {
        [Description("Brak")]
        None = 0,
        [Description("BaseLinker")]
        Baselinker,
    }

    /// <summary>Stopka paragonu.</summary>
    public enum ReceiptFooterOption
    {
        [Description("Domyślna")]
        Default = 0,
    }

    /// <summary>Jak wyciągać adres e-mail kupującego z uwag dokumentu ERP.</summary>
    public enum ErpEmailNotesMode
    {
        [Description("Automatycznie")]
        Auto = 0,
        [Description("Separator")]
        Split,
        [Description("Wyrażenie regularne")]
        Regex,
    }

    /// <summary>Co wysłać kupującemu: link i pliki PDF albo sam link w treści wiadomości.</summary>
    public enum EReceiptLinkDelivery
    {
        [Description("Link i pliki PDF")]
        LinkAndFiles = 0,
        [Description("Sam link")]
        LinkOnly,
    }

    /// <summary>Co zapisywać przy linku do e-paragonu.</summary>
    public enum EReceiptLinkStorage
    {
        [Description("Paragon i link")]
        ReceiptAndLink = 0,
        [Description("Tylko link")]
        LinkOnly,
    }
}
