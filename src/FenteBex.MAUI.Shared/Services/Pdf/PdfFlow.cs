/*
 * Lays out text lines, styled span lines, table rows, rules, spacers, images and icon-plus-text
 * lines as an ordered list of fixed-height blocks, then renders them to PDF bytes. Each adding
 * method wraps and measures at once and stores the result as a Block that carries its Height,
 * PadTop and Continuation flag. Gap turns those flags plus Spacing into the vertical distance
 * before each block, and TotalHeight, DrawAll and SplitPages all use that same rule.
 * RenderContinuous draws everything on one page sized to fit, while RenderPaged splits block
 * ranges across fixed-size pages, drawing the header and footer on every page and repeating the
 * table header row. Fonts are cached statically under a lock, and character widths are cached per
 * instance.
 */
using System.Text;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using StbImageSharp;

namespace FenteBex.MAUI.Shared.Services.Pdf;

/// <summary>
/// Blokowy silnik układu PDF oparty na PDFsharp. Blok (wiersz, obraz, linia) nigdy
/// nie jest dzielony między strony; RenderPaged powtarza nagłówek tabeli na nowej stronie.
/// </summary>
internal sealed class PdfFlow
{
    /// <summary>
    /// Blocks in drawing order; every height and page split is computed from this list.
    /// </summary>
    private readonly List<Block> _blocks = [];
    /// <summary>
    /// Off-page graphics context with a 2000×2000 point surface, used only by CharWidth to measure
    /// single characters.
    /// </summary>
    private readonly XGraphics _measure;
    /// <summary>
    /// Lazily filled cache of single-character widths keyed by font and character, so repeated
    /// wrapping of the same text avoids calls into the measure context.
    /// </summary>
    private readonly Dictionary<(XFont, char), double> _charWidths = [];
    /// <summary>
    /// Last header row given to TableRow; every later non-header TableRow points at it until
    /// another header row replaces it.
    /// </summary>
    private Block? _tableHeader;
    /// <summary>
    /// Shared by all PdfFlow instances and threads, so every access goes through the FontGate lock.
    /// </summary>
    private static readonly Dictionary<(string Family, double Size, XFontStyleEx Style), XFont> FontCache = [];
    private static readonly object FontGate = new();
    // Znaki, przed którymi łamania się nie stosuje — interpunkcja nie może trafić na początek linii.
    private static readonly string NoBreakBefore = ",.;:!?)]}/-\"'„”“‘’«»";
    // Nawiasy otwierające.
    private const string OpenBrackets = "([{";
    /// <summary>
    /// Characters that, when they directly follow '.', ',', ':' or ';', allow a line break between
    /// the two.
    /// </summary>
    private const string BreakBeforeAfterPunct = "\\%$+";

    /// <summary>
    /// X is the offset from the row's left edge and already includes horizontal padding; Lines
    /// holds text that is already wrapped to Width.
    /// </summary>
    internal sealed record PlacedCell(FlowCell Cell, double X, double Width, List<string> Lines);
    /// <summary>
    /// Width is measured once at layout time with Measure, and drawing advances by it without
    /// measuring again.
    /// </summary>
    internal sealed record PlacedRun(string Text, FlowSpan Span, double Width);

    /// <summary>
    /// width is the content width in points available to every block; spacing is the extra gap
    /// added before each block that is neither first nor a continuation.
    /// </summary>
    public PdfFlow(double width, double spacing = 0)
    {
        // The resolver is installed before any font is created or measured, including by the
        // measure context below.
        FallbackFontResolver.EnsureInstalled();
        Width = width;
        Spacing = spacing;
        _measure = XGraphics.CreateMeasureContext(new XSize(2000, 2000), XGraphicsUnit.Point, XPageDirection.Downwards);
    }

    public double Width { get; }
    public double Spacing { get; }
    public bool IsEmpty => _blocks.Count == 0;
    internal IReadOnlyList<Block> Blocks => _blocks;

    public double TotalHeight
    {
        // Adds each block's height to its Gap, which is exactly the distance DrawAll advances when
        // drawing from index 0, because Gap(0) is only PadTop.
        get { double total = 0; for (int i = 0; i < _blocks.Count; i++) total += _blocks[i].Height + Gap(i); return total; }
    }

    /// <summary>
    /// Example: with Spacing 4, a non-continuation block at index 3 with PadTop 2 gets 6; the same
    /// block flagged as a continuation gets 2; the block at index 0 always gets only its PadTop.
    /// </summary>
    internal double Gap(int index) => _blocks[index].PadTop + (index > 0 && !_blocks[index].Continuation ? Spacing : 0);

