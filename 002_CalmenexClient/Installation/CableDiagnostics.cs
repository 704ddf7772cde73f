/*
 * Keeps a rotating JSON-lines log of cable setup steps and gathers it, with helper output, into
 * support snapshots. Each log set is up to four files, cable-setup-0 to cable-setup-3, rotated
 * once file 0 reaches 1 MiB. The constructor pulls an earlier set from a history directory into
 * the session directory. Write then appends each row to both directories, and Snapshot copies the
 * session rows plus trimmed or summarised helper files into a destination. One static lock
 * serialises rotation, appends and row copies across instances, and read and write failures are
 * recorded through StateReadDiagnostics rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Calmenex.Engine;

namespace Calmenex.Installation;

/// <summary>
/// Durable, size-bounded cable setup evidence. Session rows are copied into support
/// snapshots; the history copy carries earlier rows into a new session directory.
/// </summary>
internal sealed class CableDiagnostics
{
    /// <summary>
    /// Static so that every instance and Snapshot share one lock; without it a rotation in one
    /// writer could move a file while another appends to it or copies it.
    /// </summary>
    private static readonly object gate = new();
    /// <summary>
    /// Rotation threshold for file 0 and the read cap for helper files; 1_048_576 bytes is 1 MiB.
    /// </summary>
    private const int Limit = 1_048_576;
    private readonly string? history, session;

    internal CableDiagnostics(string? historyDirectory, string sessionDirectory)
    {
        history = historyDirectory; session = sessionDirectory;
        // Paths are compared as full paths, ignoring case. Each of the four files is copied in its
        // own try, so one failing file does not stop the rest.
        if (history is not null && !SameDirectory(history, session))
            lock (gate) for (int i = 0; i < 4; i++) try { CopyRows(Path.Combine(history, Name(i)), Path.Combine(session, Name(i))); } catch (Exception x) { StateReadDiagnostics.Record("CableDiagnostics.history", x); }
    }
    /// <summary>
    /// Normalises relative segments before comparing, so "logs\..\logs" and "LOGS" both match
    /// "logs".
    /// </summary>
    private static bool SameDirectory(string a, string b) => Path.GetFullPath(a).Equals(Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
    private static string Name(int i) => $"cable-setup-{i}.jsonl";

    /// <summary>
    /// Caps text at 2048 chars: a 3000-char reason keeps its first 2048, and null stays null.
    /// </summary>
    private static string? Clip(string? value) => value?.Length > 2048 ? value[..2048] : value;
    /// <summary>
    /// Builds one JSON row from whichever arguments are non-null and appends it to the session set,
    /// then to the history set when that is a different directory.
    /// </summary>
    internal void Write(string phase, CableOperation? operation, int attempt, string? boot,
        CableBootReading? reading, CableResult? result, string? reason, Exception? error)
    {
        try
        {
            // Anonymous-type property names become the JSON field names. An exception's HResult
            // wins over the reading's and is written as eight hex digits, so 5 becomes
            // "0x00000005". failureClass prefers the result's reason over the reason argument.
            string row = JsonSerializer.Serialize(new
            {
                schema = "calmenex.cable-setup.v1",
                utc = DateTime.UtcNow,
                monotonicTicks = System.Diagnostics.Stopwatch.GetTimestamp(),
                phase,
                operation = operation?.ToString(),
                attempt,
                bootId = boot,
                clock = reading?.UptimeMs is not null ? "GetTickCount64" : "unknown-or-fixture",
                kernelUptimeMs = reading?.UptimeMs,
                helperElapsedMs = reading?.ElapsedMs,
                exceptionType = error?.GetType().FullName ?? reading?.ExceptionType,
                hresult = error is not null ? $"0x{error.HResult:X8}" : reading?.HResult is { } h ? $"0x{h:X8}" : null,
                code = result?.Code,
                helperExitCode = result?.HelperExitCode,
                installerExitCode = result?.InstallerExitCode,
                helperStarted = result?.HelperStarted,
                failureClass = Clip(result?.Reason ?? reason)
            });
            // Both appends run inside one lock, so the session and history sets receive rows in
            // the same order.
            lock (gate) { Append(session, row); if (history is not null && !SameDirectory(history, session)) Append(history, row); }
        }
        catch (Exception x) { StateReadDiagnostics.Record("CableDiagnostics.serialize", x); }
    }

    /// <summary>
    /// Rotates before writing. Once file 0 is at least 1 MiB, files shift 2→3, then 1→2, then 0→1,
    /// with overwrite, which discards the old file 3, so the row starts a fresh file 0. Moving from
    /// the highest index down keeps each move from overwriting a file that has not yet shifted.
    /// </summary>
    private static void Append(string directory, string row)
    {
        try
        {
            // Checked before CreateDirectory so that no directory is created through a redirected
            // path.
            NoLinks(directory);
            Directory.CreateDirectory(directory);
            string file = Path.Combine(directory, Name(0)); NoLinks(file);
            if (File.Exists(file) && new FileInfo(file).Length >= Limit)
                for (int i = 3; i >= 1; i--)
                {
                    string old = Path.Combine(directory, Name(i - 1)), next = Path.Combine(directory, Name(i));
                    NoLinks(old); NoLinks(next);
                    if (File.Exists(old)) File.Move(old, next, overwrite: true);
                }
            // Append mode creates file 0 if it is missing, and ReadWrite sharing lets other
            // readers keep the file open meanwhile.
            using var stream = new FileStream(file, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            // UTF8Encoding(false) emits no byte-order mark.
            using var writer = new StreamWriter(stream, new System.Text.UTF8Encoding(false));
            writer.WriteLine(row);
        }
        catch (Exception x) { StateReadDiagnostics.Record("CableDiagnostics.append", x); }
    }
    /// <summary>
    /// Walks from the full path up to its root and throws if any existing component is a reparse
    /// point, such as a symbolic link or junction. Components that do not exist yet are skipped.
    /// </summary>
    private static void NoLinks(string path)
    {
        for (string? p = Path.GetFullPath(path); p is not null; p = Path.GetDirectoryName(p))
            if ((File.Exists(p) || Directory.Exists(p)) && (File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Cable diagnostic path redirected");
    }
    internal static string HelperLogs => CableHelper.RecoveryDirectory;
    /// <summary>
    /// Returns the relative names written into destination: session rows first, then c15/ helper
    /// files. Missing or failing files are simply left out of the list.
    /// </summary>
    internal static string[] Snapshot(string sessionDirectory, string destination, string? helperDirectory)
    {
        var copied = new List<string>();
        lock (gate)
            for (int i = 0; i < 4; i++)
            {
                string name = Name(i);
                try { if (CopyRows(Path.Combine(sessionDirectory, name), Path.Combine(destination, name))) copied.Add(name); }
                catch (Exception x) { StateReadDiagnostics.Record("CableDiagnostics.snapshot", x); }
            }
        if (helperDirectory is null) return copied.ToArray();
        // Only driver-result.json ends in ".json", so only it is reduced to code, reason, action
        // and utc. The .log and .jsonl files are cut back to their last newline and skipped if
        // they have none.
        foreach (string name in new[] { "driver-result.json", "driver.log", "pnputil.log", "c15-identity-repair.jsonl", "c15-identity-repair.jsonl.1" })
            try
            {
                string source = Path.Combine(helperDirectory, name);
                if (!File.Exists(source)) continue;
                NoLinks(source);
                string target = Path.Combine(destination, "c15", name);
                NoLinks(target);
                using var stream = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                // Reads at most 1 MiB from the start, so a longer file loses its tail. For
                // driver-result.json that cut can make parsing fail, which is recorded and the
                // file skipped.
                byte[] bytes = new byte[(int)Math.Min(stream.Length, Limit)];
                stream.ReadExactly(bytes);
                if (name.EndsWith(".json", StringComparison.Ordinal))
                {
                    using var document = JsonDocument.Parse(bytes); var root = document.RootElement;
                    bytes = JsonSerializer.SerializeToUtf8Bytes(new { code = Number(root, "code"), reason = Text(root, "reason"), action = Text(root, "action"), utc = Text(root, "utc") });
                }
                else { int last = Array.LastIndexOf(bytes, (byte)10); if (last < 0) continue; bytes = bytes[..(last + 1)].ToArray(); }
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.WriteAllBytes(target, bytes);
                copied.Add("c15/" + name);
            }
            catch (Exception x) { StateReadDiagnostics.Record("CableDiagnostics.helper-log", x); }
        try
        {
            string source = Path.Combine(helperDirectory, "driver-state.json");
            if (File.Exists(source))
            {
                NoLinks(source);
                using var stream = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                // Unlike the helper files above, an oversize state file is rejected whole rather
                // than cut, since a truncated document would not parse.
                if (stream.Length > Limit) throw new InvalidDataException("Cable history size");
                using var state = JsonDocument.Parse(stream);
                var root = state.RootElement;
                var history = new List<object?>();
                // Keeps only the last 128 History entries, each reduced to five fields. A missing
                // or non-array History yields an empty list.
                if (root.TryGetProperty("History", out var items) && items.ValueKind == JsonValueKind.Array)
                    foreach (var item in items.EnumerateArray().TakeLast(128))
                        history.Add(new {
                            kind = Text(item, "kind"),
                            action = Text(item, "action"),
                            code = Number(item, "code"),
                            reason = Text(item, "reason"),
                            utc = Text(item, "utc")
                        });
                string target = Path.Combine(destination, "c15", "driver-state-summary.json");
                NoLinks(target); Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.WriteAllBytes(target, JsonSerializer.SerializeToUtf8Bytes(new { phase = Text(root, "Phase"), installBootUtc = Text(root, "InstallBootUtc"), history }));
                copied.Add("c15/driver-state-summary.json");
            }
        }
        catch (Exception x) { StateReadDiagnostics.Record("CableDiagnostics.helper-history", x); }
        return copied.ToArray();
    }
    /// <summary>
    /// Null when the property is absent or not a JSON string; strings are clipped to 2048 chars.
    /// </summary>
    private static string? Text(JsonElement value, string name) => value.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? Clip(p.GetString()) : null;
    /// <summary>
    /// Null unless the property is a number that fits in an Int32, so 3.5 or 2^40 become null.
    /// </summary>
    private static int? Number(JsonElement value, string name) => value.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out int v) ? v : null;
    /// <summary>
    /// Copies only complete rows, reading at most Limit plus 4096 bytes from the start of source
    /// and dropping any partial last line. Returns false, writing nothing, when source is missing
    /// or holds no newline.
    /// </summary>
    private static bool CopyRows(string source, string destination)
    {
        if (!File.Exists(source)) return false;
        NoLinks(source); NoLinks(destination);
        using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        byte[] bytes = new byte[(int)Math.Min(input.Length, Limit + 4096)]; input.ReadExactly(bytes);
        int last = Array.LastIndexOf(bytes, (byte)'\n'); if (last < 0) return false;
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        File.WriteAllBytes(destination, bytes[..(last + 1)]);
        return true;
    }
}
