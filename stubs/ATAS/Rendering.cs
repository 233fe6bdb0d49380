// Stand-in for the ATAS platform SDK (OFT.Rendering), which can't be had here: a render context
// that records what is drawn and can write the frame as an SVG file, with the pens, fonts and
// string formats the indicators pass to it.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using OFT.Rendering.Tools;

namespace OFT.Rendering.Tools
{
    public class RenderPen
    {
        public RenderPen(Color color, float width = 1f) => (Color, Width) = (color, width);

        public Color Color { get; }
        public float Width { get; }
    }

    public class RenderFont
    {
        public RenderFont(string fontFamily, float size) => (FontFamily, Size) = (fontFamily, size);

        public string FontFamily { get; }
        public float Size { get; }
    }

    public class RenderStringFormat
    {
        public StringAlignment Alignment { get; set; }
        public StringAlignment LineAlignment { get; set; }
        public StringFormatFlags FormatFlags { get; set; }
        public StringTrimming Trimming { get; set; }
    }
}

namespace OFT.Rendering.Context
{
    /// <summary>One drawn element. Kind: text, line (Bounds from x1,y1 by x2-x1,y2-y1), fill, rectangle, ellipse.
    /// For text, Bounds is the measured box at the drawn position and Width the font size.</summary>
    public record Drawn(string Kind, Rectangle Bounds, Color Color, float Width = 0, string Text = null);

    public class RenderContext
    {
        /// <summary>Everything drawn, in drawing order.</summary>
        public List<Drawn> Items { get; } = new();

        public IEnumerable<Drawn> Texts => Items.Where(i => i.Kind == "text");

        /// <summary>Estimates the size from the font size and the text length.</summary>
        public Size MeasureString(string text, RenderFont font) =>
            new((int)Math.Ceiling(text.Length * font.Size * 0.6f), (int)Math.Ceiling(font.Size * 1.3f));

        public void DrawString(string text, RenderFont font, Color color, int x, int y) =>
            Items.Add(new Drawn("text", new Rectangle(new Point(x, y), MeasureString(text, font)), color, font.Size, text));

        public void DrawString(string text, RenderFont font, Color color, Rectangle rect, RenderStringFormat format)
        {
            var size = MeasureString(text, font);
            DrawString(text, font, color,
                Align(format.Alignment, rect.Left, rect.Width, size.Width),
                Align(format.LineAlignment, rect.Top, rect.Height, size.Height));
        }

        private static int Align(StringAlignment alignment, int start, int room, int length) => alignment switch
        {
            StringAlignment.Near   => start,
            StringAlignment.Center => start + (room - length) / 2,
            _                      => start + room - length,
        };

        public void DrawLine(RenderPen pen, int x1, int y1, int x2, int y2) =>
            Items.Add(new Drawn("line", new Rectangle(x1, y1, x2 - x1, y2 - y1), pen.Color, pen.Width));

        public void FillRectangle(Color color, Rectangle rect, int radius = 0) => Items.Add(new Drawn("fill", rect, color));

        public void DrawRectangle(RenderPen pen, Rectangle rect, int radius = 0) =>
            Items.Add(new Drawn("rectangle", rect, pen.Color, pen.Width));

        public void DrawFillRectangle(RenderPen pen, Color color, Rectangle rect)
        {
            FillRectangle(color, rect);
            DrawRectangle(pen, rect);
        }

        public void FillEllipse(Color color, Rectangle rect) => Items.Add(new Drawn("ellipse", rect, color));

        /// <summary>Writes the recorded frame as an SVG file of the given size on a dark chart background.</summary>
        public void WriteSvg(string path, int width, int height)
        {
            var inv = CultureInfo.InvariantCulture;
            string Paint(string attr, Color c) =>
                string.Format(inv, "{0}=\"rgb({1},{2},{3})\" {0}-opacity=\"{4:0.###}\"", attr, c.R, c.G, c.B, c.A / 255f);

            using var w = new StreamWriter(path);
            w.WriteLine($"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{width}\" height=\"{height}\">");
            w.WriteLine($"<rect width=\"{width}\" height=\"{height}\" fill=\"rgb(16,18,24)\"/>");
            foreach (var (kind, b, c, size, text) in Items)
            {
                w.WriteLine(kind switch
                {
                    "text"      => string.Format(inv, "<text x=\"{0}\" y=\"{1}\" font-family=\"monospace\" font-size=\"{2}\" {3}>{4}</text>",
                                       b.X, b.Y + b.Height * 0.8f, size, Paint("fill", c), WebUtility.HtmlEncode(text)),
                    "line"      => string.Format(inv, "<line x1=\"{0}\" y1=\"{1}\" x2=\"{2}\" y2=\"{3}\" stroke-width=\"{4}\" {5}/>",
                                       b.X, b.Y, b.Right, b.Bottom, size, Paint("stroke", c)),
                    "ellipse"   => string.Format(inv, "<ellipse cx=\"{0}\" cy=\"{1}\" rx=\"{2}\" ry=\"{3}\" {4}/>",
                                       b.X + b.Width / 2f, b.Y + b.Height / 2f, b.Width / 2f, b.Height / 2f, Paint("fill", c)),
                    "rectangle" => $"<rect x=\"{b.X}\" y=\"{b.Y}\" width=\"{b.Width}\" height=\"{b.Height}\" fill=\"none\" stroke-width=\"{size.ToString(inv)}\" {Paint("stroke", c)}/>",
                    _           => $"<rect x=\"{b.X}\" y=\"{b.Y}\" width=\"{b.Width}\" height=\"{b.Height}\" {Paint("fill", c)}/>",
                });
            }
            w.WriteLine("</svg>");
        }
    }
}
