/*
 * Immutable records describing text pieces: FlowCell holds text, font, weight, alignment, optional
 * colour, strike and fixed value; FlowSpan holds text, font, colour, underline and an optional
 * link.
 */
using PdfSharp.Drawing;

namespace FenteBex.MAUI.Shared.Services.Pdf;

/// <summary>Ćelija jednolinijskog flow-reda.</summary>
internal sealed record FlowCell(string Text, XFont Font, double Weight = 1,
    FlowAlign Align = FlowAlign.Left, XColor? Color = null, bool Strike = false, double? Fixed = null);

internal sealed record FlowSpan(string Text, XFont Font, XColor? Color = null,
    bool Underline = false, string? Link = null);
