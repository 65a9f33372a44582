// Stand-in for the QuestPDF layout library (not to be used here): only the members the courses
// app calls. Each fluent call adds a node to a layout tree; Layout.cs measures and draws the tree
// into a real PDF through PDFsharp.
using QuestPDF.Drawing;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace QuestPDF
{
    public static class Settings
    {
        public static LicenseType? License { get; set; }
        // Folders searched for .ttf files before the system font folders.
        public static List<string> FontDiscoveryPaths { get; } = new();
    }
}

namespace QuestPDF.Infrastructure
{
    public enum LicenseType { Community, Professional, Enterprise }

    public enum Unit { Point, Inch, Centimetre, Millimetre }

    public interface IContainer { }

    public interface IDocumentContainer
    {
        void Page(Action<QuestPDF.Fluent.PageDescriptor> handler);
    }

    public class TextStyle
    {
        internal float? Size;
        internal string? Color;
        internal bool? Bold;
        internal float? Spacing;

        public static TextStyle Default => new();

        internal TextStyle With(Action<TextStyle> change)
        {
            var copy = (TextStyle)MemberwiseClone();
            change(copy);
            return copy;
        }

        // Values set here win; the rest come from the parent style.
        internal TextStyle Over(TextStyle parent) => new()
        {
            Size = Size ?? parent.Size,
            Color = Color ?? parent.Color,
            Bold = Bold ?? parent.Bold,
            Spacing = Spacing ?? parent.Spacing,
        };
    }
}

namespace QuestPDF.Helpers
{
    public record PageSize(float Width, float Height)
    {
        public PageSize Landscape() => new(Math.Max(Width, Height), Math.Min(Width, Height));
        public PageSize Portrait() => new(Math.Min(Width, Height), Math.Max(Width, Height));
    }

    public static class PageSizes
    {
        public static PageSize Letter => new(612, 792);
        public static PageSize A4 => new(595.4f, 842);
    }

    public static class Colors
    {
        public const string White = "#FFFFFF";
        public const string Black = "#000000";
    }
}

namespace QuestPDF.Fluent
{
    public class Document
    {
        internal readonly List<PageDescriptor> Pages = new();

        /// <summary>
        /// Runs the handler at once, so any values it captures are read here. QuestPDF keeps the
        /// handler and runs it each time the document is generated.
        /// </summary>
        public static Document Create(Action<IDocumentContainer> handler)
        {
            var document = new Document();
            handler(new DocumentContainer(document));
            return document;
        }

        public byte[] GeneratePdf() => PdfWriter.Write(this);

        private sealed class DocumentContainer(Document document) : IDocumentContainer
        {
            public void Page(Action<PageDescriptor> handler)
            {
                var page = new PageDescriptor();
                handler(page);
                document.Pages.Add(page);
            }
        }
    }

    public class PageDescriptor
    {
        internal Helpers.PageSize PageSize = Helpers.PageSizes.A4;
        internal float MarginPoints;
        internal TextStyle Style = new();
        internal readonly Container Root = new();

        public void Size(Helpers.PageSize size) => PageSize = size;
        public void Margin(float value, Unit unit = Unit.Point) => MarginPoints = Units.ToPoints(value, unit);
        public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => Style = handler(new TextStyle());
        public IContainer Content() => Root;
    }

    public class ColumnDescriptor
    {
        internal readonly List<Container> Items = new();

        public IContainer Item()
        {
            var item = new Container();
            Items.Add(item);
            return item;
        }
    }

    public class RowDescriptor
    {
        internal readonly List<(RowItemKind Kind, float Size, Container Content)> Items = new();

        public IContainer RelativeItem(float size = 1) => Add(RowItemKind.Relative, size);
        public IContainer ConstantItem(float size, Unit unit = Unit.Point) => Add(RowItemKind.Constant, Units.ToPoints(size, unit));
        public IContainer AutoItem() => Add(RowItemKind.Auto, 0);

        private IContainer Add(RowItemKind kind, float size)
        {
            var item = new Container();
            Items.Add((kind, size, item));
            return item;
        }
    }

    public class LayersDescriptor
    {
        internal Container? Primary;
        internal readonly List<Container> Others = new();

        public IContainer PrimaryLayer() => Primary = new Container();

        public IContainer Layer()
        {
            var layer = new Container();
            Others.Add(layer);
            return layer;
        }
    }

    public class TextDescriptor
    {
        internal TextStyle Style = new();
        internal readonly List<TextSpanDescriptor> Spans = new();

        public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => Style = handler(new TextStyle());

        public TextSpanDescriptor Span(string? text)
        {
            var span = new TextSpanDescriptor(text ?? string.Empty);
            Spans.Add(span);
            return span;
        }
    }

    public class TextSpanDescriptor
    {
        internal readonly string Text;
        internal TextStyle Style = new();

        internal TextSpanDescriptor(string text) => Text = text;

        public TextSpanDescriptor FontSize(float value) => Change(s => s.Size = value);
        public TextSpanDescriptor FontColor(string color) => Change(s => s.Color = color);
        public TextSpanDescriptor Bold() => Change(s => s.Bold = true);
        /// <summary>
        /// SemiBold sets the same flag as Bold, so it draws full bold. QuestPDF gives semi-bold its
        /// own lighter weight (600 against 700).
        /// </summary>
        public TextSpanDescriptor SemiBold() => Change(s => s.Bold = true);
        public TextSpanDescriptor LetterSpacing(float value) => Change(s => s.Spacing = value);

