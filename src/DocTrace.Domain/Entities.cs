/*
 * Domain records for the stamping and tracing workflow. A DocumentBatch owns the DocumentCopy rows
 * made in one run and the StampCapacityResult rows its plan produced. Each copy owns its
 * CopyStampInstance rows and its Delivery history. A StampProfile owns its StampProfileStrategy
 * lines, and a DetectionLog owns the DetectionStampResult of each examined stamp. Children point
 * back to their parent through a Guid id and, where the parent is often read with them, a
 * navigation property. Keys, audit entries and settings are stand-alone rows.
 */
namespace DocTrace.Domain;

/// <summary>One stamping run: a source, a profile and the copies made from it.</summary>
public sealed class DocumentBatch
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public string OriginalFileName { get; set; } = "";
    public string OriginalPath { get; set; } = "";
    public string OriginalHash { get; set; } = "";
    /// <summary>Null when the source's content hash could not be computed.</summary>
    public string? NormalizedHash { get; set; }
    public DocumentType DocumentType { get; set; }
    public DateTime CreatedAt { get; set; }
    public string OutputDirectory { get; set; } = "";
    /// <summary>
    /// The tests fill this with templates such as "{név}_{sorszám}", which for a source named
    /// forras.docx gives forras_001.docx, forras_002.docx and so on.
    /// </summary>
    public string FileNameTemplate { get; set; } = "";
    public string ProfileName { get; set; } = "";
    /// <summary>The profile's portable JSON at the time of the run, so later edits do not rewrite history.</summary>
    public string ProfileSnapshot { get; set; } = "";
    /// <summary>
    /// Matches a KeyRegistryEntry.KeyId. The tests show copies stamped before a key rotation still
    /// verifying, because the old key stays readable.
    /// </summary>
    public string KeyId { get; set; } = "";
    public int AlgorithmVersion { get; set; }
    public BatchStatus Status { get; set; }
    /// <summary>
    /// Can exceed Copies.Count. In the tests, a run of 5 cancelled after the first copy keeps one
    /// copy while the batch records 5 requested.
    /// </summary>
    public int RequestedCopies { get; set; }
    public List<DocumentCopy> Copies { get; set; } = new();
    public List<StampCapacityResult> CapacityResults { get; set; } = new();
}

public sealed class DocumentCopy
{
    public Guid Id { get; set; }
    public Guid BatchId { get; set; }
    /// <summary>
    /// null! only silences the nullable warning. The reference stays null until the batch is loaded
    /// or assigned, and BatchId is what links the row.
    /// </summary>
    public DocumentBatch Batch { get; set; } = null!;
    /// <summary>
    /// Starts at 1 and shows zero-padded in the file name: copy 2 is written as forras_002.docx in
    /// the tests.
    /// </summary>
    public int CopyNumber { get; set; }
    public string CopyToken { get; set; } = "";
    public string OutputFileName { get; set; } = "";
    /// <summary>Set only once the copy is published.</summary>
    public string? OutputHash { get; set; }
    public DateTime CreatedAt { get; set; }
    public CopyStatus Status { get; set; }
    public ValidationStatus ValidationStatus { get; set; }
    public string? Error { get; set; }
    /// <summary>
    /// The current holder only. Unassigning clears it, while the earlier Delivery rows stay with
    /// RevokedAt set.
    /// </summary>
    public Guid? RecipientId { get; set; }
    public Recipient? Recipient { get; set; }
    public List<CopyStampInstance> StampInstances { get; set; } = new();
    public List<Delivery> Deliveries { get; set; } = new();
}

public sealed class Recipient
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
}

/// <summary>One handover of a copy; a revoked delivery stays as history.</summary>
public sealed class Delivery
{
    public Guid Id { get; set; }
    public Guid CopyId { get; set; }
    public DocumentCopy Copy { get; set; } = null!;
    public Guid RecipientId { get; set; }
    public Recipient Recipient { get; set; } = null!;
    public DateTime DeliveredAt { get; set; }
    public string Operator { get; set; } = "";
    public string? Notes { get; set; }
    /// <summary>
    /// Null marks the current delivery. Assigning the copy to someone else sets this on the
    /// previous one, so at most one open delivery is expected per copy.
    /// </summary>
    public DateTime? RevokedAt { get; set; }
}

public sealed class StampProfile
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    /// <summary>Factory names are stored in Hungarian and shown translated; own names as typed. Not mapped.</summary>
    public string DisplayName => IsFactory ? Loc.T(Name) : Name;
    public DocumentType DocumentType { get; set; }
    public bool IsFactory { get; set; }
    public bool StrictContent { get; set; }
    public bool StrictVisual { get; set; }
    public bool VerifyAfterStamping { get; set; }
    public InsufficientCapacityAction CapacityAction { get; set; }
    /// <summary>
    /// In the tests, a duplicated own profile reads back as version 2 after its first save.
    /// </summary>
    public int Version { get; set; }
    public DateTime UpdatedAt { get; set; }
    public List<StampProfileStrategy> Strategies { get; set; } = new();
}

