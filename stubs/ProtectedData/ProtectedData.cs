// Stand-in for the System.Security.Cryptography.ProtectedData package (Windows DPAPI), used off
// Windows only. DPAPI ties a secret to the signed-in user; here a random key kept in a file that
// only the user can read plays that part, and AES-GCM encrypts for real, so the engine's own
// protector runs unchanged. Only the members the engine calls are here.
using System.IO;

namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser,
    LocalMachine
}

public static class ProtectedData
{
    private const int NonceBytes = 12;
    private const int TagBytes = 16;
    private static readonly object Gate = new();

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var output = new byte[NonceBytes + TagBytes + userData.Length];
        var nonce = output.AsSpan(0, NonceBytes);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(Key(), TagBytes);
        aes.Encrypt(nonce, userData, output.AsSpan(NonceBytes + TagBytes), output.AsSpan(NonceBytes, TagBytes), optionalEntropy);
        return output;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceBytes + TagBytes) throw new CryptographicException("The data is not protected data.");
        var plain = new byte[encryptedData.Length - NonceBytes - TagBytes];
        using var aes = new AesGcm(Key(), TagBytes);
        aes.Decrypt(encryptedData.AsSpan(0, NonceBytes), encryptedData.AsSpan(NonceBytes + TagBytes),
            encryptedData.AsSpan(NonceBytes, TagBytes), plain, optionalEntropy);
        return plain;
    }

    /// <summary>
    /// The key is made once per user and never leaves the file; a lost key makes earlier data
    /// unreadable, as a lost DPAPI master key would.
    /// </summary>
    private static byte[] Key()
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolderOption.Create), "switchboard-protected-data", "user.key");
        lock (Gate)
        {
            if (File.Exists(path)) return File.ReadAllBytes(path);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var key = RandomNumberGenerator.GetBytes(32);
            using (var stream = new FileStream(path, new FileStreamOptions
            {
                Mode = FileMode.CreateNew,
                Access = FileAccess.Write,
                UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite
            }))
                stream.Write(key);
            return key;
        }
    }
}
