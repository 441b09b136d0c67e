namespace reEngine.Core.Execution;

/// <summary>How the operator expressed execution intent.</summary>
public enum ExecutionTierScope
{
    /// <summary>
    /// Records where the tier choice came from, either a saved setting or the command line only.
    /// </summary>
    PersistedSetting,
    AllowCliOnly
}
