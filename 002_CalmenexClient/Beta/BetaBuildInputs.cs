/*
 * Loads the beta build's inputs from embedded assembly resources and checks them. The
 * configuration is parsed strictly and must not be local. The RSA public key must have at least
 * 3072 bits. The native package's manifest channel must match the configured update channel. Read
 * throws on the first failed check, so it returns only inputs that passed them all. BetaJson
 * separately rejects duplicate property names at any depth.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Calmenex.GameIdentity;
namespace Calmenex.Beta;
sealed record BetaBuildInputs(BetaConfiguration Configuration, string UpdatePublicKey, BetaNativePackage Package)
{
    internal static BetaBuildInputs Read(string directory)
    {
        // Unknown JSON members fail deserialization instead of being ignored.
        var configuration = JsonSerializer.Deserialize<BetaConfiguration>(new
                ReadOnlySpan<byte>(ReadResource("Calmenex.BetaConfiguration")),
                new JsonSerializerOptions
                {
                    UnmappedMemberHandling = System.Text.Json.Serialization.
                        JsonUnmappedMemberHandling.Disallow
                }).Validate();
        if (configuration.IsLocal)
            throw new InvalidDataException("Production beta deployment required");
        var publicKey = Encoding.UTF8.GetString(ReadResource(
                    "Calmenex.BetaUpdatePublicKey"));
        using (var key = RSA.Create())
        {
            key.ImportFromPem(publicKey.AsSpan());
            // The PEM text is searched for PRIVATE because ImportFromPem would also accept a
            // private key. A 2048-bit key fails the size test.
            if (key.KeySize < 3072 || publicKey.Contains("PRIVATE", StringComparison.Ordinal))
                throw new InvalidDataException("Ceremony RSA public key required");
            // The RSA object serves only this check and is disposed on return; the record keeps
            // the PEM string.
            var package = new BetaNativePackage(directory, ReadResource(
                        "Calmenex.BetaNativePackage"));
            ValidateBinding(configuration, package);
            return new(configuration, publicKey, package);
        }
    }
    internal static void ValidateBinding(BetaConfiguration configuration, BetaNativePackage package)
    {
        configuration.Validate();
        if (configuration.UpdateChannel != package.Manifest.Channel)
            throw new InvalidDataException("Beta package channel mismatch");
    }
    static byte[] ReadResource(string name)
    {
        using var stream = typeof(BetaBuildInputs).Assembly.GetManifestResourceStream(name) ??
                throw new InvalidDataException("C20 build injection missing: " + name);
        // Resources over 65536 bytes are refused before anything is copied.
        if (stream.Length > 65536)
            throw new InvalidDataException("C20 input size");
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return buffer.ToArray();
    }
}
static class BetaJson
{
    internal static void Unique(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            // Comparison is ordinal, so "a" and "A" are distinct. Each nested object gets a fresh
            // set, so a name may repeat at different depths.
            var names = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
            foreach (var property in value.EnumerateObject())
            {
                if (!names.Add(property.Name)) throw new FormatException("Duplicate JSON property");
                Unique(property.Value);
            }
        }
        else if (value.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in value.EnumerateArray()) Unique(item);
        }
    }
}
