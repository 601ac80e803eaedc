/*
 * Reads document batches, their copies and delivery records, and records handing a copy to a
 * recipient or taking it back. Each method opens its own database context from the environment and
 * disposes it on return, and the reads use no-tracking queries projected straight into row
 * records. Assign and Unassign load a copy with its deliveries, revoke every still-open delivery,
 * add an audit entry, and save once. The CSV and XLSX exports share one header and one row
 * builder, so both files have the same columns in the same order.
 */
using DocTrace.Domain;
using DocTrace.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Syncfusion.XlsIO;

namespace DocTrace.Application;

/// <summary>Kötegek és példányok lekérdezése, átvevők kezelése; a jegyzék XLSX-be és CSV-be is exportálható.</summary>
public sealed class BatchService
{
    /// <summary>
    /// Source of database contexts; each public method creates and disposes its own context, so no
    /// entities are shared between calls.
    /// </summary>
    private readonly AppEnvironment _env;
    /// <summary>
    /// Used only to report the active key id in the statistics.
    /// </summary>
    private readonly KeyStore _keys;

    public BatchService(AppEnvironment env, KeyStore keys)
    {
        _env = env;
        _keys = keys;
    }

    /// <summary>
    /// Results are newest first. A non-blank term is trimmed and matched as a substring of the
    /// batch name, the original file name or any copy's recipient name, so a batch can be listed
    /// because of one of its recipients alone.
    /// </summary>
    public List<BatchSummary> GetBatches(string? search = null)
    {
        using var db = _env.CreateDb();
        IQueryable<DocumentBatch> query = db.DocumentBatches.AsNoTracking();
        if (!string.IsNullOrWhiteSpace(search))
        {
            var s = search.Trim();
            query = query.Where(b =>
                EF.Functions.Like(b.Name, $"%{s}%") ||
                EF.Functions.Like(b.OriginalFileName, $"%{s}%") ||
                b.Copies.Any(c => c.Recipient != null && EF.Functions.Like(c.Recipient.Name, $"%{s}%")));
        }
        // The done, failed and assigned counts are computed inside the query projection instead of
        // by loading the copies.
        return query.OrderByDescending(b => b.CreatedAt).Select(b => new BatchSummary(
            b.Id, b.Name, b.OriginalFileName, b.DocumentType, b.CreatedAt, b.ProfileName, b.Status,
            b.RequestedCopies, b.Copies.Count(c => c.Status == CopyStatus.Done),
            b.Copies.Count(c => c.Status == CopyStatus.Failed),
            b.Copies.Count(c => c.RecipientId != null), b.OutputDirectory, b.KeyId)).ToList();
    }

    public List<CopyRow> GetCopies(Guid batchId)
    {
        using var db = _env.CreateDb();
        // The delivery time is taken from the newest unrevoked delivery, or is null when none is
        // open, because revoked deliveries remain stored as history.
        return db.DocumentCopies.AsNoTracking().Where(c => c.BatchId == batchId).OrderBy(c => c.CopyNumber)
            .Select(c => new CopyRow(c.Id, c.CopyNumber, c.OutputFileName, c.OutputHash, c.Status,
                c.ValidationStatus, c.Recipient != null ? c.Recipient.Name : null,
                c.Deliveries.Where(d => d.RevokedAt == null).OrderByDescending(d => d.DeliveredAt).Select(d => (DateTime?)d.DeliveredAt).FirstOrDefault(),
                c.StampInstances.Count, c.Error))
            .ToList();
    }

    public List<DeliveryRow> GetDeliveries(Guid copyId)
    {
        using var db = _env.CreateDb();
        // Revoked entries are included as well, newest first, so this returns the full handover
        // history of one copy.
        return db.Deliveries.AsNoTracking().Where(d => d.CopyId == copyId).OrderByDescending(d => d.DeliveredAt)
            .Select(d => new DeliveryRow(d.DeliveredAt, d.Recipient.Name, d.Operator, d.Notes, d.RevokedAt))
            .ToList();
    }

    public List<string> GetRecipientNames()
    {
        using var db = _env.CreateDb();
        return db.Recipients.AsNoTracking().Select(r => r.Name).OrderBy(n => n).ToList();
    }

    /// <summary>Példányhoz címzett átvevő rendelése; a korábbi, még érvényes átadások visszavonása.</summary>
    public void Assign(Guid copyId, string recipientName, string? notes)
    {
        // The name is trimmed before the emptiness check and the lookup, so " Archive " and
        // "Archive" resolve to the same recipient.
        recipientName = recipientName.Trim();
        if (recipientName.Length == 0) throw new ArgumentException(Loc.T("Adja meg az átvevő nevét."));
        using var db = _env.CreateDb();
        // First throws if the id is unknown. Deliveries are included so the open ones can be
        // revoked in this same context.
        var copy = db.DocumentCopies.Include(c => c.Deliveries).First(c => c.Id == copyId);
        if (copy.Status != CopyStatus.Done) throw new InvalidOperationException(Loc.T("Csak sikeresen generált és ellenőrzött példány adható ki."));
        // Recipients are matched by exact name, and an unknown name creates a new recipient that
        // is saved together with the delivery.
        var recipient = db.Recipients.FirstOrDefault(r => r.Name == recipientName);
        if (recipient is null)
        {
            recipient = new Recipient { Id = Guid.NewGuid(), Name = recipientName };
            db.Recipients.Add(recipient);
        }
        var now = DateTime.UtcNow;
        // Open deliveries get the same timestamp as the new one, so after saving, the new delivery
        // is the copy's only unrevoked one among those loaded.
        foreach (var prev in copy.Deliveries.Where(d => d.RevokedAt is null)) prev.RevokedAt = now;
        copy.RecipientId = recipient.Id;
        db.Deliveries.Add(new Delivery
        {
            Id = Guid.NewGuid(), CopyId = copy.Id, RecipientId = recipient.Id,
            DeliveredAt = now, Operator = Environment.UserName, Notes = notes
        });
        // Audit receives the same context before the single SaveChanges call.
        AppEnvironment.Audit(db, nameof(Delivery), copy.Id.ToString(), $"#{copy.CopyNumber} → átvevő hozzárendelve");
        db.SaveChanges();
    }

