/*
 * Turns one source document into numbered, individually stamped copies and records every step in
 * the database. Analyze inspects and hashes the source, Preflight checks the request and builds
 * every output file name, and GenerateAsync runs both again before handing the work to Generate on
 * a pool thread. Generate writes a batch row. For each copy it then inserts a Pending row, stamps
 * a temp file, can read that file back, renames it to its final name and updates the row.
 * Reconcile later closes any copy or batch left Pending or Running by an interruption. A separate
 * static class finds appsettings.json and registers a Syncfusion license key from it.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using DocTrace.Domain;
using DocTrace.Infrastructure;
using DocTrace.Processing;
using DocTrace.Watermark;
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace DocTrace.Application;

/// <summary>
/// Egyedi pecsételés + kimeneti sorozat: a forrásból példányonként előállítja a DocTrace-bélyegzett
/// másolatokat, és atomikusan publikálja őket. A művelet terv → indítás → riport.
/// </summary>
public sealed class StampingService
{
    /// <summary>
    /// Each temp file is named as its final output plus this suffix, so Reconcile can rebuild the
    /// temp path from a copy row alone.
    /// </summary>
    public const string TempSuffix = ".dttmp";
    /// <summary>
    /// Written onto every batch row created by Generate.
    /// </summary>
    public const int AlgorithmVersion = 1;

    private readonly AppEnvironment _env;
    private readonly KeyStore _keys;
    private readonly ProcessorRegistry _processors;
    private readonly StrategyRegistry _strategies;
    private readonly ProfileService _profiles;

    public StampingService(AppEnvironment env, KeyStore keys, ProcessorRegistry processors,
        StrategyRegistry strategies, ProfileService profiles)
    {
        _env = env;
        _keys = keys;
        _processors = processors;
        _strategies = strategies;
        _profiles = profiles;
    }

    // ---------------- Elemzés, terv ----------------

    public SourceAnalysis Analyze(string path)
    {
        // If the inspection fails, the analysis is returned with no hashes, no processor is opened
        // and the inspection's own error is used.
        var inspection = FileInspector.Inspect(path);
        if (!inspection.IsValid)
            return new SourceAnalysis(path, inspection, null, null, null, Array.Empty<ExtractedStamp>(), inspection.Error);
        try
        {
            string hash = Hashing.Sha256File(path);
            var processor = _processors.Get(inspection.Type!.Value);
            using var session = processor.Open(path, false);
            // A signed PDF still gets its file hash, but it gets no normalized hash or summary,
            // and an error message is set.
            if (session is PdfSession pdf && pdf.IsSigned())
                return new SourceAnalysis(path, inspection, hash, null, null, Array.Empty<ExtractedStamp>(),
                    Loc.T("Digitálisan aláírt PDF – a pecsételés az aláírást érvénytelenítené, ezért alapból tiltott."));
            string normalized = processor.ComputeNormalizedHash(session);
            string info = processor.Describe(session).Summary;
            // Every strategy registered for the type is asked to extract stamps. Finding any only
            // adds a warning and does not block the analysis.
            var existing = _strategies.For(inspection.Type!.Value)
                .SelectMany(s => s.Extract(session)).ToList();
            string? warning = existing.Count > 0
                ? Loc.T("A fájl már tartalmaz DocTrace-pecsétet (kiadott példány?). Az eredeti, pecsét nélküli forrást használja.")
                : null;
            return new SourceAnalysis(path, inspection, hash, normalized, info, existing, warning);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Forráselemzési hiba");
            return new SourceAnalysis(path, inspection, null, null, null, Array.Empty<ExtractedStamp>(),
                Loc.T("A fájl nem dolgozható fel: ") + ex.Message);
        }
    }

    public CapacityPlan PlanCapacity(SourceAnalysis source, StampProfile profile)
    {
        // The session is opened with false, as for every read in this class; only the temp output
        // in Generate is opened with true and saved.
        using var session = _processors.Get(source.Type!.Value).Open(source.Path, false);
        return CapacityPlanner.Plan(profile, _strategies, session);
    }

    /// <summary>Fájlnév sablon: {sorszám}/{sorszam}[:6], {név}, {dátum}; a hiányzó kiterjesztést a végére fűzi.</summary>
    public static string BuildFileName(string template, string sourcePath, int number, int totalDigits)
    {
        string baseName = Path.GetFileNameWithoutExtension(sourcePath);
        string ext = Path.GetExtension(sourcePath);
        // A number field with an explicit width uses that many zeros, otherwise it uses
        // totalDigits. For example, "{n:00000}" with 42 gives "00042". "{n}" with totalDigits 3
        // gives "042". A number wider than the padding is written in full.
        string result = Regex.Replace(template, @"\{(sorszám|sorszam|n)(?::(0+))?\}", m =>
        {
            int width = m.Groups[2].Success ? m.Groups[2].Value.Length : totalDigits;
            return number.ToString(new string('0', Math.Max(1, width)));
        }, RegexOptions.IgnoreCase);
        // The name goes in through an evaluator, so a "$1" or "$$" in it stays as written.
        result = Regex.Replace(result, @"\{(név|nev|name)\}", _ => baseName, RegexOptions.IgnoreCase);
        // The date is local time in yyyyMMdd form, so the same template gives different names on
        // different days.
        result = Regex.Replace(result, @"\{(dátum|datum|date)\}", DateTime.Now.ToString("yyyyMMdd"), RegexOptions.IgnoreCase);
        // The source extension is added only when the result does not already end with it,
        // compared without regard to case.
        if (!result.EndsWith(ext, StringComparison.OrdinalIgnoreCase))
            result += ext;
        // Any character that is invalid in a file name, including one inside the source base name,
        // becomes an underscore.
        foreach (char c in Path.GetInvalidFileNameChars())
            result = result.Replace(c, '_');
        return result;
    }

    public PreflightResult Preflight(SourceAnalysis source, StampRequest req, StampProfile profile)
    {
        var errors = new List<string>();
        var warnings = new List<string>(source.Inspection.Warnings);

        // Basic request errors are collected first. If there are any, the method returns before
        // building file names, touching the disk or the database, or planning capacity.
        if (!source.CanStamp)
            errors.Add(source.Error ?? Loc.T("A forrás nem pecsételhető."));
        if (req.CopyCount is < 1 or > 100_000)
            errors.Add(Loc.T("A példányszám 1 és 100 000 között legyen."));
        if (req.StartNumber < 0)
            errors.Add(Loc.T("A kezdő sorszám nem lehet negatív."));
        if (profile.DocumentType != source.Type)
            errors.Add(Loc.F("A profil ({0}) nem ehhez a fájltípushoz ({1}) tartozik.", profile.DocumentType, source.Type));
        if (string.IsNullOrWhiteSpace(req.OutputDirectory))
            errors.Add(Loc.T("Adja meg a célmappát."));
        if (errors.Count > 0)
            return new PreflightResult(null, errors, warnings, Array.Empty<string>());

        string outDir = Path.GetFullPath(req.OutputDirectory);
        // Equal folders only produce a warning; actually overwriting the source is checked
        // separately below.
        if (Path.GetFullPath(Path.GetDirectoryName(source.Path)!).Equals(outDir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            warnings.Add(Loc.T("A célmappa megegyezik a forrás mappájával."));

        // Digit width is at least 3 and grows with the last number. For example, StartNumber 1 and
        // CopyCount 25 give lastNumber 25 and width 3 ("001".."025"). StartNumber 995 and
        // CopyCount 10 give 1004 and width 4.
        int lastNumber = req.StartNumber + req.CopyCount - 1;
        int digits = Math.Max(3, lastNumber.ToString().Length);
        // The list order matches copy order, and Generate takes the name for copy i from index i
        // of this list.
        var fileNames = Enumerable.Range(req.StartNumber, req.CopyCount)
            .Select(n => BuildFileName(req.FileNameTemplate, source.Path, n, digits)).ToList();
        // Duplicates are compared without regard to case, so names that differ only in letter case
        // still count as a clash.
        var dupes = fileNames.GroupBy(n => n, StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1);
        if (dupes is not null)
            errors.Add(Loc.F("A fájlnévsablon ütköző neveket ad (pl. {0}). Használja a {{sorszám}} mezőt.", dupes.Key));
        if (fileNames.Any(n => Path.Combine(outDir, n).Equals(Path.GetFullPath(source.Path), StringComparison.OrdinalIgnoreCase)))
            errors.Add(Loc.T("Egy kimeneti fájl felülírná az eredetit."));

        if (Directory.Exists(outDir))
        {
            // At most three clashing names are quoted in the message, even when more exist.
            var existing = fileNames.Where(n => File.Exists(Path.Combine(outDir, n))).Take(3).ToList();
            if (existing.Count > 0)
                errors.Add(Loc.F("Már létező fájl(ok) a célmappában: {0}…", string.Join(", ", existing)));
        }

        try
        {
            string? root = Path.GetPathRoot(outDir);
            if (root is not null)
            {
                long free = new DriveInfo(root).AvailableFreeSpace;
                // The estimate is 1.2 times the source size per copy, plus 10 MiB. For example, a
                // 2 MiB source and 50 copies need 120 + 10 = 130 MiB.
                long need = (long)(source.Inspection.Size * 1.2 * req.CopyCount) + 10L * 1024 * 1024;
                if (free < need)
                    errors.Add(Loc.F("Kevés a szabad lemezterület: {0} MB, szükséges kb. {1} MB.",
                        free / 1048576, need / 1048576));
            }
        }
        catch (Exception) { warnings.Add(Loc.T("A szabad lemezterület nem ellenőrizhető.")); }

        using (var db = _env.CreateDb())
        {
            // An earlier batch with the same file hash only warns, because every run gets a new
            // batch id.
            if (db.DocumentBatches.Any(b => b.OriginalHash == source.OriginalHash))
                warnings.Add(Loc.T("Ebből a forrásból már készült sorozat – az új sorozat külön azonosítót kap."));
        }

        CapacityPlan plan = PlanCapacity(source, profile);
        if (!plan.Feasible)
            errors.AddRange(plan.Problems);
        // Here a plan that needs approval is only a warning; GenerateAsync turns the same
        // condition into an exception.
        if (plan.RequiresApproval && !req.DeviationsApproved)
            warnings.Add(Loc.T("A kapacitásterv eltér az igényelttől – indítás előtt jóváhagyás szükséges."));
        return new PreflightResult(plan, errors, warnings, fileNames);
    }

    // ---------------- Generálás ----------------

    public async Task<GenerationResult> GenerateAsync(StampRequest req, IProgress<GenerationProgress>? progress,
        CancellationToken ct)
    {
        var profile = _profiles.Get(req.ProfileId) ?? throw new InvalidOperationException(Loc.T("A profil nem található."));
        // Analysis and preflight are run again, so changes on disk since the user's own preflight
        // are caught before any row is written.
        var source = Analyze(req.SourcePath);
        var pre = Preflight(source, req, profile);
        if (!pre.CanStart)
            throw new InvalidOperationException(string.Join(Environment.NewLine, pre.Errors));
        if (pre.Plan!.RequiresApproval && !req.DeviationsApproved)
            throw new InvalidOperationException(Loc.T("A kapacitásterv eltérését jóvá kell hagyni."));
        // CancellationToken.None makes the work start even if ct is already cancelled. Generate
        // then checks ct itself and reports a cancelled result instead of a cancelled task.
        return await Task.Run(() => Generate(req, profile, source, pre, progress, ct), CancellationToken.None);
    }

    private GenerationResult Generate(StampRequest req, StampProfile profile, SourceAnalysis source,
        PreflightResult pre, IProgress<GenerationProgress>? progress, CancellationToken ct)
    {
        string outDir = Path.GetFullPath(req.OutputDirectory);
        Directory.CreateDirectory(outDir);
        var plan = pre.Plan!;
        string keyId = _keys.ActiveKeyId;
        // The key is resolved before anything is written, so a missing key leaves no batch row
        // behind.
        byte[] key = _keys.TryGetKey(keyId) ?? throw new InvalidOperationException(Loc.T("Az aktív kulcs nem olvasható."));
        var processor = _processors.Get(source.Type!.Value);
        var originalHash = Hashing.HexPrefix(source.OriginalHash!, StampPayload.HashPrefixLength);

        var batch = new DocumentBatch
        {
            Id = Guid.NewGuid(),
            Name = string.IsNullOrWhiteSpace(req.BatchName) ? Path.GetFileNameWithoutExtension(source.Path) : req.BatchName,
            OriginalFileName = Path.GetFileName(source.Path),
            OriginalPath = Path.GetFullPath(source.Path),
            OriginalHash = source.OriginalHash!,
            NormalizedHash = source.NormalizedHash,
            DocumentType = source.Type!.Value,
            CreatedAt = DateTime.UtcNow,
            OutputDirectory = outDir,
            FileNameTemplate = req.FileNameTemplate,
            ProfileName = profile.Name,
            ProfileSnapshot = ProfileService.ToJson(profile),
            KeyId = keyId,
            AlgorithmVersion = AlgorithmVersion,
            Status = BatchStatus.Running,
            RequestedCopies = req.CopyCount
        };
        // One capacity row is stored per plan line. When a line has an empty reason, the
        // decision's name is stored instead.
        foreach (var l in plan.Lines)
            batch.CapacityResults.Add(new StampCapacityResult
            {
                Id = Guid.NewGuid(),
                BatchId = batch.Id,
                StrategyId = l.StrategyId,
                Requested = l.Requested,
                Planned = l.Planned,
                Available = l.Available,
                Reason = l.Reason.Length > 0 ? l.Reason : l.Decision.ToString(),
                PlanJson = JsonSerializer.Serialize(new { l.Decision, l.Minimum, l.Required, profile.CapacityAction })
            });
        // The batch row and its audit entry are saved as Running before any file exists; Reconcile
        // depends on this if the process stops.
        using (var db = _env.CreateDb())
        {
            db.DocumentBatches.Add(batch);
            AppEnvironment.Audit(db, "BatchStarted", batch.Id.ToString(),
                $"{req.CopyCount} példány, profil: {profile.Name}");
            db.SaveChanges();
        }
        Log.Information("Sorozat indul {BatchId}: {Count} példány, {Type}, profil {Profile}",
            batch.Id, req.CopyCount, batch.DocumentType, profile.Name);

        int ok = 0, failed = 0;
        var errors = new List<string>();
        bool cancelled = false;
        for (int i = 0; i < req.CopyCount; i++)
        {
            // Cancellation is checked only between copies. A copy already in progress is finished
            // and recorded first.
            if (ct.IsCancellationRequested)
            {
                cancelled = true;
                break;
            }
            int number = req.StartNumber + i;
            string fileName = pre.FileNames[i];
            string finalPath = Path.Combine(outDir, fileName);
            string tempPath = finalPath + TempSuffix;
            progress?.Report(new GenerationProgress(i, req.CopyCount, ok, failed, fileName));

            var copy = new DocumentCopy
            {
                Id = Guid.NewGuid(),
                BatchId = batch.Id,
                CopyNumber = number,
                CopyToken = NewToken(),
                OutputFileName = fileName,
                CreatedAt = DateTime.UtcNow,
                Status = CopyStatus.Pending,
                ValidationStatus = ValidationStatus.NotVerified
            };
            // The copy row is saved as Pending before any file work. A crash after this point
            // leaves a row that Reconcile can find and close.
            using (var db = _env.CreateDb())
            {
                db.DocumentCopies.Add(copy);
                db.SaveChanges();
            }

            try
            {
                // The signed payload carries the batch id, copy id, number, hash prefix and key
                // id. Read-back later requires this copy id and a valid HMAC.
                string payload = PayloadCodec.Encode(new StampPayload(
                    StampPayload.CurrentFormatVersion, batch.Id, copy.Id, number, originalHash, keyId), key);

                // 1) A forrásból tempfájl (a forrás érintetlen), 2) bélyegzés a profil stratégiái szerint,
                //    3) mentés, 4) visszaolvasás és ellenőrzés,
                //    5) atomikus publikálás – végleges név csak sikeres ellenőrzés után.
                File.Copy(source.Path, tempPath, overwrite: true);
                var instances = new List<CopyStampInstance>();
                // Each executable plan line embeds its planned number of units. Each locator that
                // is returned becomes one instance row, indexed from 0 within that strategy.
                using (var output = processor.Open(tempPath, true))
                {
                    foreach (var line in plan.Executable)
                    {
                        var strategy = _strategies.Find(line.StrategyId)!;
                        IReadOnlyList<string> locators = strategy.Embed(output, payload, line.Planned);
                        for (int u = 0; u < locators.Count; u++)
                            instances.Add(new CopyStampInstance
                            {
                                Id = Guid.NewGuid(),
                                CopyId = copy.Id,
                                StrategyId = strategy.StrategyId,
                                Version = strategy.Version,
                                UnitIndex = u,
                                Locator = locators[u],
                                ExpectedCodeRef = copy.CopyToken,
                                Status = StampInstanceStatus.Embedded
                            });
                    }
                    output.Save();
                }

                if (profile.VerifyAfterStamping || profile.StrictContent)
                {
                    using var v = processor.Open(tempPath, false);
                    if (profile.VerifyAfterStamping)
                    {
                        var extracted = plan.Executable.SelectMany(l => _strategies.Find(l.StrategyId)!.Extract(v)).ToList();
                        foreach (var inst in instances)
                        {
                            // Each embedded instance must be found again at the same strategy and
                            // locator. A missing one, an invalid HMAC or another copy's id throws,
                            // and the copy fails.
                            var found = extracted.FirstOrDefault(f => f.StrategyId == inst.StrategyId && f.Locator == inst.Locator)
                                ?? throw new InvalidDataException(Loc.F("Visszaolvasási hiba: {0} {1}", inst.StrategyId, inst.Locator));
                            var decoded = PayloadCodec.Decode(found.Code, _keys);
                            if (!decoded.HmacValid || decoded.Payload.CopyId != copy.Id)
                                throw new InvalidDataException(Loc.F("Hitelesítési hiba: {0}", inst.StrategyId));
                            inst.Status = StampInstanceStatus.Verified;
                            inst.VerifiedAt = DateTime.UtcNow;
                        }
                    }
                    // pecsételés után a fájl tartalmaz DocTrace-objektumokat, a másolat módosult:
                    // a „tartalmilag eredeti" állapot az elemzéskor eltárolt normalizált hash-sel vetíthető egybe
                    if (profile.StrictContent && processor.ComputeNormalizedHash(v) != source.NormalizedHash)
                        throw new InvalidDataException(Loc.T("Tartalmi eltérés a forráshoz képest – a példány nem adható ki."));
                }

                // The hash is taken from the temp file just before the rename, so it describes the
                // published file.
                copy.OutputHash = Hashing.Sha256File(tempPath);
                // The rename does not overwrite. If a file with the final name has appeared since
                // preflight, this throws and the copy is marked failed.
                File.Move(tempPath, finalPath, overwrite: false);
                copy.Status = CopyStatus.Done;
                copy.ValidationStatus = profile.VerifyAfterStamping ? ValidationStatus.Passed : ValidationStatus.NotVerified;

                using (var db = _env.CreateDb())
                {
                    // Attaching the copy and flagging only these three properties limits the
                    // update to those columns. The instance rows are inserted in the same save.
                    db.DocumentCopies.Attach(copy);
                    db.Entry(copy).Property(c => c.OutputHash).IsModified = true;
                    db.Entry(copy).Property(c => c.Status).IsModified = true;
                    db.Entry(copy).Property(c => c.ValidationStatus).IsModified = true;
                    db.CopyStampInstances.AddRange(instances);
                    db.SaveChanges();
                }
                ok++;
            }
            catch (Exception ex)
            {
                failed++;
                errors.Add($"{fileName}: {ex.Message}");
                Log.Warning("Példány sikertelen {BatchId} #{Number}: {Error}", batch.Id, number, ex.Message);
                // The temp file is removed, but any final file is left in place, and the row is
                // reloaded in a fresh context to mark it failed.
                TryDelete(tempPath);
                using var db = _env.CreateDb();
                var failedCopy = db.DocumentCopies.Find(copy.Id)!;
                failedCopy.Status = CopyStatus.Failed;
                failedCopy.ValidationStatus = ValidationStatus.Failed;
                // Stored error text is cut to its first 500 characters.
                failedCopy.Error = ex.Message.Length > 500 ? ex.Message[..500] : ex.Message;
                db.SaveChanges();
            }
            progress?.Report(new GenerationProgress(i + 1, req.CopyCount, ok, failed, fileName));
        }

        using (var db = _env.CreateDb())
        {
            var b = db.DocumentBatches.Find(batch.Id)!;
            // Cancellation takes precedence. Otherwise no failures gives Done, no successes gives
            // Failed, and a mix such as 8 ok and 2 failed gives Partial.
            b.Status = cancelled ? BatchStatus.Cancelled
                : failed == 0 ? BatchStatus.Done
                : ok == 0 ? BatchStatus.Failed : BatchStatus.Partial;
            AppEnvironment.Audit(db, "BatchFinished", batch.Id.ToString(),
                $"{b.Status}: {ok} sikeres, {failed} hibás");
            db.SaveChanges();
        }
        Log.Information("Sorozat vége {BatchId}: {Ok} sikeres, {Failed} hibás, megszakítva: {Cancelled}",
            batch.Id, ok, failed, cancelled);
        return new GenerationResult(batch.Id, ok, failed, cancelled, errors, outDir);
    }

    /// <summary>Lezárja a megszakadt generálás elemeit (crash-recovery).</summary>
    public int Reconcile()
    {
        using var db = _env.CreateDb();
        int changed = 0;
        // The batch is loaded with each copy because the output folder is stored on the batch, not
        // on the copy.
        var pendingCopies = db.DocumentCopies.Include(c => c.Batch)
            .Where(c => c.Status == CopyStatus.Pending).ToList();
        foreach (var copy in pendingCopies)
        {
            // A leftover temp file is deleted. A final file that already exists is renamed aside,
            // because its row never reached Done.
            TryDelete(Path.Combine(copy.Batch!.OutputDirectory, copy.OutputFileName + TempSuffix));
            string final = Path.Combine(copy.Batch.OutputDirectory, copy.OutputFileName);
            if (File.Exists(final))
                TryMoveAside(final); // megőrzés .invalid kiterjesztéssel
            copy.Status = CopyStatus.Failed;
            copy.ValidationStatus = ValidationStatus.Failed;
            copy.Error = Loc.T("Megszakadt generálás – újraindításkor lezárva.");
            changed++;
        }
        // Batches still marked Running become Interrupted, and each one is counted together with
        // the closed copies in the returned total.
        foreach (var b in db.DocumentBatches.Where(b => b.Status == BatchStatus.Running))
        {
            b.Status = BatchStatus.Interrupted;
            changed++;
        }
        if (changed > 0)
            AppEnvironment.Audit(db, "Reconcile", "-", $"{changed} elem lezárva");
        db.SaveChanges();
        return changed;
    }

    private static void TryMoveAside(string path)
    {
        // An existing file with the .invalid name is overwritten, and any failure is ignored.
        try { File.Move(path, path + ".invalid", overwrite: true); } catch { /* nem létfontosságú */ }
    }

    private static void TryDelete(string path)
    {
        // Any deletion failure is ignored so that cleanup never hides the original error.
        try { if (File.Exists(path)) File.Delete(path); } catch { /* nem létfontosságú */ }
    }

    private static string NewToken()
    {
        // Each of the 12 random bytes picks one of the 32 symbols. Since 256 is exactly 8 × 32,
        // the modulo gives every symbol the same chance.
        Span<byte> b = stackalloc byte[12];
        RandomNumberGenerator.Fill(b);
        const string chars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        var token = new char[12];
        for (int i = 0; i < 12; i++)
            token[i] = chars[b[i] % chars.Length];
        return new string(token);
    }
}

