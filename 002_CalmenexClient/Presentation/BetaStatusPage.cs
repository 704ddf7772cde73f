using System.Windows;
using System.Windows.Controls;
using Calmenex.Beta;
using Calmenex.Engine;

namespace Calmenex.Presentation;

internal sealed record BetaStatusDefinition(string Tag, string Title);

/// <summary>What the status page shows for each first-run page, and the buttons the flow's actions allow.</summary>
internal static class BetaStatusCatalog
{
    /// <summary>
    /// Present looks up the current page here directly, so every BetaPage the flow can reach needs
    /// an entry. A missing page throws KeyNotFoundException.
    /// </summary>
    internal static readonly IReadOnlyDictionary<BetaPage, BetaStatusDefinition> Definitions = new Dictionary<BetaPage, BetaStatusDefinition>
    {
        [BetaPage.DuplicateInstance] = new("BETA", "客户端已在运行"),
        [BetaPage.EnvironmentCheck] = new("CHECK", "检查电脑环境"),
        [BetaPage.EnvironmentProblem] = new("CHECK", "电脑环境需要处理"),
        [BetaPage.CableConsent] = new("CABLE", "安装虚拟声卡"),
        [BetaPage.CableInstalling] = new("CABLE", "正在处理虚拟声卡"),
        [BetaPage.CableRebootRequired] = new("CABLE", "需要重启电脑"),
        [BetaPage.CableFailed] = new("CABLE", "虚拟声卡未完成"),
        [BetaPage.CableConflict] = new("CABLE", "虚拟声卡冲突"),
        [BetaPage.ServiceInformation] = new("SERVICE", "服务暂不可用"),
        [BetaPage.UpdateRequired] = new("UPDATE", "需要更新"),
        [BetaPage.AccountLoading] = new("ACCOUNT", "正在读取账号"),
    };

    /// <summary>Buttons in display order; a null action is 联系客服 (copy the support group).</summary>
    internal static (string Caption, BetaPageAction? Action)[] Buttons(BetaPagesState state)
    {
        var run = state.View.FirstRun;
        var cable = state.View.Cable.Status;
        List<(string, BetaPageAction?)> buttons = [];
        // On CableFailed the same InstallCable action is labelled as a reinstall.
        if (run.Actions.HasFlag(BetaActions.AgreeCable)) buttons.Add((run.Page == BetaPage.CableFailed ? "重新安装" : "安装虚拟声卡", BetaPageAction.InstallCable));
        if (run.Actions.HasFlag(BetaActions.SkipCable)) buttons.Add(("暂不安装", BetaPageAction.SkipCable));
        // UpdateRequired always offers the download and never turns RefreshService into a retry
        // button, even when that flag is set.
        if (run.Page == BetaPage.UpdateRequired)
        {
            if (run.Actions.HasFlag(BetaActions.CheckUpdates)) buttons.Add(("检查更新", BetaPageAction.CheckUpdates));
            buttons.Add(("前往官网下载", BetaPageAction.DownloadUpdate));
        }
        else if (run.Actions.HasFlag(BetaActions.RefreshService)) buttons.Add(("重试", BetaPageAction.RetryService));
        if (run.Actions.HasFlag(BetaActions.CheckEnvironment)) buttons.Add(("重新检查", BetaPageAction.Recheck));
        // Repair and restore follow the cable status, not the page's actions, so they can appear
        // on any page.
        if (cable.CanRestoreNames) buttons.Add(("修复设备名称", BetaPageAction.RepairCableNames));
        if (cable.CanRemove) buttons.Add(("还原虚拟声卡", BetaPageAction.RestoreCable));
        if (run.Page is BetaPage.CableConsent or BetaPage.CableFailed or BetaPage.CableConflict) buttons.Add(("手动安装指引", BetaPageAction.ManualCableGuide));
        // Support comes last and has no action. Its click is routed to CopyRequested instead of
        // ActionRequested.
        if (run.Actions.HasFlag(BetaActions.ContactSupport)) buttons.Add(("联系客服", null));
        return [.. buttons];
    }
}

/// <summary>Shows the first-run page the flow is on, its notice and problems, with the buttons its actions allow.</summary>
internal sealed class BetaStatusPage : BetaPageView
{
    private readonly ContentControl tag;
    private readonly TextBlock title;
    private readonly TextBlock description;
    private readonly TextBlock issues;
    private readonly TextBlock message;
    private readonly StackPanel actions = new() { Orientation = Orientation.Horizontal };
    private (string Caption, BetaPageAction? Action)[] shown = [];
    internal event Action<BetaPageAction>? ActionRequested;
    internal event Action? CopyRequested;

    internal BetaStatusPage() : base(null)
    {
        tag = PageTag("BETA");
        title = At(Text("", "Text.Title", 54), 74, 186);
        description = At(Text("", "Text.Description", 16), 76, 290);
        description.MaxWidth = 960;
        issues = At(Text("", "Text.Description", 14), 76, 400);
        issues.MaxWidth = 960;
        message = At(Text("", "Text.Description", 14), 76, 520);
        message.MaxWidth = 960;
        At(actions, 76, 561);
    }

    internal void Present(BetaPagesState state, bool busy, string? notice)
    {
        var run = state.View.FirstRun;
        var definition = BetaStatusCatalog.Definitions[run.Page];
        tag.Content = definition.Tag;
        title.Text = definition.Title;
        // The new version is appended only on UpdateRequired and only when one is known.
        SetMessage(description, run.Page == BetaPage.UpdateRequired && state.Update.AvailableVersion is { } version
            ? run.Notice + "\n新版本：" + version : run.Notice);
        // Only checks in the Problem state are listed, one per line.
        SetMessage(issues, string.Join("\n", run.EnvironmentIssues.Where(x => x.State == CheckState.Problem).Select(x => x.Message)));
        SetMessage(message, notice);
        var next = BetaStatusCatalog.Buttons(state);
        // Tuples compare caption and action, so the buttons are rebuilt only when the list really
        // changes. An unchanged list keeps the existing buttons, and their focus, across repeated
        // calls.
        if (!next.SequenceEqual(shown))
        {
            shown = next;
            actions.Children.Clear();
            foreach (var (caption, action) in next)
            {
                // The first button in the list gets the primary style. A null action is named
                // "ContactSupport".
                var button = Button(caption, action?.ToString() ?? "ContactSupport", actions.Children.Count == 0 ? "Button.Primary" : "Button.Text");
                button.Margin = new Thickness(0, 0, 24, 0);
                button.Click += (_, _) => { if (action is { } value) ActionRequested?.Invoke(value); else CopyRequested?.Invoke(); };
                actions.Children.Add(button);
            }
        }
        // The enabled state is reapplied on every call, including when the buttons were not
        // rebuilt.
        foreach (UIElement button in actions.Children) button.IsEnabled = !busy;
    }
}
