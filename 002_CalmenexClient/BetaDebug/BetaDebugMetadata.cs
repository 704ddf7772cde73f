/*
 * Yields the members the export adds: the client version, the capture time in UTC round-trip ("O")
 * format, and, when a storage folder is given, the free space of its drive plus the sound
 * preferences and routing stored there. Caller-supplied extra members come last. The method is an
 * iterator, so each enumeration reads the stores and the drive again.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Calmenex.Beta;
using Calmenex.Engine;
using Calmenex.Presentation;

namespace Calmenex.BetaDebug;

/// <summary>Client facts the export adds to beta-triage.json: version, saved sound and routing choices, free space for recordings.</summary>
internal sealed class BetaDebugMetadata(string version, string? storage = null, JsonObject? extra = null)
{
    internal IEnumerable<KeyValuePair<string, JsonNode?>> Capture()
    {
        yield return new("clientVersion", version);
        yield return new("capturedUtc", DateTime.UtcNow.ToString("O"));
        if (storage is not null)
        {
            long? free = null;
            // A failed free-space query is recorded through StateReadDiagnostics and written as
            // null rather than stopping the capture.
            try { free = new DriveInfo(Path.GetFullPath(storage)).AvailableFreeSpace; }
            catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException) { StateReadDiagnostics.Record("BetaDebugMetadata.free", ex); }
            yield return new("storage", new JsonObject
            {
                ["freeBytes"] = free,
                ["soundPreferences"] = JsonSerializer.SerializeToNode(new SoundPreferencesStore(storage).Load()),
                ["routing"] = JsonSerializer.SerializeToNode(new BetaRoutingStore(storage).Load())
            });
        }
        // Each value is deep-cloned because a JsonNode can have only one parent. The caller's
        // extra object stays intact, and Capture can be enumerated more than once.
        foreach (var pair in extra ?? []) yield return new(pair.Key, pair.Value?.DeepClone());
    }
}
