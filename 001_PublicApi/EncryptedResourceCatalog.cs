/*
 * Checks an on-disk catalog of encrypted resources and copies it to a fresh directory while
 * keeping every byte encrypted. Open reads catalog.json into entries keyed by manifest id. Load
 * resolves one entry to its directory, checks the manifest against the catalog hash and fields,
 * then reads and checks each ciphertext chunk. Stage calls Load for every resource before writing
 * anything, then writes the copy and reopens it with Open and Load. All file reads go through
 * Read, CheckPath, Parse and Fields, so size limits, reparse-point rejection, unique JSON
 * properties and exact field sets hold everywhere.
 */
using System.Buffers.Binary;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Calmenex.PublicApi;

/// <summary>Verifies authenticated material and exports it to a new installer staging directory without decrypting or parsing assets.</summary>
public sealed class EncryptedResourceCatalog
{
    private readonly string root;
    private readonly Dictionary<string, Entry> entries;
    /// <summary>
    /// Upper limit in bytes on a resource's declared totalBytes, which is 256 MiB.
    /// </summary>
    private const long Budget = 256 * 1024 * 1024;
    public IReadOnlyList<Entry> Resources { get; }
    private EncryptedResourceCatalog(string root, List<Entry> values)
    { this.root = root; Resources = values.AsReadOnly(); entries = values.ToDictionary(x => x.ManifestId, StringComparer.Ordinal); }
    public static EncryptedResourceCatalog Open(string directory)
    {
        string path = Path.GetFullPath(directory); CheckPath(path);
        using var doc = Parse(Read(path, "catalog.json", 1048576)); var root = doc.RootElement;
        Fields(root, "schema", "resources"); if (root.GetProperty("schema").GetInt32() != 1) throw new InvalidDataException("Resource catalog version");
        var arr = root.GetProperty("resources"); if (arr.ValueKind != JsonValueKind.Array || arr.GetArrayLength() is < 1 or > 65535) throw new InvalidDataException("Resource list size");
        // Manifest ids are compared ignoring case, so two entries differing only by letter case
        // count as duplicates; the pair of resource id and epoch must also be unique.
        var values = new List<Entry>(); var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase); var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var x in arr.EnumerateArray())
        {
            Fields(x, "resourceId", "epoch", "formatVersion", "kind", "manifestId", "manifestHash", "contentKeyId");
            var e = new Entry(Id(x, "resourceId"), x.GetProperty("epoch").GetInt64(), x.GetProperty("formatVersion").GetInt32(),
                x.GetProperty("kind").GetString()!, Id(x, "manifestId"), Hash(x, "manifestHash"), Id(x, "contentKeyId"));
            // Only epoch 1 or greater, format version 1 and kinds "ref" or "static" are accepted.
            if (e.Epoch < 1 || e.FormatVersion != 1 || e.Kind is not ("ref" or "static") || !ids.Add(e.ManifestId) ||
                !seen.Add(e.ResourceId + ":" + e.Epoch.ToString())) throw new InvalidDataException("Resource identity/duplicate");
            values.Add(e);
        }
        return new(path, values);
    }
    public Material Load(string manifestId)
    {
        if (!entries.TryGetValue(manifestId, out var entry)) throw new InvalidDataException("Resource absent from installed catalog");
        var dir = Path.Combine(root, entry.ManifestId); CheckPath(dir);
        var manifest = Read(dir, "manifest.json", 16 * 1024 * 1024);
        // The raw manifest bytes are hashed before parsing, so any byte change, even whitespace,
        // fails this check.
        if (DeviceProof.Hash(manifest) != entry.ManifestHash) throw new InvalidDataException("Resource manifest hash");
        using var doc = Parse(manifest); var r = doc.RootElement;
        Fields(r, "format", "manifestId", "resourceId", "epoch", "formatVersion", "kind", "contentKeyId", "totalBytes", "blocks");
        // Every identity field in the manifest must equal the catalog entry, which ties the
        // manifest to its own catalog slot.
        if (r.GetProperty("format").GetString() != "EVP-REF2" || Id(r, "manifestId") != entry.ManifestId || Id(r, "resourceId") != entry.ResourceId ||
            r.GetProperty("epoch").GetInt64() != entry.Epoch || r.GetProperty("formatVersion").GetInt32() != entry.FormatVersion ||
            r.GetProperty("kind").GetString() != entry.Kind || Id(r, "contentKeyId") != entry.ContentKeyId) throw new InvalidDataException("Resource manifest binding");
        long total = r.GetProperty("totalBytes").GetInt64(); var blocks = r.GetProperty("blocks");
        if (total is < 1 or > Budget || blocks.ValueKind != JsonValueKind.Array || blocks.GetArrayLength() is < 1 or > 65535) throw new InvalidDataException("Resource budget");
        var sub = Path.Combine(dir, "chunks"); CheckPath(sub); var ciphertexts = new List<byte[]>(); long n = 0; byte[]? prefix = null;
        foreach (var b in blocks.EnumerateArray())
        {
            Fields(b, "index", "plainBytes", "sha256");
            int i = ciphertexts.Count, plain = b.GetProperty("plainBytes").GetInt32();
            // Blocks must be listed in order starting at 0, each 1 to 65536 plain bytes, with the
            // running sum never above total; for example total 100000 allows 65536 then 34464.
            if (b.GetProperty("index").GetInt32() != i || plain is < 1 or > 65536 || (n += plain) > total) throw new InvalidDataException("Resource block order/length");
            // Chunk files are named by block index and read with a limit of 65536 plus 28 bytes.
            var cipher = Read(sub, i.ToString() + ".bin", 65536 + 28);
            // A chunk must be exactly 28 bytes longer than its plain length (34464 gives 34492),
            // match its listed hash, and carry its block index big-endian in bytes 4 to 11.
            if (cipher.Length != plain + 28 || DeviceProof.Hash(cipher) != Hash(b, "sha256") || BinaryPrimitives.ReadUInt64BigEndian(cipher.AsSpan(4, 8)) != (ulong)i)
                throw new InvalidDataException("Resource ciphertext integrity");
            // The first chunk sets the 4-byte prefix that every later chunk must repeat.
            prefix ??= cipher[..4];
            if (!cipher.AsSpan(0, 4).SequenceEqual(prefix)) throw new InvalidDataException("Resource nonce prefix");
            ciphertexts.Add(cipher);
        }
        // The block sizes must add up to exactly totalBytes, not just stay below it.
        if (n != total) throw new InvalidDataException("Resource total length");
        return new(manifest, ciphertexts.AsReadOnly());
    }
    /// <summary>Writes a new staging tree; ciphertext remains encrypted and no AES key object or file is created.</summary>
    public void Stage(string destination)
    {
        string dir = Path.GetFullPath(destination);
        // Refuses to write over an existing file or directory; the destination must be new.
        if (Directory.Exists(dir) || File.Exists(dir)) throw new IOException("Resource destination already exists");
        CheckPath(Path.GetDirectoryName(dir));
        foreach (var x in Resources) Load(x.ManifestId); // verify everything before staging
        Directory.CreateDirectory(dir);
        // CamelCase naming makes the Entry properties serialize as the same field names that Open
        // requires.
        File.WriteAllBytes(Path.Combine(dir, "catalog.json"), JsonSerializer.SerializeToUtf8Bytes(new { schema = 1, resources = Resources },
            new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase }));
        foreach (var x in Resources)
        {
            // Each resource is loaded and checked a second time here, so its bytes are checked
            // right before they are written.
            var m = Load(x.ManifestId); var d = Path.Combine(dir, x.ManifestId); Directory.CreateDirectory(Path.Combine(d, "chunks"));
            File.WriteAllBytes(Path.Combine(d, "manifest.json"), m.Manifest);
            for (int i = 0; i < m.Chunks.Count; i++) File.WriteAllBytes(Path.Combine(d, "chunks", i.ToString() + ".bin"), m.Chunks[i]);
        }
        // Reopening the written tree runs the same checks on the copy.
        var again = Open(dir); // verify the installer payload itself
        foreach (var x in Resources) again.Load(x.ManifestId);
    }
    private static byte[] Read(string dir, string name, int limit)
    {
        string path = Path.Combine(dir, name); CheckPath(path);
        // The file length must be 1 to limit bytes; an empty file is rejected.
        long n = new FileInfo(path).Length; if (n < 1 || n > limit) throw new InvalidDataException("Resource file budget");
        using var s = File.OpenRead(path); var b = new byte[checked((int)n)]; s.ReadExactly(b);
        // Any byte past the length read earlier means the file grew during the read.
        if (s.ReadByte() != -1) throw new InvalidDataException("Resource changed during read");
        return b;
    }
    private static void CheckPath(string path)
    {
        // Checks the path and each parent up to the root; a reparse point at any level is
        // rejected, and File.GetAttributes throws if a path does not exist.
        for (string? p = Path.GetFullPath(path); p is not null; p = Path.GetDirectoryName(p))
            if ((File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Resource symlink/reparse path");
    }
    private static JsonDocument Parse(byte[] bytes)
    { var doc = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 16 }); try { Unique(doc.RootElement); return doc; } catch { doc.Dispose(); throw; } }
    private static void Unique(JsonElement v)
    {
        // Property names are checked for repeats at every level, including objects inside arrays.
        if (v.ValueKind == JsonValueKind.Object) { var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var p in v.EnumerateObject()) { if (!names.Add(p.Name)) throw new InvalidDataException("Duplicate resource property"); Unique(p.Value); } }
        else if (v.ValueKind == JsonValueKind.Array) foreach (var e in v.EnumerateArray()) Unique(e);
    }
    private static void Fields(JsonElement obj, params string[] names)
    {
        // The object must have exactly the listed names, with none missing and none extra.
        if (obj.ValueKind != JsonValueKind.Object || !obj.EnumerateObject().Select(x => x.Name).ToHashSet(StringComparer.Ordinal).SetEquals(names)) throw new InvalidDataException("Resource fields");
    }
    private static string Id(JsonElement obj, string name)
    { var s = obj.GetProperty(name).GetString() ?? ""; if (!Regex.IsMatch(s, "\\A[A-Za-z0-9_-]{1,64}\\z") || s.EndsWith('.') ||
       Regex.IsMatch(s, "\\A(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])\\z", RegexOptions.IgnoreCase)) throw new InvalidDataException("Resource identifier"); return s; }
    private static string Hash(JsonElement obj, string name)
    { var s = obj.GetProperty(name).GetString() ?? ""; if (!Regex.IsMatch(s, "\\A[0-9a-f]{64}\\z")) throw new InvalidDataException("Resource hash"); return s; }
    public sealed record Entry(string ResourceId, long Epoch, int FormatVersion, string Kind, string ManifestId, string ManifestHash, string ContentKeyId);
    /// <summary>Verified opaque bytes.</summary>
    public sealed record Material(byte[] Manifest, IReadOnlyList<byte[]> Chunks);
}
