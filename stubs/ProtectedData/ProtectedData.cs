// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData) where it does not exist: AES-GCM
// under a random 32-byte secret kept in a file only its owner can read, created on first use. The
// entropy is bound in as associated data, so it must match on Unprotect, as with DPAPI.
namespace System.Security.Cryptography;

public enum DataProtectionScope { CurrentUser }

public static class ProtectedData
{
    private const byte Format = 1;
    private const int NonceSize = 12, TagSize = 16, HeaderSize = 1 + NonceSize + TagSize;
    private static readonly object Gate = new();

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(userData);
        var output = new byte[HeaderSize + userData.Length];
        output[0] = Format;
        var nonce = output.AsSpan(1, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(Secret(), TagSize);
        aes.Encrypt(nonce, userData, output.AsSpan(HeaderSize), output.AsSpan(1 + NonceSize, TagSize), optionalEntropy);
        return output;
    }

    /// <summary>Data this did not protect, or other entropy, fails the tag check with a CryptographicException.</summary>
    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(encryptedData);
        if (encryptedData.Length < HeaderSize || encryptedData[0] != Format)
            throw new CryptographicException("The data is not protected data.");
        var output = new byte[encryptedData.Length - HeaderSize];
        using var aes = new AesGcm(Secret(), TagSize);
        aes.Decrypt(encryptedData.AsSpan(1, NonceSize), encryptedData.AsSpan(HeaderSize),
            encryptedData.AsSpan(1 + NonceSize, TagSize), output, optionalEntropy);
        return output;
    }

    /// <summary>
    /// The secret lives in the user's application data. A new one is written to a temporary file and
    /// moved into place without overwriting, so two processes starting at once end up sharing
    /// whichever secret landed first.
    /// </summary>
    private static byte[] Secret()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData,
            Environment.SpecialFolderOption.Create), "doctrace-dpapi");
        var file = Path.Combine(dir, "secret.key");
        lock (Gate)
        {
            if (!File.Exists(file))
            {
                Directory.CreateDirectory(dir);
                var tmp = Path.Combine(dir, Path.GetRandomFileName());
                File.WriteAllBytes(tmp, RandomNumberGenerator.GetBytes(32));
                // The secret is the user's alone, as DPAPI's user key is.
                if (!OperatingSystem.IsWindows())
                    File.SetUnixFileMode(tmp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                try { File.Move(tmp, file); }
                catch (IOException) when (File.Exists(file)) { File.Delete(tmp); }
            }
            var secret = File.ReadAllBytes(file);
            return secret.Length == 32 ? secret : throw new CryptographicException($"Damaged protection secret: {file}");
        }
    }
}
