namespace reEngine.Core.Decomp;

/// <summary>Minimal vs full install surface.</summary>
public enum ReEngineInstallProfile
{
    /// <summary>
    /// The explicit values keep any persisted numbers stable if members are reordered.
    /// </summary>
    Lightweight = 0,
    Full = 1
}
