/*
 * Writes two demo input files to the given paths and returns each path. One is a single-sheet
 * quotation workbook with item rows, per-row product formulas and a grand total; the other is a
 * two-page PDF drawn from a fixed list of paragraphs. Both create or overwrite the target file and
 * dispose the Syncfusion engine or document when they return.
 */
namespace DocTrace.Application;

/// <summary>Bemutató-minták: egy kis XLSX munkafüzet és egy két oldalas PDF.</summary>
public static class DemoSamples
{
    /// <summary>Kis szemléltető ajánlat tételsorokkal, soronkénti és végösszeg-képletekkel.</summary>
    public static string Xlsx(string path)
    {
        using var engine = new Syncfusion.XlsIO.ExcelEngine();
        var wb = engine.Excel.Workbooks.Create(1);
        var ws = wb.Worksheets[0];
        ws.Name = "Ajánlat";
        string[] head = { "Tétel", "Mennyiség", "Egységár", "Összesen" };
        for (int i = 0; i < head.Length; i++) { ws.Range[1, i + 1].Text = head[i]; ws.Range[1, i + 1].CellStyle.Font.Bold = true; }
        var rows = new[]
        {
            ("Licenc – alap", 25, 48000),
            ("Bevezetés", 1, 650000),
            ("Oktatás (nap)", 3, 180000),
            ("Támogatás / év", 1, 420000),
            ("Egyedi fejlesztés", 40, 22000),
        };
        // Items occupy rows 2 to 6, and column D of each row multiplies quantity by unit price;
        // for example, row 2 gives 25 × 48000 = 1 200 000.
        for (int i = 0; i < rows.Length; i++)
        {
            ws.Range[i + 2, 1].Text = rows[i].Item1;
            ws.Range[i + 2, 2].Number = rows[i].Item2;
            ws.Range[i + 2, 3].Number = rows[i].Item3;
            ws.Range[i + 2, 4].Formula = $"=B{i + 2}*C{i + 2}";
        }
        // Row 7 stays empty, and row 8 sums D2:D6.
        ws.Range[8, 1].Text = "Mindösszesen";
        ws.Range[8, 1].CellStyle.Font.Bold = true;
        ws.Range[8, 4].Formula = "=SUM(D2:D6)";
        // The currency format covers C2:D8, which includes the empty row 7 and the total in D8.
        ws.Range["C2:D8"].NumberFormat = "# ##0 Ft";
        ws.UsedRange.AutofitColumns();

        // Sheet calculations must be enabled before CalculatedValue can be read below.
        ws.EnableSheetCalculations();
        for (int r = 2; r <= 8; r++) _ = ws.Range[r, 4].CalculatedValue; // képletértékek kiszámítása mentés előtt
        using var fs = File.Create(path);
        wb.SaveAs(fs);
        return path;
    }

    /// <summary>Két oldalas kis szerződéstervezet minta-szöveggel.</summary>
    public static string Pdf(string path)
    {
        using var doc = new Syncfusion.Pdf.PdfDocument();
        // Fonts are read from the system fonts folder, so File.ReadAllBytes throws if a font file
        // is missing there.
        string fonts = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
        // Each call reads the whole font file into a new memory stream for that font and size.
        Syncfusion.Pdf.Graphics.PdfFont F(float size, string file) => new Syncfusion.Pdf.Graphics.PdfTrueTypeFont(
            new MemoryStream(File.ReadAllBytes(Path.Combine(fonts, file))), size);
        var title = F(18, "segoeuib.ttf");
        var body = F(11, "segoeui.ttf");
        string[] lines =
        {
            "amely létrejött egyrészről a Megrendelő, másrészről a Vállalkozó között az alulírott helyen és napon, az alábbi feltételekkel.",
            "1. A szerződés tárgya. Vállalkozó elvállalja a mellékletben részletezett szoftverbevezetési feladatok elvégzését.",
            "2. Határidő. A teljesítés véghatárideje 2027. március 31.",
            "3. Vállalkozói díj. A felek a vállalkozói díjat nettó 3 830 000 Ft összegben határozzák meg.",
            "4. Titoktartás. A felek a szerződés teljesítése során tudomásukra jutott üzleti titkot megőrzik.",
        };
        // Both pages receive the same paragraphs, and only the heading differs.
        for (int p = 1; p <= 2; p++)
        {
            var page = doc.Pages.Add();
            page.Graphics.DrawString(p == 1 ? "VÁLLALKOZÁSI SZERZŐDÉS – tervezet" : $"{p}. oldal", title,
                Syncfusion.Pdf.Graphics.PdfBrushes.Black, 0, 0);
            // Each paragraph is laid out in a box up to 80 points tall across the client width.
            // The next paragraph starts 10 points below the bottom of the drawn text, beginning at
            // 40 under the heading.
            float y = 40;
            foreach (var line in lines)
                y = new Syncfusion.Pdf.Graphics.PdfTextElement(line, body).Draw(page, new Syncfusion.Drawing.RectangleF(0, y, page.GetClientSize().Width, 80)).Bounds.Bottom + 10;
        }
        using var fs = File.Create(path);
        doc.Save(fs);
        return path;
    }
}
