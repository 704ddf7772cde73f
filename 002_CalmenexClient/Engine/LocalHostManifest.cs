/*
 * Loads a JSON manifest naming three native files by absolute path with their SHA-256 hashes, and
 * rejects it unless it is marked local-test-only. Read cross-checks those hashes against a second
 * build manifest, whose mode and status must name a local test or audit build, then hashes each
 * file on disk through Verify. Any mismatch or missing property throws instead of returning a
 * record.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Calmenex.Engine;

sealed record LocalHostManifest(string HostPath, string AuthPath, string EnginePath,
    string HostSha256, string AuthSha256, string EngineSha256)
{
    public static LocalHostManifest Read(string path)
    {
        using var d = JsonDocument.Parse(File.ReadAllText(path));
        var r = d.RootElement;
        // Relative paths are rejected, and accepted ones are normalized with GetFullPath.
        static string PathValue(JsonElement e, string n) => Path.IsPathFullyQualified(e.GetProperty(n).GetString()!) ? Path.GetFullPath(e.GetProperty(n).GetString()!) : throw new InvalidDataException("Native paths must be absolute.");
        if (r.GetProperty("schema").GetString() != "calmenex.client.local-host.v1" || !r.GetProperty("localTestOnly").GetBoolean())
            throw new InvalidDataException("Requires explicit local test trust; production activation is not configured.");
        var manifest = new LocalHostManifest(PathValue(r, "hostPath"), PathValue(r, "authPath"), PathValue(r, "enginePath"), r.GetProperty("hostSha256").GetString()!, r.GetProperty("authSha256").GetString()!, r.GetProperty("engineSha256").GetString()!);
        // The build manifest's own path must also be absolute.
        using var build = JsonDocument.Parse(File.ReadAllText(PathValue(r, "a1BuildManifest")));
        var b = build.RootElement;
        var mode = b.GetProperty("mode").GetString();
        if (mode is not ("test" or "audit") || b.GetProperty("status").GetString() is not ("A1_LOCAL_CANDIDATE_NOT_DEPLOYED" or "A1_LOCAL_AUDIT_TEST_TRUST_NOT_RELEASABLE"))
            throw new InvalidDataException("Local test build required.");
        // The pins are compared ignoring case, so an uppercase hash matches its lowercase form.
        foreach (var (name, expected) in new[] { ("hostSha256", manifest.HostSha256), ("authSha256", manifest.AuthSha256), ("engineSha256", manifest.EngineSha256) })
            if (!string.Equals(b.GetProperty(name).GetString(), expected, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Synchronized pin mismatch.");
        manifest.Verify();
        return manifest;
    }
    /// <summary>
    /// Verify can be called again later to re-hash the files, and it stops at the first failure.
    /// </summary>
    public void Verify() { Check(HostPath, HostSha256); Check(AuthPath, AuthSha256); Check(EnginePath, EngineSha256); }
    static void Check(string path, string hash)
    {
        // A 32-byte digest is 64 hex characters, and ToHexString yields uppercase.
        if (!Path.IsPathFullyQualified(path) || hash.Length != 64) throw new InvalidDataException("Invalid native path or SHA-256.");
        using var file = File.OpenRead(path);
        if (!Convert.ToHexString(SHA256.HashData(file)).Equals(hash, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Native DLL pin mismatch: " + Path.GetFileName(path));
    }
}
