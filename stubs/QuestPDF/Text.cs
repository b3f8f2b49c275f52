// A small stand-in for the QuestPDF layout library, which the package registry does not serve.
// This file: text. Spans are cut into runs of one direction, each shaped by HarfBuzz (so Arabic
// letters join), broken into lines at spaces, and each line is put in visual order by the levels of
// the Unicode bidirectional algorithm (simplified: strong letters, neutrals take their neighbours').
// Fonts come from FontManager.RegisterFont; a family that is neither registered nor installed, or
// that lacks a run's letters, falls back to an installed family with Arabic glyphs.
using System.Globalization;
using HarfBuzzSharp;
using QuestPDF.Infrastructure;
using SkiaSharp;
using SkiaSharp.HarfBuzz;
using Buffer = HarfBuzzSharp.Buffer;

namespace QuestPDF.Elements;

/// <summary>What the page being laid out gives its text: numbers and the default style.</summary>
internal static class RenderState
{
    /// <summary>
    /// Levels here are only 0, 1 or 2, while the Unicode bidirectional algorithm nests embeddings
    /// and isolates deeper; Classify gives the controls U+202A to U+202E and U+2066 to U+2069 no
    /// level of their own and treats them as neutrals.
    /// </summary>
    [ThreadStatic] internal static int Page;
    [ThreadStatic] internal static int TotalPages;
    [ThreadStatic] internal static TextStyle? PageStyle;
}

internal enum SpanKind { Text, PageNumber, TotalPages }

internal sealed class TextSpan(SpanKind kind, string? text)
{
    internal TextStyle Style = TextStyle.Empty;

    internal string Resolve() => kind switch
    {
        SpanKind.PageNumber => RenderState.Page.ToString(CultureInfo.InvariantCulture),
        SpanKind.TotalPages => RenderState.TotalPages.ToString(CultureInfo.InvariantCulture),
        _ => text ?? string.Empty,
    };
}

/// <summary>A paragraph; lines that do not fit continue on the next page.</summary>
internal sealed class TextElement : Element
{
    internal readonly List<TextSpan> Spans = [];
    internal bool Center;
    private int _firstLine;
    private (float Width, int Page, int Total, bool Rtl, List<Line> Lines)? _cache;

    internal override void Reset() => _firstLine = 0;

    internal override Plan Measure(float width, float height) => Layout(null, width, height);

    internal override void Draw(SKCanvas canvas, float width, float height) => Layout(canvas, width, height);

    private Plan Layout(SKCanvas? canvas, float width, float height)
    {
        var lines = Lines(width);
        float y = 0, widest = 0;
        var index = _firstLine;
        for (; index < lines.Count && y + lines[index].Height <= height + Plan.Epsilon; index++)
        {
            var line = lines[index];
            if (canvas is not null)
            {
                // Lines start at the right in right-to-left content.
                var x = Center ? (width - line.Width) / 2 : Rtl ? width - line.Width : 0;
                foreach (var run in line.Runs)
                {
                    run.Draw(canvas, x, y + line.Baseline);
                    x += run.Width;
                }
            }

            y += line.Height;
            widest = Math.Max(widest, line.Width);
        }

        if (index == _firstLine && index < lines.Count) return Plan.Wrap;
        var plan = new Plan(index == lines.Count ? Fit.Full : Fit.Partial, widest, y);
        if (canvas is not null) _firstLine = index;
        return plan;
    }

    private List<Line> Lines(float width)
    {
        if (_cache is { } cache && cache.Width == width && cache.Page == RenderState.Page
            && cache.Total == RenderState.TotalPages && cache.Rtl == Rtl)
        {
            return cache.Lines;
        }

        var lines = Break(Runs(), width);
        _cache = (width, RenderState.Page, RenderState.TotalPages, Rtl, lines);
        return lines;
    }

    private enum Bidi { Left, Right, Neutral, Space }

    private static Bidi Classify(char c) => c switch
    {
        ' ' or '\t' or '\n' or '\r' or '\u00A0' => Bidi.Space,
        '\u200E' => Bidi.Left,
        '\u200F' or (>= '\u0590' and <= '\u08FF') or (>= '\uFB1D' and <= '\uFDFF') or (>= '\uFE70' and <= '\uFEFF') => Bidi.Right,
        _ when char.IsLetterOrDigit(c) => Bidi.Left,
        _ => Bidi.Neutral,
    };

