namespace reCart.Contracts;

/// <summary>
/// Cart execution tier posture used by host configuration.
/// Values are explicit so stored or serialized tier choices stay stable.
/// </summary>
public enum CartExecutionTierMode
{
    StaticAotOnly = 0,
    AotWithJitFallback = 1,
    AotWithThreadedIr = 2,
    JitBringup = 3,
    InterpreterOracle = 4
}
