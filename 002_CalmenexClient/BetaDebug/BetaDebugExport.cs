/*
 * Builds a set of size-limited zip packages from a beta diagnostic snapshot and from selected
 * manual recordings. Export reads and redacts each declared snapshot file, then gets recording
 * clips from Collect and Windows and cuts them to size with Split. It then adds generated
 * manifests to the shared files and packs clip and attachment items in order, opening a new
 * package whenever the next item would exceed the limit. Every package repeats all shared files
 * plus its own part.json. ClipText and CopyWave cut each clip's metadata, block timeline, markers
 * and wave data out of its source segment and rebase frame numbers to the clip.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Calmenex.Engine;

namespace Calmenex.BetaDebug;

static class BetaDebugExport
{
    /// <summary>
    /// Turns marker frames into merged clip windows inside start..end. Markers outside are dropped,
    /// and each remaining one gets 20 seconds' worth of Rate frames on each side. With no marker,
    /// the window is the final 60 seconds' worth. Windows are clamped to the range, so a short
    /// recording yields one window beginning at start.
    /// </summary>
    internal static BetaClipRange[] Windows(long start, long end, IEnumerable<long> markers)
    {
        long[] valid = markers.Where(m => m >= start && m <= end).Distinct().OrderBy(m => m).ToArray();
        // With markers at 100 s and 130 s, the spans are 80–120 s and 110–150 s, and the merge
        // below turns them into one window of 80–150 s.
        BetaClipRange[] ranges = valid.Length == 0
            ? [new(Math.Max(start, end - 60L * BetaRecordingSession.Rate), end)]
            : valid.Select(m => new BetaClipRange(Math.Max(start, m - 20L * BetaRecordingSession.Rate), Math.Min(end, m + 20L * BetaRecordingSession.Rate))).ToArray();
        var merged = new List<BetaClipRange>();
        // Sorting the markers keeps starts non-decreasing, so comparing with only the last merged
        // window is enough. Touching windows are joined too, and empty ranges, as when start
        // equals end, are dropped.
        foreach (BetaClipRange range in ranges.Where(r => r.End > r.Start))
        {
            if (merged.Count > 0 && range.Start <= merged[^1].End) merged[^1] = new(merged[^1].Start, Math.Max(merged[^1].End, range.End));
            else merged.Add(range);
        }
        return merged.ToArray();
    }

    /// <summary>
    /// Upper bound in bytes for both the limit argument and each written package.
    /// </summary>
    internal const long MaxBytes = 200_000_000;
    /// <summary>
    /// Snapshot files stored at the root of every package rather than as packed items; any of these
    /// that is absent is reported in unavailableFiles.
    /// </summary>
    static readonly string[] SharedNames = ["version.json", "machine.json", "settings.json", "session-summary.json", "dsp-acceptance.json", "instance-summary.json", "beta-triage.json"];

    internal static BetaDebugExportResult Export(string recordings, BetaDebugSnapshotFiles snapshot, string requestedSnapshotRoot, string destination, string version, long limit = MaxBytes, CancellationToken cancellationToken = default, BetaDebugMetadata? metadata = null, string[]? recordingGroups = null)
    {
        if (limit < 1_000_000 || limit > MaxBytes) throw new ArgumentOutOfRangeException(nameof(limit));
        BetaDebugFiles.EnsureNoLinks(destination); Directory.CreateDirectory(destination);
        string requested = Path.GetFullPath(requestedSnapshotRoot), actual = Path.GetFullPath(snapshot.RootDirectory);
        // An exact case-insensitive match uses the snapshot's root as is; otherwise the reported
        // root is resolved through BetaDebugFiles.Within against the requested root.
        string root = actual.Equals(requested, StringComparison.OrdinalIgnoreCase) ? actual : BetaDebugFiles.Within(requestedSnapshotRoot, actual);
        BetaDebugFiles.EnsureNoLinks(root);
        var shared = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        var attachments = new Dictionary<string, (string? Path, byte[]? Bytes)>(StringComparer.OrdinalIgnoreCase);
        foreach (string declared in snapshot.Files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Declared names are resolved inside the root and re-expressed as forward-slash
            // relative names, the form that Allowed, SharedNames and the zip entry names use.
            string path = BetaDebugFiles.Within(root, declared), name = Path.GetRelativePath(root, path).Replace('\\', '/');
            if (!Allowed(name)) throw new IOException("快照含未约定的文件类型或位置，未导出：" + BetaDebugFiles.Text(name));
            if (!File.Exists(path)) throw new IOException("快照声明的文件缺失：" + name);
            // Every declared file is read and redacted in memory here, so snapshot attachments
            // carry Bytes and are later written from memory rather than from Path.
            var bytes = SafeText(path, name);
            // A duplicate shared name makes Dictionary.Add throw. The snapshot's own
            // diagnostic-manifest.json is renamed because a generated diagnostic-manifest.json is
            // added to shared below.
            if (SharedNames.Contains(name, StringComparer.OrdinalIgnoreCase)) shared.Add(name, bytes);
            else if (!attachments.TryAdd(name == "diagnostic-manifest.json" ? "host-diagnostic-manifest.json" : name, (path, bytes))) throw new IOException("快照文件重复：" + name);
        }
        // Without a snapshot version file, a minimal one with the beta-debug channel and
        // privacyReviewed false is synthesised.
        if (!shared.ContainsKey("version.json")) shared.Add("version.json", JsonBytes(new { version, channel = "beta-debug", privacyReviewed = false, knownLimitations = "从片段开头冷启动；此前DSP状态未知，开头几秒可能不同，仅供诊断参考。" }));
        JsonObject triage = shared.TryGetValue("beta-triage.json", out var b) ? JsonNode.Parse(b)!.AsObject() : [];
        // A triage file with a schema other than v1 aborts the export; a missing schema key is
        // accepted.
        if (triage["schema"] is { } triageSchema && triageSchema.GetValue<string>() != "calmenex.beta.triage.v1") throw new IOException("分诊快照版本不受支持，未导出。");
        var incomplete = new List<string>();
        List<Clip> clips = Collect(recordings, recordingGroups ?? [], attachments, incomplete, out int recordingCount);
        // Captured metadata overwrites triage keys of the same name; values are deep-cloned
        // because a JsonNode can belong to only one parent.
        foreach (KeyValuePair<string, JsonNode?> value in (metadata ?? new(version)).Capture()) triage[value.Key] = value.Value?.DeepClone();
        shared["beta-triage.json"] = JsonBytes(BetaDebugFiles.Redact(triage)!);
        // Computed before the manifests are added, but none of those names is in SharedNames;
        // version.json and beta-triage.json are always present by this point.
        string[] unavailable = SharedNames.Where(n => !shared.ContainsKey(n)).ToArray();
        long overhead = EstimateShared(shared) + 65536;
        // Gives the largest clip piece in frames. Clips are estimated at 16 bytes per frame (two
        // wave copies of 8 bytes each), and dividing by 17 leaves slack. Example: limit 1,000,000
        // with overhead 200,000 gives (1,000,000 − 200,000 − 131,072) / 17 = 39,348 frames, while
        // at the 200,000,000 maximum the 2,880,000 cap applies.
        long segment = Math.Min(2_880_000, (limit - overhead - 131_072) / 17);
        // Reached when the shared metadata alone uses almost all of the limit.
        if (segment < 1) throw new IOException("快照元数据超过单包上限；原录音保留。");
        // Splitting renumbers the clips, so the clip manifest below lists the final piece names.
        clips = Split(clips, segment);
        shared["clip-manifest.json"] = JsonBytes(new { schema = "calmenex.demo.clips.v1", version, completeNeighbourhood = true, completeObservedLong = true, clipPolicy = "有标记前后20秒并集；无标记最后60秒；长并集连续切片；请把全部分包一起发送。", clips = clips.Select(c => new { name = c.Name, startFrame = c.Range.Start, endFrameExclusive = c.Range.End, frames = c.Meta["frames"]!.GetValue<long>(), streamStartFrame = c.Meta["streamStartFrame"]!.GetValue<long>() }) });
        // Groups attachment names by their folder prefix (text up to the last slash, or empty for
        // root files) and lists each file name relative to that folder.
        shared["diagnostic-manifest.json"] = JsonBytes(new { schema = "calmenex.demo.incident-export.v1", includesBetaTelemetrySnapshotOnly = true, includedFiles = SharedNames.Where(shared.ContainsKey).ToArray(), absenceMeaning = "仅窗口4本次快照声明的文件；未声明/未采集项未知，不把日志缺失视为事件未发生。", sourceFolders = attachments.Keys.GroupBy(n => n.Contains('/') ? n[..(n.LastIndexOf('/') + 1)] : "").Select(g => new { folder = g.Key, files = g.Select(n => n[g.Key.Length..]).ToArray() }) });
        shared["beta-debug-export.json"] = JsonBytes(new { schema = "calmenex.beta-debug.export.v1", sharedFiles = attachments.Keys.OrderBy(n => n), unavailableFiles = unavailable, incompleteItems = incomplete, recordingCount, includesByteEqualAudioClips = recordingCount > 0, netDiagnosticsComplete = false, nativePerformanceRequiredContainedInShared = true, nativePerformanceRequired160Defaults = true, annoyanceSummaryComplete = false, markersIndependentOfRecordingConsent = true, raw = "由窗口4快照提供；未提供时未知，不生成验收结论。" });
        // Re-estimated because three manifests were just added; every package carries all of
        // shared, so this is the fixed cost per package.
        overhead = EstimateShared(shared) + 65536;
        var packages = new List<List<Item>> { new() };
        var items = new List<Item>();
        foreach (Clip clip in clips)
        {
            Dictionary<string, byte[]> text = ClipText(clip);
            // The estimate is 16 bytes per frame for the two wave copies, plus the clip's text
            // files and 16 KiB of slack. The lambda runs only when its package is written.
            items.Add(new(clip.Name, (clip.Range.End - clip.Range.Start) * 16 + EstimateShared(text) + 16384, zip =>
            {
                string folder = "recordings/" + clip.Name + "/";
                foreach (var pair in text) Add(zip, folder + pair.Key, pair.Value);
                // Both waves are sliced with the same frame range, so original and processed stay
                // aligned within the clip.
                foreach (string name in new[] { "original.wav", "processed.wav" })
                using (var to = zip.CreateEntry(folder + name, CompressionLevel.NoCompression).Open()) CopyWave(Path.Combine(clip.Source, name), to, clip.Range, cancellationToken);
            }));
        }
        foreach (var item in attachments.OrderBy(p => p.Key))
        {
            // Snapshot attachments are estimated from their in-memory bytes; the file length is
            // used only when Bytes is null.
            items.Add(new(item.Key, (item.Value.Bytes?.Length ?? new FileInfo(item.Value.Path!).Length) + 4096, zip =>
            {
                if (item.Value.Bytes is not null) Add(zip, item.Key, item.Value.Bytes);
                else using (var to = zip.CreateEntry(item.Key, CompressionLevel.NoCompression).Open()) using (var from = File.OpenRead(item.Value.Path!)) from.CopyTo(to);
            }));
        }
        // Greedy in-order packing: items are never reordered, and a new package opens whenever the
        // next item would push the running total past the limit. An item too large even for an
        // empty package aborts the export.
        long budget = overhead;
        foreach (Item item in items)
        {
            if (overhead + item.Estimate > limit) throw new IOException("单个诊断文件或片段超过单包上限；未截断，原件保留。");
            if (budget + item.Estimate > limit) { packages.Add([]); budget = overhead; }
            packages[^1].Add(item); budget += item.Estimate;
        }
        // The timestamp plus a random GUID keeps names apart between runs; FileMode.CreateNew
        // below throws rather than overwrite an existing file.
        string prefix = "calmenex-beta-问题包-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fffffff") + "-" + Guid.NewGuid().ToString("N");
        var paths = new List<string>(); var actualBytes = new List<long>();
        for (int packageIndex = 0; packageIndex < packages.Count; packageIndex++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Names end like -01of03.zip; the total is already known because packing finishes
            // before any file is written.
            string path = Path.Combine(destination, prefix + "-" + (packageIndex + 1).ToString("D2") + "of" + packages.Count.ToString("D2") + ".zip");
            // Each zip is written to a .partial file and renamed only after the size check, so a
            // final name implies a package within the limit.
            string work = path + ".partial";
            using (var file = new FileStream(work, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var zip = new ZipArchive(file, ZipArchiveMode.Create))
            {
                // Shared files go first in every package, followed by part.json describing this
                // piece and then its items.
                foreach (var pair in shared) Add(zip, pair.Key, pair.Value);
                Add(zip, "part.json", JsonBytes(new { part = packageIndex + 1, total = packages.Count, limitBytes = limit, complete = true, items = packages[packageIndex].Select(n => n.Name) }));
                foreach (Item item in packages[packageIndex]) { cancellationToken.ThrowIfCancellationRequested(); item.Write(zip); }
            }
            // Measured after the archive is disposed, so the size includes everything ZipArchive
            // writes at disposal; the estimates can undershoot, hence this real check.
            long bytes = new FileInfo(work).Length;
            if (bytes > limit) throw new IOException("分包超过上限，导出未完成；原录音及本次临时文件保留，请勿发送不完整分包。");
            File.Move(work, path); paths.Add(path); actualBytes.Add(bytes);
        }
        return new(paths.ToArray(), actualBytes.ToArray(), clips.Count, recordingCount);
    }

    /// <summary>
    /// Accepts the shared names and the host manifest. It also accepts flat files under logs/
    /// ending in .jsonl, .log or .txt, and .json or .jsonl files one to three folders deep under
    /// diagnostics/, unless the path contains one of the listed words in any case. Prefixes and
    /// extensions match case-sensitively.
    /// </summary>
    static bool Allowed(string name) => SharedNames.Contains(name, StringComparer.OrdinalIgnoreCase) || name == "diagnostic-manifest.json" || Regex.IsMatch(name, @"^logs/[a-zA-Z0-9_.-]+\.(jsonl|log|txt)$") || (Regex.IsMatch(name, @"^diagnostics/[a-zA-Z0-9_.-]+/(?:[a-zA-Z0-9_.-]+/){0,2}[a-zA-Z0-9_.-]+\.(json|jsonl)$") && !Regex.IsMatch(name, @"(?i)(?:account|credential|secret|private|token|key-store)"));

    /// <summary>
    /// Returns the file's content as UTF-8 after redaction: .jsonl line by line, .json as one
    /// document, and anything else through BetaDebugFiles.Text. Files over 32,000,000 bytes are
    /// refused before reading, and malformed JSON makes JsonNode.Parse throw.
    /// </summary>
    static byte[] SafeText(string path, string name)
    {
        if (new FileInfo(path).Length > 32_000_000) throw new IOException("诊断文本异常过大，未导出。"); string text = File.ReadAllText(path);
        // Blank lines are dropped, and each remaining line must be one complete JSON value; output
        // lines end with the platform newline from AppendLine.
        if (name.EndsWith(".jsonl", StringComparison.OrdinalIgnoreCase)) { var b = new System.Text.StringBuilder(); foreach (string line in text.Split('\n').Where(l => !string.IsNullOrWhiteSpace(l))) b.AppendLine(BetaDebugFiles.Redact(JsonNode.Parse(line)!)!.ToJsonString()); return System.Text.Encoding.UTF8.GetBytes(b.ToString()); }
        if (name.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) return System.Text.Encoding.UTF8.GetBytes(BetaDebugFiles.Redact(JsonNode.Parse(text)!)!.ToJsonString(BetaRecordingSession.Json));
        return System.Text.Encoding.UTF8.GetBytes(BetaDebugFiles.Text(text));
    }

    /// <summary>
    /// Range is in frames relative to the start of the Source segment, not stream frames; Meta is
    /// the segment's original recording.json.
    /// </summary>
    sealed record Clip(string Source, string Name, BetaClipRange Range, JsonObject Meta, BetaMark[] Marks);
    /// <summary>
    /// Write adds the item's entries to an open archive; Estimate is the byte budget used when
    /// packing.
    /// </summary>
    sealed record Item(string Name, long Estimate, Action<ZipArchive> Write);
    /// <summary>
    /// Validates each selected recording group, adds its session, marker and gap files to
    /// attachments, and turns its marker windows into per-segment clips. recordingCount counts
    /// groups that produced at least one window. With no groups, nothing is read, not even the
    /// recordings folder.
    /// </summary>
    static List<Clip> Collect(string recordings, string[] recordingGroups, Dictionary<string, (string? Path, byte[]? Bytes)> attachments, List<string> incomplete, out int recordingCount)
    {
        recordingCount = 0; var output = new List<Clip>(); if (recordingGroups.Length == 0) return output;
        if (!Directory.Exists(recordings)) throw new IOException("本次会话录音目录缺失，未导出。");
        BetaDebugFiles.EnsureNoLinks(recordings); int counter = 0;
        // Distinct case-insensitive names, sorted, so each group's attachment keys are added once
        // and clip order is stable.
        foreach (string selected in recordingGroups.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(d => d))
        {
            string dir = BetaDebugFiles.Within(recordings, selected); BetaDebugFiles.EnsureNoLinks(dir);
            // Group folders must be named by exactly 32 lowercase hex characters.
            if (!Regex.IsMatch(Path.GetFileName(dir), "^[a-f0-9]{32}$")) throw new IOException("录音目录含非本模块文件，未导出。");
            string sessionPath = Path.Combine(dir, "session.json"); BetaDebugFiles.EnsureNoLinks(sessionPath);
            if (!File.Exists(sessionPath)) throw new IOException("本次主动录音未完整封存，未导出；原件保留。");
            if (JsonNode.Parse(File.ReadAllText(sessionPath))!.AsObject()[nameof(BetaRecordingSession.completed)]?.GetValue<bool>() != true) throw new IOException("本次主动录音未完整封存，未导出；原件保留。");
            string folder = "diagnostics/manual-" + Path.GetFileName(dir) + "/";
            foreach (string name in new[] { "session.json", "markers.jsonl", "gaps.jsonl" }) { string path = Path.Combine(dir, name); BetaDebugFiles.EnsureNoLinks(path); attachments.Add(folder + name, (path, SafeText(path, name))); }
            var segments = new List<(string Dir, JsonObject Meta)>();
            // Each child folder is one segment. Its recording.json must be marked completed, and
            // both wave files are checked by BetaFloatWave.Validate against its frame count before
            // any clip is cut.
            foreach (string child in Directory.EnumerateDirectories(dir).OrderBy(d => d)) { BetaDebugFiles.EnsureNoLinks(child); foreach (string content in BetaDebugFiles.Files(child)) BetaDebugFiles.EnsureNoLinks(content); var meta = JsonNode.Parse(File.ReadAllText(Path.Combine(child, "recording.json")))!.AsObject(); if (meta[nameof(BetaPcmSegment.completed)]?.GetValue<bool>() != true) throw new IOException("手动录音片段未封存。"); long frames = meta[nameof(BetaPcmSegment.frames)]!.GetValue<long>(); foreach (string wave in new[] { "original.wav", "processed.wav" }) BetaFloatWave.Validate(Path.Combine(child, wave), frames); segments.Add((child, meta)); }
            // A group without segment folders yields no clips and is not counted.
            if (segments.Count == 0) continue;
            BetaMark[] marks = File.ReadLines(Path.Combine(dir, "markers.jsonl")).Where(l => !string.IsNullOrWhiteSpace(l)).Select(l => System.Text.Json.JsonSerializer.Deserialize<BetaMark>(l)!).ToArray();
            long selectedStart = segments.Min(s => s.Meta[nameof(BetaPcmSegment.streamStartFrame)]!.GetValue<long>());
            // The selected span runs from the earliest segment start to the latest segment end in
            // stream frames; checked makes an overflowing sum throw instead of wrapping.
            long selectedEnd = segments.Max(s => checked(s.Meta[nameof(BetaPcmSegment.streamStartFrame)]!.GetValue<long>() + s.Meta[nameof(BetaPcmSegment.frames)]!.GetValue<long>()));
            var windows = Windows(selectedStart, selectedEnd, marks.Select(m => m.streamFrame));
            if (windows.Length > 0) recordingCount++;
            foreach (var segment in segments)
            {
                long streamStart = segment.Meta[nameof(BetaPcmSegment.streamStartFrame)]!.GetValue<long>(), streamEnd = streamStart + segment.Meta[nameof(BetaPcmSegment.frames)]!.GetValue<long>();
                foreach (BetaClipRange window in windows)
                {
                    // Intersects the window with this segment and shifts it to segment-local
                    // frames. Example: a segment starting at stream frame 1000 with 500 frames and
                    // a window of 1200–2000 gives a range of 200–500.
                    var range = new BetaClipRange(Math.Max(streamStart, window.Start) - streamStart, Math.Min(streamEnd, window.End) - streamStart);
                    // These names are replaced when Split renumbers the clips.
                    if (range.End > range.Start) output.Add(new(segment.Dir, "recording-" + (++counter).ToString("D4"), range, segment.Meta, marks));
                }
            }
        }
        return output;
    }

    /// <summary>
    /// Cuts each clip into consecutive pieces of at most frames frames and numbers all pieces from
    /// recording-0001 in order. Example: a 100,000-frame clip with frames set to 39,348 becomes
    /// pieces of 39,348, 39,348 and 21,304 frames.
    /// </summary>
    static List<Clip> Split(List<Clip> source, long frames)
    {
        var result = new List<Clip>();
        foreach (Clip clip in source)
        {
            for (long start = clip.Range.Start; start < clip.Range.End; start += frames) result.Add(clip with { Name = "recording-" + (result.Count + 1).ToString("D4"), Range = new(start, Math.Min(clip.Range.End, start + frames)) });
        }
        return result;
    }

    /// <summary>
    /// Builds recording.json, markers.jsonl and blocks.jsonl for one clip. Range offsets are
    /// segment-local, while begin and end are the same bounds in stream frames, used to cut the
    /// block timeline and the markers.
    /// </summary>
    static Dictionary<string, byte[]> ClipText(Clip clip)
    {
        var meta = (JsonObject)clip.Meta.DeepClone(); long originalBase = meta[nameof(BetaPcmSegment.streamStartFrame)]!.GetValue<long>(); long begin = originalBase + clip.Range.Start, end = originalBase + clip.Range.End;
        // The source frame count and clip bounds are kept, then frames and streamStartFrame are
        // rewritten to describe only the clip.
        meta["sourceRecordingFrames"] = meta[nameof(BetaPcmSegment.frames)]!.DeepClone(); meta["sourceClipStartFrame"] = clip.Range.Start; meta["sourceClipEndFrameExclusive"] = clip.Range.End; meta[nameof(BetaPcmSegment.frames)] = clip.Range.End - clip.Range.Start; meta[nameof(BetaPcmSegment.streamStartFrame)] = begin;
        // The route in effect at the clip start is the last timeline entry, in array order, at or
        // before Range.Start; it is moved to offset 0 and flagged as carried.
        var allRoutes = (meta["switchTimeline"] as JsonArray ?? []).Select(n => n!.AsObject()).ToArray(); var routes = new JsonArray(); var carried = allRoutes.LastOrDefault(r => r["recordingOutputOffset"]!.GetValue<long>() <= clip.Range.Start);
        if (carried is not null) { var copy = (JsonObject)carried.DeepClone(); copy["recordingOutputOffset"] = 0; copy["carriedStateAtClipStart"] = true; routes.Add(copy); }
        // Entries strictly inside the clip are shifted by the clip start. Example: entries at 0,
        // 300 and 900 with a clip of 500–1000 give the 300 entry carried to 0 and the 900 entry at
        // 400.
        foreach (var route in allRoutes.Where(r => r["recordingOutputOffset"]!.GetValue<long>() > clip.Range.Start && r["recordingOutputOffset"]!.GetValue<long>() < clip.Range.End)) { var copy = (JsonObject)route.DeepClone(); copy["recordingOutputOffset"] = copy["recordingOutputOffset"]!.GetValue<long>() - clip.Range.Start; routes.Add(copy); }
        meta["switchTimeline"] = routes;
        var blocks = new System.Text.StringBuilder(); bool firstBlock = true;
        foreach (string line in File.ReadLines(Path.Combine(clip.Source, "blocks.jsonl")))
        {
            var block = JsonNode.Parse(line)!.AsObject(); long s = block["outputStartFrame"]!.GetValue<long>(), e = s + block["frames"]!.GetValue<int>();
            // A block ending at or before begin, or starting at or after end, does not overlap the
            // clip.
            if (e <= begin || s >= end)
            {
                continue;
            }
            long cs = Math.Max(s, begin), ce = Math.Min(e, end);
            // A block cut at its front has its input position advanced by the frames dropped.
            // Example: a block at output 1000 with 480 frames and begin 1200 keeps 1200 onward,
            // and its input start moves up by 200. checked throws on overflow.
            if (block["inputStartFrameKnown"]!.GetValue<bool>()) { ulong input = checked(block["inputStartFrame"]!.GetValue<ulong>() + (ulong)(cs - s)); block["inputStartFrame"] = input; block["inputStartFrameRaw"] = input; }
            // The first overlapping block's adjusted input position is copied into the clip
            // metadata; inputStartFrameRaw must be present even when the position is not known.
            block["outputStartFrame"] = cs; block["frames"] = ce - cs; if (firstBlock) { meta["originalFirstInputFrame"] = block["inputStartFrame"]?.DeepClone(); meta["inputStartFrameKnown"] = block["inputStartFrameKnown"]!.DeepClone(); meta["inputStartFrameRaw"] = block["inputStartFrameRaw"]!.DeepClone(); firstBlock = false; }
            blocks.AppendLine(block.ToJsonString());
        }
        // No overlapping block aborts the export. Markers are kept in the half-open clip range,
        // plus a marker exactly at end when the clip reaches its segment's end; localSeconds
        // divides by 48000.
        if (firstBlock) throw new IOException("录音块时间线缺失，未导出。"); var marks = clip.Marks.Where(m => m.streamFrame >= begin && (m.streamFrame < end || (m.streamFrame == end && clip.Range.End == clip.Meta[nameof(BetaPcmSegment.frames)]!.GetValue<long>()))).Select(m => new { streamFrame = m.streamFrame - begin, originalStreamFrame = m.streamFrame, localSeconds = (m.streamFrame - begin) / 48000.0, m.utc });
        return new()
        {
            ["recording.json"] = System.Text.Encoding.UTF8.GetBytes(meta.ToJsonString(BetaRecordingSession.Json)),
            ["markers.jsonl"] = System.Text.Encoding.UTF8.GetBytes(string.Concat(marks.Select(m => System.Text.Json.JsonSerializer.Serialize(m) + "\n"))),
            ["blocks.jsonl"] = System.Text.Encoding.UTF8.GetBytes(blocks.ToString())
        };
    }

    /// <summary>
    /// Writes a new wave header for the clip length and copies raw data at 8 bytes per frame,
    /// starting after the source's 44-byte header. A source shorter than the range throws
    /// EndOfStreamException, aborting the export.
    /// </summary>
    static void CopyWave(string source, Stream target, BetaClipRange range, CancellationToken token)
    {
        using var input = File.OpenRead(source); long bytes = (range.End - range.Start) * 8; BetaFloatWave.WriteHeader(target, bytes); input.Position = 44 + range.Start * 8; var buffer = new byte[65536];
        while (bytes > 0) { token.ThrowIfCancellationRequested(); int read = input.Read(buffer, 0, (int)Math.Min(bytes, buffer.Length)); if (read == 0) throw new EndOfStreamException(); target.Write(buffer, 0, read); bytes -= read; }
    }

    /// <summary>
    /// Adds 4096 bytes per file as a margin for zip entry headers.
    /// </summary>
    static long EstimateShared(Dictionary<string, byte[]> files) => files.Sum(f => f.Value.Length + 4096L);
    static byte[] JsonBytes(object value) => JsonSerializer.SerializeToUtf8Bytes(value, BetaRecordingSession.Json);
    /// <summary>
    /// Entries are stored uncompressed, so their sizes track the byte counts the estimates are
    /// built from.
    /// </summary>
    static void Add(ZipArchive zip, string name, byte[] bytes) { using var stream = zip.CreateEntry(name, CompressionLevel.NoCompression).Open(); stream.Write(bytes); }
}