    public void Unassign(Guid copyId)
    {
        using var db = _env.CreateDb();
        // Open deliveries are revoked but kept as history, the recipient link is cleared and the
        // copy status is left unchanged. A copy with no open delivery just gets the audit entry.
        var copy = db.DocumentCopies.Include(c => c.Deliveries).First(c => c.Id == copyId);
        foreach (var d in copy.Deliveries.Where(d => d.RevokedAt is null)) d.RevokedAt = DateTime.UtcNow;
        copy.RecipientId = null;
        AppEnvironment.Audit(db, "DeliveryRevoked", copy.Id.ToString(), $"#{copy.CopyNumber}");
        db.SaveChanges();
    }

    public Stats GetStats()
    {
        using var db = _env.CreateDb();
        // Runs three separate count queries; the key id comes from the key store, not the
        // database.
        return new Stats(
            db.DocumentBatches.Count(),
            db.DocumentCopies.Count(c => c.Status == CopyStatus.Done),
            db.DocumentCopies.Count(c => c.RecipientId != null),
            _keys.ActiveKeyId);
    }

    /// <summary>
    /// Converts to local time with an invariant format. Null yields an empty string, which is how
    /// an undelivered copy appears in the manifest.
    /// </summary>
    private static string Local(DateTime? utc) => utc is null
        ? ""
        : utc.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Builds a new array on each access; only the last column title is not passed through Loc.T.
    /// </summary>
    private static string[] ManifestHeader => new[]
    {
        Loc.T("Sorszám"), Loc.T("Fájlnév"), Loc.T("Állapot"), Loc.T("Ellenőrzés"),
        Loc.T("Átvevő"), Loc.T("Átadva"), Loc.T("Egységek"), "SHA-256"
    };

    /// <summary>
    /// Column order must match ManifestHeader, and ExportXlsx relies on column 0 holding the copy
    /// number.
    /// </summary>
    private IEnumerable<string[]> ManifestRows(Guid batchId) =>
        GetCopies(batchId).Select(c => new[]
        {
            c.CopyNumber.ToString(), c.FileName, c.Status.ToString(), c.Validation.ToString(),
            c.Recipient ?? "", Local(c.DeliveredAtUtc), c.Units.ToString(), c.Hash ?? ""
        });

    /// <summary>Nyitható CSV (pontosvessző, UTF-8 BOM) — a letöltő jegyzék.</summary>
    public void ExportCsv(Guid batchId, string path)
    {
        // A field is quoted only when it contains a semicolon, a quote or a newline, and inner
        // quotes are doubled, so a"b;c is written as "a""b;c".
        string Csv(string v) => v.Contains(';') || v.Contains('"') || v.Contains('\n')
            ? "\"" + v.Replace("\"", "\"\"") + "\""
            : v;
        var sb = new System.Text.StringBuilder();
        sb.AppendLine(string.Join(';', ManifestHeader));
        foreach (var row in ManifestRows(batchId)) sb.AppendLine(string.Join(';', row.Select(Csv)));
        // File.WriteAllText overwrites an existing file at the path.
        File.WriteAllText(path, sb.ToString(), new System.Text.UTF8Encoding(true));
    }

    /// <summary>Iktatókönyv XLSX-ben (Syncfusion XlsIO) — formázott fejléccel.</summary>
    public void ExportXlsx(Guid batchId, string path)
    {
        // Batch details for the title rows come from the full, unfiltered list; First throws if
        // the id is absent.
        var batch = GetBatches().First(b => b.Id == batchId);
        using var engine = new ExcelEngine();
        var app = engine.Excel;
        app.DefaultVersion = ExcelVersion.Xlsx;
        var wb = app.Workbooks.Create(1);
        var ws = wb.Worksheets[0];
        ws.Name = "Jegyzék";

        ws.Range["A1"].Text = "DocTrace jegyzék – " + batch.Name;
        ws.Range["A1"].CellStyle.Font.Bold = true;
        ws.Range["A1"].CellStyle.Font.Size = 14;
        ws.Range["A2"].Text =
            $"Forrás: {batch.OriginalFileName} · Profil: {batch.ProfileName} · Létrehozva: {Local(batch.CreatedAtUtc)} · Kulcs: {batch.KeyId}";
        var header = ManifestHeader;
        // Headers go on row 4, leaving row 3 empty below the two title rows. Range indices are
        // 1-based, so array index c maps to column c + 1.
        for (int c = 0; c < header.Length; c++)
        {
            ws.Range[4, c + 1].Text = header[c];
            ws.Range[4, c + 1].CellStyle.Font.Bold = true;
            ws.Range[4, c + 1].CellStyle.Color = Syncfusion.Drawing.Color.FromArgb(228, 232, 238);
        }
        int r = 5;
        foreach (var row in ManifestRows(batchId))
        {
            // The copy number is parsed back to an integer so it is stored as a numeric cell; the
            // other columns stay text.
            ws.Range[r, 1].Number = int.Parse(row[0]);
            for (int c = 1; c < row.Length; c++) ws.Range[r, c + 1].Text = row[c];
            r++;
        }
        // Column widths are fitted after all data is written so they cover the longest values.
        ws.UsedRange.AutofitColumns();
        using var fs = File.Create(path);
        wb.SaveAs(fs);
    }
}
