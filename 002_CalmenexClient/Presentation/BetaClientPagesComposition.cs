/*
 * Connects the beta account pages, the sound page and a debug window to a remote core through one
 * C20RpcClient built from the binding's BetaConnection. The constructor registers the sound page
 * with the shell and builds RemotePages as the page controller's binding. It also installs a
 * presentation filter and hooks the disconnect, close and banner events. RemotePages and
 * RemoteDebug turn each page or debug action into one RPC command. DisposeAsync detaches the
 * handlers, then disposes the controller, feedback and debug, and disposes the RPC client last.
 */
using System.IO;
using Calmenex.Beta;
using Calmenex.BetaDebug;

namespace Calmenex.Presentation;

internal sealed class BetaClientPagesComposition : IAsyncDisposable
{
    private readonly C20RpcClient rpc;
    private readonly BetaPagesController pages;
    private readonly BetaFeedbackEntry feedback;
    private readonly RemoteDebug debug;
    private readonly RemotePresentationBinding remote;
    private readonly Action disconnected;
    private bool disposed;

    internal BetaPagesController Pages => pages;
    internal SoundPage Sound { get; } = new();

    internal BetaClientPagesComposition(
        ShellWindow shell,
        RemotePresentationBinding remote,
        IClientStartupSetting startup,
        string storage)
    {
        this.remote = remote;
        // Construction throws InvalidOperationException when the current snapshot has no
        // BetaConnection, so the binding must already carry one when this runs.
        var connection = remote.Read().BetaConnection ?? throw new InvalidOperationException("核心页面接口尚未接入");
        rpc = new C20RpcClient(connection);
        debug = new RemoteDebug(rpc);
        ClientSoundPageRegistry.Register(remote, Sound);
        shell.RegisterPage(ClientPage.Sound, () => Sound);
        // Both callbacks are evaluated on each Read, so RemotePages sees the live master selection
        // and closed state, not values captured here.
        var remoteState = new RemotePages(rpc, startup, debug, () => Sound.Selection.Master, () => remote.Closed);
        pages = new BetaPagesController(
            shell, remoteState, storage, null,
            true, target => Sound.GetGuideTarget(target switch
            {
                BetaGuideTarget.EnableEffects => SoundGuideTarget.Master,
                _ => SoundGuideTarget.Headphones
            }), null);
        // While a login is requested and the snapshot says logged out, the filter strips the
        // banner, its text, the trial end and KeepMainOnRevocation. Otherwise it returns the
        // snapshot unchanged.
        ClientPresentationFilters.Register(remote, value =>
        {
            if (!pages.LoginRequested || value.LoggedIn)
            {
                return value;
            }

            return value with
            {
                KeepMainOnRevocation = false,
                Banner = AccountBannerKind.None,
                BannerText = null,
                TrialEndsAt = null,
            };
        });
        // The refresh is queued through the shell's dispatcher. The delegate is kept in a field so
        // DisposeAsync can unsubscribe the same instance.
        disconnected = () => shell.Dispatcher.BeginInvoke(() => pages.Refresh());
        rpc.Disconnected += disconnected;
        feedback = new BetaFeedbackEntry(shell, debug.Open);
        // Closing the shell disposes the composition, and the disposed flag turns any later
        // DisposeAsync call into a no-op.
        shell.Closed += async (_, _) => await DisposeAsync();
        // OtherComputer asks for a login and Expired copies support details; any other banner kind
        // is ignored.
        shell.BannerActionRequested += kind =>
        {
            if (kind == AccountBannerKind.OtherComputer)
            {
                pages.RequestLogin();
            }
            else if (kind == AccountBannerKind.Expired)
            {
                pages.CopySupport();
            }
        };
    }

    public async ValueTask DisposeAsync()
    {
        if (disposed)
        {
            return;
        }

        // The flag is set before the first await, so a second call made while disposal is still
        // running returns at once.
        disposed = true;
        rpc.Disconnected -= disconnected;
        ClientPresentationFilters.Remove(remote);
        pages.Dispose();
        feedback.Dispose();
        debug.Dispose();
        // The RPC client goes last; debug.Dispose still touches it to remove its ReplyReceived
        // handler.
        await rpc.DisposeAsync();
    }

