using reEngine.Core.Updates;

namespace reEngine.Core.Execution;

/// <summary>
/// Which execution tiers may be saved: the known tier ids in canonical casing, never the
/// quarantined CLI-only <c>interpreterOracle</c>.
/// </summary>
public static class ExecutionTierPolicy
{
    private static readonly string[] KnownTiers = ["staticAotOnly", "aotWithJitFallback", "aotWithThreadedIr", "jitBringup", "interpreterOracle"];

    private static ExecutionTierScope GetScope(string tier) =>
        string.Equals(tier, "interpreterOracle", StringComparison.OrdinalIgnoreCase) ? ExecutionTierScope.AllowCliOnly : ExecutionTierScope.PersistedSetting;

    /// <summary>Unknown or CLI-only tiers become <c>staticAotOnly</c>; <c>jitBringup</c> turns JIT on.</summary>
    public static void EnforcePersistenceInvariants(ReEngineSettings settings)
    {
        var tier = KnownTiers.FirstOrDefault(t => string.Equals(t, settings.ExecutionTierMode?.Trim(), StringComparison.OrdinalIgnoreCase));
        settings.ExecutionTierMode = tier is null || GetScope(tier) == ExecutionTierScope.AllowCliOnly ? "staticAotOnly" : tier;
        if (settings.ExecutionTierMode == "jitBringup")
            settings.IsJitEnabled = true;
    }
}
