// A small stand-in for the QuestPDF layout library, which the package registry does not serve.
// This file: the layout engine. Every element measures itself in the space it is offered and then
// draws into the space its parent allots. Columns, tables and text are stateful: what they draw on
// one page is not drawn again, so content that does not fit continues on the next page.
using QuestPDF.Infrastructure;
using SkiaSharp;
using Svg.Skia;

namespace QuestPDF.Elements;

internal enum Fit { Wrap, Partial, Full }

/// <summary>Wrap: nothing fits; Partial: a part fits and the rest follows on the next page.</summary>
internal readonly record struct Plan(Fit Fit, float Width = 0, float Height = 0)
{
    internal const float Epsilon = 0.01f;
    internal static readonly Plan Wrap = new(Fit.Wrap);
}

internal abstract class Element
{
    /// <summary>Whether the content runs right to left; set from the nearest direction element.</summary>
    internal bool Rtl;

    internal virtual IEnumerable<Element> Children => [];

    internal abstract Plan Measure(float width, float height);

    internal abstract void Draw(SKCanvas canvas, float width, float height);

    /// <summary>Starts over, for content repeated on every page and for the second rendering pass.</summary>
    internal virtual void Reset()
    {
        foreach (var child in Children) child.Reset();
    }

    internal virtual void SetDirection(bool rtl)
    {
        Rtl = rtl;
        foreach (var child in Children) child.SetDirection(rtl);
    }

    internal static void DrawAt(SKCanvas canvas, Element element, float x, float y, float width, float height)
    {
        canvas.Save();
        canvas.Translate(x, y);
        element.Draw(canvas, width, height);
        canvas.Restore();
    }
}

/// <summary>A slot holding at most one element; an empty one takes no space.</summary>
internal sealed class Container : Element, IContainer
{
    internal Element? Child;

    /// <summary>The element this container is the inside of, if any.</summary>
    internal Element? Owner;

    internal override IEnumerable<Element> Children => Child is null ? [] : [Child];

    internal override Plan Measure(float width, float height) => Child?.Measure(width, height) ?? new Plan(Fit.Full);

    internal override void Draw(SKCanvas canvas, float width, float height) => Child?.Draw(canvas, width, height);

    internal T Set<T>(T element) where T : Element
    {
        if (Child is not null) throw new InvalidOperationException("A container holds only one element.");
        Child = element;
        return element;
    }
}

/// <summary>An element around one inner container.</summary>
internal abstract class Wrapper : Element
{
    internal readonly Container Inner;

    protected Wrapper() => Inner = new Container { Owner = this };

    internal override IEnumerable<Element> Children => [Inner];

    internal override Plan Measure(float width, float height) => Inner.Measure(width, height);

    internal override void Draw(SKCanvas canvas, float width, float height) => Inner.Draw(canvas, width, height);
}

/// <summary>Left and right are swapped in right-to-left content.</summary>
internal sealed class PaddingElement(float left, float top, float right, float bottom) : Wrapper
{
    private float Start => Rtl ? right : left;

    internal override Plan Measure(float width, float height)
    {
        if (top + bottom > height + Plan.Epsilon) return Plan.Wrap;
        var plan = Inner.Measure(Math.Max(0, width - left - right), height - top - bottom);
        return plan.Fit == Fit.Wrap ? plan : plan with { Width = plan.Width + left + right, Height = plan.Height + top + bottom };
    }

    internal override void Draw(SKCanvas canvas, float width, float height) =>
        DrawAt(canvas, Inner, Start, top, Math.Max(0, width - left - right), Math.Max(0, height - top - bottom));
}

/// <summary>Lines drawn over the edges of the allotted space; they take no space themselves.</summary>
internal sealed class BorderElement(float left, float top, float right, float bottom) : Wrapper
{
    internal SKColor Color = SKColors.Black;

    internal override void Draw(SKCanvas canvas, float width, float height)
    {
        Inner.Draw(canvas, width, height);
        using var paint = new SKPaint { Color = Color, IsStroke = true, IsAntialias = true, StrokeCap = SKStrokeCap.Square };
        void Line(float stroke, float x0, float y0, float x1, float y1)
        {
            if (stroke <= 0) return;
            paint.StrokeWidth = stroke;
            canvas.DrawLine(x0, y0, x1, y1, paint);
        }

        Line(top, 0, 0, width, 0);
        Line(bottom, 0, height, width, height);
        Line(Rtl ? right : left, 0, 0, 0, height);
        Line(Rtl ? left : right, width, 0, width, height);
    }
}

internal sealed class BackgroundElement(SKColor color) : Wrapper
{
    internal override void Draw(SKCanvas canvas, float width, float height)
    {
        using var paint = new SKPaint { Color = color };
        canvas.DrawRect(0, 0, width, height, paint);
        Inner.Draw(canvas, width, height);
    }
}

