// Stand-in for Syncfusion's PdfGrid, drawn with PDFsharp: header and rows in equal columns, cell text
// wrapped, and a row that would pass the page's bottom moved to a new page.
using PdfSharp.Drawing;
using Syncfusion.Drawing;
using Syncfusion.Pdf.Graphics;

namespace Syncfusion.Pdf.Grid;

public sealed class PdfGrid
{
    public PdfGrid()
    {
        Headers = new PdfGridRowCollection(this);
        Rows = new PdfGridRowCollection(this);
    }

    public PdfGridColumnCollection Columns { get; } = new();
    public PdfGridRowCollection Headers { get; }
    public PdfGridRowCollection Rows { get; }
    public PdfGridStyle Style { get; } = new();

    /// <summary>Equal columns across the rest of the page width; a row that does not fit starts a new page.</summary>
    public PdfLayoutResult Draw(PdfPage page, PointF location)
    {
        const float pad = 2;
        var font = Style.Font ?? new PdfStandardFont(PdfFontFamily.Helvetica, 8, PdfFontStyle.Regular);
        var pen = new XPen(XColors.Gray, 0.5);
        var width = page.GetClientSize().Width - location.X;
        var colWidth = width / Columns.Count;
        float y = location.Y, top = y;
        foreach (var row in Headers.All.Concat(Rows.All))
        {
            var cells = row.Cells.Select(c => page.Graphics.Wrap(c.Value?.ToString() ?? "", font, colWidth - 2 * pad).ToList()).ToList();
            var height = cells.Max(c => c.Count) * font.LineHeight + 2 * pad;
            if (y > 0 && y + height > page.GetClientSize().Height)
            {
                page = page.NextPage();
                y = top = 0;
            }
            for (var i = 0; i < cells.Count; i++)
            {
                var x = location.X + i * colWidth;
                page.Graphics.X.DrawRectangle(pen, x, y, colWidth, height);
                for (var l = 0; l < cells[i].Count; l++)
                    page.Graphics.DrawString(cells[i][l], font, PdfBrushes.Black, x + pad, y + pad + l * font.LineHeight);
            }
            y += height;
        }
        return new PdfLayoutResult(page, new RectangleF(location.X, top, width, y - top));
    }
}

public sealed class PdfGridColumnCollection
{
    public int Count { get; private set; }
    /// <summary>
    /// Only a count is kept, unlike Syncfusion, whose collection holds PdfGridColumn objects with
    /// their own widths. Draw in this stub therefore always splits the width evenly.
    /// </summary>
    public void Add(int count) => Count += count;
}

public sealed class PdfGridRowCollection(PdfGrid grid)
{
    internal readonly List<PdfGridRow> All = [];

    public PdfGridRow Add()
    {
        var row = new PdfGridRow(grid.Columns.Count);
        All.Add(row);
        return row;
    }

    public PdfGridRow[] Add(int count) => Enumerable.Range(0, count).Select(_ => Add()).ToArray();
}

public sealed class PdfGridRow(int columns)
{
    public PdfGridCell[] Cells { get; } = Enumerable.Range(0, columns).Select(_ => new PdfGridCell()).ToArray();
}

public sealed class PdfGridCell
{
    public object? Value { get; set; }
}

public sealed class PdfGridStyle
{
    public PdfFont? Font { get; set; }
}
