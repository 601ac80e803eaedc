// Stand-in for Syncfusion.XlsIO: engine, workbook, worksheets and ranges, handing on to ClosedXML, which
// writes a normal XLSX and evaluates formulas itself. Only what DocTrace calls: values are written, and
// read back only as CalculatedValue; formula cells are saved with their evaluated values.
using ClosedXML.Excel;
using Syncfusion.Drawing;

namespace Syncfusion.XlsIO;

public enum ExcelVersion { Xlsx }

public sealed class ExcelEngine : IDisposable
{
    public ExcelApplication Excel { get; } = new();

    public void Dispose()
    {
        foreach (var wb in Excel.Workbooks.Created) wb.Book.Dispose();
    }
}

public sealed class ExcelApplication
{
    /// <summary>Recorded only: ClosedXML writes XLSX, the one version callers ask for.</summary>
    public ExcelVersion DefaultVersion { get; set; } = ExcelVersion.Xlsx;
    public WorkbookCollection Workbooks { get; } = new();
}

public sealed class WorkbookCollection
{
    internal readonly List<Workbook> Created = [];

    public Workbook Create(int worksheets)
    {
        var book = new XLWorkbook();
        for (var i = 1; i <= worksheets; i++) book.AddWorksheet($"Sheet{i}");
        Created.Add(new Workbook(book));
        return Created[^1];
    }
}

public sealed class Workbook
{
    internal Workbook(XLWorkbook book) => Book = book;
    internal XLWorkbook Book { get; }

    public IReadOnlyList<Worksheet> Worksheets => Book.Worksheets.Select(ws => new Worksheet(ws)).ToList();

    // Evaluated before saving, so the file holds each formula's cached value as a spreadsheet program writes it.
    public void SaveAs(Stream stream) => Book.SaveAs(stream, new SaveOptions { EvaluateFormulasBeforeSaving = true });
}

public sealed class Worksheet
{
    private readonly IXLWorksheet _ws;

    internal Worksheet(IXLWorksheet ws) => _ws = ws;

    public string Name { set => _ws.Name = value; }

    /// <summary>The whole sheet; its indexers address single cells or ranges by absolute position.</summary>
    public Range Range => new(_ws.AsRange());
    public Range UsedRange => new(_ws.RangeUsed() ?? _ws.Cell(1, 1).AsRange());

    /// <summary>Nothing to switch on: ClosedXML evaluates formulas when a value is read, and SaveAs saves their values.</summary>
    public void EnableSheetCalculations() { }
}

public sealed class Range
{
    private readonly IXLRange _r;

    internal Range(IXLRange r) => _r = r;

    public Range this[string address] => new(_r.Worksheet.Range(address));
    public Range this[int row, int column] => new(_r.Worksheet.Cell(row, column).AsRange());

    public string Text { set => _r.Value = value; }
    public double Number { set => _r.Value = value; }
    public string Formula { set => _r.FormulaA1 = value.TrimStart('='); }
    public string NumberFormat { set => _r.Style.NumberFormat.Format = value; }
    public string CalculatedValue => _r.FirstCell().Value.ToString();
    public CellStyle CellStyle => new(_r.Style);

    public void AutofitColumns() => _r.Worksheet.Columns(_r.RangeAddress.FirstAddress.ColumnNumber,
        _r.RangeAddress.LastAddress.ColumnNumber).AdjustToContents();
}

public sealed class CellStyle(IXLStyle style)
{
    public CellFont Font => new(style.Font);

    public Color Color { set => style.Fill.BackgroundColor = XLColor.FromArgb(value.R, value.G, value.B); }
}

public sealed class CellFont(IXLFont font)
{
    public bool Bold { set => font.Bold = value; }
    public double Size { set => font.FontSize = value; }
}