    // Czcionki są wspólnymi obiektami z cache — tworzone raz dla danej rodziny, rozmiaru i stylu.
    public static XFont Font(double size, bool bold = false, bool italic = false, bool mono = false, bool semiBold = false)
    {
        FallbackFontResolver.EnsureInstalled();
        // mono takes precedence over semiBold when both are set.
        string family = mono ? "AB Mono"
            : semiBold ? "Lato SemiBold" : "Lato";
        // The semi-bold family carries its own weight, so the bold flag is dropped there and only
        // italic can still apply; with mono, bold is kept.
        if (semiBold && !mono) bold = false;
        var style = bold && italic ? XFontStyleEx.BoldItalic
            : bold ? XFontStyleEx.Bold : italic ? XFontStyleEx.Italic : XFontStyleEx.Regular;
        // The cache is static and can be reached from several threads, so lookup and insert happen
        // under one lock.
        lock (FontGate)
        {
            var key = (family, size, style);
            // The key includes the exact double size, so 10 and 10.5 are cached as separate fonts.
            if (!FontCache.TryGetValue(key, out var font)) FontCache[key] = font = new XFont(family, size, style);
            return font;
        }
    }

    /// <summary>
    /// Each wrapped line becomes its own single-cell RowBlock spanning from indent to Width. Only
    /// the first line gets padTop and Spacing, and later lines are continuations packed directly
    /// below it. The link is attached to every line.
    /// </summary>
    public void Text(string text, XFont font, FlowAlign align = FlowAlign.Left, double padTop = 0,
        XColor? color = null, bool strike = false, double indent = 0, bool wrapAnywhere = false, string? link = null)
    {
        // Null becomes an empty string, and Wrap of an empty string returns one empty line, so the
        // call still adds one blank line of height.
        List<string> lines = Wrap(text ?? "", font, Width - indent, wrapAnywhere);
        for (int i = 0; i < lines.Count; i++)
        {
            var cell = new FlowCell(lines[i], font, 1, align, color, strike);
            _blocks.Add(new RowBlock([new PlacedCell(cell, indent, Width - indent, [lines[i]])],
                LineHeight(font)) { PadTop = i == 0 ? padTop : 0, Continuation = i > 0, Link = link });
        }
    }

    /// <summary>Kilka fragmentów w różnych stylach w jednym wierszu z łamaniem.</summary>
    public void Spans(FlowAlign align, double padTop, params FlowSpan[] spans)
    {
        // Each entry holds a word, whether a space followed it in the source, and the span it came
        // from, which supplies its font.
        var words = new List<(string Text, bool TrailingSpace, FlowSpan Span)>();
        foreach (FlowSpan span in spans)
        {
            // Splitting on single spaces turns "Hello world" into ["Hello","world"] with "Hello"
            // marked as trailing, because any part except the last was followed by a space.
            string[] parts = CleanInvisible(span.Text).Split(' ');
            for (int i = 0; i < parts.Length; i++)
            {
                bool trailing = i < parts.Length - 1;
                // Empty parts come from leading, doubled or final spaces. An empty part followed
                // by a space, such as the first part of " world", marks the previous word, even
                // one from an earlier span, as followed by a space. A final empty part adds
                // nothing.
                if (parts[i].Length == 0)
                {
                    // Pusta część oznacza spację oddzielającą poprzednie słowo od następnego.
                    if (trailing && words.Count > 0)
                    {
                        // Tuples in the list are values, so the copy is modified and written back.
                        var previous = words[^1];
                        previous.TrailingSpace = true;
                        words[^1] = previous;
                    }
                    continue;
                }
                words.Add((parts[i], trailing, span));
            }
        }
        var lines = new List<List<(string Text, FlowSpan Span)>>();
        var current = new List<(string Text, FlowSpan Span)>();
        double currentWidth = 0;
        // Greedy filling: words are added to the current line until the next one would overflow.
        foreach ((string word, bool trailing, FlowSpan span) in words)
        {
            double w = Measure(word, span.Font);
            // currentWidth includes the spaces after earlier words but w excludes this word's own
            // space, so a word fits when its glyphs fit. The Count check puts a word wider than
            // Width alone on a line without breaking it; 0.01 absorbs rounding.
            if (current.Count > 0 && currentWidth + w > Width + 0.01)
            {
                lines.Add(current); current = []; currentWidth = 0;
            }
            string text = trailing ? word + " " : word;
            current.Add((text, span));
            // The space is measured in the word's own span font, so mixed sizes get proportionate
            // spaces.
            currentWidth += w + (trailing ? Measure(" ", span.Font) : 0);
        }
        // If the spans contain no words at all, no lines and therefore no blocks are produced.
        if (current.Count > 0) lines.Add(current);

        for (int index = 0; index < lines.Count; index++)
        {
            var merged = new List<(string Text, FlowSpan Span)>();
            foreach ((string text, FlowSpan span) run in lines[index])
            {
                // Adjacent words from the same span object are merged into one run, so each run is
                // drawn and measured as one string; distinct span objects with identical styles
                // stay separate.
                if (merged.Count > 0 && ReferenceEquals(merged[^1].Span, run.span))
                    merged[^1] = (merged[^1].Text + run.text, run.span);
                else merged.Add(run);
            }
            (string text, FlowSpan span) last = merged[^1];
            // The line's final space is trimmed so alignment uses the visible width; every line
            // has at least one word, so merged[^1] exists.
            merged[^1] = (last.text.TrimEnd(' '), last.span);
            // Widths are measured again after merging so each run includes its interior spaces.
            var placed = merged.Select(r => new PlacedRun(r.Text, r.Span, Measure(r.Text, r.Span.Font))).ToList();
            // The line is as tall as the tallest line height among its run fonts.
            _blocks.Add(new SpanLineBlock(placed, align, placed.Max(r => LineHeight(r.Span.Font)))
                { PadTop = index == 0 ? padTop : 0, Continuation = index > 0 });
        }
    }

