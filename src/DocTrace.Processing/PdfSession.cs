/*
 * Wraps a PDF that Syncfusion loads from an in-memory copy of the file. The file handle is
 * released right after reading, so Save can overwrite the same path. Open rejects
 * password-protected or encrypted input. Save serializes the whole document and replaces the file.
 * Dispose closes the document first and then its backing stream.
 */
using Syncfusion.Pdf.Parsing;
using Syncfusion.Pdf;
using DocTrace.Domain;
using DocTrace.Watermark;

namespace DocTrace.Processing;

/// <summary>PDF munkamenet: Syncfusion betöltött dokumentum. Digitális aláírást INVALIDÁL a mentés.</summary>
public sealed class PdfSession : IDocumentSession
{
    private readonly string _path;
    /// <summary>
    /// Backing stream for Document; it stays open while Document is in use and is released only in
    /// Dispose.
    /// </summary>
    private readonly MemoryStream _input;
    public PdfLoadedDocument Document { get; }

    private PdfSession(string path, bool writable, MemoryStream input, PdfLoadedDocument doc)
    {
        _path = path;
        Writable = writable;
        _input = input;
        Document = doc;
    }

    public static PdfSession Open(string path, bool writable)
    {
        var ms = new MemoryStream();
        using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            fs.CopyTo(ms);
        // Rewind after copying so the loader reads from the start.
        ms.Position = 0;
        PdfLoadedDocument doc;
        try
        {
            doc = new PdfLoadedDocument(ms);
        }
        catch (Exception ex) when (ex.Message.Contains("password", StringComparison.OrdinalIgnoreCase)
                                   || ex.Message.Contains("encrypt", StringComparison.OrdinalIgnoreCase))
        {
            // Detection relies on the exception message text; exceptions whose message mentions
            // neither word are not caught here.
            ms.Dispose();
            throw new InvalidDataException(Loc.T("Jelszóval védett / titkosított PDF – nem támogatott."), ex);
        }
        return new PdfSession(path, writable, ms, doc);
    }

    public DocumentType Type => DocumentType.Pdf;
    public bool Writable { get; }

    /// <summary>Létező, aláírt aláírás-mezők felismerése.</summary>
    public bool IsSigned()
    {
        // A null Form or Fields means there are no signature fields, so the document is treated as
        // unsigned.
        var fields = Document.Form?.Fields;
        if (fields is null) return false;
        foreach (var obj in fields)
            if (obj is PdfLoadedSignatureField sf && sf.IsSigned) return true;
        return false;
    }

    public void Save()
    {
        if (!Writable) throw new InvalidOperationException(Loc.T("Csak olvasható munkamenet."));
        using var outms = new MemoryStream();
        Document.Save(outms);
        // The document is first saved to a buffer, then written in one call that replaces the
        // original file's contents.
        File.WriteAllBytes(_path, outms.ToArray());
    }

    public void Dispose()
    {
        Document.Close(true);
        _input.Dispose();
    }
}
