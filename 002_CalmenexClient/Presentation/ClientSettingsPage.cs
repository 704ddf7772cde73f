using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace Calmenex.Presentation;

/// <summary>设置: start with Windows, the version, update check / download / apply, and the feedback entry.</summary>
internal sealed class ClientSettingsPage : BetaPageView
{
    private readonly TextBlock version;
    private readonly TextBlock update;
    private readonly TextBlock startupNotice;
    private readonly TextBlock message;
    /// <summary>
    /// Set while Present writes the checkbox, so the Click handler does not echo that state back as
    /// a user request.
    /// </summary>
    private bool projecting;
    internal CheckBox AutoStart { get; }
    internal Button CheckUpdates { get; }
    internal Button ApplyUpdate { get; }
    internal Button DownloadUpdate { get; }
    internal Button Feedback { get; }
    internal event Action<bool>? AutoStartRequested;
    internal event Action<BetaPageAction>? ActionRequested;
    internal event Action? FeedbackRequested;

    internal ClientSettingsPage() : base("SETTINGS")
    {
        PageTag("SETTINGS", 74, 132);
        At(Text("设置", "Text.Title", 60), 74, 186);
        Line(294);
        At(Text("开机自动启动", "Text.Body", 21), 76, 329);
        AutoStart = At(new CheckBox { Name = "AutoStart", VerticalAlignment = VerticalAlignment.Center }, 1020, 335);
        AutomationProperties.SetName(AutoStart, "开机自动启动");
        AutoStart.Click += (_, _) => { if (!projecting) AutoStartRequested?.Invoke(AutoStart.IsChecked == true); };
        startupNotice = At(Text("", "Text.Description", 14), 76, 366);
        Line(404);
        At(Text("版本", "Text.Body", 21), 76, 438);
        version = At(Text("", "Text.Description", 16), 280, 441);
        update = At(Text("", "Text.Description", 14), 76, 476);
        update.MaxWidth = 600;
        CheckUpdates = At(Button("检查更新", "CheckUpdates"), 700, 437);
        CheckUpdates.Click += (_, _) => ActionRequested?.Invoke(BetaPageAction.CheckUpdates);
        // Apply and download share the same spot. Present shows at most one of them.
        ApplyUpdate = At(Button("立即更新", "ApplyUpdate", "Button.Primary", 140), 860, 430);
        ApplyUpdate.Click += (_, _) => ActionRequested?.Invoke(BetaPageAction.ApplyUpdate);
        DownloadUpdate = At(Button("前往官网下载", "DownloadUpdate"), 860, 437);
        DownloadUpdate.Click += (_, _) => ActionRequested?.Invoke(BetaPageAction.DownloadUpdate);
        Line(524);
        At(Text("问题反馈", "Text.Body", 21), 76, 558);
        Feedback = At(Button("打开反馈工具", "OpenFeedback"), 700, 557);
        Feedback.Click += (_, _) => FeedbackRequested?.Invoke();
        message = At(Text("", "Text.Description", 14), 76, 620);
        message.MaxWidth = 960;
    }

    internal void Present(BetaPagesState state, bool busy, string? notice)
    {
        projecting = true;
        AutoStart.IsChecked = state.AutoStart;
        projecting = false;
        AutoStart.IsEnabled = !busy;
        SetMessage(startupNotice, state.StartupNotice);
        version.Text = state.Version;
        // When a version is available it is appended to the status in parentheses.
        SetMessage(update, state.Update.AvailableVersion is { } next ? state.Update.Status + "（新版本 " + next + "）" : state.Update.Status);
        // Checking needs both an idle page and the flow's CheckUpdates action.
        CheckUpdates.IsEnabled = !busy && state.View.FirstRun.Actions.HasFlag(Beta.BetaActions.CheckUpdates);
        // Apply shows only when CanApply is set. Download shows only when a version is available
        // but cannot be applied.
        ApplyUpdate.Visibility = state.Update.CanApply ? Visibility.Visible : Visibility.Collapsed;
        // Visibility decides whether apply is offered; enabled state follows only busy.
        ApplyUpdate.IsEnabled = !busy;
        DownloadUpdate.Visibility = state.Update.AvailableVersion != null && !state.Update.CanApply ? Visibility.Visible : Visibility.Collapsed;
        // Feedback follows availability alone and stays usable while busy.
        Feedback.IsEnabled = state.FeedbackAvailable;
        SetMessage(message, notice);
    }
}
