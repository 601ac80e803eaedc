/*
 * Defines immutable positional records that bundle summary data for batches, individual copies,
 * deliveries and overall counts, using document types and statuses from the Domain namespace.
 */
using DocTrace.Domain;

namespace DocTrace.Application;

public sealed record BatchSummary(Guid Id, string Name, string OriginalFileName, DocumentType Type, DateTime CreatedAtUtc, string ProfileName, BatchStatus Status, int Requested, int Ready, int Failed, int Assigned, string OutputDirectory, string KeyId);
/// <summary>
/// Recipient, DeliveredAtUtc and Error are nullable, so a row can hold a copy with no recorded
/// delivery or error.
/// </summary>
public sealed record CopyRow(Guid Id, int CopyNumber, string FileName, string Hash, CopyStatus Status, ValidationStatus Validation, string? Recipient, DateTime? DeliveredAtUtc, int Units, string? Error);
public sealed record DeliveryRow(DateTime DeliveredAtUtc, string Recipient, string Operator, string? Notes, DateTime? RevokedAtUtc);
public sealed record Stats(int Batches, int Copies, int Assigned, string ActiveKeyId);
