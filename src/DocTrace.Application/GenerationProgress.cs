namespace DocTrace.Application;

/// <summary>Live progress snapshot for the generation page.</summary>
public sealed record GenerationProgress(
    int Done,
    int Total,
    int Verified,
    int Failed,
    string Current);