    /// <summary>Cuts the spans into runs of one class and gives each run its embedding level.</summary>
    private List<Run> Runs()
    {
        var pageStyle = RenderState.PageStyle ?? TextStyle.Empty;
        var pieces = new List<(string Text, Bidi Class, TextStyle Style)>();
        foreach (var span in Spans)
        {
            var style = span.Style.Over(pageStyle);
            var text = span.Resolve();
            var start = 0;
            var current = Bidi.Space;
            for (var i = 0; i <= text.Length; i++)
            {
                // A combining mark stays with the letter before it.
                var next = i == text.Length ? current
                    : i > 0 && CharUnicodeInfo.GetUnicodeCategory(text[i]) == UnicodeCategory.NonSpacingMark ? current
                    : Classify(text[i]);
                if (i > start && (i == text.Length || next != current))
                {
                    pieces.Add((text[start..i], current, style));
                    start = i;
                }

                current = next;
            }
        }

        var baseClass = Rtl ? Bidi.Right : Bidi.Left;
        Bidi Strong(int from, int step)
        {
            for (var i = from; i >= 0 && i < pieces.Count; i += step)
            {
                if (pieces[i].Class is Bidi.Left or Bidi.Right) return pieces[i].Class;
            }

            return baseClass;
        }

        return pieces.Select((piece, i) =>
        {
            var resolved = piece.Class is Bidi.Left or Bidi.Right ? piece.Class
                : Strong(i - 1, -1) == Strong(i + 1, 1) ? Strong(i - 1, -1) : baseClass;
            var level = resolved == Bidi.Right ? 1 : Rtl ? 2 : 0;
            return Run.Shape(piece.Text, piece.Style, level, piece.Class == Bidi.Space);
        }).ToList();
    }

    /// <summary>Greedy line breaking at spaces; a word wider than the line stays whole.</summary>
    private List<Line> Break(List<Run> runs, float width)
    {
        var lines = new List<Line>();
        var current = new List<Run>();
        float lineWidth = 0;
        for (var i = 0; i < runs.Count;)
        {
            var end = i;
            float spaces = 0, word = 0;
            while (end < runs.Count && runs[end].IsSpace) spaces += runs[end++].Width;
            var wordStart = end;
            while (end < runs.Count && !runs[end].IsSpace) word += runs[end++].Width;
            if (current.Count > 0 && lineWidth + spaces + word > width + Plan.Epsilon)
            {
                lines.Add(new Line(current));
                current = [];
                lineWidth = 0;
            }

            for (var k = current.Count == 0 ? wordStart : i; k < end; k++)
            {
                current.Add(runs[k]);
                lineWidth += runs[k].Width;
            }

            i = end;
        }

        if (current.Count > 0) lines.Add(new Line(current));
        return lines;
    }
}

internal sealed class Line
{
    internal readonly List<Run> Runs;
    internal readonly float Width;
    internal readonly float Height;
    internal readonly float Baseline;

    internal Line(List<Run> logical)
    {
        var count = logical.Count;
        while (count > 0 && logical[count - 1].IsSpace) count--;
        Runs = logical.Take(count).ToList();
        Width = Runs.Sum(run => run.Width);
        Height = logical.Max(run => run.BoxHeight);
        Baseline = logical.Max(run => run.TopToBaseline);

        // From the highest level down to 1, reverse every stretch at that level or higher.
        var highest = Runs.Count == 0 ? 0 : Runs.Max(run => run.Level);
        for (var level = highest; level >= 1; level--)
        {
            for (var i = 0; i < Runs.Count; i++)
            {
                if (Runs[i].Level < level) continue;
                var end = i;
                while (end < Runs.Count && Runs[end].Level >= level) end++;
                Runs.Reverse(i, end - i);
                i = end;
            }
        }
    }
}

/// <summary>A shaped piece of text in one font and direction.</summary>
internal sealed class Run
{
    internal bool IsSpace;
    internal int Level;
    internal float Width;
    internal float BoxHeight;
    internal float TopToBaseline;
    private SKFont _font = null!;
    private SKColor _color;
    private ushort[] _glyphs = [];
    private SKPoint[] _points = [];

