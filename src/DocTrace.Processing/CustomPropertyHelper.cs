/*
 * Stores a stamp code in Office Open XML documents in two places that do not show in the content:
 * string custom document properties, and standalone custom XML parts attached to the main document
 * or workbook part. Each Embed loops count times, writes one unit per pass and returns a slot
 * string naming where the unit went. Each Extract scans the same place and keeps only entries
 * whose name or root namespace matches and whose value PayloadCodec.LooksLikeStamp accepts. Both
 * families cast the session to OpenXmlSession, and the Word and Excel subclasses differ only in
 * StrategyId and DocumentType.
 */
using System.Collections.Generic;
using System.Linq;
using DocTrace.Domain;
using DocTrace.Watermark;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.VariantTypes;
using CustomProps = DocumentFormat.OpenXml.CustomProperties;

namespace DocTrace.Processing;

/// <summary>Egyedi dokumentumtulajdonságok (docProps/custom.xml) olvasása és írása.</summary>
internal static class CustomPropertyHelper
{
    /// <summary>
    /// Format identifier written on every property that Set creates.
    /// </summary>
    private const string FormatId = "{D5CDD505-2E9C-101B-9397-08002B2CF9AE}";

    /// <summary>
    /// Yields pairs lazily, so the part is read only when enumerated. A missing part or missing
    /// Properties root yields nothing. The value comes from the first VTLPWSTR child, the type Set
    /// writes, and falls back to the element's whole inner text for other variant types. Properties
    /// without a name are skipped.
    /// </summary>
    public static IEnumerable<(string Name, string Value)> Read(OpenXmlSession s)
    {
        var props = s.CustomPropertiesPart?.Properties;
        if (props is null) yield break;
        foreach (var p in props.Elements<CustomProps.CustomDocumentProperty>())
        {
            var value = p.GetFirstChild<VTLPWSTR>()?.Text ?? p.InnerText;
            var name = p.Name?.Value;
            if (name is not null) yield return (name, value);
        }
    }

    /// <summary>Meglévő azonos nevű tulajdonság felülírása.</summary>
    public static void Set(OpenXmlSession s, string name, string value)
    {
        // Creates the custom properties part on first use. A freshly added part may have no root
        // element, so one is created before the properties are searched.
        var part = s.CustomPropertiesPart ?? s.AddCustomPropertiesPart();
        part.Properties ??= new CustomProps.Properties();
        var props = part.Properties;
        // Only the first property with this name is removed, so a name that is already duplicated
        // keeps its later copies. The new value is appended at the end rather than put back in the
        // old position.
        props.Elements<CustomProps.CustomDocumentProperty>()
             .FirstOrDefault(p => (string?)p.Name == name)?.Remove();
        // The next id is one above the current maximum, with missing ids counted as 1; an empty
        // list gives 1 + 1 = 2. For example, existing ids 2 and 5 give 6. The id is computed after
        // the removal, so overwriting the highest-numbered property reuses its id. Math.Max keeps
        // the result at least 2 even if the stored ids are lower.
        int pid = props.Elements<CustomProps.CustomDocumentProperty>()
                       .Select(p => p.PropertyId?.Value ?? 1).DefaultIfEmpty(1).Max() + 1;
        props.AppendChild(new CustomProps.CustomDocumentProperty(new VTLPWSTR(value))
        {
            FormatId = FormatId, PropertyId = Math.Max(2, pid), Name = name,
        });
        props.Save(); // a gyökérelem mentése nélkül a módosítás nem íródna ki a részbe
    }
}

