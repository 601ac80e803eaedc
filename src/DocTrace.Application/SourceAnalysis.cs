/*
 * Holds the outcome of inspecting a source file, including hashes, any stamps already present and
 * an error; CanStamp requires no error, a valid inspection and zero existing stamps.
 */
using DocTrace.Domain;
using DocTrace.Infrastructure;
using DocTrace.Processing;

namespace DocTrace.Application;

public sealed record SourceAnalysis(
    string Path,
    InspectionResult Inspection,
    string? OriginalHash,
    string? NormalizedHash,
    string Description,
    IReadOnlyList<DocTrace.Watermark.ExtractedStamp> ExistingStamps,
    string? Error)
{
    public bool CanStamp => Error is null && Inspection.IsValid && ExistingStamps.Count == 0;
    public DocumentType? Type => Inspection.Type;
}
