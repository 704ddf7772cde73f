/*
 * Runs the beta core's session and the membership client against the local API server: deployed
 * settings, public content with the tutorial check, sign-in when the lease is refused, a session
 * ended on the server, non-JSON gateway errors, and orders from checkout to payment. The beta
 * session and the account session share one server, so a session the server ends is seen by both.
 */
using System.Security.Cryptography;
using Calmenex.Account;
using Calmenex.Beta;
using Calmenex.Engine;
using Calmenex.PublicApi;
using Calmenex.Stubs;
using Xunit;

namespace Calmenex.Tests;

[Collection("Api")]
public sealed class PublicApiTests
{
    static readonly ApiConfiguration Sandbox = new("sandbox", ApiStandIn.Authority);

    // The beta core's session as the program joins it, against the stand-in's status page instead of the lab's port.
    static BetaSession Beta(NativeAuthorityStandIn native)
    {
        // Starts from the local settings and only redirects the service-status address to the page
        // served by ApiStandIn.
        var configuration = BetaConfiguration.Local(Path.GetTempPath()) with { ServiceStatusAddress = $"http://{ApiStandIn.Authority}/service-status.json" };
        // The native authority both signs the feature client's requests and holds the lease state
        // that the session reports.
        return new(configuration, new FeatureApiClient(Sandbox, native), native, new ServiceStatusClient(configuration));
    }

    static string Invitation(ApiStandIn api) => api.Beta.Invitation = DeviceProof.Base64Url(RandomNumberGenerator.GetBytes(32));

    [Fact]
    public void DeployedSettingsMeetTheApprovedAuthorities()
    {
        // Validate must accept the deployed settings, and their API origin must be the approved
        // beta host.
        var deployed = BetaConfiguration.Deployed(7, "c14-beta", "https://calmenex.example/service-status.json").Validate();
        Assert.Equal("https://beta-api.game-service.example/", deployed.Api.Origin.ToString());
    }

    [Fact]
    public async Task BetaSessionRefreshesSignsInAndStaysOnOriginalSoundWhenTheLeaseIsRefused()
    {
        await using var api = new ApiStandIn();
        api.PublishTutorial("服务器教程");
        api.Announce("维护", "今晚维护");
        api.SetStatus("DEGRADED", "部分地区延迟", "正在处理");
        using var native = new NativeAuthorityStandIn(Sandbox);
        await using var session = Beta(native);

        await session.RefreshPublicAsync();
        var view = session.Public;
        // The bootstrap reports protocol EVP-L3, and the tutorial that matches its hash is shown
        // without fallback or error.
        Assert.Equal(("EVP-L3", "服务器教程", false, null), (view.Bootstrap.Protocol, view.Tutorial, view.TutorialFallback, view.Error));
        Assert.Equal(("维护", "DEGRADED", false), (Assert.Single(view.Announcements.Items).Title, view.ServiceStatus.State, view.StatusStale));
        Assert.True(session.VersionAllowed);

        api.PublishTutorial("被改过的教程", DeviceProof.Hash("原文"u8.ToArray()));
        await session.RefreshPublicAsync();
        Assert.True(session.Public.TutorialFallback);
        // A tampered tutorial is replaced by the built-in text, which has a fixed opening.
        Assert.StartsWith("① 在三角洲里", session.Public.Tutorial);

        // Nothing is saved yet, so restoring leaves the session logged out.
        await session.RestoreSessionAsync();
        Assert.False(session.Account.LoggedIn);
        await Assert.ThrowsAsync<PublicApiException>(() => session.LoginAsync(DeviceProof.Base64Url(RandomNumberGenerator.GetBytes(32))));
        Assert.False(session.Account.LoggedIn);

        var refused = await Assert.ThrowsAsync<PublicApiException>(() => session.LoginAsync(Invitation(api)));
        Assert.Equal("ENTITLEMENT_REQUIRED", refused.Error.Code);
        // The sign-in itself succeeds, but the lease is refused with ENTITLEMENT_REQUIRED: the
        // account stays logged in while the native side is Invalid and the original credential is
        // not accepted.
        Assert.True(session.Account.LoggedIn);
        Assert.Equal((HostState.Invalid, false), (session.Native.Authorization, session.OriginalCredentialAccepted));
        Assert.Equal("凭证核验未通过，请刷新连接", session.Account.Error);
        await session.RefreshAccountAsync();
        Assert.Equal("会员已到期", session.Account.MembershipText);
    }

