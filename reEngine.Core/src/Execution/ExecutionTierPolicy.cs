using reEngine.Core.Updates;

namespace reEngine.Core.Execution;

/// <summary>
/// Which execution tiers may be saved: the known tier ids in canonical casing, never the
/// quarantined CLI-only <c>interpreterOracle</c>.
/// </summary>
public static class ExecutionTierPolicy
{
    private static readonly string[] PersistableTiers = ["staticAotOnly", "aotWithJitFallback", "aotWithThreadedIr", "jitBringup"];

    /// <summary>Unknown or CLI-only tiers become <c>staticAotOnly</c>; <c>jitBringup</c> turns JIT on.</summary>
    public static void EnforcePersistenceInvariants(ReEngineSettings settings)
    {
        settings.ExecutionTierMode = PersistableTiers.FirstOrDefault(t => string.Equals(t, settings.ExecutionTierMode?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? "staticAotOnly";
        if (settings.ExecutionTierMode == "jitBringup")
            settings.IsJitEnabled = true;
    }
}