    /// <summary>Wiersz komórek; tekst w komórce łamie się wewnątrz niej.</summary>
    public void Row(double padTop, params FlowCell[] cells)
    {
        // A plain row has no padding, background or border, and its text is wrapped inside each
        // cell.
        AddRow(padTop, cells, background: null, bottomBorder: null, padV: 0, padH: 0);
    }

    /// <summary>
    /// Wiersz tabeli z tłem i obramowaniem. Wiersz nagłówka jest zapamiętywany, a kolejne wiersze
    /// go wskazują, żeby RenderPaged mógł powtórzyć nagłówek na nowej stronie.
    /// </summary>
    public void TableRow(FlowCell[] cells, XColor? background, XColor? bottomBorder,
        double padV, double padH, bool header = false)
    {
        // Table rows take no padTop, so consecutive rows touch apart from Spacing.
        AddRow(0, cells, background, bottomBorder, padV, padH);
        Block block = _blocks[^1];
        if (header) _tableHeader = block;
        else block.RepeatHeader = _tableHeader;
    }

    private void AddRow(double padTop, FlowCell[] cells, XColor? background, XColor? bottomBorder,
        double padV, double padH)
    {
        // Fixed widths are reserved first, and the rest is shared by weight. Example: Width 500,
        // one cell Fixed 100, and two fluid cells with weights 1 and 3 gives 400 fluid, split as
        // 100 and 300.
        double fixedTotal = cells.Where(c => c.Fixed != null).Sum(c => c.Fixed!.Value);
        double weightTotal = cells.Where(c => c.Fixed == null).Sum(c => c.Weight);
        // If fixed widths exceed Width, fluid cells get 0 and wrap at the 1-point minimum.
        double fluidWidth = Math.Max(0, Width - fixedTotal);
        var placed = new List<PlacedCell>();
        double x = 0, height = 0;
        foreach (FlowCell cell in cells)
        {
            // When every fluid weight is zero, fluid cells get zero width and no division by zero
            // happens.
            double cellWidth = cell.Fixed ?? (weightTotal > 0 ? fluidWidth * cell.Weight / weightTotal : 0);
            // The inner width subtracts padding on both sides and is clamped to at least 1 point,
            // so Wrap never gets a zero or negative width.
            List<string> lines = Wrap(cell.Text, cell.Font, Math.Max(1, cellWidth - 2 * padH), anywhere: false);
            // The cell's X is shifted right by padH, while x advances by the full cell width,
            // padding included.
            placed.Add(new PlacedCell(cell, x + padH, Math.Max(1, cellWidth - 2 * padH), lines));
            // Row height is the tallest cell's line count times that cell's line height; padV is
            // then added above and below.
            height = Math.Max(height, lines.Count * LineHeight(cell.Font));
            x += cellWidth;
        }
        _blocks.Add(new RowBlock(placed, height + 2 * padV)
        {
            PadTop = padTop, PadInner = padV, Background = background, BottomBorder = bottomBorder
        });
    }

    /// <summary>
    /// The rule's height is its thickness, and it is drawn in black when no color is given.
    /// </summary>
    public void Rule(double padTop = 0, double thickness = 1, XColor? color = null)
        => _blocks.Add(new RuleBlock(thickness, color ?? XColors.Black) { PadTop = padTop });

    /// <summary>
    /// A color-less RuleBlock draws nothing and only takes up height; like any non-first block, it
    /// still gets Spacing before it.
    /// </summary>
    public void Space(double height) => _blocks.Add(new RuleBlock(height, null));

    /// <summary>Dołącza bloki innego przepływu; bloki po pierwszym nie dostają odstępu Spacing.</summary>
    public void Append(PdfFlow other)
    {
        // Blocks are shared by reference and their Continuation flags are rewritten, so only the
        // first appended block gets Spacing; the other flow's own TotalHeight reflects the new
        // flags as well.
        for (int i = 0; i < other._blocks.Count; i++)
        {
            other._blocks[i].Continuation = i > 0;
            _blocks.Add(other._blocks[i]);
        }
    }

    /// <summary>Obraz wyśrodkowany, proporcje zachowane.</summary>
    public bool Image(byte[] bytes, double maxWidth, double maxHeight, double padTop = 0,
        double padBottom = 0, string? link = null, string what = "obraz")
    {
        // Empty or unreadable bytes return false and add no block.
        XImage? image = TryLoad(bytes, what);
        if (image == null) return false;
        // The smaller ratio fits both limits and can enlarge small images. Example: a 200×100 pt
        // image in a 100×100 box gives min(0.5, 1) = 0.5, which is 100×50.
        double scale = Math.Min(maxWidth / image.PointWidth, maxHeight / image.PointHeight);
        double w = image.PointWidth * scale, h = image.PointHeight * scale;
        // The block's height includes padBottom, but only the scaled image is drawn, centered
        // across the flow width.
        _blocks.Add(new ImageBlock(image, w, h, padBottom) { PadTop = padTop, Link = link });
        return true;
    }

