/*
 * Immutable records that describe an update catalog: each release's files with their lengths and
 * SHA-256 strings, the delta packages between versions, and the catalog's channel, expiry and
 * allowed base versions.
 */
using System.IO;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace Calmenex.Updates;

internal sealed record CatalogFile(string Path, long Length, string Sha256);
internal sealed record CatalogRelease(
    string Version, int ClientBuild, CatalogPackage Full, int FileCount, long UnpackedLength, CatalogFile[] Files);
/// <summary>
/// Each delta pairs the version it starts from with the version it produces, and carries its own
/// file length and hash.
/// </summary>
internal sealed record CatalogDelta(
    string BaseVersion, string TargetVersion, string FileName, long Length, string Sha256);
internal sealed record DeltaCatalog(
    string Schema, int FormatVersion, string AppId, string Channel, string TrustDomain, string Rid,
    string TargetVersion, int TargetBuild, long IssuedAt, long ExpiresAt, string ManifestSha256,
    string[] AllowedBaseVersions, CatalogRelease[] Releases, CatalogDelta[] Deltas);