    private sealed class RemotePages : IBetaPagesBinding
    {
        private C20RpcClient rpc;
        private IClientStartupSetting startup;
        private RemoteDebug debug;
        private Func<bool> effects;
        private Func<bool> closed;
        public RemotePages(
            C20RpcClient rpc,
            IClientStartupSetting startup,
            RemoteDebug debug,
            Func<bool> effects,
            Func<bool> closed)
        {
            this.rpc = rpc;
            this.startup = startup;
            this.debug = debug;
            this.effects = effects;
            this.closed = closed;
        }
        /// <summary>
        /// Read blocks on the RPC call. It throws BetaAccountException once the binding reports
        /// closed and IOException when the reply has no page snapshot. The state merges the remote
        /// snapshot with the local startup setting and the current effects flag.
        /// </summary>
        public BetaPagesState Read()
        {
            if (closed()) throw new BetaAccountException("连接已中断，请重新打开客户端", false);
            var snapshot = rpc.Call(C20Command.Read).GetAwaiter().GetResult().Pages
                ?? throw new IOException("Missing core page snapshot");
            return new BetaPagesState(
                snapshot.View, snapshot.Update, snapshot.Version, startup.Enabled,
                snapshot.Outputs, snapshot.SelectedOutput, snapshot.GameConnected,
                true, true, null, effects(), startup.Notice);
        }
        /// <summary>
        /// When the reply reports Closed, the whole application shuts down for an update.
        /// </summary>
        public async Task ActAsync(BetaPageAction action, string? value = null, CancellationToken ct = default)
        {
            if ((await rpc.Call(C20Command.Act, action, ct: ct)).Closed)
            {
                await ((App)System.Windows.Application.Current).ShutdownForUpdateAsync();
            }
        }
        /// <summary>
        /// Replies are discarded, so only exceptions from Call reach the caller.
        /// </summary>
        public async Task SelectOutputAsync(string id, CancellationToken ct = default)
            => _ = await rpc.Call(C20Command.Headphone, value: id, ct: ct);
        public async Task AuthenticateAsync(BetaAccountRequest request, CancellationToken ct = default)
            => _ = await rpc.Call(C20Command.Authenticate,
                login: new C20Login(request.Account, request.Password, request.Invitation), ct: ct);
        public async Task ChangePasswordAsync(BetaPasswordChangeRequest request, CancellationToken ct = default)
            => _ = await rpc.Call(C20Command.Password,
                password: new C20Password(request.OldPassword, request.NewPassword), ct: ct);
        public void SetAutoStart(bool enabled) => startup.Set(enabled);
        public void OpenFeedback() => debug.Open();
    }

    private sealed class RemoteDebug : IBetaDebugActions, IDisposable
    {
        private readonly C20RpcClient rpc;
        private BetaDebugWindow? window;
        private string? notice;
        private bool recording;
        private int recordingCount;

        internal RemoteDebug(C20RpcClient rpc)
        {
            this.rpc = rpc;
            rpc.ReplyReceived += Reply;
        }

        /// <summary>
        /// These read the RPC client's latest reply directly, not the fields cached by Reply.
        /// </summary>
        public bool IsRecording => rpc.Last?.Recording ?? false;
        public int RecordingCount => rpc.Last?.RecordingCount ?? 0;
        public event Action? RecordingChanged;
        public event Action<string>? Notice;

        public async Task PrepareExportAsync()
        {
            _ = await rpc.Call(C20Command.DebugPrepareExport);
        }

        /// <summary>
        /// Notice fires only for a non-null notice that differs from the last one. A null notice
        /// keeps the cached value, so the same notice arriving again is not re-raised.
        /// RecordingChanged fires when either the flag or the count changes.
        /// </summary>
        private void Reply(C20Reply reply)
        {
            if (reply.Notice != notice && reply.Notice != null)
            {
                notice = reply.Notice;
                Notice?.Invoke(notice);
            }
            if (recording != reply.Recording || recordingCount != reply.RecordingCount)
            {
                recording = reply.Recording;
                recordingCount = reply.RecordingCount;
                RecordingChanged?.Invoke();
            }
        }

        internal void Open()
        {
            // The window is created on first open and reused afterwards.
            window ??= new BetaDebugWindow(this);
            window.Show();
            window.Activate();
        }
        public async Task ToggleRecordingAsync()
        {
            _ = await rpc.Call(C20Command.DebugToggle);
        }
        public async Task<bool> MarkAsync()
        {
            return (await rpc.Call(C20Command.DebugMark)).Marked;
        }

        /// <summary>
        /// An IOException is thrown when the reply carries no export result.
        /// </summary>
        public async Task<BetaDebugExportResult> ExportAsync(
            string destination, CancellationToken ct = default)
            => (await rpc.Call(C20Command.DebugExport, value: destination, ct: ct)).Export
                ?? throw new IOException("导出未完成");

        public void Dispose()
        {
            rpc.ReplyReceived -= Reply;
            window?.Shutdown();
        }
    }
}