    /// <summary>Ikona + tekst w jednej linii; sama ikona środkowana, gdy blok podaje szerokość.</summary>
    public void IconText(byte[] icon, double iconHeight, string text, XFont font, double gap = 5,
        double? iconBoxWidth = null)
    {
        text = CleanInvisible(text);
        XImage? image = TryLoad(icon, "ikona");
        double iconWidth = 0, iconActualHeight = 0;
        if (image != null)
        {
            // With a box, the icon fits inside box × iconHeight; without one, only its height is
            // fixed. Example: a 40×20 icon with iconHeight 10 and box 8 gives min(0.2, 0.5) = 0.2,
            // which is 8×4.
            double scale = iconBoxWidth is { } box
                ? Math.Min(box / image.PointWidth, iconHeight / image.PointHeight)
                : iconHeight / image.PointHeight;
            iconWidth = image.PointWidth * scale;
            iconActualHeight = image.PointHeight * scale;
        }
        // The text is measured as a single unwrapped line, whatever the flow width.
        double textWidth = Measure(text, font);
        // The height is the larger of the requested icon height and the text line height, not the
        // actual scaled icon height, and it is set here because the block's constructor does not
        // set it.
        _blocks.Add(new IconTextBlock(image, iconWidth, iconActualHeight, iconBoxWidth, text, font, textWidth, gap)
        {
            Height = Math.Max(iconHeight, LineHeight(font))
        });
    }

    /// <summary>
    /// Wczytuje obraz; gdy PDFsharp nie potrafi go odczytać, obraz jest dekodowany i zapisywany ponownie jako PNG.
    /// </summary>
    internal static XImage? TryLoad(byte[]? bytes, string what)
    {
        if (bytes == null || bytes.Length == 0) return null;
        // The first attempt hands the original bytes to PDFsharp through a read-only stream.
        try { return XImage.FromStream(new MemoryStream(bytes, writable: false)); }
        catch (Exception first)
        {
            // Dekodowanie zastępcze i ponowne kodowanie do PNG; gdy i to zawiedzie, PDF powstaje bez obrazu.
            try
            {
                // The fallback decodes to 8-bit RGBA with StbImageSharp and re-encodes the result
                // as PNG, a format PDFsharp can then load.
                ImageResult decoded = ImageResult.FromMemory(bytes, ColorComponents.RedGreenBlueAlpha);
                using var png = new MemoryStream();
                new StbImageWriteSharp.ImageWriter().WritePng(decoded.Data, decoded.Width, decoded.Height,
                    StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, png);
                png.Position = 0;
                return XImage.FromStream(new MemoryStream(png.ToArray(), writable: false));
            }
            catch (Exception second)
            {
                // Both failures are logged together as one AggregateException, and the caller gets
                // null, so the document is built without this image.
                Serilog.Log.ForContext<PdfFlow>().Warning(
                    new AggregateException(first, second),
                    "PDF (silnik zastępczy): nie da się odczytać pliku {What} ({Bytes} B) — PDF powstaje bez niego",
                    what, bytes.Length);
                return null;
            }
        }
    }

    // Tabulator i typograficzne spacje zamienia na zwykłą spację, separatory linii i akapitu na '\n',
    // a miękki dywiz i znaki niewidoczne (zero-width, BOM) usuwa.
    internal static string CleanInvisible(string text)
    {
        // The range U+2000 to U+200F covers typographic spaces, zero-width characters and
        // directional marks; anything special that is neither a space nor a separator is dropped.
        static bool Special(char c)
            => c is '\t' or '\u00AD' or >= '\u2000' and <= '\u200F'
               or '\u2028' or '\u2029' or '\u202F' or '\u205F' or '\u2060' or '\uFEFF';
        static bool AsSpace(char c) => c == '\t' || c is >= '\u2000' and <= '\u200A' or '\u202F' or '\u205F';
        // When nothing needs cleaning, the same string is returned without building a new one.
        if (!text.Any(Special)) return text;
        var builder = new StringBuilder(text.Length);
        foreach (char c in text)
        {
            if (!Special(c)) builder.Append(c);
            else if (AsSpace(c)) builder.Append(' ');
            else if (c is '\u2028' or '\u2029') builder.Append('\n');
        }
        return builder.ToString();
    }

    /// <summary>
    /// Metrics are fractions of the em, so they are scaled by size. Example: ascent 0.9 and descent
    /// 0.2 at size 10 give a line height of 11 pt.
    /// </summary>
    public static double LineHeight(XFont font)
    {
        var (ascent, descent, _, _, _) = FallbackFontResolver.Metrics(font);
        return (ascent + descent) * font.Size;
    }

    /// <summary>
    /// Width is the sum of cached per-character widths, with no kerning; all wrapping decisions use
    /// this value.
    /// </summary>
    public double Measure(string text, XFont font)
    {
        double width = 0;
        foreach (char ch in text) width += CharWidth(font, ch);
        return width;
    }

