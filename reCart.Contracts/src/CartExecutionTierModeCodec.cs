/*
 * Converts between loose tier-mode text and CartExecutionTierMode, and maps each mode to a
 * canonical id and a Studio label. Parse trims and lowercases its input, so canonical ids
 * round-trip: "aotWithJitFallback" becomes "aotwithjitfallback" and matches. Labels are not
 * reversible, since three modes share "AOT + Bring-Up".
 */
namespace reCart.Contracts;

public static class CartExecutionTierModeCodec
{
    /// <summary>
    /// Null, blank or unknown text falls to the discard arm and yields StaticAotOnly; for example "
    /// AOT " trims and lowercases to "aot" and also yields StaticAotOnly.
    /// </summary>
    public static CartExecutionTierMode Parse(string? raw) => raw?.Trim().ToLowerInvariant() switch
    {
        "staticaotonly" or "aot" or "static" => CartExecutionTierMode.StaticAotOnly,
        "aotwithjitfallback" => CartExecutionTierMode.AotWithJitFallback,
        "aotwiththreadedir" => CartExecutionTierMode.AotWithThreadedIr,
        "jitbringup" => CartExecutionTierMode.JitBringup,
        "oracle" or "interpreteroracle" => CartExecutionTierMode.InterpreterOracle,
        _ => CartExecutionTierMode.StaticAotOnly
    };

    /// <summary>
    /// Enum values without a named arm fall back to "staticAotOnly", matching Parse's default.
    /// </summary>
    public static string ToCanonicalId(CartExecutionTierMode mode) => mode switch
    {
        CartExecutionTierMode.StaticAotOnly => "staticAotOnly",
        CartExecutionTierMode.AotWithJitFallback => "aotWithJitFallback",
        CartExecutionTierMode.AotWithThreadedIr => "aotWithThreadedIr",
        CartExecutionTierMode.JitBringup => "jitBringup",
        CartExecutionTierMode.InterpreterOracle => "interpreterOracle",
        _ => "staticAotOnly"
    };

    /// <summary>
    /// User-facing tier label for Studio dropdowns and engine status text.
    /// </summary>
    public static string ToDisplayLabel(CartExecutionTierMode mode) => mode switch
    {
        CartExecutionTierMode.StaticAotOnly => "AOT Primary",
        CartExecutionTierMode.AotWithJitFallback => "AOT + Bring-Up",
        CartExecutionTierMode.AotWithThreadedIr => "AOT + Bring-Up",
        CartExecutionTierMode.JitBringup => "AOT + Bring-Up",
        CartExecutionTierMode.InterpreterOracle => "Oracle (Quarantined)",
        _ => "AOT Primary"
    };
}
