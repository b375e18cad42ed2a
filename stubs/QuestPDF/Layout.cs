// Stand-in for QuestPDF, written from the calls in Billing.Infrastructure.Documents; drawing is handed on to SkiaSharp.
// The layout: each element tells its size for a width and draws itself in a box; column, table and padding
// also split into pieces stacked down a page, so a page breaks between column items and table rows.
using System.Text;
using QuestPDF.Drawing;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Elements;

/// <summary>A part of a page that is not split; Gap is left above it unless it starts a page, Header is drawn above it when it does.</summary>
internal sealed record Piece(float Gap, float H, Action<SKCanvas, float, float> Draw, Piece? Header = null);

internal abstract class El
{
    public abstract SKSize Size(float w);
    public abstract void Draw(SKCanvas c, float x, float y, float w, float h);

    public virtual List<Piece> Split(float w)
    {
        var h = Size(w).Height;
        return [new(0, h, (c, x, y) => Draw(c, x, y, w, h))];
    }
}

/// <summary>The container handed to the caller: it holds what the caller puts in it.</summary>
internal sealed class Slot : El, IContainer
{
    public El? Child, Owner;
    public override SKSize Size(float w) => Child?.Size(w) ?? SKSize.Empty;
    public override void Draw(SKCanvas c, float x, float y, float w, float h) => Child?.Draw(c, x, y, w, h);
    public override List<Piece> Split(float w) => Child?.Split(w) ?? [];
}

/// <summary>
/// Wrappers other than Padding keep El.Split, so anything inside a background, border, alignment or
/// fixed height stays one piece that no page break divides, unlike QuestPDF, where such content may
/// continue on the next page.
/// </summary>
internal abstract class Wrap : El
{
    public readonly Slot In;
    protected Wrap() => In = new() { Owner = this };
    public override SKSize Size(float w) => In.Size(w);
}

internal sealed class Padding(float l, float t, float r, float b) : Wrap
{
    public override SKSize Size(float w)
    {
        var s = In.Size(w - l - r);
        return new(s.Width + l + r, s.Height + t + b);
    }

    public override void Draw(SKCanvas c, float x, float y, float w, float h) => In.Draw(c, x + l, y + t, w - l - r, h - t - b);

    public override List<Piece> Split(float w)
    {
        var ps = In.Split(w - l - r).Select(Shift).ToList();
        if (ps.Count == 0) return base.Split(w);
        var first = ps[0];
        ps[0] = first with { H = first.H + t, Draw = (c, x, y) => first.Draw(c, x, y + t) };
        ps[^1] = ps[^1] with { H = ps[^1].H + b };
        return ps;
    }

    private Piece Shift(Piece p) => p with { Draw = (c, x, y) => p.Draw(c, x + l, y), Header = p.Header is null ? null : Shift(p.Header) };
}

internal sealed class Background(Color color) : Wrap
{
    public override void Draw(SKCanvas c, float x, float y, float w, float h)
    {
        using var paint = new SKPaint { Color = color.Sk };
        c.DrawRect(x, y, w, h, paint);
        In.Draw(c, x, y, w, h);
    }
}

internal sealed class Border(float l, float t, float r, float b) : Wrap
{
    public Color Color = Helpers.Colors.Black;

    public override void Draw(SKCanvas c, float x, float y, float w, float h)
    {
        In.Draw(c, x, y, w, h);
        using var paint = new SKPaint { Color = Color.Sk };
        c.DrawRect(x, y, l, h, paint);
        c.DrawRect(x, y, w, t, paint);
        c.DrawRect(x + w - r, y, r, h, paint);
        c.DrawRect(x, y + h - b, w, b, paint);
    }
}

/// <summary>Places its content, at the content's own width, at a fraction of the free width (1 right, 0.5 centre).</summary>
internal sealed class Align(float at) : Wrap
{
    public override void Draw(SKCanvas c, float x, float y, float w, float h)
    {
        var width = Math.Min(w, In.Size(w).Width);
        In.Draw(c, x + (w - width) * at, y, width, h);
    }
}

internal sealed class Height(float height) : Wrap
{
    public override SKSize Size(float w) => new(In.Size(w).Width, height);
    public override void Draw(SKCanvas c, float x, float y, float w, float h) => In.Draw(c, x, y, w, h);
}

