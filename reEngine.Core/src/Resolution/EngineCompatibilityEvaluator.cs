using System.Globalization;

namespace reEngine.Core.Resolution;

/// <summary>
/// Parses and evaluates host incompatibility range clauses shipped by engines.
/// Thin wrapper on <see cref="SemVer"/> for host-side evaluation.
/// </summary>
public static class EngineCompatibilityEvaluator
{
    /// <summary>
    /// Two-character operators sit before their one-character prefixes because the StartsWith scan
    /// stops at the first hit; otherwise "&gt;=1.0" would read as "&gt;" with value "=1.0".
    /// </summary>
    private static readonly string[] Operators = [">=", "<=", "!=", "==", ">", "<", "="];

    /// <summary>
    /// True when <paramref name="candidate"/> matches any incompatibility rule clause in <paramref name="rules"/>.
    /// </summary>
    public static bool IsVersionIncompatible(SemVer candidate, IReadOnlyList<string> rules)
    {
        // A null or empty list excludes nothing.
        if (rules is null || rules.Count == 0)
        {
            return false;
        }

        for (int i = 0; i < rules.Count; i++)
        {
            if (EvaluateRule(candidate, rules[i]))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Evaluates one rule string against <paramref name="candidate"/>.
    /// All whitespace-separated clauses must match.
    /// </summary>
    public static bool EvaluateRule(SemVer candidate, string rule)
    {
        if (string.IsNullOrWhiteSpace(rule))
        {
            return false;
        }

        List<string> clauses = TokenizeClauses(rule);
        if (clauses.Count == 0)
        {
            return false;
        }

        // Every clause must hold, so ">=1.2 <2.0" matches 1.5.0 but not 2.0.0.
        for (int i = 0; i < clauses.Count; i++)
        {
            if (!EvaluateClause(candidate, clauses[i]))
            {
                return false;
            }
        }

        return true;
    }

    private static List<string> TokenizeClauses(string rule)
    {
        // Commas also separate clauses, so ">=1.0, <2.0" yields two clauses.
        string[] raw = rule.Split([' ', '\t', '\r', '\n', ','], StringSplitOptions.RemoveEmptyEntries);
        var merged = new List<string>(raw.Length);

        for (int i = 0; i < raw.Length; i++)
        {
            string token = raw[i].Trim();
            if (token.Length == 0)
            {
                continue;
            }

            // Re-join an orphan operator (e.g. ">=" then next chunk "1.1") that split clipped.
            bool isOrphanOperator = token is ">=" or "<=" or "!=" or "==" or "<" or "=" or ">";
            // ">= 1.1" splits into ">=" and "1.1", which are merged back into ">=1.1". A trailing
            // operator with nothing after it stays alone, and EvaluateClause then rejects it for
            // its empty value.
            if (isOrphanOperator && i + 1 < raw.Length)
            {
                merged.Add(token + raw[++i].Trim());
            }
            else
            {
                merged.Add(token);
            }
        }

        return merged;
    }

    private static bool EvaluateClause(SemVer candidate, string clause)
    {
        string op = string.Empty;
        string value = clause;
        foreach (string candidateOperator in Operators)
        {
            if (clause.StartsWith(candidateOperator, StringComparison.Ordinal))
            {
                op = candidateOperator;
                value = clause[candidateOperator.Length..].Trim();
                break;
            }
        }

        if (value.Length == 0)
        {
            return false;
        }

        // No operator means an equality pattern, as in a bare "1.2.x".
        if (op is "" or "=" or "==")
        {
            return TryMatchPattern(candidate, value, out bool equalsMatched) && equalsMatched;
        }

        if (op == "!=")
        {
            // An unparseable pattern makes "!=" false as well, not true.
            return TryMatchPattern(candidate, value, out bool isEqual) && !isEqual;
        }

        // Bounds accept full versions or major.minor only; wildcards make the clause unmatched.
        if (!TryParseBoundVersion(value, out SemVer bound))
        {
            return false;
        }

        // CompareTo ranks hf suffixes above release and other suffixes below it, so "<1.0.0"
        // matches 1.0.0-beta.1 but not 1.0.0-hf.1.
        int diff = candidate.CompareTo(bound);
        return op switch
        {
            ">=" => diff >= 0,
            "<=" => diff <= 0,
            ">" => diff > 0,
            "<" => diff < 0,
            _ => false
        };
    }

    private static bool TryMatchPattern(SemVer candidate, string pattern, out bool matched)
    {
        matched = false;

        // Full versions compare with the suffix included, so "=1.0.0" does not match 1.0.0-beta.1.
        if (SemVer.TryParse(pattern, out SemVer exact))
        {
            matched = candidate.CompareTo(exact) == 0;
            return true;
        }

        string trimmed = pattern.Trim();
        if (trimmed.StartsWith('v') || trimmed.StartsWith('V'))
        {
            trimmed = trimmed[1..];
        }

        // Wildcards: X/x/* at a component means "don't care for that axis".
        if (IsWildcard(trimmed))
        {
            // A bare wildcard matches any candidate.
            matched = true;
            return true;
        }

        // Partial patterns ignore patch and suffix: "1.2" matches 1.2.7-beta.1.
        string[] parts = trimmed.Split('.');
        if (parts.Length is < 2 or > 3
            || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out int pMajor))
        {
            return false;
        }

        if (parts.Length == 2)
        {
            if (IsWildcard(parts[1]))
            {
                matched = candidate.Major == pMajor;
                return true;
            }

            if (!int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out int pMinor))
            {
                return false;
            }

            matched = candidate.Major == pMajor && candidate.Minor == pMinor;
            return true;
        }

        // Three-part pattern.
        if (IsWildcard(parts[1]) && IsWildcard(parts[2]))
        {
            // "1.x.x" matches any version with major 1.
            matched = candidate.Major == pMajor;
            return true;
        }

        // A wildcard minor with a concrete patch, as in "1.x.5", fails here and leaves the clause
        // unmatched.
        if (!int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out int patternMinor))
        {
            return false;
        }

        if (IsWildcard(parts[2]))
        {
            matched = candidate.Major == pMajor && candidate.Minor == patternMinor;
            return true;
        }

        if (!int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out int patternPatch))
        {
            return false;
        }

        matched = candidate.Major == pMajor && candidate.Minor == patternMinor && candidate.Patch == patternPatch;
        return true;
    }

    private static bool TryParseBoundVersion(string raw, out SemVer bound)
    {
        if (SemVer.TryParse(raw, out bound))
        {
            return true;
        }

        string trimmed = raw.Trim();
        if (trimmed.StartsWith('v') || trimmed.StartsWith('V'))
        {
            trimmed = trimmed[1..];
        }

        string[] parts = trimmed.Split('.');
        if (parts.Length == 2
            && int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out int major)
            && int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out int minor))
        {
            // "1.2" becomes 1.2.0, so "<1.2" matches 1.1.9 but not 1.2.0.
            bound = new SemVer(major, minor, 0);
            return true;
        }

        bound = default;
        return false;
    }

    private static bool IsWildcard(string token)
    {
        // "x" matches in either case; "*" must be exact.
        return string.Equals(token, "x", StringComparison.OrdinalIgnoreCase)
               || token == "*";
    }
}
