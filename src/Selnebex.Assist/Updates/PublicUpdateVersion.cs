/*
 * Checks whether an announced version matches the version fields read from an executable, and
 * whether one version is strictly newer than another. For ordering it keeps up to four numeric
 * parts plus optional dot-separated pre-release identifiers after a hyphen, dropping build
 * metadata after a plus.
 */
namespace Selnebex.Assist.Updates;

internal static class PublicUpdateVersion
{
    public static bool MatchesExecutableVersion(
        string announcedVersion,
        string? productVersion,
        string? fileVersion)
    {
        // Strips build metadata, then pre-release: "1.2.3-beta+abc" gives "1.2.3".
        static string Core(string value) => value.Split('+', 2)[0].Split('-', 2)[0];

        // After text from '+' on is removed, productVersion must equal the announced version
        // exactly. So "1.2.3-beta" matches "1.2.3-beta+sha" but not "1.2.3", and a null
        // productVersion fails.
        if (!string.Equals(
                productVersion?.Split('+', 2)[0],
                announcedVersion.Split('+', 2)[0],
                StringComparison.Ordinal))
        {
            return false;
        }

        if (!Version.TryParse(Core(announcedVersion), out var announced) ||
            !Version.TryParse(fileVersion, out var fileReportedVersion))
        {
            return false;
        }

        return announced.Major == fileReportedVersion.Major &&
            announced.Minor == fileReportedVersion.Minor &&
            Math.Max(0, announced.Build) == Math.Max(0, fileReportedVersion.Build) &&
            Math.Max(0, announced.Revision) == Math.Max(0, fileReportedVersion.Revision);
    }

    public static bool IsStrictUpgrade(string candidate, string current)
    {
        return TryParse(candidate, out var left) && TryParse(current, out var right) && Compare(left, right) > 0;
    }

    private static bool TryParse(string? value, out ParsedVersion version)
    {
        version = default;
        if (string.IsNullOrWhiteSpace(value) || value.Length > 80)
        {
            return false;
        }

        // Splits on the first '+' and then the first '-', so later hyphens stay in the
        // pre-release: "2.0-rc-1+x" gives "2.0" and "rc-1".
        var segments = value.Split('+', 2)[0].Split('-', 2);
        var releaseParts = segments[0].Split('.');
        if (releaseParts.Length is < 1 or > 4)
        {
            return false;
        }

        var core = new int[4];
        for (var i = 0; i < releaseParts.Length; i++)
        {
            if (releaseParts[i].Length == 0 ||
                !int.TryParse(releaseParts[i], out core[i]) ||
                core[i] < 0)
            {
                return false;
            }
        }

        var preRelease = Array.Empty<string>();
        if (segments.Length == 2)
        {
            if (string.IsNullOrWhiteSpace(segments[1]))
            {
                return false;
            }

            preRelease = segments[1].Split('.');
            if (preRelease.Any(identifier =>
                    identifier.Length == 0 || !identifier.All(character => char.IsAsciiLetterOrDigit(character) || character == '-')))
            {
                return false;
            }
        }

        version = new ParsedVersion(core, preRelease);
        return true;
    }

    private static int Compare(ParsedVersion left, ParsedVersion right)
    {
        for (var i = 0; i < left.Core.Length; i++)
        {
            var comparison = left.Core[i].CompareTo(right.Core[i]);
            if (comparison != 0)
            {
                return comparison;
            }
        }

        // A release outranks a pre-release with the same numbers: 1.0 is newer than 1.0-rc.1.
        if (left.PreRelease.Length == 0 && right.PreRelease.Length > 0) return 1;
        if (left.PreRelease.Length > 0 && right.PreRelease.Length == 0) return -1;

        var limit = Math.Min(left.PreRelease.Length, right.PreRelease.Length);
        for (var i = 0; i < limit; i++)
        {
            var leftIdentifier = left.PreRelease[i];
            var rightIdentifier = right.PreRelease[i];
            var leftNumeric = long.TryParse(leftIdentifier, out var leftNumber);
            var rightNumeric = long.TryParse(rightIdentifier, out var rightNumber);
            // Numeric identifiers compare as numbers and rank below alphanumeric ones. Others
            // compare ordinally, so rc.10 beats rc.9 and "RC" sorts before "rc".
            var comparison = leftNumeric && rightNumeric
                ? leftNumber.CompareTo(rightNumber)
                : leftNumeric
                    ? -1
                    : rightNumeric
                        ? 1
                        : string.Compare(leftIdentifier, rightIdentifier, StringComparison.Ordinal);
            if (comparison != 0)
            {
                return comparison;
            }
        }

        // If all shared identifiers tie, the longer list wins: 1.0-rc.1 is newer than 1.0-rc.
        return left.PreRelease.Length.CompareTo(right.PreRelease.Length);
    }

    private readonly record struct ParsedVersion(int[] Core, string[] PreRelease);
}
