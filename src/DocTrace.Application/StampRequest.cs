/*
 * Parameters for one stamping run: source, copy count, numbering, naming, output, profile and
 * operator.
 */
namespace DocTrace.Application;

public sealed record StampRequest(
    string SourcePath,
    int CopyCount,
    int StartNumber,
    string FileNameTemplate,
    string OutputDirectory,
    Guid ProfileId,
    bool DeviationsApproved,
    string? BatchName = null,
    string Operator = "");
