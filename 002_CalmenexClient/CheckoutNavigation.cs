/*
 * Holds the URL allow-lists that filter WebView navigation during checkout, and builds the HTML
 * shell that frames the signed gateway URL. AllowedFrame admits about:blank, or HTTPS on the
 * default port without user info to alipay.com, alipaydev.com or their subdomains.
 * AllowedSandboxCashier additionally limits alipay.com hosts to those whose first label contains
 * "sandbox".
 */
using System.Net;

namespace Calmenex;

internal static class CheckoutNavigation
{
    internal static bool AllowedFrame(string value)
    {
        if (value == "about:blank") return true;
        return Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme == "https" && uri.IsDefaultPort &&
            uri.UserInfo.Length == 0 && (IsDomain(uri.Host, "alipay.com") || IsDomain(uri.Host, "alipaydev.com"));
    }
    /// <summary>
    /// The leading dot makes "pay.alipay.com" match but not "evilalipay.com".
    /// </summary>
    private static bool IsDomain(string host, string domain) => host == domain || host.EndsWith("." + domain, StringComparison.Ordinal);
    internal static bool AllowedSandboxCashier(string value) => Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme == "https" && uri.IsDefaultPort && uri.UserInfo.Length == 0 &&
        (IsDomain(uri.Host, "alipaydev.com") || (IsDomain(uri.Host, "alipay.com") && uri.Host.Split('.')[0].Contains("sandbox", StringComparison.Ordinal)));
    /// <summary>
    /// The URL is HTML-encoded so quote characters cannot end the src attribute early.
    /// </summary>
    internal static string Html(Uri signedUrl) => "<!doctype html><html><head><meta charset='utf-8'><meta name='referrer' content='no-referrer'></head>" +
        "<body style='margin:0;background:white;overflow:hidden'><iframe title='支付宝付款二维码' sandbox='allow-scripts allow-same-origin allow-forms' " +
        "referrerpolicy='no-referrer' style='display:block;border:0;width:100%;height:340px' src='" + WebUtility.HtmlEncode(signedUrl.AbsoluteUri) +
        "'></iframe></body></html>";
}
