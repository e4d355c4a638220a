/*
 * Plugs fonts embedded in the assembly into PdfSharp's global font resolution. EnsureInstalled
 * sets one resolver instance process-wide. PdfSharp then calls ResolveTypeface to turn a family
 * plus bold/italic flags into a face name, and GetFont to load that face's bytes. Metrics returns
 * one fixed set of values for the mono family and another for everything else, chosen by family
 * name.
 */
using PdfSharp.Drawing;
using PdfSharp.Fonts;

namespace FenteBex.MAUI.Shared.Services.Pdf;

// Rezolver fontova iz ugrađenih resursa: Lato (+ SemiBold) i Courier Prime.
internal sealed class FallbackFontResolver : IFontResolver
{
    public const string Family = "Lato";
    public const string SemiBoldFamily = "Lato SemiBold";
    // Courier Prime je monospace.
    public const string MonoFamily = "AB Mono";
    private const string MonoFace = "CourierPrime";

    private static readonly object Gate = new();

    public static void EnsureInstalled()
    {
        // The unlocked check skips the lock once the resolver is installed; the second check under
        // the lock stops two racing threads from both assigning a new instance.
        if (GlobalFontSettings.FontResolver is FallbackFontResolver) return;
        lock (Gate)
        {
            if (GlobalFontSettings.FontResolver is FallbackFontResolver) return;
            GlobalFontSettings.FontResolver = new FallbackFontResolver();
        }
    }

    public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
    {
        if (familyName == MonoFamily)
        {
            // Bold takes priority: bold plus italic loads the Bold face and simulates the italic
            // slant, while italic alone gets a real Italic face.
            if (bold)
                return new FontResolverInfo(MonoFace + "-Bold", mustSimulateBold: false, mustSimulateItalic: italic);
            if (italic)
                return new FontResolverInfo(MonoFace + "-Italic");
            return new FontResolverInfo(MonoFace + "-Regular");
        }

        // The bold flag is ignored here, so a bold SemiBold request still loads the SemiBold face.
        if (familyName == SemiBoldFamily)
            return new FontResolverInfo("Lato-SemiBold", mustSimulateBold: false, mustSimulateItalic: italic);

        // Any family name that is not mono or SemiBold falls through to Lato.
        if (bold)
            return new FontResolverInfo("Lato-Bold", mustSimulateBold: false, mustSimulateItalic: italic);
        if (italic)
            return new FontResolverInfo("Lato-Italic");
        return new FontResolverInfo("Lato-Regular");
    }

    /// <summary>
    /// Face names from ResolveTypeface must match embedded resources named
    /// "FenteBex.Fonts.&lt;face&gt;.ttf".
    /// </summary>
    public byte[]? GetFont(string faceName)
    {
        using Stream? stream = typeof(FallbackFontResolver).Assembly
            .GetManifestResourceStream("FenteBex.Fonts." + faceName + ".ttf");
        // An unknown face name yields null rather than an exception.
        if (stream is null) return null;
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// Zasebne metrike po fontu: jedan skup za Courier Prime, drugi za Lato.
    /// </summary>
    public static (double Ascent, double Descent, double XHeight, double UnderlineOffset, double Thickness) Metrics(XFont font)
    {
        if (font.FontFamily.Name == FallbackFontResolver.MonoFamily)
            return (0.8325, 0.3003, 0.2578, 0.2329, 0.0498);
        return (0.987, 0.213, 0.2955, 0.1145, 0.0545);
    }
}
