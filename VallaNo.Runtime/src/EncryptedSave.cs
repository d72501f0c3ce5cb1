using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace VallaNo.Runtime
{
    public static class EncryptedSave
    {
        private static readonly byte[] HKDF_SALT = Encoding.UTF8.GetBytes("AutoSave|HKDF|salt-v1");
        private static readonly byte[] HKDF_INFO = Encoding.UTF8.GetBytes("AutoSave|HKDF|info-v1");
        private const int DekSizeBytes = 32;          // AES-256 DEK size
        private const int AesBlockSizeBytes = BinaryEncryptionUtility.AesBlockSizeBytes; // 16

        private static string DekFilePath
        {
            get
            {
                var cfg = AutoSaveConfig.Instance;
                // A missing config or a blank name falls back to "user.dat" in the persistent data
                // folder.
                string fileName = string.IsNullOrWhiteSpace(cfg?.dekFilename)
                    ? "user.dat" : cfg.dekFilename;
                return Path.Combine(Application.persistentDataPath, fileName);
            }
        }

        private static IKeyProtector _protector;

        public static void ConfigureProtector(IKeyProtector protector)
        {
            _protector = protector ?? throw new ArgumentNullException(nameof(protector));
        }

        /// <summary>
        /// Returns whether a protected DEK file already exists.
        /// </summary>
        public static bool HasDek()
        {
            return File.Exists(DekFilePath);
        }

        /// <summary>
        /// Deletes the protected DEK file (use cautiously). After calling this,
        /// new encryptions will generate a new DEK and store it. Old blobs require the same DEK to load.
        /// </summary>
        public static void ClearDek()
        {
            if (File.Exists(DekFilePath))
            {
                // A failed delete is only logged, so the file can still exist after this returns.
                try { File.Delete(DekFilePath); }
                catch (Exception ex)
                {
                    ASLog.Warn($"[EncryptedSave] Failed to delete DEK file at {DekFilePath}. Error: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Replaces the stored DEK with a brand-new one. Does NOT re-encrypt existing data.
        /// Old save files will still require the old DEK; new ones will use the new DEK.
        /// </summary>
        public static void RotateDek()
        {
            if (_protector == null)
                throw new InvalidOperationException("ConfigureProtector(...) first.");

            byte[] newDek = new byte[DekSizeBytes];
            try
            {
                using (var rng = RandomNumberGenerator.Create())
                {
                    rng.GetBytes(newDek);
                    byte[] protectedKey = _protector.Protect(newDek);
                    // This overwrites any existing file, so blobs without encDek that relied on
                    // the previous DEK will no longer verify.
                    File.WriteAllText(DekFilePath, Convert.ToBase64String(protectedKey));
                }
            }
            finally
            {
                CryptographicOperations.ZeroMemory(newDek);
            }
        }

        /// <summary>
        /// Encrypts JSON into a v2 blob that carries its own IV:
        ///   { "v": 2, "iv": "B64", "ct": "B64", "hmac": "B64", "encDek": "B64" }
        /// - DEK is protected by IKeyProtector.
        /// - A per-encryption random 16-byte IV is embedded in the header ("iv").
        /// - Ciphertext is AES-256-CBC (PKCS7) with HMAC-SHA256 computed
        ///   over UTF8(aad) || 0x00 || encDek || iv || cipher.
        /// </summary>
        public static string EncryptToJsonBlob(string json, string aad = null)
        {
            if (_protector == null)
                throw new InvalidOperationException("ConfigureProtector(...) first.");

            byte[] dek = new byte[DekSizeBytes];
            byte[] aesKey = null;
            byte[] macKey = null;
            byte[] headerIv = null;
            byte[] cipher = null;
            byte[] aadCombined = null;
            byte[] hmac = null;
            byte[] encDek = null;

            try
            {
                // 1) Generate a fresh random DEK for this file.
                RandomNumberGenerator.Fill(dek);

                // 2) Derive separate AES encryption and MAC keys from the DEK.
                DeriveAesAndMacKeys(dek, out aesKey, out macKey);

                // 3) Generate a fresh 16-byte IV for this encryption and
                //    embed it in the header "iv" field. This is the
                //    authoritative IV for this blob.
                headerIv = new byte[AesBlockSizeBytes];
                // The IV is random per blob even though the DEK is also fresh, so every field
                // differs between saves of the same JSON.
                RandomNumberGenerator.Fill(headerIv);

                // 4) Encrypt JSON using AES-CBC with the header IV.
                cipher = BinaryEncryptionUtility.EncryptJsonToBinary(json, aesKey, headerIv);

                // 5) Protect DEK via IKeyProtector.
                encDek = _protector.Protect(dek);
                // The Base64 text is taken before the finally block zeroes encDek, so the returned
                // blob still carries the real bytes.
                string encDekB64 = Convert.ToBase64String(encDek);

                // 6) Encode the optional AAD as UTF8.
                byte[] aadBytes = string.IsNullOrEmpty(aad) ? Array.Empty<byte>() : Encoding.UTF8.GetBytes(aad);

                // 7) Build authenticated data = aadBytes || 0x00 || encDek || headerIv || cipher
                byte sep = 0;
                // The layout is aad, 0x00, encDek, IV, cipher; TryDecryptFromJsonBlob must rebuild
                // it in the same order or every MAC check fails.
                aadCombined = new byte[aadBytes.Length + 1 + encDek.Length + headerIv.Length + cipher.Length];
                int p = 0;
                if (aadBytes.Length > 0)
                {
                    Buffer.BlockCopy(aadBytes, 0, aadCombined, p, aadBytes.Length);
                    p += aadBytes.Length;
                }
                aadCombined[p++] = sep;
                Buffer.BlockCopy(encDek, 0, aadCombined, p, encDek.Length);
                p += encDek.Length;
                Buffer.BlockCopy(headerIv, 0, aadCombined, p, headerIv.Length);
                p += headerIv.Length;
                Buffer.BlockCopy(cipher, 0, aadCombined, p, cipher.Length);

                // 8) HMAC over AAD with the dedicated MAC key.
                using (var h = new HMACSHA256(macKey))
                {
                    hmac = h.ComputeHash(aadCombined);
                }

                // 9) Build JSON blob as 7-bit ASCII text (no raw control characters),
                //    including our authoritative IV and version=2.
                var sb = new StringBuilder(256 + (aad?.Length ?? 0));
                sb.Append("{\"v\":2,");
                sb.Append("\"iv\":\"").Append(Convert.ToBase64String(headerIv)).Append("\",");
                sb.Append("\"ct\":\"").Append(Convert.ToBase64String(cipher)).Append("\",");
                sb.Append("\"hmac\":\"").Append(Convert.ToBase64String(hmac)).Append("\",");
                if (!string.IsNullOrEmpty(aad))
                {
                    // The aad field is Base64 of the UTF-8 bytes, so any text stays inside the
                    // quoted value that Get reads up to the next quote.
                    sb.Append("\"aad\":\"").Append(Convert.ToBase64String(aadBytes)).Append("\",");
                }
                sb.Append("\"encDek\":\"").Append(encDekB64).Append("\"}");

                return sb.ToString();
            }
            finally
            {
                // Best-effort wipe of sensitive in-memory material.
                CryptographicOperations.ZeroMemory(dek);
                if (aesKey != null) CryptographicOperations.ZeroMemory(aesKey);
                if (macKey != null) CryptographicOperations.ZeroMemory(macKey);
                if (cipher != null) CryptographicOperations.ZeroMemory(cipher);
                if (hmac != null) CryptographicOperations.ZeroMemory(hmac);
                if (aadCombined != null) CryptographicOperations.ZeroMemory(aadCombined);
                if (headerIv != null) CryptographicOperations.ZeroMemory(headerIv);
                // Zeroing headerIv, cipher and encDek here is safe only because their Base64 forms
                // are already copied into sb.
                if (encDek != null) CryptographicOperations.ZeroMemory(encDek);
            }
        }

        /// <summary>
        /// Tries to parse and decrypt a v2 JSON blob.
        /// Expected v2 keys: "v", "iv", "ct", "hmac", "encDek".
        /// HMAC is computed over UTF8(aad) || 0x00 || encDek || iv || cipher.
        /// If validation or MAC fails, returns false and json = null.
        /// </summary>
        public static bool TryDecryptFromJsonBlob(string blob, out string json, string expectedAad = null)
        {
            json = null;

            if (string.IsNullOrEmpty(blob))                               return false;

            try
            {
                // Parse top-level JSON without external dependencies
                // Expected ASCII form: { "v":2, "iv":"B64", "ct":"B64", "hmac":"B64", "aad"?:"B64", "encDek"?:"B64" }
                int startBraceIndex = 0;
                while (startBraceIndex < blob.Length && char.IsWhiteSpace(blob[startBraceIndex])) startBraceIndex++;
                if (startBraceIndex >= blob.Length || blob[startBraceIndex] != '{') return false;

                int endBraceIndex = blob.Length - 1;
                while (endBraceIndex >= 0 && char.IsWhiteSpace(blob[endBraceIndex])) endBraceIndex--;
                if (endBraceIndex <= startBraceIndex || blob[endBraceIndex] != '}') return false;

                // Ensure no leading garbage before opening brace
                for (int i = 0; i < startBraceIndex; i++)
                {
                    if (!char.IsWhiteSpace(blob[i])) return false;
                }

                // Ensure no trailing garbage after closing brace
                for (int i = endBraceIndex + 1; i < blob.Length; i++)
                {
                    if (!char.IsWhiteSpace(blob[i])) return false;
                }

                string core = blob.Substring(startBraceIndex, endBraceIndex - startBraceIndex + 1);

                // Simple key extraction helper
                string Get(string key)
                {
                    string token = "\"" + key + "\":\"";
                    // The first occurrence wins, so a duplicated key uses its earliest value.
                    int idx = core.IndexOf(token, StringComparison.Ordinal);
                    if (idx < 0) return null;
                    idx += token.Length;
                    // Values are read up to the next quote with no escape handling; Base64 never
                    // contains quotes, so this works for blobs this class writes.
                    int end = core.IndexOf('"', idx);
                    if (end <= idx) return null;
                    return core.Substring(idx, end - idx);
                }

                // Parse version as integer; default to 1 if missing for backward compat
                int GetVersion()
                {
                    int idx = core.IndexOf("\"v\":", StringComparison.Ordinal);
                    if (idx < 0) return 1;
                    idx += 4; // move past "v":
                    int start = idx;
                    while (idx < core.Length && char.IsDigit(core[idx])) idx++;
                    // A "v" with no digits, or one that overflows int, is treated as version 1 and
                    // is not rejected.
                    if (!int.TryParse(core.Substring(start, idx - start), out int v)) return 1;
                    return v;
                }
                int version = GetVersion();
                if (version != 1 && version != 2) return false;

                string ivB64 = Get("iv");
                string ctB64 = Get("ct");
                string hmacB64 = Get("hmac");
                string aadB64 = Get("aad"); // optional
                string encDekB64 = Get("encDek"); // optional

                if (string.IsNullOrEmpty(ivB64) || string.IsNullOrEmpty(ctB64) || string.IsNullOrEmpty(hmacB64)) return false;

                byte[] iv = Convert.FromBase64String(ivB64);
                // AES block size is 16 bytes; our serializer always uses 16-byte IV.
                if (iv.Length != AesBlockSizeBytes) return false;
                byte[] cipher = Convert.FromBase64String(ctB64);
                byte[] hmac = Convert.FromBase64String(hmacB64);
                // DekSizeBytes and the SHA-256 output length are both 32, so this check rejects
                // any MAC that is not 32 bytes.
                if (hmac.Length != DekSizeBytes) return false; // SHA256 length

                byte[] aadB = string.IsNullOrEmpty(aadB64) ? Array.Empty<byte>() : Convert.FromBase64String(aadB64);
                // The AAD comparison only happens when the caller supplies expectedAad; without
                // it, any stored aad is accepted as long as the MAC verifies.
                if (!string.IsNullOrEmpty(expectedAad))
                {
                    byte[] expectedAadBytes = Encoding.UTF8.GetBytes(expectedAad);
                    if (!CryptographicOperations.FixedTimeEquals(aadB, expectedAadBytes))
                        return false; // AAD mismatch
                }

                // CRITICAL: Do NOT invent a DEK here. If we cannot obtain the
                // original DEK, we must fail closed.
                byte[] dek = null;
                byte[] aesKey = null;
                byte[] macKey = null;
                byte[] macInput = null;
                byte[] encDek = null;

                try
                {
                    // A blob with encDek carries its own protected key; without encDek, the key
                    // comes from the stored DEK file instead.
                    if (!string.IsNullOrEmpty(encDekB64))
                    {
                        // v2: protected DEK must be available.
                        if (_protector == null)
                        {
                            return false; // Can't decrypt without protector → keep existing data
                        }

                        encDek = Convert.FromBase64String(encDekB64);
                        dek = _protector.Unprotect(encDek);
                        if (dek == null || dek.Length == 0)
                        {
                            return false; // Can't decrypt without key → keep existing data
                        }
                    }
                    else
                    {
                        // Legacy v1 path: we may still rely on a pre-existing DEK file.
                        if (!HasDek()) return false;
                        dek = GetOrCreateDek();
                    }

                    DeriveAesAndMacKeys(dek, out aesKey, out macKey);

                    // Verify HMAC over UTF8(aad) || 0x00 || encDek || iv || cipher
                    byte sep = 0;
                    // This must rebuild exactly the byte layout EncryptToJsonBlob authenticates;
                    // when encDek is absent, the separator is followed directly by the IV.
                    macInput = new byte[aadB.Length + 1 + (encDek != null ? encDek.Length : 0) + iv.Length + cipher.Length];
                    int q = 0;
                    if (aadB.Length > 0)
                    {
                        Buffer.BlockCopy(aadB, 0, macInput, q, aadB.Length);
                        q += aadB.Length;
                    }
                    // The zero separator is written even when the AAD is empty, so the MAC input
                    // always has at least one byte before encDek.
                    macInput[q++] = sep;
                    if (encDek != null)
                    {
                        Buffer.BlockCopy(encDek, 0, macInput, q, encDek.Length);
                        q += encDek.Length;
                    }
                    Buffer.BlockCopy(iv, 0, macInput, q, iv.Length);
                    q += iv.Length;
                    Buffer.BlockCopy(cipher, 0, macInput, q, cipher.Length);

                    byte[] calc;
                    using (var h = new HMACSHA256(macKey))
                    {
                        calc = h.ComputeHash(macInput);
                    }
                    // FixedTimeEquals avoids exposing how many leading bytes of the MAC matched,
                    // and decryption happens only after this check passes.
                    bool okHmac = CryptographicOperations.FixedTimeEquals(hmac, calc);
                    CryptographicOperations.ZeroMemory(calc);
                    if (!okHmac)
                    {
                        return false;
                    }

                    // Padding or UTF-8 errors thrown here are caught by the outer catch and turned
                    // into false.
                    json = BinaryEncryptionUtility.DecryptBinaryToJson(cipher, aesKey, iv);
                    return true;
                }
                finally
                {
                    if (dek != null) CryptographicOperations.ZeroMemory(dek);
                    if (aesKey != null) CryptographicOperations.ZeroMemory(aesKey);
                    if (macKey != null) CryptographicOperations.ZeroMemory(macKey);
                    if (macInput != null) CryptographicOperations.ZeroMemory(macInput);
                    if (encDek != null) CryptographicOperations.ZeroMemory(encDek);
                }
            }
            catch
            {
                // Any parse, Base64, unprotect or decrypt exception becomes false, and json stays
                // null.
                return false;
            }
        }

        /// <summary>
        /// Convenience overload that operates directly on UTF-8 blob bytes.
        /// </summary>
        public static bool TryDecryptFromJsonBlob(byte[] blobBytes, out string json, string expectedAad = null)
        {
            json = null;
            if (blobBytes == null || blobBytes.Length == 0) return false;
            string s = Encoding.UTF8.GetString(blobBytes);
            return TryDecryptFromJsonBlob(s, out json, expectedAad);
        }

        // ------------------ Internals ------------------

        /// <summary>
        /// Derives two 32-byte keys (AES encryption + HMAC) from the raw DEK
        /// using HKDF-SHA256 with fixed salt/info parameters.
        /// </summary>
        private static void DeriveAesAndMacKeys(byte[] dek, out byte[] aesKey, out byte[] macKey)
        {
            // 64 bytes of output give two 32-byte halves: the first half becomes the AES-256 key,
            // the second the HMAC key, so one DEK never serves both roles.
            byte[] okm = new byte[64];
            try
            {
                HkdfSha256(dek, HKDF_SALT, HKDF_INFO, okm);

                aesKey = new byte[32];
                macKey = new byte[32];
                Buffer.BlockCopy(okm, 0, aesKey, 0, 32);
                Buffer.BlockCopy(okm, 32, macKey, 0, 32);
            }
            finally
            {
                // Best-effort wipe of OKM buffer.
                CryptographicOperations.ZeroMemory(okm);
            }
        }

        /// <summary>
        /// Reads the protected DEK from the Application.persistentDataPath; if missing,
        /// generates a random DEK, protects it, and stores it.
        /// </summary>
        private static byte[] GetOrCreateDek()
        {
            if (_protector == null)
                throw new InvalidOperationException("ConfigureProtector(...) must be called first.");

            if (File.Exists(DekFilePath))
            {
                try
                {
                    string b64 = File.ReadAllText(DekFilePath);
                    // An empty file falls through to creating a new DEK, which overwrites the old
                    // file.
                    if (!string.IsNullOrEmpty(b64))
                    {
                        byte[] encKey = Convert.FromBase64String(b64);
                        return _protector.Unprotect(encKey);
                    }
                }
                catch (Exception ex)
                {
                    // A failed read or unprotect fails closed: the file is kept, since a new DEK
                    // would replace the key that older blobs need.
                    ASLog.Warn("Failed to read or unprotect existing DEK file: " + ex.Message);
                    throw;
                }
            }

            // Create and protect a new DEK
            byte[] dek = new byte[DekSizeBytes];
            try
            {
                using (var rng = RandomNumberGenerator.Create())
                {
                    rng.GetBytes(dek);
                    byte[] encKey = _protector.Protect(dek);
                    File.WriteAllText(DekFilePath, Convert.ToBase64String(encKey));

                    // Return the plain DEK as a fresh buffer; finally-block will wipe 'dek'.
                    var copy = new byte[dek.Length];
                    Buffer.BlockCopy(dek, 0, copy, 0, dek.Length);
                    return copy;
                }
            }
            finally
            {
                CryptographicOperations.ZeroMemory(dek);
            }
        }

        private static void HkdfSha256(byte[] ikm, byte[] salt, byte[] info, byte[] okm)
        {
            if (ikm == null) throw new ArgumentNullException(nameof(ikm));
            if (okm == null) throw new ArgumentNullException(nameof(okm));
            if (salt == null) salt = Array.Empty<byte>();
            if (info == null) info = Array.Empty<byte>();

            // Step 1: Extract: PRK = HMAC-Hash(salt, IKM)
            byte[] prk;
            // When the salt is empty, HKDF uses a zero block as the salt; this class always passes
            // a non-empty salt.
            using (var h = new HMACSHA256(salt.Length == 0 ? new byte[32] : salt))
            {
                prk = h.ComputeHash(ikm);
            }

            // Step 2: Expand: T(i) = HMAC-Hash(PRK, T(i-1) || info || i)
            int hashLen = 32; // SHA-256
            int written = 0;
            byte i = 1;
            byte[] t = Array.Empty<byte>();
            // With 64 output bytes and 32-byte blocks this runs twice, with i = 1 then 2; the
            // counter is a byte, so output above 255 × 32 bytes would wrap it.
            while (written < okm.Length)
            {
                var input = new byte[t.Length + info.Length + 1];
                if (t.Length > 0) Buffer.BlockCopy(t, 0, input, 0, t.Length);
                if (info.Length > 0) Buffer.BlockCopy(info, 0, input, t.Length, info.Length);
                // The block counter goes last, after the previous block and info.
                input[input.Length - 1] = i;
                byte[] next;
                using (var h = new HMACSHA256(prk))
                {
                    next = h.ComputeHash(input);
                }
                int copy = Math.Min(hashLen, okm.Length - written);
                Buffer.BlockCopy(next, 0, okm, written, copy);
                written += copy;
                i++;
                t = next;
            }

            Array.Clear(prk, 0, prk.Length);
            Array.Clear(t, 0, t.Length);
        }
    }
}
