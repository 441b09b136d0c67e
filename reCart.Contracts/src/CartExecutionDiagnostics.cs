namespace reCart.Contracts;

/// <summary>
/// Live diagnostic counters surfaced to the Studio Diagnostics view + the
/// in-engine overlay. Declared once here so all consumers reference the same
/// canonical type.
/// </summary>
public sealed class CartExecutionDiagnostics
{
  /// <summary>
  /// Plain settable counters with no locking, so updates from more than one thread need outside
  /// synchronization.
  /// </summary>
  public long StaticDispatchCount { get; set; }
  public long InterpreterDispatchCount { get; set; }
  public long UnliftedTrapCount { get; set; }
  public long AudioDroppedSamples { get; set; }
  public long FramesRendered { get; set; }
}
