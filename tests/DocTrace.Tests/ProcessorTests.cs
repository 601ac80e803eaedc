using DocTrace.Domain;
using DocTrace.Processing;
using S = DocumentFormat.OpenXml.Spreadsheet;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace DocTrace.Tests;

public class ProcessorTests
{
    /// <summary>StrictContent compares a stamped copy with its source: every strategy's marks must stay outside the
    /// normalized hash, while an edit of the visible content (made here after stamping) must change it.</summary>
    [Theory]
    [InlineData(DocumentType.Word)]
    [InlineData(DocumentType.Excel)]
    [InlineData(DocumentType.Pdf)]
    public void NormalizedHash_IgnoresStamps_ButSeesContentEdits(DocumentType type)
    {
        var dir = TestFiles.TempDir();
        string src = type switch
        {
            DocumentType.Word => TestFiles.Docx(Path.Combine(dir, "a.docx")),
            DocumentType.Excel => TestFiles.Xlsx(Path.Combine(dir, "a.xlsx")),
            _ => TestFiles.Pdf(Path.Combine(dir, "a.pdf")),
        };
        var processor = ProcessorRegistry.CreateDefault().Get(type);
        string Hash(string path) { using var s = processor.Open(path, false); return processor.ComputeNormalizedHash(s); }

        // As StampingService does it: copy, open writable, embed with every strategy of the type, save.
        string copy = Path.Combine(dir, "copy" + Path.GetExtension(src));
        File.Copy(src, copy);
        using (var s = processor.Open(copy, true))
        {
            foreach (var st in ProcessorRegistry.CreateDefaultStrategies().For(type))
                Assert.Equal(2, st.Embed(s, "DT1.teszt", 2).Count);
            s.Save();
        }
        Assert.Equal(Hash(src), Hash(copy));

        string edited = copy;
        if (type == DocumentType.Pdf) edited = TestFiles.Pdf(Path.Combine(dir, "b.pdf"), "Szerződéstervezet – második oldal.");
        else
        {
            using var s = processor.Open(copy, true);
            if (s is DocxSession d) d.Document.MainDocumentPart!.Document!.Body!.Descendants<W.Text>().First().Text += "!";
            else ((XlsxSession)s).Document.WorkbookPart!.WorksheetParts.First().Worksheet!.Descendants<S.Cell>()
                .First(c => c.CellReference == "B2").CellValue = new S.CellValue(26);
            s.Save();
        }
        Assert.NotEqual(Hash(src), Hash(edited));
    }
}
