/*
 * Runs the main window of an audio-routing client: it keeps a routed audio path between a chosen
 * virtual input and a headphone output, applies effect flags gated by the account's licence lease,
 * and builds account, ordering, redemption and help pages into one shared panel. Preferences load
 * from a JSON file at construction, drive the route and flags, and are written back on each change
 * and at exit. Every page goes through Page, which cancels the previous page's token and bumps
 * pageVersion, so async work started on an older page drops its results instead of writing into
 * the new one. A one-second timer refreshes labels and re-checks the account every thirty ticks.
 * Closing only hides the window to the tray; real shutdown goes through Exit, which disposes the
 * debug tools, account, updater and tray before saving.
 */
using System.ComponentModel;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Calmenex.Account;
using Calmenex.BetaDebug;
using Calmenex.PublicApi;
using Calmenex.Updates;
using System.Windows.Threading;
using NAudio.CoreAudioApi;

namespace Calmenex;

public partial class MainWindow : Window
{
    /// <summary>
    /// Cancellation source for the page now on screen; Page cancels, disposes and replaces it,
    /// while Home only cancels it, so it stays cancelled until the next Page call.
    /// </summary>
    CancellationTokenSource accountPage = new();
    readonly AudioRoute route = new();
    readonly ClientUpdater updater = new();
    BetaDebugController? betaDebug;
    /// <summary>
    /// Drives label refresh each second and the account heartbeat every thirty ticks, so a
    /// logged-in account is refreshed about every 30 seconds.
    /// </summary>
    readonly DispatcherTimer accessTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Set while a heartbeat refresh is awaiting, so a slow refresh is never overlapped by the next
    /// one.
    /// </summary>
    bool heartbeatBusy;
    int heartbeatTicks;
    readonly System.Windows.Forms.NotifyIcon tray;
    /// <summary>
    /// exiting lets OnClosing allow the close, ready gates EffectsChanged, and master holds the
    /// computed effect state that ApplyFlags recomputes on each call.
    /// </summary>
    bool exiting, ready, master;
    /// <summary>
    /// Message from a failed start-up route restore; ApplyFlags shows it unless the route reports
    /// its own failure, and StartSelectedRoute clears it.
    /// </summary>
    string? restoreFailure;
    /// <summary>
    /// Incremented by every page switch; async handlers capture it and write to the panel only if
    /// it is unchanged when they resume.
    /// </summary>
    int pageVersion;
    Preferences preferences = new();
    readonly string settingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "calmenex", "settings.json");
    /// <summary>
    /// Background sway from -12 to 12 and back over 40 seconds each way; Motion attaches or
    /// detaches it.
    /// </summary>
    readonly DoubleAnimation drift = new(-12, 12, TimeSpan.FromSeconds(40)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever };
    readonly AccountSession account;
    CheckoutPanel? checkoutPanel;

    /// <summary>
    /// Settings persisted as JSON; these initializers are the values used when no file exists or a
    /// property is absent from it. Master stores the user's request, while the window's master
    /// field is that request gated by lease, DSP and route state.
    /// </summary>
    public sealed class Preferences
    {
        public string Input { get; set; } = "";
        public string Output { get; set; } = "";
        public string Server { get; set; } = "http://127.0.0.1:48080";
        public string SupportGroup { get; set; } = "800000001";
        public bool PaymentSandbox { get; set; } = true;
        public string UpdateServer { get; set; } = "";
        public bool Master { get; set; }
        public bool Environment { get; set; } = true;
        public bool OnboardingCompleted { get; set; }
        public bool Foot { get; set; }
        public bool Loud { get; set; }
    }

    /// <summary>
    /// Device list entry; the combo boxes show Name and use Id as their selected value, which is
    /// what Preferences stores.
    /// </summary>
    sealed record DeviceRow(string Id, string Name);

    /// <summary>
    /// Parameterless constructor used by XAML, building its session from AccountRuntime.Create.
    /// </summary>
    public MainWindow() : this(AccountRuntime.Create()) { }

    public MainWindow(AccountSession account)
    {
        this.account = account;
        InitializeComponent();
        Icon = BrandIcon.WindowIcon;
        route.Authority = account.AudioAuthority;
        // A malformed settings file is ignored and defaults stay in place; a file that
        // deserializes to null also falls back to a fresh Preferences.
        try { if (File.Exists(settingsPath)) preferences = JsonSerializer.Deserialize<Preferences>(File.ReadAllText(settingsPath)) ?? new(); }
        catch (JsonException) { }
        // A blank saved support group is reset to the default so the footer and support pages
        // never show an empty number.
        if (string.IsNullOrWhiteSpace(preferences.SupportGroup)) preferences.SupportGroup = "800000001";
        SupportFooter.Content = $"QQ 客服 {preferences.SupportGroup} · 复制";
        // Effect checkboxes are set before ready is true, so any change events they raise reach
        // EffectsChanged and are ignored rather than written back.
        Foot.IsChecked = preferences.Foot;
        EnvironmentEffect.IsChecked = preferences.Environment;
        Loud.IsChecked = preferences.Loud;
        tray = new() { Icon = BrandIcon.TrayIcon(), Text = "calmenex · 原声", Visible = true };
        // Tray callbacks are marshalled through Dispatcher.Invoke because the window is touched
        // from the notify icon's event handlers.
        tray.DoubleClick += (_, _) => Dispatcher.Invoke(() => { Show(); WindowState = WindowState.Normal; Activate(); });
        tray.ContextMenuStrip = new();
        tray.ContextMenuStrip.Items.Add("打开 calmenex", null, (_, _) => Dispatcher.Invoke(() => { Show(); Activate(); }));
        // The exit item goes through Exit, which asks for confirmation, rather than closing the
        // window, which would only hide it.
        tray.ContextMenuStrip.Items.Add("退出", null, (_, _) => Dispatcher.Invoke(Exit));
        InitializeBetaDebugTray();
        Closing += OnClosing;
        // Each visibility or activation change re-evaluates whether the background animation
        // should run.
        Activated += (_, _) => Motion(); Deactivated += (_, _) => Motion(); StateChanged += (_, _) => Motion(); IsVisibleChanged += (_, _) => Motion();
        ready = true;
        Motion();
        // Start-up work waits for Loaded so the page controls exist; a first launch shows the
        // guided setup instead of restoring a route.
        Loaded += async (_, _) =>
        {
            if (exiting) return;
            if (!preferences.OnboardingCompleted) ShowFirstRun();
            else
            {
                if (!string.IsNullOrEmpty(preferences.Input) && !string.IsNullOrEmpty(preferences.Output))
                {
                    // A failed restore leaves the app running and keeps the message in
                    // restoreFailure so ApplyFlags keeps showing it.
                    try { StartSelectedRoute(); }
                    catch (Exception error) { ModeDetail.Text = restoreFailure = "设备恢复失败：" + error.Message; }
                }
                master = preferences.Master && account.AudioAuthority?.HasVerifiedLease == true && route.DspAvailable;
                ApplyFlags();
                // Announcements load before the update check, and each awaits in turn.
                await LoadStartupAnnouncements();
                await updater.CheckAsync(preferences.UpdateServer);
            }
        };
        accessTimer.Tick += async (_, _) =>
        {
            ApplyFlags();
            AccountLabel.Text = account.LoggedIn ? account.MembershipText + (master ? " · 音效已开启" : " · 原声模式") : "未登录 · 原声模式";
            DaysCount.Text = account.LoggedIn ? account.RemainingDays.ToString() : "—";
            // The counter still climbs while logged out, so once login happens after 30 or more
            // ticks the next tick refreshes at once. Example: ticks at 29 becomes 30, passes, and
            // resets to 0.
            if (++heartbeatTicks < 30 || heartbeatBusy || !account.LoggedIn) return;
            heartbeatTicks = 0; heartbeatBusy = true;
            // Refresh failures are ignored here; finally clears the busy flag and reapplies flags
            // so a lost lease turns effects off.
            try { await account.RefreshAsync(); } catch { }
            finally { heartbeatBusy = false; ApplyFlags(); }
        };
        accessTimer.Start();
    }

    /// <summary>
    /// Builds a page button that is disabled while its async action runs and then re-enabled
    /// through the optional enabled predicate, or unconditionally when none is given. Errors are
    /// shown as a paragraph only if the page they started on is still shown.
    /// </summary>
    Button ActionButton(string title, Func<Task> action, Func<bool>? enabled = null)
    {
        var button = new Button { Content = title, Margin = new(0, 5, 10, 5), HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        button.Click += async (_, _) =>
        {
            button.IsEnabled = false;
            int view = pageVersion;
            try { await action(); }
            catch (OperationCanceledException) when (accountPage.IsCancellationRequested) { }
            catch (Exception error) { if (view == pageVersion) AddParagraph(AccountSession.Failure(error)); }
            finally { button.IsEnabled = enabled?.Invoke() ?? true; }
        };
        return button;
    }

    void Save()
    {
        // The folder under LocalApplicationData may not exist on first save, so it is created
        // first.
        Directory.CreateDirectory(Path.GetDirectoryName(settingsPath)!);
        File.WriteAllText(settingsPath, JsonSerializer.Serialize(preferences));
    }

    void StartSelectedRoute()
    {
        // master and the restore message are cleared before starting so a failed start leaves
        // neither stale effect state nor an old restore error on screen.
        master = false;
        restoreFailure = null;
        route.Start(preferences.Input, preferences.Output);
        ApplyFlags();
        using var enumerator = new MMDeviceEnumerator();
        // GetDevice throws if the saved output id no longer exists; the route has already started
        // by then and the label lines are skipped.
        using var output = enumerator.GetDevice(preferences.Output);
        DeviceLabel.Text = output.FriendlyName;
        ModeDetail.Text = "原声通路已启动";
    }

    /// <summary>
    /// Passing null to BeginAnimation removes the animation, so the sway runs only while the window
    /// is active, visible, not minimized and system client-area animation is on.
    /// </summary>
    void Motion() => Drift.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, IsActive && IsVisible && WindowState != WindowState.Minimized && SystemParameters.ClientAreaAnimation ? drift : null);
    /// <summary>
    /// Only presses whose original source is a Grid start a drag, so clicks on buttons and text
    /// still reach their controls.
    /// </summary>
    void DragWindow(object sender, System.Windows.Input.MouseButtonEventArgs e) { if (e.OriginalSource is Grid && e.LeftButton == System.Windows.Input.MouseButtonState.Pressed) DragMove(); }
    void Minimize(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    void Maximize(object sender, RoutedEventArgs e) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    /// <summary>
    /// Close is intercepted by OnClosing, which hides the window unless an exit is in progress.
    /// </summary>
    void CloseToTray(object sender, RoutedEventArgs e) => Close();
    void Support(object sender, RoutedEventArgs e)
    {
        Page("QQ群客服");
        if (string.IsNullOrWhiteSpace(preferences.SupportGroup)) AddParagraph("客服群号尚未配置，请联系内测负责人获取。");
        else
        {
            AddParagraph("QQ群：" + preferences.SupportGroup);
            var copy = new Button { Content = "复制群号" };
            copy.Click += (_, _) => System.Windows.Clipboard.SetText(preferences.SupportGroup);
            PageBody.Children.Add(copy);
        }
    }

    /// <summary>
    /// Clipboard access can fail with COMException when another process holds the clipboard; the
    /// number is then shown in the dialog instead.
    /// </summary>
    void CopySupport(object sender, RoutedEventArgs e)
    {
        try { System.Windows.Clipboard.SetText(preferences.SupportGroup); System.Windows.MessageBox.Show(this, "已复制 QQ 群号：" + preferences.SupportGroup, "客服"); }
        catch (COMException) { System.Windows.MessageBox.Show(this, "剪贴板忙，请重试。QQ 群：" + preferences.SupportGroup, "客服"); }
    }

    /// <summary>
    /// Adds the support-copy row to the current page; Page passes includeLogs only for the settings
    /// page, which also gets a button that opens the log folder, creating it first.
    /// </summary>
    void AddSupport(bool includeLogs = false)
    {
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        var copy = new Button { Content = "QQ 客服 " + preferences.SupportGroup + " · 复制群号", HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        copy.Click += CopySupport;
        row.Children.Add(copy);
        if (includeLogs)
        {
            var logs = new Button { Content = "打开日志文件夹" };
            logs.Click += (_, _) => { try { Directory.CreateDirectory(AudioLog.Folder); System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(AudioLog.Folder) { UseShellExecute = true }); } catch (Exception error) { System.Windows.MessageBox.Show(this, error.Message, "无法打开日志"); } };
            row.Children.Add(logs);
        }
        PageBody.Children.Add(row);
    }

    void OnClosing(object? sender, CancelEventArgs e)
    {
        // Normal closes are cancelled and the window hidden, leaving the route and tray running;
        // only after Exit sets exiting does the close go through.
        if (!exiting) { e.Cancel = true; Hide(); }
    }

    void Exit()
    {
        // Anything but OK aborts the exit with nothing changed.
        if (System.Windows.MessageBox.Show(this, "退出前，请在游戏音频设置中把输出设备切回你的耳机。确认退出？", "退出 calmenex", MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;
        exiting = true;
        accountPage.Cancel();
        checkoutPanel?.Dispose();
        accessTimer.Stop();
        // Teardown continues asynchronously; FinishExit runs from that task once debug disposal
        // ends.
        _ = ExitBetaDebugAsync();
    }

    void InitializeBetaDebugTray()
    {
        betaDebug = new BetaDebugController(route.DebugContext, typeof(MainWindow).Assembly.GetName().Version?.ToString() ?? "unknown");
        // Inserted at index 1, between the open and exit items added in the constructor, so it
        // must run after the context menu exists.
        tray.ContextMenuStrip!.Items.Insert(1, new System.Windows.Forms.ToolStripMenuItem("调试工具（内测）", null, (_, _) => Dispatcher.Invoke(() => betaDebug.ShowWindow())));
    }

    async Task ExitBetaDebugAsync()
    {
        try
        {
            await route.DisposeBetaAsync(async () =>
            {
                if (betaDebug is not null) await betaDebug.DisposeAsync();
            });
        }
        finally
        {
            // Runs in finally so shutdown happens even when disposing the debug tools throws.
            FinishExit();
        }
    }

    void FinishExit()
    {
        account.Dispose();
        // The updater schedules its after-exit work before it is disposed.
        updater.ScheduleAfterExit();
        updater.Dispose();
        // The tray icon is disposed before shutdown so it is removed from the notification area;
        // Shutdown's window close passes OnClosing because exiting is already true.
        tray.Dispose(); Save(); System.Windows.Application.Current.Shutdown();
    }

    void Home(object sender, RoutedEventArgs e)
    {
        // Leaving for home cancels page work and bumps pageVersion so pending page handlers drop
        // their results.
        accountPage.Cancel();
        checkoutPanel?.Dispose(); checkoutPanel = null;
        pageVersion++;
        HomePage.Visibility = Visibility.Visible; OtherPage.Visibility = Visibility.Collapsed;
    }

    void Page(string title)
    {
        // Account labels are refreshed first so the header matches the page about to be built.
        RefreshAccountDisplay();
        accountPage.Cancel();
        accountPage.Dispose();
        accountPage = new();
        checkoutPanel?.Dispose(); checkoutPanel = null;
        pageVersion++;
        HomePage.Visibility = Visibility.Collapsed; OtherPage.Visibility = Visibility.Visible;
        PageBody.Children.Clear();
        PageBody.Children.Add(new TextBlock { Text = title, FontSize = 32, FontWeight = FontWeights.Bold, Margin = new(0, 0, 0, 22) });
        // Every page starts with the title at index 0 and the support row at index 1; Settings
        // relies on this layout when inserting its first combo box.
        AddSupport(title == "设置");
    }

    void AddParagraph(string text) => PageBody.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, MaxWidth = 700, Margin = new(0, 8, 0, 10), FontSize = 15 });

    void Settings(object sender, RoutedEventArgs e)
    {
        Page("设置");
        AddParagraph("游戏虚拟通道（在游戏里选择同名播放设备）");
        var input = new ComboBox { Width = 680, Height = 40, DisplayMemberPath = nameof(DeviceRow.Name), SelectedValuePath = nameof(DeviceRow.Id) };
        AddParagraph("输出耳机");
        var output = new ComboBox { Width = 680, Height = 40, DisplayMemberPath = nameof(DeviceRow.Name), SelectedValuePath = nameof(DeviceRow.Id) };
        // Only active render endpoints are listed; recognized supported virtual cables go to the
        // input list, ordinary devices to the output list, and unsupported cable kinds to neither.
        using (var enumerator = new MMDeviceEnumerator())
        foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
            using (device)
            {
                var row = new DeviceRow(device.ID, device.FriendlyName);
                var kind = CableIdentity.Identify(device.ID);
                if (CableIdentity.Supported(kind)) input.Items.Add(row);
                else if (kind == CableIdentity.Kind.Other) output.Items.Add(row);
            }
        input.SelectedValue = preferences.Input; output.SelectedValue = preferences.Output;
        // Index 3 falls right after the first paragraph (title 0, support row 1, paragraph 2),
        // placing the input list above the headphone paragraph added later.
        PageBody.Children.Insert(3, input);
        PageBody.Children.Add(output);
        var save = new Button { Content = "保存并开启原声通路" };
        save.Click += (_, _) =>
        {
            try
            {
                if (input.SelectedItem is not DeviceRow inputDevice || output.SelectedItem is not DeviceRow outputDevice) throw new InvalidOperationException("请选择游戏虚拟通道和输出耳机。");
                // Preferences are saved before the route starts, so the choice persists even if
                // starting fails and the error dialog appears.
                preferences.Input = inputDevice.Id; preferences.Output = outputDevice.Id; Save(); StartSelectedRoute();
            }
            catch (Exception error) { System.Windows.MessageBox.Show(this, error.Message, "无法启动通路"); }
        };
        // Saving needs two selected devices with different ids; the same endpoint on both sides is
        // rejected.
        void RefreshSaveEnabled() => save.IsEnabled = input.SelectedItem is DeviceRow i && output.SelectedItem is DeviceRow o && i.Id != o.Id;
        input.SelectionChanged += (_, _) => RefreshSaveEnabled();
        output.SelectionChanged += (_, _) => RefreshSaveEnabled();
        RefreshSaveEnabled();
        PageBody.Children.Add(save);
        AddParagraph("自动更新：" + updater.Status);
        var check = new Button { Content = "检查更新" };
        // The result dialog is skipped if Exit began while the check was awaiting.
        check.Click += async (_, _) => { check.IsEnabled = false; await updater.CheckAsync(preferences.UpdateServer); if (!exiting) System.Windows.MessageBox.Show(this, updater.Status, "自动更新"); check.IsEnabled = true; };
        PageBody.Children.Add(check);
    }

    void OriginalGuide(object sender, RoutedEventArgs e)
    {
        Page("让游戏声音进入 calmenex");
        var name = "请先在 calmenex 设置中选择游戏虚拟通道";
        // Any failure opening the saved input device, such as a removed device, replaces the name
        // with a prompt to reselect.
        if (!string.IsNullOrEmpty(preferences.Input)) try { using var enumerator = new MMDeviceEnumerator(); using var device = enumerator.GetDevice(preferences.Input); name = device.FriendlyName; } catch { name = "保存的虚拟通道当前不可用，请在设置中重新选择"; }
        AddParagraph("① 游戏 → 设置 → 音频 → 输出设备\n选择：" + name + "。\n不要把 Windows 默认设备整体切换。");
        var flow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new(0, 20, 0, 20) };
        foreach (var text in new[] { "游戏", "→", "虚拟通道", "→", "calmenex", "→", "输出耳机" })
            flow.Children.Add(new Border { BorderBrush = System.Windows.Media.Brushes.Gray, BorderThickness = new(1), Padding = new(12), Child = new TextBlock { Text = text } });
        PageBody.Children.Add(flow);
        AddParagraph("② 回到游戏，播放一段声音，再点击检测。游戏操作由你手动完成。");
        var test = new Button { Content = "检测游戏声音" };
        test.Click += (_, _) =>
        {
            // A negative result is worded as uncertain, and a throwing check is reported as an
            // unavailable device.
            try { AddParagraph(route.GameHasSignal() ? "已检测到三角洲音频会话和非零信号。" : "暂未检测到。确认已选虚拟设备、游戏未静音且正在发声；检测不到不代表游戏一定没有接入。"); }
            catch { AddParagraph("设备不可用，请重新选择通道。"); }
        };
        PageBody.Children.Add(test);
    }

    void ToggleMaster(object sender, RoutedEventArgs e)
    {
        // Turning effects off is always allowed and needs no licence or DSP check.
        if (preferences.Master) { preferences.Master = false; Save(); ApplyFlags(); return; }
        if (!route.DspAvailable)
        {
            System.Windows.MessageBox.Show(this, "音效模块未加载或发生错误，请检查日志并重新连接；当前保留延迟原声。", "音效尚不可用");
            return;
        }
        if (account.AudioAuthority?.HasVerifiedLease != true)
        {
            // Without a verified lease a logged-in user sees an authorization page, while a
            // logged-out one is sent to login; the preference stays off in both cases.
            if (account.LoggedIn) { Page("音效授权"); AddParagraph("尚未获得有效原生许可，当前保持原声。"); } else Login(this, e);
            return;
        }
        // Master is known to be false here, since the true case returned above, so this always
        // turns it on.
        preferences.Master = !preferences.Master; master = preferences.Master; Save(); ApplyFlags();
    }

    void EffectsChanged(object sender, RoutedEventArgs e)
    {
        // Ignores checkbox events raised before construction finishes.
        if (!ready) return;
        preferences.Foot = Foot.IsChecked == true; preferences.Environment = EnvironmentEffect.IsChecked == true; preferences.Loud = Loud.IsChecked == true;
        Save(); ApplyFlags();
    }

    void ApplyFlags()
    {
        // Effects count as on only when requested, licensed by a verified lease, DSP is loaded and
        // the route is running.
        master = preferences.Master && account.AudioAuthority?.HasVerifiedLease == true && route.DspAvailable && route.Running;
        // Bits: Foot 1, Environment 2, Loud 4, Master 8; the Master bit follows the saved
        // preference, not the gated master field. Example: Environment and Loud on, Master off
        // gives 2 | 4 = 6.
        var flags = (uint)((preferences.Foot ? 1 : 0) | (preferences.Environment ? 2 : 0) | (preferences.Loud ? 4 : 0) | (preferences.Master ? 8 : 0));
        route.SetFlags(flags);
        ModeLabel.Text = master ? "ENHANCED" : "ORIGINAL";
        Master.Content = preferences.Master ? "关闭音效" : "开启音效";
        // Shown in priority order: the route's own failure, then a restore failure, then a mode
        // text chosen from master, whether the route runs, and whether only the lease is missing.
        ModeDetail.Text = route.Failure ?? restoreFailure ?? (master ? "音效已开启" : route.Running ? preferences.Master && route.DspAvailable ? "原声 · 权益恢复后自动启用" : "原声（固定延迟）" : "尚未接入");
        ModeDetail.ToolTip = route.Failure ?? "无有效原生许可时保持固定延迟原声";
        tray.Text = master ? "calmenex · 音效已开启" : "calmenex · 原声";
    }

    void ShowGuide(object sender, RoutedEventArgs e) => ShowFirstRun();

    void Mine(object sender, RoutedEventArgs e) => ShowMine();

    /// <summary>
    /// Same header text as the timer tick, so a page switch shows current membership without
    /// waiting up to a second.
    /// </summary>
    void RefreshAccountDisplay()
    {
        AccountLabel.Text = account.LoggedIn
            ? account.MembershipText + (master ? " · 音效已开启" : " · 原声模式")
            : "未登录 · 原声模式";
        DaysCount.Text = account.LoggedIn ? account.RemainingDays.ToString() : "—";
    }

    public void ShowMine()
    {
        Page("我的");
        if (!account.LoggedIn)
        {
            AddParagraph("登录后查看会员与兑换码");
            // Logged-out users get only the login entry, labelled for invitation or normal login.
            PageBody.Children.Add(ActionButton(account.InvitationOnly ? "内测邀请码登录" : "微信登录", () => { Login(this, new()); return Task.CompletedTask; }));
            AddParagraph("联系客服注销 · QQ 群 " + preferences.SupportGroup);
            return;
        }
        AddParagraph((account.User?.WechatMasked ?? "测试身份") + " · " + account.MembershipText);
        AddParagraph("到期时间：" + account.ExpiryText);
        if (account.ExpiryReminder) AddParagraph("会员将在 3 天内到期，请及时续费。");
        if (account.Trial is { } trial && trial.Days > 0) AddParagraph($"本次试用：{trial.Days} 天 · {(trial.Eligible ? "已领取" : "已领过试用")}");
        AddParagraph("音效由有效原生许可启用；无许可时保持原声。");
        var commerce = new WrapPanel();
        // Purchase and order history are hidden in invitation-only mode, where redemption is the
        // only way to add days.
        if (!account.InvitationOnly)
        {
            commerce.Children.Add(ActionButton("购买会员", ShowPlans));
            commerce.Children.Add(ActionButton("订单记录", () => ShowOrders()));
        }
        commerce.Children.Add(ActionButton("兑换码", () => { ShowRedemption(); return Task.CompletedTask; }));
        // The refresh action rebuilds the page with ShowMine once the refresh completes.
        commerce.Children.Add(ActionButton("刷新会员", async () => { await account.RefreshAsync(accountPage.Token); ShowMine(); }));
        PageBody.Children.Add(commerce);
        var support = new WrapPanel();
        support.Children.Add(ActionButton("公告", ShowAnnouncements));
        support.Children.Add(ActionButton("使用教程", ShowTutorial));
        support.Children.Add(ActionButton("退出登录", async () => { await account.LogoutAsync(accountPage.Token); ShowMine(); }));
        PageBody.Children.Add(support);
        AddParagraph("联系客服注销 · QQ 群 " + preferences.SupportGroup);
    }

    void Login(object sender, RoutedEventArgs e) => ShowLogin();

    public void ShowLogin()
    {
        if (account.InvitationOnly)
        {
            Page("内测邀请码登录");
            AddParagraph("输入内测邀请码，绑定这台电脑后进入。试用和兑换码可增加会员天数；内测不开放付款。");
            var invitation = new PasswordBox { Width = 540, MaxLength = 128, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
            PageBody.Children.Add(invitation);
            // Declared ahead so UpdateSubmit can capture it; it is assigned before UpdateSubmit
            // first runs.
            Button submit;
            async Task SubmitAsync()
            {
                string value = invitation.Password;
                // The code is read and the box cleared before the await, so the entered value does
                // not remain in the control during or after the request.
                invitation.Clear();
                await account.LoginAsync(value.Trim(), accountPage.Token);
                ShowMine();
            }
            // The enabled predicate re-applies the same rule after each attempt as PasswordChanged
            // applies while typing.
            submit = ActionButton("登录内测", SubmitAsync, () => account.CanLogin && !string.IsNullOrWhiteSpace(invitation.Password));
            void UpdateSubmit() => submit.IsEnabled = account.CanLogin && !string.IsNullOrWhiteSpace(invitation.Password);
            invitation.PasswordChanged += (_, _) => UpdateSubmit();
            UpdateSubmit();
            PageBody.Children.Add(submit);
            AddParagraph("邀请码不会写入日志。需要帮助或注销账号，请联系客服 QQ 群 " + preferences.SupportGroup + "。");
            return;
        }
        Page("微信扫码登录");
        AddParagraph("用微信扫码登录，首次登录即注册。");
        PageBody.Children.Add(new Border { Width = 200, Height = 160, BorderBrush = System.Windows.Media.Brushes.Gray, BorderThickness = new(1), Margin = new(0, 8, 0, 8), Child = new TextBlock { Text = "微信扫码登录\n接口待开放", TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center, FontSize = 20 } });
        AddParagraph("扫码后请在微信确认；登录前仍可浏览界面，音效保持原声。");
        // The one-time code entry appears only when the session reports CanLogin.
        if (account.CanLogin)
        {
            AddParagraph("开发内测：使用绑定本机设备的一次性入场码（10 分钟有效）。");
            var code = new PasswordBox { Width = 540, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
            PageBody.Children.Add(code);
            PageBody.Children.Add(ActionButton("测试身份登录", async () => { string value = code.Password; code.Clear(); await account.LoginAsync(value.Trim(), accountPage.Token); ShowMine(); }));
        }
        AddParagraph("需要帮助或注销账号，请联系客服 QQ 群 " + preferences.SupportGroup + "。");
    }

    public async Task ShowPlans()
    {
        if (account.InvitationOnly) { ShowMine(); return; }
        Page("购买会员");
        // Token and view are captured before the await so a page switch during loading cancels the
        // request and stops the result from being drawn.
        var token = accountPage.Token; int view = pageVersion;
        var loading = new TextBlock { Text = "正在获取套餐…", FontSize = 15, Margin = new(0, 8, 0, 10) };
        PageBody.Children.Add(loading);
        PlansDto plans;
        try { plans = await account.LoadPlansAsync(token); }
        catch (Exception error) { if (view == pageVersion) loading.Text = AccountSession.Failure(error); return; }
        if (view != pageVersion) return;
        PageBody.Children.Remove(loading);
        AddParagraph("价格和天数以订单为准。");
        foreach (var plan in plans.Items)
        {
            // One key per plan per page render: repeated clicks on the same button send the same
            // key, and reopening the page generates new ones.
            var paymentKey = Guid.NewGuid().ToString("D");
            // Prices come in fen and are divided by 100 as decimal; 1990 is shown as 19.90.
            var button = ActionButton($"{plan.Name} · {plan.Days} 天 · ¥{plan.PriceFen / 100m:0.00}", async () =>
            {
                var action = accountPage.Token;
                var order = await account.CreateOrderAsync(plan, "ALIPAY_PAGE", paymentKey, action);
                // A cancelled page stops here before opening the payment page for the new order.
                action.ThrowIfCancellationRequested(); await ShowPayment(order);
            });
            // A plan button is enabled only when the server lists this exact channel string.
            button.IsEnabled = plans.PaymentChannels.Length > 0 && Array.IndexOf(plans.PaymentChannels, "ALIPAY_PAGE") >= 0;
            PageBody.Children.Add(button);
        }
        if (plans.PaymentChannels.Length == 0) AddParagraph("支付渠道暂不可用。");
    }

    public async Task ShowOrders(string? cursor = null)
    {
        if (account.InvitationOnly) { ShowMine(); return; }
        Page("订单记录");
        var token = accountPage.Token; int view = pageVersion;
        OrdersDto orders;
        try { orders = await account.OrdersAsync(cursor, token); }
        catch (Exception error) { if (view == pageVersion) AddParagraph(AccountSession.Failure(error)); return; }
        if (view != pageVersion) return;
        foreach (var order in orders.Items)
        {
            AddParagraph($"{DateTimeOffset.FromUnixTimeSeconds(order.CreatedAt).ToLocalTime():yyyy-MM-dd HH:mm} · {order.Name} · ¥{order.PriceFen / 100m:0.00} · {OrderStatus(order)}");
            PageBody.Children.Add(ActionButton("查看订单", () => ShowPayment(order)));
        }
        if (orders.Items.Length == 0) AddParagraph("暂无订单");
        // Each next page replaces the current one through Page, passing the server's cursor.
        if (orders.NextCursor is not null) PageBody.Children.Add(ActionButton("下一页", () => ShowOrders(orders.NextCursor)));
    }

    /// <summary>
    /// PAID is split by grant status, so a paid order whose days are not yet granted reads
    /// differently; unknown statuses fall to a generic in-progress text.
    /// </summary>
    public static string OrderStatus(OrderDto o) => o.Status switch
    { "PAID" when o.GrantStatus == "GRANTED" => "付款成功 · 天数已到账", "PAID" => "付款成功 · 权益待处理", "CLOSED" => "订单已关闭", "PENDING" => "等待付款", "UNCERTAIN" => "支付状态确认中", _ => "订单处理中" };

    public async Task ShowPayment(OrderDto order)
    {
        if (account.InvitationOnly) { ShowMine(); return; }
        Page("支付宝沙箱付款");
        var ct = accountPage.Token; int view = pageVersion;
        AddParagraph($"{order.Name} · ¥{order.PriceFen / 100m:0.00} · {order.Days} 天");
        AddParagraph("本轮只验证沙箱结构，不进行真实付款。");
        var status = new TextBlock { Text = OrderStatus(order), FontSize = 20, TextWrapping = TextWrapping.Wrap, Margin = new(0, 10, 0, 10) };
        PageBody.Children.Add(status);
        // Refresh and cancel use the token captured for this render and update status only while
        // this render is on screen.
        PageBody.Children.Add(ActionButton("我已付款，刷新状态", async () => { var result = await account.SyncOrderAsync(order.Id, ct); if (view == pageVersion) status.Text = OrderStatus(result.Order); }));
        PageBody.Children.Add(ActionButton("刷新付款页", () => ShowPayment(order)));
        PageBody.Children.Add(ActionButton("取消订单", async () => { var closed = await account.CloseOrderAsync(order.Id, ct); if (view == pageVersion) status.Text = OrderStatus(closed); }));
        try
        {
            var checkout = await account.CheckoutAsync(order.Id, ct);
            if (view != pageVersion) return;
            if (checkout.Status == "READY" && checkout.CheckoutUrl is not null)
            {
                // The server's URL is checked before being passed to the shell; a rejected URL
                // throws into the catch below and shows an error instead of a button.
                var url = ValidatedCheckout(checkout.CheckoutUrl);
                PageBody.Children.Add(ActionButton("打开支付宝沙箱付款页", () => { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true }); return Task.CompletedTask; }));
            }
            else status.Text = "付款页状态：" + checkout.Status;
        }
        catch (Exception error) when (!ct.IsCancellationRequested) { if (view == pageVersion) AddParagraph(AccountSession.Failure(error)); }
        // Polling starts without being awaited even when checkout failed, sharing this render's
        // view and token.
        _ = PollOrder(order.Id, status, view, ct);
    }

    public static Uri ValidatedCheckout(string value)
    {
        // Accepts only an absolute plain http URL with no user info, query or fragment, whose
        // authority is exactly localhost:48082 and whose path is /v1/payments/checkout/ followed
        // by exactly 43 characters from letters, digits, underscore and hyphen; anything else
        // throws FormatException.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var url) || url.UserInfo.Length != 0 || url.Fragment.Length != 0 || url.Query.Length != 0 || url.Scheme != Uri.UriSchemeHttp || url.Authority != "localhost:48082" || !Regex.IsMatch(url.AbsolutePath, "^/v1/payments/checkout/[A-Za-z0-9_-]{43}$")) throw new FormatException("付款链接不可用");
        return url;
    }

    async Task PollOrder(string id, TextBlock status, int view, CancellationToken ct)
    {
        OrderDto? last = null;
        try
        {
            // At most 360 polls five seconds apart, about 30 minutes, ending early on
            // cancellation.
            for (int i = 0; i < 360 && !ct.IsCancellationRequested; i++)
            {
                await Task.Delay(TimeSpan.FromSeconds(5), ct);
                bool knownUnavailable = false;
                try { last = (await account.SyncOrderAsync(id, ct)).Order; }
                catch (PublicApiException e) when (e.Error.Code == "PAYMENT_CHANNEL_UNAVAILABLE") { knownUnavailable = true; }
                if (knownUnavailable) last = await account.GetOrderAsync(id, ct);
                if (view != pageVersion) return;
                status.Text = OrderStatus(last!);
                // Non-final statuses keep polling; PAID and CLOSED end the loop.
                if (last!.Status is not "PAID" and not "CLOSED") { last = null; continue; }
                // A paid order refreshes the account so the new days appear in the header.
                if (last.Status == "PAID") await account.RefreshAsync(ct);
                return;
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception error) { if (view == pageVersion) status.Text = AccountSession.Failure(error) + "；可手动刷新"; }
    }

    public void ShowRedemption()
    {
        Page("兑换码");
        AddParagraph("兑换成功后天数按续费规则叠加；同批次每个账号限一次。");
        var code = new TextBox { Width = 540, MaxLength = 128, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        PageBody.Children.Add(code);
        // The key is created once per page render, so repeated submissions of this form send the
        // same key.
        var key = Guid.NewGuid().ToString("D");
        // ShowMine rebuilds the page first, so the success line is appended to the refreshed
        // account page.
        PageBody.Children.Add(ActionButton("兑换", async () => { var result = await account.RedeemAsync(code.Text.Trim(), key, accountPage.Token); code.Clear(); ShowMine(); AddParagraph($"兑换成功，增加 {result.GrantedDays} 天。"); }));
    }

    async Task LoadStartupAnnouncements()
    {
        try
        {
            await account.LoadAnnouncementsAsync();
            // Announcements open on their own only if the home page is still showing, so they
            // never replace a page the user has already opened.
            if (account.Announcements?.Items.Length > 0 && HomePage.Visibility == Visibility.Visible)
                await ShowAnnouncements();
        }
        catch { }
    }

    public async Task ShowAnnouncements()
    {
        Page("公告");
        int view = pageVersion;
        AnnouncementsDto value;
        try { value = await account.LoadAnnouncementsAsync(accountPage.Token); }
        catch (Exception error) { if (view == pageVersion) AddParagraph(AccountSession.Failure(error)); return; }
        if (view != pageVersion) return;
        if (value.Items.Length == 0) AddParagraph("暂无公告");
        // Each announcement adds two paragraphs, title then body.
        foreach (var item in value.Items) { AddParagraph(item.Title); AddParagraph(item.Body); }
    }

    public async Task ShowTutorial()
    {
        Page("使用教程");
        int view = pageVersion;
        try
        {
            await account.LoadTutorialAsync(accountPage.Token);
            if (view != pageVersion) return;
            // The heading says whether the session fell back to the built-in tutorial text.
            AddParagraph(account.TutorialIsFallback ? "内置教程（服务器版本暂不可用）" : "服务器教程");
            AddParagraph(account.TutorialBody);
        }
        catch (OperationCanceledException) { }
    }

    public void ShowFirstRun()
    {
        Page("欢迎使用 calmenex · 三步开始");
        AddParagraph("① 在三角洲里：设置 → 声音 → 输出设备 → 选 calmenex（游戏里选这个）（没有这一项时，选名字里带 VB-Audio 的那一项（不要选 16 Ch））。游戏操作请手动完成，不要更改 Windows 默认设备。");
        AddParagraph("② 选择游戏虚拟通道，再选择你的耳机。没有虚拟线时请重新运行安装器，选择安装 VB-CABLE；若提示重启，手动重启后再运行安装器。");
        var input = new ComboBox { Width = 680, DisplayMemberPath = nameof(DeviceRow.Name), SelectedValuePath = nameof(DeviceRow.Id) };
        var output = new ComboBox { Width = 680, DisplayMemberPath = nameof(DeviceRow.Name), SelectedValuePath = nameof(DeviceRow.Id) };
        using (var enumerator = new MMDeviceEnumerator())
        {
            foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
                using (device)
                {
                    var row = new DeviceRow(device.ID, device.FriendlyName);
                    var kind = CableIdentity.Identify(device.ID);
                    if (CableIdentity.Supported(kind)) input.Items.Add(row);
                    else if (kind == CableIdentity.Kind.Other) output.Items.Add(row);
                }
            input.SelectedValue = preferences.Input; output.SelectedValue = preferences.Output;
            // With no saved input and exactly one supported cable present, that cable is selected.
            if (input.SelectedIndex < 0 && input.Items.Count == 1) input.SelectedIndex = 0;
            // With no saved output, the default multimedia render device is preselected if it is
            // an ordinary device; any lookup error leaves it empty.
            if (output.SelectedIndex < 0) try { using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia); if (CableIdentity.Identify(device.ID) == CableIdentity.Kind.Other) output.SelectedValue = device.ID; } catch { }
        }
        PageBody.Children.Add(input);
        PageBody.Children.Add(output);
        AddParagraph("③ 连接后登录内测，打开音效。默认只开环境音消除；脚步增强、炸耳压制由你自己开关对比。无有效许可时保留原声。");
        var confirm = new CheckBox { Foreground = System.Windows.Media.Brushes.White, Content = "我已在游戏里手动选好上述虚拟通道", Margin = new(0, 8, 0, 8) };
        PageBody.Children.Add(confirm);
        var connect = new Button { Content = "连接并完成引导", Margin = new(0, 8, 0, 8) };
        void UpdateConnectEnabled()
        {
            // Connecting needs the in-game confirmation checked plus two different selected
            // devices, the same rule Settings uses with the extra checkbox.
            connect.IsEnabled = confirm.IsChecked == true && input.SelectedItem is DeviceRow i && output.SelectedItem is DeviceRow o && i.Id != o.Id;
        }
        input.SelectionChanged += (_, _) => UpdateConnectEnabled();
        output.SelectionChanged += (_, _) => UpdateConnectEnabled();
        confirm.Checked += (_, _) => UpdateConnectEnabled();
        confirm.Unchecked += (_, _) => UpdateConnectEnabled();
        UpdateConnectEnabled();
        connect.Click += (_, _) =>
        {
            try
            {
                var inputDevice = (DeviceRow)input.SelectedItem; var outputDevice = (DeviceRow)output.SelectedItem;
                // The route starts before onboarding is marked done, so a failed start leaves
                // onboarding incomplete and nothing is saved.
                preferences.Input = inputDevice.Id; preferences.Output = outputDevice.Id; StartSelectedRoute();
                preferences.OnboardingCompleted = true; Save();
                // Logged-in users return home with flags reapplied; others go straight to login to
                // enable effects.
                if (account.LoggedIn) { Home(this, new()); ApplyFlags(); }
                else ShowLogin();
            } catch (Exception error) { AddParagraph("连接失败：" + error.Message); }
        };
        PageBody.Children.Add(connect);
        // Skipping goes home without marking onboarding done, so the guide appears again on the
        // next launch.
        PageBody.Children.Add(ActionButton("先看看，稍后设置", () => { Home(this, new()); return Task.CompletedTask; }));
    }
}
