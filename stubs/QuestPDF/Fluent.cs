// A small stand-in for the QuestPDF layout library, which the package registry does not serve.
// This file: the fluent surface the services call (documents, pages, descriptors and container
// extensions) and the page loop that writes the PDF through SkiaSharp's SKDocument.
using QuestPDF.Elements;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Fluent;

public sealed class Document
{
    private readonly Action<IDocumentContainer> _compose;

    private Document(Action<IDocumentContainer> compose) => _compose = compose;

    public static Document Create(Action<IDocumentContainer> handler) => new(handler);

    /// <summary>
    /// Lays the document out twice: the first pass counts the pages for TotalPages, the second
    /// draws them. The file is written only once the whole document has been drawn.
    /// </summary>
    public void GeneratePdf(string filePath)
    {
        var document = new DocumentContainer();
        _compose(document);
        var total = 0;
        foreach (var page in document.Pages) total += page.Render(null, total, 0);
        document.Pages.ForEach(page => page.Reset());

        using var output = new MemoryStream();
        using (var pdf = SKDocument.CreatePdf(output))
        {
            var done = 0;
            foreach (var page in document.Pages) done += page.Render(pdf, done, total);
            pdf.Close();
        }

        File.WriteAllBytes(filePath, output.ToArray());
    }
}

internal sealed class DocumentContainer : IDocumentContainer
{
    internal readonly List<PageDescriptor> Pages = [];
}

public static class DocumentContainerExtensions
{
    public static void Page(this IDocumentContainer document, Action<PageDescriptor> handler)
    {
        var page = new PageDescriptor();
        handler(page);
        ((DocumentContainer)document).Pages.Add(page);
    }
}

/// <summary>A page template, repeated until its content has all been placed.</summary>
public sealed class PageDescriptor
{
    private readonly Container _background = new(), _header = new(), _content = new(), _footer = new();
    private PageSize _size = PageSizes.A4;
    private float _margin;
    private TextStyle _style = TextStyle.Empty;

    internal PageDescriptor()
    {
    }

    public void Size(PageSize pageSize) => _size = pageSize;

    public void Margin(float value) => _margin = value;

    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => _style = handler(TextStyle.Empty);

    /// <summary>Covers the whole page, margins included.</summary>
    public IContainer Background() => _background;

    public IContainer Header() => _header;

    public IContainer Content() => _content;

    public IContainer Footer() => _footer;

    internal void Reset()
    {
        foreach (var slot in new[] { _background, _header, _content, _footer }) slot.Reset();
    }

    /// <summary>Draws pages until the content is placed (on a canvas that draws nothing when pdf is null).</summary>
    /// <returns>The number of pages.</returns>
    internal int Render(SKDocument? pdf, int pagesBefore, int totalPages)
    {
        foreach (var slot in new[] { _background, _header, _content, _footer }) slot.SetDirection(false);
        RenderState.PageStyle = _style;
        RenderState.TotalPages = totalPages;
        var width = _size.Width;
        var height = _size.Height;
        var innerWidth = width - 2 * _margin;
        var innerHeight = height - 2 * _margin;
        for (var count = 1; ; count++)
        {
            RenderState.Page = pagesBefore + count;
            var canvas = pdf?.BeginPage(width, height) ?? new SKNoDrawCanvas((int)width, (int)height);
            foreach (var repeated in new[] { _background, _header, _footer }) repeated.Reset();
            _background.Draw(canvas, width, height);

            var header = _header.Measure(innerWidth, innerHeight).Height;
            var footer = _footer.Measure(innerWidth, innerHeight - header).Height;
            var space = innerHeight - header - footer;
            var content = _content.Measure(innerWidth, space);
            if (content.Fit == Fit.Wrap)
                throw new InvalidOperationException($"The content on page {RenderState.Page} does not fit in the space between the header and the footer.");

            canvas.Translate(_margin, _margin);
            _header.Draw(canvas, innerWidth, header);
            canvas.Translate(0, header);
            _content.Draw(canvas, innerWidth, space);
            canvas.Translate(0, space);
            _footer.Draw(canvas, innerWidth, footer);
            if (pdf is null) canvas.Dispose();
            else pdf.EndPage();
            if (content.Fit == Fit.Full) return count;
        }
    }
}

public static class TextStyleExtensions
{
    public static TextStyle FontSize(this TextStyle style, float value) => style with { Size = value };

    public static TextStyle FontFamily(this TextStyle style, string value) => style with { Family = value };

    public static TextStyle FontColor(this TextStyle style, string color) => style with { Color = color };
}

public sealed class ColumnDescriptor
{
    internal readonly ColumnElement Column = new();

