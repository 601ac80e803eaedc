/*
 * Builds a one-page-start PDF report for a detection result with Syncfusion and writes it to the
 * given path. It draws a title and timestamp, then a two-column block of labelled values, a
 * per-layer table and a closing limitation note. All visible labels pass through Loc. A running
 * vertical offset carries position from one block to the next. The table can flow onto later
 * pages, so the note is placed using the table's layout result rather than the first page.
 */
using System.IO;
using DocTrace.Domain;
using DocTrace.Infrastructure;
using Syncfusion.Pdf;
using Syncfusion.Pdf.Grid;
using Syncfusion.Pdf.Graphics;
using Syncfusion.Drawing;

namespace DocTrace.Application;

public static class ReportService
{
    public static void ExportDetectionPdf(DetectionReport r, string path)
    {
        using var doc = new PdfDocument();
        doc.DocumentInformation.Title = Loc.T("DocTrace vizsgálati jegyzőkönyv");
        doc.DocumentInformation.Creator = DetectionService.ToolVersion;
        var page = doc.Pages.Add();
        var g = page.Graphics;
        var font = LoadFont(10f);
        var bold = LoadFont(10f, bold: true);
        var title = LoadFont(16f, bold: true);
        // Running top offset in points: each block draws at y and then advances it, so inserting
        // or reordering blocks means adjusting these increments.
        float y = 0;
        var width = page.GetClientSize().Width;

        g.DrawString(Loc.T("DocTrace – vizsgálati jegyzőkönyv"), title, PdfBrushes.Black, 0, y); y += 28;
        g.DrawString(Loc.F("Azonosító: {0}   Időpont: {1}", r.DetectionId,
            r.DetectedAtUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss")), font, PdfBrushes.DimGray, 0, y); y += 22;

        var lines = new List<(string K, string V)>
        {
            (Loc.T("Vizsgált fájl"), Path.GetFileName(r.FilePath)),
            ("SHA-256", r.FileHash),
            (Loc.T("Eredmény"), DetectionService.ResultText(r.Result)),
            (Loc.T("Indoklás"), r.Explanation),
        };
        // Copy-specific rows appear only when the result is tied to an issued copy; the delivery
        // row is added only if a delivery time exists.
        if (r.Copy is { } c)
        {
            // The "000" format pads the copy number to three digits, e.g. copy 7 gives "#007".
            lines.Add((Loc.T("Példány"), $"#{c.CopyNumber:000} – {c.OutputFileName}"));
            lines.Add((Loc.T("Sorozat"), Loc.F("{0} ({1} db), forrás: {2}", c.BatchName, c.BatchSize, c.OriginalFileName)));
            lines.Add((Loc.T("Átvevő"), c.Recipient ?? Loc.T("– nincs hozzárendelve –")));
            if (c.DeliveredAtUtc is { } d)
                lines.Add((Loc.T("Átadva"), d.ToLocalTime().ToString("yyyy-MM-dd HH:mm")));
            lines.Add((Loc.T("Kulcs"), c.KeyId));
        }
        // ContentMatch is three-valued: true, false, and null, which selects the third label.
        lines.Add((Loc.T("Tartalmi kötődés"), r.ContentMatch == true ? Loc.T("igazolt")
            : r.ContentMatch == false ? Loc.T("eltérés") : Loc.T("nem vizsgálható")));
        lines.Add((Loc.T("Ellentmondások"), r.Contradictions.ToString()));
        lines.Add((Loc.T("Visszaolvasott egységek"), $"{r.TotalFound} / {r.TotalEmbedded}"));

        foreach (var (k, v) in lines)
        {
            // Labels sit in a fixed 140-point column; values start at 145 and wrap within the
            // remaining width, in a box up to 60 points tall.
            g.DrawString(k, bold, PdfBrushes.Black, new RectangleF(0, y, 140, 30));
            var res = new PdfTextElement(v, font).Draw(page, new RectangleF(145, y, width - 145, 60));
            // Advances at least 16 points, or further if the value wrapped: a value ending at y+40
            // moves y to y+44.
            y = Math.Max(y + 16, res.Bounds.Bottom + 4);
        }

        y += 10;
        var table = new PdfGrid();
        // Four columns, matching the four header cells filled below.
        table.Columns.Add(4);
        var header = table.Headers.Add(1)[0];
        header.Cells[0].Value = Loc.T("Módszer");
        header.Cells[1].Value = Loc.T("Elhelyezett");
        header.Cells[2].Value = Loc.T("Megtalált (érvényes)");
        header.Cells[3].Value = Loc.T("Érvénytelen / más példány");
        foreach (var l in r.Layers)
        {
            var row = table.Rows.Add();
            row.Cells[0].Value = l.DisplayName;
            row.Cells[1].Value = l.Embedded.ToString();
            row.Cells[2].Value = l.FoundValid.ToString();
            row.Cells[3].Value = $"{l.Invalid} / {l.OtherCopy}";
        }
        table.Style.Font = font;
        // The layout result gives the page and bottom edge where the table actually ended.
        var tableResult = table.Draw(page, new PointF(0, y));
        y = tableResult.Bounds.Bottom + 16;

        // Drawn on tableResult.Page so the note follows the table even when the table spilled onto
        // a later page.
        new PdfTextElement(
            Loc.T("Korlát: az eredmény a kiosztott példányra utal, nem a továbbító személy cselekményének bizonyítása. ") +
            Loc.T("Tudatos metaadat-tisztítás, újrarenderelés és pecsétátmásolás ellen nincs általános garancia. ") +
            Loc.T("A megmaradási arány nem azonos az azonosítás bizonyosságával."),
            LoadFont(9f), PdfBrushes.DimGray).Draw(tableResult.Page, new RectangleF(0, y, width, 80));

        // Saving happens only after all drawing; File.Create replaces any existing file at the
        // path.
        using var stream = File.Create(path);
        doc.Save(stream);
    }

    /// <summary>
    /// Prefers Segoe UI from the system fonts folder, embedded from its bytes, and falls back to
    /// the built-in Helvetica when that file is absent; each call reads the file again.
    /// </summary>
    private static PdfFont LoadFont(float size, bool bold = false)
    {
        var fontPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Fonts),
            bold ? "segoeuib.ttf" : "segoeui.ttf");
        if (File.Exists(fontPath))
            return new PdfTrueTypeFont(new MemoryStream(File.ReadAllBytes(fontPath)), size);
        return new PdfStandardFont(PdfFontFamily.Helvetica, size,
            bold ? PdfFontStyle.Bold : PdfFontStyle.Regular);
    }
}
