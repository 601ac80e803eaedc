/*
 * Turns a stamp payload into a signed, unencrypted text code and parses it back. Encode packs the
 * fields into a fixed binary layout, appends an HMAC-SHA256 of those bytes under the caller's key,
 * and Base64Url-encodes the result behind the DT1. prefix. Decode walks the same layout, fetches
 * the key named by the embedded key id through IKeyProvider, and recomputes the MAC. Format and
 * length problems come back as a DecodedStamp carrying error text instead of an exception.
 */
using System.Buffers.Binary; using System.Security.Cryptography; using System.Text; using DocTrace.Domain;
namespace DocTrace.Watermark;

/// <summary>
/// A detektorhoz elrejthető rögzített adat. FormatVersion | BatchId | CopyId | CopyNumber | OriginalHashPrefix(16) | KeyId.
/// A payload titkolásáról lemondtunk; az integritást a HMAC védi.
/// </summary>
public sealed record StampPayload(byte FormatVersion, Guid BatchId, Guid CopyId, int CopyNumber, byte[] OriginalHashPrefix, string KeyId)
{ public const byte CurrentFormatVersion = 1; public const int HashPrefixLength = 16; }

/// <summary>
/// Payload is filled once the layout parses, even when the key is missing or the MAC fails;
/// HmacValid is true only when the key was found and the MAC matched.
/// </summary>
public sealed record DecodedStamp(StampPayload? Payload, bool HmacValid, bool KeyKnown, string? Error);

public static class PayloadCodec
{
    public const string Prefix = "DT1.";
    /// <summary>
    /// HMAC-SHA256 output is 32 bytes, which lets Decode locate the MAC as the trailing bytes.
    /// </summary>
    private const int HmacLength = 32;

    /// <summary>&quot;DT1.&quot; + Base64Url(payload || HMAC-SHA256(key, payload)).</summary>
    public static string Encode(StampPayload p, byte[] key)
    {
        var kid = Encoding.ASCII.GetBytes(p.KeyId);
        // The key id length is stored in one byte, and the limit here is 64; non-ASCII characters
        // turn into '?' under ASCII encoding.
        if (kid.Length > 64) throw new ArgumentException("KeyId túl hosszú.");
        if (p.OriginalHashPrefix.Length != StampPayload.HashPrefixLength) throw new ArgumentException("OriginalHashPrefix hossza 16 bájt kell legyen.");
        // Layout is version 1, BatchId 16, CopyId 16, CopyNumber 4, hash prefix 16, key id length
        // 1, then the key id; key id "k1" gives 56 bytes before the MAC.
        var buf = new byte[1 + 16 + 16 + 4 + StampPayload.HashPrefixLength + 1 + kid.Length];
        int o = 0;
        buf[o++] = p.FormatVersion;
        p.BatchId.TryWriteBytes(buf.AsSpan(o, 16)); o += 16;
        p.CopyId.TryWriteBytes(buf.AsSpan(o, 16)); o += 16;
        // Explicit little-endian keeps the byte order independent of the machine, matching
        // ReadInt32LittleEndian in Decode.
        BinaryPrimitives.WriteInt32LittleEndian(buf.AsSpan(o, 4), p.CopyNumber); o += 4;
        p.OriginalHashPrefix.CopyTo(buf, o); o += StampPayload.HashPrefixLength;
        buf[o++] = (byte)kid.Length;
        kid.CopyTo(buf, o);
        // The MAC covers every payload byte, including version and key id, so altering any of them
        // fails verification.
        var mac = HMACSHA256.HashData(key, buf);
        var full = new byte[buf.Length + HmacLength];
        buf.CopyTo(full, 0); mac.CopyTo(full, buf.Length);
        return Prefix + Base64Url.Encode(full);
    }

    /// <summary>
    /// Checks only the prefix, not whether the rest decodes.
    /// </summary>
    public static bool LooksLikeStamp(string? s) => s is not null && s.StartsWith(Prefix, StringComparison.Ordinal);

    public static DecodedStamp Decode(string text, IKeyProvider keys)
    {
        // Bad Base64 and out-of-range spans raise FormatException or ArgumentException (including
        // its out-of-range subtype) and are reported as a corrupted code.
        try
        {
            if (!LooksLikeStamp(text)) return new(null, false, false, Loc.T("Ismeretlen formátum"));
            // Trimming lets surrounding whitespace after the prefix pass.
            var b64 = text.AsSpan(Prefix.Length).Trim().ToString();
            var full = Base64Url.Decode(b64);
            // 86 bytes is the layout with an empty key id plus the 32-byte MAC.
            if (full.Length < 1 + 16 + 16 + 4 + StampPayload.HashPrefixLength + 1 + HmacLength) return new(null, false, false, Loc.T("Túl rövid"));
            int o = 0;
            byte ver = full[o++]; if (ver != StampPayload.CurrentFormatVersion) return new(null, false, false, Loc.F("Ismeretlen formátumverzió: {0}", ver));
            var batch = new Guid(full.AsSpan(o, 16)); o += 16;
            var copy = new Guid(full.AsSpan(o, 16)); o += 16;
            int copyNo = BinaryPrimitives.ReadInt32LittleEndian(full.AsSpan(o, 4)); o += 4;
            var prefix = full.AsSpan(o, StampPayload.HashPrefixLength).ToArray(); o += StampPayload.HashPrefixLength;
            int kidLen = full[o++];
            // After the fixed fields o is 54, so key id length 2 requires exactly 54+2+32 = 88
            // bytes; extra or missing bytes are rejected.
            if (full.Length != o + kidLen + HmacLength) return new(null, false, false, Loc.T("Hibás hossz"));
            var kid = Encoding.ASCII.GetString(full, o, kidLen); o += kidLen;
            var payload = new StampPayload(ver, batch, copy, copyNo, prefix, kid);

            var key = keys.TryGetKey(kid);
            // The payload is still returned so its fields can be shown, though unverified.
            if (key is null) return new(payload, false, false, Loc.T("A kulcs nem érhető el"));
            // Recomputes over bytes 0..o, exactly the span Encode signed.
            var mac = HMACSHA256.HashData(key, full.AsSpan(0, o));
            // FixedTimeEquals does not stop at the first differing byte.
            bool ok = CryptographicOperations.FixedTimeEquals(mac, full.AsSpan(o, HmacLength));
            return new(payload, ok, true, ok ? null : Loc.T("Érvénytelen HMAC"));
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException) { return new(null, false, false, Loc.T("Sérült kód")); }
    }
}

public static class Base64Url
{
    /// <summary>
    /// URL-safe Base64: '+' becomes '-', '/' becomes '_', and padding is dropped.
    /// </summary>
    public static string Encode(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    public static byte[] Decode(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // Restores padding from the length mod 4: 86 bytes encode to 115 characters, remainder 3,
        // so one '=' is added; remainder 1 cannot come from Base64 and throws.
        switch (s.Length % 4)
        {
            case 2: s += "=="; break;
            case 3: s += "="; break;
            case 1: throw new FormatException();
        }
        return Convert.FromBase64String(s);
    }
}
