using System.Collections.Generic;
using DocTrace.Domain;

namespace DocTrace.Watermark;

/// <summary>The strategy contract. Every concrete technique implements exactly this surface,
/// and the stamping and detection services program against it alone.</summary>
public interface IWatermarkStrategy
{
    string StrategyId { get; }
    int Version { get; }
    DocumentType DocumentType { get; }
    StrategyFamily Family { get; }
    string DisplayName { get; }
    string Description { get; }

    /// <summary>False means document bytes are untouched; the integrity path applies.</summary>
    bool AffectsContent { get; }

    /// <summary>False means nothing is perceptible; the rendering privacy warning applies.</summary>
    bool AffectsRendering { get; }

    /// <summary>
    /// A default limit only. GetCapacity gives the bound for one session and document, so the two
    /// values can differ, and Embed is handed its count separately.
    /// </summary>
    int DefaultMaxUnits { get; }

    /// <summary>
    /// This is the only place the contract reports which repetition scopes a technique handles, so
    /// it should be checked before choosing this strategy for a scope.
    /// </summary>
    bool Supports(RepetitionScope scope);

    /// <summary>Upper bound on distinct codes this strategy can mark with, given the session's
    /// organization decision and the document's own structure.</summary>
    int GetCapacity(IDocumentSession session);

    /// <summary>Embeds exactly <paramref name="count"/> stamps, assigning codes and locations. The
    /// session's assignment set must be empty (a session rolls back before re-embedding).</summary>
    IReadOnlyList<string> Embed(IDocumentSession session, string code, int count);

    /// <summary>Recovers stamp candidates from a document. Returns nothing for a document bearing
    /// none. Multiple results signal duplicated or shuffled content, which detection resolves
    /// rather than guesses at.</summary>
    IReadOnlyList<ExtractedStamp> Extract(IDocumentSession session);
}
