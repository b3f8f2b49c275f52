// A small stand-in for the QuestPDF layout library, which the package registry does not serve.
// It holds only the members the Madrasati services call, written from those callers: the
// document is laid out by the elements in Elements.cs and Text.cs and drawn through SkiaSharp.
// This file: settings, page sizes, colours, text styles and font registration.
using QuestPDF.Elements;
using QuestPDF.Infrastructure;

namespace QuestPDF
{
    public static class Settings
    {
        public static LicenseType? License { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    public enum LicenseType { Community }

    /// <summary>A slot that takes exactly one element.</summary>
    public interface IContainer { }

    public interface IDocumentContainer { }

    /// <summary>An immutable set of text properties; unset ones come from the page default.</summary>
    public sealed record TextStyle
    {
        internal static readonly TextStyle Empty = new();
        internal float? Size { get; init; }
        internal string? Family { get; init; }
        internal string? Color { get; init; }
        internal int? Weight { get; init; }
        internal float? LineHeight { get; init; }

        internal TextStyle Over(TextStyle fallback) => new()
        {
            Size = Size ?? fallback.Size,
            Family = Family ?? fallback.Family,
            Color = Color ?? fallback.Color,
            Weight = Weight ?? fallback.Weight,
            LineHeight = LineHeight ?? fallback.LineHeight,
        };
    }

    /// <summary>A page size in points.</summary>
    public sealed class PageSize(float width, float height)
    {
        public float Width { get; } = width;
        public float Height { get; } = height;
    }
}

namespace QuestPDF.Helpers
{
    public static class PageSizes
    {
        private const float PointsPerMillimetre = 72 / 25.4f;
        public static PageSize A4 { get; } = new(210 * PointsPerMillimetre, 297 * PointsPerMillimetre);
        public static PageSize A5 { get; } = new(148 * PointsPerMillimetre, 210 * PointsPerMillimetre);

        public static PageSize Landscape(this PageSize size) => new(size.Height, size.Width);
    }

    public static class Colors
    {
        public static class Grey
        {
            public const string Darken1 = "#757575";
        }
    }
}

namespace QuestPDF.Drawing
{
    public static class FontManager
    {
        /// <summary>Registers the font in the stream under the family name it declares.</summary>
        public static void RegisterFont(Stream stream) => Fonts.Register(stream);
    }
}
