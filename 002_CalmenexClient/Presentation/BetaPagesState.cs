/*
 * Adapts a BetaRuntime and optional host callbacks into the page binding. Read takes a snapshot of
 * flow, update, startup and output state as an immutable BetaPagesState. ActAsync,
 * SelectOutputAsync and the other methods send page commands to the runtime's flow or session, or
 * to host delegates. The runtime is looked up again on each access, so a runtime replaced through
 * currentRuntime is used without rebuilding the binding. A null optional delegate turns off its
 * feature: Read reports it as unavailable, and the matching action throws or does nothing.
 */
using Calmenex.Beta;
using Calmenex.Engine;
using Microsoft.Win32;
using System;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Calmenex.Presentation;
/// <summary>
/// Host-side switch for starting the client automatically; Read copies Enabled and Notice into each
/// snapshot.
/// </summary>
internal interface IClientStartupSetting
{
    bool Enabled { get; }

    /// <summary>
    /// Defaults to null, so implementers only override it when there is a message to show; it
    /// reaches the page as StartupNotice.
    /// </summary>
    string? Notice => null;

    void Set(bool enabled);
}

internal sealed class BetaRuntimePagesBinding(BetaRuntime runtime, string version, IClientStartupSetting startup,
    Func<BetaOutputChoice[]> outputs, Func<string?> selected, Func<bool> connected,
    Func<string, CancellationToken, Task>? selectOutput = null,
    Func<CancellationToken, Task>? applyUpdate = null, Action? feedback = null,
    IBetaAccountAuthentication? authentication = null,
    Func<bool>? effectsEnabled = null, Func<BetaRuntime>? currentRuntime = null) : IBetaPagesBinding
{
    readonly BetaRuntime initialRuntime = runtime;
    /// <summary>
    /// Evaluated on every use; when currentRuntime is absent or returns null, the runtime given to
    /// the constructor is used.
    /// </summary>
    BetaRuntime runtime => currentRuntime?.Invoke() ?? initialRuntime;
    /// <summary>
    /// An injected authentication wins; otherwise the session's own is used, which may be null and
    /// is checked in AuthenticateAsync.
    /// </summary>
    IBetaAccountAuthentication authentication => authenticationOverride ?? runtime.Session.AccountAuthentication;
    readonly IBetaAccountAuthentication? authenticationOverride = authentication;
    readonly Func<bool> effectsEnabled = effectsEnabled ?? (() => false);
    /// <summary>
    /// CanApply is true only when the runtime allows it and an applyUpdate delegate exists. Outputs
    /// keeps only physically verified entries, the same filter SelectOutputAsync enforces.
    /// </summary>
    public BetaPagesState Read() => new(runtime.Flow.View, runtime.Updates.View with {
        CanApply = runtime.Updates.View.CanApply && applyUpdate != null
    }, version, startup.Enabled,
        Array.FindAll(outputs(), x => x.PhysicalVerified), selected(), connected(),
        selectOutput != null, feedback != null, runtime.Session.LastRedeemedDays, effectsEnabled(), startup.Notice);
    public async Task ActAsync(BetaPageAction action, string? value = null,
        CancellationToken ct = default)
    {
        switch (action)
        {
            case BetaPageAction.Recheck:
                // The environment check runs to completion before cable checks start, so those
                // checks see fresh environment state.
                await runtime.Flow.CheckEnvironmentAsync(null, ct, true);
                await runtime.Flow.StartCableChecksAsync(ct); break;
            case BetaPageAction.InstallCable:
                await runtime.Flow.BeginCableAsync(ct); break;
            case BetaPageAction.RepairCableNames:
                await runtime.Flow.RestoreDeviceNamesAsync(ct); break;
            case BetaPageAction.RestoreCable:
                await runtime.Flow.PrepareUninstallAsync(false, ct); break;
            case BetaPageAction.SkipCable:
                runtime.Flow.ChooseCable(Installation.DriverChoice.Skip); break;
            case BetaPageAction.RetryService:
                await runtime.Flow.RefreshServiceAsync(ct); break;
            case BetaPageAction.PrepareGuideBridge:
                runtime.Flow.PrepareGuideBridge(); break;
            case BetaPageAction.ConfirmRouting:
                runtime.Flow.ConfirmRouting(true); break;
            case BetaPageAction.RefreshAccount:
                await runtime.Session.RefreshAccountAsync(ct); break;
            case BetaPageAction.Redeem:
                // A null code is sent as an empty string, and every attempt gets a new GUID string
                // as its second argument.
                await runtime.Flow.RedeemAsync(value ?? "", Guid.NewGuid().ToString(), ct); break;
            case BetaPageAction.Logout:
                await runtime.Flow.LogoutAsync(ct); break;
            case BetaPageAction.CheckUpdates:
                await runtime.CheckUpdatesAsync(ct); break;
            case BetaPageAction.ApplyUpdate:
                // Repeats the CanApply rule from Read, because the page may act on a stale
                // snapshot; the update status text becomes the exception message.
                if (!runtime.Updates.View.CanApply || applyUpdate == null)
                    throw new InvalidOperationException(runtime.Updates.View.Status);
                await applyUpdate(ct);
                break;
            default: throw new ArgumentOutOfRangeException(nameof(action));
        }
    }
    internal long? LastRedeemedDays => runtime.Session.LastRedeemedDays;

    /// <summary>
    /// The id must belong to a physically verified entry in the current outputs() list. Otherwise
    /// the throw expression throws at call time instead of returning a faulted task.
    /// </summary>
    public Task SelectOutputAsync(string id, CancellationToken ct = default)
        => selectOutput != null && Array.Exists(outputs(), x => x.Id == id && x.PhysicalVerified)
            ? selectOutput(id, ct) : throw new InvalidOperationException("请选择实体耳机");

    /// <summary>
    /// Unlike SelectOutputAsync, a missing authentication returns a faulted task carrying a
    /// BetaAccountException.
    /// </summary>
    public Task AuthenticateAsync(BetaAccountRequest request,
        CancellationToken ct = default)
        => authentication != null ? runtime.Flow.AuthenticateAsync(authentication, request, ct)
            : Task.FromException(new BetaAccountException("登录服务尚未接入，请联系测试负责人", false));

    public Task ChangePasswordAsync(BetaPasswordChangeRequest request,
        CancellationToken ct = default) => runtime.Session.ChangePasswordAsync(request, ct);
    public void SetAutoStart(bool enabled) => startup.Set(enabled);
    public void OpenFeedback() => feedback?.Invoke();
}

/// <summary>
/// Immutable snapshot built by Read; the defaulted trailing members leave earlier positional
/// construction unchanged.
/// </summary>
internal sealed record BetaPagesState(BetaViewModel View, BetaUpdateView Update,
    string Version, bool AutoStart, BetaOutputChoice[] Outputs,
    string? SelectedOutput, bool GameConnected, bool CanSelectOutput,
    bool FeedbackAvailable, long? GrantedDays = null, bool EffectsEnabled = false,
    string? StartupNotice = null);
