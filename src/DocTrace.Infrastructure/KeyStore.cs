using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using DocTrace.Domain;
using DocTrace.Watermark;
using Microsoft.EntityFrameworkCore;

namespace DocTrace.Infrastructure;

/// <summary>
/// The HMAC keys. The database holds them only DPAPI-protected for the current Windows user, so a
/// copied database alone does not reveal them; the password-protected export is the key backup.
/// </summary>
public sealed class KeyStore(Func<DocTraceDbContext> createDb) : IKeyProvider
{
    // Key file: magic | PBKDF2 iterations (int32 LE) | salt 16 | nonce 12 | GCM tag 16 | ciphertext.
    private static readonly byte[] Magic = "DTKEY1"u8.ToArray();
    private const int HeaderLength = 6 + 4 + 16 + 12, TagLength = 16;
    // OWASP's figure for PBKDF2-HMAC-SHA256. It travels in the file, so it can be raised later.
    private const int Iterations = 600_000;
    private static readonly byte[] Entropy = "DocTrace.KeyStore"u8.ToArray();
    // Two first callers must not both create K1, and a rotation must not interleave with an import.
    private readonly Lock _gate = new();

    private sealed record FileKey(string KeyId, DateTime CreatedAt, KeyStatus Status, byte[] Key);

    /// <summary>On a new database the first key is created here, on first use.</summary>
    public string ActiveKeyId
    {
        get
        {
            lock (_gate)
            {
                using var db = createDb();
                return db.KeyRegistry.Where(k => k.Status == KeyStatus.Active).Select(k => k.KeyId).FirstOrDefault()
                       ?? AddNew(db, "KeyCreated");
            }
        }
    }

    /// <summary>Null for an unknown id, or for a key this user cannot unprotect (a database from another machine).</summary>
    public byte[]? TryGetKey(string keyId)
    {
        using var db = createDb();
        var blob = db.KeyRegistry.Where(k => k.KeyId == keyId).Select(k => k.ProtectedKey).FirstOrDefault();
        return blob == null ? null : Unprotect(blob);
    }

    public List<KeyRegistryEntry> List()
    {
        using var db = createDb();
        return db.KeyRegistry.AsNoTracking().OrderBy(k => k.CreatedAt).ToList();
    }

    /// <summary>The old keys become Revoked but stay readable, so copies stamped with them are still identified.</summary>
    public string Rotate()
    {
        lock (_gate)
        {
            using var db = createDb();
            foreach (var k in db.KeyRegistry.Where(k => k.Status == KeyStatus.Active).ToList()) k.Status = KeyStatus.Revoked;
            return AddNew(db, "KeyRotated");
        }
    }

    public void Export(string path, string password)
    {
        if (password.Length < 10) throw new ArgumentException(Loc.T("A jelszó legalább 10 karakter legyen."));
        List<KeyRegistryEntry> rows;
        using (var db = createDb()) rows = db.KeyRegistry.AsNoTracking().ToList();
        // Keys this user cannot read are left out: they could not be exported from here anyway,
        // and the settings page already lists them as not readable.
        var keys = rows.Select(r => (r, key: Unprotect(r.ProtectedKey))).Where(x => x.key != null)
                       .Select(x => new FileKey(x.r.KeyId, x.r.CreatedAt, x.r.Status, x.key!)).ToList();
        var plain = JsonSerializer.SerializeToUtf8Bytes(keys);
        var file = new byte[HeaderLength + TagLength + plain.Length];
        Magic.CopyTo(file, 0);
        BinaryPrimitives.WriteInt32LittleEndian(file.AsSpan(6), Iterations);
        RandomNumberGenerator.Fill(file.AsSpan(10, 16 + 12));
        // The header is bound in as associated data, so a changed iteration count or salt also fails the tag.
        using (var aes = new AesGcm(Derive(password, file.AsSpan(10, 16), Iterations), TagLength))
            aes.Encrypt(file.AsSpan(26, 12), plain, file.AsSpan(HeaderLength + TagLength), file.AsSpan(HeaderLength, TagLength), file.AsSpan(0, HeaderLength));
        CryptographicOperations.ZeroMemory(plain);
        File.WriteAllBytes(path, file);
        using var audit = createDb();
        AppEnvironment.Audit(audit, "KeysExported", Path.GetFileName(path), $"{keys.Count} kulcs");
        audit.SaveChanges();
    }