    /// <summary>Szerokość pojedynczego znaku, zapamiętywana w cache dla danej czcionki.</summary>
    private double CharWidth(XFont font, char ch)
    {
        if (_charWidths.TryGetValue((font, ch), out double width)) return width;
        // Each surrogate half is estimated as half the font size, so a surrogate pair counts as
        // one em instead of being measured.
        width = char.IsSurrogate(ch) ? font.Size * 0.5 : _measure.MeasureString(ch.ToString(), font).Width;
        _charWidths[(font, ch)] = width;
        return width;
    }

    /// <summary>Łamie tekst na linie o zadanej szerokości w miejscach wyznaczonych przez <see cref="BreakTokens"/>.</summary>
    public List<string> Wrap(string text, XFont font, double width, bool anywhere)
    {
        var lines = new List<string>();
        // Line and paragraph separators become '\n' in CleanInvisible, and CRLF and lone CR are
        // normalized before splitting.
        foreach (string raw in CleanInvisible(text).Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            string current = "";
            foreach (string token in BreakTokens(raw))
            {
                string candidate = current + token;
                // The fit test ignores trailing spaces, so a space at the right edge never forces
                // a break.
                if (Measure(candidate.TrimEnd(' '), font) <= width + 0.01) { current = candidate; continue; }

                string trimmed = token.TrimEnd(' ');
                // The token fits on a fresh line, so any non-blank current text is emitted and the
                // token, with its spaces, starts the next line.
                if (Measure(trimmed, font) <= width + 0.01)
                {
                    if (current.TrimEnd(' ').Length > 0) lines.Add(current.TrimEnd(' ')); current = token; continue;
                }

                // Token o jeden znak za długi: ostatni znak przechodzi do następnej linii.
                if (trimmed.Length == token.Length && trimmed.Length > 1 && Measure(trimmed[..^1], font) <= width + 0.01)
                {
                    if (current.TrimEnd(' ').Length > 0) lines.Add(current.TrimEnd(' '));
                    lines.Add(trimmed[..^1]);
                    current = trimmed[^1..];
                    continue;
                }

                // Token dłuższy niż linia: łamany znak po znaku, zaczynając od bieżącej linii, jeśli coś się jeszcze mieści.
                var parts = new List<string>();
                // If the token's first two characters do not fit in the space left after current,
                // current is emitted first so the split starts on a fresh line.
                if (current.TrimEnd(' ').Length > 0 && Measure(trimmed[..Math.Min(2, trimmed.Length)], font) > width - Measure(current, font) + 0.01)
                {
                    lines.Add(current.TrimEnd(' ')); current = "";
                }
                // The width already used by current is passed in, so the first piece only fills
                // what remains of the line.
                WrapChars(trimmed, font, width, parts, Measure(current, font));
                // current is glued to the first piece; all pieces but the last become lines, and
                // the last carries the token's trailing spaces forward.
                parts[0] = current + parts[0];
                for (int i = 0; i < parts.Count - 1; i++) lines.Add(parts[i].TrimEnd(' '));
                current = parts[^1] + token[trimmed.Length..];
            }
            // current is emitted even when empty, which keeps blank source lines.
            lines.Add(current.TrimEnd(' '));
        }
        return lines;
    }

    /// <summary>
    /// Dzieli tekst na tokeny zgodnie z <see cref="BreakAfter"/>: łamać można za spacją oraz za wybranymi
    /// znakami interpunkcji, o ile następny znak nie jest w NoBreakBefore. Wyjątki: dywiz przed cyfrą,
    /// ukośnik otoczony cyframi (daty) oraz kropka/przecinek/dwukropek/średnik wewnątrz liczby.
    /// Spacje zostają na końcu tokena.
    /// </summary>
    internal static IEnumerable<string> BreakTokens(string raw)
    {
        int start = 0;
        for (int i = 0; i < raw.Length; i++)
        {
            // A break is never tested after the last character, which the final yield covers.
            if (i + 1 < raw.Length && BreakAfter(raw, i, start))
            {
                yield return raw[start..(i + 1)];
                start = i + 1;
            }
        }
        if (start < raw.Length) yield return raw[start..];
    }

    private static bool BreakAfter(string raw, int i, int start)
    {
        char c = raw[i], next = raw[i + 1], prev = i > 0 ? raw[i - 1] : '\0';
        // Runs of spaces stay at the end of one token. Example: "a  b" gives "a  " and "b".
        if (c == ' ') return next != ' ';
        // Never breaks before a space or before any character in NoBreakBefore.
        if (next == ' ' || NoBreakBefore.Contains(next)) return false;
        // A token must contain at least two characters before it can end on punctuation, so a
        // leading "-" in "-abc" does not split off alone.
        if (i == start) return false; // pierwszy znak tokena nie tworzy osobnego tokena
        // Examples: "well-known" splits into "well-" and "known", while "x-5" stays whole. "12/05"
        // stays whole, but "and/or" splits. "3,5" stays whole because the comma sits between
        // digits. For a digit that follows ')' or ']', which itself follows a digit, "2)34" splits
        // into "2)3" and "4".
        return c switch
        {
            '-' => !char.IsDigit(next),
            '/' => !(char.IsDigit(prev) && char.IsDigit(next)),
            '!' or '?' or '|' or '}' or '–' or '—' or '…' => true,
            // Przed cyfrą łamie tylko, gdy poprzedni znak nie jest cyfrą — liczby typu "15,5" zostają w całości.
            '.' or ',' or ':' or ';' =>
                OpenBrackets.Contains(next) || BreakBeforeAfterPunct.Contains(next) || char.IsDigit(next) && !char.IsDigit(prev),
            ')' or ']' => OpenBrackets.Contains(next),
            _ => char.IsDigit(c) && i >= 2
                 && prev is ')' or ']' && char.IsDigit(raw[i - 2]) && char.IsDigit(next),
        };
    }

