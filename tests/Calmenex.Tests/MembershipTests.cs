/*
 * Checks the membership window's account session against the local API server: invitation sign-in,
 * redeeming codes, refresh and logout, the tutorial check, and how a cold start keeps or drops a
 * saved login. The commerce tests answer from in-memory handlers and an in-memory credential
 * store, so the exact reply bodies and timing of each reply are under the test's control.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Calmenex.Account;
using Calmenex.PublicApi;
using Calmenex.Stubs;
using Xunit;

namespace Calmenex.Tests;

/// <summary>
/// This class and PublicApiTests share the "Api" collection, so xUnit runs them one after another
/// and never in parallel; each ApiStandIn they create uses the same ApiStandIn.Authority.
/// </summary>
[Collection("Api")]
public sealed class MembershipTests
{
    static readonly ApiConfiguration Sandbox = new("sandbox", ApiStandIn.Authority);

    // The membership window's session as AccountRuntime joins it: one device signer for the invitation sign-in and every call.
    internal static AccountSession Session(DeviceSignerStandIn signer, FeatureApiClient feature)
        => new(new PublicApiClient(Sandbox, signer), (code, ct) => feature.RedeemInvitationAsync(code, new(signer.DeviceId, signer.PublicKeySpki, signer.DeviceId), ct));

    /// <summary>
    /// Puts a fresh random 32-byte invitation on the server and returns it, since the assignment's
    /// value is the assigned string.
    /// </summary>
    static string Invitation(ApiStandIn api) => api.Beta.Invitation = DeviceProof.Base64Url(RandomNumberGenerator.GetBytes(32));

    [Fact]
    public async Task InvitationSignInRefreshRedeemAndLogout()
    {
        await using var api = new ApiStandIn();
        // Both codes belong to "batch-a", so once one is redeemed the server refuses the other.
        api.AddRedemptionCode("CODE-30", 30, "batch-a");
        api.AddRedemptionCode("CODE-7", 7, "batch-a");
        using var signer = new DeviceSignerStandIn(Sandbox);
        using var feature = new FeatureApiClient(Sandbox, signer);
        using var account = Session(signer, feature);

        await account.LoginAsync(Invitation(api));
        Assert.True(account.LoggedIn);
        // A new login with no membership shows the expired-membership text and zero days.
        Assert.Equal(("会员已到期", 0L), (account.MembershipText, account.RemainingDays));

        // Each redemption uses a new GUID as its request key.
        var redeemed = await account.RedeemAsync("CODE-30", Guid.NewGuid().ToString("D"));
        Assert.Equal(30, redeemed.GrantedDays);
        Assert.Equal(("剩余 30 天", 30L), (account.MembershipText, account.RemainingDays));
        var again = await Assert.ThrowsAsync<PublicApiException>(() => account.RedeemAsync("CODE-7", Guid.NewGuid().ToString("D")));
        Assert.Equal("你已兑换过这一批次", AccountSession.Failure(again));

        await account.RefreshAsync();
        // With 30 days left, no expiry reminder is shown.
        Assert.Equal((30L, false), (account.RemainingDays, account.ExpiryReminder));
        Assert.NotNull(account.User);

        await account.LogoutAsync();
        Assert.Equal((false, "未登录", (UserDto?)null), (account.LoggedIn, account.MembershipText, account.User));
        // After logout the session has nothing to refresh with, so RefreshAsync throws rather than
        // sending a request.
        await Assert.ThrowsAsync<InvalidOperationException>(() => account.RefreshAsync());
    }

    [Fact]
    public async Task SignInNeedsTheLoginAndTheInvitationAndTutorialFallsBackWhenUnverified()
    {
        await using var api = new ApiStandIn();
        Invitation(api);
        using var signer = new DeviceSignerStandIn(Sandbox);
        using var feature = new FeatureApiClient(Sandbox, signer);

        // Built without an invitation-redemption delegate, the session cannot log in, and
        // LoginAsync throws InvalidOperationException.
        using (var bare = new AccountSession(new PublicApiClient(Sandbox, signer)))
        {
            Assert.False(bare.CanLogin);
            await Assert.ThrowsAsync<InvalidOperationException>(() => bare.LoginAsync(DeviceProof.Base64Url(RandomNumberGenerator.GetBytes(32))));
        }

        using var account = Session(signer, feature);
        Assert.True(account.CanLogin);
        // An invitation the server never issued is refused, and the session stays logged out.
        await Assert.ThrowsAsync<PublicApiException>(() => account.LoginAsync(DeviceProof.Base64Url(RandomNumberGenerator.GetBytes(32))));
        Assert.Equal((false, "未登录"), (account.LoggedIn, account.MembershipText));

        api.PublishTutorial("服务器教程正文");
        await account.LoadTutorialAsync();
        Assert.Equal(("服务器教程正文", false), (account.TutorialBody, account.TutorialIsFallback));
        // The published hash is of a different text, so the body fails its check and the built-in
        // tutorial is shown instead.
        api.PublishTutorial("被改过的正文", DeviceProof.Hash("原文"u8.ToArray()));
        await account.LoadTutorialAsync();
        Assert.Equal((AccountSession.BuiltInTutorial, true), (account.TutorialBody, account.TutorialIsFallback));
    }

    /// <summary>
    /// Answers each request through the given delegate, so no network is used.
    /// </summary>
    sealed class Replies(Func<HttpRequestMessage, Task<HttpResponseMessage>> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) => answer(request);
    }

    sealed class Credentials : ICredentialStore
    {
        public SavedCredential? Saved;
        public SavedCredential? Load() => Saved;
        public void Save(SavedCredential value) => Saved = value;
        public void Clear() => Saved = null;
    }

    /// <summary>
    /// The status defaults to 200, so the second reply below is a successful HTTP response whose
    /// JSON body carries an error code.
    /// </summary>
    static HttpResponseMessage Reply(string body, HttpStatusCode status = HttpStatusCode.OK) => new(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

    [Fact]
    public async Task ColdStartKeepsTheSavedLoginUnlessTheServerRevokesIt()
    {
        var saved = new SavedCredential("http://localhost:48080/", "13800000000", "refresh-1", "session-1");
        // A gateway's error page and a JSON server error say nothing of the login: it stays for the next start.
        foreach (var reply in new[] { Reply("<html>502</html>", HttpStatusCode.BadGateway), Reply("{\"code\":500,\"msg\":\"系统异常\"}") })
        {
            var kept = new Credentials { Saved = saved };
            using var transient = new CommerceClient(new HttpClient(new Replies(_ => Task.FromResult(reply))), storage: kept);
            Assert.False(await transient.Restore());
            Assert.Equal(saved, kept.Saved);
        }
        var revoked = new Credentials { Saved = saved };
        // Only a 401 code in the body counts as the server revoking the login, and Restore then
        // clears the stored credential.
        using (var refused = new CommerceClient(new HttpClient(new Replies(_ => Task.FromResult(Reply("{\"code\":401,\"msg\":\"账号未登录\"}")))), storage: revoked))
            Assert.False(await refused.Restore());
        Assert.Null(revoked.Saved);

        // A login while the restore still waits for its reply keeps the new session.
        var refresh = new TaskCompletionSource<HttpResponseMessage>();
        var store = new Credentials { Saved = saved };
        // Routes by path: the refresh waits until the test releases it, login answers at once, and
        // any other path gets a lease-shaped reply.
        using var commerce = new CommerceClient(new HttpClient(new Replies(request => request.RequestUri!.AbsolutePath switch
        {
            "/app-api/tingsu/auth/refresh" => refresh.Task,
            "/app-api/tingsu/auth/phone/login" => Task.FromResult(Reply("{\"code\":0,\"data\":{\"identity\":{\"accessToken\":\"a2\",\"refreshToken\":\"r2\"},\"session\":\"s2\"}}")),
            _ => Task.FromResult(Reply("{\"code\":0,\"data\":{\"expiresAt\":2000,\"leaseUntil\":1300,\"serverTime\":1000,\"action\":\"ENHANCE\"}}"))
        })), storage: store);
        var restore = commerce.Restore();
        await commerce.Login("13900000000", "password");
        // The refresh fails only after the login has finished, so the restore's failure must not
        // undo the newer session.
        refresh.SetResult(Reply("{\"code\":500,\"msg\":\"系统异常\"}"));
        Assert.False(await restore);
        Assert.True(commerce.LoggedIn);
        Assert.Equal("s2", store.Saved?.Session);
    }
}
