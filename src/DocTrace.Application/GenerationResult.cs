namespace DocTrace.Application;

/// <summary>Outcome of a generation run.</summary>
public sealed record GenerationResult(
    Guid BatchId,
    int Succeeded,
    int Failed,
    bool Cancelled,
    IReadOnlyList<string> Errors,
    string OutputDirectory);