    /// <summary>
    /// Pieces are filled greedily character by character. The first piece gets only width minus
    /// used, and later pieces get the full width.
    /// </summary>
    private void WrapChars(string text, XFont font, double width, List<string> into, double used = 0)
    {
        // Empty input still yields one empty piece, so Wrap can always use parts[0].
        if (text.Length == 0) { into.Add(""); return; }
        int start = 0; double acc = used;
        for (int i = 0; i < text.Length; i++)
        {
            double w = CharWidth(font, text[i]);
            // With used > 0 and a first character that does not fit, an empty first piece is
            // emitted, which makes Wrap push current onto a line of its own. The guard otherwise
            // keeps a character wider than the whole width as a piece by itself instead of
            // looping.
            if (acc + w > width + 0.01 && (i > start || acc > 0))
            { into.Add(text[start..i]); start = i; acc = 0; }
            acc += w;
        }
        into.Add(text[start..]);
    }

    /// <summary>Treść jednym ciągłym blokiem na jednej stronie; stopka doklejona pod treścią.</summary>
    public static byte[] RenderContinuous(PdfFlow content, PdfFlow? footer, double pageWidth,
        double marginTop, double marginBottom, double marginLeft, double marginRight, double footerGap, string title)
    {
        bool footerVisible = footer != null && !footer.IsEmpty;
        // The single page is exactly as tall as both margins, the content and the visible footer
        // with its gap, and never less than 50 pt.
        double pageHeight = marginTop + content.TotalHeight
            + (footerVisible ? footerGap + footer!.TotalHeight : 0) + marginBottom;

        using PdfDocument doc = NewDocument(title);
        PdfPage page = doc.AddPage();
        page.Width = XUnit.FromPoint(pageWidth);
        page.Height = XUnit.FromPoint(Math.Max(pageHeight, 50));
        using XGraphics gfx = XGraphics.FromPdfPage(page);
        var ctx = new DrawContext(gfx, page);
        // DrawAll returns the bottom edge of the last content block, and the footer starts
        // footerGap below it.
        double y = content.DrawAll(ctx, marginLeft, marginTop, 0, content._blocks.Count);
        if (footerVisible) footer!.DrawAll(ctx, marginLeft, y + footerGap, 0, footer._blocks.Count);
        return Save(doc);
    }

    /// <summary>Podział na strony: nagłówek na każdej stronie, powtarzany nagłówek tabeli, stopka przy dolnym marginesie.</summary>
    public static byte[] RenderPaged(PdfFlow header, double headerGap, PdfFlow content,
        Func<int, int, PdfFlow> footer, double pageWidth, double pageHeight, double margin, string title)
    {
        // The page count is known only after splitting, so the footer is built once with
        // placeholder numbers 99 and 99 just to get its height, and that height is reserved on
        // every page.
        double footerHeight = footer(99, 99).TotalHeight;
        // Example: page height 842, margin 40, header 60, headerGap 10 and footer 20 leave 842 −
        // 80 − 60 − 10 − 20 = 672 pt for content.
        double available = pageHeight - 2 * margin - header.TotalHeight - headerGap - footerHeight;

        var bounds = SplitPages(content, available);
        using PdfDocument doc = NewDocument(title);
        for (int i = 0; i < bounds.Count; i++)
        {
            PdfPage page = doc.AddPage();
            page.Width = XUnit.FromPoint(pageWidth);
            page.Height = XUnit.FromPoint(pageHeight);
            using XGraphics gfx = XGraphics.FromPdfPage(page);
            var ctx = new DrawContext(gfx, page);
            double y = header.DrawAll(ctx, margin, margin, 0, header._blocks.Count) + headerGap;
            // On later pages, the table header linked to the page's first block is drawn first;
            // SplitPages has already counted its height.
            if (i > 0)
            {
                Block? repeat = content._blocks[bounds[i].From].RepeatHeader;
                if (repeat != null) { repeat.Draw(ctx, margin, y, content.Width); y += repeat.Height; }
            }
            // The page's first block gets only its PadTop and no Spacing, which matches how
            // SplitPages measured it.
            content.DrawAll(ctx, margin, y, bounds[i].From, bounds[i].To);
            PdfFlow pageFooter = footer(i + 1, bounds.Count);
            // The footer is anchored to the bottom margin and built again with the real page
            // number and page count.
            pageFooter.DrawAll(ctx, margin, pageHeight - margin - pageFooter.TotalHeight, 0, pageFooter._blocks.Count);
        }
        return Save(doc);
    }

