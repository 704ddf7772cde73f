/*
 * Pins down the device-proof rules: which environment and authority pairs ApiConfiguration accepts
 * and the scheme each one gets, how a request target is canonicalized or refused, the strict nonce
 * format, and the exact text that DeviceProof.Build produces for signing.
 */
using System.Text;
using Calmenex.PublicApi;

namespace Calmenex.Tests;

public class DeviceProofTests
{
    private static readonly string Device = new('a', 64);
    private static readonly string Nonce = DeviceProof.Base64Url(new byte[32]);

    [Fact]
    public void ApiConfigurationAcceptsOnlyApprovedOrigins()
    {
        Assert.Equal("https://api.game-service.example/", new ApiConfiguration("prod", "api.game-service.example").Origin.ToString());
        Assert.Equal("https://beta-api.game-service.example/", new ApiConfiguration("sandbox", "beta-api.game-service.example").Origin.ToString());
        // Only localhost, and only in sandbox, gets plain http; the other approved hosts get
        // https.
        Assert.Equal("http://localhost:48082/", new ApiConfiguration("sandbox", "localhost:48082").Origin.ToString());
        Assert.Throws<ArgumentException>(() => new ApiConfiguration("prod", "localhost:48082"));
        Assert.Throws<ArgumentException>(() => new ApiConfiguration("sandbox", "api.game-service.example"));
        Assert.Throws<ArgumentException>(() => new ApiConfiguration("prod", "evil.example"));
    }

    [Fact]
    public void CanonicalTargetSortsQueryAndRefusesAmbiguity()
    {
        // Query parameters come out sorted by name, and their percent escapes stay as written.
        Assert.Equal("/v1/orders?a=1&b=x%20y", DeviceProof.CanonicalTarget("/v1/orders?b=x%20y&a=1"));
        Assert.Equal("/v1/me", DeviceProof.CanonicalTarget("/v1/me"));
        // Each of these is refused rather than guessed at: a fragment, a dot segment, a repeated
        // key, a plus that could mean a space, an empty query, a relative path, an encoded line
        // feed, and a key with no value.
        foreach (var bad in new[] { "/v1/me#x", "/v1/../me", "/v1/me?a=1&a=2", "/v1/me?a=1+2", "/v1/me?", "v1/me", "/v1/me?a=%0a", "/v1/me?a" })
            Assert.Throws<FormatException>(() => DeviceProof.CanonicalTarget(bad));
    }

    [Fact]
    public void NonceMustBeCanonical32Bytes()
    {
        Assert.Equal(32, DeviceProof.Nonce(Nonce).Length);
        Assert.Throws<FormatException>(() => DeviceProof.Nonce(Nonce[..42]));
        // 32 bytes fill 43 unpadded characters, and the last two bits of that text must be zero;
        // "B" sets one of them, so the length is right but the text is not canonical.
        Assert.Throws<FormatException>(() => DeviceProof.Nonce(Nonce[..42] + "B"));
        Assert.Throws<FormatException>(() => DeviceProof.Nonce(Nonce.Replace('A', '+')));
    }

    [Fact]
    public void SignedTextBindsEveryField()
    {
        var config = new ApiConfiguration("sandbox", "localhost:48082");
        var body = Encoding.UTF8.GetBytes("{}");
        var text = Encoding.ASCII.GetString(DeviceProof.Build(config, "POST", "/v1/orders", body, "-", Device, 1700000000, Nonce));
        // Ten fields, each followed by a newline including the last: version tag, environment,
        // authority, method, target, body hash, the "-" session field, device, timestamp and
        // nonce.
        Assert.Equal($"EVP-D2\nsandbox\nlocalhost:48082\nPOST\n/v1/orders\n{DeviceProof.Hash(body)}\n-\n{Device}\n1700000000\n{Nonce}\n", text);
        Assert.Throws<FormatException>(() => DeviceProof.Build(config, "PATCH", "/v1/orders", body, "-", Device, 1, Nonce));
        // Build does not sort the query for the caller, so a target that is not already canonical
        // is refused.
        Assert.Throws<FormatException>(() => DeviceProof.Build(config, "GET", "/v1/orders?b=1&a=2", body, "-", Device, 1, Nonce));
        Assert.Throws<FormatException>(() => DeviceProof.Build(config, "GET", "/v1/me", body, "raw-session-token", Device, 1, Nonce));
        Assert.Throws<FormatException>(() => DeviceProof.Build(config, "GET", "/v1/me", body, "-", "DEVICE", 1, Nonce));
        Assert.Throws<FormatException>(() => DeviceProof.Build(config, "GET", "/v1/me", body, "-", Device, 0, Nonce));
    }
}
