/*
 * Decides whether a file matches an issued document copy, and how strongly. It hashes the whole
 * file and looks it up among finished copies and batch originals. It then opens the file through
 * the processor for its type, computes a normalized content hash, and runs every extraction
 * strategy for that type, decoding each code with the key store. Decoded stamps become evidence,
 * contradiction counts and per-strategy layer results, and a fixed order of checks turns these
 * into one result and summary. Before returning, the report is saved through the same database
 * context as a detection log with per-stamp rows and an audit entry.
 */
using System.IO;
using System.Text.Json;
using DocTrace.Domain;
using DocTrace.Infrastructure;
using DocTrace.Processing;
using DocTrace.Watermark;
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace DocTrace.Application;

/// <summary>
/// Az azonosító modul. Pontos fájlegyezésből indul, utána strukturális
/// réteg-gyűjtés; a végső kategória a bizonyítékokból következik, soha nem az elsőből.
/// </summary>
public sealed class DetectionService
{
    /// <summary>
    /// Written into every saved detection log, so stored results can be tied to the detection rules
    /// that produced them.
    /// </summary>
    public const string ToolVersion = "DocTrace 0.1 / alg 1";

    private readonly AppEnvironment _env;
    private readonly KeyStore _keys;
    private readonly ProcessorRegistry _processors;
    private readonly StrategyRegistry _strategies;

    public DetectionService(AppEnvironment env, KeyStore keys, ProcessorRegistry processors,
        StrategyRegistry strategies)
    {
        _env = env;
        _keys = keys;
        _processors = processors;
        _strategies = strategies;
    }

    /// <summary>
    /// Gives the localized display text for a result, used in the final log line and the audit
    /// entry; any value not listed, including NotIdentifiable, falls to the default text.
    /// </summary>
    public static string ResultText(DetectionResult r) => r switch
    {
        DetectionResult.ExactFileMatch => Loc.T("Pontos fájlegyezés"),
        DetectionResult.AuthenticatedIdentity => Loc.T("Hitelesített azonosító"),
        DetectionResult.MultiLayerMatch => Loc.T("Többrétegű egyezés"),
        DetectionResult.PartialOrUnverified => Loc.T("Részleges / nem igazolt"),
        DetectionResult.ConflictOrInvalid => Loc.T("Ellentmondás / érvénytelen"),
        _ => Loc.T("Nem azonosítható"),
    };

    /// <summary>
    /// Runs the synchronous Examine on the thread pool; the token can only stop the task before it
    /// starts, because Examine does not check it.
    /// </summary>
    public Task<DetectionReport> ExamineAsync(string path, CancellationToken ct = default) =>
        Task.Run(() => Examine(path), ct);

