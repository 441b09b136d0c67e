namespace reEngine.Core.Resolution;

/// <summary>
/// Known equivalent engine ids so host switches and carts can recover
/// from distribution/id naming drift.
/// This layer is resolution glue only; it is not compatibility branding.
/// </summary>
public static class EngineAliasCatalog
{
    /// <summary>
    /// Each id should appear in only one group; if it appeared in several, every matching group's
    /// ids would be merged into the result.
    /// </summary>
    private static readonly string[][] EquivalenceGroups =
    [
        ["reSlate", "reStation"],
        ["reCart", "reCartOne", "reNes"],
        ["reCart64", "re64"],
        ["reBlast16", "reGenesis"]
    ];

    /// <summary>Returns the primary plus any transitional equivalent ids (order preserved).</summary>
    public static IReadOnlyList<string> GetEquivalentIds(string? engineId)
    {
        if (string.IsNullOrWhiteSpace(engineId))
        {
            return Array.Empty<string>();
        }

        string normalized = engineId.Trim();
        // The caller's spelling is always first, even when it differs in case from the catalog
        // entry, and ids outside any group still return a one-item list.
        var results = new List<string> { normalized };

        foreach (string[] group in EquivalenceGroups)
        {
            if (!group.Contains(normalized, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }

            foreach (string alias in group)
            {
                if (!results.Contains(alias, StringComparer.OrdinalIgnoreCase))
                {
                    results.Add(alias);
                }
            }
        }

        return results;
    }

    /// <summary>
    /// Returns the first alias (if any) for the requested engine id.
    /// </summary>
    public static bool TryGetAlias(string? engineId, out string alias)
    {
        IReadOnlyList<string> all = GetEquivalentIds(engineId);
        if (all.Count > 1)
        {
            // The "first alias" is the first group member other than the input, e.g. "reNes" gives
            // "reCart".
            alias = all[1];
            return true;
        }

        alias = string.Empty;
        return false;
    }

    /// <summary>Both ids belong to the same equivalence class.</summary>
    public static bool AreEquivalent(string? left, string? right)
    {
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
        {
            return false;
        }

        // Only left's groups are checked, so two identical ids outside any group still compare as
        // equal.
        IReadOnlyList<string> aliases = GetEquivalentIds(left);
        string rightNorm = right.Trim();
        foreach (string candidate in aliases)
        {
            if (string.Equals(candidate, rightNorm, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
