/*
 * Loads and checks the beta client's deployment settings: the API authority, client build, release
 * id, service-status source, update channel and update source. Read parses a JSON file, rejects
 * repeated top-level keys and unknown members, binds the record and passes it through Validate.
 * Local and Deployed build the two shapes that Validate accepts. IsLocal then decides which status
 * and update-source rules apply.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Calmenex.PublicApi;

namespace Calmenex.Beta;

internal sealed record BetaConfiguration(
    string ApiAuthority,
    long ClientBuild,
    string ReleaseId,
    string ServiceStatusAddress,
    string UpdateChannel,
    string UpdateSourceAddress)
{
    /// <summary>
    /// The trailing separator makes the URI name a directory. For example, "updates" becomes a file
    /// URI ending in "/updates/". Validate later requires this path to be fully qualified and not
    /// UNC.
    /// </summary>
    public static BetaConfiguration Local(string updateDirectory) => new(
        "localhost:48082",
        1,
        "c14-local-v3",
        "http://127.0.0.1:48084/service-status.json",
        "beta",
        new Uri(Path.GetFullPath(updateDirectory) + Path.DirectorySeparatorChar).AbsoluteUri);

    /// <summary>
    /// Local mode depends only on the API authority. Every later scheme, host and source rule in
    /// Validate branches on it.
    /// </summary>
    public bool IsLocal => ApiAuthority == "localhost:48082";

    /// <summary>
    /// Build, release and status come from the caller unchecked. Validate still applies its limits
    /// to them.
    /// </summary>
    public static BetaConfiguration Deployed(long build, string release, string status) => new(
        "beta-api.game-service.example",
        build,
        release,
        status,
        "beta",
        "https://dl.calmenex.example/beta/");

    /// <summary>
    /// A new ApiConfiguration is built on each access.
    /// </summary>
    public ApiConfiguration Api => new("sandbox", ApiAuthority);

    public BetaConfiguration Validate()
    {
        // The build is stored as a long but must fit in 1..int.MaxValue. The release id must be
        // non-blank, at most 80 characters and free of control characters.
        if (ApiAuthority is not ("localhost:48082" or "beta-api.game-service.example") ||
            ClientBuild is < 1 or > int.MaxValue ||
            string.IsNullOrWhiteSpace(ReleaseId) ||
            ReleaseId.Length > 80 ||
            ReleaseId.Any(char.IsControl))
            throw new InvalidDataException("Approved beta deployment required");
        // Builds the API settings once, so a failure while constructing them surfaces here and not
        // at first use.
        _ = Api;
        // A relative or malformed address throws UriFormatException, not InvalidDataException.
        var status = new Uri(ServiceStatusAddress, UriKind.Absolute);
        if (status.UserInfo.Length != 0 ||
            status.Query.Length != 0 ||
            status.Fragment.Length != 0 ||
            !status.AbsolutePath.EndsWith("/service-status.json", StringComparison.Ordinal))
            throw new InvalidDataException("Service status source required");
        // Local mode accepts plain http on a loopback host with any port. Deployed mode needs
        // https on the default port and one of two fixed hosts.
        if (IsLocal
            ? status.Scheme != "http" || status.Host is not ("127.0.0.1" or "localhost")
            : status.Scheme != "https" || !status.IsDefaultPort || status.Host is not ("calmenex.example" or "www.calmenex.example"))
            throw new InvalidDataException(IsLocal
                ? "Local service status source required"
                : "Independent official HTTPS service status required");
        if (UpdateChannel != "beta")
            throw new InvalidDataException("Beta channel required");
        var sourceUri = new Uri(UpdateSourceAddress, UriKind.Absolute);
        // In deployed mode the canonical AbsoluteUri must match exactly, so a missing trailing
        // slash fails.
        if (IsLocal
            ? !sourceUri.IsFile || sourceUri.IsUnc || !Path.IsPathFullyQualified(sourceUri.LocalPath)
            : sourceUri.AbsoluteUri != "https://dl.calmenex.example/beta/")
            throw new InvalidDataException(IsLocal
                ? "Explicit filesystem lab source required"
                : "Official beta update source required");
        return this;
    }

    public static BetaConfiguration Read(string file)
    {
        using JsonDocument document = JsonDocument.Parse(File.ReadAllBytes(file));
        // Only top-level names are checked, and ordinally, so keys that differ only in case count
        // as distinct.
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (JsonProperty property in document.RootElement.EnumerateObject())
            if (!names.Add(property.Name))
                throw new InvalidDataException("Duplicate beta setting");
        // A JSON null root deserializes to null and is reported as missing settings.
        return (document.RootElement.Deserialize<BetaConfiguration>(new JsonSerializerOptions
        {
            UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
        }) ?? throw new InvalidDataException("Beta settings missing")).Validate();
    }
}
