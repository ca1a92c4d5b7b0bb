using System;
using System.Security.Cryptography;

namespace Switchboard.Core
{
    /// <summary>
    /// Unprotect throws CryptographicException when the data was not protected for this user or
    /// was changed.
    /// </summary>
    internal interface ISecretProtector
    {
        byte[] Protect(byte[] data);
        byte[] Unprotect(byte[] data);
    }

    internal sealed class DpapiSecretProtector : ISecretProtector
    {
        public byte[] Protect(byte[] data) => ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
        public byte[] Unprotect(byte[] data) => ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
    }

    internal static class Fingerprints
    {
        public static string Sha256(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));
    }
}
