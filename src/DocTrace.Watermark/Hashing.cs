/*
 * Computes lowercase hex SHA-256 digests of streams, files and UTF-8 text, and cuts such hex
 * strings into raw byte prefixes or short display forms.
 */
using System.Security.Cryptography;
using System.Text;

namespace DocTrace.Watermark;

public static class Hashing
{
    public static string Sha256Hex(Stream s) => Convert.ToHexString(SHA256.HashData(s)).ToLowerInvariant();
    public static string Sha256File(string path) { using var fs = File.OpenRead(path); return Sha256Hex(fs); }
    public static string Sha256Hex(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
    /// <summary>
    /// Takes the first bytes*2 hex characters, so bytes=16 turns a 64-character digest into 16
    /// bytes; a shorter string throws.
    /// </summary>
    public static byte[] HexPrefix(string hex, int bytes) => Convert.FromHexString(hex[..(bytes * 2)]);
    /// <summary>
    /// Strings of 12 or more characters show as first four, an ellipsis and last four; null becomes
    /// empty.
    /// </summary>
    public static string Short(string hex) => string.IsNullOrEmpty(hex) || hex.Length < 12 ? (hex ?? "") : hex[..4] + "…" + hex[^4..];
}
