using System.Globalization;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using DocumentFormat.OpenXml.Packaging;
using DocTrace.Domain;
using DocTrace.Watermark;
using W = DocumentFormat.OpenXml.Wordprocessing;
using S = DocumentFormat.OpenXml.Spreadsheet;

namespace DocTrace.Processing;

/// <summary>
/// The normalized hash of Word and Excel packages: one line per part reachable from the package, sorted by URI,
/// with its content type, kept relationships and content. It leaves out what the strategies write (custom
/// properties, DocTrace custom XML parts and whatever hangs below them, _DocTrace_ defined names) and what a save
/// rewrites by itself ([Content_Types].xml, package relationships, core and app properties).
/// </summary>
public abstract class OpenXmlProcessor : IDocumentProcessor
{
    public abstract DocumentType Type { get; }
    public abstract IDocumentSession Open(string path, bool writable);
    public abstract DocumentDescription Describe(IDocumentSession session);

    public string ComputeNormalizedHash(IDocumentSession session)
    {
        var lines = new SortedDictionary<string, string>(StringComparer.Ordinal);
        void Walk(OpenXmlPart part)
        {
            // A part reached twice (shared images, styles) is hashed once.
            if (Skip(part) || !lines.TryAdd(part.Uri.ToString(), "")) return;
            var kept = part.Parts.Where(c => !Skip(c.OpenXmlPart)).ToList();
            var rels = kept.Select(c => c.RelationshipId + ">" + c.OpenXmlPart.Uri)
                .Concat(part.ExternalRelationships.Select(r => r.Id + ">" + r.Uri))
                .Concat(part.HyperlinkRelationships.Select(r => r.Id + ">" + r.Uri))
                .Order(StringComparer.Ordinal);
            lines[part.Uri.ToString()] = $"{part.ContentType} {string.Join(",", rels)} {ContentHash(part)}";
            foreach (var c in kept) Walk(c.OpenXmlPart);
        }
        foreach (var p in ((OpenXmlSession)session).Package.Parts) Walk(p.OpenXmlPart);
        return Hashing.Sha256Hex(string.Join("\n", lines.Select(l => l.Key + " " + l.Value)));
    }

    private static bool Skip(OpenXmlPart part) =>
        part is CustomFilePropertiesPart or CoreFilePropertiesPart or ExtendedFilePropertiesPart
        || part is CustomXmlPart && TryLoad(part)?.Root?.Name.NamespaceName == OpenXmlCustomXmlStrategy.Namespace;

    private static XDocument? TryLoad(OpenXmlPart part)
    {
        try { using var s = part.GetStream(FileMode.Open, FileAccess.Read); return Load(s); }
        catch (XmlException) { return null; }
    }

    private static XDocument Load(Stream s) => XDocument.Load(XmlReader.Create(s, new XmlReaderSettings
        { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }));

    /// <summary>
    /// XML is hashed in a canonical text (expanded names, attributes sorted, no namespace declarations), because a
    /// part the SDK saves from its DOM (the workbook after a named range) comes back with other formatting and
    /// attribute order.
    /// </summary>
    private static string ContentHash(OpenXmlPart part)
    {
        using var s = part.GetStream(FileMode.Open, FileAccess.Read);
        if (!part.ContentType.EndsWith("xml", StringComparison.OrdinalIgnoreCase)) return Hashing.Sha256Hex(s);
        var root = Load(s).Root!;
        if (part is WorkbookPart)
        {
            XNamespace ns = root.Name.Namespace;
            root.Descendants(ns + "definedName").Where(d => ((string?)d.Attribute("name") ?? "")
                .StartsWith(XlsxNamedRangeStrategy.NamePrefix, StringComparison.OrdinalIgnoreCase)).Remove();
            // Embed creates the container when the source had none.
            root.Elements(ns + "definedNames").Where(d => !d.HasElements).Remove();
        }
        var sb = new StringBuilder();
        Canon(root, sb);
        return Hashing.Sha256Hex(sb.ToString());
    }

    private static void Canon(XElement e, StringBuilder sb)
    {
        sb.Append('<').Append(e.Name);
        foreach (var a in e.Attributes().Where(a => !a.IsNamespaceDeclaration).OrderBy(a => a.Name.ToString(), StringComparer.Ordinal))
            sb.Append(' ').Append(a.Name).Append("=\"").Append(a.Value).Append('"');
        sb.Append('>');
        foreach (var n in e.Nodes())
            if (n is XElement c) Canon(c, sb);
            else if (n is XText t) sb.Append(t.Value);
        sb.Append("</>");
    }
}

public sealed class DocxProcessor : OpenXmlProcessor
{
    public override DocumentType Type => DocumentType.Word;
    public override IDocumentSession Open(string path, bool writable) => DocxSession.Open(path, writable);
    public override DocumentDescription Describe(IDocumentSession session)
    {
        var body = ((DocxSession)session).Document.MainDocumentPart?.Document?.Body;
        return new(Loc.F("{0} bekezdés, {1} táblázat",
            body?.Descendants<W.Paragraph>().Count() ?? 0, body?.Descendants<W.Table>().Count() ?? 0));
    }
}

public sealed class XlsxProcessor : OpenXmlProcessor
{
    public override DocumentType Type => DocumentType.Excel;
    public override IDocumentSession Open(string path, bool writable) => XlsxSession.Open(path, writable);
    public override DocumentDescription Describe(IDocumentSession session) =>
        new(Loc.F("{0} munkalap", ((XlsxSession)session).Document.WorkbookPart?.Workbook?.Sheets?.Elements<S.Sheet>().Count() ?? 0));
}

public sealed class PdfProcessor : IDocumentProcessor
{
    public DocumentType Type => DocumentType.Pdf;
    public IDocumentSession Open(string path, bool writable) => PdfSession.Open(path, writable);

    /// <summary>
    /// Page count, then each page's size and text. The Info dictionary, the XMP packet and what a save regenerates
    /// (file ID, dates, producer, object layout) never enter it.
    /// </summary>
    public string ComputeNormalizedHash(IDocumentSession session)
    {
        var pages = ((PdfSession)session).Document.Pages;
        var sb = new StringBuilder().Append(pages.Count);
        for (int i = 0; i < pages.Count; i++)
        {
            var page = pages[i];
            sb.Append(CultureInfo.InvariantCulture, $"\n{page.Size.Width}x{page.Size.Height}\n").Append(page.ExtractText());
        }
        return Hashing.Sha256Hex(sb.ToString());
    }

    public DocumentDescription Describe(IDocumentSession session) =>
        new(Loc.F("{0} oldal", ((PdfSession)session).Document.Pages.Count));
}
