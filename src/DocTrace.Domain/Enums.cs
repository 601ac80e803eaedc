namespace DocTrace.Domain;

// The first member of each enum is the default that new rows and factory profiles rely on.
// Enums are stored by name, so renaming a member breaks existing databases.
public enum DocumentType { Word, Excel, Pdf, PowerPoint }
public enum RepetitionScope { Document, Page, Paragraph, Section, Sheet, Package }
public enum DistributionMode { Automatic, Even, Random, Clustered }
public enum ErrorCorrectionLevel { None, Low, Medium, High }
public enum StrategyFamily { Metadata, CustomXml, Containment, Structural, SpacePattern, CharacterPosition, Visual }
public enum InsufficientCapacityAction { Abort, ReduceToMinimum, Substitute }
public enum BatchStatus { Running, Done, Partial, Failed, Cancelled, Interrupted }
public enum CopyStatus { Pending, Done, Failed }
public enum ValidationStatus { NotVerified, Passed, Failed }
public enum AuthStatus { ValidAuthentic, InvalidAuthentic, UnknownKey, Corrupt }
public enum StampInstanceStatus { Embedded, Verified }
public enum KeyStatus { Active, Revoked }
public enum DetectionResult { NotIdentifiable, ExactFileMatch, AuthenticatedIdentity, MultiLayerMatch, PartialOrUnverified, ConflictOrInvalid }
