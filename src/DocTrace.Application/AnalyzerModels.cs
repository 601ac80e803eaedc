using System;
using DocTrace.Domain;

namespace DocTrace.Application
{
    /// <summary>
    /// One verifiable result: a single recovery strategy's reading of one
    /// document, independent of every other strategy.
    /// </summary>
    public sealed record LayerResult(
        string StrategyId,
        string DisplayName,
        StrategyFamily Family,
        int Embedded,
        int FoundValid,
        int Invalid,
        int OtherCopy);

    /// <summary>
    /// A per-position record of the evidence one strategy produced for a
    /// document, for the independent-verification report: where it was found,
    /// whether it validated, and the copy it points to, if any.
    /// </summary>
    public sealed record StampEvidence(
        string StrategyId,
        string Locator,
        AuthStatus Auth,
        Guid? CopyId,
        int? CopyNumber,
        string Note);
}
