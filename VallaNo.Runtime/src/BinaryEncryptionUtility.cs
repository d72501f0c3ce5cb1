using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace VallaNo.Runtime
{
    /// <summary>
    /// Helper for AES-encrypted binary serialization of JSON payloads.
    /// </summary>
    public static class BinaryEncryptionUtility
    {
        /// <summary>
        /// Key lengths are checked against this list rather than left to Aes, so bad sizes fail
        /// with a clear ArgumentException before any cipher object is built.
        /// </summary>
        private static readonly int[] AllowedKeySizesBytes = { 16, 24, 32 }; // AES-128/192/256

        public const int AesBlockSizeBytes = 16; // AES block size in bytes

        /// <summary>
        /// Generates a random Key and IV for AES.
        /// </summary>
        public static void GenerateKeyIV(out byte[] key, out byte[] iv)
        {
            using (Aes aes = Aes.Create())
            {
                aes.GenerateKey();
                aes.GenerateIV();
                key = aes.Key;
                iv = aes.IV;
            }
        }

        /// <summary>
        /// Encrypts JSON string into AES-encrypted binary blob.
        /// The caller must have a valid 16/24/32-byte AES key and a 16-byte IV.
        /// This method does NOT invent a key or IV; it uses them verbatim.
        /// </summary>
        public static byte[] EncryptJsonToBinary(string json, byte[] key, byte[] iv)
        {
            if (json == null) throw new ArgumentNullException(nameof(json));
            ValidateKeyAndIv(key, iv);

            // This buffer holds plaintext, which is why the finally block zeroes it even when
            // encryption throws.
            byte[] plainBytes = Encoding.UTF8.GetBytes(json);
            try
            {
                using (Aes aes = Aes.Create())
                {
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;
                    aes.Key = key;
                    aes.IV = iv;

                    using (var ms = new MemoryStream())
                    using (var cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        cs.Write(plainBytes, 0, plainBytes.Length);
                        // FlushFinalBlock writes the PKCS7 padding block; without it the last
                        // partial block would be missing from the output.
                        cs.FlushFinalBlock();
                        // Output length is the plaintext length rounded up to the next multiple of
                        // 16, plus a full block when already aligned: 20 bytes become 32, and 32
                        // become 48.
                        return ms.ToArray();
                    }
                }
            }
            finally
            {
                // Best-effort wipe of the intermediate plaintext buffer.
                if (plainBytes != null)
                {
                    CryptographicOperations.ZeroMemory(plainBytes);
                }
            }
        }

        /// <summary>
        /// Legacy helper: generates a fresh IV and returns it via out parameter.
        /// This can be useful in tightly controlled scenarios, but it is
        /// NOT used by EncryptedSave for new v2 formats.
        /// </summary>
        public static byte[] EncryptJsonToBinary(string json, byte[] key, out byte[] iv)
        {
            // Generate a fresh IV locally and delegate to the key+iv overload.
            iv = new byte[AesBlockSizeBytes];
            // A fresh random IV per call keeps identical JSON under the same key from producing
            // identical ciphertext.
            RandomNumberGenerator.Fill(iv);
            return EncryptJsonToBinary(json, key, iv);
        }

        /// <summary>
        /// Legacy helper: encrypts JSON and prepends the IV to the cipher buffer.
        /// This is kept for backward compatibility in non-v2 scenarios.
        /// New v2 blobs should NOT use this behavior.
        /// </summary>
        public static byte[] EncryptJsonToBinaryWithIvPrefix(string json, byte[] key)
        {
            byte[] cipher = EncryptJsonToBinary(json, key, out var iv);
            // The layout is IV then ciphertext, matching what DecryptBinaryToJsonWithIvPrefix
            // splits apart.
            var combined = new byte[iv.Length + cipher.Length];
            Buffer.BlockCopy(iv, 0, combined, 0, iv.Length);
            Buffer.BlockCopy(cipher, 0, combined, iv.Length, cipher.Length);
            return combined;
        }

        /// <summary>
        /// Decrypts an AES binary blob back into the original JSON string.
        /// Requires the exact same 16/24/32-byte key used for encryption and the
        /// corresponding 16-byte IV. If either is missing/invalid, you must
        /// fail closed and not produce a JSON string to avoid plaintext leaks.
        /// </summary>
        public static string DecryptBinaryToJson(byte[] cipherData, byte[] key, byte[] iv)
        {
            if (cipherData == null) throw new ArgumentNullException(nameof(cipherData));
            ValidateKeyAndIv(key, iv);

            using (Aes aes = Aes.Create())
            {
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = key;
                aes.IV = iv;

                using (var ms = new MemoryStream(cipherData))
                using (var cs = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Read))
                using (var sr = new StreamReader(cs, Encoding.UTF8))
                {
                    // There is no authentication here, so a wrong key or altered data either
                    // throws on bad padding or returns garbled text; callers needing integrity
                    // must check a MAC first.
                    return sr.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Legacy helper: assumes the encrypted buffer has the 16-byte IV
        /// prepended. This is kept for backward compatibility and should
        /// not be used for new v2 envelopes.
        /// </summary>
        public static string DecryptBinaryToJsonWithIvPrefix(byte[] cipherWithIv, byte[] key)
        {
            if (cipherWithIv == null) throw new ArgumentNullException(nameof(cipherWithIv));
            // The smallest accepted buffer is one IV plus one byte; a valid CBC payload is at
            // least one full block, so shorter payloads fail later in decryption.
            if (cipherWithIv.Length < AesBlockSizeBytes + 1)
            {
                throw new ArgumentException("Cipher buffer too small to contain IV and payload.", nameof(cipherWithIv));
            }

            var iv = new byte[AesBlockSizeBytes];
            // The payload is everything after the first 16 bytes, so a 48-byte input yields a
            // 32-byte cipher.
            var cipher = new byte[cipherWithIv.Length - AesBlockSizeBytes];
            Buffer.BlockCopy(cipherWithIv, 0, iv, 0, iv.Length);
            Buffer.BlockCopy(cipherWithIv, iv.Length, cipher, 0, cipher.Length);
            return DecryptBinaryToJson(cipher, key, iv);
        }

        /// <summary>
        /// Validates that the provided AES key and IV are well-formed.
        /// - key must be 16, 24, or 32 bytes (AES-128/192/256)
        /// - iv must be exactly 16 bytes
        /// If either condition is violated, an ArgumentException is thrown.
        ///
        /// IMPORTANT: Callers MUST NOT fall back to plaintext or
        /// invent new keys/IVs on failure. Any v2 blob that fails
        /// validation should be treated as corrupt/unauthentic and
        /// decryption MUST fail closed.
        /// </summary>
        private static void ValidateKeyAndIv(byte[] key, byte[] iv)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            if (iv == null) throw new ArgumentNullException(nameof(iv));

            bool validKey = false;
            // A key is accepted only on an exact length match; a 20-byte key is rejected, never
            // truncated or padded.
            for (int i = 0; i < AllowedKeySizesBytes.Length; i++)
            {
                if (key.Length == AllowedKeySizesBytes[i])
                {
                    validKey = true;
                    break;
                }
            }

            if (!validKey)
            {
                throw new ArgumentException("AES key must be 16, 24, or 32 bytes.", nameof(key));
            }

            if (iv.Length != AesBlockSizeBytes)
            {
                throw new ArgumentException($"AES IV must be {AesBlockSizeBytes} bytes.", nameof(iv));
            }
        }
    }
}
