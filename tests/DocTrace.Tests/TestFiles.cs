using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Syncfusion.Pdf;
using Syncfusion.Pdf.Graphics;

// Loc holds the UI language for the whole process, so tests that switch it must not run beside others.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DocTrace.Tests;

/// <summary>Small source documents made the way users' files look: text in Word, the demo offer in Excel, a text PDF.</summary>
public static class TestFiles
{
    public static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "doctrace-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static string Docx(string path, string text = "Titkos ajánlat – első bekezdés.")
    {
        using var doc = WordprocessingDocument.Create(path, DocumentFormat.OpenXml.WordprocessingDocumentType.Document);
        doc.AddMainDocumentPart().Document = new Document(new Body(new Paragraph(new Run(new Text(text)))));
        return path;
    }

    public static string Xlsx(string path) => DocTrace.Application.DemoSamples.Xlsx(path);

    public static string Pdf(string path, string text = "Szerződéstervezet – első oldal.")
    {
        using var doc = new PdfDocument();
        doc.Pages.Add().Graphics.DrawString(text, new PdfStandardFont(PdfFontFamily.Helvetica, 12, PdfFontStyle.Regular), PdfBrushes.Black, 0, 0);
        using var fs = File.Create(path);
        doc.Save(fs);
        return path;
    }
}
