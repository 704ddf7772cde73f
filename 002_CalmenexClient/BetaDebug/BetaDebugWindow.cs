/*
 * A WPF tool window for beta debugging: toggle recording, mark a moment, export a problem bundle.
 * All three buttons go through Run, which allows one action at a time, shows any exception message
 * filtered by BetaDebugFiles.Text, and refreshes the controls before and after. Recording changes
 * and notices from IBetaDebugActions may arrive on any thread and are queued onto the window's
 * dispatcher. A user close only hides the window; Shutdown unsubscribes and really closes it.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace Calmenex.BetaDebug;

/// <summary>调试工具（内测）: start/stop the recording, mark a moment, export a problem bundle to a folder. Closing only hides it; <see cref="Shutdown"/> closes it.</summary>
internal sealed class BetaDebugWindow : Window
{
    readonly IBetaDebugActions actions;
    readonly TextBlock status = new() { Margin = new(0, 0, 0, 12), TextWrapping = TextWrapping.Wrap };
    readonly TextBlock notice = new() { Margin = new(0, 12, 0, 0), TextWrapping = TextWrapping.Wrap };
    readonly Button toggle = new() { Margin = new(0, 0, 0, 8), Padding = new(8, 4, 8, 4) };
    readonly Button mark = new() { Content = "标记此刻", Margin = new(0, 0, 0, 8), Padding = new(8, 4, 8, 4) };
    readonly Button export = new() { Content = "导出问题包…", Padding = new(8, 4, 8, 4) };
    /// <summary>
    /// busy blocks overlapping actions; closing tells a real close by Shutdown apart from a user
    /// close, which only hides.
    /// </summary>
    bool busy, closing;

    internal BetaDebugWindow(IBetaDebugActions actions)
    {
        this.actions = actions;
        Title = "调试工具（内测）"; Width = 420; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
        var panel = new StackPanel { Margin = new(16) };
        foreach (UIElement child in new UIElement[] { status, toggle, mark, export, notice }) panel.Children.Add(child);
        Content = panel;
        // The handlers are async void lambdas, so every failure must be caught inside Run or it
        // would escape on the dispatcher.
        toggle.Click += async (_, _) => await Run(actions.ToggleRecordingAsync);
        mark.Click += async (_, _) => await Run(async () => Say(await actions.MarkAsync() ? "已标记此刻。" : "未在录音，未标记。"));
        export.Click += async (_, _) => await Run(Export);
        actions.RecordingChanged += Changed;
        actions.Notice += Noticed;
        Refresh();
    }

    async Task Export()
    {
        // The export is prepared before the folder dialog, and Refresh updates the recording count
        // it may change. Cancelling the dialog returns without exporting.
        await actions.PrepareExportAsync();
        Refresh();
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "选择问题包保存位置" };
        if (dialog.ShowDialog(this) != true) return;
        Say("正在导出……");
        var result = await actions.ExportAsync(dialog.FolderName);
        Say($"已导出 {result.Paths.Length} 个分包（{result.RecordingCount} 段录音）到：{dialog.FolderName}。请把全部分包一起发送。");
    }

    async Task Run(Func<Task> action)
    {
        // A click during a running action is dropped, not queued.
        if (busy) return;
        busy = true; Refresh();
        try { await action(); }
        catch (Exception error) { Say(BetaDebugFiles.Text(error.Message)); }
        finally { busy = false; Refresh(); }
    }

    void Refresh()
    {
        bool recording = actions.IsRecording;
        status.Text = (recording ? "正在录音（原始与处理后两路）。" : "未在录音。") + $"本次已有 {actions.RecordingCount} 段录音。";
        toggle.Content = recording ? "停止录音" : "开始录音";
        toggle.IsEnabled = export.IsEnabled = !busy;
        // Marking needs both an idle window and an active recording; toggle and export only need
        // idle.
        mark.IsEnabled = !busy && recording;
    }

    void Say(string text) => notice.Text = text;
    /// <summary>
    /// BeginInvoke lets the events be raised from non-UI threads without touching controls there.
    /// </summary>
    void Changed() => Dispatcher.BeginInvoke(Refresh);
    void Noticed(string text) => Dispatcher.BeginInvoke(() => Say(text));

    protected override void OnClosing(CancelEventArgs e)
    {
        // Cancelling and hiding keeps the window and its event subscriptions alive so it can be
        // shown again.
        if (!closing) { e.Cancel = true; Hide(); }
        base.OnClosing(e);
    }

    internal void Shutdown()
    {
        // Repeated calls do nothing, so the handlers are removed only once.
        if (closing) return;
        closing = true;
        actions.RecordingChanged -= Changed;
        actions.Notice -= Noticed;
        Close();
    }
}