    // A gateway in front of the API that answers with its own error page.
    sealed class GatewayErrorPage : HttpMessageHandler
    {
        /// <summary>
        /// Every request gets a 503 with an HTML body.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
            => Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.ServiceUnavailable) { Content = new StringContent("<html>503</html>", System.Text.Encoding.UTF8, "text/html") });
    }

    [Fact]
    public async Task NonJsonErrorPageIsANetworkFailure()
    {
        using var signer = new DeviceSignerStandIn(Sandbox);
        using var feature = new FeatureApiClient(Sandbox, signer, new GatewayErrorPage());
        // Because the body is not JSON, the failure comes out as an HttpRequestException, not a
        // PublicApiException carrying an API error.
        await Assert.ThrowsAsync<HttpRequestException>(() => feature.LeaseAsync(DeviceProof.Base64Url(RandomNumberGenerator.GetBytes(32)), DeviceProof.Base64Url(RandomNumberGenerator.GetBytes(32)), 1, "c14-beta", 0));
    }

    [Fact]
    public async Task SessionEndedOnTheServerIsClearedByBothClients()
    {
        await using var api = new ApiStandIn();
        using var native = new NativeAuthorityStandIn(Sandbox);
        await using var session = Beta(native);
        await session.RefreshPublicAsync();
        var invitation = Invitation(api);
        // The beta login throws because of the refused lease, yet its account is signed in, as
        // shown above; the membership session then signs in with the same invitation.
        await Assert.ThrowsAsync<PublicApiException>(() => session.LoginAsync(invitation));
        using var signer = new DeviceSignerStandIn(Sandbox);
        using var feature = new FeatureApiClient(Sandbox, signer);
        using var account = MembershipTests.Session(signer, feature);
        await account.LoginAsync(invitation);

        // Ends every session on the server, so both clients' next calls are refused.
        api.EndSessions();
        var beta = await Assert.ThrowsAsync<PublicApiException>(() => session.RefreshAccountAsync());
        Assert.Equal(System.Net.HttpStatusCode.Unauthorized, beta.Status);
        // The beta account is logged out with the SESSION_INVALID code and a sign-in-again
        // message, and the native authorization becomes Revoked.
        Assert.Equal((false, "SESSION_INVALID", "登录已失效，请重新登录"), (session.Account.LoggedIn, session.Account.RevocationCode, session.Account.Error));
        Assert.Equal(HostState.Revoked, session.Native.Authorization);
        var membership = await Assert.ThrowsAsync<PublicApiException>(() => account.RefreshAsync());
        // The membership session gets the same message and is logged out as well.
        Assert.Equal(("登录已失效，请重新登录", false), (AccountSession.Failure(membership), account.LoggedIn));
    }

    [Fact]
    public async Task CheckoutUrlIsThePaymentPageFormAndOnlyThePaidOrderGrantsDays()
    {
        await using var api = new ApiStandIn();
        var plan = api.AddPlan("季卡", 4800, 90);
        using var signer = new DeviceSignerStandIn(Sandbox);
        using var feature = new FeatureApiClient(Sandbox, signer);
        using var account = MembershipTests.Session(signer, feature);
        await account.LoginAsync(Invitation(api));

        var key = Guid.NewGuid().ToString("D");
        var order = await account.CreateOrderAsync(Assert.Single((await account.LoadPlansAsync()).Items), "ALIPAY_PAGE", key);
        // Repeating the order request with the same key returns the same order instead of creating
        // a second one.
        Assert.Equal(order.Id, (await account.CreateOrderAsync(Assert.Single((await account.LoadPlansAsync()).Items), "ALIPAY_PAGE", key)).Id);
        var checkout = await account.CheckoutAsync(order.Id);
        // The checkout URL is the server's payment page, ending in 43 Base64Url characters.
        Assert.Matches("^http://localhost:48082/v1/payments/checkout/[A-Za-z0-9_-]{43}$", checkout.CheckoutUrl);
        // The page is fetched by a plain HttpClient with no signing, as a browser would fetch it,
        // and shows the pending order.
        using (var browser = new HttpClient()) Assert.Contains("PENDING", await browser.GetStringAsync(checkout.CheckoutUrl));
        // Before payment the order is PENDING and grants no days.
        Assert.Equal(("PENDING", 0L), ((await account.GetOrderAsync(order.Id)).Status, account.RemainingDays));

        api.Pay(order.Id);
        // A paid order reports PAID and no longer gives a checkout URL.
        Assert.Equal(("PAID", null), ((await account.CheckoutAsync(order.Id)).Status, (await account.CheckoutAsync(order.Id)).CheckoutUrl));
        await account.RefreshAsync();
        Assert.Equal(("剩余 90 天", 90L), (account.MembershipText, account.RemainingDays));
        // Paying the same order a second time throws.
        Assert.Throws<InvalidOperationException>(() => api.Pay(order.Id));
        var second = await account.CreateOrderAsync(Assert.Single((await account.LoadPlansAsync()).Items), "ALIPAY_PAGE", Guid.NewGuid().ToString("D"));
        Assert.Equal("CLOSED", (await account.CloseOrderAsync(second.Id)).Status);
        // The closed order is still listed, so the account has two orders.
        Assert.Equal(2, (await account.OrdersAsync()).Items.Length);

        var unknown = await Assert.ThrowsAsync<PublicApiException>(() => account.RedeemAsync("NO-SUCH-CODE", Guid.NewGuid().ToString("D")));
        Assert.Equal("兑换码无效、已使用或已过期", AccountSession.Failure(unknown));
        // An unknown code is refused with CODE_UNAVAILABLE, and Failure maps it to the invalid,
        // used or expired code message.
        Assert.Equal("CODE_UNAVAILABLE", unknown.Error.Code);
    }
}
