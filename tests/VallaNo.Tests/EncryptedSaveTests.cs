using System;
using System.IO;
using System.Reflection;
using System.Text;
using VallaNo.Runtime;
using Xunit;

namespace VallaNo.Tests
{
    public class EncryptedSaveTests
    {
        const string Json = "{\"hp\":42,\"name\":\"Valla\"}";

        /// <summary>Flips one bit in the middle of the Base64 value of a blob's field.</summary>
        static string ChangeByte(string blob, string field)
        {
            string token = "\"" + field + "\":\"";
            int start = blob.IndexOf(token, StringComparison.Ordinal) + token.Length;
            int end = blob.IndexOf('"', start);
            var bytes = Convert.FromBase64String(blob.Substring(start, end - start));
            // Flipping one bit of the middle byte keeps the value valid Base64, so the blob still
            // parses and only its content differs.
            bytes[bytes.Length / 2] ^= 1;
            return blob.Substring(0, start) + Convert.ToBase64String(bytes) + blob.Substring(end);
        }

        [Fact]
        public void JsonEncryptedToBlobDecryptsBackToTheSameText()
        {
            TestHost.Start();
            string blob = EncryptedSave.EncryptToJsonBlob(Json, "slot");
            Assert.True(EncryptedSave.TryDecryptFromJsonBlob(Encoding.UTF8.GetBytes(blob), out var json, "slot"));
            Assert.Equal(Json, json);
        }

        [Theory]
        [InlineData("ct", "slot")]
        [InlineData("encDek", "slot")]
        [InlineData(null, "other")]
        public void BlobWithAChangedByteOrAWrongAadIsRefused(string changedField, string expectedAad)
        {
            TestHost.Start();
            string blob = EncryptedSave.EncryptToJsonBlob(Json, "slot");
            if (changedField != null) blob = ChangeByte(blob, changedField);
            Assert.False(EncryptedSave.TryDecryptFromJsonBlob(blob, out var json, expectedAad));
            // A refused blob leaves the out text null, never partial text.
            Assert.Null(json);
        }

        [Fact]
        public void BlobMadeBeforeRotateDekStillOpensAfterIt()
        {
            TestHost.Start();
            string blob = EncryptedSave.EncryptToJsonBlob(Json);
            // Rotation must not strand blobs sealed before it.
            EncryptedSave.RotateDek();
            Assert.True(EncryptedSave.HasDek());
            Assert.True(EncryptedSave.TryDecryptFromJsonBlob(blob, out var json));
            Assert.Equal(Json, json);

            EncryptedSave.ClearDek();
            Assert.False(EncryptedSave.HasDek());
        }

        /// <summary>
        /// Protect copies the key, but Unprotect always throws, so any read of a stored key fails.
        /// </summary>
        sealed class UnreadableKeyProtector : IKeyProtector
        {
            public byte[] Protect(byte[] key) => (byte[])key.Clone();
            public byte[] Unprotect(byte[] key) => throw new IOException("not now");
        }

        [Fact]
        public void StoredKeyIsKeptWhenItCannotBeReadForABlobWithoutEncDek()
        {
            TestHost.Start();
            EncryptedSave.RotateDek();
            // The stored key lives in user.dat under persistentDataPath; its text is compared
            // again after the failed open.
            string dekFile = Path.Combine(UnityEngine.Application.persistentDataPath, "user.dat");
            string stored = File.ReadAllText(dekFile);
            string blob = EncryptedSave.EncryptToJsonBlob(Json);
            // Cutting the blob just before its encDek field and closing the object leaves a blob
            // that must rely on the stored key.
            blob = blob.Substring(0, blob.IndexOf(",\"encDek\"", StringComparison.Ordinal)) + "}";

            // The current protector is read by reflection so the finally block can restore it and
            // the throwing one does not leak into later tests.
            var field = typeof(EncryptedSave).GetField("_protector", BindingFlags.NonPublic | BindingFlags.Static);
            var protector = field.GetValue(null);
            EncryptedSave.ConfigureProtector(new UnreadableKeyProtector());
            try { Assert.False(EncryptedSave.TryDecryptFromJsonBlob(blob, out _)); }
            finally { field.SetValue(null, protector); }
            // A failed read must leave the stored key file as it was, not replace it.
            Assert.Equal(stored, File.ReadAllText(dekFile));
        }
    }
}