    /// <summary>
    /// Returns half-open block ranges, one per page. A page breaks only when the next block would
    /// exceed available, and never before a page's first block, so a block taller than available
    /// sits alone on its page.
    /// </summary>
    private static List<(int From, int To)> SplitPages(PdfFlow content, double available)
    {
        var bounds = new List<(int From, int To)>();
        int from = 0;
        double used = 0;
        var blocks = content._blocks;
        for (int i = 0; i < blocks.Count; i++)
        {
            // Example: available 100 and three 40-pt blocks with Spacing 5 give steps of 40, 45
            // and 45; the third would make 130, so the pages are (0,2) and (2,3).
            double step = blocks[i].Height + (i == from ? blocks[i].PadTop : content.Gap(i));
            if (i > from && used + step > available + 0.01)
            {
                bounds.Add((from, i));
                from = i;
                // The new page starts with the block's own height and PadTop, plus the height of
                // any table header that will be repeated above it.
                used = blocks[i].Height + blocks[i].PadTop + (blocks[i].RepeatHeader?.Height ?? 0);
            }
            else used += step;
        }
        // The last range is always added, so empty content still gives one range (0,0) and one
        // page with header and footer.
        bounds.Add((from, content._blocks.Count));
        return bounds;
    }

    /// <summary>
    /// Sets the document's title and creator metadata.
    /// </summary>
    private static PdfDocument NewDocument(string title)
    {
        var doc = new PdfDocument();
        doc.Info.Title = title;
        doc.Info.Creator = "AB eParagon";
        return doc;
    }

    private static byte[] Save(PdfDocument doc)
    {
        using var ms = new MemoryStream();
        // Leaving the stream open keeps the MemoryStream usable for ToArray after saving.
        doc.Save(ms, closeStream: false);
        return ms.ToArray();
    }

    /// <summary>
    /// Draws blocks from index from up to, but not including, to, and returns the y just below the
    /// last one. The first drawn block gets only PadTop, and later blocks get the full Gap.
    /// </summary>
    private double DrawAll(DrawContext ctx, double x, double y, int from, int to)
    {
        for (int i = from; i < to; i++)
        {
            y += i == from ? _blocks[i].PadTop : Gap(i);
            _blocks[i].Draw(ctx, x, y, Width);
            y += _blocks[i].Height;
        }
        return y;
    }

    /// <summary>
    /// Returns where the text starts. Example: with width 100 and text 40, Center gives x+30 and
    /// Right gives x+60; text wider than the width starts left of x.
    /// </summary>
    private static double AlignLeft(FlowAlign align, double x, double width, double textWidth) => align switch
    {
        FlowAlign.Center => x + (width - textWidth) / 2,
        FlowAlign.Right => x + width - textWidth,
        _ => x,
    };

    internal sealed record DrawContext(XGraphics G, PdfPage Page)
    {
        /// <summary>
        /// PDF link rectangles use bottom-up coordinates, so the top-down y is flipped. Example:
        /// page height 842, y 100 and h 12 give a bottom edge of 730.
        /// </summary>
        public void AddLink(double x, double y, double w, double h, string url)
            => Page.AddWebLink(new PdfRectangle(new XPoint(x, Page.Height.Point - y - h), new XSize(w, h)), url);

        /// <summary>
        /// top is the top of the line box. Empty text draws nothing, not even strike or underline
        /// bars.
        /// </summary>
        public void DrawRun(string text, XFont font, XColor? color, double left, double top,
            double textWidth, bool strike, bool underline)
        {
            if (text.Length == 0) return;
            var (ascent, _, xHeight, underlineOffset, thickness) = FallbackFontResolver.Metrics(font);
            // The baseline sits one scaled ascent below top, so text of different sizes drawn at
            // the same top lines up by its line box.
            double baseline = top + ascent * font.Size;
            var brush = new XSolidBrush(color ?? XColors.Black);
            G.DrawString(text, font, brush, new XPoint(left, baseline), XStringFormats.BaseLineLeft);
            // Bar thickness comes from the font metric but is kept to at least 0.3 pt so it stays
            // visible at small sizes.
            double barThickness = Math.Max(0.3, thickness * font.Size);
            if (strike)
            {
                // The strike bar is centered on the x-height line: it runs from half a thickness
                // above that line to half a thickness below it.
                double y = baseline - xHeight * font.Size + barThickness / 2;
                G.DrawRectangle(brush, left, y - barThickness, textWidth, barThickness);
            }
            if (underline)
            {
                // The underline is centered on baseline plus the scaled underline offset.
                double y = baseline + underlineOffset * font.Size - barThickness / 2;
                G.DrawRectangle(brush, left, y, textWidth, barThickness);
            }
        }
    }

    /// <summary>
    /// Height is the block's full vertical extent, and PadTop is the space before it. Continuation
    /// suppresses Spacing, RepeatHeader links a table row to its header row, and Link is a URL for
    /// clickable areas.
    /// </summary>
    internal abstract class Block
    {
        public abstract void Draw(DrawContext ctx, double x, double y, double width);
        public double Height { get; set; }
        public double PadTop { get; init; }
        public bool Continuation { get; set; }
        public Block? RepeatHeader { get; set; }
        public string? Link { get; init; }
    }

