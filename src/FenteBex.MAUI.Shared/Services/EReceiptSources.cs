using FenteBex.MAUI.Shared.ExternalApi.Interfaces;
using FenteBex.Printers;

namespace FenteBex.MAUI.Shared.Services;

/// <summary>Klient platformy sprzedażowej do zapisu linku w zamówieniu; null — niedostępny.</summary>
public interface IEReceiptLinkOmsApiSource
{
    IOmsAPI Get(ApplicationType type);
}

/// <summary>Wysyłka maila z e-paragonem odłożona do chwili, gdy link jest gotowy.</summary>
public interface IEReceiptLinkDeferredMail
{
    Task SendAsync(string receiptId, string receiptJson, string link, CancellationToken ct);
}

/// <summary>PDF-y e-paragonu (wizualizacja i plik techniczny) z odpowiedzi drukarki.</summary>
public interface IEReceiptPdfSource
{
    (string PdfBase64, string JwsPdfBase64) BuildPdfs(string receiptJson);
}
