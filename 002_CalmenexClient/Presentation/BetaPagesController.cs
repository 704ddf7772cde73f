/*
 * Coordinates the account, status, settings and tutorial pages inside a shell window. On every
 * refresh it decides what to show from a snapshot read through the binding. Page events go through
 * Begin, which starts a guarded async task unless the controller is disposed or busy. Perform sets
 * the busy flags, resets notices and refreshes both before and after the awaited call. RefreshCore
 * runs after actions and, when polling, on every timer tick. It routes between login or status
 * content, a remembered-session shortcut to the sound page, and a two-step first-run guide whose
 * progress is persisted by GuideProgressStore. Dispose detaches from the shell, stops the timer
 * and clears secrets.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Calmenex.Presentation;

internal sealed class BetaPagesController : IDisposable
{
    private readonly ShellWindow shell;
    private readonly Grid root;
    private readonly IBetaPagesBinding binding;
    private readonly GuideProgressStore progress;
    private readonly Action<string> copy;
    /// <summary>
    /// Maps the current guide step to the element the tutorial overlay points at.
    /// </summary>
    private readonly Func<BetaGuideTarget, FrameworkElement> target;
    private readonly Action<string> openGuide;
    internal const string ManualCableAddress = "https://vb-audio.com/Cable/";
    internal const string DownloadAddress = "https://downloads.example/";
    /// <summary>
    /// Host registered as the Login page; its content is swapped between the login form, the status
    /// page and the recovery page.
    /// </summary>
    private readonly ContentControl entry;
    internal AccountLoginPage Login { get; }
    internal BetaStatusPage Status { get; }
    internal TutorialOverlay Tutorial { get; }
    internal MyAccountPage Account { get; }
    internal ClientSettingsPage Settings { get; }
    private readonly BetaPageChrome chrome;
    private readonly System.Windows.Threading.DispatcherTimer timer;
    private readonly TextBlock rebootSuggestion;
    /// <summary>
    /// Set by RequestLogin; it blocks the remembered-session shortcut in RefreshCore until the
    /// account is actually logged in.
    /// </summary>
    private bool loginRequested;
    private bool disposed;
    private bool busy;
    /// <summary>
    /// True only while a login validation runs; RefreshCore then keeps the login form shown
    /// whatever the page state.
    /// </summary>
    private bool loginBusy;
    private bool guideActive;
    /// <summary>
    /// True when the tutorial is reopened after completion; guide progress is then not written back
    /// to the store.
    /// </summary>
    private bool replay;
    private bool guideComplete;
    /// <summary>
    /// Set after skipping or completing, so RefreshCore does not reopen the guide on its own.
    /// </summary>
    private bool guideSuppressed;
    private bool connectionSeen;
    /// <summary>
    /// Keeps RefreshCore from starting another PrepareGuideBridge while one is still running.
    /// </summary>
    private bool preparingBridge;
    private int guideStep;
    /// <summary>
    /// Null lets pages fall back to their default notice; ClearNotice stores an empty string so
    /// that fallback is suppressed.
    /// </summary>
    private string? notice;
    private Calmenex.Beta.BetaAccountException? accountFailure;
    /// <summary>
    /// Last page seen, so notices are reset only on a real page change.
    /// </summary>
    private ClientPage? lastPage;
    /// <summary>
    /// Set during programmatic navigation so a PageRequested raised meanwhile is ignored.
    /// </summary>
    private bool navigating;
    internal event Action? SoundReady;
    /// <summary>
    /// Task of the most recent operation started by Begin, exposed so callers can await it.
    /// </summary>
    internal System.Threading.Tasks.Task? CurrentOperation { get; private set; }
    internal bool GuideActive => guideActive;
    internal bool CanExit => chrome.CanExit;

    internal BetaPagesController(ShellWindow shell, IBetaPagesBinding binding, string storage, Action<string>? copy,
        bool poll, Func<BetaGuideTarget, FrameworkElement> target, Action<string>? openGuide)
    {
        this.shell = shell;
        this.binding = binding;
        this.target = target;
        // Clipboard and browser actions are injectable; the defaults use the WPF clipboard and a
        // shell-executed process start.
        this.copy = copy ?? Clipboard.SetText;
        this.openGuide = openGuide ?? (url => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true }));
        progress = new GuideProgressStore(storage);
        // Requires a Grid named ShellRoot in the shell; the cast throws otherwise.
        root = (Grid)shell.FindName("ShellRoot");
        entry = new ContentControl();
        Login = new AccountLoginPage();
        Status = new BetaStatusPage();
        Account = new MyAccountPage();
        Settings = new ClientSettingsPage();
        Tutorial = new TutorialOverlay { Visibility = Visibility.Collapsed };
        // The reboot hint sits at the bottom of row 1 and ignores hit testing, so it never blocks
        // clicks beneath it.
        rebootSuggestion = new TextBlock { Text = "建议重启电脑，以完成虚拟声卡设置。", Visibility = Visibility.Collapsed, Margin = new Thickness(74, 0, 0, 24),
            VerticalAlignment = VerticalAlignment.Bottom, IsHitTestVisible = false };
        Grid.SetRow(rebootSuggestion, 1);
        // Spanning both rows lets the tutorial overlay cover the whole shell.
        Grid.SetRowSpan(Tutorial, 2);
        root.Children.Add(rebootSuggestion);
        root.Children.Add(Tutorial);
        chrome = new BetaPageChrome(shell);
        // The Login page resolves to the entry host, not the login form, so its content can change
        // without re-registering.
        shell.RegisterPage(ClientPage.Login, () => entry);
        shell.RegisterPage(ClientPage.Account, () => Account);
        shell.RegisterPage(ClientPage.Settings, () => Settings);
        shell.PageRequested += PageRequested;
        Login.AuthenticationRequested += request => Begin(() => Authenticate(request));
        Login.RecoveryRequested += action => Begin(() => Action(action));
        Login.ModeChanged += ClearNotice;
        Login.ErrorCleared += ClearNotice;
        Status.ActionRequested += action => Begin(() => Action(action));
        Status.CopyRequested += CopySupport;
        Account.CopyRequested += CopySupport;
        Account.ErrorCleared += ClearNotice;
        Account.PasswordRequested += () => { Account.ShowPassword(true); ClearNotice(); };
        Account.CancelPasswordRequested += () => { Account.ShowPassword(false); Refresh(); };
        Account.PasswordChangeRequested += request => Begin(() => ChangePassword(request));
        Account.LogoutRequested += () => { Account.ShowLogoutConfirmation(true); Refresh(); };
        Account.CancelLogoutRequested += () => { Account.ShowLogoutConfirmation(false); Refresh(); };
        // The confirmation is hidden before the logout starts, so it is gone even if Begin drops
        // the request as busy.
        Account.ConfirmLogoutRequested += () => { Account.ShowLogoutConfirmation(false); Begin(() => Action(BetaPageAction.Logout)); };
        Settings.AutoStartRequested += enabled => { binding.SetAutoStart(enabled); Refresh(); };
        Settings.ActionRequested += action => Begin(() => Action(action));
        Settings.FeedbackRequested += binding.OpenFeedback;
        Tutorial.NextRequested += () => Begin(NextGuide);
        Tutorial.SkipRequested += SkipGuide;
        // Output selection runs straight through Perform, bypassing Action.
        Tutorial.OutputRequested += id => Begin(() => Perform(() => binding.SelectOutputAsync(id)));
        Tutorial.RepairNamesRequested += () => Begin(() => Action(BetaPageAction.RepairCableNames));
        // Background priority on the shell dispatcher keeps ticks on the UI thread, which
        // RefreshCore checks; the timer starts only when polling was requested.
        timer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background, shell.Dispatcher) { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += (_, _) => Refresh();
        if (poll) timer.Start();
    }

    private void Begin(Func<System.Threading.Tasks.Task> action)
    {
        // Requests arriving while disposed or busy are dropped, not queued.
        if (disposed || busy) return;
        CurrentOperation = Guard(action);
    }

    /// <summary>
    /// Catches failures that escape Perform, such as a failing Refresh-free action, records them
    /// and turns them into a notice, so CurrentOperation never faults.
    /// </summary>
    private async System.Threading.Tasks.Task Guard(Func<System.Threading.Tasks.Task> action)
    {
        try { await action(); }
        catch (Exception error)
        {
            Calmenex.Engine.StateReadDiagnostics.Record("BetaPagesController.action", error);
            notice = Calmenex.Beta.BetaAccountFailure.Message(error);
            if (!disposed) Refresh();
        }
    }

    private async System.Threading.Tasks.Task Perform(Func<System.Threading.Tasks.Task> operation, bool validating = false)
    {
        if (disposed || busy) return;
        // The flags are set before the first Refresh so the page renders its busy state while the
        // operation is awaited.
        busy = true;
        loginBusy = validating;
        notice = null;
        accountFailure = null;
        try
        {
            Refresh();
            await operation();
        }
        catch (Exception error)
        {
            accountFailure = error as Calmenex.Beta.BetaAccountException;
            notice = Calmenex.Beta.BetaAccountFailure.Message(error);
        }
        finally
        {
            // The finally block clears the busy flags even after a failure; otherwise every later
            // Begin would be ignored.
            busy = false;
            loginBusy = false;
            if (!disposed) Refresh();
        }
    }

    private async System.Threading.Tasks.Task Authenticate(Calmenex.Beta.BetaAccountRequest request)
    {
        await Perform(() => binding.AuthenticateAsync(request), validating: true);
        // The state is re-read after the attempt; the form resets only once the account reports
        // logged in.
        if (binding.Read().View.Account.LoggedIn) Login.ResetToLogin();
    }

    private void ClearNotice()
    {
        notice = "";
        accountFailure = null;
        if (!disposed) Refresh();
    }

    private async System.Threading.Tasks.Task ChangePassword(Calmenex.Beta.BetaPasswordChangeRequest request)
    {
        // Perform swallows exceptions, so this flag, set only after ChangePasswordAsync returns,
        // is the only sign of success.
        var success = false;
        await Perform(async () =>
        {
            await binding.ChangePasswordAsync(request);
            success = true;
        });
        if (!success) return;
        Account.ShowPassword(false);
        notice = "密码已修改";
        accountFailure = null;
        Refresh();
    }

    private async System.Threading.Tasks.Task Action(BetaPageAction action, string? value = null)
    {
        // The two browser actions bypass Perform and never set busy. If the browser cannot open,
        // the address is shown as a notice instead.
        if (action == BetaPageAction.DownloadUpdate)
        {
            try { openGuide(DownloadAddress); }
            catch (Exception error)
            {
                Calmenex.Engine.StateReadDiagnostics.Record("BetaPagesController.download-update", error);
                notice = $"请打开官网下载新版本：{DownloadAddress}";
                Refresh();
            }
            return;
        }
        if (action == BetaPageAction.ManualCableGuide)
        {
            try { openGuide(ManualCableAddress); }
            catch (Exception error)
            {
                Calmenex.Engine.StateReadDiagnostics.Record("BetaPagesController.manual-cable-guide", error);
                notice = $"无法打开浏览器。手动安装指引：{ManualCableAddress}";
                Refresh();
            }
            return;
        }
        await Perform(() => binding.ActAsync(action, value));
    }

    internal void CopySupport()
    {
        // When copying fails, the number is shown in a notice so the user can copy it by hand.
        if (SupportContact.Copy(shell, copy)) return;
        notice = "无法复制，请手动复制 QQ 群号：" + SupportContact.Number;
        Refresh();
    }

    private void PageRequested(ClientPage page)
    {
        if (navigating || disposed) return;
        if (page == ClientPage.Tutorial)
        {
            // Opening the tutorial restarts at step 1. It counts as a replay if the guide was
            // already completed.
            guideActive = true;
            replay = guideComplete;
            guideSuppressed = false;
            guideStep = 1;
            // Stored connection progress is restored only on a first run. For example, a stored
            // ConnectionSeen of true with guideComplete false shows step 1 with the connection
            // already seen.
            connectionSeen = !guideComplete && progress.Load() is { ConnectionSeen: true };
            Tutorial.ShowStep(guideStep, connectionSeen);
        }
        if (page != lastPage)
        {
            notice = null;
            accountFailure = null;
            lastPage = page;
            // Entering the Account page triggers an account refresh. Leaving for any other page
            // hides the password form.
            if (page == ClientPage.Account) Begin(() => Action(BetaPageAction.RefreshAccount));
            else Account.ShowPassword(false);
        }
        Refresh();
    }

    private void Navigate(ClientPage page)
    {
        // Navigating to the current page does nothing, and SoundReady is not raised again.
        if (shell.CurrentPage == page) return;
        navigating = true;
        try { shell.Navigate(page); } finally { navigating = false; }
        // Recording the page here keeps the next PageRequested for it from clearing notices.
        lastPage = page;
        if (page == ClientPage.Sound) SoundReady?.Invoke();
    }

    internal void RequestLogin()
    {
        loginRequested = true;
        guideActive = false;
        Login.ResetToLogin();
        Refresh();
    }

    internal bool LoginRequested => loginRequested;

    internal void Refresh()
    {
        // Any exception from RefreshCore is recorded and the UI falls back to the recovery page.
        try { RefreshCore(); }
        catch (Exception error)
        {
            Calmenex.Engine.StateReadDiagnostics.Record("BetaPagesController.Refresh", error);
            ShowRecovery();
        }
    }

    private void ShowRecovery()
    {
        if (disposed) return;
        Tutorial.Visibility = Visibility.Collapsed;
        shell.LoggedIn = false;
        entry.Content = new ClientRecoveryPage(ClientRecoveryPage.Close, false);
        Navigate(ClientPage.Login);
        chrome.Apply(true, false, false);
    }

    private void RefreshCore()
    {
        if (disposed) return;
        // Throws when called off the dispatcher thread.
        shell.Dispatcher.VerifyAccess();
        var state = binding.Read();
        var view = state.View;
        shell.LoggedIn = view.Account.LoggedIn;
        rebootSuggestion.Visibility = view.Account.LoggedIn && view.Cable.Status.RebootSuggested ? Visibility.Visible : Visibility.Collapsed;
        var page = view.FirstRun.Page;
        // A closed state only hides the overlay and leaves the current page in place.
        if (page == Calmenex.Beta.BetaPage.Closed)
        {
            Tutorial.Visibility = Visibility.Collapsed;
            return;
        }
        if (view.Account.LoggedIn) loginRequested = false;
        // A remembered session with a revocation code and confirmed routing is treated as logged
        // in for the UI. This does not apply during a required update or after an explicit login
        // request.
        if (page != Calmenex.Beta.BetaPage.UpdateRequired && !loginRequested && !view.Account.LoggedIn && view.Account.RevocationCode != null && view.FirstRun.RoutingConfirmed)
        {
            shell.LoggedIn = true;
            Tutorial.Visibility = Visibility.Collapsed;
            Account.ClearSecrets();
            Navigate(ClientPage.Sound);
            chrome.Apply(false, false, false);
            return;
        }
        // Parsed as (not logged in and not DuplicateInstance) or page outside
        // ManualRouting/Ready/Paused or loginBusy. For example, a logged-in user on
        // CableInstalling takes this branch through the second clause.
        if (!view.Account.LoggedIn && page != Calmenex.Beta.BetaPage.DuplicateInstance
            || page is not (Calmenex.Beta.BetaPage.ManualRouting or Calmenex.Beta.BetaPage.Ready
                or Calmenex.Beta.BetaPage.Paused) || loginBusy)
        {
            Tutorial.Visibility = Visibility.Collapsed;
            if (page == Calmenex.Beta.BetaPage.UpdateRequired)
            {
                entry.Content = Status;
                Status.Present(state, busy, notice);
            }
            else if (!view.Account.LoggedIn && page != Calmenex.Beta.BetaPage.DuplicateInstance || loginBusy || page == Calmenex.Beta.BetaPage.InvitationLogin)
            {
                entry.Content = Login;
                Login.Present(state, loginBusy,
                    notice ?? (page == Calmenex.Beta.BetaPage.InvitationLogin ? null : view.FirstRun.Notice), accountFailure);
            }
            else if (BetaStatusCatalog.Definitions.ContainsKey(page))
            {
                entry.Content = Status;
                Status.Present(state, busy, notice);
            }
            else return;
            Navigate(ClientPage.Login);
            // The second chrome flag is true only while the cable is installing.
            chrome.Apply(true, page == Calmenex.Beta.BetaPage.CableInstalling, false);
            return;
        }
        if (page == Calmenex.Beta.BetaPage.ManualRouting)
        {
            // The guide state resets when manual routing is needed again after completion or at
            // step 2. It also resets when the guide is idle and audio does not auto-connect.
            if (guideComplete || guideStep == 2 || !guideActive && !view.FirstRun.AutoConnectAudio)
            {
                guideActive = false;
                guideSuppressed = false;
                guideComplete = false;
                guideStep = 1;
                connectionSeen = false;
            }
        }
        if (page == Calmenex.Beta.BetaPage.ManualRouting && !guideActive && !guideSuppressed)
        {
            guideActive = true;
            replay = false;
            guideComplete = false;
            Tutorial.ShowStep(guideStep, connectionSeen);
            progress.Save(guideStep, false, connectionSeen);
        }
        // Users with no stored progress who have already confirmed routing are marked complete
        // without ever seeing the guide.
        if (!guideActive && !guideComplete && progress.Load() == null && view.FirstRun.RoutingConfirmed)
        {
            guideComplete = true;
            progress.Save(2, true, false);
        }
        // Stored progress that is not completed reopens the guide at the remembered step.
        if (!guideComplete && !guideActive && !guideSuppressed && progress.Load() is { Completed: false })
        {
            guideActive = true;
            replay = false;
            Tutorial.ShowStep(guideStep, connectionSeen);
        }
        if (guideActive)
        {
            Navigate(ClientPage.Sound);
            // Layout is updated first so the highlighted target element has current positions when
            // passed to Present.
            root.UpdateLayout();
            chrome.Apply(false, false, false);
            if (state.GameConnected && !connectionSeen)
            {
                connectionSeen = true;
                // The first game connection is persisted once, unless replaying.
                if (!replay) progress.Save(guideStep, false, true);
            }
            // Step 2 finishes as soon as effects are enabled, without waiting for the user.
            if (guideStep == 2 && state.EffectsEnabled)
            {
                CompleteGuide();
                return;
            }
            Tutorial.Visibility = Visibility.Visible;
            Tutorial.Present(state, busy, connectionSeen, notice ?? progress.Notice, target(guideStep == 1 ? BetaGuideTarget.Headphones : BetaGuideTarget.EnableEffects), root);
            // The bridge is prepared automatically only for manual routing without auto-connect.
            // It also needs either a verified physical output already selected or permission to
            // select one.
            if (!busy && !preparingBridge && page == Calmenex.Beta.BetaPage.ManualRouting && !view.FirstRun.AutoConnectAudio
                && (state.Outputs.Any(x => x.PhysicalVerified && x.Id == state.SelectedOutput)
                    || state.CanSelectOutput && state.Outputs.Any(x => x.PhysicalVerified))) Begin(PrepareGuideBridge);
            return;
        }
        Tutorial.Visibility = Visibility.Collapsed;
        if (shell.CurrentPage is ClientPage.Tutorial or ClientPage.Login) Navigate(ClientPage.Sound);
        chrome.Apply(false, false, Account.ModalVisible);
        if (shell.CurrentPage == ClientPage.Account) Account.Present(state, busy, notice, accountFailure);
        if (shell.CurrentPage == ClientPage.Settings) Settings.Present(state, busy, notice);
    }

    private async System.Threading.Tasks.Task PrepareGuideBridge()
    {
        preparingBridge = true;
        try
        {
            var state = binding.Read();
            var chosen = state.SelectedOutput;
            if (!state.Outputs.Any(x => x.PhysicalVerified && x.Id == chosen)
                && state.CanSelectOutput)
            {
                // The Windows default is preferred among verified physical outputs; otherwise the
                // first verified one is used.
                chosen = (state.Outputs.FirstOrDefault(x => x.PhysicalVerified && x.WindowsDefault)
                    ?? state.Outputs.FirstOrDefault(x => x.PhysicalVerified))?.Id;
                if (chosen != null) await Perform(() => binding.SelectOutputAsync(chosen));
            }
            // State is re-read because the selection may have changed both the output and the
            // page.
            state = binding.Read();
            if (state.View.FirstRun.Page == Calmenex.Beta.BetaPage.ManualRouting
                && state.Outputs.Any(x => x.PhysicalVerified && x.Id == state.SelectedOutput))
                await Action(BetaPageAction.PrepareGuideBridge);
        }
        finally { preparingBridge = false; }
    }

    private async System.Threading.Tasks.Task NextGuide()
    {
        // Advancing needs step 1 with a connection seen. An unconfirmed routing is confirmed
        // first, and the guide stays on step 1 if confirmation does not take.
        if (busy || !guideActive || guideStep != 1 || !connectionSeen) return;
        if (!binding.Read().View.FirstRun.RoutingConfirmed)
        {
            await Action(BetaPageAction.ConfirmRouting);
            if (!binding.Read().View.FirstRun.RoutingConfirmed) return;
        }
        guideStep = 2;
        if (!replay) progress.Save(2, false, true);
        Tutorial.ShowStep(2, true);
        Refresh();
    }

    private void CompleteGuide()
    {
        // During a replay the stored completion is left as it was.
        if (!replay)
        {
            guideComplete = true;
            progress.Save(2, true, connectionSeen);
        }
        guideActive = false;
        guideSuppressed = true;
        notice = null;
        Tutorial.Visibility = Visibility.Collapsed;
        Navigate(ClientPage.Sound);
        chrome.Apply(false, false, false);
        SoundReady?.Invoke();
    }

    private void SkipGuide()
    {
        if (busy)
            return;
        // Skipping stores the current step as incomplete, so the guide resumes there only when no
        // longer suppressed.
        if (!replay)
            progress.Save(guideStep, false, connectionSeen);
        guideActive = false;
        guideSuppressed = true;
        Tutorial.Visibility = Visibility.Collapsed;
        notice = null;
        Navigate(ClientPage.Sound);
        chrome.Apply(false, false, false);
    }

    public void Dispose()
    {
        // Repeated calls do nothing; the first call also stops later Begin, Perform and Refresh
        // work.
        if (disposed)
            return;
        disposed = true;
        timer.Stop();
        shell.PageRequested -= PageRequested;
        root.Children.Remove(Tutorial);
        root.Children.Remove(rebootSuggestion);
        Login.ClearSecrets();
        Account.ClearSecrets();
        chrome.Dispose();
    }
}
