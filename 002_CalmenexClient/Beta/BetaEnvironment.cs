/*
 * Runs a time-limited environment check. Run starts the caller's read on the thread pool inside an
 * EnvironmentReadTrace, and Complete waits for it for at most ten seconds. On success Complete
 * hands the inventory to accept; otherwise it records a user-facing failure message. Each step
 * appends a JSON line to an optional log file. The gate lock guards operation, worker and
 * workerTrace, while the volatile flags are read without it. A read that outlives its deadline
 * keeps the worker slot busy, so later runs refuse to start until it ends.
 */
using System.Text;
using System.Text.Json;
using Calmenex.Engine;
using Calmenex.Installation;
using Calmenex.Presentation;

namespace Calmenex.Beta;

internal sealed record BetaEnvironmentInventory(
    EnvironmentReport Report,
    BetaOutputChoice[]? Outputs = null);

internal sealed class BetaEnvironmentCheck
{
    /// <summary>
    /// Static, so appends from every instance in the process to the shared log file are serialized.
    /// </summary>
    private static readonly object Logs = new();
    public BetaEnvironmentCheck(string? logDirectory)
    {
        this.logDirectory = logDirectory;
        gate = new object();
    }
    /// <summary>
    /// The Complete task. Callers arriving while it runs get this same task back.
    /// </summary>
    private Task? operation;
    /// <summary>
    /// The underlying read, which can keep running after operation has ended through timeout or
    /// cancellation.
    /// </summary>
    private Task<BetaEnvironmentInventory>? worker;
    private EnvironmentReadTrace? workerTrace;
    private static readonly TimeSpan Deadline = TimeSpan.FromSeconds(10);
    private string? logDirectory;
    private readonly object gate;
    internal string? Failure => failure;
    internal bool Attempted => attempted;
    internal bool Checking => checking;
    private volatile bool checking;
    private volatile bool attempted;
    private volatile string? failure;

    /// <summary>
    /// Carries over the worker and its trace, so a read still running in the old instance blocks
    /// the copy too. The operation is not copied, so a check still in progress appears in the copy
    /// as a "not finished" failure.
    /// </summary>
    internal BetaEnvironmentCheck ForkState()
    {
        lock (gate)
        {
            return new(logDirectory)
            {
                worker = worker,
                workerTrace = workerTrace,
                attempted = attempted,
                failure = checking ? "电脑环境检查尚未完成，请重新检查。" : failure,
            };
        }
    }

    internal Task Run(
        Func<BetaEnvironmentInventory> read,
        Action<BetaEnvironmentInventory> accept,
        CancellationToken ct)
    {
        lock (gate)
        {
            // A concurrent call joins the running check, leaving the state as it is.
            if (operation is { IsCompleted: false })
                return operation;
            attempted = true;
            // An earlier read abandoned after a timeout or cancellation is still running. Refusing
            // here avoids two enumerations at once.
            if (worker is { IsCompleted: false })
            {
                failure = "上次设备检查尚未结束，请联系客服，或退出客户端后重新打开。";
                Log("previous_read_pending", "enumeration", context: workerTrace?.Current);
                return Task.CompletedTask;
            }
            if (ct.IsCancellationRequested)
            {
                failure = "电脑环境检查已取消，请重新检查。";
                Log("cancelled", "enumeration");
                return Task.CompletedTask;
            }
            var trace = workerTrace = new EnvironmentReadTrace((context, error) =>
                Log("endpoint_read_failed", "enumeration", error, context));
            // Clears the previous failure before checking is raised, so observers never see a
            // stale message during a new run.
            failure = null;
            checking = true;
            worker = Task.Run(() => trace.Read(read));
            operation = Complete(worker, accept, ct, trace);
            return operation;
        }
    }