    internal static Run Shape(string text, TextStyle style, int level, bool isSpace)
    {
        var font = Fonts.Font(style, text);
        using var buffer = new Buffer();
        buffer.AddUtf16(text);
        buffer.GuessSegmentProperties();
        buffer.Direction = level % 2 == 1 ? Direction.RightToLeft : Direction.LeftToRight;
        var shaper = Fonts.Shaper(font.Typeface);
        SKShaper.Result result;
        lock (shaper) result = shaper.Shape(buffer, font);

        // The line height scales the font's own ascent-to-descent height; the extra is split evenly.
        var metrics = font.Metrics;
        var natural = metrics.Descent - metrics.Ascent;
        var box = natural * (style.LineHeight ?? 1);
        return new Run
        {
            IsSpace = isSpace,
            Level = level,
            Width = result.Width,
            BoxHeight = box,
            TopToBaseline = (box - natural) / 2 - metrics.Ascent,
            _font = font,
            _color = SKColor.Parse(style.Color ?? "#000000"),
            _glyphs = result.Codepoints.Select(glyph => (ushort)glyph).ToArray(),
            _points = result.Points,
        };
    }

    internal void Draw(SKCanvas canvas, float x, float baseline)
    {
        if (IsSpace || _glyphs.Length == 0) return;
        using var builder = new SKTextBlobBuilder();
        builder.AddPositionedRun(_glyphs, _font, _points);
        using var blob = builder.Build();
        using var paint = new SKPaint { Color = _color, IsAntialias = true };
        canvas.DrawText(blob, x, baseline, paint);
    }
}

internal static class Fonts
{
    /// <summary>Installed families with Arabic and Latin glyphs (Debian: fonts-dejavu-core).</summary>
    private static readonly string[] FallbackFamilies = ["DejaVu Sans", "Noto Sans Arabic", "Noto Sans"];
    private static readonly Dictionary<string, List<SKTypeface>> Registered = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<(string?, int), SKTypeface> Matched = [];
    private static readonly Dictionary<SKTypeface, SKShaper> Shapers = [];
    private static readonly object Gate = new();

    internal static void Register(Stream stream)
    {
        using var data = SKData.Create(stream);
        var typeface = SKTypeface.FromData(data) ?? throw new ArgumentException("The stream holds no readable font.", nameof(stream));
        lock (Gate)
        {
            if (!Registered.TryGetValue(typeface.FamilyName, out var family)) Registered[typeface.FamilyName] = family = [];
            family.Add(typeface);
            Matched.Clear();
        }
    }

    /// <summary>The font for a run: the style's family, or the fallback where it lacks the run's letters.</summary>
    internal static SKFont Font(TextStyle style, string text)
    {
        var weight = style.Weight ?? 400;
        var typeface = Match(style.Family, weight);
        if (!Covers(typeface, text))
        {
            var fallback = Match(null, weight);
            if (Covers(fallback, text)) typeface = fallback;
        }

        // A family without a heavy enough face is made bold by thickening the outlines.
        return new SKFont(typeface, style.Size ?? 12) { Embolden = typeface.FontWeight < weight - 100, Subpixel = true };
    }

    internal static SKShaper Shaper(SKTypeface typeface)
    {
        lock (Gate)
        {
            if (!Shapers.TryGetValue(typeface, out var shaper)) Shapers[typeface] = shaper = new SKShaper(typeface);
            return shaper;
        }
    }

    private static bool Covers(SKTypeface typeface, string text)
    {
        var visible = text.Where(c => !char.IsWhiteSpace(c) && CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.Format).ToArray();
        using var font = new SKFont(typeface);
        return visible.Length == 0 || font.ContainsGlyphs(visible);
    }

    private static SKTypeface Match(string? family, int weight)
    {
        lock (Gate)
        {
            if (Matched.TryGetValue((family, weight), out var found)) return found;
            found = family is not null && Registered.TryGetValue(family, out var faces)
                ? faces.MinBy(face => Math.Abs(face.FontWeight - weight))!
                : (family is null ? null : Installed(family, weight))
                  ?? FallbackFamilies.Select(name => Installed(name, weight)).FirstOrDefault(face => face is not null)
                  ?? SKTypeface.Default;
            return Matched[(family, weight)] = found;
        }
    }

    private static SKTypeface? Installed(string family, int weight)
    {
        var face = SKFontManager.Default.MatchFamily(family, new SKFontStyle(weight, (int)SKFontStyleWidth.Normal, SKFontStyleSlant.Upright));
        return face is not null && string.Equals(face.FamilyName, family, StringComparison.OrdinalIgnoreCase) ? face : null;
    }
}
