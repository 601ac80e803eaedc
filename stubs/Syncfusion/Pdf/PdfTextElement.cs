// Stand-in for Syncfusion's PdfTextElement, laid out with PDFsharp: text wraps within the given width
// and moves to a new page when a line would pass the page's bottom.
using Syncfusion.Drawing;

namespace Syncfusion.Pdf.Graphics;

/// <summary>The page the drawing ended on and the area it took there.</summary>
public sealed record PdfLayoutResult(PdfPage Page, RectangleF Bounds);

public sealed class PdfTextElement(string text, PdfFont font, PdfBrush brush)
{
    public PdfTextElement(string text, PdfFont font) : this(text, font, PdfBrushes.Black) { }

    /// <summary>
    /// The rectangle's height does not cut the text: all of it is drawn, continuing on new pages,
    /// so no report line is lost.
    /// </summary>
    public PdfLayoutResult Draw(PdfPage page, RectangleF bounds)
    {
        float y = bounds.Y, top = y;
        foreach (var line in page.Graphics.Wrap(text, font, bounds.Width))
        {
            if (y > 0 && y + font.LineHeight > page.GetClientSize().Height)
            {
                page = page.NextPage();
                y = top = 0;
            }
            page.Graphics.DrawString(line, font, brush, bounds.X, y);
            y += font.LineHeight;
        }
        return new PdfLayoutResult(page, new RectangleF(bounds.X, top, bounds.Width, y - top));
    }
}