/// <summary>Metaadat-pecsét: egyedi dokumentumtulajdonságok (docProps/custom.xml).
/// Dokumentumvizsgáló eltávolíthatja.</summary>
public abstract class OpenXmlMetadataStrategy : IWatermarkStrategy
{
    public abstract string StrategyId { get; }
    public int Version => 1;
    public StrategyFamily Family => StrategyFamily.Metadata;
    public abstract DocumentType DocumentType { get; }
    public string DisplayName => Loc.T("Metaadat (egyedi tulajdonság)");
    public string Description => Loc.T("Egyedi dokumentumtulajdonság hitelesített azonosítóval. Dokumentumvizsgáló eltávolíthatja.");
    public bool AffectsContent => false;
    public bool AffectsRendering => false;
    /// <summary>
    /// Three units by default, matching the fixed capacity below.
    /// </summary>
    public int DefaultMaxUnits => 3;
    /// <summary>
    /// Custom properties exist once per package, so only whole-document repetition is accepted.
    /// </summary>
    public bool Supports(RepetitionScope scope) => scope == RepetitionScope.Document;
    public int GetCapacity(IDocumentSession session) => 3;

    /// <summary>
    /// Extract uses an ordinal prefix match, so any property name that begins with this string is a
    /// candidate.
    /// </summary>
    public const string PropertyPrefix = "DocTrace.Stamp";

    /// <summary>
    /// Writes the same code under count names: unit 0 uses the bare prefix and later units add a
    /// 1-based suffix, so count 3 gives DocTrace.Stamp, DocTrace.Stamp.2 and DocTrace.Stamp.3.
    /// Because Set replaces by name, embedding again overwrites the earlier units instead of adding
    /// more. Set writes the part XML, but persisting the package still goes through the session's
    /// Save.
    /// </summary>
    public IReadOnlyList<string> Embed(IDocumentSession session, string code, int count)
    {
        var os = (OpenXmlSession)session;
        var slots = new List<string>();
        for (int i = 0; i < count; i++)
        {
            string name = i == 0 ? PropertyPrefix : $"{PropertyPrefix}.{i + 1}";
            CustomPropertyHelper.Set(os, name, code);
            slots.Add("docProps/custom.xml#" + name);
        }
        return slots;
    }

    /// <summary>
    /// Slots are built in the same "docProps/custom.xml#name" form that Embed returns, so the two
    /// can be matched.
    /// </summary>
    public IReadOnlyList<ExtractedStamp> Extract(IDocumentSession session) =>
        CustomPropertyHelper.Read((OpenXmlSession)session)
            .Where(p => p.Name.StartsWith(PropertyPrefix, StringComparison.Ordinal) &&
                        PayloadCodec.LooksLikeStamp(p.Value))
            .Select(p => new ExtractedStamp(StrategyId, "docProps/custom.xml#" + p.Name, p.Value))
            .ToList();
}

public sealed class DocxMetadataStrategy : OpenXmlMetadataStrategy
{
    public override string StrategyId => "Docx.Metadata";
    public override DocumentType DocumentType => DocumentType.Word;
}
public sealed class XlsxMetadataStrategy : OpenXmlMetadataStrategy
{
    public override string StrategyId => "Xlsx.Metadata";
    public override DocumentType DocumentType => DocumentType.Excel;
}

/// <summary>CustomXml hordozó: szabványos CustomXmlPart a fő dokumentum- vagy
/// munkafüzet-részhez kapcsolva, a kódot adatként tárolva; nem jelenik meg
/// a dokumentumban.</summary>
public abstract class OpenXmlCustomXmlStrategy : IWatermarkStrategy
{
    /// <summary>
    /// Extract recognises stamp parts by this root namespace alone, not by the element name.
    /// </summary>
    public const string Namespace = "urn:doctrace:stamp:v1";
    public abstract string StrategyId { get; }
    public int Version => 1;
    public StrategyFamily Family => StrategyFamily.CustomXml;
    public abstract DocumentType DocumentType { get; }
    public string DisplayName => Loc.T("Custom XML rész");
    public string Description => Loc.T("Szabványos XML-rész kapcsolattal és tartalomtípussal; nem jelenik meg a dokumentumban.");
    public bool AffectsContent => false;
    public bool AffectsRendering => false;
    public int DefaultMaxUnits => 10;
    public bool Supports(RepetitionScope scope) => scope == RepetitionScope.Document;
    /// <summary>
    /// Fixed at 50, above the default of 10 units.
    /// </summary>
    public int GetCapacity(IDocumentSession session) => 50;

