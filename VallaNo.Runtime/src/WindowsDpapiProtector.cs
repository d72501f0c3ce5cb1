using System.Security.Cryptography;

namespace VallaNo.Runtime
{
    /// <summary>
    /// Wraps the data key with Windows' data protection API for the current user. The API exists
    /// only on Windows; elsewhere Protect and Unprotect throw PlatformNotSupportedException.
    /// </summary>
    public sealed class WindowsDpapiProtector : IKeyProtector
    {
        public byte[] Protect(byte[] plaintextKey)
        {
            return ProtectedData.Protect(plaintextKey, null, DataProtectionScope.CurrentUser);
        }

        public byte[] Unprotect(byte[] protectedKey)
        {
            return ProtectedData.Unprotect(protectedKey, null, DataProtectionScope.CurrentUser);
        }
    }
}
