/*
 * Uninstall does nothing unless at least one of three state files exists in the recovery
 * directory. Otherwise it runs DefaultUninstallAsync on a worker thread, waits up to 20 seconds,
 * and logs a pending, result or failure event. DefaultUninstallAsync builds a CableSetup with a
 * progress store under local application data and runs it as a Retain operation.
 */
using System.IO;
using System.Text.Json;
using Calmenex.Installation;

namespace Calmenex;

internal static class CableLifecycle
{
    internal static void Uninstall()
    {
        var root = CableHelper.RecoveryDirectory;
        // With none of the three files present there is nothing to retain, so the method returns
        // before any log is opened.
        if (!File.Exists(Path.Combine(root, "driver-state.json")) && !File.Exists(Path.Combine(root, "names-state-v1.json")) && !File.Exists(Path.Combine(root, "auxiliary-state-v1.json")))
            return;
        try
        {
            using var log = new AudioLog();
            var task = Task.Run(() => DefaultUninstallAsync(new CableHelper()));
            // On timeout the task keeps running, since it was started without a cancellation
            // token; only the wait is abandoned.
            if (!task.Wait(TimeSpan.FromSeconds(20)))
            {
                log.Event("driver_retain_pending", "helper still running; result unconfirmed, recovery helper retained");
                return;
            }
            var result = task.GetAwaiter().GetResult();
            log.Event("driver_retain_result", $"{result.Code}:{result.Reason}");
        }
        catch (Exception exception)
        {
            using var log = new AudioLog();
            log.Event("driver_retain_failed", exception.GetType().Name);
        }
    }
    internal static async Task<CableResult> DefaultUninstallAsync(ICableHelper helper, ICableProgressStore? progress = null)
    {
        var setup = new CableSetup(helper, progress ?? new CableProgressStore(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "calmenex")), null);
        // Public uninstall is a retention request.
        await setup.RunAsync(CableOperation.Retain, () => Task.CompletedTask, false, CancellationToken.None).ConfigureAwait(false);
        // A missing exit code or reason falls back to 10 and C15_RESULT_UNKNOWN.
        return new CableResult(setup.View.ExitCode ?? 10, setup.View.Reason ?? "C15_RESULT_UNKNOWN", null, null, true);
    }
}
