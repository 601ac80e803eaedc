/*
 * Stores a stamp code in hidden workbook-level defined names whose formula is only a quoted text
 * constant, and reads such names back. GetCapacity counts existing defined names against a ceiling
 * of 200. Embed picks unused numbered names, appends one hidden name per copy and saves the
 * workbook. Extract filters names by prefix and strips the quotes from their text before the stamp
 * check.
 */
using DocumentFormat.OpenXml.Spreadsheet;
using DocTrace.Domain;
using DocTrace.Watermark;

namespace DocTrace.Processing;

/// <summary>Rejtett, egyedi elnevezett tartomány szöveges konstanssal.</summary>
public sealed class XlsxNamedRangeStrategy : IWatermarkStrategy
{
    public const string NamePrefix = "_DocTrace_";
    public string StrategyId => "Xlsx.NamedRange";
    public int Version => 1;
    public DocumentType DocumentType => DocumentType.Excel;
    public StrategyFamily Family => StrategyFamily.Containment;
    public string DisplayName => Loc.T("Rejtett elnevezett tartomány");
    public string Description => Loc.T("Rejtett, egyedi név szöveges konstanssal; cellákra és képletekre nem hivatkozik.");
    public bool AffectsContent => false;
    public bool AffectsRendering => false;
    public int DefaultMaxUnits => 10;
    public bool Supports(RepetitionScope scope) => scope is RepetitionScope.Document or RepetitionScope.Package;

    public int GetCapacity(IDocumentSession session)
    {
        var wb = ((XlsxSession)session).Document.WorkbookPart?.Workbook;
        var existing = wb?.DefinedNames?.Elements<DefinedName>().Count() ?? 0;
        // Example: 195 existing names leave a capacity of 5, and 200 or more give 0.
        return Math.Max(0, 200 - existing);
    }

    public IReadOnlyList<string> Embed(IDocumentSession session, string code, int count)
    {
        var wb = ((XlsxSession)session).Document.WorkbookPart!.Workbook!;
        // Creates the DefinedNames element when the workbook has none, so there is a parent to
        // append to.
        wb.DefinedNames ??= new DefinedNames();
        // Case-insensitive set, because Excel treats defined names without regard to case.
        var used = wb.DefinedNames.Elements<DefinedName>()
            .Select(d => d.Name?.Value ?? "")
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var refs = new List<string>(); // hivatkozások (Excel zárójelei nélkül)
        var n = 1;
        for (var i = 0; i < count; i++)
        {
            string name;
            // Skips taken numbers: if _DocTrace_1 and _DocTrace_2 exist, count 2 yields
            // _DocTrace_3 and _DocTrace_4. Since n carries across iterations, no name is used
            // twice.
            do { name = $"{NamePrefix}{n++}"; } while (used.Contains(name));
            used.Add(name);
            // szöveges konstans — más cellára/képletre nem hivatkozik
            wb.DefinedNames.AppendChild(new DefinedName($"\"{code}\"")
            { Name = name, Hidden = true });
            refs.Add($"xl/workbook.xml#{name}");
        }
        // Saves the workbook so the appended names are written into the package.
        wb.Save();
        return refs;
    }

    public IReadOnlyList<ExtractedStamp> Extract(IDocumentSession session)
    {
        var wb = ((XlsxSession)session).Document.WorkbookPart?.Workbook;
        if (wb?.DefinedNames is null) return Array.Empty<ExtractedStamp>();
        // Trim followed by Trim('"') turns "CODE" back into CODE before the stamp check.
        return wb.DefinedNames.Elements<DefinedName>()
            .Where(d => d.Name?.Value?.StartsWith(NamePrefix, StringComparison.OrdinalIgnoreCase) == true)
            .Select(d => (nm: d.Name!.Value!, txt: d.Text?.Trim().Trim('"') ?? ""))
            .Where(x => PayloadCodec.LooksLikeStamp(x.txt))
            .Select(x => new ExtractedStamp(StrategyId, $"xl/workbook.xml#{x.nm}", x.txt))
            .ToList();
    }
}
