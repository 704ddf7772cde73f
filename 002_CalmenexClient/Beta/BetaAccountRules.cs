/*
 * Checks account form input before any request is sent. Each failure throws a BetaAccountException
 * tagged with the offending field so the page can point at it. Authenticate checks account and
 * password, and for registration also requires an invitation that DeviceProof.Nonce accepts;
 * ChangePassword checks both secrets with the same length rule.
 */
using Calmenex.PublicApi;

namespace Calmenex.Beta;

/// <summary>登录页与 C20 帧共用的字段规则；失败时指明输入框。</summary>
internal static class BetaAccountRules
{
    private const int AccountLimit = 24, PasswordLimit = 64;

    public static void Account(string account)
    {
        // A whitespace-only account is rejected, while secrets below are checked only for null or
        // empty, so a password made of spaces passes.
        if (string.IsNullOrWhiteSpace(account)) throw new BetaAccountException("请输入账号", BetaInputField.Account);
        if (account.Length > AccountLimit) throw new BetaAccountException($"账号最多 {AccountLimit} 个字符", BetaInputField.Account);
    }

    public static void Password(string password) => Secret(password, "密码", BetaInputField.Password);

    public static void Authenticate(BetaAccountRequest request)
    {
        Account(request.Account);
        Password(request.Password);
        // Login returns here, so the invitation is checked only when registering.
        if (!request.Register) return;
        if (string.IsNullOrWhiteSpace(request.Invitation)) throw new BetaAccountException("请输入内测邀请码", BetaInputField.Invitation);
        // A FormatException from the nonce parser becomes an invitation-field error; any other
        // exception propagates unchanged.
        try { DeviceProof.Nonce(request.Invitation); }
        catch (FormatException) { throw new BetaAccountException("邀请码格式不正确", BetaInputField.Invitation); }
    }

    public static void ChangePassword(BetaPasswordChangeRequest request)
    {
        Secret(request.OldPassword, "旧密码", BetaInputField.OldPassword);
        Secret(request.NewPassword, "新密码", BetaInputField.NewPassword);
    }

    private static void Secret(string value, string name, BetaInputField field)
    {
        if (string.IsNullOrEmpty(value)) throw new BetaAccountException("请输入" + name, field);
        if (value.Length > PasswordLimit) throw new BetaAccountException($"{name}最多 {PasswordLimit} 个字符", field);
    }
}
