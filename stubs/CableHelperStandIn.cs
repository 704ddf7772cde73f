// Stands in for the C15 cable helper (Calmenex.C15.Driver.exe / Calmenex.C15.Repair.exe, started elevated by
// CableHelper), which cannot run here. It takes the command line CableHelper would build, plays the helper's next
// exit code and writes its driver-result.json the way the helper does; the result is then read by CableHelper's own
// reader. 1223 is the declined UAC prompt: the helper never starts. A test sets the exit codes and the boot stamp
// (changed to play a restart). The name status (the repair helper's --name-status output) follows the operations it
// has played: no cable of ours until an install completes (BRANDED, owned); restore-names leaves BRANDED; retain or
// remove leaves none owned.
using System.Text.Json;
using Calmenex.Installation;

namespace Calmenex.Stubs;

internal sealed class CableHelperStandIn(string directory, params int[] exits) : ICableHelper
{
    readonly Queue<int> exits = new(exits);
    internal List<string> CommandLines { get; } = [];
    internal string Boot { get; set; } = "2026-01-01T08:00:00.0000000+00:00";
    (string Status, bool Owned) names = ("NO_OWNERSHIP", false);

    public Task<CableResult> RunAsync(CableOperation operation, bool allowAlongsideHifi, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var start = CableHelper.DriverStart(Path.Combine(directory, "Calmenex.C15.Driver.exe"), operation, allowAlongsideHifi);
        CommandLines.Add(string.Join(' ', start.ArgumentList));
        var exit = exits.Dequeue();
        if (exit == 1223) return Task.FromResult(new CableResult(11, "C15_UAC_CANCELLED", null, null, false));
        var result = Path.Combine(directory, "driver-result.json");
        File.WriteAllText(result, JsonSerializer.Serialize(new { code = exit, reason = "C15_" + operation.ToString().ToUpperInvariant() + "_" + exit, utc = DateTime.UtcNow }));
        if (exit == 0) names = operation switch { CableOperation.Install => ("BRANDED", true), CableOperation.RestoreNames => ("BRANDED", names.Owned), _ => ("NO_OWNERSHIP", false) };
        return Task.FromResult(CableHelper.ReadResult(exit, result, null, true) with { HelperExitCode = exit });
    }

    public Task<CableNames> ReadNamesAsync(CancellationToken ct)
        => Task.FromResult(CableNames.Parse(JsonSerializer.Serialize(new { schema = "calmenex.c15.names.v1", status = names.Status, owned = names.Owned, canRepair = false })));

    public Task<string> ReadBootAsync(CancellationToken ct) => Task.FromResult(Boot);
}
