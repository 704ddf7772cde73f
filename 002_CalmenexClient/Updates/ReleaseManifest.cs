/*
 * Holds a signed release manifest: app, channel, target version, package name, hash, size, issue
 * and expiry values, and trust domain.
 */
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;

namespace Calmenex.Updates;

internal sealed record ReleaseManifest(string AppId,string Channel,string Version,string FileName,
 string Sha256,long Size,long IssuedAt,long ExpiresAt,string TrustDomain);
