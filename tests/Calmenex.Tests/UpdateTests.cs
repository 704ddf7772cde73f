/*
 * Tests a signed local update feed. Each test publishes a random package plus a JSON manifest
 * carrying its SHA-256, size, validity window and trust domain, signed with RSA-PSS over SHA-256
 * using a per-run key. BetaUpdates checks the feed and exposes a view with status text and
 * available version. SignedLocalUpdateSource is driven directly through its feed and download
 * calls, to show that altered signatures, altered packages and non-newer versions are refused.
 * ReleaseVersion parsing and ordering are checked separately.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Calmenex.Beta;
using Calmenex.Updates;
using Velopack;
using Xunit;

namespace Calmenex.Tests;

public sealed class UpdateTests : IDisposable
{
    /// <summary>
    /// One key is shared by every test in the class, and only its public half, as PEM, is given to
    /// the code under test.
    /// </summary>
    static readonly RSA Key = RSA.Create(3072);
    static readonly string PublicKey = Key.ExportSubjectPublicKeyInfoPem();
    /// <summary>
    /// Each test instance gets its own feed directory, which Dispose deletes recursively.
    /// </summary>
    readonly string feed = Directory.CreateTempSubdirectory("calmenex-feed-").FullName;

    // Program.Main runs Velopack first; BetaUpdates' UpdateManager needs its locator.
    static UpdateTests() => VelopackApp.Build().Run();

    public void Dispose() => Directory.Delete(feed, true);

    /// <summary>
    /// Every call overwrites manifest.json and manifest.sig, so the latest Publish decides what the
    /// feed offers. The manifest is issued a minute in the past, expires a day ahead, and hashes
    /// the bytes just written.
    /// </summary>
    string Publish(string version, bool flip = false)
    {
        var package = Path.Combine(feed, $"Calmenex.Client-{version}-beta-full.nupkg");
        File.WriteAllBytes(package, RandomNumberGenerator.GetBytes(4096));
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var manifest = JsonSerializer.SerializeToUtf8Bytes(new { AppId = "Calmenex.Client", Channel = "beta", Version = version, FileName = Path.GetFileName(package), Sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(package))), Size = 4096L, IssuedAt = now - 60, ExpiresAt = now + 86400, TrustDomain = "production" });
        var signature = Key.SignData(manifest, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        // Toggling one bit after signing leaves the manifest intact, so only signature
        // verification can catch the change.
        if (flip) signature[17] ^= 1;
        File.WriteAllBytes(Path.Combine(feed, "manifest.json"), manifest);
        File.WriteAllBytes(Path.Combine(feed, "manifest.sig"), signature);
        return package;
    }

    async Task<BetaUpdateView> Check()
    {
        // The current version is 0.1.9, so published versions are compared against it. The updater
        // is disposed after the check, and only its view is returned.
        await using var updates = new BetaUpdates(BetaConfiguration.Local(feed), PublicKey, "0.1.9");
        await updates.CheckAsync();
        return updates.View;
    }

    SignedLocalUpdateSource Source() => new(feed, PublicKey, "0.1.9", "Calmenex.Client", "beta", false);

    [Fact]
    public async Task NewerSignedReleaseIsFoundAndOnlyItsExactPackageIsTaken()
    {
        var package = Publish("0.1.10");
        var view = await Check();
        Assert.Equal(("0.1.10", "发现新版本，使用安装包更新流程"), (view.AvailableVersion, view.Status));

        var source = Source();
        // A newer release offers exactly one asset, and downloading it yields bytes identical to
        // the published package.
        var asset = Assert.Single((await source.GetReleaseFeed(null!, "Calmenex.Client", "beta")).Assets);
        var local = Path.Combine(feed, "taken.nupkg");
        await source.DownloadReleaseEntry(null!, asset, local, null!);
        Assert.Equal(File.ReadAllBytes(package), File.ReadAllBytes(local));

        // Changing one bit of the package after the feed was read makes the download throw
        // UPDATE_PACKAGE_TAMPERED and leaves no file at the target.
        var bytes = File.ReadAllBytes(package); bytes[100] ^= 1; File.WriteAllBytes(package, bytes);
        var tampered = await Assert.ThrowsAsync<InvalidDataException>(() => source.DownloadReleaseEntry(null!, asset, local + "2", null!));
        Assert.Equal("UPDATE_PACKAGE_TAMPERED", tampered.Message);
        Assert.False(File.Exists(local + "2"));
    }

    [Fact]
    public async Task FlippedSignatureByteIsRefusedAndNothingIsDownloaded()
    {
        Publish("0.2.0");
        var source = Source();
        // The asset is taken while the signature is still valid and then republished with a
        // flipped signature. The later download therefore uses an asset the source once accepted,
        // yet it still throws and writes nothing.
        var asset = Assert.Single((await source.GetReleaseFeed(null!, "Calmenex.Client", "beta")).Assets);
        Publish("0.2.0", flip: true);

        var view = await Check();
        Assert.Equal(("更新检查或验证失败，继续使用当前版本", null, false), (view.Status, view.AvailableVersion, view.CanApply));
        var refused = await Assert.ThrowsAsync<InvalidDataException>(() => source.GetReleaseFeed(null!, "Calmenex.Client", "beta"));
        Assert.Equal("UNTRUSTED_UPDATE_SIGNATURE", refused.Message);
        var local = Path.Combine(feed, "taken.nupkg");
        await Assert.ThrowsAsync<InvalidDataException>(() => source.DownloadReleaseEntry(null!, asset, local, null!));
        Assert.False(File.Exists(local));
    }

    [Fact]
    public async Task SameOrOlderVersionIsNotNewer()
    {
        // An equal version gives the up-to-date status with no version, and an older 0.1.8 yields
        // an empty asset list rather than an error.
        Publish("0.1.9");
        var view = await Check();
        Assert.Equal(("当前已是最新版本", null), (view.Status, view.AvailableVersion));
        Publish("0.1.8");
        Assert.Empty((await Source().GetReleaseFeed(null!, "Calmenex.Client", "beta")).Assets);
    }

    [Fact]
    public void ReleaseVersionOrdersNumericallyAndTakesOnlyCanonicalVersions()
    {
        // Parts compare as numbers, not text: 0.1.10 ranks above 0.1.9, and a higher major part
        // beats larger minor and patch parts.
        Assert.True(ReleaseVersion.Parse("0.1.10").CompareTo(ReleaseVersion.Parse("0.1.9")) > 0);
        Assert.True(ReleaseVersion.Parse("1.0.0").CompareTo(ReleaseVersion.Parse("0.10.10")) > 0);
        Assert.Equal(0, ReleaseVersion.Parse("0.2.0").CompareTo(ReleaseVersion.Parse("0.2.0")));
        // Only exactly three plain numeric parts parse. Two or four parts, a suffix, a leading
        // zero, leading whitespace or an empty string each throw.
        foreach (var bad in new[] { "0.1", "0.1.9.0", "0.1.9-beta", "01.1.9", " 0.1.9", "" })
            Assert.Throws<InvalidDataException>(() => ReleaseVersion.Parse(bad));
    }
}
