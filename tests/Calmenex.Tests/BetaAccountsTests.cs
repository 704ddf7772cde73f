/*
 * Tests the beta account flow against ApiStandIn and NativeAuthorityStandIn: registration with an
 * invitation, sign-in, profile and cutoff label, replacement by a sign-in on another device,
 * restart from a saved session, logout, password change and field rules. The Beta fixture joins
 * the server, the native authority, a signed accounts client and a BetaSession over one in-memory
 * SavedSessions store, reads public info and registers; each sign-in surfaces as a
 * PublicApiException because the lease is refused after authentication succeeds. Restart opens a
 * new session over the same store and runs the start steps in order: public info, restoring the
 * session, then first setup and its cable checks.
 */
using System.Security.Cryptography;
using Calmenex.Beta;
using Calmenex.Engine;
using Calmenex.Installation;
using Calmenex.Presentation;
using Calmenex.PublicApi;
using Calmenex.Stubs;
using Xunit;

namespace Calmenex.Tests;

/// <summary>
/// The Api collection also holds BetaPagesTests, whose tests use the same ApiStandIn.Authority;
/// xUnit runs tests of one collection one at a time.
/// </summary>
[Collection("Api")]
public sealed class BetaAccountsTests
{
    static readonly ApiConfiguration Sandbox = new("sandbox", ApiStandIn.Authority);

    static string Code() => DeviceProof.Base64Url(RandomNumberGenerator.GetBytes(32));

    // The accounts client as BetaRuntime makes it: signed through the native authority's device key.
    static BetaAccountsClient Accounts(NativeAuthorityStandIn native, string authority = ApiStandIn.Authority)
        => new(new("sandbox", authority), new NativeBetaAccountProofSigner(native, new("sandbox", authority)));

    // The device vault the core saves the session in (DPAPI on Windows), read back at the next start.
    sealed class SavedSessions : IBetaSessionStore
    {
        /// <summary>
        /// Holds one saved session: Save replaces it and Clear drops it, so a session opened later
        /// by the same fixture finds what an earlier one saved.
        /// </summary>
        SavedBetaSession? saved;
        public SavedBetaSession? Load() => saved;
        public void Save(SavedBetaSession value) => saved = value;
        public void Clear() => saved = null;
    }

    // The stand-in server and the beta session as the core joins them, public info read so that sign-in is allowed.
    sealed class Beta : IAsyncDisposable
    {
        public readonly ApiStandIn Api = new();
        public readonly NativeAuthorityStandIn Native = new(Sandbox);
        public readonly BetaAccountsClient Accounts;
        public readonly BetaSession Session;
        public readonly SavedSessions Saved = new();
        /// <summary>
        /// A local configuration under the temp folder whose service status address points at the
        /// server's status file.
        /// </summary>
        readonly BetaConfiguration configuration = BetaConfiguration.Local(Path.GetTempPath()) with { ServiceStatusAddress = $"http://{ApiStandIn.Authority}/service-status.json" };
        Beta()
        {
            Accounts = BetaAccountsTests.Accounts(Native);
            // Accounts is set first because Open passes it to the new session.
            Session = Open();
        }
        // A session of the core on this device, as a start of the program opens it.
        public BetaSession Open() => new(configuration, new FeatureApiClient(Sandbox, Native), Native, new ServiceStatusClient(configuration), null, Saved, Accounts);
        public static async Task<Beta> StartAsync()
        {
            var beta = new Beta();
            // The invitation is set on the server and placed in the request in one expression, so
            // they match; if public info or sign-in fails, the fixture is disposed before the
            // error is rethrown.
            try { await beta.Session.RefreshPublicAsync(); await beta.SignIn(new("tester", "secret-1", beta.Api.Beta.Invitation = Code())); }
            catch { await beta.DisposeAsync(); throw; }
            return beta;
        }
        // Sign-in succeeds; the licence stand-in then refuses the lease, which is what surfaces.
        public Task SignIn(BetaAccountRequest request) => Assert.ThrowsAsync<PublicApiException>(() => Session.AuthenticateAsync(Accounts, request));
        /// <summary>
        /// The session goes first and the server last, after the clients and the native authority
        /// it served.
        /// </summary>
        public async ValueTask DisposeAsync() { await Session.DisposeAsync(); Accounts.Dispose(); Native.Dispose(); await Api.DisposeAsync(); }
    }

