/*
 * Builds the recovery page shown when the client failed to initialize or lost its connection. One
 * flag chooses the tag, title, message and primary button text. Both buttons report through the
 * supplied close callback: true to reopen, false to exit. SupportContact copies the support number
 * through a caller-supplied action, and falls back to a dialog if that fails.
 */
using Calmenex.Engine;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Calmenex.Presentation;
internal sealed class ClientRecoveryPage : BetaPageView
{
    internal Button Reopen { get; }
    internal Button Exit { get;}
    internal ClientRecoveryPage(Action<bool> close, bool initializationFailure = false)
        : base(initializationFailure ? "SETUP" : "CONNECTION")
    {
        PageTag(initializationFailure ? "SETUP" : "CONNECTION", 74, 132);
        At(Text(initializationFailure ? "客户端启动失败" : "连接暂不可用", "Text.Title", 60), 74, 195);
        At(Text(initializationFailure ? "音频引擎未能初始化。请重试；若仍有问题，请联系 QQ 群 100200300。"
            : "请重新打开客户端。若仍有问题，请联系 QQ 群 100200300。", "Text.Description", 16), 76, 314);
        Reopen = At(Button(initializationFailure ? "重试" : "重新打开客户端", "ReopenClient", "Button.Primary", 210), 76, 561);
        Exit = At(Button("退出", "ExitClient", "Button.Text", 0), 318, 570);
        // true asks for a reopen or retry, false asks to exit.
        Reopen.Click += (_, _) => close(true); Exit.Click += (_, _) => close(false);
    }
    internal static void Close(bool restart)
    {
        // Does nothing when the current application is not App, including when there is none.
        if (Application.Current is App app) app.CloseForRecovery(restart);
    }
}

internal static class SupportContact
{
    internal const string Number = "100200300";
    /// <summary>
    /// Returns true only when copy succeeds. On failure it records the exception and opens a
    /// non-modal window (Show, not ShowDialog) with the number in a read-only box, then returns
    /// false.
    /// </summary>
    internal static bool Copy(Window owner, Action<string> copy)
    {
        try { copy(Number); return true; }
        catch (Exception exception) { StateReadDiagnostics.Record(nameof(SupportContact) + "." + nameof(Copy), exception); }
        StackPanel panel = new StackPanel { Margin = new Thickness(24) }; panel.Children.Add(new TextBlock
        {
            Text = "无法复制，请手动复制 QQ 群号：", Margin = new Thickness(0, 0, 0, 12)
        });
        panel.Children.Add(new TextBox { Text = Number, IsReadOnly = true, FontSize = 22 });
        Window dialog = new Window { Owner = owner, Title = "联系客服", Content = panel, Width = 380, Height = 160, WindowStartupLocation = WindowStartupLocation.CenterOwner }; dialog.Show();
        return false;
    }
}