    internal ColumnDescriptor()
    {
    }

    public void Spacing(float value) => Column.Spacing = value;

    public IContainer Item()
    {
        var item = new Container();
        Column.Items.Add(item);
        return item;
    }
}

public sealed class RowDescriptor
{
    internal readonly RowElement Row = new();

    internal RowDescriptor()
    {
    }

    /// <summary>Shares the width left by the constant items in proportion to size.</summary>
    public IContainer RelativeItem(float size = 1) => Add(false, size);

    public IContainer ConstantItem(float size) => Add(true, size);

    private Container Add(bool constant, float size)
    {
        var item = new Container();
        Row.Items.Add((constant, size, item));
        return item;
    }
}

public sealed class TableDescriptor
{
    internal readonly TableElement Table = new();

    internal TableDescriptor()
    {
    }

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(new TableColumnsDefinitionDescriptor(Table));

    public IContainer Cell()
    {
        var cell = new Container();
        Table.Cells.Add(cell);
        return cell;
    }
}

public sealed class TableColumnsDefinitionDescriptor
{
    private readonly TableElement _table;

    internal TableColumnsDefinitionDescriptor(TableElement table) => _table = table;

    public void RelativeColumn(float width = 1) => _table.Columns.Add(width);
}

public sealed class LayersDescriptor
{
    internal readonly LayersElement Layers = new();

    internal LayersDescriptor()
    {
    }

    public IContainer Layer() => Add(false);

    public IContainer PrimaryLayer() => Add(true);

    private Container Add(bool primary)
    {
        var layer = new Container();
        Layers.Layers.Add((layer, primary));
        return layer;
    }
}

public sealed class TextDescriptor
{
    private readonly TextElement _text;

    internal TextDescriptor(TextElement text) => _text = text;

    public TextSpanDescriptor Span(string? text) => Add(new TextSpan(SpanKind.Text, text));

    public TextSpanDescriptor CurrentPageNumber() => Add(new TextSpan(SpanKind.PageNumber, null));

    public TextSpanDescriptor TotalPages() => Add(new TextSpan(SpanKind.TotalPages, null));

    private TextSpanDescriptor Add(TextSpan span)
    {
        _text.Spans.Add(span);
        return new TextSpanDescriptor(span);
    }
}

public class TextSpanDescriptor
{
    internal readonly TextSpan Span;

    internal TextSpanDescriptor(TextSpan span) => Span = span;
}

public sealed class TextBlockDescriptor : TextSpanDescriptor
{
    private readonly TextElement _text;

    internal TextBlockDescriptor(TextElement text, TextSpan span) : base(span) => _text = text;

    public TextBlockDescriptor AlignCenter()
    {
        _text.Center = true;
        return this;
    }
}

public static class TextSpanDescriptorExtensions
{
    public static T FontSize<T>(this T descriptor, float value) where T : TextSpanDescriptor => Style(descriptor, s => s with { Size = value });

    public static T FontFamily<T>(this T descriptor, string value) where T : TextSpanDescriptor => Style(descriptor, s => s with { Family = value });

    public static T FontColor<T>(this T descriptor, string color) where T : TextSpanDescriptor => Style(descriptor, s => s with { Color = color });

    public static T Bold<T>(this T descriptor) where T : TextSpanDescriptor => Style(descriptor, s => s with { Weight = 700 });

    public static T SemiBold<T>(this T descriptor) where T : TextSpanDescriptor => Style(descriptor, s => s with { Weight = 600 });

    /// <summary>A factor on the font's natural line height.</summary>
    public static T LineHeight<T>(this T descriptor, float? factor) where T : TextSpanDescriptor => Style(descriptor, s => s with { LineHeight = factor });

    private static T Style<T>(T descriptor, Func<TextStyle, TextStyle> change) where T : TextSpanDescriptor
    {
        descriptor.Span.Style = change(descriptor.Span.Style);
        return descriptor;
    }
}

public sealed class ImageDescriptor
{
    private readonly ImageElement _image;

    internal ImageDescriptor(ImageElement image) => _image = image;

    /// <summary>Scales the image to fit both the width and the height, keeping its proportions.</summary>
    public ImageDescriptor FitArea()
    {
        _image.FitsArea = true;
        return this;
    }
}

public sealed class SvgImageDescriptor
{
    internal SvgImageDescriptor()
    {
    }
}

public static class ContainerExtensions
{
    private static T Add<T>(IContainer container, T element) where T : Element => ((Container)container).Set(element);

    private static IContainer Wrap(IContainer container, Wrapper element) => Add(container, element).Inner;

    public static void Element(this IContainer container, Action<IContainer> handler) => handler(container);

