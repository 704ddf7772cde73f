/*
 * Tests the beta pages and banners. Package input reading must stop at the native file pins, the
 * first-run flow must lead from invitation login through cable consent and manual routing to the
 * paused main page with the right actions on each page, and the banner choices for beta accounts
 * and memberships must follow a fixed order of precedence. The flow test joins ApiStandIn,
 * NativeAuthorityStandIn, an accounts client, a session and cable setup in one temp folder.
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

[Collection("Api")]
public sealed class BetaPagesTests
{
    static readonly ApiConfiguration Sandbox = new("sandbox", ApiStandIn.Authority);

    [Fact]
    public void ShippedBuildInputsPassUpToTheNativeFilePins()
    {
        var root = Directory.CreateTempSubdirectory("calmenex-package-").FullName;
        try
        {
            // Configuration (deployed, not local), RSA-3072 public key and package schema are accepted; the pins stay in force.
            Directory.CreateDirectory(Path.Combine(root, "engine"));
            // Each engine library is a one-byte file, so reading fails on the pin of
            // calmenex_host.dll.
            foreach (var kind in new[] { "host", "auth", "engine" }) File.WriteAllBytes(Path.Combine(root, "engine", $"calmenex_{kind}.dll"), [1]);
            Assert.Equal("PACKAGE_PIN_MISMATCH: calmenex_host.dll", Assert.Throws<InvalidDataException>(() => BetaBuildInputs.Read(root)).Message);
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public async Task FlowViewLeadsFromLoginThroughCableAndRoutingToTheMainPage()
    {
        var directory = Directory.CreateTempSubdirectory("calmenex-flow-").FullName;
        try
        {
            await using var api = new ApiStandIn();
            using var native = new NativeAuthorityStandIn(Sandbox);
            using var accounts = new BetaAccountsClient(new("sandbox", ApiStandIn.Authority), new NativeBetaAccountProofSigner(native, Sandbox));
            var configuration = BetaConfiguration.Local(directory) with { ServiceStatusAddress = $"http://{ApiStandIn.Authority}/service-status.json" };
            await using var session = new BetaSession(configuration, new FeatureApiClient(Sandbox, native), native, new ServiceStatusClient(configuration), null, null, accounts);
            var flow = new BetaFlow(session, true, new BetaRoutingStore(directory), null,
                new CableSetup(new CableHelperStandIn(directory), new CableProgressStore(directory), directory));
            EffectObservation off = new(false, "off");
            // No cable at first; the lambda reads this variable on each check, so assigning it
            // later changes what the next environment check sees.
            EndpointEnvironment? cable = null;
            EndpointEnvironment headphones = new("phones", 48000, 2, 24, "Pcm", CableIdentity.Kind.Other, off, off);
            flow.PrepareEnvironment(() => EnvironmentCheck.Evaluate(cable, headphones));
            // The service actions offered on both the login page and the paused main page.
            const BetaActions service = BetaActions.RefreshService | BetaActions.CheckUpdates | BetaActions.ContactSupport;
            void Shows(BetaPage page, BetaActions actions) => Assert.Equal((page, actions), (flow.View.FirstRun.Page, flow.View.FirstRun.Actions));

            await session.RefreshPublicAsync();
            // With public info read and no session, the flow shows the invitation login page.
            Shows(BetaPage.InvitationLogin, service | BetaActions.Login);

            // Signed in; the licence stand-in refuses the lease, which is what surfaces.
            await Assert.ThrowsAsync<PublicApiException>(() => flow.AuthenticateAsync(accounts,
                new("tester", "secret-1", api.Beta.Invitation = DeviceProof.Base64Url(RandomNumberGenerator.GetBytes(32)))));
            // After sign-in, first setup finds no cable and asks for consent.
            await flow.EnsureFirstSetupAsync();
            Shows(BetaPage.CableConsent, BetaActions.CheckEnvironment | BetaActions.AgreeCable | BetaActions.SkipCable | BetaActions.Cancel | BetaActions.ContactSupport);

            cable = new("cable", 48000, 2, 32, "IeeeFloat", CableIdentity.Kind.VbCable, off, off);
            // A VB-Cable endpoint now appears, and the check moves the flow on to manual routing.
            await flow.CheckEnvironmentAsync();
            Shows(BetaPage.ManualRouting, BetaActions.CheckEnvironment | BetaActions.ConfirmRouting | BetaActions.ContactSupport);

            // Set up for play: the refused lease keeps the main page paused, with the engine on original sound.
            flow.ConfirmRouting(true);
            Shows(BetaPage.Paused, service | BetaActions.CheckEnvironment | BetaActions.RefreshLease | BetaActions.Redeem | BetaActions.Logout
                | BetaActions.OpenLegacyGuide);
            // The refused lease leaves authorization Invalid.
            Assert.Equal(HostState.Invalid, flow.View.Effects.Authorization);
        }
        finally { Directory.Delete(directory, true); }
    }

    /// <summary>
    /// Every account shares one profile with cutoff 1_900_000_000; the parameters set login, the
    /// reminder, a revocation code and the ended flag.
    /// </summary>
    static BetaAccountView Account(bool loggedIn = true, bool reminder = false, string? revocation = null, bool ended = false)
        => new(loggedIn, 7, 0, null, reminder, "", false, false, "", false, "已在其他设备登录", BetaProfile: new(7, "tester", 1_900_000_000, 0, "ACTIVE"),
            RevocationCode: revocation, BetaEnded: ended);

    [Fact]
    public void BetaBannerFollowsUpdateThenRevocationThenNetworkThenReminder()
    {
        // The second argument wins over everything, even a BETA_ENDED revocation.
        Assert.Equal(AccountBannerKind.UpdateRequired, AccountBannerState.ProjectBeta(Account(revocation: "BETA_ENDED"), true, true));
        Assert.Equal(AccountBannerKind.Expired, AccountBannerState.ProjectBeta(Account(revocation: "BETA_ENDED"), false, true));
        Assert.Equal(AccountBannerKind.Expired, AccountBannerState.ProjectBeta(Account(ended: true), false, false));
        // A logged-out account revoked with SESSION_REPLACED shows the other-computer banner.
        Assert.Equal(AccountBannerKind.OtherComputer, AccountBannerState.ProjectBeta(Account(false, revocation: "SESSION_REPLACED"), false, true));
        // A reminder yields Offline when the third argument is set and TrialEnding when it is not,
        // and no banner once logged out.
        Assert.Equal(AccountBannerKind.Offline, AccountBannerState.ProjectBeta(Account(reminder: true), false, true));
        Assert.Equal(AccountBannerKind.TrialEnding, AccountBannerState.ProjectBeta(Account(reminder: true), false, false));
        Assert.Equal(AccountBannerKind.None, AccountBannerState.ProjectBeta(Account(false, reminder: true), false, false));
        Assert.Equal("已在其他设备登录", AccountBannerState.BetaText(Account(), AccountBannerKind.OtherComputer));
        Assert.Equal("内测将于 3 月 18 日结束", AccountBannerState.BetaText(Account(), AccountBannerKind.TrialEnding));
    }

    [Fact]
    public void MembershipBannerEndsAtZeroDaysAndWarnsOnlyInTheLastThree()
    {
        // The fourth argument wins first, then the fifth, then the sixth; with none set, 0 days
        // gives Expired, 3 days warns and 4 does not.
        Assert.Equal(AccountBannerKind.UpdateRequired, AccountBannerState.Project(true, 0, null, true, true, true));
        Assert.Equal(AccountBannerKind.OtherComputer, AccountBannerState.Project(true, 0, null, false, true, true));
        Assert.Equal(AccountBannerKind.Offline, AccountBannerState.Project(true, 0, null, false, false, true));
        Assert.Equal(AccountBannerKind.Expired, AccountBannerState.Project(true, 0, null, false, false, false));
        Assert.Equal(AccountBannerKind.TrialEnding, AccountBannerState.Project(true, 3, 1_900_000_000, false, false, false));
        Assert.Equal(AccountBannerKind.None, AccountBannerState.Project(true, 4, 1_900_000_000, false, false, false));
        // One day left with this timestamp as the third argument gives no banner.
        Assert.Equal(AccountBannerKind.None, AccountBannerState.Project(true, 1, 253402300800, false, false, false));
        // A false first argument gives no banner even at 0 days.
        Assert.Equal(AccountBannerKind.None, AccountBannerState.Project(false, 0, null, false, false, false));
    }
}
