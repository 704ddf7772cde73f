/*
 * Builds a fixed-position account page with a password-change dialog and a logout-confirmation
 * dialog, and turns button clicks, field edits and Escape into events for a caller. The page holds
 * no account logic of its own: the caller pushes state in through Present and opens or closes the
 * dialogs with ShowPassword and ShowLogoutConfirmation. The busy flag, set only by Present,
 * disables input and freezes error clearing while a request is in flight. Submit checks the form
 * locally and raises PasswordChangeRequested. A failure coming back through Present is shown under
 * the field it names.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Calmenex.Presentation;

internal sealed class MyAccountPage : BetaPageView
{
    private readonly TextBlock name;
    private readonly TextBlock cutoff;
    private readonly TextBlock status;
    private readonly TextBlock passwordStatus;
    private readonly TextBlock oldError;
    private readonly TextBlock newError;
    private readonly TextBlock confirmationError;

    /// <summary>
    /// The failure currently on screen, or null. Edited reads its Field to decide whether an edit
    /// should wipe the message.
    /// </summary>
    private Beta.BetaAccountException passwordFailure;
    /// <summary>
    /// Set only by Present; while true, inputs are disabled, Escape is ignored and edits do not
    /// clear errors.
    /// </summary>
    private bool busy;

    internal Button ChangePassword { get; }
    internal Button CopySupport { get; }
    internal Button Logout { get; }
    internal Grid PasswordModal { get; }
    internal PasswordBox OldPassword { get; }
    internal PasswordBox NewPassword { get; }
    internal PasswordBox NewConfirmation { get; }
    internal Button CancelPassword { get; }
    internal Button SubmitPassword { get; }
    internal Grid LogoutModal { get; }
    internal Button CancelLogout { get; }
    internal Button ConfirmLogout { get; }

    internal event Action CopyRequested;

    internal event Action LogoutRequested;

    internal event Action CancelLogoutRequested;

    internal event Action ConfirmLogoutRequested;

    internal event Action PasswordRequested;

    internal event Action CancelPasswordRequested;

    internal event Action ErrorCleared;

    internal event Action<Beta.BetaPasswordChangeRequest> PasswordChangeRequested;

    internal bool PasswordVisible => PasswordModal.Visibility == Visibility.Visible;

    internal bool LogoutConfirmationVisible => LogoutModal.Visibility == Visibility.Visible;

    internal bool ModalVisible => PasswordVisible || LogoutConfirmationVisible;

    internal MyAccountPage() : base("ACCOUNT")
    {
        PageTag("ACCOUNT", 74, 132);
        At(Text("我的", "Text.Title", 60), 74, 186);
        Line(294, 74, 972);
        name = At(Text("内测账号", "Text.Body", 28), 76, 329);
        name.MaxWidth = 340;
        cutoff = At(Text("内测账号 · 截止日待定", "Text.Body", 24), 76, 388);
        cutoff.MaxWidth = 340;
        // Starts disabled (see below) until a Present call reports a logged-in account.
        ChangePassword = At(Button("修改密码", "OpenPasswordChange", "Button.Text"), 474, 329);
        ChangePassword.Click += delegate { PasswordRequested?.Invoke(); };
        status = At(Text(string.Empty, "Text.Description"), 474, 374);
        status.MaxWidth = 565;
        Line(414, 474, 570);
        At(Text("联系客服", "Text.Body", 21), 474, 448);
        At(Text("QQ 群 " + SupportContact.Number, "Text.Description", 16), 680, 451);
        CopySupport = At(Button("复制", "CopySupportGroup", "Button.Text"), 1009, 447);
        CopySupport.Click += delegate { CopyRequested?.Invoke(); };
        Description("注销账号也请联系客服。", 474, 489, 560);
        Line(537, 474, 570);
        Logout = At(Button("退出登录", "LogoutAccount", "Button.Text"), 474, 574);
        Logout.Click += delegate { LogoutRequested?.Invoke(); };
        LogoutModal = Modal("LogoutConfirmation");
        StackPanel logoutPanel = Panel(LogoutModal, 590);
        logoutPanel.Children.Add(Text("退出登录", "Text.Body", 28));
        TextBlock description = Text("退出后需要重新输入账号和密码", "Text.Description", 16);
        description.Margin = new Thickness(0, 18, 0, 28);
        logoutPanel.Children.Add(description);
        StackPanel actions = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        CancelLogout = Button("取消", "CancelLogout", "Button.Primary", 140);
        CancelLogout.Margin = new Thickness(0, 0, 14, 0);
        // Both Enter and Escape land on Cancel rather than on the confirming button.
        CancelLogout.IsDefault = true;
        CancelLogout.IsCancel = true;
        ConfirmLogout = Button("退出登录", "ConfirmLogout", "Button.Text", 140);
        actions.Children.Add(CancelLogout);
        actions.Children.Add(ConfirmLogout);
        logoutPanel.Children.Add(actions);
        CancelLogout.Click += delegate { CancelLogoutRequested?.Invoke(); };
        ConfirmLogout.Click += delegate { ConfirmLogoutRequested?.Invoke(); };

        PasswordModal = Modal("PasswordChange");
        StackPanel passwordPanel = Panel(PasswordModal, 650);
        passwordPanel.Children.Add(Text("修改密码", "Text.Body", 28));
        OldPassword = PasswordField(passwordPanel, "旧密码", "OldPassword", out oldError);
        NewPassword = PasswordField(passwordPanel, "新密码", "NewPassword", out newError);
        NewConfirmation = PasswordField(passwordPanel, "确认新密码", "ConfirmNewPassword", out confirmationError);
        passwordStatus = Text(string.Empty, "Text.Description", 12);
        passwordStatus.MaxWidth = 574;
        passwordStatus.MinHeight = 20;
        passwordStatus.Margin = new Thickness(0, 4, 0, 12);
        passwordPanel.Children.Add(passwordStatus);
        StackPanel passwordActions = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        CancelPassword = Button("取消", "CancelPasswordChange", "Button.Text");
        CancelPassword.Margin = new Thickness(0, 0, 24, 0);
        CancelPassword.IsCancel = true;
        SubmitPassword = Button("修改密码", "SubmitPasswordChange", "Button.Primary", 160);
        SubmitPassword.IsDefault = true;
        passwordActions.Children.Add(CancelPassword);
        passwordActions.Children.Add(SubmitPassword);
        passwordPanel.Children.Add(passwordActions);
        ChangePassword.IsEnabled = false;
        CancelPassword.Click += delegate { CancelPasswordRequested?.Invoke(); };
        SubmitPassword.Click += delegate { Submit(); };
        OldPassword.PasswordChanged += delegate { Edited(Beta.BetaInputField.OldPassword); };
        NewPassword.PasswordChanged += delegate { Edited(Beta.BetaInputField.NewPassword); };
        NewConfirmation.PasswordChanged += delegate { Edited(Beta.BetaInputField.NewConfirmation); };

        // Escape closes whichever dialog is open, the password dialog first. It does nothing while
        // busy or when no dialog is shown, and it marks the key handled only when it acted.
        PreviewKeyDown += delegate (object _, System.Windows.Input.KeyEventArgs e)
        {
            if (busy || e.Key != System.Windows.Input.Key.Escape || !ModalVisible)
            {
                return;
            }
            if (PasswordVisible)
            {
                CancelPasswordRequested?.Invoke();
            }
            else
            {
                CancelLogoutRequested?.Invoke();
            }
            e.Handled = true;
        };
    }

    /// <summary>
    /// Adds a collapsed, partly transparent full-page layer to Root. Tab navigation cycles inside
    /// it, so keyboard focus cannot leave the open dialog.
    /// </summary>
    private Grid Modal(string name)
    {
        Grid modal = new()
        {
            Name = name,
            Background = new SolidColorBrush(Color.FromArgb(179, 8, 9, 10)),
            Visibility = Visibility.Collapsed,
        };
        Root.Children.Add(modal);
        System.Windows.Input.KeyboardNavigation.SetTabNavigation(modal, System.Windows.Input.KeyboardNavigationMode.Cycle);
        return modal;
    }

    /// <summary>
    /// Wraps a new StackPanel in a centred Border of the given width inside the modal and returns
    /// the panel for the caller to fill.
    /// </summary>
    private StackPanel Panel(Grid modal, double width)
    {
        Border border = new()
        {
            Width = width,
            Style = (Style)FindResource("Dialog.Panel"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        StackPanel panel = new();
        border.Child = panel;
        modal.Children.Add(border);
        return panel;
    }

    /// <summary>
    /// Appends a caption, a password box (at most 64 characters) and an empty error line to the
    /// form. The error line is returned through the out parameter so the constructor can keep it in
    /// a readonly field.
    /// </summary>
    private PasswordBox PasswordField(StackPanel form, string label, string name, out TextBlock error)
    {
        TextBlock caption = Text(label, "Text.Description");
        caption.Margin = new Thickness(0, 16, 0, 6);
        form.Children.Add(caption);
        PasswordBox field = new()
        {
            Name = name,
            Style = (Style)FindResource("Input.Password"),
            Height = 42,
            FontSize = 22,
            Padding = new Thickness(0, 3, 0, 4),
            MaxLength = 64,
        };
        System.Windows.Automation.AutomationProperties.SetName(field, label);
        form.Children.Add(field);
        error = Text(string.Empty, "Text.Description", 12);
        // The minimum height keeps space reserved, so showing a message does not shift the fields
        // below.
        error.MinHeight = 18;
        error.MaxWidth = 574;
        error.Margin = new Thickness(0, 3, 0, 0);
        form.Children.Add(error);
        return field;
    }

    /// <summary>
    /// Clears the shown failure unless it belongs to a different field, so editing Old Password
    /// keeps a New Password message in place. A failure on Account, or on a field the switch in
    /// ShowPasswordFailure does not map, is cleared by any edit. The submit button is re-evaluated
    /// either way.
    /// </summary>
    private void Edited(Beta.BetaInputField field)
    {
        if (!busy && (passwordFailure == null || passwordFailure.Field == field || passwordFailure.Field == Beta.BetaInputField.Account))
        {
            ClearPasswordFailure();
            ErrorCleared?.Invoke();
        }
        EnableSubmit();
    }

    /// <summary>
    /// Submit is allowed only when not busy and all three boxes are non-empty. This is a length
    /// check only; content rules are applied in Submit.
    /// </summary>
    private void EnableSubmit()
    {
        SubmitPassword.IsEnabled = !busy
            && OldPassword.Password.Length > 0
            && NewPassword.Password.Length > 0
            && NewConfirmation.Password.Length > 0;
    }

    private void ClearPasswordFailure()
    {
        passwordFailure = null;
        // Empties all three per-field error lines and the general status line together.
        foreach (TextBlock item in new[] { oldError, newError, confirmationError, passwordStatus })
        {
            item.Text = string.Empty;
            item.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Picks the error line by failure.Field. Any field without its own line, including Account,
    /// falls through to passwordStatus, the line below the three boxes.
    /// </summary>
    private void ShowPasswordFailure(Beta.BetaAccountException failure)
    {
        ClearPasswordFailure();
        passwordFailure = failure;
        TextBlock target = failure.Field switch
        {
            Beta.BetaInputField.OldPassword => oldError,
            Beta.BetaInputField.NewPassword => newError,
            Beta.BetaInputField.NewConfirmation => confirmationError,
            _ => passwordStatus,
        };
        SetMessage(target, failure.PublicMessage);
    }

    /// <summary>
    /// The guard also covers Enter through IsDefault when the dialog is hidden or the form is
    /// incomplete.
    /// </summary>
    private void Submit()
    {
        if (!SubmitPassword.IsEnabled || !PasswordVisible)
        {
            return;
        }
        ClearPasswordFailure();
        try
        {
            // BetaAccountRules runs before the confirmation comparison. So with a rule failure and
            // a mismatch together, only the rule failure is shown. With old "a", new "x1" and
            // confirmation "x2", and no rule failure, the mismatch message goes under the
            // confirmation box.
            Beta.BetaPasswordChangeRequest request = new(OldPassword.Password, NewPassword.Password);
            Beta.BetaAccountRules.ChangePassword(request);
            // Ordinal comparison, so strings that differ only in case or culture-equivalent forms
            // count as different.
            if (!string.Equals(NewPassword.Password, NewConfirmation.Password, StringComparison.Ordinal))
            {
                throw new Beta.BetaAccountException("两次输入的密码不一致", Beta.BetaInputField.NewConfirmation);
            }
            // Raised only when no check threw. The page does not set busy itself; it waits for the
            // caller's next Present.
            PasswordChangeRequested?.Invoke(request);
        }
        catch (Beta.BetaAccountException failure)
        {
            ShowPasswordFailure(failure);
        }
    }

    /// <summary>
    /// Opening one dialog closes the other. The nested call always passes false and never opens
    /// anything, so the two methods cannot recurse into each other.
    /// </summary>
    internal void ShowLogoutConfirmation(bool visible)
    {
        if (visible)
        {
            ShowPassword(false);
        }
        LogoutModal.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        // The page body ignores mouse input while either dialog is open.
        Body.IsHitTestVisible = !ModalVisible;
        if (visible)
        {
            CancelLogout.Focus();
        }
    }

    /// <summary>
    /// The password boxes and errors are cleared on both open and close, so the dialog always
    /// starts empty and entered text does not stay in the boxes after it closes.
    /// </summary>
    internal void ShowPassword(bool visible)
    {
        if (visible)
        {
            ShowLogoutConfirmation(false);
        }
        ClearSecrets();
        PasswordModal.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        Body.IsHitTestVisible = !ModalVisible;
        if (visible)
        {
            OldPassword.Focus();
        }
    }

    internal void ClearSecrets()
    {
        OldPassword.Clear();
        NewPassword.Clear();
        NewConfirmation.Clear();
        ClearPasswordFailure();
    }

    /// <summary>
    /// Called by the owner after each state change. It copies profile text, sets enablement from
    /// inFlight and LoggedIn, and shows notice in preference to account.Error. While the password
    /// dialog is open, it clears errors when busy or shows the given failure otherwise.
    /// </summary>
    internal void Present(BetaPagesState state, bool inFlight, string notice = null,
        Beta.BetaAccountException failure = null)
    {
        busy = inFlight;
        Beta.BetaAccountView account = state.View.Account;
        Beta.BetaAccountProfile profile = account.BetaProfile;
        // A missing profile falls back to the same default texts the constructor wrote.
        name.Text = profile?.Account ?? "内测账号";
        cutoff.Text = profile?.CutoffLabel ?? "内测账号 · 截止日待定";
        ChangePassword.IsEnabled = !busy && account.LoggedIn;
        Logout.IsEnabled = !busy && account.LoggedIn;
        CopySupport.IsEnabled = !busy;
        SetMessage(status, notice ?? account.Error);
        // The logout dialog's buttons stay enabled when logged out; only busy disables them.
        ConfirmLogout.IsEnabled = CancelLogout.IsEnabled = !busy;
        foreach (PasswordBox field in new[] { OldPassword, NewPassword, NewConfirmation })
        {
            field.IsEnabled = !busy;
        }
        CancelPassword.IsEnabled = !busy;
        EnableSubmit();
        if (PasswordVisible)
        {
            if (busy)
            {
                ClearPasswordFailure();
            }
            else if (failure != null)
            {
                ShowPasswordFailure(failure);
            }
        }
        // Once the account reports logged out, both dialogs are forced closed, and
        // ShowPassword(false) also wipes any typed passwords.
        if (!account.LoggedIn && ModalVisible)
        {
            ShowLogoutConfirmation(false);
            ShowPassword(false);
        }
    }
}
