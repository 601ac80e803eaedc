using System;

namespace DocTrace.Application
{
    /// <summary>
    /// Identifying details of one issued copy (no image data).
    /// </summary>
    public sealed record CopyInfo(
        Guid CopyId,
        int CopyNumber,
        Guid BatchId,
        string BatchName,
        int BatchSize,
        string OutputFileName,
        string? Recipient,
        DateTime? DeliveredAtUtc,
        string KeyId,
        string? OriginalFileName,
        string? OutputHash);
}
