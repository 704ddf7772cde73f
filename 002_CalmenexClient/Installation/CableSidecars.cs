/*
 * Defines the result records written into cable diagnostics and parses the helper's name-status
 * JSON into a CableNames value, whose flags gate repair, restore and removal.
 */
using System.IO;
using System.Text.Json;

namespace Calmenex.Installation;

internal sealed record CableResult(int Code, string? Reason, int? HelperExitCode = null, int? InstallerExitCode = null, bool HelperStarted = true);
internal sealed record CableBootReading(string Stamp, ulong? UptimeMs, double ElapsedMs, string? ExceptionType = null, int? HResult = null);
internal sealed record CableNames(string Status, bool Owned, bool CanRepair, bool CanRestore = false)
{
    public static CableNames Unknown => new("UNKNOWN", false, false);
    public bool CanRemove => Owned && Status is "BRANDED" or "NEEDS_REPAIR" or "USER_NAME_CHANGED";
    public static CableNames Parse(string json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        // A wrong schema throws, while an unrecognised status below yields Unknown instead.
        // Missing or wrongly typed properties throw from GetProperty or the getters.
        if (root.GetProperty("schema").GetString() != "calmenex.c15.names.v1") throw new InvalidDataException("Name status schema");
        string status = root.GetProperty("status").GetString() ?? "UNKNOWN";
        if (status is not ("NO_OWNERSHIP" or "NEEDS_REPAIR" or "REUSED_PRESERVED" or "BRANDED" or "UNKNOWN" or "REBOOT_OR_ENDPOINTS_PENDING" or "USER_NAME_CHANGED" or "OWNERSHIP_OR_READ_UNKNOWN")) return Unknown;
        bool owned = root.GetProperty("owned").GetBoolean(), canRepair = root.GetProperty("canRepair").GetBoolean();
        // Ownership is forced off for these statuses whatever the JSON says.
        if (status is ("UNKNOWN" or "OWNERSHIP_OR_READ_UNKNOWN" or "NO_OWNERSHIP" or "REUSED_PRESERVED")) owned = false;
        // CanRepair needs both NEEDS_REPAIR and canRepair true. CanRestore needs canRestore to be
        // literally true; an absent property counts as false.
        return new(status, owned, status == "NEEDS_REPAIR" && canRepair,
            root.TryGetProperty("canRestore", out var restore) && restore.ValueKind == JsonValueKind.True);
    }
}
