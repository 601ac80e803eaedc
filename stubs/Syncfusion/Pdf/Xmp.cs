// Stand-in for Syncfusion.Pdf.Xmp: the document's XMP packet as an XDocument and a custom schema that
// writes properties in its own namespace, kept in the catalog's /Metadata stream.
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using P = PdfSharp.Pdf;

namespace Syncfusion.Pdf.Xmp;

public sealed class XmpMetadata
{
    internal static readonly XNamespace Rdf = "http://www.w3.org/1999/02/22-rdf-syntax-ns#";
    private static readonly XNamespace X = "adobe:ns:meta/";

    private XmpMetadata(XDocument xml) => XmlData = xml;

    public XDocument XmlData { get; }

    /// <summary>The packet's bytes as stored in the document, or null when it has none.</summary>
    internal static byte[]? Read(P.PdfDocument doc) =>
        PdfItems.Resolve(doc.Internals.Catalog.Elements["/Metadata"]) is PdfDictionary { Stream: { } s } ? s.UnfilteredValue : null;

    internal static XmpMetadata Load(byte[]? packet)
    {
        if (packet is not null)
        {
            try
            {
                return new XmpMetadata(XDocument.Parse(Encoding.UTF8.GetString(packet).TrimStart('\uFEFF', '\0')));
            }
            catch (XmlException)
            {
                // A broken packet is replaced by a fresh one rather than failing the whole document.
            }
        }
        return new XmpMetadata(new XDocument(
            new XProcessingInstruction("xpacket", "begin=\"\uFEFF\" id=\"W5M0MpCehiHzreSzNTczkc9d\""),
            new XElement(X + "xmpmeta", new XAttribute(XNamespace.Xmlns + "x", X.NamespaceName),
                new XElement(Rdf + "RDF", new XAttribute(XNamespace.Xmlns + "rdf", Rdf.NamespaceName))),
            new XProcessingInstruction("xpacket", "end=\"w\"")));
    }

    internal byte[] ToBytes() => Encoding.UTF8.GetBytes(XmlData.ToString(SaveOptions.DisableFormatting));

    /// <summary>
    /// PDFsharp replaces /Metadata with a packet of its own on every save, with no option to keep
    /// another. So the document is saved first and the given packet appended as an incremental
    /// update that redefines the object the catalog's /Metadata points to.
    /// </summary>
    internal static void Save(P.PdfDocument doc, byte[]? packet, Stream stream)
    {
        using var ms = new MemoryStream();
        doc.Save(ms, false);
        if (packet is not null && doc.Internals.Catalog.Elements["/Metadata"] is PdfReference meta)
        {
            // The trailer is in the last few hundred bytes PDFsharp wrote.
            var n = (int)Math.Min(ms.Length, 4096);
            var tail = Encoding.Latin1.GetString(ms.GetBuffer(), (int)ms.Length - n, n);
            tail = tail[tail.LastIndexOf("trailer", StringComparison.Ordinal)..];
            var prev = Regex.Match(tail, @"startxref\s+(\d+)").Groups[1].Value;
            var trailer = Regex.Replace(Regex.Match(tail, @"<<.*>>", RegexOptions.Singleline).Value, @"/Prev\s+\d+", "");
            // PDFsharp rewinds the stream after saving; the update goes at its end.
            ms.Position = ms.Length;
            var at = ms.Length + 1;
            Write(ms, $"\n{meta.ObjectNumber} 0 obj\n<</Type/Metadata/Subtype/XML/Length {packet.Length}>>\nstream\n");
            ms.Write(packet);
            Write(ms, "\nendstream\nendobj\n");
            var xref = ms.Length;
            Write(ms, $"xref\n0 1\n0000000000 65535 f \n{meta.ObjectNumber} 1\n{at:D10} 00000 n \n" +
                      $"trailer\n<</Prev {prev}{trailer[2..]}\nstartxref\n{xref}\n%%EOF\n");
        }
        ms.Position = 0;
        ms.CopyTo(stream);
    }

    private static void Write(Stream s, string text) => s.Write(Encoding.Latin1.GetBytes(text));
}

/// <summary>Properties in their own namespace, kept in an rdf:Description that declares the prefix.</summary>
public sealed class CustomSchema
{
    private readonly XNamespace _ns;
    private readonly XElement _description;

    public CustomSchema(XmpMetadata xmp, string xmlPrefix, string xmlNamespace)
    {
        _ns = xmlNamespace;
        var root = xmp.XmlData.Root!;
        var rdf = root.DescendantsAndSelf(XmpMetadata.Rdf + "RDF").FirstOrDefault() ?? root;
        _description = rdf.Elements(XmpMetadata.Rdf + "Description")
            .FirstOrDefault(d => d.Attribute(XNamespace.Xmlns + xmlPrefix)?.Value == xmlNamespace)
            ?? AddDescription(rdf, xmlPrefix, xmlNamespace);
    }

    /// <summary>Assigning replaces the property's earlier value.</summary>
    public string this[string name] { set => _description.SetElementValue(_ns + name, value); }

    private static XElement AddDescription(XElement rdf, string prefix, string ns)
    {
        var d = new XElement(XmpMetadata.Rdf + "Description", new XAttribute(XmpMetadata.Rdf + "about", ""),
            new XAttribute(XNamespace.Xmlns + prefix, ns));
        rdf.Add(d);
        return d;
    }
}
