/*
 * Stores a stamp code as custom entries in a PDF's Info dictionary and finds it again. Embed
 * writes the same code under numbered keys on the session's loaded document. Extract scans every
 * custom entry and keeps those whose key starts with the prefix and whose value passes the stamp
 * check. Changes reach the file only when the session is saved.
 */
using Syncfusion.Pdf;
using DocTrace.Domain;
using DocTrace.Watermark;

namespace DocTrace.Processing;

/// <summary>Info szótár egyedi metaadat-kulcs.</summary>
public sealed class PdfInfoStrategy : IWatermarkStrategy
{
    public const string KeyPrefix = "DocTraceStamp";
    public string StrategyId => "Pdf.Info";
    public int Version => 1;
    public DocumentType DocumentType => DocumentType.Pdf;
    public StrategyFamily Family => StrategyFamily.Metadata;
    public string DisplayName => Loc.T("Info szótár (egyedi metaadat)");
    public string Description => Loc.T("Egyedi kulcs a PDF Info szótárban. Optimalizálás eltávolíthatja.");
    public bool AffectsContent => false;
    public bool AffectsRendering => false;
    public int DefaultMaxUnits => 3;
    public bool Supports(RepetitionScope scope) => scope == RepetitionScope.Document;
    /// <summary>
    /// Fixed at three, the same as DefaultMaxUnits, whatever the document holds.
    /// </summary>
    public int GetCapacity(IDocumentSession session) => 3;

    public IReadOnlyList<string> Embed(IDocumentSession session, string code, int count)
    {
        var info = ((PdfSession)session).Document.DocumentInformation;
        var refs = new List<string>();
        for (var i = 0; i < count; i++)
        {
            // Key names: i=0 gives DocTraceStamp, i=1 DocTraceStamp2, i=2 DocTraceStamp3; an
            // existing key with the same name is overwritten.
            var key = i == 0 ? KeyPrefix : $"{KeyPrefix}{i + 1}";
            info.CustomMetadata[key] = code;
            refs.Add($"/Info/{key}");
        }
        return refs;
    }

    public IReadOnlyList<ExtractedStamp> Extract(IDocumentSession session)
    {
        var info = ((PdfSession)session).Document.DocumentInformation;
        var found = new List<ExtractedStamp>();
        // Syncfusion IDictionary<String,String> – mindkét feldolgozási lehetőséget kezeljük.
        foreach (object entry in info.CustomMetadata)
        {
            // Entries of neither pair type give a null key and are skipped below.
            var (k, v) = entry is KeyValuePair<string, string> kvp ? (kvp.Key, kvp.Value)
                       : entry is System.Collections.DictionaryEntry de ? (de.Key?.ToString(), de.Value?.ToString())
                       : (null, null);
            // Ordinal prefix match, so DocTraceStamp, DocTraceStamp2 and similar keys qualify, but
            // only if the value looks like a stamp.
            if (k is not null && k.StartsWith(KeyPrefix, StringComparison.Ordinal)
                              && PayloadCodec.LooksLikeStamp(v))
                found.Add(new ExtractedStamp(StrategyId, $"/Info/{k}", v!));
        }
        return found;
    }
}