internal sealed class Line(float thickness) : El
{
    public Color Color = Helpers.Colors.Black;
    public override SKSize Size(float w) => new(w, thickness);

    public override void Draw(SKCanvas c, float x, float y, float w, float h)
    {
        using var paint = new SKPaint { Color = Color.Sk };
        c.DrawRect(x, y, w, thickness, paint);
    }
}

/// <summary>An image scaled to fit its box, keeping its proportions.</summary>
internal sealed class Picture(byte[] data) : El
{
    /// <summary>
    /// Data that SkiaSharp cannot decode gives a null image, which this stub lays out with no
    /// height and draws as nothing, whereas QuestPDF throws on image data it cannot load.
    /// </summary>
    private readonly SKImage? image = SKImage.FromEncodedData(data);
    public override SKSize Size(float w) => image == null ? new(w, 0) : new(w, w * image.Height / image.Width);

    public override void Draw(SKCanvas c, float x, float y, float w, float h)
    {
        if (image == null) return;
        var scale = Math.Min(w / image.Width, h / image.Height);
        c.DrawImage(image, SKRect.Create(x, y, image.Width * scale, image.Height * scale), new SKSamplingOptions(SKCubicResampler.Mitchell));
    }
}

/// <summary>Something whose size and drawing come from its pieces stacked one under another.</summary>
internal abstract class Stack : El
{
    protected virtual float Width(float w) => w;

    public override SKSize Size(float w)
    {
        var ps = Split(w);
        return new(Width(w), ps.Sum(p => p.H) + ps.Skip(1).Sum(p => p.Gap));
    }

    public override void Draw(SKCanvas c, float x, float y, float w, float h)
    {
        var ps = Split(w);
        for (int i = 0; i < ps.Count; i++)
        {
            if (i > 0) y += ps[i].Gap;
            ps[i].Draw(c, x, y);
            y += ps[i].H;
        }
    }
}

internal sealed class Column : Stack
{
    public readonly List<Slot> Items = [];
    public float Spacing;

    protected override float Width(float w) => Items.Select(i => i.Size(w).Width).DefaultIfEmpty().Max();

    public override List<Piece> Split(float w)
    {
        var all = new List<Piece>();
        foreach (var item in Items)
        {
            var ps = item.Split(w);
            if (ps.Count > 0 && all.Count > 0) ps[0] = ps[0] with { Gap = ps[0].Gap + Spacing };
            all.AddRange(ps);
        }
        return all;
    }
}

internal sealed class Table : Stack
{
    public readonly List<(bool Relative, float Size)> Columns = [];
    public readonly List<Slot> Header = [], Cells = [];

    public override List<Piece> Split(float w)
    {
        var free = Math.Max(0, w - Columns.Where(c => !c.Relative).Sum(c => c.Size));
        var shares = Columns.Where(c => c.Relative).Sum(c => c.Size);
        var widths = Columns.Select(c => c.Relative ? free * c.Size / shares : c.Size).ToArray();
        var header = Header.Count > 0 ? Row(Header, widths, null) : null;
        var ps = header is null ? new List<Piece>() : [header];
        for (int i = 0; i < Cells.Count; i += widths.Length)
            ps.Add(Row(Cells.Skip(i).Take(widths.Length).ToList(), widths, header));
        return ps;
    }

    private static Piece Row(List<Slot> cells, float[] widths, Piece? header)
    {
        var h = cells.Select((s, i) => s.Size(widths[i]).Height).Max();
        return new(0, h, (c, x, y) =>
        {
            for (int i = 0; i < cells.Count; x += widths[i], i++) cells[i].Draw(c, x, y, widths[i], h);
        }, header);
    }
}

/// <summary>Items side by side: constant ones at their width, auto ones at their content's, relative ones share the rest.</summary>
internal sealed class Row : El
{
    public readonly List<(char Kind, float Size, Slot Slot)> Items = [];

    private float[] Widths(float w)
    {
        var widths = Items.Select(i => i.Kind == 'c' ? i.Size : i.Kind == 'a' ? i.Slot.Size(w).Width : 0).ToArray();
        var free = Math.Max(0, w - widths.Sum());
        var shares = Items.Where(i => i.Kind == 'r').Sum(i => i.Size);
        for (int i = 0; i < widths.Length; i++)
            if (Items[i].Kind == 'r') widths[i] = free * Items[i].Size / shares;
        return widths;
    }