        private TextSpanDescriptor Change(Action<TextStyle> change)
        {
            Style = Style.With(change);
            return this;
        }
    }

    public class ImageDescriptor
    {
        internal ImageFit Fit = ImageFit.Width;

        public ImageDescriptor FitWidth() { Fit = ImageFit.Width; return this; }
        public ImageDescriptor FitHeight() { Fit = ImageFit.Height; return this; }
        public ImageDescriptor FitArea() { Fit = ImageFit.Area; return this; }
    }

    public static class TextStyleExtensions
    {
        public static TextStyle FontSize(this TextStyle style, float value) => style.With(s => s.Size = value);
        public static TextStyle FontColor(this TextStyle style, string color) => style.With(s => s.Color = color);
        public static TextStyle Bold(this TextStyle style) => style.With(s => s.Bold = true);
        /// <summary>
        /// As with the span method, semi-bold here is full bold, unlike QuestPDF.
        /// </summary>
        public static TextStyle SemiBold(this TextStyle style) => style.With(s => s.Bold = true);
    }

    public static class ContainerExtensions
    {
        public static IContainer Border(this IContainer container, float width) => Decorate(container, d => { d.BorderLeft = d.BorderTop = d.BorderRight = d.BorderBottom = width; });
        public static IContainer BorderTop(this IContainer container, float width) => Decorate(container, d => d.BorderTop = width);
        public static IContainer BorderColor(this IContainer container, string color) => Decorate(container, d => d.BorderColor = color);
        public static IContainer Background(this IContainer container, string color) => Decorate(container, d => d.Background = color);

        public static IContainer Padding(this IContainer container, float value) => Add(container, new PaddingNode(value, value, value, value));
        public static IContainer PaddingTop(this IContainer container, float value) => Add(container, new PaddingNode(0, value, 0, 0));
        public static IContainer PaddingRight(this IContainer container, float value) => Add(container, new PaddingNode(0, 0, value, 0));

        public static IContainer AlignLeft(this IContainer container) => Add(container, new AlignNode(HorizontalAlign.Left, null));
        public static IContainer AlignCenter(this IContainer container) => Add(container, new AlignNode(HorizontalAlign.Center, null));
        public static IContainer AlignRight(this IContainer container) => Add(container, new AlignNode(HorizontalAlign.Right, null));
        public static IContainer AlignTop(this IContainer container) => Add(container, new AlignNode(null, VerticalAlign.Top));
        public static IContainer AlignMiddle(this IContainer container) => Add(container, new AlignNode(null, VerticalAlign.Middle));
        public static IContainer AlignBottom(this IContainer container) => Add(container, new AlignNode(null, VerticalAlign.Bottom));

        public static IContainer Width(this IContainer container, float value) => Add(container, new SizeNode { Width = value });
        public static IContainer Height(this IContainer container, float value) => Add(container, new SizeNode { Height = value });
        public static IContainer MaxHeight(this IContainer container, float value) => Add(container, new SizeNode { MaxHeight = value });
        public static IContainer Extend(this IContainer container) => Add(container, new SizeNode { Extend = true });

        public static void Column(this IContainer container, Action<ColumnDescriptor> handler)
        {
            var column = new ColumnDescriptor();
            handler(column);
            Set(container, new ColumnNode(column.Items));
        }

        public static void Row(this IContainer container, Action<RowDescriptor> handler)
        {
            var row = new RowDescriptor();
            handler(row);
            Set(container, new RowNode(row.Items));
        }

        public static void Layers(this IContainer container, Action<LayersDescriptor> handler)
        {
            var layers = new LayersDescriptor();
            handler(layers);
            // A missing primary layer becomes an empty one, and a second PrimaryLayer call
            // replaces the first. QuestPDF throws unless exactly one layer is primary.
            Set(container, new LayersNode(layers.Primary ?? new Container(), layers.Others));
        }

        public static void Text(this IContainer container, Action<TextDescriptor> handler)
        {
            var text = new TextDescriptor();
            handler(text);
            Set(container, new TextNode(text.Style, text.Spans));
        }

        public static TextSpanDescriptor Text(this IContainer container, string? text)
        {
            var span = new TextSpanDescriptor(text ?? string.Empty);
            Set(container, new TextNode(new TextStyle(), new List<TextSpanDescriptor> { span }));
            return span;
        }

        public static ImageDescriptor Image(this IContainer container, byte[] image)
        {
            var descriptor = new ImageDescriptor();
            Set(container, new ImageNode(image, descriptor));
            return descriptor;
        }

        // Vector markup is not drawn: the slot keeps its size and stays empty.
        public static void Svg(this IContainer container, string svg) => Set(container, new EmptyNode());

        // A decoration does not change the box, so chained border/colour/background calls share one node.
        private static IContainer Decorate(IContainer container, Action<DecorationNode> change)
        {
            if (((Container)container).Owner is DecorationNode owner)
            {
                change(owner);
                return container;
            }
            var node = new DecorationNode();
            change(node);
            return Add(container, node);
        }

        private static IContainer Add(IContainer container, WrapperNode node)
        {
            Set(container, node);
            return node.Inner;
        }

        private static void Set(IContainer container, Node node) => ((Container)container).Child = node;
    }
}
