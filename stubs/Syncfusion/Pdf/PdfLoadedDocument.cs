// Stand-in for Syncfusion.Pdf.Parsing's PdfLoadedDocument and its form fields, handing on to PDFsharp
// opened in modify mode: metadata, pages for the content hash, signature fields, save.
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using P = PdfSharp.Pdf;

namespace Syncfusion.Pdf.Parsing;

public sealed class PdfLoadedDocument
{
    private readonly P.PdfDocument _doc;

    /// <summary>
    /// A document that needs a user or owner password fails here: PDFsharp's reader exception names
    /// the password, which is what callers look for. One encrypted with empty passwords opens.
    /// </summary>
    public PdfLoadedDocument(Stream file)
    {
        _doc = PdfReader.Open(file, PdfDocumentOpenMode.Modify);
        DocumentInformation = new PdfDocumentInformation(_doc, loaded: true);
        Pages = new PdfLoadedPageCollection(_doc);
        Form = PdfItems.Resolve(_doc.Internals.Catalog.Elements["/AcroForm"]) is PdfDictionary acro
            ? new PdfLoadedForm([.. PdfLoadedForm.Walk(PdfItems.Resolve(acro.Elements["/Fields"]) as PdfArray, null)])
            : null;
    }

    public PdfDocumentInformation DocumentInformation { get; }
    public PdfLoadedPageCollection Pages { get; }
    public PdfLoadedForm? Form { get; }

    public void Save(Stream stream) => DocumentInformation.Save(stream);

    public void Close(bool completely) => _doc.Dispose();
}

public sealed class PdfLoadedForm(IReadOnlyList<PdfLoadedField> fields)
{
    public IReadOnlyList<PdfLoadedField> Fields { get; } = fields;

    /// <summary>
    /// Every named field in the tree; the field type is inherited from the parent, and a signature
    /// counts as signed when its value is a signature dictionary.
    /// </summary>
    internal static IEnumerable<PdfLoadedField> Walk(PdfArray? kids, string? inheritedType)
    {
        foreach (var item in kids?.Elements ?? Enumerable.Empty<PdfItem>())
        {
            if (PdfItems.Resolve(item) is not PdfDictionary d) continue;
            var type = d.Elements.GetName("/FT") is { Length: > 0 } ft ? ft : inheritedType;
            if (d.Elements.ContainsKey("/T"))
                yield return type == "/Sig"
                    ? new PdfLoadedSignatureField(PdfItems.Resolve(d.Elements["/V"]) is PdfDictionary)
                    : new PdfLoadedField();
            foreach (var f in Walk(PdfItems.Resolve(d.Elements["/Kids"]) as PdfArray, type))
                yield return f;
        }
    }
}

public class PdfLoadedField;

public sealed class PdfLoadedSignatureField(bool isSigned) : PdfLoadedField
{
    public bool IsSigned { get; } = isSigned;
}
