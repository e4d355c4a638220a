using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Primitives;

namespace FenteBex.MAUI.Shared.Services.Pdf;

/// <summary>
/// Silnik PDF-ów z konfiguracji hosta (<c>appsettings.json</c> · klucz <b>Pdf:Engine</b>):
///
/// <para>
/// <b>Auto</b> (domyślny) — QuestPDF bez licencji odmawia działania w nowszych wersjach,
/// więc używane jest klasyczne PDFsharp. Na Androidzie PDFsharp idzie zawsze,
/// niezależnie od ustawienia.
/// </para>
/// <para>
/// Inne wartości: <b>QuestPDF</b> (wymaga poprawnej licencji, także Community)
/// i <b>Zastepczy</b> (także <c>PDFsharp</c>, <c>fallback</c>). Nieznana wartość = Auto.
/// </para>
/// </summary>
public sealed class PdfEngineSelector : IDisposable
{
    public const string ConfigKey = "Pdf:Engine";

    /// <summary>
    /// Stored as an int so the volatile field can be read from the reload callback thread and from
    /// converters without a lock.
    /// </summary>
    private volatile int _engine = (int)PdfEngine.Auto;
    private readonly IDisposable? _subscription;

    public PdfEngineSelector()
    {
    }

    public PdfEngineSelector(IConfiguration configuration)
    {
        Read(configuration, startup: true);
        // OnChange re-subscribes after each reload token fires; the subscription lives until
        // Dispose, which Configure calls when it replaces this selector.
        _subscription = ChangeToken.OnChange(configuration.GetReloadToken,
            () => Read(configuration, startup: false));
    }

    public PdfEngine Engine => (PdfEngine)_engine;

    /// <summary>
    /// Czy PDF-y mają iść przez klasyczne PDFsharp zamiast QuestPDF.
    /// </summary>
    /// <param name="android">Host Android — zawsze PDFsharp.</param>
    /// <param name="classic">
    /// <c>true</c> — w trybie Auto zostaje QuestPDF; wybór silnika w ustawieniach
    /// działa bez zmian.
    /// </param>
    public bool UsesFallback(bool android, bool? classic = null)
        => android || Engine switch
        {
            PdfEngine.QuestPdf => false,
            PdfEngine.Zastepczy => true,
            _ => !(classic ?? false),
        };

    /// <summary>
    /// known is false only for a non-empty value that matches no alias; null, blanks and "Auto" all
    /// count as known. Example: " Zastępczy " becomes "zastepczy" and maps to Zastepczy.
    /// </summary>
    public static PdfEngine Parse(string? value, out bool known)
    {
        known = true;
        // Only 'ę' is folded to plain 'e'; other diacritics stay and the value falls through to
        // Unknown.
        var normalized = new string((value ?? "").Trim().ToLowerInvariant()
            .Replace('ę', 'e').Replace(" ", "").Replace("-", "").ToArray());

        return normalized switch
        {
            "auto" or "domyslny" or "" => PdfEngine.Auto,
            "questpdf" or "quest" => PdfEngine.QuestPdf,
            "pdfsharp" or "fallback" or "zastepczy" => PdfEngine.Zastepczy,
            _ => Unknown(out known) // nieznana wartość = domyślny
        };

        PdfEngine Unknown(out bool isKnown)
        {
            isKnown = false;
            return PdfEngine.Auto;
        }
    }

    private void Read(IConfiguration configuration, bool startup)
    {
        var raw = configuration[ConfigKey];
        var parsed = Parse(raw, out var known);
        var log = Serilog.Log.ForContext<PdfEngineSelector>();

        if (!known)
            log.Warning("Nieznana wartość {Key} = {Value} w appsettings.json — " +
                        "zostaje domyślny silnik PDF (dozwolone: Auto, QuestPDF, Zastepczy)",
                ConfigKey, raw);

        // The previous engine is taken before the write so a reload logs only a real change.
        var was = Engine;
        _engine = (int)parsed;

        // At startup only a non-default engine is logged; on reload any change is logged,
        // including a change back to Auto.
        if (startup ? parsed != PdfEngine.Auto : parsed != was)
            log.Information("Silnik PDF z appsettings.json: {Engine}", parsed);
    }

    public void Dispose() => _subscription?.Dispose();
}
