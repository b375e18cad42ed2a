// Stand-in for QuestPDF, written from the calls in Billing.Infrastructure.Documents; drawing is handed on to SkiaSharp.
// The fluent surface the layouts call, and the document that pages the layout and draws it to PDF or PNG.
using QuestPDF.Elements;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Fluent;

public sealed class Document : IDocumentContainer
{
    private readonly List<PageDescriptor> pages = [];

    public static Document Create(Action<IDocumentContainer> handler)
    {
        var document = new Document();
        handler(document);
        return document;
    }

    void IDocumentContainer.Page(Action<PageDescriptor> handler)
    {
        var page = new PageDescriptor();
        handler(page);
        pages.Add(page);
    }

    public byte[] GeneratePdf()
    {
        using var stream = new MemoryStream();
        using (var pdf = SKDocument.CreatePdf(stream))
        {
            foreach (var sheet in Sheets())
            {
                sheet.Draw(pdf.BeginPage(sheet.W, sheet.H));
                pdf.EndPage();
            }
            pdf.Close();
        }
        return stream.ToArray();
    }

    public IEnumerable<byte[]> GenerateImages(ImageGenerationSettings settings)
    {
        var scale = settings.RasterDpi / 72f;
        var images = new List<byte[]>();
        foreach (var sheet in Sheets())
        {
            using var surface = SKSurface.Create(new SKImageInfo((int)Math.Round(sheet.W * scale), (int)Math.Round(sheet.H * scale)));
            surface.Canvas.Clear(SKColors.White);
            surface.Canvas.Scale(scale);
            sheet.Draw(surface.Canvas);
            using var image = surface.Snapshot();
            using var data = image.Encode(SKEncodedImageFormat.Png, 100);
            images.Add(data.ToArray());
        }
        return images;
    }

    /// <summary>Lays the pieces of each page's content down sheet after sheet, breaking where the next one no longer fits.</summary>
    private List<(float W, float H, Action<SKCanvas> Draw)> Sheets()
    {
        var laid = new List<(PageDescriptor Page, List<(Piece Piece, float Y)> Pieces, float H)>();
        foreach (var page in pages)
        {
            Text.PageStyle = page.Style;
            Text.PageNumber = Text.TotalPages = 1;
            var (w, head, foot) = Bands(page);
            var room = page.Continuous ? float.MaxValue : page.H - page.T - page.B - head - foot;
            var sheets = new List<List<(Piece, float)>> { new() };
            float y = 0;
            foreach (var piece in page.Body.Split(w))
            {
                var sheet = sheets[^1];
                var gap = sheet.Count > 0 ? piece.Gap : 0;
                // Only whole pieces move to a new sheet. A piece taller than the room on an empty
                // sheet is still placed there and runs past the bottom, whereas QuestPDF can carry
                // a paragraph or other content over to the next page and throws a layout exception
                // for content that fits on no page.
                if (sheet.Count > 0 && y + gap + piece.H > room)
                {
                    sheets.Add(sheet = []);
                    y = gap = 0;
                    if (piece.Header is { } header) { sheet.Add((header, 0)); y = header.H; }
                }
                sheet.Add((piece, y + gap));
                y += gap + piece.H;
            }
            foreach (var sheet in sheets)
                laid.Add((page, sheet, page.Continuous ? page.T + head + y + foot + page.B : page.H));
        }
        return laid.Select((s, i) => (s.Page.W, s.H, (Action<SKCanvas>)(c =>
        {
            Text.PageStyle = s.Page.Style;
            Text.PageNumber = i + 1;
            Text.TotalPages = laid.Count;
            var (w, head, foot) = Bands(s.Page);
            s.Page.Head.Draw(c, s.Page.L, s.Page.T, w, head);
            foreach (var (piece, y) in s.Pieces) piece.Draw(c, s.Page.L, s.Page.T + head + y);
            s.Page.Foot.Draw(c, s.Page.L, s.H - s.Page.B - foot, w, foot);
        }))).ToList();
    }

