using DocTrace.Domain;
using DocTrace.Watermark;

namespace DocTrace.Processing;

/// <summary>One processor per document type, and the strategies the Processing part defines.</summary>
public sealed class ProcessorRegistry
{
    private readonly Dictionary<DocumentType, IDocumentProcessor> _map;
    private ProcessorRegistry(IEnumerable<IDocumentProcessor> processors) => _map = processors.ToDictionary(p => p.Type);

    public static ProcessorRegistry CreateDefault() => new([new DocxProcessor(), new XlsxProcessor(), new PdfProcessor()]);

    /// <summary>PowerPoint has strategies planned but no processor, so it ends here with a readable message.</summary>
    public IDocumentProcessor Get(DocumentType type) => _map.TryGetValue(type, out var p) ? p
        : throw new NotSupportedException(Loc.F("Ehhez a dokumentumtípushoz nincs feldolgozó: {0}", type));

    public static StrategyRegistry CreateDefaultStrategies() => new([
        new DocxMetadataStrategy(), new DocxCustomXmlStrategy(),
        new XlsxMetadataStrategy(), new XlsxCustomXmlStrategy(), new XlsxNamedRangeStrategy(),
        new PdfInfoStrategy(), new PdfXmpStrategy(),
    ]);
}