    public static void Column(this IContainer container, Action<ColumnDescriptor> handler)
    {
        var descriptor = new ColumnDescriptor();
        Add(container, descriptor.Column);
        handler(descriptor);
    }

    public static void Row(this IContainer container, Action<RowDescriptor> handler)
    {
        var descriptor = new RowDescriptor();
        Add(container, descriptor.Row);
        handler(descriptor);
    }

    public static void Table(this IContainer container, Action<TableDescriptor> handler)
    {
        var descriptor = new TableDescriptor();
        Add(container, descriptor.Table);
        handler(descriptor);
    }

    public static void Layers(this IContainer container, Action<LayersDescriptor> handler)
    {
        var descriptor = new LayersDescriptor();
        Add(container, descriptor.Layers);
        handler(descriptor);
    }

    public static TextBlockDescriptor Text(this IContainer container, string? text)
    {
        var element = Add(container, new TextElement());
        var span = new TextSpan(SpanKind.Text, text);
        element.Spans.Add(span);
        return new TextBlockDescriptor(element, span);
    }

    public static void Text(this IContainer container, Action<TextDescriptor> handler) =>
        handler(new TextDescriptor(Add(container, new TextElement())));

    public static ImageDescriptor Image(this IContainer container, string filePath) =>
        new(Add(container, new ImageElement(filePath)));

    /// <summary>Draws SVG markup (not a file path).</summary>
    public static SvgImageDescriptor Svg(this IContainer container, string svg)
    {
        Add(container, new SvgElement(svg));
        return new SvgImageDescriptor();
    }

    /// <summary>
    /// A width larger than the space offered is cut down to that space in this stub, while
    /// QuestPDF's Width keeps the full width and reports that the element does not fit.
    /// </summary>
    public static IContainer Width(this IContainer container, float value) => Wrap(container, new SizeElement(value, null));

    /// <summary>
    /// A box of this height still reports that it fits in this stub when its content is taller than
    /// the box, while QuestPDF reports such content as not fitting.
    /// </summary>
    public static IContainer Height(this IContainer container, float value) => Wrap(container, new SizeElement(null, value));

    public static IContainer Padding(this IContainer container, float value) => Wrap(container, new PaddingElement(value, value, value, value));

    public static IContainer PaddingTop(this IContainer container, float value) => Wrap(container, new PaddingElement(0, value, 0, 0));

    public static IContainer PaddingBottom(this IContainer container, float value) => Wrap(container, new PaddingElement(0, 0, 0, value));

    public static IContainer PaddingLeft(this IContainer container, float value) => Wrap(container, new PaddingElement(value, 0, 0, 0));

    public static IContainer PaddingRight(this IContainer container, float value) => Wrap(container, new PaddingElement(0, 0, value, 0));

    public static IContainer PaddingVertical(this IContainer container, float value) => Wrap(container, new PaddingElement(0, value, 0, value));

    public static IContainer PaddingHorizontal(this IContainer container, float value) => Wrap(container, new PaddingElement(value, 0, value, 0));

    public static IContainer Border(this IContainer container, float value) => Wrap(container, new BorderElement(value, value, value, value));

    public static IContainer BorderTop(this IContainer container, float value) => Wrap(container, new BorderElement(0, value, 0, 0));

    public static IContainer BorderBottom(this IContainer container, float value) => Wrap(container, new BorderElement(0, 0, 0, value));

    /// <summary>Colours the border that the container is the inside of.</summary>
    public static IContainer BorderColor(this IContainer container, string color)
    {
        if (((Container)container).Owner is not BorderElement border)
            throw new InvalidOperationException("BorderColor follows Border, BorderTop or BorderBottom.");
        border.Color = SKColor.Parse(color);
        return container;
    }

    public static IContainer Background(this IContainer container, string color) => Wrap(container, new BackgroundElement(SKColor.Parse(color)));

    public static IContainer AlignCenter(this IContainer container) => Wrap(container, new AlignElement(0.5f, null));

    public static IContainer AlignRight(this IContainer container) => Wrap(container, new AlignElement(1, null));

    public static IContainer AlignMiddle(this IContainer container) => Wrap(container, new AlignElement(null, 0.5f));

    public static IContainer AlignBottom(this IContainer container) => Wrap(container, new AlignElement(null, 1));

    /// <summary>Mirrors rows, tables, alignment and side padding, and sets text right to left.</summary>
    public static IContainer ContentFromRightToLeft(this IContainer container) => Wrap(container, new DirectionElement(true));

    public static IContainer ContentFromLeftToRight(this IContainer container) => Wrap(container, new DirectionElement(false));
}
