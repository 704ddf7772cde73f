/*
 * Decides whether an audio session identifier belongs to a given program. MatchesSession expects
 * the form endpoint, "|", path, "%b", braced GUID. It cuts out the middle path and compares it
 * case-insensitively with the program path. If that fails, it compares against the device-path
 * form built from NativePrefix, which resolves a drive letter through QueryDosDeviceW.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Calmenex.Presentation;

/// <summary>Matches audio session identifiers against a program path.</summary>
internal static class GameSessionIdentity {
    /// <summary>
    /// Reused per thread, so concurrent callers on different threads never share one buffer.
    /// </summary>
    [ThreadStatic] private static StringBuilder? pathBuffer;
    internal static string? NativePrefix(string programPath) {
        if (!Path.IsPathFullyQualified(programPath) || programPath.Length < 3 || programPath[1] != ':') return null;
        var buffer = pathBuffer ??= new StringBuilder(32768);
        buffer.Clear();
        if (QueryDosDeviceW(programPath[..2], buffer, (uint)buffer.Capacity) == 0) return null;
        // QueryDosDeviceW fills the buffer with null-separated names; only the first mapping is
        // used.
        string device = buffer.ToString().Split('\0')[0];
        return device.StartsWith("\\Device\\", StringComparison.OrdinalIgnoreCase) ? device : null;
    }
    internal static bool MatchesSession(string programPath, string endpointId, string? identifier, string? nativePrefix) {
        if (!Path.IsPathFullyQualified(programPath) || identifier is null) return false;
        string prefix = endpointId + "|";
        if (!identifier.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return false;
        int separator = identifier.LastIndexOf("%b", StringComparison.Ordinal);
        // Searching for the last "%b" lets the path itself contain "%b"; a result below
        // prefix.Length means the marker is missing, and the remaining text must parse as a braced
        // GUID.
        if (separator < prefix.Length || !Guid.TryParseExact(identifier[(separator + 2)..], "B", out _)) return false;
        string actual = identifier[prefix.Length..separator];
        if (Matches(programPath, actual)) return true;
        // Fallback for device-form paths: "C:\Games\g.exe" becomes the prefix without a trailing
        // backslash plus "\Games\g.exe".
        return nativePrefix is not null && programPath.Length > 2 && programPath[1] == ':'
            && string.Equals(actual, nativePrefix.TrimEnd('\\') + Path.GetFullPath(programPath)[2..], StringComparison.OrdinalIgnoreCase);
    }
    internal static bool Matches(string expected, string? actual) {
        if (!Path.IsPathFullyQualified(expected) || actual is null || !Path.IsPathFullyQualified(actual)) return false;
        // GetFullPath normalizes relative segments before comparing; a path it rejects counts as
        // no match.
        try {return string.Equals(Path.GetFullPath(expected), Path.GetFullPath(actual), StringComparison.OrdinalIgnoreCase);}
        catch (ArgumentException) {return false;}
    }
    [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint QueryDosDeviceW(string device, StringBuilder target, uint size);
}
