namespace reCart.Contracts;

/// <summary>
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
