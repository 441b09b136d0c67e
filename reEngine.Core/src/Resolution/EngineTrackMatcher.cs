using System.Globalization;

namespace reEngine.Core.Resolution;

/// <summary>
/// Provides matching of installed engine candidate versions against a
/// declared <c>compatibleEngineTrack</c> pattern using "x", "X" or "*" as wildcard segments.
/// </summary>
public static class EngineTrackMatcher
{
    /// <summary>
    /// Determines whether the specified candidate version matches the
    /// declared <paramref name="compatibleEngineTrack"/> expression.
    /// </summary>
    /// <param name="compatibleEngineTrack">The engine track pattern from the content manifest.</param>
    /// <param name="candidate">The semantic version of the installed engine candidate.</param>
    /// <returns><c>true</c> when the candidate matches the declared track; otherwise <c>false</c>.</returns>
    public static bool IsTrackCompatible(string compatibleEngineTrack, SemVer candidate)
    {
        if (string.IsNullOrWhiteSpace(compatibleEngineTrack))
        {
            return false;
        }

        // Trimming happens before the prefix check, so " v2.1 " is accepted, but "v 2.1" keeps a
        // space and fails to parse.
        string track = compatibleEngineTrack.Trim();

        // accept a leading 'v' prefix
        if (track.StartsWith('v') || track.StartsWith('V'))
        {
            track = track[1..];
        }

        // Only two or three segments are understood; "2", "2.x.x.x" or an empty segment from
        // "2..1" all return false.
        string[] tokens = track.Split('.');

        // Two-segment forms: MAJOR.MINOR or MAJOR.x
        if (tokens.Length == 2)
        {
            // NumberStyles.None admits digits only, so a sign, inner spaces or a prerelease suffix
            // in a segment makes the whole track fail rather than match loosely.
            if (!int.TryParse(tokens[0], NumberStyles.None, CultureInfo.InvariantCulture, out int major))
            {
                return false;
            }

            if (IsWildcard(tokens[1]))
            {
                // Only Major and Minor are compared here; prerelease and build parts of the
                // candidate never affect the result.
                return candidate.Major == major;
            }

            if (!int.TryParse(tokens[1], NumberStyles.None, CultureInfo.InvariantCulture, out int minor))
            {
                return false;
            }

            return candidate.Major == major && candidate.Minor == minor;
        }

        // Three-segment forms: MAJOR.MINOR.PATCH, MAJOR.MINOR.x, MAJOR.x.x
        if (tokens.Length == 3)
        {
            if (!int.TryParse(tokens[0], NumberStyles.None, CultureInfo.InvariantCulture, out int major))
            {
                return false;
            }

            // A wildcard minor followed by a numeric patch, such as "2.x.3", is not accepted: it
            // falls through to the minor parse below and returns false.
            if (IsWildcard(tokens[1]) && IsWildcard(tokens[2]))
            {
                // MAJOR.x.x
                return candidate.Major == major;
            }

            if (!int.TryParse(tokens[1], NumberStyles.None, CultureInfo.InvariantCulture, out int minor))
            {
                return false;
            }

            if (IsWildcard(tokens[2]))
            {
                // MAJOR.MINOR.x
                return candidate.Major == major && candidate.Minor == minor;
            }

            // Exact MAJOR.MINOR.PATCH
            if (!int.TryParse(tokens[2], NumberStyles.None, CultureInfo.InvariantCulture, out int patch))
            {
                return false;
            }

            return candidate.Major == major && candidate.Minor == minor && candidate.Patch == patch;
        }

        return false;
    }

    private static bool IsWildcard(string token)
    {
        // "x" matches in either case, so "X" is also a wildcard.
        return string.Equals(token, "x", StringComparison.OrdinalIgnoreCase) || token == "*";
    }
}
