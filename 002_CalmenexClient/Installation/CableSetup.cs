/*
 * Runs a helper that installs, removes or restores names for a cable device, and publishes
 * progress as an immutable view that callers poll. A one-slot semaphore lets only one operation
 * run at a time, whether it starts inline through RunAsync, in the background through BeginAsync,
 * or after a reboot through ResumeAsync. ExecuteAsync reads a boot marker and saves a Running
 * progress record. It then runs the helper, maps the helper's code to a stage, saves that stage
 * and invokes the caller's recheck callback. Rechecked reconciles the view with a later device
 * inventory result. Each operation gets at most two attempts, and progress survives client
 * restarts through the store.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Calmenex.Installation;

internal sealed class CableSetup {
    private readonly ICableHelper helper;
    private readonly ICableProgressStore store;
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly CableDiagnostics diagnostics;
    internal Task? Pending { get; private set; }

    /// <summary>
    /// The view's Attempts count includes the run in progress, so the limit is reached after the
    /// second run starts.
    /// </summary>
    internal bool RetryLimitReached => View.Attempts >= 2;

    /// <summary>
    /// A saved record with zero attempts but a non-Idle stage counts as one attempt, so (0, Failed)
    /// becomes 1 and leaves one retry.
    /// </summary>
    private static int Attempts(CableProgress p) =>
        p.Attempts == 0 && p.Stage != CableStage.Idle ? 1 : p.Attempts;

    internal CableSetup(ICableHelper helper, ICableProgressStore store, string? directory = null) {
        this.helper = helper; this.store = store;
        var history = (store as CableProgressStore)?.StorageDirectory;
        // When the store is a CableProgressStore, diagnostics get its directory. The output
        // directory defaults to that same directory.
        diagnostics = new(history, directory ?? history!);
        // After this long, the view's Reason shows that the client is waiting for the helper, but
        // the helper is not cancelled.
        waitHint = TimeSpan.FromSeconds(30);
        // A saved Running stage means the client stopped while the helper ran: its result is unknown.
        var p = store.Load();
        // Names start as Unknown and both name actions start disabled, whatever was saved, until
        // ReadNamesAsync runs.
        view = p is null ? new(CableStage.Idle, null, null, null, CableNames.Unknown, false, false)
            : new(p.Stage == CableStage.Running ? CableStage.Interrupted : p.Stage, p.Operation, p.ExitCode, p.Reason, CableNames.Unknown, false, false, Attempts(p));
    }

    private readonly TimeSpan waitHint;
    /// <summary>
    /// True only while the recheck after a 3010 Install exit runs. Rechecked then ignores any
    /// result that is not present and usable, and marks a reboot as suggested.
    /// </summary>
    private bool checkingRebootExit;
    private CableSetupView view;
    /// <summary>
    /// Readers get the current record reference without locking. Writers build a with-copy of the
    /// view under lock(this), so two such updates do not drop each other's fields.
    /// </summary>
    public CableSetupView View => Volatile.Read(ref view);
    private void Set(CableSetupView next) => Volatile.Write(ref view, next);

    private void Log(string phase, string? boot = null, CableBootReading? reading = null,
        CableResult? result = null, string? reason = null, Exception? error = null) =>
        diagnostics.Write(phase, View.Operation, View.Attempts, boot, reading, result, reason, error);

    /// <summary>
    /// Returns the helper's boot marker, or null if the read throws. The log uses CableHelper's
    /// detailed reading when it exists, otherwise a reading built here from the elapsed
    /// milliseconds.
    /// </summary>
    private async Task<string> BootAsync(CancellationToken ct) {
        var start = Stopwatch.GetTimestamp();
        try { var b = await helper.ReadBootAsync(ct).ConfigureAwait(false);
            Log("boot.read", b, (helper as CableHelper)?.LastBootRead ?? new CableBootReading(b, null, Stopwatch.GetElapsedTime(start).TotalMilliseconds, null, null)); return b; }
        catch (Exception e) { Log("boot.read", null,
                new CableBootReading(null, null, Stopwatch.GetElapsedTime(start).TotalMilliseconds,
                    e.GetType().FullName, e.HResult), null, null, e); return null; }
    }

    /// <summary>
    /// A failed read counts as Unknown names. An action is enabled only when the helper allows it
    /// and no operation is Running or waiting for a reboot.
    /// </summary>
    public async Task ReadNamesAsync(CancellationToken ct = default) {
        CableNames n; try { n = await helper.ReadNamesAsync(ct).ConfigureAwait(false); }
        catch (Exception e) { Log("names.read", null, null, null, null, e); n = CableNames.Unknown; }
        lock (this) { var st = View.Stage; var active = st is CableStage.Running or CableStage.RebootRequired;
            Set(View with { Names = n, CanRestoreNames = n.CanRepair && !active, CanRemove = n.CanRemove && !active }); }
    }

    private void ValidateAction(CableOperation op) {
        // Only RestoreNames and Remove are checked against the view; every other operation passes.
        if ((op == CableOperation.RestoreNames && !View.CanRestoreNames) || (op == CableOperation.Remove && !View.CanRemove))
            throw new InvalidOperationException("Cable action unavailable");
    }

    public async Task RunAsync(CableOperation op, Func<Task> recheck,
        bool alongside = false, CancellationToken ct = default, bool restartCycle = false) {
        // A zero timeout makes a second caller fail at once instead of queueing behind the running
        // operation.
        if (!await gate.WaitAsync(0, ct).ConfigureAwait(false)) throw new InvalidOperationException("Cable operation already running");
        try { ValidateAction(op); await ExecuteAsync(op, recheck, alongside, ct, restartCycle).ConfigureAwait(false); }
        finally { gate.Release(); }
    }

    /// <summary>Starts a background operation after validation and publishes Running before the UI polls again.</summary>
    public Task BeginAsync(CableOperation op, Func<Task> recheck,
        bool alongside = false, CancellationToken ct = default, bool restartCycle = false) {
        ct.ThrowIfCancellationRequested();
        // The gate is taken before returning, so a concurrent call fails right away. It is
        // released here if validation throws, otherwise by the background task when ExecuteAsync
        // ends.
        if (!gate.Wait(0)) throw new InvalidOperationException("Cable operation already running");
        try { ValidateAction(op); }
        catch { gate.Release(); throw; }
        // Running is published before returning, so a poll made right away cannot see the old
        // stage.
        lock (this) Set(View with { Stage = CableStage.Running, CanRestoreNames = false, CanRemove = false });
        Pending = Task.Run(async () => { try {
            // The background run ignores the caller's token, which is checked only before the run
            // starts.
            await ExecuteAsync(op, recheck, alongside, CancellationToken.None, restartCycle).ConfigureAwait(false); }
            finally { gate.Release(); } });
        return Task.CompletedTask;
    }

    private async Task ExecuteAsync(CableOperation op, Func<Task> recheck,
        bool alongside, CancellationToken ct, bool restartCycle = false) {
        // Attempts carry over only when the same operation repeats without restartCycle. For
        // example, an Install after a failed Install gives attempts 1, so this run is attempt 2.
        int attempts = View.Operation == op && !restartCycle ? View.Attempts : 0;
        // When the budget is spent, the helper is not run and any existing Reason is kept.
        if (attempts >= 2) { lock (this) Set(View with { Stage = CableStage.Failed, Reason = View.Reason ?? "C15_RETRY_LIMIT" }); Log("attempt.limit"); return; }
        lock (this) Set(View with { Stage = CableStage.Running, Operation = op, Attempts = attempts + 1, ExitCode = null, Reason = null, RebootSuggested = false, CanRestoreNames = false, CanRemove = false });
        CableProgress? progress = null;
        try {
            var boot = await BootAsync(ct).ConfigureAwait(false);
            // The record is saved before the helper starts, together with the boot marker. A
            // client restart can then map Running to Interrupted, and a resume can tell whether
            // the machine rebooted.
            progress = new CableProgress(
                    1,
                    op, CableStage.Running, boot, alongside, attempts + 1, null, null);
            store.Save(progress);
            Log("helper.start", boot);
            var runTask = helper.RunAsync(op, alongside, ct);
            // The timed race only updates the Reason; the helper keeps running and is still
            // awaited below.
            var any = await Task.WhenAny(runTask, Task.Delay(waitHint)).ConfigureAwait(false);
            if (!ReferenceEquals(any, runTask)) { lock (this) Set(View with { Reason = "C15_WAITING_HELPER" }); }
            var r = await runTask.ConfigureAwait(false);
            Log("helper.result", boot, null, r);
            // Code 3010 means a reboot is required only on the first attempt; on the second
            // attempt it means Failed.
            var stage = r.Code switch { 0 => CableStage.Completed, 3010 => attempts == 0 ? CableStage.RebootRequired : CableStage.Failed,
                20 => CableStage.Conflict, 11 => CableStage.Cancelled, _ => CableStage.Failed };
            // On the second attempt, any result other than Completed becomes Failed.
            if (attempts == 1 && stage != CableStage.Completed) stage = CableStage.Failed;   // second attempt honours 2-attempt cap
            // The helper's own exit code is preferred. Otherwise the result code is used only if
            // the helper started, else null.
            var code = r.HelperExitCode ?? (r.HelperStarted ? r.Code : null);
            store.Save(progress with { Stage = stage, ExitCode = code, Reason = r.Reason });
            lock (this) Set(View with { Stage = stage, ExitCode = code, Reason = r.Reason });
            // A 3010 Install is rechecked even though its stage is not Completed. A positive,
            // usable result in Rechecked can then promote it to Completed.
            if (r.Code == 3010 && op == CableOperation.Install) {
                checkingRebootExit = true;
                try {
                    await recheck().ConfigureAwait(false);
                    Log("helper.3010-recheck", null, null, null,
                        View.Stage == CableStage.Completed
                            ? "endpoint-usable; reboot-suggested"
                            : "endpoint-not-proven-usable; reboot/retry state retained");
                } finally { checkingRebootExit = false; }
            }
            else if (stage == CableStage.Completed) await recheck().ConfigureAwait(false);
            // The stage is read again because the recheck may have changed it. A Completed stage
            // clears saved progress and refreshes the names.
            if (View.Stage == CableStage.Completed) { store.Clear(); await ReadNamesAsync(ct).ConfigureAwait(false); };
        }
        catch (Exception ex) {
            Calmenex.Engine.StateReadDiagnostics.Record("CableSetup.Execute", ex);
            Log("helper.failure", null, null, null, null, ex);
            // The reason is built from the exception type, for example
            // C15_CLIENT_TaskCanceledException.
            var reason = "C15_CLIENT_" + ex.GetType().Name;
            lock (this) Set(View with { Stage = CableStage.Failed, Reason = reason });
            // Progress is saved only if the record was already built. A failed save is logged, not
            // rethrown.
            if (progress != null) { try { store.Save(progress with { Stage = CableStage.Failed, Reason = reason }); }
                catch (Exception se) { Log("progress.save", null, null, null, null, se); } }
        }
    }

    /// <summary>
    /// Two markers match when they are identical strings or timestamps at most 2 seconds apart.
    /// They match at 2 seconds but not at 3. A null marker never matches.
    /// </summary>
    internal static bool SameBoot(string before, string now) {
        if (before is null || now is null) return false;
        if (before == now) return true;
        var a = DateTimeOffset.TryParse(before, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var d1);
        var b = DateTimeOffset.TryParse(now, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var d2);
        return a && b && Math.Abs((d1 - d2).TotalSeconds) <= 2;
    }

    /// <summary>
    /// Continues only when both the view and the stored record say RebootRequired. If the gate is
    /// busy, it returns quietly.
    /// </summary>
    public async Task ResumeAsync(Func<Task> recheck, CancellationToken ct = default) {
        if (View.Stage != CableStage.RebootRequired) return;
        var pending = store.Load();
        if (pending?.Stage != CableStage.RebootRequired) return;
        if (!await gate.WaitAsync(0, ct).ConfigureAwait(false)) return;
        try { var boot = await BootAsync(ct).ConfigureAwait(false);
            // Same OR restarted boot. Read failure (boot==null) NEVER counts as "still the same boot".
            if (SameBoot(pending.Boot, boot)) { Log("resume.same-boot", boot, null, null, "restart-still-required"); return; }
            Log("resume.begin", boot, null, null, boot is null || pending.Boot is null ? "boot-unknown-treated-as-restarted" : "boot-changed");
            // restartCycle is false, so the attempt count continues. A first attempt that returned
            // 3010 makes this attempt 2, where any other result than Completed becomes Failed.
            await ExecuteAsync(pending.Operation, recheck, pending.AllowAlongsideHifi, ct).ConfigureAwait(false);
            Log("resume.result", boot, null, null, View.Stage + ":" + View.ExitCode + ":" + View.Reason); }
        finally { gate.Release(); }
    }

    public void Rechecked(bool? installed = default, bool usable = true) {
        if (View.Stage == CableStage.Running) return; // never overwrite Running mid-flight
        // While a 3010 recheck runs, a result that is absent, unknown or unusable leaves the view
        // as it is.
        if (checkingRebootExit && (installed != true || !usable)) return;
        // A present device settles an Install as Completed, whatever code the helper returned.
        if (installed == true && View.Operation == CableOperation.Install) {
            Log("recheck.device-present", null, null, null,
                "progress reconciled; routing still requires consent");
            try { store.Clear(); } catch (Exception e) { Log("progress.clear", null, null, null, null, e); }
            lock (this) Set(View with { Stage = CableStage.Completed,
                Reason = "C15_DEVICE_PRESENT", RebootSuggested = checkingRebootExit || View.RebootSuggested });
            return;
        }
        // For an absent device, Completed and Interrupted become Failed and Conflict becomes Idle;
        // other stages stay unchanged. The attempt count is kept and saved in each case.
        if (installed == false && View.Operation == CableOperation.Install) {
            if (View.Stage == CableStage.Completed) { lock (this) {
                Set(View with { Stage = CableStage.Failed, Reason = "C15_DEVICE_NOT_FOUND" }); }
                SaveProgress(); Log("recheck.device-missing"); return; }
            if (View.Stage == CableStage.Interrupted) { lock (this) {
                Set(View with { Stage = CableStage.Failed }); }
                SaveProgress(); Log("recheck.interrupted", null, null, null, "explicit retry required; previous helper result unknown"); return; }
            if (View.Stage == CableStage.Conflict) { lock (this) Set(View with { Stage = CableStage.Idle });
                SaveProgress();
                Log("recheck.conflict", null, null, null, "fresh inventory permits consent again; attempt budget retained"); }
            return;
        }
        // An unknown inventory result leaves the Install state untouched.
        if (installed == null && View.Operation == CableOperation.Install) { return; }
        // For other operations, a finished stage resets to Idle with zero attempts and the saved
        // progress is cleared.
        if (View.Stage is CableStage.Completed or CableStage.Failed or CableStage.Interrupted or CableStage.Cancelled) {
            try { store.Clear(); } catch (Exception e) { Log("progress.clear", null, null, null, null, e); }
            lock (this) Set(View with { Stage = CableStage.Idle, Operation = null, ExitCode = null, Reason = null, Attempts = 0 });
        }
    }

    /// <summary>
    /// Copies the view's stage, attempts, code and reason onto the stored record only if one
    /// exists. Failures are logged.
    /// </summary>
    private void SaveProgress() {
        try { var p = store.Load(); if (p != null) store.Save(p with { Stage = View.Stage, Attempts = View.Attempts,
            ExitCode = View.ExitCode, Reason = View.Reason }); } catch (Exception e) { Log("progress.save", null, null, null, null, e); }
    }

}