    public override SKSize Size(float w)
    {
        var widths = Widths(w);
        var h = Items.Select((i, n) => i.Slot.Size(widths[n]).Height).DefaultIfEmpty().Max();
        return new(Items.Any(i => i.Kind == 'r') ? w : widths.Sum(), h);
    }

    public override void Draw(SKCanvas c, float x, float y, float w, float h)
    {
        var widths = Widths(w);
        for (int i = 0; i < Items.Count; x += widths[i], i++) Items[i].Slot.Draw(c, x, y, widths[i], h);
    }
}

internal sealed class Span
{
    public string? Text;
    public Func<string>? Late;
    public TextStyle Style = new();
}

/// <summary>Spans of text, wrapped at spaces (and line breaks) to the width.</summary>
internal sealed class Text : El
{
    [ThreadStatic] public static TextStyle? PageStyle;
    [ThreadStatic] public static int PageNumber, TotalPages;

    public readonly List<Span> Spans = [];
    public TextStyle Style = new();

    private sealed record Run(string S, SKFont Font, SKColor Color, bool Breaks, float X = 0);

    private sealed class TextLine
    {
        public readonly List<Run> Runs = [];
        public float X, Width, Ascent, Height;
    }

    private List<Run> Runs()
    {
        var runs = new List<Run>();
        foreach (var span in Spans)
        {
            var style = span.Style.Over(Style.Over(PageStyle));
            var font = FontManager.Font(style);
            var color = (style.Color ?? Helpers.Colors.Black).Sk;
            var sb = new StringBuilder();
            SKFont current = font;
            void End(bool breaks)
            {
                if (sb.Length > 0) runs.Add(new(sb.ToString(), current, color, breaks));
                sb.Clear();
            }
            foreach (var rune in (span.Late?.Invoke() ?? span.Text ?? "").EnumerateRunes())
            {
                if (rune.Value == '\n') { End(true); runs.Add(new("\n", font, color, true)); continue; }
                var f = FontManager.For(font, rune.Value);
                if (f != current) { End(false); current = f; }
                sb.Append(rune.ToString());
                if (rune.Value == ' ') End(true);
            }
            End(false);
        }
        if (runs.Count == 0) runs.Add(new("", FontManager.Font((Spans.FirstOrDefault()?.Style ?? new()).Over(Style.Over(PageStyle))), SKColors.Black, false));
        return runs;
    }

    private List<TextLine> Layout(float w)
    {
        var lines = new List<TextLine> { new() };
        var word = new List<Run>();
        void Place()
        {
            if (word.Count == 0) return;
            var line = lines[^1];
            var width = word.Sum(r => r.Font.MeasureText(r.S)) - word[^1].Font.MeasureText(word[^1].S) + word[^1].Font.MeasureText(word[^1].S.TrimEnd());
            if (line.Runs.Count > 0 && line.X + width > w + 0.01f) lines.Add(line = new());
            foreach (var r in word)
            {
                line.Runs.Add(r with { X = line.X });
                if (r.S.TrimEnd().Length > 0) line.Width = line.X + r.Font.MeasureText(r.S.TrimEnd());
                line.X += r.Font.MeasureText(r.S);
                line.Ascent = Math.Max(line.Ascent, -r.Font.Metrics.Ascent);
                line.Height = Math.Max(line.Height, r.Font.Spacing);
            }
            word.Clear();
        }
        foreach (var run in Runs())
        {
            if (run.S == "\n")
            {
                Place();
                var line = lines[^1];
                if (line.Runs.Count == 0) { line.Ascent = -run.Font.Metrics.Ascent; line.Height = run.Font.Spacing; }
                lines.Add(new());
                continue;
            }
            word.Add(run);
            if (run.Breaks) Place();
        }
        Place();
        return lines;
    }

    public override SKSize Size(float w)
    {
        var lines = Layout(w);
        return new(lines.Max(l => l.Width), lines.Sum(l => l.Height));
    }

    public override void Draw(SKCanvas c, float x, float y, float w, float h)
    {
        foreach (var line in Layout(w))
        {
            foreach (var r in line.Runs)
            {
                using var paint = new SKPaint { Color = r.Color, IsAntialias = true };
                c.DrawText(r.S, x + r.X, y + line.Ascent, r.Font, paint);
            }
            y += line.Height;
        }
    }
}
