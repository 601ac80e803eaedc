/*
 * Maps the domain entities to a local SQLite file through EF Core, and AppEnvironment.CreateDb
 * builds its contexts with Create. Conventions convert every DateTime to UTC on write and mark it
 * as UTC on read. OnModelCreating adds indexes and uniqueness rules, and stores enum properties as
 * strings. It also sets the delete rules that decide which rows go along when a batch, copy,
 * profile or detection is removed, and which recipient deletions are refused.
 */
using DocTrace.Domain;
using Microsoft.EntityFrameworkCore;

namespace DocTrace.Infrastructure;

/// <summary>SQLite helyi adatbázis-környezet.</summary>
public sealed partial class DocTraceDbContext : DbContext
{
    public DocTraceDbContext(DbContextOptions<DocTraceDbContext> options) : base(options) { }

    public DbSet<DocumentBatch> DocumentBatches => Set<DocumentBatch>();
    public DbSet<DocumentCopy> DocumentCopies => Set<DocumentCopy>();
    public DbSet<Recipient> Recipients => Set<Recipient>();
    public DbSet<Delivery> Deliveries => Set<Delivery>();
    public DbSet<StampProfile> StampProfiles => Set<StampProfile>();
    public DbSet<StampProfileStrategy> StampProfileStrategies => Set<StampProfileStrategy>();
    public DbSet<CopyStampInstance> CopyStampInstances => Set<CopyStampInstance>();
    public DbSet<StampCapacityResult> StampCapacityResults => Set<StampCapacityResult>();
    public DbSet<DetectionLog> DetectionLogs => Set<DetectionLog>();
    public DbSet<DetectionStampResult> DetectionStampResults => Set<DetectionStampResult>();
    public DbSet<KeyRegistryEntry> KeyRegistry => Set<KeyRegistryEntry>();
    public DbSet<AuditLog> AuditLogs => Set<AuditLog>();
    public DbSet<ApplicationSetting> ApplicationSettings => Set<ApplicationSetting>();

    /// <summary>
    /// The connection string leaves pooling on, so connections stay open after disposal until
    /// SqliteConnection.ClearAllPools runs, which the backup and restore code calls.
    /// </summary>
    public static DocTraceDbContext Create(string dbPath) =>
        new(new DbContextOptionsBuilder<DocTraceDbContext>().UseSqlite($"Data Source={dbPath}").Options);

    /// <summary>SQLite a DateTime-ot a Kind elvesztésével tárolja, ezért minden DateTime mező UTC-ként
    /// íródik ki és olvasódik vissza.</summary>
    protected override void ConfigureConventions(ModelConfigurationBuilder b)
    {
        b.Properties<DateTime>().HaveConversion<UtcConverter>();
        b.Properties<DateTime?>().HaveConversion<NullableUtcConverter>();
    }

    /// <summary>
    /// On write, Utc values are kept, and Local and Unspecified values go through ToUniversalTime,
    /// which treats Unspecified as local. For example, 14:00 Local at UTC+2 is stored as 12:00. On
    /// read, the stored value is only relabelled as Utc, so it comes back as 12:00 Utc with no
    /// shift.
    /// </summary>
    private sealed class UtcConverter() : Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<DateTime, DateTime>(
        v => v.Kind == DateTimeKind.Utc ? v : v.ToUniversalTime(),
        v => DateTime.SpecifyKind(v, DateTimeKind.Utc));

    protected override void OnModelCreating(ModelBuilder m)
    {
        m.Entity<DocumentBatch>(e =>
        {
            // Non-unique indexes support lookups by original hash and ordering by creation time.
            e.HasIndex(x => x.OriginalHash);
            e.HasIndex(x => x.CreatedAt);
            // Deleting a batch deletes its copies, and through the copy rules below also their
            // stamp instances and deliveries.
            e.HasMany(x => x.Copies).WithOne(c => c.Batch).HasForeignKey(c => c.BatchId)
             .OnDelete(DeleteBehavior.Cascade);
            e.HasMany(x => x.CapacityResults).WithOne().HasForeignKey(c => c.BatchId)
             .OnDelete(DeleteBehavior.Cascade);
            // Enums are stored by member name, so renaming a member breaks existing rows while
            // reordering the values does not.
            e.Property(x => x.DocumentType).HasConversion<string>();
            e.Property(x => x.Status).HasConversion<string>();
        });

        m.Entity<DocumentCopy>(e =>
        {
            // A copy number may appear only once within a batch, and a copy token only once in the
            // whole table.
            e.HasIndex(x => new { x.BatchId, x.CopyNumber }).IsUnique();
            e.HasIndex(x => x.CopyToken).IsUnique();
            e.HasIndex(x => x.OutputHash);
            e.HasIndex(x => x.RecipientId);
            e.HasIndex(x => x.CreatedAt);
            // Deleting a recipient leaves its copies in place with a null RecipientId.
            e.HasOne(x => x.Recipient).WithMany().HasForeignKey(x => x.RecipientId).OnDelete(DeleteBehavior.SetNull);
            e.HasMany(x => x.StampInstances).WithOne().HasForeignKey(c => c.CopyId)
             .OnDelete(DeleteBehavior.Cascade);
            e.HasMany(x => x.Deliveries).WithOne(d => d.Copy).HasForeignKey(d => d.CopyId).OnDelete(DeleteBehavior.Cascade);
            e.Property(x => x.Status).HasConversion<string>();
            e.Property(x => x.ValidationStatus).HasConversion<string>();
        });

        m.Entity<Delivery>(e =>
        {
            // Restrict blocks deleting a recipient who still has deliveries, even though the
            // copies would only lose their link.
            e.HasOne(x => x.Recipient).WithMany().HasForeignKey(x => x.RecipientId).OnDelete(DeleteBehavior.Restrict);
        });

        m.Entity<Recipient>(e => e.HasIndex(x => x.Name));

        m.Entity<StampProfile>(e =>
        {
            // Removing a profile also removes its strategies.
            e.HasMany(x => x.Strategies).WithOne().HasForeignKey(x => x.ProfileId).OnDelete(DeleteBehavior.Cascade);
            e.Property(x => x.DocumentType).HasConversion<string>();
            e.Property(x => x.CapacityAction).HasConversion<string>();
        });

        m.Entity<StampProfileStrategy>(e =>
        {
            e.Property(x => x.Scope).HasConversion<string>();
            e.Property(x => x.Distribution).HasConversion<string>();
            e.Property(x => x.ErrorCorrection).HasConversion<string>();
        });

        m.Entity<CopyStampInstance>(e =>
        {
            e.Property(x => x.Status).HasConversion<string>();
        });

        m.Entity<DetectionLog>(e =>
        {
            // Stamp results belong to one detection and are deleted with it.
            e.HasMany(x => x.StampResults).WithOne().HasForeignKey(x => x.DetectionId).OnDelete(DeleteBehavior.Cascade);
            e.Property(x => x.Result).HasConversion<string>();
            // Finds earlier examinations of the same file by its hash.
            e.HasIndex(x => x.ExaminedFileHash);
        });

        m.Entity<DetectionStampResult>(e =>
        {
            e.Property(x => x.AuthStatus).HasConversion<string>();
        });

        m.Entity<KeyRegistryEntry>(e =>
        {
            // KeyId is the primary key here, not a conventional Id property.
            e.HasKey(x => x.KeyId);
            e.Property(x => x.Status).HasConversion<string>();
        });

        // Settings are keyed by their Key value, so each key holds exactly one row.
        m.Entity<ApplicationSetting>(e => e.HasKey(x => x.Key));
    }
}
