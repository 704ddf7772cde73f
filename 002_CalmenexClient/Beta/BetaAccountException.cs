/*
 * Turns account-service failures into one user-facing message plus the input box it belongs to.
 * FromCode maps a server error code, the HTTP status and whether a password change was under way
 * onto a message and a field. The constructors keep the code and status and mark 5xx statuses as
 * network failures. BetaAccountFailure.Message reduces any exception to one sentence for the page,
 * reusing FromCode for public API errors.
 */
using System.Net;
using System.Text.Json;
using Calmenex.PublicApi;

namespace Calmenex.Beta;

/// <summary>账号操作失败：页面显示的文案、对应输入框、服务器错误码与状态。</summary>
internal sealed class BetaAccountException : Exception
{
    public string PublicMessage { get; }
    public BetaInputField Field { get; }
    public string? Code { get; }
    public HttpStatusCode? Status { get; }
    public bool NetworkFailure { get; }

    /// <summary>
    /// Used for transport failures: there is no code or status, and the error belongs to the whole
    /// form rather than one field.
    /// </summary>
    public BetaAccountException(string message, bool networkFailure) : base(message) { PublicMessage = message; Field = BetaInputField.Form; NetworkFailure = networkFailure; }
    public BetaAccountException(string message, BetaInputField field) : this(message, field, null, null) { }
    /// <summary>
    /// NetworkFailure comes from the lifted comparison (int?)status &gt;= 500, which is false for a
    /// null status: 503 gives true, 409 gives false, null gives false.
    /// </summary>
    public BetaAccountException(string message, BetaInputField field, string? code, HttpStatusCode? status) : base(message)
    { PublicMessage = message; Field = field; Code = code; Status = status; NetworkFailure = (int?)status >= 500; }

    /// <summary>服务器错误码 → 页面文案与输入框；5xx 视为网络故障。</summary>
    public static BetaAccountException FromCode(string code, HttpStatusCode status, bool passwordChange)
    {
        // Arm order matters for ACCOUNT_UNAVAILABLE. During a password change it means a wrong old
        // password; on 409 Conflict it means the account is taken; otherwise it means a bad
        // account or password. Unknown codes fall through to a generic message with the raw code
        // appended.
        var (message, field) = code switch
        {
            "ACCOUNT_UNAVAILABLE" when passwordChange => ("旧密码不正确", BetaInputField.OldPassword),
            "ACCOUNT_UNAVAILABLE" when status == HttpStatusCode.Conflict => ("该账号已被注册，请换一个账号", BetaInputField.Account),
            "ACCOUNT_UNAVAILABLE" => ("账号或密码错误", BetaInputField.Password),
            "INVITATION_INVALID" => ("邀请码无效或已被使用", BetaInputField.Invitation),
            "CODE_UNAVAILABLE" => ("兑换码无效、已使用或已过期", BetaInputField.Form),
            "BETA_ENDED" => ("内测已结束，感谢参与", BetaInputField.Form),
            "SESSION_REPLACED" => ("账号已在其他设备登录，请重新登录", BetaInputField.Form),
            "PASSWORD_RESET" => ("密码已被重置，请使用新密码重新登录", BetaInputField.Form),
            "PASSWORD_CHANGED" => ("密码已修改，请使用新密码重新登录", BetaInputField.Form),
            "FORCED_LOGOUT" => ("账号已被强制下线，请重新登录", BetaInputField.Form),
            "SESSION_INVALID" => ("登录已失效，请重新登录", BetaInputField.Form),
            "RATE_LIMITED" => ("操作过于频繁，请稍后重试", BetaInputField.Form),
            "CLIENT_UNSUPPORTED" => ("客户端版本过低，请更新后重试", BetaInputField.Form),
            _ => ("服务暂不可用：" + code, BetaInputField.Form),
        };
        return new(message, field, code, status);
    }
}

/// <summary>任何异常 → 页面显示的一句话。</summary>
internal static class BetaAccountFailure
{
    /// <summary>
    /// Arm order matters. A BetaAccountException keeps its own text. A PublicApiException is mapped
    /// with passwordChange false, so ACCOUNT_UNAVAILABLE there never reads as a wrong old password.
    /// TaskCanceledException matches the OperationCanceledException arm and shows the timeout line.
    /// InvalidOperationException shows its message unchanged.
    /// </summary>
    public static string Message(Exception error) => error switch
    {
        BetaAccountException account => account.PublicMessage,
        PublicApiException api => BetaAccountException.FromCode(api.Error.Code, api.Status, false).PublicMessage,
        FormatException or JsonException or InvalidDataException => "服务返回格式与协议不符，请联系测试负责人",
        OperationCanceledException or TimeoutException => "请求超时，请重试",
        HttpRequestException or IOException => "无法连接服务器，请检查网络后重试",
        InvalidOperationException => error.Message,
        _ => "操作失败，请稍后重试",
    };
}
