/*
 * Persists guide progress as a small JSON file in the given directory and caches it in memory.
 * Load reads the file at most once per instance, and later calls return the cache, which Save
 * replaces. Read and write failures are recorded and shown through Notice instead of being thrown.
 */
using Calmenex.Beta;
using Calmenex.Engine;
using System;
using System.IO;
using System.Text.Json;

namespace Calmenex.Presentation;
internal sealed class GuideProgressStore
{
    readonly string path;
    bool loaded;
    Progress? memory;
    internal string? Notice { get; private set; }
    internal GuideProgressStore(string directory)
        => path = Path.Combine(directory, "beta-guide-v4.json");
    internal Progress? Load()
    {
        if (loaded) return memory;
        loaded = true;
        try
        {
            // Missing or oversized files count as no progress. Because loaded is already set, the
            // file is not read again.
            if (!File.Exists(path) || new FileInfo(path).Length > 4096) return null;
            Progress? value = JsonSerializer.Deserialize<Progress>(File.ReadAllBytes(path));
            // Records with a step outside 1–2 are discarded, matching the range Save accepts.
            memory = value is { Step: >= 1 and <= 2 } ? value : null;
            return memory;
        }
        catch (Exception ex) { Failed(ex); return null; }
    }
    private void Failed(Exception e) { Notice = "引导进度未能保存，本次仍可继续使用。"; StateReadDiagnostics.Record(nameof(GuideProgressStore), e); }
    internal void Save(int step, bool completed, bool connectionSeen = false)
    {
        if (step is < 1 or > 2) throw new ArgumentOutOfRangeException(nameof(step));
        // The cache is updated before writing, so progress survives in memory for this session
        // even if the write fails. A successful write clears any earlier Notice.
        memory = new(step, completed, connectionSeen); loaded = true;
        try { BetaPersistence.WriteAtomic(path, JsonSerializer.SerializeToUtf8Bytes(memory)); Notice = null; }
        catch (Exception e) { Failed(e); }
    }
    internal sealed record Progress(int Step, bool Completed, bool ConnectionSeen = false);
}
