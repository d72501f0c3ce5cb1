using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Integrity sidecar ("KeyM") for a profile's JSON text. Stands in the global namespace, where the
/// code looks it up by name.
///
/// The sidecar records, for each line of the text (split on '\n'), its length and a random sample
/// of (index, char) pairs: max(minSamplesPerLine, ceil(length * sampleRatio)) of them, at most the
/// whole line. The record is sealed with AES-256-GCM under a key made from the configured key and
/// salt, with the AAD bound in, and written as "KM1:" + Base64(nonce | tag | cipher). Only the
/// sampled characters are checked, so a ratio of 1 checks every character.
/// </summary>
public static class KeyM
{
    private const string Prefix = "KM1:";
    private const int NonceSize = 12;
    private const int TagSize = 16;

    private static byte[] _sealKey;

    public static bool IsConfigured => _sealKey != null;

    public static void ConfigureProtector(byte[] key, byte[] salt)
    {
        // HKDF-extract: the sealing key is HMAC-SHA256(salt, key).
        using (var h = new HMACSHA256(salt ?? Array.Empty<byte>()))
        {
            _sealKey = h.ComputeHash(key);
        }
    }

    public static string CreateEncryptedKey(string json, float sampleRatio, int minSamplesPerLine, string aad)
    {
        if (!IsConfigured)
            throw new InvalidOperationException("ConfigureProtector(...) first.");

        string[] lines = (json ?? string.Empty).Split('\n');
        using var ms = new MemoryStream();
        using (var w = new BinaryWriter(ms, Encoding.UTF8, leaveOpen: true))
        {
            w.Write(lines.Length);
            foreach (var line in lines)
            {
                int count = Math.Min(line.Length, Math.Max(minSamplesPerLine, (int)Math.Ceiling(line.Length * sampleRatio)));
                w.Write(line.Length);
                w.Write(count);
                foreach (int i in PickIndexes(line.Length, count))
                {
                    w.Write(i);
                    // Written as a code unit, so lone surrogates round-trip too.
                    w.Write((ushort)line[i]);
                }
            }
        }
        return Prefix + Convert.ToBase64String(Seal(ms.ToArray(), aad));
    }

    /// <summary>A sidecar for json made with the settings' sample ratio (clamped to [0, 1]) and minimum samples per line.</summary>
    public static string SignText(string json, string aad)
    {
        var cfg = VallaNo.Runtime.AutoSaveConfig.Instance;
        return CreateEncryptedKey(json, Math.Clamp(cfg.keyMSampleRatio, 0f, 1f), Math.Max(0, cfg.keyMMinSamplesPerLine), aad);
    }

    /// <summary>
    /// Checks text against a sidecar made by CreateEncryptedKey with the same key and AAD. On a
    /// mismatch, line is 1-based and index is the 0-based position in that line; a sidecar that
    /// does not open (edited, other key or other AAD) fails with line and index -1.
    /// </summary>
    public static bool VerifyText(string text, string blob, string aad, out int line, out int index)
    {
        line = -1;
        index = -1;
        if (!IsConfigured)
            throw new InvalidOperationException("ConfigureProtector(...) first.");

        byte[] record;
        try { record = Open(blob, aad); }
        catch (Exception) { return false; }

        string[] lines = (text ?? string.Empty).Split('\n');
        using var r = new BinaryReader(new MemoryStream(record));
        int lineCount = r.ReadInt32();
        for (int l = 0; l < lineCount; l++)
        {
            int length = r.ReadInt32();
            int count = r.ReadInt32();
            if (l >= lines.Length) { line = l + 1; index = 0; return false; }

            string s = lines[l];
            for (int k = 0; k < count; k++)
            {
                int i = r.ReadInt32();
                char c = (char)r.ReadUInt16();
                if (i >= s.Length || s[i] != c) { line = l + 1; index = i; return false; }
            }
            if (s.Length != length) { line = l + 1; index = Math.Min(s.Length, length); return false; }
        }
        if (lines.Length != lineCount) { line = lineCount + 1; index = 0; return false; }
        return true;
    }

    /// <summary>Picks count distinct indexes in [0, length) at random, in ascending order.</summary>
    private static int[] PickIndexes(int length, int count)
    {
        var all = new int[length];
        for (int i = 0; i < length; i++) all[i] = i;
        for (int i = 0; i < count; i++)
        {
            int j = RandomNumberGenerator.GetInt32(i, length);
            (all[i], all[j]) = (all[j], all[i]);
        }
        var picked = new int[count];
        Array.Copy(all, picked, count);
        Array.Sort(picked);
        return picked;
    }

    private static byte[] AadBytes(string aad)
    {
        return string.IsNullOrEmpty(aad) ? Array.Empty<byte>() : Encoding.UTF8.GetBytes(aad);
    }

    private static byte[] Seal(byte[] plain, string aad)
    {
        var nonce = new byte[NonceSize];
        RandomNumberGenerator.Fill(nonce);
        var tag = new byte[TagSize];
        var cipher = new byte[plain.Length];
        using (var gcm = new AesGcm(_sealKey, TagSize))
        {
            gcm.Encrypt(nonce, plain, cipher, tag, AadBytes(aad));
        }

        var outBlob = new byte[NonceSize + TagSize + cipher.Length];
        Buffer.BlockCopy(nonce, 0, outBlob, 0, NonceSize);
        Buffer.BlockCopy(tag, 0, outBlob, NonceSize, TagSize);
        Buffer.BlockCopy(cipher, 0, outBlob, NonceSize + TagSize, cipher.Length);
        return outBlob;
    }

    private static byte[] Open(string blob, string aad)
    {
        if (blob == null || !blob.StartsWith(Prefix, StringComparison.Ordinal))
            throw new CryptographicException("Not a KeyM sidecar.");

        byte[] all = Convert.FromBase64String(blob.Substring(Prefix.Length));
        var plain = new byte[all.Length - NonceSize - TagSize];
        using (var gcm = new AesGcm(_sealKey, TagSize))
        {
            gcm.Decrypt(all.AsSpan(0, NonceSize), all.AsSpan(NonceSize + TagSize), all.AsSpan(NonceSize, TagSize), plain, AadBytes(aad));
        }
        return plain;
    }
}
