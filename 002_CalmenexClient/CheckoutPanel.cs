/*
 * A WPF panel that shows an Alipay checkout page in a locked-down WebView2 and polls the order
 * until payment is confirmed, then invokes the granted callback. On the first Loaded event it
 * starts polling and, alongside that, validates the checkout through CheckoutLink. It then creates
 * a private-mode WebView2 and loads the HTML shell. Navigation handlers admit only the shell and
 * allowed frames, or sandbox cashier pages while the optional account button is in login mode.
 * Poll, the retry button and Dispose share the disposed and polling flags and the lifetime token,
 * and Unloaded disposes the panel.
 */
using System.Text;
using System.IO;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using WebView2 = Microsoft.Web.WebView2.Wpf.WebView2;
using WpfBorder = System.Windows.Controls.Border;
using WpfButton = System.Windows.Controls.Button;
using WpfOrientation = System.Windows.Controls.Orientation;
using WpfStackPanel = System.Windows.Controls.StackPanel;
using WpfTextBlock = System.Windows.Controls.TextBlock;

namespace Calmenex;

internal sealed class CheckoutPanel : WpfStackPanel, IDisposable
{
    private readonly WebView2 browser = new() { Width = 320, Height = 340, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
    private readonly WpfTextBlock display = new() { Text = "正在加载支付宝二维码……", TextWrapping = System.Windows.TextWrapping.Wrap, MaxWidth = 650 };
    private readonly WpfTextBlock status = new() { TextWrapping = System.Windows.TextWrapping.Wrap, MaxWidth = 650, Margin = new(0, 8, 0, 8) };
    private readonly WpfButton retry = new() { Content = "继续查单", IsEnabled = false, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
    /// <summary>
    /// Cancelled by Dispose so a running CheckoutPolling.Run stops when the panel goes away.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private readonly CommerceClient commerce;
    private readonly string order;
    private readonly Action granted;
    /// <summary>
    /// Checked after every await in initialization, because the panel can be unloaded while
    /// WebView2 is still being created.
    /// </summary>
    private bool disposed;
    /// <summary>
    /// Prevents overlapping polls from the Loaded start and the retry button.
    /// </summary>
    private bool polling;
    /// <summary>
    /// Ensures the setup runs once even if Loaded is raised again.
    /// </summary>
    private bool initialized;
    internal CheckoutPanel(CommerceClient commerce, string order, JsonElement? checkout, bool sandbox, Action granted)
    {
        this.commerce = commerce;
        this.order = order;
        this.granted = granted;
        Children.Add(display);
        Children.Add(browser);
        Children.Add(status);
        Children.Add(retry);
        // Non-null only in the sandbox with a login URL that passes CheckoutLink validation, so
        // the account button exists only then.
        var loginUrl = CheckoutLink.SandboxLogin(checkout, sandbox);
        WpfButton? accountButton = null;
        if (loginUrl is not null)
        {
            // Stays disabled until the WebView has loaded the shell, because its handler needs the
            // CoreWebView2 instance.
            accountButton = new() { Content = "用账号密码付款（仅沙箱）", IsEnabled = false, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
            Children.Add(accountButton);
        }
        // A failed attempt must allow an explicit retry without restarting.
        retry.Click += async (_, _) => await Poll().ConfigureAwait(false);
        Loaded += async (_, _) =>
        {
            if (disposed || initialized) return;
            initialized = true;
            // Polling is started without awaiting it and before any browser setup, so the order is
            // still queried when the page fails to load.
            _ = Poll();
        try
        {
            // With no checkout data this message is shown by the InvalidOperationException handler
            // while polling continues.
            if (!checkout.HasValue) throw new InvalidOperationException("收银台状态暂不明确，正在查询原订单，请勿重复付款。");
            var displayUrl = CheckoutLink.Read(checkout.Value, sandbox);
            // Uses a dedicated user data folder under local application data; the InPrivate option
            // below keeps browsing data from persisting there.
            var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "calmenex", "checkout-webview"), null).ConfigureAwait(true);
            if (disposed) return;
            var options = environment.CreateCoreWebView2ControllerOptions();
            options.IsInPrivateModeEnabled = true;
            await browser.EnsureCoreWebView2Async(environment, options).ConfigureAwait(true);
            if (disposed) return;
            var core = browser.CoreWebView2;
            core.Settings.AreHostObjectsAllowed = false;
            core.Settings.IsWebMessageEnabled = false;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreDefaultScriptDialogsEnabled = false;
            core.Settings.IsPasswordAutosaveEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;
            // Popups, external protocol launches, downloads and permission prompts are all
            // refused.
            core.NewWindowRequested += static (_, e) => e.Handled = true;
            core.LaunchingExternalUriScheme += static (_, e) => e.Cancel = true;
            core.DownloadStarting += static (_, e) => e.Cancel = true;
            core.PermissionRequested += static (_, e) => e.State = CoreWebView2PermissionState.Deny;
            var shell = CheckoutNavigation.Html(displayUrl);
            string shellUri = "data:text/html;charset=utf-8;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(shell));
            // The navigation handlers capture this variable and the account button flips it, so
            // they switch allow-lists without being registered again.
            var accountMode = false;
            core.NavigationStarting += (_, e) =>
            {
                e.Cancel = e.Uri != shellUri && !(accountMode && CheckoutNavigation.AllowedSandboxCashier(e.Uri));
                if (e.Cancel) display.Text = "已阻止离开沙箱收银台。请返回扫码方式或联系客服。";
            };
            core.FrameNavigationStarting += (_, e) =>
            {
                // In account mode frames are limited to about:blank and sandbox cashier hosts;
                // otherwise AllowedFrame applies.
                e.Cancel = accountMode ? e.Uri != "about:blank" && !CheckoutNavigation.AllowedSandboxCashier(e.Uri) : !CheckoutNavigation.AllowedFrame(e.Uri);
                if (e.Cancel) display.Text = "支付宝页面请求了不支持的跳转，已保留在应用内。请查单或联系客服。";
            };
            core.FrameNavigationCompleted += (_, e) => { if (!e.IsSuccess) display.Text = "二维码页加载失败，请检查网络后重新进入此订单；查单仍在继续。"; };
            core.NavigateToString(shell);
            display.Text = "请用手机支付宝扫码；付款后天数会自动刷新。";
            if (accountButton is not null)
            {
                accountButton.IsEnabled = true;
                accountButton.Click += (_, _) =>
                {
                    if (disposed) return;
                    accountMode = !accountMode;
                    // Login mode enlarges the view from 320x340 to 650x480 for the full Alipay
                    // page, and toggling back restores the QR size and reloads the shell.
                    browser.Width = accountMode ? 650 : 320;
                    browser.Height = accountMode ? 480 : 340;
                    accountButton.Content = accountMode ? "返回沙箱二维码" : "用账号密码付款（仅沙箱）";
                    display.Text = accountMode
                        ? "仅沙箱：在支付宝页面选择账号登录，输入沙箱买家登录密码；付款用沙箱支付密码。请勿输入真实账号。"
                        : "请用沙箱支付宝扫码；付款后天数会自动刷新。";
                    // Navigate the primary Alipay page without exposing a browser or automating credentials.
                    if (accountMode) core.Navigate(loginUrl!.AbsoluteUri); else core.NavigateToString(shell);
                };
            }
        }
        catch (WebView2RuntimeNotFoundException)
        {
            // Each handler checks disposed so a closed panel is not updated.
            if (!disposed) display.Text = "缺少 Microsoft Edge WebView2 Runtime，请安装后重新进入订单。查单仍在继续。";
        }
        catch (InvalidOperationException exception)
        {
            if (!disposed) display.Text = exception.Message;
        }
        catch
        {
            // No normal-browser fallback: opening a system browser creates
            // cross-process Referer/history/autofill risk.
            if (!disposed) display.Text = "二维码页面未能加载，请联系客服。查单仍在继续，不会打开外部浏览器。";
        }
        };
        Unloaded += (_, _) => Dispose();
    }
    private async Task Poll()
    {
        // A second call while one poll runs returns at once; retry stays disabled until the poll
        // ends.
        if (disposed || polling) return;
        polling = true;
        retry.IsEnabled = false;
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, where granted runs and status and
            // retry are updated. The query maps a missing state to UNKNOWN, and the heartbeat
            // throws when the session is no longer logged in.
            var ok = await CheckoutPolling.Run(
                async () => { var result = await commerce.Query(order); return result.GetProperty("state").GetString() ?? "UNKNOWN"; },
                async () => { await commerce.Heartbeat(false, true); if (!commerce.LoggedIn) throw new InvalidOperationException("登录已失效，请重新登录后查单。"); },
                message => status.Text = message, lifetime.Token).ConfigureAwait(true);
            // granted runs only when Run returns true and the panel has not been disposed.
            if (ok && !disposed) granted();
        }
        catch (OperationCanceledException) { }
        finally { polling = false; if (!disposed) retry.IsEnabled = true; }
    }
    public void Dispose()
    {
        // Unloaded may fire more than once, so repeated calls return early.
        if (disposed) return;
        disposed = true;
        lifetime.Cancel();
        browser.Dispose();
    }
}
