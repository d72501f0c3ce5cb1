/*
 * Installs the key protector that EncryptedSave uses, once per run, before the splash screen. On
 * Windows it uses the Windows data protection API; elsewhere it uses an AES-CBC protector keyed by
 * a SHA-256 hash of the project's cloud id, product name and company name. Configuration errors
 * are logged as warnings, not thrown.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace VallaNo.Runtime
{
    internal static class EncryptedSaveBootstrap
    {
        static bool _done;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSplashScreen)]
        static void RuntimeInit() => TryInit();

        static void TryInit()
        {
            if (_done) return;
            // The flag is set before the attempt, so a failed configuration is not retried by a
            // later call.
            _done = true;

            try
            {
                // Windows' data protection API exists only on Windows; elsewhere the data key is
                // wrapped with the project-derived dev key.
                EncryptedSave.ConfigureProtector(RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                    ? new WindowsDpapiProtector() : (IKeyProtector)new DevAesProtector(DeriveDevKey()));
                ConsoleBridge.Push("EncryptedSave protector configured.", LogType.Log);
            }
            catch (Exception ex)
            {
                ASLog.Warn("Failed to configure EncryptedSave protector: " + ex.Message);
            }
        }

        static byte[] DeriveDevKey()
        {
            // The same identifiers give the same 32-byte key on every device, so data wrapped by
            // one build can be unwrapped by another build with matching project settings.
            string seed = $"{Application.cloudProjectId}|{Application.productName}|{Application.companyName}";
            if (string.IsNullOrEmpty(seed)) seed = "AutoSave-DEV-DEFAULT";
            using var sha = SHA256.Create();
            return sha.ComputeHash(Encoding.UTF8.GetBytes(seed)); // 32 bytes => AES-256
        }

        sealed class DevAesProtector : IKeyProtector
        {
            readonly byte[] _key;
            public DevAesProtector(byte[] key) { _key = key ?? throw new ArgumentNullException(nameof(key)); }

            public byte[] Protect(byte[] data)
            {
                if (data == null) throw new ArgumentNullException(nameof(data));
                using var aes = Aes.Create();
                aes.Key = _key;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                // A fresh random IV on each call means wrapping the same data twice gives
                // different blobs.
                aes.GenerateIV();
                using var enc = aes.CreateEncryptor();
                var cipher = enc.TransformFinalBlock(data, 0, data.Length);
                // The blob layout is the IV followed by the ciphertext. For example, 20 bytes of
                // data pad to 32 bytes of ciphertext, and with the 16-byte AES IV this gives a
                // 48-byte blob.
                var outBlob = new byte[aes.IV.Length + cipher.Length];
                Buffer.BlockCopy(aes.IV, 0, outBlob, 0, aes.IV.Length);
                Buffer.BlockCopy(cipher, 0, outBlob, aes.IV.Length, cipher.Length);
                return outBlob;
            }

            public byte[] Unprotect(byte[] protectedData)
            {
                if (protectedData == null) throw new ArgumentNullException(nameof(protectedData));
                // A blob shorter than one AES block cannot hold the IV. A wrong key or altered
                // bytes usually fail the PKCS7 padding check in TransformFinalBlock with a
                // CryptographicException.
                if (protectedData.Length < BinaryEncryptionUtility.AesBlockSizeBytes) throw new CryptographicException("Invalid protected blob");
                using var aes = Aes.Create();
                aes.Key = _key;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;

                var iv = new byte[BinaryEncryptionUtility.AesBlockSizeBytes];
                Buffer.BlockCopy(protectedData, 0, iv, 0, BinaryEncryptionUtility.AesBlockSizeBytes);
                aes.IV = iv;

                var cipher = new byte[protectedData.Length - BinaryEncryptionUtility.AesBlockSizeBytes];
                Buffer.BlockCopy(protectedData, BinaryEncryptionUtility.AesBlockSizeBytes, cipher, 0, cipher.Length);

                using var dec = aes.CreateDecryptor();
                return dec.TransformFinalBlock(cipher, 0, cipher.Length);
            }
        }
    }
}
