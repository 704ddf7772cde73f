/*
 * Validates a checkout JSON element and returns the Alipay gateway URL it carries, throwing
 * InvalidOperationException with a user-facing message on any mismatch. Read checks the state and
 * display mode first. It then checks the URL's scheme, its host for the chosen environment, the
 * port and path, and that there is no user info or fragment. Last come the query's method, sign
 * and biz_content fields. In account-login mode it also re-reads the display URL and requires both
 * requests to describe the same order and app. SandboxLogin wraps the login-mode read and returns
 * null instead of throwing.
 */
using System.Text.Json;
using System.Web;

namespace Calmenex;

internal static class CheckoutLink
{
    internal static Uri Read(JsonElement checkout, bool sandbox, bool accountLogin = false)
    {
        // The login URL is accepted only when the environment is the sandbox.
        if (accountLogin && !sandbox)
            throw new InvalidOperationException("账号付款备用入口仅用于沙箱。");
        if (checkout.GetProperty("state").GetString() != "READY" || checkout.GetProperty("displayMode").GetString() != "url")
            throw new InvalidOperationException("付款请求尚未就绪，请先查询原订单。");
        var value = checkout.GetProperty(accountLogin ? "sandboxLoginUrl" : "displayContent").GetString() ?? "";
        var expectedHost = sandbox ? "openapi-sandbox.dl.alipaydev.com" : "openapi.alipay.com";
        // Empty, overlong or whitespace-containing values are rejected before parsing, so
        // Uri.TryCreate cannot trim or normalize them into an accepted URL.
        if (value.Length == 0 || value.Length > 32_768 || value.Any(char.IsWhiteSpace) || !Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme != "https" || uri.Host != expectedHost || !uri.IsDefaultPort || uri.AbsolutePath != "/gateway.do" || uri.UserInfo.Length != 0 || uri.Fragment.Length != 0)
            throw new InvalidOperationException("收银台地址与当前支付宝环境不匹配，请联系客服。");
        // Each pair splits on its first '=' only. A field without '=' yields a one-element array
        // and is rejected by the next check.
        var fields = uri.Query.TrimStart('?').Split('&').Select(pair => pair.Split('=', 2)).ToArray();
        // Exactly one method field must be present, it must decode to alipay.trade.page.pay, and a
        // non-empty sign field must exist.
        if (fields.Any(pair => pair.Length != 2) || fields.Count(pair => pair[0] == "method") != 1 ||
            !fields.Any(pair => pair.Length == 2 && pair[0] == "method" && Uri.UnescapeDataString(pair[1]) == "alipay.trade.page.pay") ||
            !fields.Any(pair => pair.Length == 2 && pair[0] == "sign" && pair[1].Length > 0))
            throw new InvalidOperationException("支付宝付款请求无效，请查询原订单并联系客服。");
        var content = fields.Where(pair => pair.Length == 2 && pair[0] == "biz_content").ToArray();
        try
        {
            if (content.Length != 1) throw new JsonException();
            // '+' is turned into a space first, because Uri.UnescapeDataString decodes %XX escapes
            // but leaves form-encoded '+' untouched.
            using var business = JsonDocument.Parse(Uri.UnescapeDataString(content[0][1].Replace("+", " ")));
            // ToString yields the raw text for a JSON number and the value for a JSON string, so
            // both 4 and "4" pass. Mode "4" with width 280 is required for the embedded QR, and
            // mode "2" for the login page.
            if (business.RootElement.GetProperty("qr_pay_mode").ToString() != (accountLogin ? "2" : "4") ||
                (!accountLogin && business.RootElement.GetProperty("qrcode_width").ToString() != "280"))
                throw new JsonException();
            if (accountLogin)
            {
                // Reads displayContent in normal mode. Any InvalidOperationException from it falls
                // into the catch below and is replaced by that message.
                var prepared = CheckoutLink.Read(checkout, true);
                // The recursive Read has already required every pair to have a value, so p[1]
                // exists here.
                var originalFields = prepared.Query.TrimStart('?').Split('&').Select(p => p.Split('=', 2)).ToDictionary(p => p[0], p => Uri.UnescapeDataString(p[1].Replace("+", " ")));
                using var original = JsonDocument.Parse(originalFields["biz_content"]);
                foreach (var key in new[] { "out_trade_no", "total_amount", "product_code" })
                    if (original.RootElement.GetProperty(key).ToString() != business.RootElement.GetProperty(key).ToString()) throw new JsonException();
                // app_id must occur once and decode to the same value as in the display URL,
                // alongside the matched order number, amount and product code.
                if (fields.Count(pair => pair[0] == "app_id") != 1 || !fields.Any(pair => pair.Length == 2 && pair[0] == "app_id" && Uri.UnescapeDataString(pair[1]) == originalFields["app_id"]))
                    throw new JsonException();
            }
        }
        catch (Exception exception) when (exception is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            // Parse errors, missing keys and every mismatch inside the try are reported with one
            // message.
            throw new InvalidOperationException("此订单不是应用内二维码请求，请查询订单状态并联系客服。");
        }
        return uri;
    }
    internal static Uri? SandboxLogin(JsonElement? checkout, bool sandbox)
    {
        // Returns null unless sandbox is set and checkout holds a string sandboxLoginUrl.
        if (!sandbox || checkout is not { } prepared || !prepared.TryGetProperty("sandboxLoginUrl", out var value) || value.ValueKind != JsonValueKind.String) return null;
        try { return Read(prepared, true, true); }
        catch (Exception exception) when (exception is InvalidOperationException or KeyNotFoundException or ArgumentException or JsonException) { return null; }
    }
}
