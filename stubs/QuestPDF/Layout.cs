// Stand-in for the QuestPDF layout library: a small block layout (columns, rows, layers, padding,
// alignment, fixed sizes, text that wraps, images) drawn onto PDF pages with PDFsharp.
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Drawing
{
    internal readonly record struct Size(float Width, float Height);

    internal enum RowItemKind { Relative, Constant, Auto }
    internal enum ImageFit { Width, Height, Area }
    internal enum HorizontalAlign { Left, Center, Right }
    internal enum VerticalAlign { Top, Middle, Bottom }

    internal static class Units
    {
        /// <summary>
        /// Only inch, centimetre and millimetre are converted. Any other unit passes through
        /// unchanged as points, whereas QuestPDF also converts metres, feet and mils.
        /// </summary>
        public static float ToPoints(float value, Unit unit) => unit switch
        {
            Unit.Inch => value * 72f,
            Unit.Centimetre => value * 72f / 2.54f,
            Unit.Millimetre => value * 72f / 25.4f,
            _ => value,
        };
    }

    internal abstract class Node
    {
        public abstract Size Measure(Canvas canvas, float width, float height);
        public abstract void Draw(Canvas canvas, float x, float y, float width, float height);
        public virtual bool Extends => false;
    }

    internal sealed class Container : Node, IContainer
    {
        public Node? Child;
        public WrapperNode? Owner;

        public override Size Measure(Canvas canvas, float width, float height) => Child?.Measure(canvas, width, height) ?? new Size(0, 0);
        public override void Draw(Canvas canvas, float x, float y, float width, float height) => Child?.Draw(canvas, x, y, width, height);
        public override bool Extends => Child?.Extends ?? false;
    }

    internal sealed class EmptyNode : Node
    {
        public override Size Measure(Canvas canvas, float width, float height) => new(0, 0);
        public override void Draw(Canvas canvas, float x, float y, float width, float height) { }
    }

    internal abstract class WrapperNode : Node
    {
        public readonly Container Inner;

        protected WrapperNode() => Inner = new Container { Owner = this };

        public override Size Measure(Canvas canvas, float width, float height) => Inner.Measure(canvas, width, height);
        public override void Draw(Canvas canvas, float x, float y, float width, float height) => Inner.Draw(canvas, x, y, width, height);
        public override bool Extends => Inner.Extends;
    }

    internal sealed class DecorationNode : WrapperNode
    {
        public float BorderLeft, BorderTop, BorderRight, BorderBottom;
        public string? BorderColor;
        public string? Background;

        public override void Draw(Canvas canvas, float x, float y, float width, float height)
        {
            if (Background != null)
            {
                canvas.Graphics.DrawRectangle(new XSolidBrush(Canvas.Color(Background)), x, y, width, height);
            }
            Inner.Draw(canvas, x, y, width, height);
            var color = Canvas.Color(BorderColor ?? Colors.Black);
            void Line(float w, float x1, float y1, float x2, float y2)
            {
                if (w > 0)
                {
                    canvas.Graphics.DrawLine(new XPen(color, w), x1, y1, x2, y2);
                }
            }
            Line(BorderTop, x, y, x + width, y);
            Line(BorderBottom, x, y + height, x + width, y + height);
            Line(BorderLeft, x, y, x, y + height);
            Line(BorderRight, x + width, y, x + width, y + height);
        }
    }

    internal sealed class PaddingNode(float left, float top, float right, float bottom) : WrapperNode
    {
        public override Size Measure(Canvas canvas, float width, float height)
        {
            var inner = Inner.Measure(canvas, Math.Max(0, width - left - right), Math.Max(0, height - top - bottom));
            return new Size(inner.Width + left + right, inner.Height + top + bottom);
        }

        public override void Draw(Canvas canvas, float x, float y, float width, float height) =>
            Inner.Draw(canvas, x + left, y + top, Math.Max(0, width - left - right), Math.Max(0, height - top - bottom));
    }

    internal sealed class AlignNode(HorizontalAlign? horizontal, VerticalAlign? vertical) : WrapperNode
    {
        public override void Draw(Canvas canvas, float x, float y, float width, float height)
        {
            var natural = Inner.Measure(canvas, width, height);
            float w = width, h = height;
            if (horizontal != null)
            {
                w = Math.Min(natural.Width, width);
                x += horizontal switch { HorizontalAlign.Center => (width - w) / 2, HorizontalAlign.Right => width - w, _ => 0 };
            }
            if (vertical != null)
            {
                h = Math.Min(natural.Height, height);
                y += vertical switch { VerticalAlign.Middle => (height - h) / 2, VerticalAlign.Bottom => height - h, _ => 0 };
            }
            Inner.Draw(canvas, x, y, w, h);
        }
    }

    internal sealed class SizeNode : WrapperNode
    {
        public float? Width, Height, MaxHeight;
        public bool Extend;

        public override bool Extends => Extend || Inner.Extends;

        public override Size Measure(Canvas canvas, float width, float height)
        {
            var (w, h) = Box(width, height);
            var inner = Inner.Measure(canvas, w, h);
            return new Size(
                Width ?? (Extend ? width : inner.Width),
                Height ?? Math.Min(inner.Height, MaxHeight ?? float.PositiveInfinity));
        }

        public override void Draw(Canvas canvas, float x, float y, float width, float height)
        {
            var (w, h) = Box(width, height);
            Inner.Draw(canvas, x, y, w, h);
        }

        private (float, float) Box(float width, float height) =>
            (Width ?? width, Height ?? Math.Min(height, MaxHeight ?? float.PositiveInfinity));
    }

    internal sealed class ColumnNode(List<Container> items) : Node
    {
        public override bool Extends => items.Any(item => item.Extends);

        public override Size Measure(Canvas canvas, float width, float height)
        {
            float used = 0, widest = 0;
            foreach (var item in items)
            {
                var size = item.Measure(canvas, width, float.PositiveInfinity);
                used += size.Height;
                widest = Math.Max(widest, size.Width);
            }
            return new Size(widest, used);
        }

        public override void Draw(Canvas canvas, float x, float y, float width, float height)
        {
            var heights = items.Select(item => item.Measure(canvas, width, float.PositiveInfinity).Height).ToList();
            var extending = items.Count(item => item.Extends);
            var spare = float.IsInfinity(height) ? 0 : Math.Max(0, height - heights.Sum());
            for (var i = 0; i < items.Count; i++)
            {
                var h = heights[i] + (items[i].Extends && extending > 0 ? spare / extending : 0);
                items[i].Draw(canvas, x, y, width, h);
                y += h;
            }
        }
    }

    internal sealed class RowNode(List<(RowItemKind Kind, float Size, Container Content)> items) : Node
    {
        private List<float> Widths(Canvas canvas, float width, float height)
        {
            var widths = items.Select(item => item.Kind switch
            {
                RowItemKind.Constant => item.Size,
                RowItemKind.Auto => item.Content.Measure(canvas, width, height).Width,
                _ => 0f,
            }).ToList();
            var relative = items.Where(item => item.Kind == RowItemKind.Relative).Sum(item => item.Size);
            var spare = Math.Max(0, width - widths.Sum());
            for (var i = 0; i < items.Count; i++)
            {
                if (items[i].Kind == RowItemKind.Relative && relative > 0)
                {
                    widths[i] = spare * items[i].Size / relative;
                }
            }
            return widths;
        }

        public override Size Measure(Canvas canvas, float width, float height)
        {
            var widths = Widths(canvas, width, height);
            var tallest = items.Select((item, i) => item.Content.Measure(canvas, widths[i], height).Height).DefaultIfEmpty(0).Max();
            return new Size(items.Any(item => item.Kind == RowItemKind.Relative) ? width : widths.Sum(), tallest);
        }

        public override void Draw(Canvas canvas, float x, float y, float width, float height)
        {
            var widths = Widths(canvas, width, height);
            for (var i = 0; i < items.Count; i++)
            {
                items[i].Content.Draw(canvas, x, y, widths[i], height);
                x += widths[i];
            }
        }
    }

    internal sealed class LayersNode(Container primary, List<Container> others) : Node
    {
        public override Size Measure(Canvas canvas, float width, float height) => primary.Measure(canvas, width, height);

        /// <summary>
        /// Layers are drawn with the primary first and every other layer on top of it. QuestPDF
        /// instead draws layers in the order they were declared, so a layer declared before the
        /// primary lies beneath it there, but above it in this stub.
        /// </summary>
        public override void Draw(Canvas canvas, float x, float y, float width, float height)
        {
            primary.Draw(canvas, x, y, width, height);
            foreach (var layer in others)
            {
                layer.Draw(canvas, x, y, width, height);
            }
        }
    }

    internal sealed class TextNode(TextStyle style, List<TextSpanDescriptor> spans) : Node
    {
        private sealed record Run(string Text, XFont Font, XColor Color, float Width);
        private sealed record Line(List<Run> Runs, float Width, float Height);

        private List<Line> Lines(Canvas canvas, float width)
        {
            var lines = new List<Line>();
            var runs = new List<Run>();
            float lineWidth = 0, lineHeight = 0;
            void Break()
            {
                lines.Add(new Line(runs, lineWidth, lineHeight));
                runs = new List<Run>();
                lineWidth = 0;
                lineHeight = 0;
            }
            foreach (var span in spans)
            {
                var resolved = span.Style.Over(style).Over(canvas.PageStyle);
                var font = canvas.Font(resolved.Size ?? 12, resolved.Bold == true);
                var color = Canvas.Color(resolved.Color ?? Colors.Black);
                // Words keep their trailing space, so a line breaks between words only.
                foreach (var word in System.Text.RegularExpressions.Regex.Split(span.Text, @"(?<=\s)"))
                {
                    if (word.Length == 0)
                    {
                        continue;
                    }
                    var w = (float)canvas.Graphics.MeasureString(word, font).Width;
                    if (runs.Count > 0 && lineWidth + w > width + 0.5f && !string.IsNullOrWhiteSpace(word))
                    {
                        Break();
                    }
                    runs.Add(new Run(word, font, color, w));
                    lineWidth += w;
                    lineHeight = Math.Max(lineHeight, (float)font.GetHeight());
                }
            }
            if (runs.Count > 0)
            {
                Break();
            }
            return lines;
        }

        public override Size Measure(Canvas canvas, float width, float height)
        {
            var lines = Lines(canvas, width);
            return new Size(lines.Select(line => line.Width).DefaultIfEmpty(0).Max(), lines.Sum(line => line.Height));
        }

        public override void Draw(Canvas canvas, float x, float y, float width, float height)
        {
            foreach (var line in Lines(canvas, width))
            {
                var left = x;
                foreach (var run in line.Runs)
                {
                    canvas.Graphics.DrawString(run.Text, run.Font, new XSolidBrush(run.Color), left, y, XStringFormats.TopLeft);
                    left += run.Width;
                }
                y += line.Height;
            }
        }
    }

    internal sealed class ImageNode(byte[] bytes, ImageDescriptor descriptor) : Node
    {
        private Size Fit(Canvas canvas, float width, float height)
        {
            var image = canvas.Image(bytes);
            var ratio = (float)(image.PixelWidth / (double)Math.Max(1, image.PixelHeight));
            var fit = descriptor.Fit;
            if (fit == ImageFit.Height && float.IsInfinity(height))
            {
                fit = ImageFit.Width;
            }
            return fit switch
            {
                ImageFit.Height => new Size(height * ratio, height),
                ImageFit.Area when !float.IsInfinity(height) => Math.Min(width, height * ratio) is var w ? new Size(w, w / ratio) : default,
                _ => new Size(width, width / ratio),
            };
        }

        public override Size Measure(Canvas canvas, float width, float height) => Fit(canvas, width, height);

        public override void Draw(Canvas canvas, float x, float y, float width, float height)
        {
            var size = Fit(canvas, width, height);
            canvas.Graphics.DrawImage(canvas.Image(bytes), x, y, size.Width, size.Height);
        }
    }

    internal sealed class Canvas(XGraphics graphics, TextStyle pageStyle)
    {
        private readonly Dictionary<(float, bool), XFont> _fonts = new();
        private readonly Dictionary<byte[], XImage> _images = new(ReferenceEqualityComparer.Instance);

        public XGraphics Graphics { get; } = graphics;
        public TextStyle PageStyle { get; } = pageStyle;

        public XFont Font(float size, bool bold)
        {
            if (!_fonts.TryGetValue((size, bold), out var font))
            {
                font = new XFont(FontFiles.Family, size, bold ? XFontStyleEx.Bold : XFontStyleEx.Regular);
                _fonts[(size, bold)] = font;
            }
            return font;
        }

        public XImage Image(byte[] bytes)
        {
            if (!_images.TryGetValue(bytes, out var image))
            {
                image = XImage.FromStream(new MemoryStream(bytes));
                _images[bytes] = image;
            }
            return image;
        }

        /// <summary>
        /// Only the last six hex digits are read, so any alpha is dropped. For example, "#80FF0000"
        /// draws opaque red, "#abc" expands to "aabbcc", and a four-digit "#8F00" is too short and
        /// draws black. QuestPDF reads #ARGB and #AARRGGBB with their transparency.
        /// </summary>
        public static XColor Color(string hex)
        {
            var value = hex.TrimStart('#');
            if (value.Length == 3)
            {
                value = string.Concat(value.Select(c => new string(c, 2)));
            }
            var rgb = Convert.ToInt32(value.Length >= 6 ? value[^6..] : "000000", 16);
            return XColor.FromArgb((rgb >> 16) & 0xFF, (rgb >> 8) & 0xFF, rgb & 0xFF);
        }
    }

    internal static class PdfWriter
    {
        public static byte[] Write(Document document)
        {
            FontFiles.Register();
            using var pdf = new PdfDocument();
            // Each page descriptor gives exactly one PDF page, and its root is drawn once into the
            // area inside the margin. Content taller than that area is not carried onto further
            // pages, unlike QuestPDF, which spreads content over as many pages as it needs.
            foreach (var descriptor in document.Pages)
            {
                var page = pdf.AddPage();
                page.Width = XUnit.FromPoint(descriptor.PageSize.Width);
                page.Height = XUnit.FromPoint(descriptor.PageSize.Height);
                using var graphics = XGraphics.FromPdfPage(page);
                var canvas = new Canvas(graphics, descriptor.Style);
                var margin = descriptor.MarginPoints;
                descriptor.Root.Draw(canvas, margin, margin, descriptor.PageSize.Width - 2 * margin, descriptor.PageSize.Height - 2 * margin);
            }
            using var stream = new MemoryStream();
            pdf.Save(stream, false);
            return stream.ToArray();
        }
    }

    /// <summary>Serves TrueType files to PDFsharp: the discovery folders first, then the system's.</summary>
    internal sealed class FontFiles : IFontResolver
    {
        public const string Family = "QuestPDF Sans";
        private static readonly object Lock = new();

        public static void Register()
        {
            lock (Lock)
            {
                if (GlobalFontSettings.FontResolver == null)
                {
                    GlobalFontSettings.FontResolver = new FontFiles();
                }
            }
        }

        /// <summary>
        /// Any family name maps to the same two faces, and italic is ignored, so all text is set in
        /// one sans family found on disk. QuestPDF uses the requested font family and italic style.
        /// </summary>
        public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic) =>
            new(bold ? "bold" : "regular");

        public byte[]? GetFont(string faceName)
        {
            var roots = Settings.FontDiscoveryPaths
                .Concat(new[] { "/usr/share/fonts", "/usr/local/share/fonts", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".fonts") })
                .Where(Directory.Exists);
            var files = roots.SelectMany(root => Directory.EnumerateFiles(root, "*.ttf", SearchOption.AllDirectories)).ToList();
            bool IsBold(string file) => Path.GetFileNameWithoutExtension(file).Contains("Bold", StringComparison.OrdinalIgnoreCase);
            var wanted = faceName == "bold"
                ? new[] { "DejaVuSans-Bold", "LiberationSans-Bold", "Lato-Bold" }
                : new[] { "DejaVuSans", "LiberationSans-Regular", "Lato-Regular" };
            var file = wanted.Select(name => files.FirstOrDefault(f => Path.GetFileNameWithoutExtension(f) == name)).FirstOrDefault(f => f != null)
                ?? files.FirstOrDefault(f => IsBold(f) == (faceName == "bold"))
                ?? files.FirstOrDefault()
                ?? throw new InvalidOperationException("No TrueType font was found to write the PDF with.");
            return File.ReadAllBytes(file);
        }
    }
}
