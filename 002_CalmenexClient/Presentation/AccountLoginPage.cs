/*
 * Drives one canvas page through three modes (login, register and password reset) by switching
 * control visibility and positions in ShowMode. Typed input goes through Edited, which clears a
 * stale error when the edited field owns it and re-evaluates whether Enter is enabled. Submit
 * checks the input locally with BetaAccountRules and raises AuthenticationRequested only if no
 * BetaAccountException is thrown. The host reports results back through Present, which sets the
 * shared busy and canAuthenticate flags, shows any error and chooses the recovery action.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using Calmenex.Beta;
using Calmenex.PublicApi;

namespace Calmenex.Presentation;

internal sealed class AccountLoginPage : BetaPageView
{
  private readonly TextBlock title;
  private readonly TextBlock accountLabel;
  private readonly TextBlock passwordLabel;
  private readonly TextBlock confirmLabel;
  private readonly TextBlock invitationLabel;
  private readonly TextBlock announcement;
  private readonly TextBlock reset;
  /// <summary>
  /// Starts true so Enter can enable before the first Present call; Present then overwrites it from
  /// the Login action flag.
  /// </summary>
  private bool canAuthenticate = true;
  /// <summary>
  /// The error currently on screen; Edited compares its Field with the edited input to decide
  /// whether typing clears it.
  /// </summary>
  private BetaAccountException? failure;
  /// <summary>
  /// Set only by Present while a request is validating; it blocks mode switches, stops edits from
  /// clearing errors and keeps Enter disabled.
  /// </summary>
  private bool busy;
  /// <summary>
  /// Chosen in Present and passed unchanged to RecoveryRequested when Recovery is clicked.
  /// </summary>
  private BetaPageAction recoveryAction;
  internal TextBox Account { get; }
  internal PasswordBox Password { get; }
  internal PasswordBox Confirmation { get; }
  internal TextBox Invitation { get; }
  internal Button Enter { get; }
  internal Button Register { get; }
  internal Button ForgotPassword { get; }
  internal Button Back { get; }
  internal Button Recovery { get; }
  internal TextBlock Status { get; }
  internal TextBlock AccountStatus { get; }
  internal TextBlock PasswordStatus { get; }
  internal TextBlock ConfirmationStatus { get; }
  internal TextBlock InvitationStatus { get; }
  internal BetaLoginMode Mode { get; private set; }
  internal event Action<BetaAccountRequest>? AuthenticationRequested;
  internal event Action<BetaPageAction>? RecoveryRequested;
  internal event Action? ModeChanged;
  internal event Action? ErrorCleared;

  internal AccountLoginPage() : base("BETA")
  {
    PageTag("BETA", 74, 112);
    title = At(Text("登录 calmenex", "Text.Title", 54), 74, 154);
    accountLabel = At(Text("账号"), 76, 244);
    Account = At(new TextBox { Name = "AccountName", Style = (Style)FindResource("Input.Text"), Width = 580, Height = 42, FontSize = 22, Padding = new(0, 3, 0, 4), MaxLength = 24 }, 76, 264);
    AccountStatus = ErrorText(308);
    passwordLabel = At(Text("密码"), 76, 331);
    Password = At(new PasswordBox { Name = "AccountPassword", Style = (Style)FindResource("Input.Password"), Width = 580, Height = 42, FontSize = 22, Padding = new(0, 3, 0, 4), MaxLength = 64 }, 76, 350);
    PasswordStatus = ErrorText(396);
    confirmLabel = At(Text("确认密码"), 76, 413);
    Confirmation = At(new PasswordBox { Name = "ConfirmPassword", Style = (Style)FindResource("Input.Password"), Width = 580, Height = 42, FontSize = 22, Padding = new(0, 3, 0, 4), MaxLength = 64 }, 76, 432);
    ConfirmationStatus = ErrorText(477);
    invitationLabel = At(Text("内测邀请码"), 76, 494);
    Invitation = At(new TextBox { Name = "RegisterInvitation", Style = (Style)FindResource("Input.Text"), Width = 580, Height = 42, FontSize = 22, Padding = new(0, 3, 0, 4), MaxLength = 43 }, 76, 513);
    InvitationStatus = ErrorText(562);
    // Enter, Status and Back start at login-mode positions; ShowMode moves them with Canvas.SetTop
    // for the other modes.
    Enter = At(Button("登录", "Authenticate", "Button.Primary", 160), 76, 461);
    Enter.IsDefault = true;
    Enter.Click += (_, _) => Submit();
    Register = At(Button("注册账号", "OpenRegister", "Button.Text"), 266, 469);
    Register.Click += (_, _) => ShowMode(BetaLoginMode.Register);
    ForgotPassword = At(Button("忘记密码", "ForgotPassword", "Button.Text"), 379, 469);
    ForgotPassword.Click += (_, _) => ShowMode(BetaLoginMode.Reset);
    Back = At(Button("返回登录", "BackToLogin", "Button.Text"), 268, 611);
    Back.Click += (_, _) => ShowMode(BetaLoginMode.Login);
    Status = At(Text("", "Text.Description"), 76, 525);
    Status.MaxWidth = 960;
    Recovery = At(Button("重试", "RetryLoginService", "Button.Text"), 76, 559);
    Recovery.Visibility = Visibility.Collapsed;
    Recovery.Click += (_, _) => RecoveryRequested?.Invoke(recoveryAction);
    announcement = At(Text("", "Text.Description"), 76, 602);
    announcement.MaxWidth = 960;
    announcement.MaxHeight = 50;
    reset = At(Text("请联系客服重置\nQQ 群 100000000", "Text.Body", 24), 76, 287);
    reset.MaxWidth = 800;
    Description("内测账号与正式版账号不互通，正式版需重新注册。", 76, 670, 900);
    AutomationProperties.SetName(Account, "账号");
    AutomationProperties.SetName(Password, "密码");
    AutomationProperties.SetName(Confirmation, "确认密码");
    AutomationProperties.SetName(Invitation, "内测邀请码");
    Account.TextChanged += (_, _) => Edited(BetaInputField.Account);
    Invitation.TextChanged += (_, _) => Edited(BetaInputField.Invitation);
    Password.PasswordChanged += (_, _) => Edited(BetaInputField.Password);
    Confirmation.PasswordChanged += (_, _) => Edited(BetaInputField.Confirmation);
    // Catches Enter during the tunnelling preview, before a focused input sees it; Handled stops
    // the routed event there so Submit is not reached a second time through the default button.
    PreviewKeyDown += (_, e) =>
    {
      if (e.Key == Key.Enter && Enter.IsEnabled)
      {
        Submit();
        e.Handled = true;
      }
    };
    // Entering login mode also clears the secret fields and sets Enter's initial enabled state.
    ShowMode(BetaLoginMode.Login);
  }
  /// <summary>
  /// Every status block sits in the same column and is capped at 960 by 30 so a long message stays
  /// inside the gap above the next row.
  /// </summary>
  private TextBlock ErrorText(double y) { var value = At(Text("", "Text.Description", 12), 76, y); value.MaxWidth = 960; value.MaxHeight = 30; return value; }
  /// <summary>
  /// Example: if failure.Field is Password, typing in Account leaves the error visible, while
  /// typing in Password, or any edit when the error's field is Form, clears every message.
  /// EnableSubmit runs in every case so Enter follows the input even while busy.
  /// </summary>
  private void Edited(BetaInputField field) { if (!busy && (failure == null || failure.Field == field || failure.Field == BetaInputField.Form)) { ClearFailures(); ErrorCleared?.Invoke(); } EnableSubmit(); }
  internal void ClearFailures()
  {
    failure = null;
    foreach (var status in new[] { Status, AccountStatus, PasswordStatus, ConfirmationStatus, InvitationStatus })
      SetMessage(status, null);
  }
  /// <summary>
  /// Clears first so only one error shows at a time; Form and any unmatched field fall back to the
  /// general Status block.
  /// </summary>
  private void ShowFailure(BetaAccountException error)
  {
    ClearFailures();
    failure = error;
    var status = error.Field switch
    { BetaInputField.Account => AccountStatus, BetaInputField.Password => PasswordStatus, BetaInputField.Confirmation => ConfirmationStatus, BetaInputField.Invitation => InvitationStatus, _ => Status };
    SetMessage(status, error.PublicMessage);
  }
  /// <summary>
  /// Ignored while busy so the form of a pending request is not wiped. Each switch clears the
  /// password, confirmation and invitation but keeps the account name.
  /// </summary>
  internal void ShowMode(BetaLoginMode mode)
  {
    if (busy) return;
    Mode = mode;
    Password.Clear(); Confirmation.Clear(); Invitation.Clear(); ClearFailures();
    // auth is true for login and register; reset mode hides the credential inputs and Enter
    // entirely.
    var login = mode == BetaLoginMode.Login; var register = mode == BetaLoginMode.Register; var auth = mode != BetaLoginMode.Reset;
    title.Text = register ? "注册内测账号" : login ? "登录 calmenex" : "忘记密码";
    foreach (var item in new UIElement[] { accountLabel, Account, AccountStatus, passwordLabel, Password, PasswordStatus, Enter })
      item.Visibility = auth ? Visibility.Visible : Visibility.Collapsed;
    foreach (var item in new UIElement[] { confirmLabel, Confirmation, ConfirmationStatus, invitationLabel, Invitation, InvitationStatus })
      item.Visibility = register ? Visibility.Visible : Visibility.Collapsed;
    Register.Visibility = ForgotPassword.Visibility = login ? Visibility.Visible : Visibility.Collapsed;
    Back.Visibility = login ? Visibility.Collapsed : Visibility.Visible;
    reset.Visibility = mode == BetaLoginMode.Reset ? Visibility.Visible : Visibility.Collapsed;
    // Register mode shows two extra rows, so Enter moves from 461 to 612 and Status from 525 to
    // 650; in reset mode Back moves up to 426 under the reset text.
    Canvas.SetTop(Enter, register ? 612 : 461);
    Canvas.SetTop(Status, register ? 650 : 525);
    Canvas.SetTop(Back, mode == BetaLoginMode.Reset ? 426 : 611);
    announcement.Visibility = login ? Visibility.Visible : Visibility.Collapsed;
    Enter.Content = register ? "注册并登录" : "登录";
    EnableSubmit();
    ModeChanged?.Invoke();
  }

  /// <summary>
  /// Example: in register mode with account and password filled but the invitation blank, the last
  /// clause is false and Enter stays disabled; in reset mode it is never enabled.
  /// </summary>
  private void EnableSubmit()
  {
    Enter.IsEnabled = !busy && canAuthenticate && Mode != BetaLoginMode.Reset &&
      !string.IsNullOrEmpty(Account.Text) && Password.Password.Length > 0 &&
      (Mode != BetaLoginMode.Register || Confirmation.Password.Length > 0 && !string.IsNullOrEmpty(Invitation.Text));
  }

  /// <summary>
  /// Both the click and the key handler reach here, so the enabled check is repeated. Checks run in
  /// order: account, password, confirmation match in register mode, then request-level rules. The
  /// first exception is shown and the event is not raised.
  /// </summary>
  private void Submit()
  {
    if (!Enter.IsEnabled) return;
    ClearFailures();
    try
    {
      BetaAccountRules.Account(Account.Text);
      BetaAccountRules.Password(Password.Password);
      if (Mode == BetaLoginMode.Register && Password.Password != Confirmation.Password)
        throw new BetaAccountException("两次输入的密码不一致", BetaInputField.Confirmation);
      var request = new BetaAccountRequest(Account.Text, Password.Password, Mode == BetaLoginMode.Register ? Invitation.Text : null);
      BetaAccountRules.Authenticate(request);
      AuthenticationRequested?.Invoke(request);
    }
    catch (BetaAccountException error) { ShowFailure(error); }
  }

  /// <summary>
  /// validating marks the page busy and disables every input and navigation button until a later
  /// call passes false.
  /// </summary>
  internal void Present(BetaPagesState state, bool validating, string? message = null, BetaAccountException? error = null)
  {
    busy = validating;
    canAuthenticate = state.View.FirstRun.Actions.HasFlag(BetaActions.Login);
    foreach (var control in new Control[] { Account, Password, Confirmation, Invitation, Register, ForgotPassword, Back })
      control.IsEnabled = !busy;
    if (validating) ClearFailures();
    else if (error != null) ShowFailure(error);
    EnableSubmit();
    // The host message fills Status only when no error is shown, so a field or form error is not
    // overwritten. While validating, failures were just cleared, so the progress text always
    // appears.
    if (failure == null)
      SetMessage(Status, validating ? "正在验证…" : message ?? state.View.Account.Error);
    // Recovery appears only in login mode, when login is not offered, nothing is pending, and a
    // service refresh or update check is available.
    var exited = Mode == BetaLoginMode.Login && !canAuthenticate && !busy &&
      (state.View.FirstRun.Actions.HasFlag(BetaActions.RefreshService) || state.View.FirstRun.Actions.HasFlag(BetaActions.CheckUpdates));
    Recovery.Visibility = exited ? Visibility.Visible : Visibility.Collapsed;
    Recovery.IsEnabled = !busy;
    // An update-required page maps to CheckUpdates and every other page maps to RetryService.
    recoveryAction = state.View.FirstRun.Page == BetaPage.UpdateRequired ? BetaPageAction.CheckUpdates : BetaPageAction.RetryService;
    Recovery.Content = recoveryAction == BetaPageAction.CheckUpdates ? "检查更新" : "重试";
    // Announcements are refreshed only in login mode, the only mode that shows them; only the
    // first item is used, as its title and body joined.
    if (Mode == BetaLoginMode.Login)
    {
      var item = state.View.Public.Announcements?.Items;
      SetMessage(announcement, item is { Length: > 0 } ? item[0].Title + " · " + item[0].Body : null);
    }
  }
  /// <summary>
  /// busy is cleared first because ShowMode returns early while busy.
  /// </summary>
  internal void ResetToLogin() { busy = false; ShowMode(BetaLoginMode.Login); }
  /// <summary>
  /// Unlike ShowMode, this keeps the current mode and the account text.
  /// </summary>
  internal void ClearSecrets() { Password.Clear(); Confirmation.Clear(); Invitation.Clear(); ClearFailures(); }
}
