using System.Threading;
using Microsoft.Extensions.Configuration;

namespace FenteBex.MAUI.Shared.Services.Pdf;

/// <summary>
/// Dostawca PDF-ów dla MAUI (Android/Windows) i Blazor Server. Rejestrowany przez
/// <c>AddMAUIShared</c> zamiast <see cref="CalmeZa.Shared.PDF.PDFTools"/> —
/// na <c>net10.0</c> QuestPDF z licencją Community odmawia pracy, więc wydruki padają
/// i całe okno kreatora zostaje puste. Domyślnym silnikiem jest w tych hostach klasyczne
/// PDFsharp (czysty C#, bez natywnych bibliotek); silnik wybiera się kluczem
/// <c>Pdf:Engine</c> (Auto / QuestPDF / Zastepczy).
/// </summary>
public static class ReceiptPdf
{
    // Nadpisanie jednorazowe (ForceEngine) — porównanie silników i testy.
    private static readonly AsyncLocal<bool?> Override = new();

    /// <summary>
    /// Swapped whole by Configure, so readers see either the old or the new selector and never a
    /// half-built one; the default one reads no configuration and stays on Auto.
    /// </summary>
    private static PdfEngineSelector _selector = new();

    /// <summary>
    /// A ForceEngine override in the current async flow wins over configuration; on Android the
    /// selector always answers fallback unless an override is set.
    /// </summary>
    public static bool UsesFallbackEngine
        => Override.Value
           ?? Volatile.Read(in _selector).UsesFallback(OperatingSystem.IsAndroid());

    /// <summary>Konfiguracja silnika wskazana przez <c>Pdf:Engine</c> (Auto / QuestPDF / Zastepczy).</summary>
    public static PdfEngine ConfiguredEngine => Volatile.Read(in _selector).Engine;

    /// <summary>Wpina konfigurację hosta. Wywołuje <c>AddMAUIShared</c>; bez tego opcja nie działa.</summary>
    public static void Configure(IConfiguration configuration)
        => Interlocked.Exchange(ref _selector, new PdfEngineSelector(configuration)).Dispose();

    /// <summary>
    /// Wymusza silnik dla wszystkich odwołań z bieżącego kontekstu async, do
    /// Dispose na powrocie (nie persystuje <c>Pdf:Engine</c>). <c>true</c> = fallback.
    /// </summary>
    public static IDisposable ForceEngine(bool fallback)
    {
        // Remembering the previous value lets nested ForceEngine calls unwind in order: disposing
        // the inner scope restores the outer choice, not null.
        var previous = Override.Value;
        // AsyncLocal changes flow into awaited child work but not back to the caller's context, so
        // the override stays scoped to this flow.
        Override.Value = fallback;
        return new Restore(previous);
    }

    // Mianownictwo i parametry bez zmian względem PDFTools — wszystkie odwołania
    // po FQN, te same podpisy = drop-in.
    public static string ConvertJWSPayloadToBase64PDF(
        string jwsPayloadJson, string orderNumber = "", string bdo = "",
        byte[]? companyLogo = null, bool whiteLabel = false, bool embeddedEReceiptNote = false)
        => UsesFallbackEngine
            ? FallbackPdf.JwsReceipt(jwsPayloadJson, orderNumber, bdo, companyLogo, whiteLabel, embeddedEReceiptNote)
            : CalmeZa.Shared.PDF.PDFTools.ConvertJWSPayloadToBase64PDF(jwsPayloadJson, orderNumber, bdo, companyLogo, whiteLabel, embeddedEReceiptNote);

    /// <summary>
    /// Each converter checks the engine on every call, so a configuration reload or an override
    /// takes effect on the next document.
    /// </summary>
    public static string ConvertPosnetParagonToBase64PDF(string posnetParagonJson)
        => UsesFallbackEngine
            ? FallbackPdf.PosnetReceipt(posnetParagonJson)
            : CalmeZa.Shared.PDF.PDFTools.ConvertPosnetParagonToBase64PDF(posnetParagonJson);

    public static string ConvertPersonalizationSampleToBase64PDF(
        byte[]? companyLogo = null, bool whiteLabel = false)
        => UsesFallbackEngine
            ? FallbackPdf.PersonalizationSample(companyLogo, whiteLabel)
            : CalmeZa.Shared.PDF.PDFTools.ConvertPersonalizationSampleToBase64PDF(companyLogo, whiteLabel);

    public static string ConvertTextToBase64PDF(string text)
        => UsesFallbackEngine
            ? FallbackPdf.PlainText(text)
            : CalmeZa.Shared.PDF.PDFTools.ConvertTextToBase64PDF(text);

    public static string ConvertBase64ImageToBase64PDF(string base64Image)
        => UsesFallbackEngine
            ? FallbackPdf.ImagePage(base64Image)
            : CalmeZa.Shared.PDF.PDFTools.ConvertBase64ImageToBase64PDF(base64Image);

    /// <summary>
    /// Przywraca poprzednie nadpisanie z momentu <see cref="ForceEngine"/>.
    /// </summary>
    private sealed class Restore(bool? previous) : IDisposable
    {
        /// <summary>
        /// Disposing out of order, or from a different async context, restores whatever was saved
        /// at that ForceEngine, not the latest value.
        /// </summary>
        public void Dispose() => Override.Value = previous;
    }
}