    /// <summary>
    /// Throws through the session when the document has no main document or workbook part.
    /// </summary>
    private static OpenXmlPartContainer Host(IDocumentSession s) => ((OpenXmlSession)s).CustomXmlHost;
    /// <summary>
    /// Unknown host types yield no parts, so Extract returns an empty list instead of failing.
    /// </summary>
    private static IEnumerable<CustomXmlPart> Parts(OpenXmlPartContainer host) => host switch
    {
        MainDocumentPart m => m.CustomXmlParts,
        WorkbookPart w => w.CustomXmlParts,
        _ => [],
    };

    /// <summary>
    /// Each unit adds a new custom XML part, so embedding again adds parts beside the older ones
    /// rather than replacing them. The slots are the part URIs assigned by the SDK.
    /// </summary>
    public IReadOnlyList<string> Embed(IDocumentSession session, string code, int count)
    {
        var host = Host(session);
        var slots = new List<string>();
        for (int i = 0; i < count; i++)
        {
            // Any other host throws here; units added earlier in the loop stay in the package.
            var part = host switch
            {
                MainDocumentPart m => m.AddCustomXmlPart(CustomXmlPartType.CustomXml),
                WorkbookPart w => w.AddCustomXmlPart(CustomXmlPartType.CustomXml),
                _ => throw new NotSupportedException(),
            };
            // Builds a namespaced stamp root element with the code as its text. The unit attribute
            // holds the loop index and is not read back by Extract.
            var xml = new System.Xml.Linq.XDocument(
                new System.Xml.Linq.XDeclaration("1.0", "utf-8", "yes"),
                new System.Xml.Linq.XElement(
                    System.Xml.Linq.XName.Get("stamp", Namespace),
                    new System.Xml.Linq.XAttribute("unit", i),
                    code));
            using var ms = new MemoryStream();
            // UTF8Encoding(false) emits no byte-order mark, so the part starts directly with the
            // XML declaration.
            using (var w = System.Xml.XmlWriter.Create(ms, new System.Xml.XmlWriterSettings
                   { Encoding = new System.Text.UTF8Encoding(false) }))
                xml.Save(w);
            // The writer was disposed when its using block ended, so all buffered output is in the
            // stream before it is rewound. FeedData then copies the stream from position 0 into
            // the part.
            ms.Position = 0; part.FeedData(ms);
            slots.Add(part.Uri.ToString());
        }
        return slots;
    }

    public IReadOnlyList<ExtractedStamp> Extract(IDocumentSession session)
    {
        var found = new List<ExtractedStamp>();
        // Scans every custom XML part under the host, including parts written by other software.
        foreach (var part in Parts(Host(session)))
        {
            // A part that is not well-formed XML is skipped by the empty XmlException handler, so
            // one damaged part does not stop the scan. Other exceptions propagate.
            try
            {
                using var stream = part.GetStream(FileMode.Open, FileAccess.Read);
                // DTDs are prohibited and no resolver is set, so parsing cannot pull in external
                // entities.
                using var reader = System.Xml.XmlReader.Create(stream, new System.Xml.XmlReaderSettings
                {
                    DtdProcessing = System.Xml.DtdProcessing.Prohibit, XmlResolver = null,
                });
                var xml = System.Xml.Linq.XDocument.Load(reader);
                // Root.Value concatenates all descendant text. The value is trimmed before the
                // check, so whitespace around the code is tolerated.
                if (xml.Root?.Name.NamespaceName == Namespace &&
                    PayloadCodec.LooksLikeStamp(xml.Root.Value.Trim()))
                    found.Add(new ExtractedStamp(StrategyId, part.Uri.ToString(), xml.Root.Value.Trim()));
            }
            catch (System.Xml.XmlException) { }
        }
        return found;
    }
}

public sealed class DocxCustomXmlStrategy : OpenXmlCustomXmlStrategy
{
    public override string StrategyId => "Docx.CustomXml";
    public override DocumentType DocumentType => DocumentType.Word;
}
public sealed class XlsxCustomXmlStrategy : OpenXmlCustomXmlStrategy
{
    public override string StrategyId => "Xlsx.CustomXml";
    public override DocumentType DocumentType => DocumentType.Excel;
}
