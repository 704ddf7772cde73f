/*
 * Keeps at most one audio route running, to the selected headphone, and only while that device is
 * listed as verified available. ObserveAsync and SelectAsync update those inputs and then call
 * ReconcileAsync. Under a one-slot semaphore, it pauses a route that no longer matches and resumes
 * the selected one. DisposeAsync takes the same gate, so it never interleaves with reconciliation.
 * Exceptions are recorded in Failure by type name.
 */
namespace Calmenex.Presentation;

/// <summary>Mutually excludes route start/stop across settings and status observation.</summary>
internal sealed class HeadphoneRouteRecovery(Func<string, Task> resume, Func<Task> pause, string? selected = null) : IAsyncDisposable {
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly Func<string, Task> resume = resume; private readonly Func<Task> pause = pause; private string? running;
    private string[] available = [];
    private bool disposed;
    public string? SelectedId {get; private set;} = selected;
    public string? Failure {get; private set;}
    public bool Ready => running is not null && running == SelectedId && available.Contains(running, StringComparer.Ordinal);
    public Task ObserveAsync(IEnumerable<HeadphoneChoice> devices, string? defaultPhysicalId = null) {
        // Replaces the list on each call and only keeps PhysicalVerified devices; this runs before
        // the gate, so a waiting reconcile sees the newest list.
        available = [.. devices.Where(x => x.PhysicalVerified).Select(x => x.Id)];
        // A default is adopted only when nothing is selected yet and that default is currently
        // available.
        if (SelectedId is null && defaultPhysicalId is not null && available.Contains(defaultPhysicalId, StringComparer.Ordinal))
            SelectedId = defaultPhysicalId;
        return ReconcileAsync();
    }
    public Task SelectAsync(string id) {
        if (string.IsNullOrWhiteSpace(id)) throw new ArgumentException("Device id required", nameof(id));
        SelectedId = id;
        return ReconcileAsync();
    }
    private async Task ReconcileAsync() {
        await gate.WaitAsync();
        try {
            if (disposed) return;
            // Pausing before resuming ensures two routes are never active at once.
            if (running is not null && (running != SelectedId || !available.Contains(running, StringComparer.Ordinal)))
                {running = null; await pause();}
            if (running is null && SelectedId is {} id && available.Contains(id, StringComparer.Ordinal)) {
                await resume(id);
                running = id;
                Failure = null;
                // Do not let a delayed/re-entrant start evict a newer selection.
                if (id != SelectedId || !available.Contains(id, StringComparer.Ordinal)) {running = null; await pause();}
            }
        } catch (Exception e) {
            // After any failure the route is treated as stopped; if pause itself throws here, the
            // exception escapes to the caller once the gate is released.
            running = null;
            Failure = e.GetType().Name;
            await pause();
        } finally {gate.Release();}
    }
    public async ValueTask DisposeAsync() {
        await gate.WaitAsync();
        try {
            // Repeat disposal does nothing, and later reconciles return early on this flag.
            if (disposed) return;
            disposed = true;
            if (running is not null) {running = null; await pause();}
        } finally {gate.Release();}
    }
}
