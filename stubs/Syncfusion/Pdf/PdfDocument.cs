// Stand-in for Syncfusion's PdfDocument, PdfPage and PdfGraphics for new documents, handing on to
// PDFsharp. Pages are A4 with a 40 pt margin, and drawing coordinates start at the margin's corner.
using PdfSharp.Drawing;
using Syncfusion.Drawing;
using Syncfusion.Pdf.Graphics;
using P = PdfSharp.Pdf;

namespace Syncfusion.Pdf;

public sealed class PdfDocument : IDisposable
{
    private readonly P.PdfDocument _doc = new();

    public PdfDocument()
    {
        Pages = new PdfPageCollection(_doc);
        DocumentInformation = new PdfDocumentInformation(_doc, loaded: false);
    }

    public PdfPageCollection Pages { get; }
    public PdfDocumentInformation DocumentInformation { get; }

    public void Save(Stream stream)
    {
        // PDFsharp writes a page's drawing into its content only when the page's graphics is disposed.
        foreach (var page in Pages.All) page.Graphics.X.Dispose();
        DocumentInformation.Save(stream);
    }

    public void Dispose() => _doc.Dispose();
}

public sealed class PdfPageCollection
{
    private readonly P.PdfDocument _doc;
    internal readonly List<PdfPage> All = [];

    internal PdfPageCollection(P.PdfDocument doc) => _doc = doc;

    public PdfPage Add()
    {
        var page = new PdfPage(this, _doc.AddPage());
        All.Add(page);
        return page;
    }
}

public sealed class PdfPage
{
    private const float Margin = 40;
    private readonly PdfPageCollection _owner;
    private readonly P.PdfPage _page;

    internal PdfPage(PdfPageCollection owner, P.PdfPage page)
    {
        _owner = owner;
        _page = page;
        var g = XGraphics.FromPdfPage(page);
        g.TranslateTransform(Margin, Margin);
        Graphics = new PdfGraphics(g);
    }

    public PdfGraphics Graphics { get; }

    public SizeF GetClientSize() => new((float)_page.Width.Point - 2 * Margin, (float)_page.Height.Point - 2 * Margin);

    /// <summary>Where text or a grid continues when it runs past the bottom of this page.</summary>
    internal PdfPage NextPage() => _owner.Add();
}

public sealed class PdfGraphics
{
    internal PdfGraphics(XGraphics g) => X = g;
    internal XGraphics X { get; }

    public void DrawString(string s, PdfFont font, PdfBrush brush, float x, float y) =>
        X.DrawString(s, font.XFont, brush.XBrush, x, y, XStringFormats.TopLeft);

    /// <summary>Wraps within the rectangle's width; lines past its bottom are left out, as a clip would.</summary>
    public void DrawString(string s, PdfFont font, PdfBrush brush, RectangleF bounds)
    {
        var y = bounds.Y;
        foreach (var line in Wrap(s, font, bounds.Width))
        {
            if (y > bounds.Y && y + font.LineHeight > bounds.Bottom) break;
            DrawString(line, font, brush, bounds.X, y);
            y += font.LineHeight;
        }
    }

    /// <summary>Greedy word wrap; a single word wider than the width keeps its own line. Yields at least one line.</summary>
    internal IEnumerable<string> Wrap(string text, PdfFont font, float width)
    {
        foreach (var para in text.Replace("\r", "").Split('\n'))
        {
            var line = "";
            foreach (var word in para.Split(' '))
            {
                var next = line.Length == 0 ? word : line + " " + word;
                if (line.Length > 0 && X.MeasureString(next, font.XFont).Width > width)
                {
                    yield return line;
                    next = word;
                }
                line = next;
            }
            yield return line;
        }
    }
}