    public DetectionReport Examine(string path)
    {
        // Log entries are stamped with local time, while detectedAt, which goes into the report
        // and the database, is UTC.
        var log = new List<(DateTime At, string Level, string Text)>();
        var detectedAt = DateTime.UtcNow;
        void AddLog(string level, string text) => log.Add((DateTime.Now, level, text));

        // The whole-file hash serves the exact-copy lookup and the original-source check, and it
        // is stored with the report.
        string hash = Hashing.Sha256File(path);
        AddLog("info", Loc.F("Fájl betöltve: {0}, {1:0.#} KB", Path.GetFileName(path), new FileInfo(path).Length / 1024.0));

        using var d = _env.CreateDb();
        // Only copies with Status Done count as issued; if several share the hash, FirstOrDefault
        // keeps one of them.
        DocumentCopy? exact = d.DocumentCopies
            .Include(c => c.Batch).Include(c => c.Recipient).Include(c => c.Deliveries)
            .AsNoTracking()
            .FirstOrDefault(c => c.OutputHash == hash && c.Status == CopyStatus.Done);
        AddLog(exact is null ? "warn" : "ok",
            exact is null ? Loc.T("Hash: nincs pontos egyezés kiadott példánnyal")
            : Loc.F("Hash: pontos egyezés – #{0:000}", exact.CopyNumber));

        // The original-source check runs only when there is no exact match; it only adds a warning
        // and picks the summary of the last fallback.
        bool isOriginal = exact is null
            && d.DocumentBatches.Any(b => b.OriginalHash == hash);

        if (isOriginal) AddLog("warn", Loc.T("A fájl egy ismert sorozat eredeti (pecsét nélküli) forrásával azonos."));

        var insp = FileInspector.Inspect(path);
        var evidence = new List<StampEvidence>();
        var payloads = new List<(ExtractedStamp E, DecodedStamp D)>();
        string? contentHash = null;
        // For an invalid file no strategy runs, so evidence stays empty, and with no type the
        // layer list stays empty as well.
        if (!insp.IsValid) AddLog("error", Loc.T("Szerkezeti vizsgálat nem lehetséges: ") + insp.Error);
        else
        {
            try
            {
                var p = _processors.Get(insp.Type!.Value);
                using var doc = p.Open(path, writable: false);
                // A failed content hash is only logged; contentMatch then stays null, and the
                // authenticated results cannot be reached.
                try { contentHash = p.ComputeNormalizedHash(doc); }
                catch (Exception ex) { AddLog("warn", Loc.T("Tartalmi lenyomat nem számítható: ") + ex.Message); }

                foreach (var strat in _strategies.For(insp.Type!.Value))
                {
                    IReadOnlyList<ExtractedStamp> list;
                    // A failing strategy is logged and skipped so the remaining strategies still
                    // run.
                    try { list = strat.Extract(doc); }
                    catch (Exception ex)
                    {
                        AddLog("warn", Loc.F("{0}: olvasási hiba ({1})", strat.DisplayName, ex.Message));
                        continue;
                    }
                    if (list.Count == 0) AddLog("info", Loc.F("{0} → nincs", strat.DisplayName));
                    foreach (var e in list) payloads.Add((e, PayloadCodec.Decode(e.Code, _keys)));
                    if (list.Count > 0) AddLog("info", Loc.F("{0} → {1} egység", strat.DisplayName, list.Count));
                }
            }
            catch (Exception ex) { AddLog("error", Loc.T("A fájl nem nyitható meg szerkezetileg: ") + ex.Message); }
        }

        // Only HMAC-valid payloads can nominate copies; the exact-match copy is added by id, and
        // StampInstances are loaded here because the layer counts need them.
        var validCopyIds = payloads.Where(e => e.D.HmacValid).Select(e => e.D.Payload!.CopyId).Distinct().ToList();
        var copies = d.DocumentCopies
            .Include(c => c.Batch).Include(c => c.Recipient).Include(c => c.Deliveries).Include(c => c.StampInstances)
            .AsNoTracking()
            .Where(c => validCopyIds.Contains(c.Id) || exact != null && c.Id == exact.Id)
            .ToList();
        foreach (var (e, dec) in payloads)
        {
            // Order matters: no payload means Corrupt, then an unknown key, and only a known key
            // has its HMAC result judged.
            var auth = dec.Payload is null ? AuthStatus.Corrupt
                : !dec.KeyKnown ? AuthStatus.UnknownKey
                : dec.HmacValid ? AuthStatus.ValidAuthentic : AuthStatus.InvalidAuthentic;
            var copy = dec.Payload is null ? null : copies.FirstOrDefault(x => x.Id == dec.Payload.CopyId);
            var note = auth switch
            {
                AuthStatus.ValidAuthentic => copy is null ? Loc.T("Érvényes HMAC, de a példány nincs a nyilvántartásban") : Loc.F("HMAC ok ({0})", dec.Payload!.KeyId),
                AuthStatus.UnknownKey => Loc.F("Ismeretlen kulcs: {0}", dec.Payload!.KeyId),
                AuthStatus.InvalidAuthentic => Loc.T("Érvénytelen HMAC (módosított vagy hamis pecsét)"),
                _ => dec.Error ?? Loc.T("Sérült kód"),
            };
            evidence.Add(new StampEvidence(e.StrategyId, e.Locator, auth, dec.Payload?.CopyId, dec.Payload?.CopyNumber, note));
            AddLog(auth == AuthStatus.ValidAuthentic ? "ok" : "error", $"{e.StrategyId} {e.Locator} → {(dec.Payload is not null ? "#" + dec.Payload.CopyNumber.ToString("000") : "?")} {note}");
        }

        // Valid stamps always carry a decoded payload, so CopyId is set here; each group is one
        // copy the file claims to be.
        var validByCopy = evidence.Where(e => e.Auth == AuthStatus.ValidAuthentic)
            .GroupBy(e => e.CopyId!.Value).ToList();
        // Example: one invalid stamp, valid stamps for copies A and B, exact match is A, two of
        // the valid stamps point to B: 1 + (2 − 1) + 2 = 4. UnknownKey stamps never add to this
        // count.
        int conflict = evidence.Count(e => e.Auth is AuthStatus.InvalidAuthentic or AuthStatus.Corrupt)
            + Math.Max(0, validByCopy.Count - 1)
            + (exact is not null ? evidence.Count(e => e.Auth == AuthStatus.ValidAuthentic && e.CopyId != exact.Id) : 0);

        // An exact match always wins and is sure to be in copies; otherwise a candidate exists
        // only when valid stamps point to exactly one copy.
        DocumentCopy? candidate = (exact is not null ? copies.First(c => c.Id == exact.Id) : null)
            ?? (validByCopy.Count == 1
                ? copies.FirstOrDefault(c => c.Id == validByCopy[0].Key)
                : null);

        bool? contentMatch = null;
        var cb = candidate?.Batch;
        // contentMatch stays null when there is no candidate or no content hash; false means the
        // content differs from the issued batch.
        if (cb is not null && contentHash is not null)
        {
            contentMatch = cb.NormalizedHash == contentHash;
            AddLog(contentMatch.Value ? "ok" : "warn",
                contentMatch.Value ? Loc.T("Tartalmi kötődés → igazolt") : Loc.T("Tartalmi kötődés → eltérés a kiadott tartalomtól"));
        }

        var layers = new List<LayerResult>();
        if (insp.Type is { } ft)
        {
            foreach (var st in _strategies.For(ft))
            {
                // For each strategy: instances recorded for the candidate, valid stamps for the
                // candidate, invalid or corrupt stamps, and valid stamps for any other copy;
                // strategies with all four at zero are left out of the report.
                var foundInThis = candidate?.StampInstances.Count(i => i.StrategyId == st.StrategyId) ?? 0;
                int valid = evidence.Count(e => e.StrategyId == st.StrategyId && e.Auth == AuthStatus.ValidAuthentic && candidate is not null && e.CopyId == candidate.Id);
                int inv = evidence.Count(e => e.StrategyId == st.StrategyId && e.Auth is AuthStatus.InvalidAuthentic or AuthStatus.Corrupt);
                int other = evidence.Count(e => e.StrategyId == st.StrategyId && e.Auth == AuthStatus.ValidAuthentic && (candidate is null || e.CopyId != candidate.Id));
                if (foundInThis + valid + inv + other > 0)
                    layers.Add(new LayerResult(st.StrategyId, st.DisplayName, st.Family, foundInThis, valid, inv, other));
            }
        }

        // Counts distinct families, not strategies, so two valid strategies from the same family
        // count once.
        int validFamilies = layers.Where(l => l.FoundValid > 0).Select(l => l.Family).Distinct().Count();
        DetectionResult result;
        string summary;
        // The branches run in order. An exact match with no contradictions wins, but any
        // contradiction overrides even an exact match. An authenticated result needs verified
        // content; a single valid copy without it is partial. Unknown-key stamps give
        // NotIdentifiable with a key-import hint.
        if (exact is not null && conflict == 0)
        { result = DetectionResult.ExactFileMatch; summary = Loc.T("A teljes fájl SHA-256 lenyomata egy ismert kiadott példánnyal egyezik."); }
        else if (conflict > 0)
        { result = DetectionResult.ConflictOrInvalid; summary = validByCopy.Count > 1 ? Loc.F("A pecsétek {0} különböző példányra utalnak – lehetséges pecsétátmásolás vagy kevert dokumentum.", validByCopy.Count) : Loc.T("Érvénytelen vagy sérült pecsét található – a hozzárendelés nem megbízható."); }
        else if (candidate is not null && contentMatch == true)
        {
            // Example: valid stamps from strategies in two different families give
            // MultiLayerMatch; two strategies from one family give AuthenticatedIdentity.
            result = validFamilies >= 2 ? DetectionResult.MultiLayerMatch : DetectionResult.AuthenticatedIdentity;
            summary = result == DetectionResult.MultiLayerMatch
                ? Loc.F("{0} független, egymással összhangban lévő réteg; érvényes HMAC és igazolt tartalmi kötődés.", validFamilies)
                : Loc.T("Érvényes HMAC és igazolt tartalmi kötődés.");
        }
        else if (validByCopy.Count == 1)
        { result = DetectionResult.PartialOrUnverified; summary = candidate is null ? Loc.T("Érvényes pecsét, de a példány nem szerepel a helyi nyilvántartásban.") : Loc.T("Érvényes pecsét, de a tartalom eltér a kiadott példánytól – lehetséges jelölt, nem igazolt."); }
        else if (evidence.Any(e => e.Auth == AuthStatus.UnknownKey))
        { result = DetectionResult.NotIdentifiable; summary = Loc.T("DocTrace-pecsét található, de a hitelesítő kulcs nem érhető el ezen a gépen (kulcsimport szükséges)."); }
        else
        { result = DetectionResult.NotIdentifiable; summary = isOriginal ? Loc.T("A fájl az eredeti, pecsét nélküli forrás – nem kiadott példány.") : Loc.T("Nincs elegendő bizonyíték az azonosításhoz."); }

        // Conflict and NotIdentifiable results are logged as warnings and all others as ok.
        AddLog(result == DetectionResult.ConflictOrInvalid || result == DetectionResult.NotIdentifiable ? "warn" : "ok",
            Loc.F("EREDMÉNY: {0}", ResultText(result)));

        var report = new DetectionReport(Guid.NewGuid(), path, hash, insp.Type, result, summary, candidate is null ? null : ToInfo(candidate),
            ExactHashMatch: exact is not null, ContentMatch: contentMatch,
            Layers: layers, Evidence: evidence, Log: log, Contradictions: conflict, DetectedAtUtc: detectedAt);

        // ReportJson keeps a compact copy of the decision inputs: summary, contradiction count,
        // content match, layers and whether the hash matched exactly.
        var entity = new DetectionLog
        {
            Id = report.DetectionId, ExaminedFileName = Path.GetFileName(path), ExaminedFileHash = hash,
            DetectedAt = detectedAt, Result = result, CandidateCopyId = candidate?.Id, ToolVersion = ToolVersion,
            ReportJson = JsonSerializer.Serialize(new { explanation = summary, contradictions = conflict, contentMatch, layers, exact = exact is not null }),
        };
        // A stamp row gets ContentMatch true only when the content was verified and the stamp
        // points to the chosen candidate.
        foreach (var ev in evidence) entity.StampResults.Add(new DetectionStampResult
        {
            Id = Guid.NewGuid(), DetectionId = entity.Id, StrategyId = ev.StrategyId, Locator = ev.Locator,
            CandidateId = ev.CopyId, AuthStatus = ev.Auth, ContentMatch = contentMatch == true && ev.CopyId == candidate?.Id,
            EvidenceJson = JsonSerializer.Serialize(new { ev.CopyNumber, ev.Note }),
        });
        d.DetectionLogs.Add(entity);
        // The audit entry joins the same context, so the detection log, its stamp rows and the
        // audit record are written by the one SaveChanges call.
        AppEnvironment.Audit(d, "Detection", Path.GetFileName(path), ResultText(result));
        d.SaveChanges();
        Log.Information("Azonosítás {Hash}: {Result}", Hashing.Short(hash), result);
        return report;
    }

    /// <summary>
    /// Builds the report's copy summary, using the most recent non-revoked delivery, a null
    /// delivery date if there is none, and an empty string when OutputHash is null.
    /// </summary>
    private static CopyInfo ToInfo(DocumentCopy c)
    {
        var d = c.Deliveries.Where(d => !d.RevokedAt.HasValue).OrderByDescending(d => d.DeliveredAt).FirstOrDefault();
        return new CopyInfo(c.Id, c.CopyNumber, c.BatchId, c.Batch.Name, c.Batch.RequestedCopies,
            c.OutputFileName, c.Recipient?.Name, d?.DeliveredAt, c.Batch.KeyId, c.Batch.OriginalFileName, c.OutputHash ?? "");
    }
}
