using System.Globalization;

namespace reEngine.Core.Resolution;

/// <summary>
/// Minimal semantic version value for host-side compatibility evaluation.
///
/// Supported grammar:
/// - major.minor.patch
/// - major.minor.patch-prerelease (e.g. -hf.1, -beta.2, -rc.3)
/// - leading v/V allowed (ignored for comparison)
/// - build metadata after '+' is ignored
///
/// Ordering rules (minimal but explicit):
/// 1) Compare major, then minor, then patch numerically.
/// 2) Release without suffix ranks above textual pre-release suffix (1.0.0 > 1.0.0-beta.1).
/// 3) hf suffix ranks above release and above any other suffix (1.0.0-hf.1 > 1.0.0 > 1.0.0-beta.1).
/// 4) hf suffix compares by numeric tail (hf.2 > hf.1).
/// 5) Other suffixes compare segment by segment: numeric segments numerically and below textual ones,
///    textual segments by case-insensitive ordinal comparison, then by segment count.
/// </summary>
/// <param name="Major">Major component.</param>
/// <param name="Minor">Minor component.</param>
/// <param name="Patch">Patch component.</param>
/// <param name="Prerelease">Optional pre-release suffix, without leading dash. Null means release.</param>
public readonly record struct SemVer(int Major, int Minor, int Patch, string? Prerelease = null) : IComparable<SemVer>
{
    /// <summary>
    /// Track-030 UI/IDE capability threshold.
    /// </summary>
    public static SemVer Track030Threshold { get; } = new(0, 3, 0);

    /// <summary>Parse supported host version forms.</summary>
    public static bool TryParse(string? raw, out SemVer version)
    {
        version = default;
        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        string value = raw.Trim();
        if (value.StartsWith('v') || value.StartsWith('V'))
        {
            value = value[1..];
        }

        int plusIndex = value.IndexOf('+');
        if (plusIndex >= 0)
        {
            // Build metadata goes first so a '-' inside it does not start a prerelease.
            value = value[..plusIndex];
        }

        string? prerelease = null;
        // The first '-' begins the prerelease, so later dashes stay part of the suffix.
        int dashIndex = value.IndexOf('-');
        if (dashIndex >= 0)
        {
            prerelease = value[(dashIndex + 1)..];
            value = value[..dashIndex];
            if (string.IsNullOrWhiteSpace(prerelease))
            {
                return false;
            }
        }

        string[] parts = value.Split('.');
        if (parts.Length != 3)
        {
            return false;
        }

        // NumberStyles.None rejects signs and spaces, e.g. " 1" or "-1".
        if (!int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out int major)
            || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out int minor)
            || !int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out int patch))
        {
            return false;
        }

        version = new SemVer(major, minor, patch, prerelease);
        return true;
    }

    /// <summary>
    /// Ordered comparison for release/prerelease rules documented above.
    /// </summary>
    public int CompareTo(SemVer other)
    {
        int result = Major.CompareTo(other.Major);
        if (result != 0) return result;
        result = Minor.CompareTo(other.Minor);
        if (result != 0) return result;
        result = Patch.CompareTo(other.Patch);
        if (result != 0) return result;

        (int leftMode, int leftValue) = ClassifySuffix(Prerelease);
        (int rightMode, int rightValue) = ClassifySuffix(other.Prerelease);

        // Modes rank hf (2) above release (1) above other suffixes (0), so 1.0.0-hf.1 > 1.0.0 >
        // 1.0.0-rc.1.
        result = leftMode.CompareTo(rightMode);
        if (result != 0) return result;

        if (leftMode == 2)
        {
            return leftValue.CompareTo(rightValue);
        }

        if (leftMode == 1)
        {
            // release == release here
            return 0;
        }

        // Compare free-form suffixes numerically segment-by-segment.
        string leftText = Prerelease ?? string.Empty;
        string rightText = other.Prerelease ?? string.Empty;
        string[] left = leftText.Split('.');
        string[] right = rightText.Split('.');

        int segments = Math.Min(left.Length, right.Length);
        for (int i = 0; i < segments; i++)
        {
            bool leftNumeric = int.TryParse(left[i], NumberStyles.None, CultureInfo.InvariantCulture, out int leftInt);
            bool rightNumeric = int.TryParse(right[i], NumberStyles.None, CultureInfo.InvariantCulture, out int rightInt);

            if (leftNumeric && rightNumeric)
            {
                int numeric = leftInt.CompareTo(rightInt);
                if (numeric != 0) return numeric;
                continue;
            }

            if (leftNumeric != rightNumeric)
            {
                // A numeric segment ranks below a text one: "beta.1" < "beta.a".
                return leftNumeric ? -1 : 1;
            }

            int ordinal = string.Compare(left[i], right[i], StringComparison.OrdinalIgnoreCase);
            if (ordinal != 0) return ordinal;
        }

        // When the shared segments are equal, more segments rank higher: "beta" < "beta.1".
        return left.Length.CompareTo(right.Length);
    }

    // Classify prerelease suffix families for ordering:
    // mode 0 = unknown textual suffix (e.g. beta)
    // mode 1 = release/no suffix
    // mode 2 = hf.N suffix (1.0.0-hf.2 > 1.0.0-hf.1 > release)
    private static (int Mode, int Value) ClassifySuffix(string? prerelease)
    {
        if (string.IsNullOrEmpty(prerelease))
        {
            // Release wins over textual pre-release suffixes.
            return (1, 0);
        }

        // Keep simple: recognize host-observed hf.<number> forms.
        if (prerelease.StartsWith("hf.", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(prerelease.AsSpan(3), NumberStyles.None, CultureInfo.InvariantCulture, out int hfValue)
            && hfValue > 0)
        {
            return (2, hfValue);
        }

        return (0, 0);
    }

    /// <summary>Human-readable normalized value.</summary>
    public override string ToString()
    {
        if (!string.IsNullOrEmpty(Prerelease))
        {
            return $"{Major}.{Minor}.{Patch}-{Prerelease}";
        }

        return $"{Major}.{Minor}.{Patch}";
    }
}