/// <summary>A fixed width and/or height; a fixed width sits at the start side.</summary>
internal sealed class SizeElement(float? fixedWidth, float? fixedHeight) : Wrapper
{
    internal override Plan Measure(float width, float height)
    {
        if (fixedHeight > height + Plan.Epsilon) return Plan.Wrap;
        var innerWidth = Math.Min(fixedWidth ?? width, width);
        var plan = Inner.Measure(innerWidth, fixedHeight ?? height);
        // A box of fixed height keeps that height even when its content does not fit in it.
        if (plan.Fit == Fit.Wrap && fixedHeight is null) return plan;
        return new Plan(plan.Fit == Fit.Partial ? Fit.Partial : Fit.Full, fixedWidth is null ? plan.Width : innerWidth, fixedHeight ?? plan.Height);
    }

    internal override void Draw(SKCanvas canvas, float width, float height)
    {
        var innerWidth = Math.Min(fixedWidth ?? width, width);
        DrawAt(canvas, Inner, Rtl ? width - innerWidth : 0, 0, innerWidth, fixedHeight ?? height);
    }
}

/// <summary>Places the content at a fraction of the free space (0 start, 0.5 centre, 1 end).</summary>
internal sealed class AlignElement(float? horizontal, float? vertical) : Wrapper
{
    internal override void Draw(SKCanvas canvas, float width, float height)
    {
        var plan = Inner.Measure(width, height);
        if (plan.Fit == Fit.Wrap) return;
        var innerWidth = horizontal is null ? width : plan.Width;
        var innerHeight = vertical is null ? height : plan.Height;
        var x = (width - innerWidth) * (Rtl ? 1 - (horizontal ?? 0) : horizontal ?? 0);
        DrawAt(canvas, Inner, x, (height - innerHeight) * (vertical ?? 0), innerWidth, innerHeight);
    }
}

internal sealed class DirectionElement(bool rtl) : Wrapper
{
    internal override void SetDirection(bool inherited) => base.SetDirection(rtl);
}

internal sealed class ColumnElement : Element
{
    internal readonly List<Container> Items = [];
    internal float Spacing;
    private int _first;

    internal override IEnumerable<Element> Children => Items;

    internal override void Reset()
    {
        _first = 0;
        base.Reset();
    }

    internal override Plan Measure(float width, float height) => Layout(null, width, height);

    internal override void Draw(SKCanvas canvas, float width, float height) => Layout(canvas, width, height);

    private Plan Layout(SKCanvas? canvas, float width, float height)
    {
        float y = 0, widest = 0;
        var index = _first;
        var fit = Fit.Full;
        for (; index < Items.Count; index++)
        {
            var top = index == _first ? 0 : y + Spacing;
            var plan = Items[index].Measure(width, Math.Max(0, height - top));
            if (plan.Fit == Fit.Wrap)
            {
                fit = index == _first ? Fit.Wrap : Fit.Partial;
                break;
            }

            if (canvas is not null) DrawAt(canvas, Items[index], 0, top, width, plan.Height);
            y = top + plan.Height;
            widest = Math.Max(widest, plan.Width);
            if (plan.Fit == Fit.Partial)
            {
                fit = Fit.Partial;
                break;
            }
        }

        if (canvas is not null) _first = index;
        return fit == Fit.Wrap ? Plan.Wrap : new Plan(fit, widest, y);
    }
}

/// <summary>Items side by side, mirrored in right-to-left content; a row never splits over pages.</summary>
internal sealed class RowElement : Element
{
    internal readonly List<(bool Constant, float Size, Container Item)> Items = [];

    internal override IEnumerable<Element> Children => Items.Select(item => item.Item);

    internal override Plan Measure(float width, float height)
    {
        var widths = Widths(width);
        float tallest = 0;
        for (var i = 0; i < Items.Count; i++)
        {
            var plan = Items[i].Item.Measure(widths[i], height);
            if (plan.Fit != Fit.Full) return Plan.Wrap;
            tallest = Math.Max(tallest, plan.Height);
        }

        return new Plan(Fit.Full, width, tallest);
    }

    internal override void Draw(SKCanvas canvas, float width, float height)
    {
        var widths = Widths(width);
        float x = 0;
        for (var i = 0; i < Items.Count; i++)
        {
            DrawAt(canvas, Items[i].Item, Rtl ? width - x - widths[i] : x, 0, widths[i], height);
            x += widths[i];
        }
    }

    private float[] Widths(float width)
    {
        var constant = Items.Where(item => item.Constant).Sum(item => item.Size);
        var relative = Items.Where(item => !item.Constant).Sum(item => item.Size);
        var free = Math.Max(0, width - constant);
        return Items.Select(item => item.Constant ? item.Size : relative > 0 ? free * item.Size / relative : 0).ToArray();
    }
}

/// <summary>Cells fill the columns row by row; whole rows continue on the next page.</summary>
internal sealed class TableElement : Element
{
    internal readonly List<float> Columns = [];
    internal readonly List<Container> Cells = [];
    private int _firstRow;

