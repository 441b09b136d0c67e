/*
 * Restore reports success as a bool and explains the outcome through a diagnostic string.
 */
using System;

namespace reCart.Contracts;

// Whole-machine snapshot/restore.
public interface ICartQuickSaveProvider
{
    byte[] CaptureQuickSave();
    bool TryRestoreQuickSave(ReadOnlySpan<byte> snapshotBytes, out string diagnostic);
}
