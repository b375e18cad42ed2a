// Stand-in for QuestPDF, written from the calls in Billing.Infrastructure.Documents; drawing is handed on to SkiaSharp.
// The plain types: settings, units, colours, page sizes, text styles and fonts.
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF
{
    public static class Settings
    {
        /// <summary>False: a family no font answers to falls back to the system's default font.</summary>
        public static bool ThrowOnMissingFontFamilies { get; set; } = true;
    }
}

namespace QuestPDF.Infrastructure
{
    public interface IContainer;

    public interface IDocumentContainer
    {
        void Page(Action<Fluent.PageDescriptor> handler);
    }

    /// <summary>
    /// This stub has only two units, while QuestPDF's Unit enum also offers others such as
    /// centimetres and inches.
    /// </summary>
    public enum Unit { Point, Millimetre }

    /// <summary>
    /// This stub has only PNG, while QuestPDF's image format enum also offers JPEG and WebP.
    /// </summary>
    public enum ImageFormat { Png }

    public sealed class ImageGenerationSettings
    {
        /// <summary>
        /// Without an initializer the resolution starts at 0 in this stub, while QuestPDF gives it
        /// a nonzero default.
        /// </summary>
        public int RasterDpi { get; set; }
        public ImageFormat ImageFormat { get; set; }
    }

    public readonly record struct Color(uint Argb)
    {
        internal SKColor Sk => new(Argb);
    }

    /// <summary>Unset fields are taken from the style beneath (the page's, then the text's default).</summary>
    public sealed record TextStyle
    {
        internal string[]? Families;
        internal float? Size;
        internal int? Weight;
        internal Color? Color;

        public TextStyle FontFamily(params string[] families) => this with { Families = families };
        public TextStyle FontSize(float size) => this with { Size = size };
        public TextStyle FontColor(Color color) => this with { Color = color };

        internal TextStyle Over(TextStyle? under) => under is null ? this : new()
        {
            Families = Families ?? under.Families, Size = Size ?? under.Size,
            Weight = Weight ?? under.Weight, Color = Color ?? under.Color,
        };
    }

    internal static class Units
    {
        public static float Points(this Unit unit, float value) => unit == Unit.Millimetre ? value * 72f / 25.4f : value;
    }
}

namespace QuestPDF.Helpers
{
    public sealed record PageSize(float Width, float Height);

    /// <summary>
    /// This stub has only A4 and A5, while QuestPDF's PageSizes lists many more standard sizes.
    /// </summary>
    public static class PageSizes
    {
        public static PageSize A4 { get; } = new(Unit.Millimetre.Points(210), Unit.Millimetre.Points(297));
        public static PageSize A5 { get; } = new(Unit.Millimetre.Points(148), Unit.Millimetre.Points(210));
    }

    public static class Colors
    {
        public static Color Black { get; } = new(0xFF000000);

        public static class Blue
        {
            public static Color Darken3 { get; } = new(0xFF1565C0);
            public static Color Lighten5 { get; } = new(0xFFE3F2FD);
        }

        public static class Grey
        {
            public static Color Darken1 { get; } = new(0xFF757575);
            public static Color Lighten1 { get; } = new(0xFFBDBDBD);
            public static Color Lighten2 { get; } = new(0xFFE0E0E0);
            public static Color Lighten3 { get; } = new(0xFFEEEEEE);
            public static Color Lighten4 { get; } = new(0xFFF5F5F5);
        }

        public static class Red
        {
            public static Color Medium { get; } = new(0xFFF44336);
        }
    }
}

namespace QuestPDF.Drawing
{
    public static class FontManager
    {
        private static readonly List<SKTypeface> Registered = [];
        private static readonly Dictionary<string, SKFont> Cache = [];

        public static void RegisterFontFromStream(Stream stream)
        {
            var typeface = SKTypeface.FromStream(stream);
            lock (Cache) { if (typeface != null) Registered.Add(typeface); Cache.Clear(); }
        }

        /// <summary>The first family that a registered or installed font answers to, at the nearest weight.</summary>
        internal static SKFont Font(TextStyle style)
        {
            int weight = style.Weight ?? 400;
            var families = style.Families ?? [];
            var key = string.Join(",", families) + "|" + weight + "|" + style.Size;
            lock (Cache)
            {
                if (Cache.TryGetValue(key, out var cached)) return cached;
                var skStyle = new SKFontStyle(weight, (int)SKFontStyleWidth.Normal, SKFontStyleSlant.Upright);
                SKTypeface? typeface = null;
                foreach (var family in families)
                {
                    typeface = Registered.Where(t => t.FamilyName == family).OrderBy(t => Math.Abs(t.FontWeight - weight)).FirstOrDefault()
                        ?? SKFontManager.Default.MatchFamily(family, skStyle);
                    if (typeface != null) break;
                }
                if (typeface == null && families.Length > 0 && Settings.ThrowOnMissingFontFamilies)
                    throw new ArgumentException("No font found for: " + string.Join(", ", families));
                typeface ??= SKFontManager.Default.MatchFamily(null, skStyle) ?? SKTypeface.Default;
                return Cache[key] = new SKFont(typeface, style.Size ?? 12) { Embolden = weight > typeface.FontWeight + 150, Subpixel = true, Hinting = SKFontHinting.None };
            }
        }

        /// <summary>The font to draw one character with: the style's own, or one the system says holds the glyph.</summary>
        internal static SKFont For(SKFont font, int codepoint)
        {
            if (font.Typeface.ContainsGlyph(codepoint)) return font;
            var key = font.Typeface.FamilyName + "|" + font.Typeface.FontWeight + "|" + font.Size + "|" + codepoint;
            lock (Cache)
            {
                if (Cache.TryGetValue(key, out var cached)) return cached;
                var typeface = SKFontManager.Default.MatchCharacter(null, font.Typeface.FontStyle, null, codepoint);
                return Cache[key] = typeface == null ? font : new SKFont(typeface, font.Size) { Embolden = font.Embolden, Subpixel = true, Hinting = SKFontHinting.None };
            }
        }
    }
}