    [Fact]
    public async Task RegisterWithInvitationThenSignInAndReadTheProfile()
    {
        await using var beta = await Beta.StartAsync();
        var session = beta.Session;
        // Before the server sets a cutoff, the label shows its pending text.
        Assert.Equal(("tester", true, "内测账号 · 截止日待定"), (session.Account.BetaProfile!.Account, session.Account.LoggedIn, session.Account.BetaProfile.CutoffLabel));
        beta.Api.Beta.BetaCutoffUnix = 1_900_000_000;
        // The new cutoff reaches the profile only through this refresh.
        await session.RefreshAccountAsync();
        Assert.Equal("内测截止 3 月 18 日", session.Account.BetaProfile.CutoffLabel);

        // A second sign-in without an invitation signs the existing account in.
        await beta.SignIn(new("tester", "secret-1"));
        Assert.Equal("tester", session.Account.BetaProfile!.Account);

        // A sign-in on another device replaces this session: the next lease clears it with the server's reason.
        using var other = new NativeAuthorityStandIn(Sandbox);
        using var otherAccounts = Accounts(other);
        // The same account signed in through another native authority, with its own device,
        // replaces this device's session on the server.
        await otherAccounts.AuthenticateAsync(new("tester", "secret-1"), other.Device);
        // The refused lease logs this session out and carries the server's revocation code and
        // message into Account.
        await Assert.ThrowsAsync<PublicApiException>(() => session.RefreshLeaseAsync());
        Assert.Equal((false, "SESSION_REPLACED", "账号已在其他设备登录，请重新登录"), (session.Account.LoggedIn, session.Account.RevocationCode, session.Account.Error));
    }

    // Close the program and start it again on this device: the core's start as BetaRuntime.StartAsync runs it.
    static async Task<(BetaSession Session, BetaFlow Flow)> Restart(Beta beta)
    {
        // The new session shares the fixture's Saved store and so finds the session saved by the
        // earlier one.
        var session = beta.Open();
        var directory = Directory.CreateTempSubdirectory("calmenex-restart-").FullName;
        var flow = new BetaFlow(session, true, null, null, new CableSetup(new CableHelperStandIn(directory), new CableProgressStore(directory), directory));
        var checks = Task.CompletedTask;
        // The cable checks start when first setup is prepared; their task is kept so Restart can
        // await it, and the checks have ended before anything is asserted.
        flow.FirstSetupPrepared = () => checks = flow.StartCableChecksAsync();
        EffectObservation off = new(false, "off");
        // The environment has no cable and only 48 kHz stereo headphones with effects off.
        flow.PrepareEnvironment(() => EnvironmentCheck.Evaluate(null, new("phones", 48000, 2, 24, "Pcm", CableIdentity.Kind.Other, off, off)));
        await session.RefreshPublicAsync();
        await session.RestoreSessionAsync();
        await flow.EnsureFirstSetupAsync();
        await checks;
        return (session, flow);
    }

    [Fact]
    public async Task RestartRestoresTheSavedSessionAndTheStartGoesOnPastTheRefusedLease()
    {
        await using var beta = await Beta.StartAsync();
        // Disposing the session stands for closing the program; the saved session stays in the
        // store for the restart.
        await beta.Session.DisposeAsync();

        // The profile is read, the engine bound and the lease asked (refused: original sound); first setup runs.
        var (restored, flow) = await Restart(beta);
        // The profile is restored and logged in, while authorization is Invalid because the lease
        // is refused.
        Assert.Equal(("tester", true, HostState.Invalid), (restored.Account.BetaProfile?.Account, restored.Account.LoggedIn, restored.Native.Authorization));
        Assert.Equal((BetaPage.CableConsent, false), (flow.View.FirstRun.Page, flow.View.Cable.Status.CanRemove)); // no cable here, none of ours to restore
        // The password changes so the other device below must sign in with secret-2.
        await restored.ChangePasswordAsync(new("secret-1", "secret-2"));
        await restored.DisposeAsync();

        // Signed in on another device meanwhile: the next start shows it and still completes.
        using var other = new NativeAuthorityStandIn(Sandbox);
        using var otherAccounts = Accounts(other);
        await otherAccounts.AuthenticateAsync(new("tester", "secret-2"), other.Device);
        (restored, _) = await Restart(beta);
        // The second start finds the session replaced: logged out, with the other-computer banner.
        Assert.Equal((false, AccountBannerKind.OtherComputer), (restored.Account.LoggedIn, AccountBannerState.ProjectBeta(restored.Account, false, false)));
        await restored.DisposeAsync();
    }