/// <summary>Syncfusion licenckulcs regisztrálása az appsettings.json-ból.</summary>
public static class SyncfusionLicense
{
    public static bool IsRegistered { get; private set; }

    public static bool RegisterFromConfig(string? baseDirectory = null)
    {
        // Without an argument, the search starts in the application's base directory.
        string? file = FindConfig(baseDirectory ?? AppContext.BaseDirectory);
        if (file is null)
            return false;
        using var doc = JsonDocument.Parse(File.ReadAllText(file));
        // If the file, the Syncfusion section or its LicenseKeys property is missing, the method
        // returns false without registering. Invalid JSON or a non-array LicenseKeys throws.
        if (!doc.RootElement.TryGetProperty("Syncfusion", out var s) || !s.TryGetProperty("LicenseKeys", out var keys))
            return false;
        // The first key that is not blank and does not start with '<' is used; all later entries
        // are ignored.
        var first = keys.EnumerateArray().Select(k => k.GetString()).FirstOrDefault(k => !string.IsNullOrWhiteSpace(k) && !k.StartsWith('<'));
        if (first is null)
            return false;
        Syncfusion.Licensing.SyncfusionLicenseProvider.RegisterLicense(first);
        // The flag is only ever set to true here and is never reset.
        IsRegistered = true;
        return true;
    }

    private static string? FindConfig(string start)
    {
        // The search walks from the start directory up through each parent to the root and returns
        // the first appsettings.json it finds.
        for (var dir = new DirectoryInfo(start); dir is not null; dir = dir.Parent)
        {
            string candidate = Path.Combine(dir.FullName, "appsettings.json");
            if (File.Exists(candidate))
                return candidate;
        }
        return null;
    }
}
