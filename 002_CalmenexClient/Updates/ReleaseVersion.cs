using System.Globalization;
using System.Text.RegularExpressions;

namespace Calmenex.Updates;

/// <summary>A release version as the signed manifests, catalogs and packages carry it: exactly "major.minor.patch".</summary>
internal readonly record struct ReleaseVersion(int Major, int Minor, int Patch) : IComparable<ReleaseVersion>
{
    public static ReleaseVersion Parse(string? value)
    {
        var match = Regex.Match(value ?? "", @"\A(0|[1-9][0-9]{0,8})\.(0|[1-9][0-9]{0,8})\.(0|[1-9][0-9]{0,8})\z", RegexOptions.CultureInvariant);
        if (!match.Success) throw new InvalidDataException("INVALID_RELEASE_VERSION");
        int Part(int i) => int.Parse(match.Groups[i].Value, CultureInfo.InvariantCulture);
        return new(Part(1), Part(2), Part(3));
    }

    public int CompareTo(ReleaseVersion other) => (Major, Minor, Patch).CompareTo((other.Major, other.Minor, other.Patch));
}
