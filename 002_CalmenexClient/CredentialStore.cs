/*
 * Persists one SavedCredential as JSON encrypted with Windows DPAPI for the current user plus
 * fixed entropy, in login.dpapi under the given directory. Load returns null for a file that is
 * missing, oversized, undecryptable, malformed or unreadable, so callers treat every such case as
 * nothing saved. Save writes a temporary file and then moves it over the real one, and plaintext
 * buffers are zeroed after use.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Calmenex;

internal sealed record SavedCredential(string Origin, string Phone, string RefreshToken, string Session);

/// <summary>
/// 官方账号信物的本机安全存储；DPAPI 作用域为 CurrentUser。
/// </summary>
internal sealed class CredentialStore : ICredentialStore
{
    const int MaxProtectedBytes = 16 * 1024;
    /// <summary>
    /// Protect and Unprotect must use identical entropy. With different bytes, existing files fail
    /// to decrypt and Load returns null.
    /// </summary>
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("calmenex.credentials.v1");
    readonly string path;

    public CredentialStore(string directory) => path = Path.Combine(directory, "login.dpapi");

    public SavedCredential Load()
    {
        if (!File.Exists(path)) return null;
        try
        {
            // 受保护文件有上限，超限视为畸形，不读入内存。
            if (new FileInfo(path).Length > MaxProtectedBytes) return null;
            // Decryption only works for the same Windows user, so a file copied to another account
            // throws CryptographicException here and yields null.
            var plain = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser);
            // A file holding JSON null deserializes to null, which reads as nothing saved.
            try { return JsonSerializer.Deserialize<SavedCredential>(plain); }
            finally { CryptographicOperations.ZeroMemory(plain); }
        }
        catch (CryptographicException) { return null; }
        catch (JsonException) { return null; }
        catch (IOException) { return null; }
    }

    public void Save(SavedCredential value)
    {
        // Save catches nothing, so a failure in encrypting, writing or moving reaches the caller,
        // and SaveCredentials does not catch it either.
        var json = JsonSerializer.SerializeToUtf8Bytes(value);
        try
        {
            var protectedBytes = ProtectedData.Protect(json, Entropy, DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Writing to .tmp and then moving it with overwrite means a failure during the write
            // leaves the previous file at path intact.
            File.WriteAllBytes(path + ".tmp", protectedBytes);
            File.Move(path + ".tmp", path, true);
        }
        finally { CryptographicOperations.ZeroMemory(json); }
    }

    public void Clear()
    {
        if (File.Exists(path)) File.Delete(path);
    }
}
