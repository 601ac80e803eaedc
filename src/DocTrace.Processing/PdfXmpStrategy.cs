/*
 * Stores a stamp code as properties of a custom XMP schema in a PDF's metadata packet and reads
 * them back. Embed adds numbered properties to that schema on the session's document. Extract
 * walks the whole XMP tree and collects any element or attribute in the doctrace namespace whose
 * local name starts with Stamp and whose value looks like a stamp. Reference strings take the form
 * XMP/doctrace:Stamp, XMP/doctrace:Stamp2 and so on.
 */
using System.Xml.Linq;
using Syncfusion.Pdf;
using Syncfusion.Pdf.Xmp;
using DocTrace.Domain;
using DocTrace.Watermark;

namespace DocTrace.Processing;

/// <summary>XMP csomag saját névtérrel. Optimalizálás eltávolíthatja.</summary>
public sealed class PdfXmpStrategy : IWatermarkStrategy
{
    public const string Ns = "urn:doctrace:stamp:v1";
    public const string NsPrefix = "doctrace";
    public string StrategyId => "Pdf.Xmp";
    public int Version => 1;
    public DocumentType DocumentType => DocumentType.Pdf;
    public StrategyFamily Family => StrategyFamily.Metadata;
    public string DisplayName => Loc.T("XMP metaadat (saját névtér)");
    public string Description => Loc.T("Szabványos XMP-csomag saját névtérrel. Optimalizálás eltávolíthatja.");
    public bool AffectsContent => false;
    public bool AffectsRendering => false;
    public int DefaultMaxUnits => 3;
    public bool Supports(RepetitionScope scope) => scope == RepetitionScope.Document;
    public int GetCapacity(IDocumentSession session) => 3;

    public IReadOnlyList<string> Embed(IDocumentSession session, string code, int count)
    {
        // The null-forgiving operator assumes the document already exposes an XMP packet.
        var meta = ((PdfSession)session).Document.DocumentInformation.XmpMetadata!;
        var schema = new CustomSchema(meta, NsPrefix, Ns);
        var refs = new List<string>();
        for (var i = 0; i < count; i++)
        {
            // i=0 gives Stamp, i=1 Stamp2, i=2 Stamp3.
            var prop = i == 0 ? "Stamp" : $"Stamp{i + 1}";
            schema[prop] = code;
            refs.Add($"XMP/{NsPrefix}:{prop}");
        }
        return refs;
    }

    public IReadOnlyList<ExtractedStamp> Extract(IDocumentSession session)
    {
        var found = new List<ExtractedStamp>();
        var doc = ((PdfSession)session).Document.DocumentInformation.XmpMetadata?.XmlData;
        // With no packet or no root element, an empty list is returned.
        if (doc?.Root is null) return found;
        foreach (var el in doc.Root.DescendantsAndSelf()) // saját markerek — stamp-formátumúra szűrve
        {
            if (el.Name.NamespaceName == Ns && el.Name.LocalName.StartsWith("Stamp", StringComparison.Ordinal)
                && PayloadCodec.LooksLikeStamp(el.Value.Trim()))
                found.Add(new ExtractedStamp(StrategyId, $"XMP/{NsPrefix}:{el.Name.LocalName}", el.Value.Trim()));
            // Attributes are checked too, because RDF allows a simple property to be written as an
            // attribute instead of a child element.
            foreach (var a in el.Attributes())
                if (a.Name.NamespaceName == Ns && a.Name.LocalName.StartsWith("Stamp", StringComparison.Ordinal)
                    && PayloadCodec.LooksLikeStamp(a.Value))
                    found.Add(new ExtractedStamp(StrategyId, $"XMP/{NsPrefix}:{a.Name.LocalName}", a.Value.Trim()));
        }
        return found;
    }
}
