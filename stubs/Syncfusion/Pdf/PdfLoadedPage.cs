// Stand-in for Syncfusion's PdfLoadedPage and its collection: page count, page size and the page's text
// for the document processor's content hash, read with PDFsharp's content reader.
using System.Text;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using Syncfusion.Drawing;
using P = PdfSharp.Pdf;

namespace Syncfusion.Pdf;

public sealed class PdfLoadedPageCollection
{
    private readonly P.PdfDocument _doc;

    internal PdfLoadedPageCollection(P.PdfDocument doc) => _doc = doc;

    public int Count => _doc.PageCount;
    public PdfLoadedPage this[int index] => new(_doc.Pages[index]);
}

public sealed class PdfLoadedPage
{
    private readonly P.PdfPage _page;

    internal PdfLoadedPage(P.PdfPage page) => _page = page;

    public SizeF Size => new((float)_page.Width.Point, (float)_page.Height.Point);

    /// <summary>
    /// The string operands of the text operators (Tj, TJ, ' and "), one line per operator, in raw
    /// font encoding: stable for a hash, though not always readable.
    /// </summary>
    public string ExtractText()
    {
        var sb = new StringBuilder();
        Collect(ContentReader.ReadContent(_page), sb);
        return sb.ToString();
    }

    private static void Collect(CObject obj, StringBuilder sb)
    {
        if (obj is COperator { Name: "Tj" or "TJ" or "'" or "\"" } op)
        {
            Strings(op.Operands, sb);
            sb.Append('\n');
        }
        else if (obj is CSequence seq)
            foreach (var o in seq) Collect(o, sb);
    }

    private static void Strings(CObject obj, StringBuilder sb)
    {
        if (obj is CString s) sb.Append(s.Value);
        else if (obj is CSequence seq)
            foreach (var o in seq) Strings(o, sb);
    }
}
