using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Calmenex.BetaDebug;

/// <summary>Path, link and redaction rules shared by the recorder, the snapshot and the export.</summary>
internal static class BetaDebugFiles
{
    const string Hidden = "[已隐去]";
    static readonly Regex SensitiveKey = new(@"(?i)(?:password|passwd|secret|token|credential|cookie|invitation|e-?mail|api.?key|private.?key|licen[cs]e.?key)");
    static readonly Regex Email = new(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}");
    static readonly Regex Bearer = new(@"(?i)\b(bearer|basic)\s+[A-Za-z0-9._~+/=-]{8,}");
    static readonly Regex UserPath = new(@"(?i)([\\/](?:users|home|documents and settings)[\\/])[^\\/\r\n""'<>|:;]+");
    static readonly Regex Control = new(@"[\u0000-\u0008\u000B\u000C\u000E-\u001F\u007F]");

    /// <summary>Refuses a path when it or any existing folder above it is a symbolic link or junction.</summary>
    internal static void EnsureNoLinks(string path)
    {
        // Walks from the full path up to the volume root, where GetDirectoryName returns null.
        // Levels that do not exist yet have no link target and pass.
        for (string? p = Path.GetFullPath(path); !string.IsNullOrEmpty(p); p = Path.GetDirectoryName(p))
            if (new FileInfo(p).LinkTarget is not null) throw new IOException("路径含符号链接或联接点，已拒绝：" + Text(p));
    }

    /// <summary>Full path of <paramref name="path"/> (relative to <paramref name="root"/>) when it lies strictly inside root.</summary>
    internal static string Within(string root, string path)
    {
        string top = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)), full = Path.GetFullPath(Path.Combine(top, path));
        // A separator must follow the root, so a sibling such as "C:\data2" does not pass for
        // "C:\data". The root itself is refused, and ".." that climbs out fails the prefix test.
        if (!full.StartsWith(top + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || full.Length == top.Length + 1) throw new IOException("路径超出允许的目录，已拒绝：" + Text(path));
        return full;
    }

    /// <summary>All files below a folder; a linked entry anywhere below stops the walk.</summary>
    internal static IEnumerable<string> Files(string root)
    {
        // AttributesToSkip = 0 includes the hidden and system entries that the default options
        // skip. Results are lazy, so a link can throw after earlier files were already yielded.
        foreach (string entry in Directory.EnumerateFileSystemEntries(root, "*", new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = 0 }))
        {
            if (new FileInfo(entry).LinkTarget is not null) throw new IOException("目录含符号链接或联接点，已拒绝：" + Text(entry));
            if (File.Exists(entry)) yield return entry;
        }
    }

    /// <summary>Text safe to show or share: no user folder names, mail addresses, bearer secrets or control characters.</summary>
    internal static string Text(string value)
    {
        // Control characters go first so none can split a later match. "$1" keeps the folder
        // prefix and the scheme word.
        string text = Control.Replace(value, "");
        text = UserPath.Replace(text, "$1<user>");
        text = Email.Replace(text, Hidden);
        return Bearer.Replace(text, "$1 " + Hidden);
    }

    /// <summary>Copy of a JSON tree with sensitive members hidden and every string passed through <see cref="Text"/>.</summary>
    internal static JsonNode? Redact(JsonNode? node) => node switch
    {
        JsonObject o => new JsonObject(o.Select(p => KeyValuePair.Create(p.Key, SensitiveKey.IsMatch(p.Key) && p.Value is not null ? JsonValue.Create(Hidden) : Redact(p.Value)))),
        JsonArray a => new JsonArray(a.Select(Redact).ToArray()),
        JsonValue v when v.GetValueKind() == JsonValueKind.String => JsonValue.Create(Text(v.GetValue<string>())),
        _ => node?.DeepClone()
    };
}