public sealed class StampProfileStrategy
{
    public Guid Id { get; set; }
    public Guid ProfileId { get; set; }
    public string StrategyId { get; set; } = "";
    public int Version { get; set; } = 1;
    public bool Enabled { get; set; }
    public bool Required { get; set; }
    /// <summary>
    /// With MinCount and MaxCount this drives CapacityPlanner. For example, asking 5 units of a
    /// method that holds 3 gives 3 planned under ReduceToMinimum when MinCount is 3, and no plan
    /// when it is 4.
    /// </summary>
    public int RepetitionCount { get; set; }
    public int MinCount { get; set; }
    /// <summary>
    /// Caps how much a line may take on as a substitute. If a 2-unit shortfall is moved onto a line
    /// asking 1, that line needs 3, so a maximum of 2 blocks the plan.
    /// </summary>
    public int? MaxCount { get; set; }
    public RepetitionScope Scope { get; set; }
    public DistributionMode Distribution { get; set; }
    public ErrorCorrectionLevel ErrorCorrection { get; set; }
    /// <summary>
    /// Only when this is set may the line's shortfall be moved to another line under
    /// InsufficientCapacityAction.Substitute.
    /// </summary>
    public bool AllowFallback { get; set; }
    /// <summary>
    /// Orders the lines; the tests set it to the list index, and the plan's lines come back in that
    /// order.
    /// </summary>
    public int Priority { get; set; }
    /// <summary>
    /// Method-specific settings as JSON; the default is an empty object.
    /// </summary>
    public string ParametersJson { get; set; } = "{}";
}

public sealed class CopyStampInstance
{
    public Guid Id { get; set; }
    public Guid CopyId { get; set; }
    public string StrategyId { get; set; } = "";
    public int Version { get; set; }
    public int UnitIndex { get; set; }
    public string Locator { get; set; } = "";
    public string ExpectedCodeRef { get; set; } = "";
    public StampInstanceStatus Status { get; set; }
    public DateTime? VerifiedAt { get; set; }
}

public sealed class StampCapacityResult
{
    public Guid Id { get; set; }
    public Guid BatchId { get; set; }
    public string StrategyId { get; set; } = "";
    public int Requested { get; set; }
    public int Planned { get; set; }
    /// <summary>
    /// What the document can hold for this method, which may differ from Planned. For example,
    /// Available 3 with Planned 0 when Abort refuses a request of 5.
    /// </summary>
    public int Available { get; set; }
    public string Reason { get; set; } = "";
    public string PlanJson { get; set; } = "{}";
}

public sealed class DetectionLog
{
    public Guid Id { get; set; }
    public string ExaminedFileName { get; set; } = "";
    public string ExaminedFileHash { get; set; } = "";
    public DateTime DetectedAt { get; set; }
    public DetectionResult Result { get; set; }
    /// <summary>
    /// Stays null when no issued copy could be named for the examined file.
    /// </summary>
    public Guid? CandidateCopyId { get; set; }
    public string ToolVersion { get; set; } = "";
    public string ReportJson { get; set; } = "{}";
    public List<DetectionStampResult> StampResults { get; set; } = new();
}

public sealed class DetectionStampResult
{
    public Guid Id { get; set; }
    public Guid DetectionId { get; set; }
    public string StrategyId { get; set; } = "";
    public string? Locator { get; set; }
    public Guid? CandidateId { get; set; }
    public AuthStatus AuthStatus { get; set; }
    public bool ContentMatch { get; set; }
    public string EvidenceJson { get; set; } = "{}";
}

/// <summary>An HMAC key; the key bytes are stored only in their DPAPI-protected form.</summary>
public sealed class KeyRegistryEntry
{
    public string KeyId { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public KeyStatus Status { get; set; }
    public byte[] ProtectedKey { get; set; } = [];
}

public sealed class AuditLog
{
    public long Id { get; set; }
    public DateTime At { get; set; }
    public string Action { get; set; } = "";
    public string ObjectRef { get; set; } = "";
    public string Result { get; set; } = "";
}

public sealed class ApplicationSetting
{
    public string Key { get; set; } = "";
    public string Value { get; set; } = "";
}

public sealed record InspectionResult(bool IsValid, DocumentType? Type, long Size, string? Error, IReadOnlyList<string> Warnings);

public sealed record DocumentDescription(string Summary);
