/*
 * Immutable record of one detection run's outcome, holding the file hash, verdict, per-layer
 * results, stamp evidence and event log, with totals derived from the layers on each read.
 */
namespace DocTrace.Application;

using DocTrace.Domain;

/// <summary>Unified detection report.</summary>
public sealed record DetectionReport(
    Guid DetectionId, string FilePath, string FileHash, DocumentType? Type,
    DetectionResult Result, string Explanation, CopyInfo Copy,
    bool ExactHashMatch, bool? ContentMatch,
    IReadOnlyList<LayerResult> Layers, IReadOnlyList<StampEvidence> Evidence,
    IReadOnlyList<(DateTime At, string Event, string Detail)> Log,
    int Contradictions, DateTime DetectedAtUtc)
{
    /// <summary>
    /// Summed on every access rather than stored, so it follows Layers; an empty list gives 0.
    /// </summary>
    public int TotalEmbedded => Layers.Sum(l => l.Embedded);
    /// <summary>
    /// Adds each layer's FoundValid count, recomputed on each call like TotalEmbedded.
    /// </summary>
    public int TotalFound => Layers.Sum(l => l.FoundValid);
}
