/*
 * Hosts the client's main window, its pages, the tray icon and the tray context menu, and passes
 * user actions out through events instead of acting on them itself. Navigation builds a fresh page
 * from a registered factory each time and forces the Login page until LoggedIn is set. Closing
 * normally only hides the window to the tray. The owner has to call CompleteExit, usually after
 * ExitRequested, to really close it, and Dispose then removes the tray icon. ShowBanner sets the
 * account banner and shifts the page content down by the banner's height.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;

namespace Calmenex.Presentation;

public partial class ShellWindow : Window, IDisposable
{
    /// <summary>
    /// Null when the window is built with createTray false, which is why Dispose uses a
    /// null-conditional call.
    /// </summary>
    private readonly System.Windows.Forms.NotifyIcon? tray;
    /// <summary>
    /// Factories run on every Navigate call, so each visit gets a new page element rather than a
    /// cached one.
    /// </summary>
    private readonly Dictionary<ClientPage, Func<FrameworkElement>> pages = [];
    private readonly MenuItem debugMenu;
    /// <summary>
    /// Backing delegate for DebugToolRequested. The debug menu item is enabled only while this has
    /// subscribers.
    /// </summary>
    private Action? debugToolRequested;
    /// <summary>
    /// Stored next to BannerKind so that a repeated ShowBanner call with the same kind and
    /// timestamp can return early.
    /// </summary>
    private long? bannerTrialEndsAt;
    /// <summary>
    /// Set only by CompleteExit. OnClosing reads it to choose between hiding and really closing.
    /// </summary>
    private bool exiting;
    private bool disposed;
    public event Action<ClientPage>? PageRequested;
    public event Action? ExitRequested;
    public event Action<AccountBannerKind>? BannerActionRequested;
    /// <summary>
    /// Adding a handler enables the menu item. Removing one disables it only once no handlers
    /// remain.
    /// </summary>
    public event Action? DebugToolRequested
    {
        add
        {
            debugToolRequested += value;
            debugMenu.IsEnabled = true;
        }
        remove
        {
            debugToolRequested -= value;
            debugMenu.IsEnabled = debugToolRequested != null;
        }
    }
    /// <summary>
    /// Availability is just whether the item is in the tray menu. Index 1 puts it between the open
    /// item and the quit item, and the check stops it from being inserted twice.
    /// </summary>
    public bool DebugToolAvailable
    {
        get => TrayMenu.Items.Contains(debugMenu);
        set
        {
            if (value && !DebugToolAvailable) TrayMenu.Items.Insert(1, debugMenu);
            else if (!value) TrayMenu.Items.Remove(debugMenu);
        }
    }
    public bool LoggedIn { get; set; }
    /// <summary>
    /// With the default of false, RequestExit never shows the confirmation and raises ExitRequested
    /// at once.
    /// </summary>
    public Func<bool> GameAudioIsFlowing { get; set; } = () => false;
    public ClientPage CurrentPage { get; private set; } = ClientPage.Login;
    public AccountBannerKind BannerKind { get; private set; }
    public ContextMenu TrayMenu { get; }

    public ShellWindow() : this(true) { }

    public ShellWindow(bool createTray)
    {
        InitializeComponent();
        Icon = BrandIcon.WindowIcon;
        // TrayMenu must exist before DebugToolAvailable is set below, because that setter reads
        // and edits its Items.
        TrayMenu = new ContextMenu { Style = (Style)FindResource("TrayMenu") };
        var openItem = new MenuItem { Header = "打开主界面", Style = (Style)FindResource("TrayMenu.Item") };
        openItem.Click += (_, _) => OpenFromTray();
        var quitItem = new MenuItem { Header = "退出", Style = (Style)FindResource("TrayMenu.Item") };
        quitItem.Click += (_, _) => RequestExit();
        // Starts disabled, and stays so until something subscribes to DebugToolRequested.
        debugMenu = new MenuItem { Header = "调试工具（内测）", Style = (Style)FindResource("TrayMenu.Item"), IsEnabled = false };
        debugMenu.Click += (_, _) => debugToolRequested?.Invoke();
        TrayMenu.Items.Add(openItem);
        TrayMenu.Items.Add(quitItem);
        DebugToolAvailable = true;
        // The native window handle exists only from SourceInitialized on, so rounding is applied
        // here and not in the constructor.
        SourceInitialized += (_, _) => WindowAppearance.TryRound(new WindowInteropHelper(this).Handle, false);
        // The popup gets its own HWND each time it opens. IntPtr.Zero is passed when no HwndSource
        // is found.
        TrayMenu.Opened += (_, _) => WindowAppearance.TryRound(PresentationSource.FromVisual(TrayMenu) is HwndSource source ? source.Handle : IntPtr.Zero, true);
        if (createTray)
        {
            tray = new System.Windows.Forms.NotifyIcon
            {
                Icon = BrandIcon.TrayIcon(),
                Text = "calmenex",
                Visible = true
            };
            tray.DoubleClick += (_, _) => Dispatcher.Invoke(OpenFromTray);
            tray.MouseUp += (_, e) =>
            {
                // Only the right button opens the menu, placed at the cursor. A left double-click
                // restores the window instead.
                if (e.Button == System.Windows.Forms.MouseButtons.Right)
                    Dispatcher.Invoke(() => { TrayMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint; TrayMenu.IsOpen = true; });
            };
        }
        Closing += OnClosing;
        Closed += (_, _) => Dispose();
        // Escape while the exit confirmation is showing works like the cancel button. Marking it
        // handled keeps the key from going any further.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape && ModalLayer.Visibility == Visibility.Visible)
            {
                CancelExitClick(this, new RoutedEventArgs());
                e.Handled = true;
            }
        };
    }

    /// <summary>
    /// Registering a page again replaces its earlier factory. A null factory throws.
    /// </summary>
    public void RegisterPage(ClientPage page, Func<FrameworkElement> factory)
    {
        pages[page] = factory ?? throw new ArgumentNullException(nameof(factory));
    }

    /// <summary>
    /// Sound, Account and Settings have tabs. Login and Tutorial leave every tab unchecked. An
    /// unregistered page shows an empty Grid, and PageRequested is still raised for it.
    /// </summary>
    public void Navigate(ClientPage page)
    {
        if (!LoggedIn)
        {
            page = ClientPage.Login;
        }
        CurrentPage = page;
        SoundTab.IsChecked = page == ClientPage.Sound;
        AccountTab.IsChecked = page == ClientPage.Account;
        SettingsTab.IsChecked = page == ClientPage.Settings;
        PageHost.Content = pages.TryGetValue(page, out var factory) ? factory() : new Grid();
        PageRequested?.Invoke(page);
    }

    public void OpenFromTray()
    {
        Show();
        WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>
    /// With autoStart the window stays hidden and only the tray icon shows.
    /// </summary>
    public void Start(bool autoStart)
    {
        Navigate(LoggedIn ? ClientPage.Sound : ClientPage.Login);
        if (!autoStart)
        {
            Show();
        }
    }

    public void ShowBanner(AccountBannerKind kind, long? trialEndsAt = null)
    {
        // A TrialEnding banner with no timestamp, or one outside 1 to 253402300799 seconds,
        // becomes None. That keeps TrialEndText's FromUnixTimeSeconds call inside the range it
        // accepts.
        if (kind == AccountBannerKind.TrialEnding
            && (trialEndsAt is not { } end || end <= 0 || end > 253402300799))
            kind = AccountBannerKind.None;
        if (BannerKind == kind && bannerTrialEndsAt == trialEndsAt)
            return;
        bannerTrialEndsAt = trialEndsAt;
        BannerKind = kind;
        (BannerText.Text, BannerAction.Content) = kind switch
        {
            AccountBannerKind.Expired => ("内测已结束，已恢复原声", "联系客服"),
            AccountBannerKind.OtherComputer => ("账号在另一台电脑登录", "重新登录"),
            AccountBannerKind.Offline => ("网络断开，已恢复原声", "重试"),
            AccountBannerKind.UpdateRequired => ("需要更新到新版本", "更新"),
            AccountBannerKind.TrialEnding => (TrialEndText((long)trialEndsAt!), ""),
            _ => ("", ""),
        };
        // The action button hides when its caption is empty, as for TrialEnding and None.
        BannerAction.Visibility = (string)BannerAction.Content == "" ? Visibility.Collapsed : Visibility.Visible;
        Banner.Visibility = kind == AccountBannerKind.None ? Visibility.Collapsed : Visibility.Visible;
        LayoutBanner();
    }

    /// <summary>
    /// The optional parameters let this also act as a SizeChanged handler. A 40-unit banner shifts
    /// the page by 28. An 8-unit banner gives 0, because of the floor.
    /// </summary>
    private void LayoutBanner(object? sender = null, SizeChangedEventArgs? e = null)
    {
        PageShift.Y = Banner.Visibility == Visibility.Visible
            ? Math.Max(0, Banner.ActualHeight - 12) : 0;
    }

    private static string TrialEndText(long endsAt)
    {
        // Only the local month and day are shown. The year and time are dropped.
        var date = DateTimeOffset.FromUnixTimeSeconds(endsAt).ToLocalTime();
        return $"内测将于 {date.Month} 月 {date.Day} 日结束";
    }

    /// <summary>
    /// The window never closes itself here. The listener for ExitRequested is expected to call
    /// CompleteExit.
    /// </summary>
    public void RequestExit()
    {
        if (GameAudioIsFlowing())
        {
            ModalLayer.Visibility = Visibility.Visible;
            CancelExit.Focus();
        }
        else
        {
            ExitRequested?.Invoke();
        }
    }

    public void CompleteExit()
    {
        // Must be set before Close so that OnClosing does not cancel this close.
        exiting = true;
        Close();
    }

    private void ConfirmExitClick(object sender, RoutedEventArgs e)
    {
        ModalLayer.Visibility = Visibility.Collapsed;
        ExitRequested?.Invoke();
    }

    private void CancelExitClick(object sender, RoutedEventArgs e)
    {
        ModalLayer.Visibility = Visibility.Collapsed;
    }

    private void InvokeBannerAction(object sender, RoutedEventArgs e)
    {
        BannerActionRequested?.Invoke(BannerKind);
    }

    /// <summary>
    /// Every close that does not come through CompleteExit, CloseToTray included, is cancelled and
    /// only hides the window.
    /// </summary>
    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (!exiting)
        {
            e.Cancel = true;
            Hide();
        }
    }

    private void NavigateSound(object sender, RoutedEventArgs e) => Navigate(ClientPage.Sound);
    private void NavigateAccount(object sender, RoutedEventArgs e) => Navigate(ClientPage.Account);
    private void NavigateSettings(object sender, RoutedEventArgs e) => Navigate(ClientPage.Settings);
    private void NavigateTutorial(object sender, RoutedEventArgs e) => Navigate(ClientPage.Tutorial);
    private void Minimize(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void CloseToTray(object sender, RoutedEventArgs e) => Close();
    private void DragHeader(object sender, MouseButtonEventArgs e)
    {
        // Dragging starts only when the press lands on a Canvas, so presses on header buttons are
        // not turned into window drags.
        if (e.OriginalSource is System.Windows.Controls.Canvas && e.LeftButton == MouseButtonState.Pressed)
            DragMove();
    }
    /// <summary>
    /// Safe to call more than once. It closes any open tray menu and removes the tray icon, but
    /// does not close the window.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        TrayMenu.IsOpen = false;
        tray?.Dispose();
    }
}
