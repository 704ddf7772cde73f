/*
 * Tests the beta debug recorder and exporter in temporary folders that each test deletes in
 * finally. Audio makes 256-frame stereo blocks whose original samples follow frame and channel and
 * whose processed samples are their negation, so the exported WAV files can be checked at chosen
 * frames. The cases cover a recording with two marks exported as one zip with redacted logs and a
 * fixed set of entry names, a recording stopped at its byte limit, disposal waiting for a running
 * snapshot, and path checks that refuse escapes and links.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;
using Calmenex.BetaDebug;
using Calmenex.Engine;

namespace Calmenex.Tests;

public class BetaDebugTests
{
    /// <summary>
    /// 300 blocks of 256 frames make 76,800 frames per recording.
    /// </summary>
    const int Block = 256, Blocks = 300;

    /// <summary>
    /// Frame 25,601 on channel 1 gives 0.601 + 0.25 = 0.851; the modulo keeps values below 1.25 on
    /// any frame.
    /// </summary>
    static float Sample(long frame, int channel) => (frame % 1000) / 1000f + channel * 0.25f;

    static (float[] Original, float[] Processed) Audio(long start)
    {
        var original = new float[Block * 2]; var processed = new float[Block * 2];
        // In interleaved stereo sample i belongs to frame start + i/2 and channel i%2.
        for (int i = 0; i < original.Length; i++) { original[i] = Sample(start + i / 2, i % 2); processed[i] = -original[i]; }
        return (original, processed);
    }

    static string Temp() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "calmenex-debug-" + Guid.NewGuid().ToString("N"))).FullName;

    [Fact]
    public void RecordingWithTwoMarksExportsOneSealedRedactedBundle()
    {
        string root = Temp(), session = Path.Combine(root, "session"), destination = Path.Combine(root, "out");
        try
        {
            var context = new BetaDebugContext(session);
            // The log holds a password, a user path and a mail address that must not survive into
            // the export.
            File.WriteAllText(Path.Combine(session, "state-read-0.jsonl"), "{\"password\":\"hunter2\",\"path\":\"C:\\\\Users\\\\alice\\\\game.log\",\"mail\":\"alice@example.com\"}\n");
            var controller = new BetaDebugController(context, "1.2.3", new BetaDebugMetadata("1.2.3"));
            // The first toggle starts recording and the one after the loop stops it.
            controller.ToggleRecordingAsync().GetAwaiter().GetResult();
            Assert.True(controller.IsRecording);
            for (int b = 0; b < Blocks; b++)
            {
                // Marks are taken before blocks 100 and 200 are written, so they fall at stream
                // frames 25,600 and 51,200, as checked below.
                if (b is 100 or 200) Assert.True(controller.MarkAsync().GetAwaiter().GetResult());
                var (original, processed) = Audio((long)b * Block);
                // Block b starts at input frame b*256, and the owner state reports the frame just
                // past it.
                context.Audio(original, processed, original, (ulong)b * Block, new BetaOwnerState((ulong)(b + 1) * Block, 1, 3), false);
            }
            controller.ToggleRecordingAsync().GetAwaiter().GetResult();
            var result = controller.ExportAsync(destination).GetAwaiter().GetResult();
            // controller.DisposeAsync reaches the WPF window type, which this Linux runner cannot load.
            context.DisposeAsync().AsTask().GetAwaiter().GetResult();

            Assert.Equal((1, 1), (result.RecordingCount, result.Paths.Length));
            using var zip = ZipFile.OpenRead(Assert.Single(result.Paths));
            string Read(string name) { using var reader = new StreamReader(zip.GetEntry(name)!.Open()); return reader.ReadToEnd(); }
            var export = JsonNode.Parse(Read("beta-debug-export.json"))!;
            Assert.Equal(1, export["recordingCount"]!.GetValue<int>());
            Assert.Empty(export["incompleteItems"]!.AsArray());
            Assert.Contains("machine.json", JsonNode.Parse(Read("diagnostic-manifest.json"))!["includedFiles"]!.AsArray().Select(n => n!.GetValue<string>()));
            var clip = Assert.Single(JsonNode.Parse(Read("clip-manifest.json"))!["clips"]!.AsArray())!;
            Assert.Equal(Blocks * Block, clip["frames"]!.GetValue<long>());
            Assert.Equal("1.2.3", JsonNode.Parse(Read("beta-triage.json"))!["clientVersion"]!.GetValue<string>());
            foreach (var (name, sign) in new[] { ("original.wav", 1f), ("processed.wav", -1f) })
            {
                using var wave = new MemoryStream(); using (var s = zip.GetEntry("recordings/recording-0001/" + name)!.Open()) s.CopyTo(wave);
                byte[] bytes = wave.ToArray();
                // A 44-byte WAV header plus 8 bytes per frame: 44 + 76,800 * 8 = 614,444 bytes,
                // with the data size 614,400 stored at offset 40.
                Assert.Equal(44 + Blocks * Block * 8L, bytes.Length);
                Assert.Equal(Blocks * Block * 8, BitConverter.ToInt32(bytes, 40));
                foreach (long frame in new long[] { 0, 25_601, Blocks * Block - 1 })
                    Assert.Equal(sign * Sample(frame, 1), BitConverter.ToSingle(bytes, (int)(44 + frame * 8 + 4)));
            }
            var marks = Read("recordings/recording-0001/markers.jsonl").Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => JsonNode.Parse(l)!["streamFrame"]!.GetValue<long>());
            Assert.Equal(new long[] { 100 * Block, 200 * Block }, marks);
            var blocks = Read("recordings/recording-0001/blocks.jsonl").Split('\n', StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(Blocks, blocks.Length);
            // The last block's input start frame is 299 * 256 = 76,544.
            Assert.Equal(299UL * Block, JsonNode.Parse(blocks[^1])!["inputStartFrame"]!.GetValue<ulong>());
            Assert.Contains(zip.Entries, e => e.FullName.StartsWith("diagnostics/manual-") && e.FullName.EndsWith("/session.json"));
            string log = Read("logs/state-read-0.jsonl");
            // The copied log has lost both the password and the user name.
            Assert.DoesNotContain("hunter2", log); Assert.DoesNotContain("alice", log);
            // Every entry must be a top-level JSON file, a known recording file, a diagnostics
            // JSON or JSONL file, or a log file.
            Assert.All(zip.Entries, e => Assert.Matches(@"^(?:[a-z-]+\.json|recordings/recording-\d{4}/(?:recording\.json|markers\.jsonl|blocks\.jsonl|original\.wav|processed\.wav)|diagnostics/[a-z0-9_.-]+/[a-z0-9_./-]+\.jsonl?|logs/[a-z0-9_.-]+\.(?:jsonl|log|txt))$", e.FullName));
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void RecordingPastItsByteLimitStopsWithTheLimitError()
    {
        string root = Temp();
        try
        {
            // The third limit, 200,000 bytes, is the cap checked on the folder's total size below.
            var recorder = new BetaDebugRecorder(root, "1.2.3", new(1024, 28_800_000, 200_000));
            // Continuations run asynchronously so the notice handler does not run the test's
            // continuation on the recorder's thread.
            var notice = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            recorder.Notice += m => notice.TrySetResult(m);
            recorder.StartAsync().GetAwaiter().GetResult();
            // Each block adds 2048 bytes per stream, so 200 blocks would reach 819,200 bytes; the
            // loop stops as soon as the recorder ends.
            for (int b = 0; b < 200 && recorder.IsRecording; b++)
            {
                var (original, processed) = Audio((long)b * Block);
                recorder.Audio(original, processed, new BetaAudioMetadata((long)b * Block, Block, (ulong)b * Block, 1, 3, false));
                Thread.Sleep(1);
            }
            Assert.True(notice.Task.Wait(TimeSpan.FromSeconds(10)));
            Assert.Equal("录音已停止：达到本机录音容量上限；两路原录音保留。", notice.Task.Result);
            Assert.False(recorder.IsRecording);
            var sessionJson = JsonNode.Parse(File.ReadAllText(Path.Combine(Assert.Single(recorder.RecordingGroups), "session.json")))!;
            // The session record names the storage limit as the reason recording ended.
            Assert.Equal("StorageLimit", sessionJson["endedReason"]!.GetValue<string>());
            Assert.True(BetaDebugFiles.Files(recorder.DirectoryPath).Sum(p => new FileInfo(p).Length) <= 200_000);
            recorder.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public async Task DisposeWaitsForTheRunningSnapshot()
    {
        string root = Temp();
        try
        {
            var context = new BetaDebugContext(Path.Combine(root, "session"));
            var entered = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            var logs = new TaskCompletionSource<string[]>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The hook signals entry and then waits on logs, holding the snapshot open until the
            // test releases it.
            context.SnapshotLogs = _ => { entered.SetResult(); return logs.Task; };
            var snapshot = context.FlushAndSnapshotAsync("one");
            await entered.Task;
            // Disposal starts while the snapshot is blocked; once released, the snapshot must
            // still finish with its manifest, and only then is disposal awaited.
            var disposal = context.DisposeAsync().AsTask();
            logs.SetResult([]);
            Assert.Contains("diagnostic-manifest.json", (await snapshot).Files);
            await disposal;
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void FilesRefusesPathsOutsideTheRootAndLinks()
    {
        string root = Temp(), outside = Temp();
        try
        {
            // A relative path with forward slashes is joined under the root.
            Assert.Equal(Path.Combine(root, "a", "b.json"), BetaDebugFiles.Within(root, "a/b.json"));
            // A parent escape, the root itself, a folder outside it and "./" all throw
            // IOException.
            foreach (string bad in new[] { "../x.json", root, outside, "./" })
                Assert.Throws<IOException>(() => BetaDebugFiles.Within(root, bad));
            File.WriteAllText(Path.Combine(outside, "secret.txt"), "x");
            string link = Path.Combine(root, "linked");
            // A symbolic link inside the root points at a folder outside it.
            Directory.CreateSymbolicLink(link, outside);
            Assert.Throws<IOException>(() => BetaDebugFiles.EnsureNoLinks(Path.Combine(link, "secret.txt")));
            // Enumerating the root throws as soon as it meets the link.
            Assert.Throws<IOException>(() => BetaDebugFiles.Files(root).ToArray());
            // A path whose folders do not yet exist passes the link check.
            BetaDebugFiles.EnsureNoLinks(Path.Combine(root, "not-yet", "file.json"));
        }
        finally { Directory.Delete(root, true); Directory.Delete(outside, true); }
    }
}
