namespace reEngine.Core.Decomp;

/// <summary>reEngine decomp pipeline stages (D0-D5).</summary>
public enum DecompStage
{
    /// <summary>
    /// The stage names run in order from D0 to D5.
    /// </summary>
    D0,
    D1,
    D2,
    D3,
    D4,
    D5
}
