// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData) where it does not exist: AES-GCM
// under a random 32-byte secret kept in a file only its owner can read, created on first use. The
// entropy is bound in as associated data, so it must match on Unprotect, as with DPAPI.
namespace System.Security.Cryptography;

public enum DataProtectionScope { CurrentUser, LocalMachine }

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
        using var aes = new AesGcm(Secret(scope), TagSize);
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
        using var aes = new AesGcm(Secret(scope), TagSize);
        aes.Decrypt(encryptedData.AsSpan(1, NonceSize), encryptedData.AsSpan(HeaderSize),
            encryptedData.AsSpan(1 + NonceSize, TagSize), output, optionalEntropy);
        return output;
    }

    /// <summary>
    /// CurrentUser keeps the secret in the user's application data, LocalMachine in the machine-wide one.
    /// A new secret is written to a temporary file and moved into place without overwriting, so two
    /// processes starting at once end up sharing whichever secret landed first.
    /// </summary>
    private static byte[] Secret(DataProtectionScope scope)
    {
        var dir = Path.Combine(Environment.GetFolderPath(scope == DataProtectionScope.CurrentUser
            ? Environment.SpecialFolder.ApplicationData : Environment.SpecialFolder.CommonApplicationData,
            Environment.SpecialFolderOption.Create), "doctrace-dpapi");
        var file = Path.Combine(dir, "secret.key");
        lock (Gate)
        {
            if (!File.Exists(file))
            {
                Directory.CreateDirectory(dir);
                var tmp = Path.Combine(dir, Path.GetRandomFileName());
                File.WriteAllBytes(tmp, RandomNumberGenerator.GetBytes(32));
                // A user's secret is theirs alone; the machine's is readable by every local user, as DPAPI's is.
                if (!OperatingSystem.IsWindows())
                    File.SetUnixFileMode(tmp, UnixFileMode.UserRead | UnixFileMode.UserWrite | (scope == DataProtectionScope.LocalMachine
                        ? UnixFileMode.GroupRead | UnixFileMode.OtherRead : UnixFileMode.None));
                try { File.Move(tmp, file); }
                catch (IOException) when (File.Exists(file)) { File.Delete(tmp); }
            }
            var secret = File.ReadAllBytes(file);
            return secret.Length == 32 ? secret : throw new CryptographicException($"Damaged protection secret: {file}");
        }
    }
}
