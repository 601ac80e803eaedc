/*
 * Manages the local data folder that holds the SQLite database, the daily log files and the
 * backups, and copies whole databases into and out of it. The constructor creates the folder tree,
 * so every path property points into an existing directory. ConfigureLogging and
 * InitializeDatabase are called separately, and InitializeDatabase must run before contexts from
 * CreateDb are used against a new file. Backup copies the live database with the SQLite backup
 * API, and Restore first calls Backup for a safety copy and then copies in the other direction.
 */
using System.IO;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace DocTrace.Infrastructure;

/// <summary>Az alkalmazás helyi adatkönyvtára, továbbá biztonsági mentés és visszaállítás.</summary>
public sealed class AppEnvironment
{
    public string DataDirectory { get; }
    public string DatabasePath => Path.Combine(DataDirectory, "doctrace.db");
    public string LogDirectory => Path.Combine(DataDirectory, "logs");
    public string BackupDirectory => Path.Combine(DataDirectory, "backups");

    public AppEnvironment(string? dataDirectory = null)
    {
        // When no folder is given, the data goes into a DocTrace subfolder of the user's local
        // application data folder.
        DataDirectory = dataDirectory ??
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DocTrace");
        // CreateDirectory does nothing for folders that already exist, so building this object
        // again leaves existing data as it is.
        Directory.CreateDirectory(DataDirectory);
        Directory.CreateDirectory(LogDirectory);
        Directory.CreateDirectory(BackupDirectory);
    }

    /// <summary>Új adatbázis-környezet (saját kapcsolattal).</summary>
    public DocTraceDbContext CreateDb() => DocTraceDbContext.Create(DatabasePath);

    public void ConfigureLogging()
    {
        // Serilog puts the date into the name before the extension, giving one file per day. A
        // file is capped at 1024×1024×1024 bytes (1 GiB), and only the 30 newest files are kept.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.File(Path.Combine(LogDirectory, "doctrace-.log"),
                rollingInterval: RollingInterval.Day, fileSizeLimitBytes: 1024L * 1024 * 1024,
                retainedFileCountLimit: 30,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
            .CreateLogger();
    }

    public void InitializeDatabase()
    {
        using var db = CreateDb();
        // EnsureCreated builds the schema from the model only when the database has no tables. It
        // does not migrate an existing one.
        db.Database.EnsureCreated();
        // WAL journal mode is stored in the database file, so later connections keep it.
        db.Database.ExecuteSqlRaw("PRAGMA journal_mode=WAL;");
    }

    /// <summary>Biztonsági mentés az SQLite online-mentési API-jával.</summary>
    public string Backup(string? targetPath = null)
    {
        // The default name uses local time to the second, so two backups in the same second target
        // the same file.
        targetPath ??= Path.Combine(BackupDirectory, $"doctrace-{DateTime.Now:yyyyMMdd-HHmmss}.db");
        using (var src = new SqliteConnection($"Data Source={DatabasePath}"))
        using (var dst = new SqliteConnection($"Data Source={targetPath};Pooling=False"))
        {
            src.Open();
            dst.Open();
            src.BackupDatabase(dst);
        }
        // A pool-ban tartott kapcsolatok elengedése, hogy a fájl ne maradjon zárolva.
        SqliteConnection.ClearAllPools();
        return targetPath;
    }

    /// <summary>Visszaállítás. Előbb ellenőrzi, hogy a fájl valódi DocTrace-adatbázis-e, és biztonsági
    /// mentést készít a cserélt állapotról.</summary>
    public string Restore(string backupPath)
    {
        // The probe is read-only and unpooled, so checking a wrong file neither changes it nor
        // keeps it locked.
        using (var probe = new SqliteConnection($"Data Source={backupPath};Mode=ReadOnly;Pooling=False"))
        {
            probe.Open();
            using var cmd = probe.CreateCommand();
            cmd.CommandText = "SELECT count(*) FROM sqlite_master WHERE name='DocumentBatches'";
            // The file is accepted only when it has a schema object named DocumentBatches. Any
            // other SQLite file is rejected with InvalidDataException.
            if (Convert.ToInt32(cmd.ExecuteScalar()) == 0)
                throw new InvalidDataException(DocTrace.Domain.Loc.T("A kiválasztott fájl nem DocTrace-adatbázis."));
        }
        // The current live state is copied first. Restore returns this path so the caller can undo
        // the restore.
        var safety = Backup(Path.Combine(BackupDirectory, $"before-restore-{DateTime.Now:yyyyMMdd-HHmmss}.db"));
        // A csere előtt engedjük el az összes pool-ban tartott kapcsolatot.
        SqliteConnection.ClearAllPools();
        using (var src = new SqliteConnection($"Data Source={backupPath};Mode=ReadOnly;Pooling=False"))
        using (var dst = new SqliteConnection($"Data Source={DatabasePath};Pooling=False"))
        {
            src.Open();
            dst.Open();
            // This overwrites the live database contents with the backup's pages.
            src.BackupDatabase(dst);
        }
        SqliteConnection.ClearAllPools();
        // Runs the schema check and sets WAL mode again on the restored file.
        InitializeDatabase();
        return safety;
    }

    /// <summary>
    /// This only stages the row. It is written when the caller saves the same context, together
    /// with whatever change it records.
    /// </summary>
    public static void Audit(DocTraceDbContext db, string action, string obj, string result)
    {
        db.AuditLogs.Add(new DocTrace.Domain.AuditLog { At = DateTime.UtcNow, Action = action, ObjectRef = obj, Result = result });
    }
}
