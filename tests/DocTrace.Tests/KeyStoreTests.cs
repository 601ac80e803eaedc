/*
 * Tests the key store through DocTraceServices. The first test stamps a copy, rotates the key, and
 * checks that the old key survives revoked and that the earlier copy's stamps still verify. The
 * second exports two keys under a password into a file, then imports them into a fresh install.
 * Before the good import, it checks that a wrong password or a changed byte is refused with
 * InvalidDataException.
 */
using DocTrace.Application;
using DocTrace.Domain;
using Xunit;

namespace DocTrace.Tests;

public class KeyStoreTests
{
    [Fact]
    public async Task Rotate_keeps_old_key_and_earlier_copies_identified()
    {
        var dir = TestFiles.TempDir();
        var svc = new DocTraceServices(Path.Combine(dir, "data"));
        var src = TestFiles.Docx(Path.Combine(dir, "forras.docx"));
        var profile = svc.Profiles.GetAll(DocumentType.Word).First(p => p.Name == "Standard");
        var req = new StampRequest(src, 1, 1, "{név}_{sorszám}", Path.Combine(dir, "out"), profile.Id, true);
        Assert.Empty(svc.Stamping.Preflight(svc.Stamping.Analyze(src), req, profile).Errors);
        var gen = await svc.Stamping.GenerateAsync(req, null, CancellationToken.None);
        Assert.Equal(1, gen.Succeeded);

        var old = svc.Keys.ActiveKeyId;
        // The old key's value is kept so the test can show rotation leaves it unchanged.
        var oldKey = svc.Keys.TryGetKey(old);
        var now = svc.Keys.Rotate();
        Assert.NotEqual(old, now);
        Assert.Equal(now, svc.Keys.ActiveKeyId);
        Assert.Equal(oldKey, svc.Keys.TryGetKey(old));
        // Revoked only stops new use; the key stays retrievable for checking earlier stamps.
        Assert.Equal(KeyStatus.Revoked, svc.Keys.List().Single(k => k.KeyId == old).Status);

        // The output folder holds only the one copy made above.
        var report = svc.Detection.Examine(Directory.GetFiles(gen.OutputDirectory).Single());
        Assert.Contains(report.Result, new[] { DetectionResult.ExactFileMatch, DetectionResult.AuthenticatedIdentity, DetectionResult.MultiLayerMatch });
        // UnknownKey evidence would still give ExactFileMatch, so the stamps themselves must verify.
        Assert.NotEmpty(report.Evidence);
        Assert.All(report.Evidence, e => Assert.Equal(AuthStatus.ValidAuthentic, e.Auth));
    }

    [Fact]
    public void Export_import_restores_keys_and_refuses_bad_password_or_file()
    {
        var dir = TestFiles.TempDir();
        var a = new DocTraceServices(Path.Combine(dir, "a"));
        var k1 = a.Keys.ActiveKeyId;
        var k2 = a.Keys.Rotate();
        var file = Path.Combine(dir, "keys.dtkey");
        // A short password is refused before anything is written; the minimum length is set by the
        // key store.
        Assert.Throws<ArgumentException>(() => a.Keys.Export(file, "rovid"));
        a.Keys.Export(file, "hosszu-jelszo-123");

        // A fresh install makes its own K1 on first start; the import replaces it since no batch used it.
        var b = new DocTraceServices(Path.Combine(dir, "b"));
        _ = b.Keys.ActiveKeyId;
        Assert.Throws<InvalidDataException>(() => b.Keys.Import(file, "rossz-jelszo-123"));
        var damaged = File.ReadAllBytes(file);
        // Flipping the last bit of the file must be caught as damage, not read as other keys.
        damaged[^1] ^= 1;
        File.WriteAllBytes(file + ".bad", damaged);
        Assert.Throws<InvalidDataException>(() => b.Keys.Import(file + ".bad", "hosszu-jelszo-123"));

        // Both of a's keys are imported, and a's active key becomes b's active key.
        Assert.Equal(2, b.Keys.Import(file, "hosszu-jelszo-123"));
        Assert.Equal(a.Keys.TryGetKey(k1), b.Keys.TryGetKey(k1));
        Assert.Equal(a.Keys.TryGetKey(k2), b.Keys.TryGetKey(k2));
        Assert.Equal(k2, b.Keys.ActiveKeyId);
        // Importing the same file again adds nothing, since both key ids already exist.
        Assert.Equal(0, b.Keys.Import(file, "hosszu-jelszo-123"));
    }
}
