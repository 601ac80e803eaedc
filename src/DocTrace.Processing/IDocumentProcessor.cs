/*
 * Per-format contract: open a file as a session, then hash or describe that open session.
 */
using DocTrace.Domain;
using DocTrace.Watermark;

namespace DocTrace.Processing;

public interface IDocumentProcessor
{
    DocumentType Type { get; }
    IDocumentSession Open(string path, bool writable);
    string ComputeNormalizedHash(IDocumentSession session);
    DocumentDescription Describe(IDocumentSession session);
}