    internal override IEnumerable<Element> Children => Cells;

    internal override void Reset()
    {
        _firstRow = 0;
        base.Reset();
    }

    internal override Plan Measure(float width, float height) => Layout(null, width, height);

    internal override void Draw(SKCanvas canvas, float width, float height) => Layout(canvas, width, height);

    private Plan Layout(SKCanvas? canvas, float width, float height)
    {
        var columns = Math.Max(1, Columns.Count);
        var total = Columns.Sum();
        var widths = Columns.Select(size => width * size / total).ToArray();
        var rows = (Cells.Count + columns - 1) / columns;
        var row = _firstRow;
        float y = 0;
        for (; row < rows; row++)
        {
            var cells = Cells.Skip(row * columns).Take(columns).ToList();
            var plans = cells.Select((cell, column) => cell.Measure(widths[column], height - y)).ToList();
            if (plans.Any(plan => plan.Fit != Fit.Full)) break;
            var rowHeight = plans.Max(plan => plan.Height);
            if (canvas is not null)
            {
                float x = 0;
                for (var column = 0; column < cells.Count; column++)
                {
                    DrawAt(canvas, cells[column], Rtl ? width - x - widths[column] : x, y, widths[column], rowHeight);
                    x += widths[column];
                }
            }

            y += rowHeight;
        }

        var plan = row == rows ? new Plan(Fit.Full, width, y) : row == _firstRow ? Plan.Wrap : new Plan(Fit.Partial, width, y);
        if (canvas is not null) _firstRow = row;
        return plan;
    }
}

/// <summary>Layers drawn in order on the same space; the primary layer decides the size.</summary>
internal sealed class LayersElement : Element
{
    internal readonly List<(Container Layer, bool Primary)> Layers = [];

    internal override IEnumerable<Element> Children => Layers.Select(layer => layer.Layer);

    private Container Primary => Layers.FirstOrDefault(layer => layer.Primary).Layer
        ?? throw new InvalidOperationException("Layers need a primary layer.");

    internal override Plan Measure(float width, float height) => Primary.Measure(width, height);

    internal override void Draw(SKCanvas canvas, float width, float height)
    {
        foreach (var (layer, primary) in Layers)
        {
            if (!primary) layer.Reset();
            layer.Draw(canvas, width, height);
        }
    }
}

/// <summary>A picture scaled to fit, keeping its proportions, centred in the allotted space.</summary>
internal abstract class PictureElement : Element
{
    protected abstract SKSize Natural { get; }

    /// <summary>Fit both width and height; otherwise fill the width.</summary>
    protected virtual bool FitArea => true;

    protected abstract void Paint(SKCanvas canvas, SKRect target);

    private SKSize Fitted(float width, float height)
    {
        var scale = Math.Max(0, FitArea ? Math.Min(width / Natural.Width, height / Natural.Height) : width / Natural.Width);
        return new SKSize(Natural.Width * scale, Natural.Height * scale);
    }

    internal override Plan Measure(float width, float height)
    {
        var size = Fitted(width, height);
        return size.Height > height + Plan.Epsilon ? Plan.Wrap : new Plan(Fit.Full, size.Width, size.Height);
    }

    internal override void Draw(SKCanvas canvas, float width, float height)
    {
        var size = Fitted(width, height);
        Paint(canvas, SKRect.Create((width - size.Width) / 2, (height - size.Height) / 2, size.Width, size.Height));
    }
}

/// <summary>An image file (PNG, JPEG, ...); without FitArea it fills the width.</summary>
internal sealed class ImageElement(string filePath) : PictureElement
{
    internal bool FitsArea;
    private SKImage? _image;

    private SKImage Image => _image ??= SKImage.FromEncodedData(filePath)
        ?? throw new InvalidOperationException($"The image '{filePath}' could not be read.");

    protected override bool FitArea => FitsArea;

    protected override SKSize Natural => new(Image.Width, Image.Height);

    protected override void Paint(SKCanvas canvas, SKRect target) =>
        canvas.DrawImage(Image, target, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
}

/// <summary>SVG markup, drawn as vectors through Svg.Skia.</summary>
internal sealed class SvgElement(string markup) : PictureElement
{
    private readonly SKSvg _svg = new();
    private SKPicture? _picture;

    private SKPicture Picture => _picture ??= _svg.FromSvg(markup)
        ?? throw new InvalidOperationException("The SVG markup could not be read.");

    protected override SKSize Natural => Picture.CullRect.Size;

    protected override void Paint(SKCanvas canvas, SKRect target)
    {
        canvas.Save();
        canvas.Translate(target.Left, target.Top);
        canvas.Scale(target.Width / Natural.Width, target.Height / Natural.Height);
        canvas.Translate(-Picture.CullRect.Left, -Picture.CullRect.Top);
        canvas.DrawPicture(Picture);
        canvas.Restore();
    }
}
