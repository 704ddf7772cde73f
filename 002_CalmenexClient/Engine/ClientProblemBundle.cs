/*
 * Packs a session's audio diagnostics into a new ZIP and returns its path. For each folder under
 * the session's audio directory, up to four known files are read line by line. Each line is
 * re-serialized through DiagnosticRow or DiagnosticSummary, so only the fields those types map are
 * written. Results are held in memory under size limits, with reparse points refused at each
 * level. The archive is written only after all reading succeeds, with a manifest giving each
 * entry's name, size and SHA-256.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Calmenex.PublicApi;

namespace Calmenex.Engine;

/// <summary>Exports a session's audio diagnostics as a ZIP bundle.</summary>
static class ClientProblemBundle
{
    public static string Export(ClientSession session, string destination)
    {
        // The root is checked before any folder or file is created.
        RejectLink(session.Root);
        Directory.CreateDirectory(destination);
        // The GUID makes the name unique, and CreateNew below fails rather than overwrite.
        var zip = Path.Combine(destination, "calmenex-client-" + session.Id + "-" + Guid.NewGuid().ToString("N") + ".zip");
        var entries = new List<(string Name, byte[] Bytes)>();
        long total = 0;
        var audio = Path.Combine(session.Root, "audio");
        if (Directory.Exists(audio))
        {
            RejectLink(audio);
            foreach (var dir in Directory.EnumerateDirectories(audio))
            {
                RejectLink(dir);
                foreach (var name in (string[])["events.jsonl", "incidents.jsonl", "wind-losses.jsonl", "summary.json"])
                {
                    var path = Path.Combine(dir, name);
                    if (!File.Exists(path)) continue;
                    RejectLink(path);
                    // 8 MiB is 8,388,608 bytes, checked before reading. The file may still grow
                    // during the read, but row and total limits still apply.
                    if (new FileInfo(path).Length > 8L * 1024 * 1024) throw new IOException("Diagnostic file exceeds its limit.");
                    using var memory = new MemoryStream();
                    // leaveOpen keeps the memory stream usable; the writer flushes when its using
                    // block ends, before ToArray.
                    using (var writer = new StreamWriter(memory, leaveOpen: true))
                    using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    {
                        string? row;
                        while ((row = reader.ReadLine()) != null)
                        {
                            // The limit counts UTF-16 characters, not bytes.
                            if (row.Length > 4096) throw new InvalidDataException("Diagnostic row too large.");
                            if (name == "summary.json")
                            {
                                // Summaries match property names case-insensitively; rows below
                                // use the default case-sensitive match.
                                var summary = JsonSerializer.Deserialize<DiagnosticSummary>(row, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
                                writer.WriteLine(JsonSerializer.Serialize(summary));
                            }
                            else
                            {
                                // Unknown JSON properties are ignored by default and vanish on the
                                // round trip; a malformed line throws and aborts the whole export.
                                var safe = JsonSerializer.Deserialize<DiagnosticRow>(row)!;
                                writer.WriteLine(JsonSerializer.Serialize(safe));
                            }
                        }
                    }
                    var bytes = memory.ToArray();
                    total += bytes.Length;
                    // The total is cumulative across files, e.g. eight 4 MiB files reach 32 MiB
                    // exactly and pass, and a ninth throws before any ZIP exists.
                    if (total > 32L * 1024 * 1024) throw new IOException("Problem bundle text limit reached; nothing was deleted.");
                    // Entry names keep the subfolder name, so files from different folders don't
                    // collide.
                    entries.Add(("audio/" + Path.GetFileName(dir) + "/" + name, bytes));
                }
            }
        }
        using (var output = new FileStream(zip, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        using (var archive = new ZipArchive(output, ZipArchiveMode.Create))
        {
            // The manifest is the first entry, and its hashes cover the re-serialized bytes
            // actually stored.
            using (var manifest = archive.CreateEntry("manifest.json").Open())
                JsonSerializer.Serialize(manifest, new { schema = "calmenex.client.problem.v1", session = session.Id, machine_only = false, redaction = "per_audio_session_summary", entries = entries.ConvertAll(x => new { name = x.Name, size = x.Bytes.Length, sha256 = Convert.ToHexString(SHA256.HashData(x.Bytes)) }) });
            foreach (var entry in entries)
            using (var stream = archive.CreateEntry(entry.Name, CompressionLevel.Fastest).Open()) stream.Write(entry.Bytes);
        }
        return zip;
    }

    /// <summary>Fail closed on links.</summary>
    static void RejectLink(string path)
    {
        // The attributes are those of the path itself, so a link is caught without following it.
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Session links cannot be exported.");
    }
}
