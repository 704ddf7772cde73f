/*
 * Checks signed update metadata before any package is trusted. A release manifest is RSA-PSS
 * verified and checked for identity, version, file name, digest and a time window. A delta catalog
 * is then verified against the same key and bound to that manifest by hash, matching times and the
 * target release. Downloaded files are checked either by whole-file length and SHA-256 or, for a
 * baseline, entry by entry inside the zip against the catalog's file list. The instance holds the
 * PEM key and the expected app, channel and trust domain that every document must name.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace Calmenex.Updates;

internal sealed class UpdateTrust
{
    private readonly string publicKey;
    private readonly string appId;
    private readonly string channel;
    private readonly string domain;
    /// <summary>
    /// Upper bound in bytes for a catalog payload: 4 MiB, far larger than the 16 KiB allowed for a
    /// manifest.
    /// </summary>
    internal const int CatalogByteLimit = 4 * 1024 * 1024;

    /// <summary>
    /// A test key is accepted only for the lab app ids on "local-test" or the preview app id on
    /// "preview-test". Any other combination throws here, so a test-keyed instance cannot be built
    /// for production.
    /// </summary>
    internal UpdateTrust(string publicKey, string appId, string channel, bool testKey)
    {
        if (string.IsNullOrWhiteSpace(publicKey)) throw new InvalidDataException("UPDATE_TRUST_NOT_CONFIGURED");
        bool labTrust = (appId == "Prilelin.LocalUpdateLab" || appId == "Calmenex.LocalUpdateLab") && channel == "local-test";
        bool previewTrust = appId == "Prilelin.CommercialPreview" && channel == "preview-test";
        if (testKey && !labTrust && !previewTrust) throw new InvalidDataException("TEST_KEY_OUTSIDE_LAB");
        this.publicKey = publicKey;
        this.appId = appId;
        this.channel = channel;
        // The trust domain must match the signed manifest's TrustDomain. Preview test trust takes
        // precedence, and no test key means "production".
        domain = testKey ? previewTrust ? "preview-test-only" : "local-test-only" : "production";
    }

    internal ReleaseManifest Verify(byte[] payload, byte[] signature, Version current, DateTimeOffset now)
        => Verify(payload, signature, current.ToString(3), now);

    internal ReleaseManifest Verify(byte[] payload, byte[] signature, string current, DateTimeOffset now)
        => VerifyArtifact(payload, signature, current, now, recovery: false);

    /// <summary>
    /// With "0.0.0" as the current version, the version check only rejects manifests whose version
    /// is not newer than that. The expected file name becomes the Setup.exe form instead of the
    /// full nupkg.
    /// </summary>
    internal ReleaseManifest VerifyRecoveryInstaller(byte[] payload, byte[] signature, DateTimeOffset now)
        => VerifyArtifact(payload, signature, "0.0.0", now, recovery: true);

    private ReleaseManifest VerifyArtifact(byte[] payload, byte[] signature, string current, DateTimeOffset now, bool recovery)
    {
        // Size limits are checked before any crypto or parsing: a manifest of 1 byte to 16 KiB and
        // a signature of at most 1024 bytes.
        if (payload == null || payload.Length == 0 || payload.Length > 16 * 1024 || signature == null || signature.Length > 1024) throw new InvalidDataException("INVALID_UPDATE_MANIFEST");
        using var rsa = RSA.Create();
        rsa.ImportFromPem(publicKey.AsSpan());
        // Keys under 3072 bits are refused even when the signature verifies.
        if (rsa.KeySize < 3072 || !rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss)) throw new InvalidDataException("UNTRUSTED_UPDATE_SIGNATURE");
        using var document = JsonDocument.Parse(payload);
        var names = new HashSet<string>(StringComparer.Ordinal);
        // Duplicate top-level names are rejected so each signed field carries exactly one value
        // before typed deserialization runs.
        foreach (JsonProperty property in document.RootElement.EnumerateObject()) if (!names.Add(property.Name)) throw new InvalidDataException("DUPLICATE_MANIFEST_FIELD");
        ReleaseManifest manifest = JsonSerializer.Deserialize<ReleaseManifest>(payload, new JsonSerializerOptions { UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow })!;
        if (manifest == null || manifest.AppId != appId || manifest.Channel != channel || manifest.TrustDomain != domain) throw new InvalidDataException("WRONG_UPDATE_IDENTITY");
        // Only strictly newer versions pass. An equal version is rejected just like an older one.
        if (ReleaseVersion.Parse(manifest.Version).CompareTo(ReleaseVersion.Parse(current)) <= 0) throw new InvalidDataException("UPDATE_VERSION_NOT_NEWER");
        string expectedFileName = recovery ? $"{appId}-{manifest.Version}-{channel}-Setup.exe" : $"{appId}-{manifest.Version}-{channel}-full.nupkg";
        // The name must equal the exact pattern built from app id, version and channel. The extra
        // checks reject a composed name that would carry directory parts or a colon.
        if (manifest.FileName != expectedFileName || Path.GetFileName(expectedFileName) != expectedFileName || expectedFileName.Contains(':')) throw new InvalidDataException("INVALID_UPDATE_FILE_NAME");
        if (manifest.Size <= 0 || manifest.Size > 1024L * 1024 * 1024 || manifest.Sha256 == null || manifest.Sha256.Length != 64) throw new InvalidDataException("INVALID_UPDATE_DIGEST");
        // The digest must be 64 characters that decode as hex to 32 bytes. Non-hex input raises
        // FormatException, which is reported as the same digest error.
        try { if (Convert.FromHexString(manifest.Sha256).Length != 32) throw new FormatException(); }
        catch (FormatException) { throw new InvalidDataException("INVALID_UPDATE_DIGEST"); }
        long now_i = now.ToUnixTimeSeconds();
        // Issue time may be up to 300 seconds ahead of now. Expiry must be in the future and after
        // issue, and the lifetime at most 90 days (7,776,000 seconds). Example: issued 1000 with
        // expiry 7,777,000 passes, while expiry 7,777,001 fails.
        if (manifest.IssuedAt <= 0 || manifest.IssuedAt > now_i + 300 || manifest.ExpiresAt <= now_i || manifest.ExpiresAt <= manifest.IssuedAt || manifest.ExpiresAt - manifest.IssuedAt > 90L * 24 * 60 * 60) throw new InvalidDataException("UPDATE_MANIFEST_EXPIRED_OR_FUTURE");
        return manifest;
    }

    internal static void VerifyPackage(ReleaseManifest manifest, string path)
    {
        using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Length is compared first, and the hash is compared in fixed time against the manifest's
        // decoded digest.
        if (input.Length != manifest.Size || !CryptographicOperations.FixedTimeEquals(SHA256.HashData(input), Convert.FromHexString(manifest.Sha256))) throw new InvalidDataException("UPDATE_PACKAGE_TAMPERED");
    }

    /// <summary>
    /// Must be called with the exact manifest bytes and the manifest already returned by Verify.
    /// The catalog is accepted only if it points back at that manifest.
    /// </summary>
    internal DeltaCatalog VerifyCatalog(byte[] payload, byte[] signature, byte[] manifestBytes, ReleaseManifest manifest, DateTimeOffset now)
    {
        // A 3072-bit RSA signature is exactly 384 bytes, which matches the exact key size required
        // below.
        if (payload == null || payload.Length == 0 || payload.Length > CatalogByteLimit || signature == null || signature.Length != 384) throw new InvalidDataException("INVALID_DELTA_CATALOG");
        using var rsa = RSA.Create();
        rsa.ImportFromPem(publicKey.AsSpan());
        if (rsa.KeySize != 3072 || !rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss)) throw new InvalidDataException("UNTRUSTED_CATALOG_SIGNATURE");
        using var document = JsonDocument.Parse(payload, new JsonDocumentOptions { MaxDepth = 16 });
        var root = document.RootElement;
        // Each object must carry exactly these property names, none null and none extra. This is
        // checked for the root, each release, its full package, its files and each delta before
        // deserialization.
        Fields(root, "Schema", "FormatVersion", "AppId", "Channel", "TrustDomain", "Rid", "TargetVersion", "TargetBuild", "IssuedAt", "ExpiresAt", "ManifestSha256", "AllowedBaseVersions", "Releases", "Deltas");
        foreach (var release in root.GetProperty("Releases").EnumerateArray())
        {
            Fields(release, "Version", "ClientBuild", "Full", "FileCount", "UnpackedLength", "Files");
            Fields(release.GetProperty("Full"), "FileName", "Length", "Sha256");
            foreach (var file in release.GetProperty("Files").EnumerateArray()) Fields(file, "Path", "Length", "Sha256");
        }
        foreach (var delta in root.GetProperty("Deltas").EnumerateArray())
            Fields(delta, "BaseVersion", "TargetVersion", "FileName", "Length", "Sha256");
        DeltaCatalog catalog = JsonSerializer.Deserialize<DeltaCatalog>(payload, new JsonSerializerOptions { UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow })!;
        if (catalog == null || catalog.Schema != "calmenex.delta-catalog" || catalog.FormatVersion != 1 || catalog.AppId != appId || catalog.Channel != channel || catalog.TrustDomain != domain || catalog.Rid != "win-x64") throw new InvalidDataException("WRONG_CATALOG_IDENTITY");
        long nowUnix = now.ToUnixTimeSeconds();
        // Beyond the same window rules as the manifest, the catalog's issue and expiry times must
        // equal the manifest's exactly.
        if (catalog.IssuedAt <= 0 || catalog.IssuedAt > nowUnix + 300 || catalog.ExpiresAt <= nowUnix || catalog.ExpiresAt <= catalog.IssuedAt || catalog.ExpiresAt - catalog.IssuedAt > 90L * 24 * 60 * 60 || catalog.IssuedAt != manifest.IssuedAt || catalog.ExpiresAt != manifest.ExpiresAt) throw new InvalidDataException("CATALOG_EXPIRED_OR_FUTURE");
        // ManifestSha256 must be the SHA-256 of the raw manifest bytes, so the catalog cannot be
        // paired with a different signed manifest.
        if (catalog.TargetVersion != manifest.Version || catalog.TargetBuild <= 0 || !DigestEquals(catalog.ManifestSha256, SHA256.HashData(manifestBytes))) throw new InvalidDataException("CATALOG_MANIFEST_MISMATCH");
        // Allows 1 to 5 releases, at most 4 deltas and at most 4 allowed base versions.
        if (catalog.Releases == null || catalog.Releases.Length is < 1 or > 5 || catalog.Deltas == null || catalog.Deltas.Length > 4 || catalog.AllowedBaseVersions == null || catalog.AllowedBaseVersions.Length > 4) throw new InvalidDataException("INVALID_CATALOG_WINDOW");
        var positions = new Dictionary<string, int>(StringComparer.Ordinal);
        int totalDescribed = 0;
        for (int i = 0; i < catalog.Releases.Length; i++)
        {
            CatalogRelease release = catalog.Releases[i];
            ReleaseVersion parsed = ReleaseVersion.Parse(release.Version);
            // Releases must be in strictly ascending version order. Their index is later used to
            // require that each delta moves exactly one position forward.
            if (i > 0 && parsed.CompareTo(ReleaseVersion.Parse(catalog.Releases[i - 1].Version)) <= 0) throw new InvalidDataException("INVALID_CATALOG_ORDER");
            positions.Add(release.Version, i);
            if (release.ClientBuild <= 0 || release.Full == null || release.Full.FileName != $"{appId}-{release.Version}-{channel}-full.nupkg") throw new InvalidDataException("INVALID_CATALOG_RELEASE");
            VerifyCatalogDigest(release.Full.Length, release.Full.Sha256);
            if (release.Files == null || release.Files.Length is < 1 or > 4096 || release.FileCount != release.Files.Length) throw new InvalidDataException("INVALID_CATALOG_FILES");
            // The running total across all releases is capped at 16384 files, on top of the
            // 4096-per-release limit.
            totalDescribed = checked(totalDescribed + release.Files.Length);
            if (totalDescribed > 16384) throw new InvalidDataException("CATALOG_TOO_MANY_FILES");
            long unpacked = 0;
            var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Paths are unique ignoring case. Each length must be non-negative and each digest
            // valid hex, and the lengths sum to the value checked against UnpackedLength.
            foreach (CatalogFile file in release.Files) { VerifyRelativePath(file.Path); if (!paths.Add(file.Path) || file.Length < 0 || !IsDigest(file.Sha256)) throw new InvalidDataException("INVALID_CATALOG_FILE"); unpacked = checked(unpacked + file.Length); }
            // No file path may also be a directory prefix of another. For example, "bin" and
            // "bin/app.dll" together are rejected, and the lookup ignores case as the set does.
            foreach (string path in paths)
            {
                int slash = path.IndexOf('/');
                while (slash >= 0)
                {
                    if (paths.Contains(path[..slash])) throw new InvalidDataException("INVALID_CATALOG_PATH_PREFIX");
                    slash = path.IndexOf('/', slash + 1);
                }
            }
            if (unpacked != release.UnpackedLength) throw new InvalidDataException("INVALID_CATALOG_UNPACKED_LENGTH");
        }
        // The last release is the target, and its full package must be the same file, size and
        // digest (hex case ignored) that the manifest names.
        CatalogRelease target = catalog.Releases[^1];
        if (target.Version != catalog.TargetVersion || target.ClientBuild != catalog.TargetBuild || target.Full.FileName != manifest.FileName || target.Full.Length != manifest.Size || !string.Equals(target.Full.Sha256, manifest.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("CATALOG_TARGET_MISMATCH");
        var byBase = new Dictionary<string, CatalogDelta>(StringComparer.Ordinal);
        int previousPosition = -1;
        foreach (CatalogDelta delta in catalog.Deltas)
        {
            // Each delta must join one release to the next listed release. Deltas must appear in
            // increasing target order, with at most one per base. With releases 1.0.0, 1.1.0 and
            // 1.2.0, only 1.0.0→1.1.0 and 1.1.0→1.2.0 are valid.
            if (!positions.TryGetValue(delta.BaseVersion, out int basePosition) || !positions.TryGetValue(delta.TargetVersion, out int targetPosition) || targetPosition != basePosition + 1 || targetPosition <= previousPosition || !byBase.TryAdd(delta.BaseVersion, delta) || delta.FileName != $"{appId}-{delta.TargetVersion}-{channel}-delta.nupkg") throw new InvalidDataException("INVALID_CATALOG_CHAIN");
            previousPosition = targetPosition;
            VerifyCatalogDigest(delta.Length, delta.Sha256);
        }
        var bases = new HashSet<string>(StringComparer.Ordinal);
        foreach (string baseVersion in catalog.AllowedBaseVersions)
        {
            if (baseVersion == null || baseVersion == target.Version || !positions.ContainsKey(baseVersion) || !bases.Add(baseVersion)) throw new InvalidDataException("INVALID_CATALOG_BASE");
            string cursor = baseVersion;
            // The walk from each allowed base must reach the target through deltas. It always ends
            // because each step moves one position forward.
            while (cursor != target.Version) { if (!byBase.TryGetValue(cursor, out CatalogDelta? step)) throw new InvalidDataException("BROKEN_CATALOG_CHAIN"); cursor = step.TargetVersion; }
        }
        return catalog;
    }

    private static void Fields(JsonElement element, params string[] required)
    {
        var remaining = new HashSet<string>(required, StringComparer.Ordinal);
        // Removing each seen name from the required set makes an unknown or repeated name fail
        // here. Any name left over afterwards is missing.
        foreach (JsonProperty property in element.EnumerateObject()) { if (!remaining.Remove(property.Name) || property.Value.ValueKind == JsonValueKind.Null) throw new InvalidDataException("INVALID_CATALOG_FIELD"); }
        if (remaining.Count != 0) throw new InvalidDataException("MISSING_CATALOG_FIELD");
    }
    private static bool IsDigest(string? value) => value != null && value.Length == 64 && value.All(Uri.IsHexDigit);
    private static bool DigestEquals(string value, byte[] actual) => IsDigest(value) && CryptographicOperations.FixedTimeEquals(Convert.FromHexString(value), actual);
    /// <summary>
    /// Length must be 1 byte to 1 GiB and the digest 64 hex characters.
    /// </summary>
    private static void VerifyCatalogDigest(long length, string? digest) { if (length <= 0 || length > 1024L * 1024 * 1024 || !IsDigest(digest)) throw new InvalidDataException("INVALID_CATALOG_DIGEST"); }
    /// <summary>
    /// Paths use '/' as separator and may not exceed 180 characters, contain control characters or
    /// any of the listed reserved characters.
    /// </summary>
    internal static void VerifyRelativePath(string path)
    {
        if (string.IsNullOrEmpty(path) || path.Length > 180 || path.Any(c => c < ' ' || "\\:<>\"|?*".Contains(c))) throw new InvalidDataException("INVALID_CATALOG_PATH");
        foreach (string part in path.Split('/'))
        {
            if (part.Length is > 255 or 0 || part is "." or ".." || part.EndsWith(' ') || part.EndsWith('.')) throw new InvalidDataException("INVALID_CATALOG_PATH");
            // Device names are judged on the part before the first dot with trailing spaces
            // trimmed. So "con.txt" and "Com1.log" are rejected, while "COM0" and "CONSOLE" pass.
            string nameOnly = part.Split('.', StringSplitOptions.None)[0].TrimEnd(' ').ToUpperInvariant();
            if (nameOnly is "CON" or "PRN" or "AUX" or "NUL" || (nameOnly.Length == 4 && (nameOnly.StartsWith("COM", StringComparison.Ordinal) || nameOnly.StartsWith("LPT", StringComparison.Ordinal)) && nameOnly[3] is >= '1' and <= '9')) throw new InvalidDataException("INVALID_CATALOG_PATH");
        }
    }
    internal static void VerifyCatalogPackage(CatalogPackage package, string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length != package.Length || !DigestEquals(package.Sha256, SHA256.HashData(stream))) throw new InvalidDataException("CATALOG_PACKAGE_TAMPERED");
    }
    /// <summary>
    /// Accepts either the exact full package bytes or, when that check fails, a zip whose contents
    /// match the release's file list.
    /// </summary>
    internal static void VerifyBaseline(CatalogRelease release, string path)
    {
        try { VerifyCatalogPackage(release.Full, path); }
        catch (InvalidDataException) { VerifyPackageContents(release, path); }
    }
    internal static void VerifyPackageContents(CatalogRelease release, string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
        // Catalog paths are matched case-sensitively here, while duplicate detection below ignores
        // case.
        var expected = release.Files.ToDictionary(f => f.Path, StringComparer.Ordinal);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        int matched = 0;
        byte[] buffer = new byte[80 * 1024];
        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            string name = entry.FullName;
            // Directory entries are validated without their trailing slash, since an empty last
            // segment would otherwise fail.
            VerifyRelativePath(name.EndsWith('/') ? name[..^1] : name);
            if (!seen.Add(name)) throw new InvalidDataException("DUPLICATE_PACKAGE_PATH");
            int unixType = (entry.ExternalAttributes >> 16) & 0xF000;
            bool directory = name.EndsWith('/');
            // Rejects entries with the Windows reparse-point attribute. Also rejects Unix mode
            // types in the high 16 bits other than directory (0x4000) or regular file (0x8000),
            // matching the entry's trailing slash.
            if ((entry.ExternalAttributes & 0x400) != 0 || (unixType != 0 && unixType != (directory ? 0x4000 : 0x8000))) throw new InvalidDataException("SPECIAL_PACKAGE_ENTRY");
            if (directory)
            {
                // A directory entry must be empty and lie on the path of at least one expected
                // file.
                if (entry.Length != 0 || !expected.Keys.Any(p => p.StartsWith(name, StringComparison.Ordinal))) throw new InvalidDataException("UNEXPECTED_PACKAGE_DIRECTORY");
                continue;
            }
            if (!expected.TryGetValue(name, out CatalogFile? file) || entry.Length != file.Length) throw new InvalidDataException("PACKAGE_FILE_SET_MISMATCH");
            using Stream source = entry.Open();
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long entryLength = 0;
            int read;
            // The 80 KiB buffer is reused for every entry. Counts are checked on each read, so an
            // entry that inflates past its declared length or past the release total stops early.
            while ((read = source.Read(buffer, 0, buffer.Length)) != 0)
            {
                entryLength = checked(entryLength + read);
                total = checked(total + read);
                if (entryLength > file.Length || total > release.UnpackedLength) throw new InvalidDataException("PACKAGE_UNPACKED_LENGTH_EXCEEDED");
                hash.AppendData(buffer, 0, read);
            }
            if (entryLength != file.Length || !DigestEquals(file.Sha256, hash.GetHashAndReset())) throw new InvalidDataException("PACKAGE_FILE_TAMPERED: " + name);
            matched++;
        }
        // Every entry matched a distinct expected path, so a match count equal to FileCount means
        // no listed file is absent.
        if (matched != release.FileCount || total != release.UnpackedLength) throw new InvalidDataException("PACKAGE_FILE_SET_MISMATCH");
    }
}
