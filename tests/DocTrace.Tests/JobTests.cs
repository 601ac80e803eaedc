/*
 * Runs the application's jobs end to end. Each test gets a fresh DocTraceServices over its own
 * temporary data folder and makes sample Word, Excel or PDF sources named forras. It then drives
 * Analyze, Preflight and GenerateAsync, detection, the batch register, profiles, keys and backup
 * through the services. Results are checked both through the services and against files on disk or
 * rows read directly from the database.
 */
using System.Diagnostics;
using DocTrace.Application;
using DocTrace.Domain;
using Microsoft.EntityFrameworkCore;

namespace DocTrace.Tests;

/// <summary>The jobs of the pages, run through DocTraceServices as the program joins it.</summary>
public class JobTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test has its own folder and database.
    /// Assertions such as GetBatches().Single() depend on that.
    /// </summary>
    private readonly string _dir = TestFiles.TempDir();
    private readonly DocTraceServices _svc;

    public JobTests() => _svc = new DocTraceServices(Path.Combine(_dir, "data"));

    /// <summary>
    /// Every source is named forras, so the {név} part of a template yields "forras".
    /// </summary>
    private string Source(DocumentType type) => type switch
    {
        DocumentType.Word => TestFiles.Docx(Path.Combine(_dir, "forras.docx")),
        DocumentType.Excel => TestFiles.Xlsx(Path.Combine(_dir, "forras.xlsx")),
        _ => TestFiles.Pdf(Path.Combine(_dir, "forras.pdf")),
    };

    private StampProfile Standard(DocumentType type) => _svc.Profiles.GetAll(type).First(p => p.Name == "Standard");

    /// <summary>
    /// Copies go to the "ki" folder unless another is given. The profile is the factory Standard
    /// one for the type the source's extension implies.
    /// </summary>
    private StampRequest Request(string source, int count = 3, string template = "{név}_{sorszám}", string? output = null) =>
        new(source, count, 1, template, output ?? Path.Combine(_dir, "ki"), Standard(FileInspectorType(source)).Id, false);

    /// <summary>
    /// The ! and .Value throw for an unknown extension, which none of the sample sources have.
    /// </summary>
    private static DocumentType FileInspectorType(string path) => DocTrace.Processing.FileInspector.TypeFromExtension(path)!.Value;

    /// <summary>
    /// GetAwaiter().GetResult() blocks and rethrows the original exception rather than an
    /// AggregateException, so Assert.Throws&lt;InvalidOperationException&gt; works directly.
    /// </summary>
    private GenerationResult Generate(StampRequest req, IProgress<GenerationProgress>? progress = null, CancellationToken ct = default) =>
        _svc.Stamping.GenerateAsync(req, progress, ct).GetAwaiter().GetResult();

    [Theory]
    [InlineData(DocumentType.Word)]
    [InlineData(DocumentType.Excel)]
    [InlineData(DocumentType.Pdf)]
    public void Stamping_IssuesVerifiedCopiesUnderTheTemplatesNames(DocumentType type)
    {
        var src = Source(type);
        var analysis = _svc.Stamping.Analyze(src);
        Assert.True(analysis.CanStamp, analysis.Error);
        Assert.NotEmpty(analysis.Description);
        // Preflight predicts the output names before anything is written. The test later checks
        // that generation produced exactly those files.
        var pre = _svc.Stamping.Preflight(analysis, Request(src), Standard(type));
        Assert.True(pre.CanStart, string.Join("; ", pre.Errors));

        var result = Generate(Request(src));
        Assert.Equal(3, result.Succeeded);
        Assert.All(pre.FileNames, n => Assert.True(File.Exists(Path.Combine(result.OutputDirectory, n))));
        // Template {név}_{sorszám} with source forras and copy 1 gives forras_001, and the
        // source's own extension is kept.
        Assert.Equal("forras_001" + Path.GetExtension(src), pre.FileNames[0]);
        var copies = _svc.Batches.GetCopies(result.BatchId);
        Assert.All(copies, c => Assert.Equal((CopyStatus.Done, ValidationStatus.Passed), (c.Status, c.Validation)));
        Assert.Equal(BatchStatus.Done, _svc.Batches.GetBatches().Single().Status);
        // The database is read directly because the capacity results of a batch are not returned
        // by the services used here.
        using (var db = _svc.Environment.CreateDb())
            Assert.NotEmpty(db.StampCapacityResults.Where(r => r.BatchId == result.BatchId));

        // Each type's copy is found again: by hash, by every stamp it carries, and by its content.
        var report = _svc.Detection.Examine(Path.Combine(result.OutputDirectory, pre.FileNames[1]));
        // FileNames[1] is the second copy, so CopyNumber is 2. The file is unchanged, so it
        // matches by its hash.
        Assert.Equal((DetectionResult.ExactFileMatch, 2, true), (report.Result, report.Copy.CopyNumber, report.ContentMatch));
        Assert.All(report.Evidence, e => Assert.Equal((AuthStatus.ValidAuthentic, (int?)2), (e.Auth, e.CopyNumber)));
        Assert.NotEmpty(report.Evidence);
    }

    [Fact]
    public void DemoWorkbook_HoldsItsFormulaValues()
    {
        // The demo workbook's totals must show in a reader that does not calculate, so the file caches them.
        using var wb = new ClosedXML.Excel.XLWorkbook(Source(DocumentType.Excel));
        var ws = wb.Worksheet(1);
        Assert.Equal((1_200_000d, 3_690_000d), (ws.Cell("D2").CachedValue.GetNumber(), ws.Cell("D8").CachedValue.GetNumber()));
    }

    [Fact]
    public void Stamping_RefusesWhatCannotBeIssued()
    {
        var src = Source(DocumentType.Word);
        var copy = Path.Combine(_dir, "ki", "forras_001.docx");
        Generate(Request(src, 1));
        string Errors(string source, StampRequest req, StampProfile profile) =>
            string.Join("; ", _svc.Stamping.Preflight(_svc.Stamping.Analyze(source), req, profile).Errors);

        // An issued copy, a template without the number, an existing output file, a profile of another type.
        Assert.Contains("DocTrace-pecsét", Errors(copy, Request(copy, 1, output: Path.Combine(_dir, "ki2")), Standard(DocumentType.Word)));
        // Without {sorszám}, both copies would be named forras.docx.
        Assert.Contains("ütköző neveket", Errors(src, Request(src, 2, "{név}"), Standard(DocumentType.Word)));
        // The ki folder already holds forras_001.docx from the generation above.
        Assert.Contains("Már létező fájl", Errors(src, Request(src, 1), Standard(DocumentType.Word)));
        // A fresh folder ki3 keeps the existing-file error away, leaving only the PDF profile on a
        // Word source.
        Assert.Contains("nem ehhez a fájltípushoz", Errors(src, Request(src, 1, output: Path.Combine(_dir, "ki3")), Standard(DocumentType.Pdf)));

        Assert.Throws<InvalidOperationException>(() => Generate(Request(src, 2, "{név}", Path.Combine(_dir, "ki4"))));
        Assert.Single(_svc.Batches.GetBatches());
    }

    [Fact]
    public void Analyze_RefusesInvalidSignedEncryptedAndMacroFiles_WithTheirReason()
    {
        string Reason(string name, Action<string> make)
        {
            var path = Path.Combine(_dir, name);
            make(path);
            var a = _svc.Stamping.Analyze(path);
            Assert.False(a.CanStamp);
            return a.Error!;
        }
        // Adds one empty entry to a valid DOCX, so that part's mere presence is what Analyze must
        // refuse.
        void WithEntry(string path, string entry)
        {
            TestFiles.Docx(path);
            using var zip = System.IO.Compression.ZipFile.Open(path, System.IO.Compression.ZipArchiveMode.Update);
            zip.CreateEntry(entry);
        }
        // A text file with a .pdf extension.
        Assert.Contains("nem PDF", Reason("ures.pdf", p => File.WriteAllText(p, "nem pdf")));
        Assert.Contains("titkosított", Reason("titkos.docx", p => File.WriteAllBytes(p, [0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1])));
        Assert.Contains("aláírt", Reason("alairt.docx", p => WithEntry(p, "_xmlsignatures/sig1.xml")));
        Assert.Contains("Makrót", Reason("makro.docx", p => WithEntry(p, "word/vbaProject.bin")));
    }

    [Fact]
    public void Stamping_ADeviationFromTheProfileNeedsApprovalBeforeStart()
    {
        var src = Source(DocumentType.Word);
        var own = _svc.Profiles.Duplicate(Standard(DocumentType.Word), "Csökkenthető");
        own.CapacityAction = InsufficientCapacityAction.ReduceToMinimum;
        // The sample DOCX holds only 3 metadata units, so asking 5 under ReduceToMinimum plans 3
        // and needs approval.
        own.Strategies.Single(s => s.StrategyId == "Docx.Metadata").RepetitionCount = 5;
        _svc.Profiles.Save(own);
        // A with-expression copies the record and changes only the profile.
        var req = Request(src, 1) with { ProfileId = own.Id };

        var plan = _svc.Stamping.Preflight(_svc.Stamping.Analyze(src), req, _svc.Profiles.Get(own.Id)!).Plan!;
        Assert.True(plan.RequiresApproval);
        Assert.Equal(3, plan.Lines.Single(l => l.StrategyId == "Docx.Metadata").Planned);
        // Generation repeats the preflight and refuses an unapproved deviation. The same request
        // with approval then issues one copy.
        Assert.Throws<InvalidOperationException>(() => Generate(req));
        Assert.Equal(1, Generate(req with { DeviationsApproved = true }).Succeeded);
    }

    /// <summary>
    /// Cancels the token once the first copy is reported done. The run then stops after that copy,
    /// so 1 of 5 succeeds.
    /// </summary>
    private sealed class CancelAfterFirst(CancellationTokenSource cts) : IProgress<GenerationProgress>
    {
        public void Report(GenerationProgress p) { if (p.Done == 1) cts.Cancel(); }
    }

    [Fact]
    public void Cancel_KeepsTheCopiesMade_AndReconcileClosesHalfDoneWork()
    {
        var src = Source(DocumentType.Word);
        using var cts = new CancellationTokenSource();
        var result = Generate(Request(src, 5), new CancelAfterFirst(cts), cts.Token);
        Assert.True(result.Cancelled);
        Assert.Equal(1, result.Succeeded);
        Assert.Equal(BatchStatus.Cancelled, _svc.Batches.GetBatches().Single().Status);

        // A crash leaves the batch Running and a copy Pending; the next start closes both.
        using (var db = _svc.Environment.CreateDb())
        {
            var batch = db.DocumentBatches.Single();
            // Puts back the state a crash would leave: the batch still Running and a copy stuck
            // Pending.
            batch.Status = BatchStatus.Running;
            db.DocumentCopies.Add(new DocumentCopy { Id = Guid.NewGuid(), BatchId = batch.Id, CopyNumber = 99, CopyToken = "X", OutputFileName = "forras_099.docx", Status = CopyStatus.Pending });
            db.SaveChanges();
        }
        // Reconcile returns how many records it closed: the batch and copy 99 make 2.
        Assert.Equal(2, _svc.Stamping.Reconcile());
        Assert.Equal(BatchStatus.Interrupted, _svc.Batches.GetBatches().Single().Status);
        Assert.Equal(CopyStatus.Failed, _svc.Batches.GetCopies(result.BatchId).Single(c => c.CopyNumber == 99).Status);
    }

    [Fact]
    public void Detection_IdentifiesCopies_TheOriginal_AndForgedStamps()
    {
        var src = Source(DocumentType.Word);
        var result = Generate(Request(src, 2));
        var copy = Path.Combine(result.OutputDirectory, "forras_001.docx");
        var exact = _svc.Detection.Examine(copy);
        Assert.Equal(DetectionResult.ExactFileMatch, exact.Result);
        Assert.Equal(1, exact.Copy.CopyNumber);

        // Without its custom properties the copy is still named by its other marks, with content match.
        var stripped = Path.Combine(_dir, "ismeretlen.docx");
        File.Copy(copy, stripped);
        using (var doc = DocumentFormat.OpenXml.Packaging.WordprocessingDocument.Open(stripped, true))
            doc.DeletePart(doc.CustomFilePropertiesPart!);
        var partial = _svc.Detection.Examine(stripped);
        // Either result is accepted, since which one comes out depends on which marks survive.
        Assert.Contains(partial.Result, new[] { DetectionResult.AuthenticatedIdentity, DetectionResult.MultiLayerMatch });
        Assert.True(partial.ContentMatch);
        Assert.Equal(1, partial.Copy.CopyNumber);

        var original = _svc.Detection.Examine(src);
        Assert.Equal(DetectionResult.NotIdentifiable, original.Result);
        Assert.Contains("eredeti", original.Explanation);

        // One changed character inside a stamp breaks its HMAC.
        var forged = Path.Combine(_dir, "hamis.docx");
        File.Copy(copy, forged);
        using (var doc = DocumentFormat.OpenXml.Packaging.WordprocessingDocument.Open(forged, true))
        {
            var text = doc.CustomFilePropertiesPart!.Properties!.Descendants<DocumentFormat.OpenXml.VariantTypes.VTLPWSTR>().First();
            // Swaps character 20 for A, or for B if it already was A, so the text always changes.
            text.Text = text.Text[..20] + (text.Text[20] == 'A' ? 'B' : 'A') + text.Text[21..];
        }
        Assert.Equal(DetectionResult.ConflictOrInvalid, _svc.Detection.Examine(forged).Result);

        var pdf = Path.Combine(_dir, "jegyzokonyv.pdf");
        ReportService.ExportDetectionPdf(partial, pdf);
        // Needs the pdftotext tool on the PATH. The "-" argument makes it write the PDF's text to
        // standard output.
        var text2 = Process.Start(new ProcessStartInfo("pdftotext", [pdf, "-"]) { RedirectStandardOutput = true })!.StandardOutput.ReadToEnd();
        Assert.Contains(DetectionService.ResultText(partial.Result), text2);
        Assert.Contains("forras_001.docx", text2);
    }

    [Fact]
    public void Batches_AssignReassignWithdraw_AndExportTheRegister()
    {
        var result = Generate(Request(Source(DocumentType.Word), 2));
        var first = _svc.Batches.GetCopies(result.BatchId)[0];
        // Leading and trailing spaces are trimmed, so the name reads back as "Kovács Péter".
        _svc.Batches.Assign(first.Id, " Kovács Péter ", "papíron");
        _svc.Batches.Assign(first.Id, "Nagy János", null);
        // The newest delivery comes first: index 0 is the current Nagy János, index 1 the earlier,
        // revoked Kovács Péter.
        var history = _svc.Batches.GetDeliveries(first.Id);
        Assert.Equal(2, history.Count);
        Assert.Equal(("Nagy János", (DateTime?)null), (history[0].Recipient, history[0].RevokedAtUtc));
        Assert.Equal(("Kovács Péter", "papíron"), (history[1].Recipient, history[1].Notes));
        Assert.NotNull(history[1].RevokedAtUtc);
        // The batch filter matches only current recipients, so the revoked name finds nothing.
        Assert.Single(_svc.Batches.GetBatches("Nagy"));
        Assert.Empty(_svc.Batches.GetBatches("Kovács"));

        var csv = Path.Combine(_dir, "jegyzek.csv");
        _svc.Batches.ExportCsv(result.BatchId, csv);
        Assert.Contains("forras_002.docx", File.ReadAllText(csv));
        Assert.Contains("Nagy János", File.ReadAllText(csv));
        var xlsx = Path.Combine(_dir, "jegyzek.xlsx");
        _svc.Batches.ExportXlsx(result.BatchId, xlsx);
        using (var wb = new ClosedXML.Excel.XLWorkbook(xlsx))
        {
            // The copy rows start at row 5, so row 6 holds copy 2 and column 5 of row 5 holds copy
            // 1's recipient.
            Assert.Equal("Nagy János", wb.Worksheet(1).Cell(5, 5).GetString());
            Assert.Equal(2, wb.Worksheet(1).Cell(6, 1).GetValue<int>());
        }

        // Unassign clears the recipient and revokes every delivery, including the current one.
        _svc.Batches.Unassign(first.Id);
        Assert.Null(_svc.Batches.GetCopies(result.BatchId)[0].Recipient);
        Assert.All(_svc.Batches.GetDeliveries(first.Id), d => Assert.NotNull(d.RevokedAtUtc));
    }

    [Fact]
    public void Profiles_SaveDuplicateDelete_ExportImport()
    {
        var factory = Standard(DocumentType.Excel);
        // Factory profiles are read-only; an own copy is made with Duplicate instead.
        Assert.Throws<InvalidOperationException>(() => _svc.Profiles.Save(factory));
        Assert.Throws<InvalidOperationException>(() => _svc.Profiles.Delete(factory.Id));

        var own = _svc.Profiles.Duplicate(factory, "Saját");
        own.Strategies[0].RepetitionCount = 2;
        _svc.Profiles.Save(own);
        var saved = _svc.Profiles.Get(own.Id)!;
        Assert.Equal((2, false), (saved.Version, saved.IsFactory));
        Assert.Equal(2, saved.Strategies.OrderBy(s => s.Priority).First().RepetitionCount);

        var json = ProfileService.ToJson(saved);
        var imported = ProfileService.FromJson(json);
        // Export then import must give back the same JSON, so no field is lost in the round trip.
        Assert.Equal(json, ProfileService.ToJson(imported));
        // An unknown property name or document type value makes the import fail with
        // InvalidDataException.
        Assert.Throws<InvalidDataException>(() => ProfileService.FromJson(json.Replace("\"name\"", "\"nev\"")));
        Assert.Throws<InvalidDataException>(() => ProfileService.FromJson(json.Replace("\"EXCEL\"", "\"XLS\"")));

        _svc.Profiles.Delete(own.Id);
        Assert.Null(_svc.Profiles.Get(own.Id));
    }

    [Fact]
    public void Backup_Restore_BringsBackTheData_AndRefusesOtherFiles()
    {
        // The backup is taken while the database is still empty, so restoring it removes the batch
        // made next.
        var backup = _svc.Environment.Backup(Path.Combine(_dir, "mentes.db"));
        Generate(Request(Source(DocumentType.Word), 1));
        // Restore returns the path of a safety copy of the state it overwrote.
        var safety = _svc.Environment.Restore(backup);
        Assert.Empty(_svc.Batches.GetBatches());
        // The safety copy holds the state before the restore (copied aside: a second restore in the same second reuses its name).
        File.Copy(safety, Path.Combine(_dir, "elotte.db"));
        _svc.Environment.Restore(Path.Combine(_dir, "elotte.db"));
        Assert.Single(_svc.Batches.GetBatches());

        // Another program's SQLite database is refused before anything is overwritten.
        var other = Path.Combine(_dir, "mas.db");
        // Pooling=False makes disposing the connection close the file, rather than leaving it open
        // in the pool.
        using (var c = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={other};Pooling=False"))
        {
            c.Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = "CREATE TABLE Notes (Text TEXT)";
            cmd.ExecuteNonQuery();
        }
        Assert.Throws<InvalidDataException>(() => _svc.Environment.Restore(other));
        // The refused restore left the current data in place.
        Assert.Single(_svc.Batches.GetBatches());
    }
}