    private sealed class RowBlock : Block
    {
        private readonly List<PlacedCell> _cells;
        public RowBlock(List<PlacedCell> cells, double height) { _cells = cells; Height = height; }
        public double PadInner { get; init; }
        public XColor? Background { get; init; }
        public XColor? BottomBorder { get; init; }

        /// <summary>
        /// The background fills the whole row, including padV, and the bottom border is a 0.5 pt
        /// strip inside the row's lower edge.
        /// </summary>
        public override void Draw(DrawContext ctx, double x, double y, double width)
        {
            if (Background is { } bg) ctx.G.DrawRectangle(new XSolidBrush(bg), x, y, width, Height);
            if (BottomBorder is { } border) ctx.G.DrawRectangle(new XSolidBrush(border), x, y + Height - 0.5, width, 0.5);
            foreach (PlacedCell cell in _cells)
            {
                double lineHeight = LineHeight(cell.Cell.Font);
                double yLine = y + PadInner;
                foreach (string line in cell.Lines)
                {
                    // Each line is measured again with the page graphics to align it, not with the
                    // cached widths used for wrapping.
                    double textWidth = ctx.G.MeasureString(line, cell.Cell.Font).Width;
                    double left = AlignLeft(cell.Cell.Align, x + cell.X, cell.Width, textWidth);
                    ctx.DrawRun(line, cell.Cell.Font, cell.Cell.Color, left, yLine, textWidth, cell.Cell.Strike, false);
                    // Links cover each non-empty line separately, so blank lines are not
                    // clickable.
                    if (Link != null && line.Length > 0) ctx.AddLink(left, yLine, textWidth, lineHeight, Link);
                    yLine += lineHeight;
                }
            }
        }
    }

    private sealed class SpanLineBlock : Block
    {
        private readonly List<PlacedRun> _runs;
        private readonly FlowAlign _align;
        public SpanLineBlock(List<PlacedRun> runs, FlowAlign align, double height) { _runs = runs; _align = align; Height = height; }

        /// <summary>
        /// Runs share one baseline at the largest scaled ascent among them.
        /// </summary>
        public override void Draw(DrawContext ctx, double x, double y, double width)
        {
            double total = _runs.Sum(r => r.Width);
            double left = AlignLeft(_align, x, width, total);
            double baseAscent = _runs.Max(r =>
            {
                var m = FallbackFontResolver.Metrics(r.Span.Font);
                return m.Ascent * r.Span.Font.Size;
            });
            foreach (PlacedRun run in _runs)
            {
                // Each run's top is moved down by the difference between the largest ascent and
                // its own. Example: ascents of 9 and 7 pt move the smaller run down by 2.
                double top = y + baseAscent - FallbackFontResolver.Metrics(run.Span.Font).Ascent * run.Span.Font.Size;
                ctx.DrawRun(run.Text, run.Span.Font, run.Span.Color, left, top, run.Width, false, run.Span.Underline);
                if (run.Span.Link != null)
                    ctx.AddLink(left, top, run.Width, LineHeight(run.Span.Font), run.Span.Link);
                left += run.Width;
            }
        }
    }

    private sealed class RuleBlock : Block
    {
        private readonly XColor? _color;
        public RuleBlock(double thickness, XColor? color) { Height = thickness; _color = color; }

        public override void Draw(DrawContext ctx, double x, double y, double width)
        {
            if (_color is { } c) ctx.G.DrawRectangle(new XSolidBrush(c), x, y, width, Height); // przerwa bez koloru nie rysuje niczego
        }
    }

    private sealed class ImageBlock : Block
    {
        private readonly XImage _img;
        private readonly double _w, _h;
        /// <summary>
        /// Height includes padBottom, but only _w × _h is drawn.
        /// </summary>
        public ImageBlock(XImage img, double w, double h, double padBottom) { _img = img; _w = w; _h = h; Height = h + padBottom; }
        public override void Draw(DrawContext ctx, double x, double y, double width)
        {
            double left = x + (width - _w) / 2;
            ctx.G.DrawImage(_img, left, y, _w, _h);
            if (Link != null) ctx.AddLink(left, y, _w, _h, Link);
        }
    }

    /// <summary>
    /// With iconBox, the icon is centered inside the box and the text starts after the box plus
    /// gap. Without it, icon, gap and text are centered together as one group across the width. The
    /// icon is top-aligned at y, and the text uses the default color.
    /// </summary>
    private sealed class IconTextBlock(XImage? icon, double iconWidth, double iconHeight,
        double? iconBox, string text, XFont font, double textWidth, double gap) : Block
    {
        public override void Draw(DrawContext ctx, double x, double y, double width)
        {
            double left, textLeft;
            if (iconBox is { } box)
            {
                left = x + (box - iconWidth) / 2;
                textLeft = x + box + gap;
            }
            else
            {
                double total = iconWidth + gap + textWidth;
                left = x + (width - total) / 2;
                textLeft = left + iconWidth + gap;
            }
            if (icon != null) ctx.G.DrawImage(icon, left, y, iconWidth, iconHeight);
            ctx.DrawRun(text, font, null, textLeft, y, textWidth, false, false);
        }
    }
}
