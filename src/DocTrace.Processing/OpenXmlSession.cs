/*
 * Wraps an Open XML SDK package for Word or Excel behind IDocumentSession. It gives the watermark
 * strategies the package, the part that hosts custom XML, and access to the custom properties
 * part. Writable sessions open the file path directly, so Save writes back into the file.
 * Read-only sessions open an in-memory copy, which the session owns and releases in Dispose after
 * the package. AutoSave is off, so nothing reaches the file unless Save is called.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocTrace.Domain;
using DocTrace.Watermark;

namespace DocTrace.Processing;

/// <summary>
/// Megosztott OpenXML-munkamenet. Nem mentődik automatikusan; mentéshez a Save()
/// hívandó. Írható módban a forrásfájlt közvetlenül nyitjuk; csak-olvasásnál
/// memóriába másoljuk a forrást, így a forrásfájl nem marad zárolva.
/// </summary>
public abstract class OpenXmlSession : IDocumentSession
{
    /// <summary>
    /// Set only for read-only sessions; it holds the copied bytes that the package reads from.
    /// </summary>
    private readonly MemoryStream? _memory;

    protected OpenXmlSession(bool writable, MemoryStream? memory)
    {
        Writable = writable;
        _memory = memory;
    }

    public abstract DocumentType Type { get; }
    public bool Writable { get; }
    public abstract OpenXmlPackage Package { get; }
    public abstract OpenXmlPartContainer CustomXmlHost { get; }
    public void Save()
    {
        // Read-only sessions refuse to save, because their package was opened non-editable over
        // the memory copy.
        if (!Writable) throw new InvalidOperationException(Loc.T("Csak olvasható munkamenet."));
        Package.Save();
    }
    /// <summary>
    /// The package is disposed before the stream it reads from.
    /// </summary>
    public virtual void Dispose()
    {
        Package.Dispose();
        _memory?.Dispose();
    }

    /// <summary>Megnyitási beállítások: automatikus mentés és markup-kompatibilitási
    /// feldolgozás nélkül.</summary>
    protected static OpenSettings Settings => new()
    {
        AutoSave = false,
        MarkupCompatibilityProcessSettings = new MarkupCompatibilityProcessSettings(
            MarkupCompatibilityProcessMode.NoProcess, FileFormatVersions.Office2007),
    };

    /// <summary>
    /// Copies the whole file and rewinds the copy. The file handle is closed before returning, and
    /// FileShare.Read lets other readers open the file while the copy runs.
    /// </summary>
    protected static MemoryStream LoadCopy(string path)
    {
        var ms = new MemoryStream();
        using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            fs.CopyTo(ms);
        ms.Position = 0;
        return ms;
    }

    /// <summary>
    /// Null when the package has no custom properties part. CustomPropertyHelper.Set calls
    /// AddCustomPropertiesPart to create one on first write.
    /// </summary>
    public abstract CustomFilePropertiesPart? CustomPropertiesPart { get; }
    public abstract CustomFilePropertiesPart AddCustomPropertiesPart();
}

public sealed class DocxSession : OpenXmlSession
{
    public WordprocessingDocument Document { get; }
    private DocxSession(WordprocessingDocument d, bool writable, MemoryStream? ms) : base(writable, ms) => Document = d;

    /// <summary>
    /// Writable sessions open the path with edit access and keep no memory copy. Otherwise the SDK
    /// opens the copy read-only, and the session takes ownership of that copy.
    /// </summary>
    public static DocxSession Open(string path, bool writable)
    {
        if (writable)
            return new DocxSession(WordprocessingDocument.Open(path, true, Settings), true, null);
        var ms = LoadCopy(path);
        return new DocxSession(WordprocessingDocument.Open(ms, false, Settings), false, ms);
    }
    public override DocumentType Type => DocumentType.Word;
    public override OpenXmlPackage Package => Document;
    /// <summary>
    /// Throws instead of returning null when the document has no main part; both custom XML Embed
    /// and Extract reach this.
    /// </summary>
    public override OpenXmlPartContainer CustomXmlHost =>
        Document.MainDocumentPart ?? throw new InvalidDataException(Loc.T("Hiányzó fő dokumentumrész."));
    public override CustomFilePropertiesPart? CustomPropertiesPart => Document.CustomFilePropertiesPart;
    public override CustomFilePropertiesPart AddCustomPropertiesPart() =>
        Document.AddCustomFilePropertiesPart();
}

public sealed class XlsxSession : OpenXmlSession
{
    public SpreadsheetDocument Document { get; }
    private XlsxSession(SpreadsheetDocument d, bool writable, MemoryStream? ms) : base(writable, ms) => Document = d;

    /// <summary>
    /// Follows the same open rules as DocxSession.Open.
    /// </summary>
    public static XlsxSession Open(string path, bool writable)
    {
        if (writable)
            return new XlsxSession(SpreadsheetDocument.Open(path, true, Settings), true, null);
        var ms = LoadCopy(path);
        return new XlsxSession(SpreadsheetDocument.Open(ms, false, Settings), false, ms);
    }
    public override DocumentType Type => DocumentType.Excel;
    public override OpenXmlPackage Package => Document;
    /// <summary>
    /// The workbook part hosts custom XML; a missing workbook part throws InvalidDataException.
    /// </summary>
    public override OpenXmlPartContainer CustomXmlHost =>
        Document.WorkbookPart ?? throw new InvalidDataException(Loc.T("Hiányzó munkafüzet-rész."));
    public override CustomFilePropertiesPart? CustomPropertiesPart => Document.CustomFilePropertiesPart;
    public override CustomFilePropertiesPart AddCustomPropertiesPart() =>
        Document.AddCustomFilePropertiesPart();
}