    private static (float W, float Head, float Foot) Bands(PageDescriptor page)
    {
        var w = page.W - page.L - page.R;
        return (w, page.Head.Size(w).Height, page.Foot.Size(w).Height);
    }
}

public sealed class PageDescriptor
{
    /// <summary>
    /// A page whose Size or ContinuousSize is never called stays 0 wide and 0 tall in this stub,
    /// whereas QuestPDF gives a page the A4 size by default.
    /// </summary>
    internal float W, H, L, T, R, B;
    internal bool Continuous;
    internal TextStyle Style = new();
    internal readonly Slot Head = new(), Body = new(), Foot = new();

    public void Size(PageSize size) => (W, H) = (size.Width, size.Height);

    /// <summary>A page as wide as given and exactly as tall as its content.</summary>
    public void ContinuousSize(float width, Unit unit = Unit.Point) => (W, Continuous) = (unit.Points(width), true);

    public void Margin(float value, Unit unit = Unit.Point)
    {
        MarginHorizontal(value, unit);
        MarginVertical(value, unit);
    }

    public void MarginHorizontal(float value, Unit unit = Unit.Point) => L = R = unit.Points(value);
    public void MarginVertical(float value, Unit unit = Unit.Point) => T = B = unit.Points(value);
    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => Style = handler(Style);
    public IContainer Header() => Head;
    public IContainer Content() => Body;
    public IContainer Footer() => Foot;
}

public sealed class ColumnDescriptor
{
    internal readonly Column Column = new();
    public void Spacing(float value) => Column.Spacing = value;

    public IContainer Item()
    {
        var slot = new Slot();
        Column.Items.Add(slot);
        return slot;
    }
}

public sealed class RowDescriptor
{
    internal readonly Row Row = new();
    public IContainer ConstantItem(float size) => Add('c', size);
    public IContainer RelativeItem(float size = 1) => Add('r', size);
    public IContainer AutoItem() => Add('a', 0);

    private Slot Add(char kind, float size)
    {
        var slot = new Slot();
        Row.Items.Add((kind, size, slot));
        return slot;
    }
}

public sealed class TableDescriptor
{
    internal readonly Table Table = new();
    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(new(Table));
    public void Header(Action<TableCellDescriptor> handler) => handler(new(Table.Header));
    public IContainer Cell() => new TableCellDescriptor(Table.Cells).Cell();
}

public sealed class TableColumnsDefinitionDescriptor
{
    private readonly Table table;
    internal TableColumnsDefinitionDescriptor(Table table) => this.table = table;
    public void ConstantColumn(float width) => table.Columns.Add((false, width));
    public void RelativeColumn(float width = 1) => table.Columns.Add((true, width));
}

public sealed class TableCellDescriptor
{
    private readonly List<Slot> cells;
    internal TableCellDescriptor(List<Slot> cells) => this.cells = cells;

    public IContainer Cell()
    {
        var slot = new Slot();
        cells.Add(slot);
        return slot;
    }
}

public sealed class TextDescriptor
{
    internal readonly Text Text = new();
    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => Text.Style = handler(Text.Style);
    public TextSpanDescriptor Span(string? text) => Add(new() { Text = text });
    public TextSpanDescriptor CurrentPageNumber() => Add(new() { Late = () => Text.PageNumber.ToString() });
    public TextSpanDescriptor TotalPages() => Add(new() { Late = () => Text.TotalPages.ToString() });

    private TextSpanDescriptor Add(Span span)
    {
        Text.Spans.Add(span);
        return new(span);
    }
}

public sealed class TextSpanDescriptor
{
    private readonly Span span;
    internal TextSpanDescriptor(Span span) => this.span = span;
    public TextSpanDescriptor FontSize(float size) => With(span.Style.FontSize(size));
    public TextSpanDescriptor FontColor(Color color) => With(span.Style.FontColor(color));
    public TextSpanDescriptor Bold() => With(span.Style with { Weight = 700 });
    public TextSpanDescriptor SemiBold() => With(span.Style with { Weight = 600 });

