/*
 * Writes timestamped audio events to a rotating log from one background task. Event queues rows
 * without blocking, and the writer appends each row to audio-0.log. When the next row would push
 * the file past maxBytes, the writer shifts the files up to audio-3.log. SnapshotAsync queues a
 * marker row, so the copy runs only after every earlier row is written. Dispose closes the queue
 * and waits for the writer to drain it. If the writer fails, pending snapshot requests are
 * faulted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Calmenex;

internal sealed class AudioLog : IDisposable
{
    public static string Folder => Engine.ClientSession.Current.Logs;
    /// <summary>
    /// The default full mode waits, so TryWrite in Event returns false when 256 rows are pending
    /// and the row is counted as dropped. SnapshotAsync waits for space instead.
    /// </summary>
    private readonly Channel<Row> queue = Channel.CreateBounded<Row>(256);
    private readonly Task writer;
    private readonly string folder;
    private readonly int maxBytes;
    private long dropped;

    public long Dropped => Interlocked.Read(ref dropped);
    public AudioLog(string? folder = null, int maxBytes = 1024 * 1024)
    {
        this.folder = folder ?? Folder;
        this.maxBytes = maxBytes;
        writer = Task.Run(Write);
    }

    public void Event(string name, string detail)
    {
        // Line breaks become spaces so each event stays on one log line. Rows offered after the
        // queue is completed also fail TryWrite and are counted.
        if (!queue.Writer.TryWrite(new Row($"{DateTime.UtcNow:O} {name} {detail.Replace('\r', ' ').Replace('\n', ' ')}")))
            Interlocked.Increment(ref dropped);
    }

    public async Task<string[]> SnapshotAsync(string destination)
    {
        // Continuations run asynchronously so the caller's code never runs inside the writer loop.
        var completion = new TaskCompletionSource<string[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        await queue.Writer.WriteAsync(new("", destination, completion)).ConfigureAwait(false);
        return await completion.Task.ConfigureAwait(false);
    }

    private async Task Write()
    {
        StreamWriter? stream = null; long bytes = 0;
        try
        {
            Directory.CreateDirectory(folder);
            await foreach (var row in queue.Reader.ReadAllAsync())
            {
                if (row.Completion is not null)
                {
                    try
                    {
                        // Flushing first makes the copies include every row queued before the
                        // snapshot.
                        if (stream is not null) await stream.FlushAsync().ConfigureAwait(false);
                        Directory.CreateDirectory(row.Snapshot!);
                        var copied = new List<string>();
                        for (var i = 0; i < 4; i++)
                        {
                            var name = $"audio-{i}.log";
                            var source = Path.Combine(folder, name);
                            if (!File.Exists(source)) continue;
                            using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                            // CreateNew throws if the file already exists in the destination; that
                            // faults only this snapshot, and the writer continues.
                            using var output = new FileStream(Path.Combine(row.Snapshot!, name), FileMode.CreateNew);
                            await input.CopyToAsync(output).ConfigureAwait(false);
                            copied.Add(name);
                        }
                        row.Completion.TrySetResult(copied.ToArray());
                    }
                    catch (Exception ex) { row.Completion.TrySetException(ex); }
                    continue;
                }
                // Text is cut to 2048 characters. Size adds 2 bytes for the line ending, so a
                // 100-character ASCII row counts as 102.
                var text = row.Text.Length > 2048 ? row.Text[..2048] : row.Text;
                var size = Encoding.UTF8.GetByteCount(text) + 2;
                // With no open stream, which happens only before the first row, the count resumes
                // from the existing file so the limit holds across runs.
                if (stream is null)
                    bytes = File.Exists(Path.Combine(folder, "audio-0.log"))
                        ? new FileInfo(Path.Combine(folder, "audio-0.log")).Length : 0;
                // With maxBytes 1048576, bytes 1048500 and size 102, the total 1048602 exceeds the
                // limit and triggers rotation.
                if (bytes + size > maxBytes)
                {
                    stream?.Dispose(); stream = null;
                    // Files shift from the top down (2→3, 1→2, 0→1), overwriting audio-3.log, so
                    // at most four files are kept.
                    for (var i = 3; i >= 1; i--)
                    {
                        var source = Path.Combine(folder, $"audio-{i - 1}.log");
                        if (File.Exists(source))
                            File.Move(source, Path.Combine(folder, $"audio-{i}.log"), true);
                    }
                    bytes = 0;
                    // Recreates audio-0.log empty, matching the reset byte count.
                    using (new FileStream(Path.Combine(folder, "audio-0.log"), FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                    {
                    }
                }
                stream ??= new(new FileStream(Path.Combine(folder, "audio-0.log"), FileMode.Append, FileAccess.Write, FileShare.ReadWrite));
                await stream.WriteLineAsync(text).ConfigureAwait(false);
                // Each row is flushed so the byte count and later snapshot copies match the file
                // on disk.
                await stream.FlushAsync().ConfigureAwait(false); bytes += size;
            }
        }
        catch (Exception) { Interlocked.Increment(ref dropped); }
        finally
        {
            try { stream?.Dispose(); } catch { }
            // Remaining rows are drained: text rows are discarded, and snapshot requests fail with
            // IOException.
            queue.Writer.TryComplete();
            while (queue.Reader.TryRead(out var row))
                row.Completion?.TrySetException(new IOException("Audio log writer stopped"));
        }
    }
    public void Dispose()
    { queue.Writer.TryComplete(); writer.GetAwaiter().GetResult(); }
    /// <summary>
    /// A row carrying a Completion is a snapshot request to the Snapshot folder; otherwise it is
    /// log text.
    /// </summary>
    private readonly record struct Row(string Text, string? Snapshot = null, TaskCompletionSource<string[]>? Completion = null);
}