    /// <summary>Adds the file's keys, or re-protects them for this user. Returns how many were added or restored.</summary>
    public int Import(string path, string password)
    {
        var data = File.ReadAllBytes(path);
        int iterations = data.Length >= HeaderLength + TagLength ? BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(6)) : 0;
        // The bound keeps a damaged count from hanging the import in key derivation.
        if (iterations is < 1 or > 10_000_000 || !data.AsSpan(0, 6).SequenceEqual(Magic))
            throw new InvalidDataException(Loc.T("A fájl nem DocTrace-kulcsfájl."));
        var plain = new byte[data.Length - HeaderLength - TagLength];
        List<FileKey> keys;
        try
        {
            using (var aes = new AesGcm(Derive(password, data.AsSpan(10, 16), iterations), TagLength))
                aes.Decrypt(data.AsSpan(26, 12), data.AsSpan(HeaderLength + TagLength), data.AsSpan(HeaderLength, TagLength), plain, data.AsSpan(0, HeaderLength));
            keys = JsonSerializer.Deserialize<List<FileKey>>(plain) ?? [];
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException)
        {
            throw new InvalidDataException(Loc.T("Hibás jelszó, vagy a kulcsfájl sérült."), ex);
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
        if (keys.Any(k => string.IsNullOrEmpty(k.KeyId) || k.Key is not { Length: 32 }))
            throw new InvalidDataException(Loc.T("Hibás jelszó, vagy a kulcsfájl sérült."));

        lock (_gate)
        {
            using var db = createDb();
            var rows = db.KeyRegistry.ToDictionary(k => k.KeyId);
            int n = 0;
            foreach (var k in keys)
            {
                if (!rows.TryGetValue(k.KeyId, out var row))
                {
                    db.KeyRegistry.Add(rows[k.KeyId] = new KeyRegistryEntry { KeyId = k.KeyId, CreatedAt = k.CreatedAt, Status = k.Status, ProtectedKey = Protect(k.Key) });
                    n++;
                    continue;
                }
                var own = Unprotect(row.ProtectedKey);
                if (own != null && own.AsSpan().SequenceEqual(k.Key)) continue;
                // A readable local key with other bytes is replaced only while no batch used it: a fresh
                // installation makes its own K1 on first start, before the user imports the old keys.
                if (own != null && db.DocumentBatches.Any(b => b.KeyId == k.KeyId))
                    throw new InvalidDataException(Loc.F("A(z) {0} kulcs ezen a gépen már használatban van, és eltér a fájlban lévőtől.", k.KeyId));
                (row.ProtectedKey, row.Status, row.CreatedAt) = (Protect(k.Key), k.Status, k.CreatedAt);
                n++;
            }
            // Only the newest active key stays active; the others remain readable as Revoked.
            foreach (var r in rows.Values.Where(r => r.Status == KeyStatus.Active).OrderByDescending(r => r.CreatedAt).Skip(1))
                r.Status = KeyStatus.Revoked;
            AppEnvironment.Audit(db, "KeysImported", Path.GetFileName(path), $"{n} kulcs");
            db.SaveChanges();
            return n;
        }
    }

    private static string AddNew(DocTraceDbContext db, string action)
    {
        // Ids stay short ("K1", "K2", ...) because every stamp carries one.
        int next = db.KeyRegistry.Select(k => k.KeyId).AsEnumerable()
                     .Select(id => int.TryParse(id.AsSpan(1), out var i) ? i : 0).DefaultIfEmpty().Max() + 1;
        var id = "K" + next;
        db.KeyRegistry.Add(new KeyRegistryEntry { KeyId = id, CreatedAt = DateTime.UtcNow, Status = KeyStatus.Active, ProtectedKey = Protect(RandomNumberGenerator.GetBytes(32)) });
        AppEnvironment.Audit(db, action, id, "OK");
        db.SaveChanges();
        return id;
    }

    private static byte[] Derive(string password, ReadOnlySpan<byte> salt, int iterations) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA256, 32);

    private static byte[] Protect(byte[] key) => ProtectedData.Protect(key, Entropy, DataProtectionScope.CurrentUser);

    private static byte[]? Unprotect(byte[] blob)
    {
        try { return ProtectedData.Unprotect(blob, Entropy, DataProtectionScope.CurrentUser); }
        catch (CryptographicException) { return null; }
    }
}
