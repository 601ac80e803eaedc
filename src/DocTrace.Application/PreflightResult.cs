using DocTrace.Watermark;

namespace DocTrace.Application;

/// <summary>
/// Pre-Start validation. <see cref="Errors"/> are blocking:
/// Start is disabled until none remain. <see cref="Warnings"/> are informational
/// and do not block Start.
/// </summary>
public sealed record PreflightResult(
    CapacityPlan? Plan,
    IReadOnlyList<string> Errors,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<string> FileNames)
{
    /// <summary>True when generation may start.</summary>
    public bool CanStart => Errors.Count == 0 && Plan is { Feasible: true };
}
