// Stand-in for Syncfusion's PdfDocumentInformation: the PDF Info dictionary (title, creator, custom
// keys) and the document's XMP packet, handing on to PDFsharp's Info dictionary and catalog.
using System.Collections;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using Syncfusion.Pdf.Xmp;
using P = PdfSharp.Pdf;

namespace Syncfusion.Pdf;

public sealed class PdfDocumentInformation
{
    private readonly P.PdfDocument _doc;
    // The packet as loaded, written back unchanged when nobody touched it, so that PDFsharp's own
    // packet does not replace a document's XMP.
    private readonly byte[]? _packet;
    private XmpMetadata? _xmp;

    internal PdfDocumentInformation(P.PdfDocument doc, bool loaded)
    {
        _doc = doc;
        _packet = loaded ? XmpMetadata.Read(doc) : null;
        CustomMetadata = new CustomMetadata(doc.Info);
    }

    public string Title { set => _doc.Info.Title = value; }
    public string Creator { set => _doc.Info.Creator = value; }
    public CustomMetadata CustomMetadata { get; }

    /// <summary>Parsed from the document's packet on first use; an empty packet when there is none.</summary>
    public XmpMetadata XmpMetadata => _xmp ??= XmpMetadata.Load(_packet);

    internal void Save(Stream stream) => XmpMetadata.Save(_doc, _xmp?.ToBytes() ?? _packet, stream);
}

/// <summary>The Info dictionary's keys other than the standard ones, without their leading slash.</summary>
public sealed class CustomMetadata : IEnumerable<KeyValuePair<string, string>>
{
    private static readonly HashSet<string> Standard =
        ["/Title", "/Author", "/Subject", "/Keywords", "/Creator", "/Producer", "/CreationDate", "/ModDate", "/Trapped"];
    private readonly PdfDictionary _info;

    internal CustomMetadata(PdfDictionary info) => _info = info;

    /// <summary>Assigning replaces an existing key.</summary>
    public string this[string key] { set => _info.Elements["/" + key] = new PdfString(value); }

    public IEnumerator<KeyValuePair<string, string>> GetEnumerator() => _info.Elements.Keys
        .Where(k => !Standard.Contains(k))
        .Select(k => new KeyValuePair<string, string>(k[1..], Text(_info.Elements[k])))
        .ToList().GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    // Other producers may store a custom value as a number, a name or an indirect object.
    private static string Text(PdfItem? item) => PdfItems.Resolve(item) switch
    {
        PdfString s => s.Value,
        var other => other?.ToString() ?? "",
    };
}

internal static class PdfItems
{
    /// <summary>Follows an indirect reference to its object.</summary>
    internal static PdfItem? Resolve(PdfItem? item) => item is PdfReference r ? r.Value : item;
}
