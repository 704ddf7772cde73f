/*
 * Record pairing a native asset's kind and file name with its SHA-256 hash.
 */
namespace Calmenex.Installation;

internal sealed record NativeAsset(string Kind, string FileName, string Sha256);