    private async Task Complete(
        Task<BetaEnvironmentInventory> read,
        Action<BetaEnvironmentInventory> accept,
        CancellationToken ct,
        EnvironmentReadTrace trace)
    {
        // Moves the body off Run's thread, so logging and accept never execute while gate is held.
        await Task.Yield();
        // Decides which failure message is used and whether trace context is logged.
        var stage = "enumeration";
        Log("started", stage);
        try
        {
            // WaitAsync stops waiting on timeout or cancellation but does not stop the read
            // itself.
            BetaEnvironmentInventory inventory = await read.WaitAsync(Deadline, ct).ConfigureAwait(false);
            // Cancellation that arrives after the read finished still skips accept.
            ct.ThrowIfCancellationRequested();
            stage = "apply";
            accept(inventory);
            Log("completed", stage);
        }
        catch (TimeoutException ex)
        {
            failure = "电脑环境检查超过 10 秒，设备枚举未完成。请重新检查；仍无法完成时请联系客服。";
            Log("timeout", stage, ex, trace.Current);
            ObserveLate(read, trace);
        }
        catch (OperationCanceledException ex)
        {
            failure = "电脑环境检查已取消，请重新检查。";
            Log("cancelled", stage, ex, stage == "enumeration" ? trace.Current : null);
            ObserveLate(read, trace);
        }
        catch (Exception ex)
        {
            // The message carries the type name and HResult as eight hex digits, for example
            // -2147024891 prints as 0x80070005.
            failure = stage == "enumeration"
                ? $"读取音频设备失败（{ex.GetType().Name}，0x{ex.HResult:X8}）。请重新检查，或联系客服。"
                : "保存电脑环境检查结果失败（" + ex.GetType().Name + "）。请重新检查，或联系客服。";
            Log("failed", stage, ex, stage == "enumeration" ? trace.Current : null);
        }
        finally
        {
            // Runs on every path. After a success, failure stays null.
            checking = false;
        }
    }

    /// <summary>
    /// Observes the abandoned read so a later fault is logged, not left unobserved, and a late
    /// result is logged as discarded.
    /// </summary>
    private void ObserveLate(Task<BetaEnvironmentInventory> read, EnvironmentReadTrace trace) => read.ContinueWith(
        t =>
        {
            if (t.IsFaulted)
                Log("late_read_failed", "enumeration", t.Exception?.GetBaseException(), trace.Current);
            else
                Log("late_read_discarded", "enumeration", null, trace.Current);
        },
        CancellationToken.None,
        TaskContinuationOptions.ExecuteSynchronously,
        TaskScheduler.Default);

    /// <summary>
    /// Does nothing without a log directory. Each call writes one JSON object per line, and IO and
    /// access errors are swallowed so logging can never fail the check.
    /// </summary>
    internal void Log(
        string result,
        string stage,
        Exception? error = null,
        EnvironmentReadContext? context = null)
    {
        if (logDirectory is null)
            return;
        var record = new
        {
            schema = "calmenex.environment-check.v1",
            time = DateTimeOffset.UtcNow,
            result,
            stage,
            error = error?.GetType().FullName,
            hresult = error?.HResult,
            hresultHex = error is null ? null : $"0x{error.HResult:X8}",
            stack = error?.StackTrace,
            completed = context?.Operation ?? stage,
            endpoint = context?.EndpointRole ?? "unknown",
            endpointId = context?.EndpointId,
            hadEndpoint = context?.EndpointId is not null,
        };
        try
        {
            lock (Logs)
            {
                Directory.CreateDirectory(logDirectory);
                // Append mode with shared read/write access lets other processes open the file
                // while this one writes.
                using var stream = new FileStream(
                    Path.Combine(logDirectory, "environment-check.jsonl"),
                    FileMode.Append,
                    FileAccess.Write,
                    FileShare.ReadWrite);
                // No byte-order mark is written, keeping every appended line plain UTF-8.
                using var writer = new StreamWriter(stream, new UTF8Encoding(false));
                writer.WriteLine(JsonSerializer.Serialize(record));
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}

/// <summary>
/// Collects what the first-run beta page needs: the page and actions, environment issues, the cable
/// step, routing and driver flags, plus an optional notice and advisories.
/// </summary>
internal sealed record BetaFirstRunView(
    BetaPage Page,
    BetaActions Actions,
    EnvironmentIssue[] EnvironmentIssues,
    DriverStep? CableStep,
    bool RoutingConfirmed,
    string? Notice,
    bool DriverOperationsAllowed,
    EnvironmentIssue[]? Advisories = null,
    bool AutoConnectAudio = false);