    [Fact]
    public async Task LogoutEndsTheBetaAccountSession()
    {
        await using var beta = await Beta.StartAsync();
        // The token is read before logout so it can be tried after the session has ended.
        var token = beta.Saved.Load()!.SessionToken;
        await beta.Session.LogoutAsync();
        // The server refuses the ended token with SESSION_INVALID.
        var ended = await Assert.ThrowsAsync<BetaAccountException>(() => beta.Accounts.ReadProfileAsync(token));
        Assert.Equal("SESSION_INVALID", ended.Code);
    }

    [Fact]
    public async Task FailedSignInsShowThePageTextOnTheirField()
    {
        await using var beta = await Beta.StartAsync();
        var session = beta.Session;

        // Each failure must put the same text in the exception and in the session's error, name
        // the right field, and leave the session logged out.
        async Task Fails(BetaAccountRequest request, string text, BetaInputField field)
        {
            var error = await Assert.ThrowsAsync<BetaAccountException>(() => session.AuthenticateAsync(beta.Accounts, request));
            Assert.Equal((text, field, text), (error.PublicMessage, error.Field, session.Account.Error));
            Assert.False(session.Account.LoggedIn);
        }
        await Fails(new("tester", "wrong"), "账号或密码错误", BetaInputField.Password);
        // A new account with an invitation the server never issued fails on the invitation field.
        await Fails(new("second", "secret-2", Code()), "邀请码无效或已被使用", BetaInputField.Invitation);
        // A fresh valid invitation for a name already registered fails on the account field
        // instead.
        await Fails(new("tester", "secret-2", beta.Api.Beta.Invitation = Code()), "该账号已被注册，请换一个账号", BetaInputField.Account);

        using var lab = new NativeAuthorityStandIn(new("sandbox", "localhost:48080"));
        using var offline = Accounts(lab, "localhost:48080"); // nothing listens there
        var network = await Assert.ThrowsAsync<BetaAccountException>(() => offline.AuthenticateAsync(new("tester", "secret-1"), lab.Device));
        // With nothing listening the failure is flagged as a network one.
        Assert.True(network.NetworkFailure);
    }

    [Fact]
    public async Task ChangedPasswordReplacesTheOldOne()
    {
        await using var beta = await Beta.StartAsync();
        var session = beta.Session;

        // A wrong old password fails on its field and leaves the session logged in.
        var wrong = await Assert.ThrowsAsync<BetaAccountException>(() => session.ChangePasswordAsync(new("nope", "secret-2")));
        Assert.Equal(("旧密码不正确", BetaInputField.OldPassword, true), (wrong.PublicMessage, wrong.Field, session.Account.LoggedIn));
        await session.ChangePasswordAsync(new("secret-1", "secret-2"));

        // After the change the old password is refused like any wrong one.
        var old = await Assert.ThrowsAsync<BetaAccountException>(() => session.AuthenticateAsync(beta.Accounts, new("tester", "secret-1")));
        Assert.Equal("账号或密码错误", old.PublicMessage);
        await beta.SignIn(new("tester", "secret-2"));
        Assert.True(session.Account.LoggedIn);
    }

    [Fact]
    public void RulesRejectEmptyAndTooLongFieldsNamingTheField()
    {
        // Each rejected input must throw BetaAccountException naming the given field.
        void Rejects(Action check, BetaInputField field) => Assert.Equal(field, Assert.Throws<BetaAccountException>(check).Field);
        Rejects(() => BetaAccountRules.Account(" "), BetaInputField.Account);
        Rejects(() => BetaAccountRules.Account(new string('a', 25)), BetaInputField.Account);
        Rejects(() => BetaAccountRules.Password(""), BetaInputField.Password);
        Rejects(() => BetaAccountRules.Password(new string('p', 65)), BetaInputField.Password);
        Rejects(() => BetaAccountRules.Authenticate(new("tester", "secret", "")), BetaInputField.Invitation);
        Rejects(() => BetaAccountRules.Authenticate(new("tester", "secret", "short")), BetaInputField.Invitation);
        Rejects(() => BetaAccountRules.ChangePassword(new("", "secret")), BetaInputField.OldPassword);
        Rejects(() => BetaAccountRules.ChangePassword(new("secret", new string('p', 65))), BetaInputField.NewPassword);
        BetaAccountRules.Account(new string('a', 24));
        BetaAccountRules.Authenticate(new("tester", new string('p', 64), Code()));
        BetaAccountRules.ChangePassword(new("secret", "secret-2"));
    }
}