    private TextSpanDescriptor With(TextStyle style)
    {
        span.Style = style;
        return this;
    }
}

public sealed class ImageDescriptor
{
    /// <summary>The image is scaled to fit its box with its proportions kept (the only way it is drawn here).</summary>
    public ImageDescriptor FitArea() => this;
}

public sealed class LineDescriptor
{
    private readonly Line line;
    internal LineDescriptor(Line line) => this.line = line;
    public void LineColor(Color color) => line.Color = color;
}

public static class ContainerExtensions
{
    /// <summary>
    /// A second element put into the same container silently replaces the first in this stub,
    /// whereas QuestPDF throws when a single-child container is given another child.
    /// </summary>
    private static T Put<T>(IContainer container, T element) where T : El
    {
        ((Slot)container).Child = element;
        return element;
    }

    private static IContainer Wrap(IContainer container, Wrap element) => Put(container, element).In;

    public static void Element(this IContainer container, Action<IContainer> handler) => handler(container);
    public static IContainer Padding(this IContainer c, float value) => Wrap(c, new Padding(value, value, value, value));
    public static IContainer PaddingVertical(this IContainer c, float value) => Wrap(c, new Padding(0, value, 0, value));
    public static IContainer PaddingHorizontal(this IContainer c, float value) => Wrap(c, new Padding(value, 0, value, 0));
    public static IContainer PaddingLeft(this IContainer c, float value) => Wrap(c, new Padding(value, 0, 0, 0));
    public static IContainer PaddingRight(this IContainer c, float value) => Wrap(c, new Padding(0, 0, value, 0));
    public static IContainer PaddingTop(this IContainer c, float value) => Wrap(c, new Padding(0, value, 0, 0));
    public static IContainer Background(this IContainer c, Color color) => Wrap(c, new Background(color));
    public static IContainer Border(this IContainer c, float value) => Wrap(c, new Border(value, value, value, value));
    public static IContainer BorderBottom(this IContainer c, float value) => Wrap(c, new Border(0, 0, 0, value));
    public static IContainer AlignRight(this IContainer c) => Wrap(c, new Align(1));
    public static IContainer AlignCenter(this IContainer c) => Wrap(c, new Align(0.5f));
    public static IContainer Height(this IContainer c, float value) => Wrap(c, new Height(value));

    /// <summary>Colours the border this container was made by.</summary>
    public static IContainer BorderColor(this IContainer c, Color color)
    {
        if (((Slot)c).Owner is Border border) border.Color = color;
        return c;
    }

    public static void Column(this IContainer c, Action<ColumnDescriptor> handler)
    {
        var d = new ColumnDescriptor();
        handler(d);
        Put(c, d.Column);
    }

    public static void Row(this IContainer c, Action<RowDescriptor> handler)
    {
        var d = new RowDescriptor();
        handler(d);
        Put(c, d.Row);
    }

    public static void Table(this IContainer c, Action<TableDescriptor> handler)
    {
        var d = new TableDescriptor();
        handler(d);
        Put(c, d.Table);
    }

    public static void Text(this IContainer c, Action<TextDescriptor> handler)
    {
        var d = new TextDescriptor();
        handler(d);
        Put(c, d.Text);
    }

    public static TextSpanDescriptor Text(this IContainer c, string? text)
    {
        var d = new TextDescriptor();
        Put(c, d.Text);
        return d.Span(text);
    }

    public static ImageDescriptor Image(this IContainer c, byte[] data)
    {
        Put(c, new Picture(data));
        return new();
    }

    public static LineDescriptor LineHorizontal(this IContainer c, float size, Unit unit = Unit.Point) => new(Put(c, new Line(unit.Points(size))));
}
