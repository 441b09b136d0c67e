using Foundation.Core;
using Foundation.Installer;

namespace TaldaTec.Installer;

internal static partial class InstallerArgsAndContainment
{
    /// <summary>
    /// Second guard against path escape when a sandbox is active.
    /// </summary>
    internal static void AssertInsideSandboxRoot(InstallerRuntimeContext ctx, string? candidatePath)
    {
        if (!ctx.IsSandboxActive || string.IsNullOrWhiteSpace(candidatePath))
            return;

        SandboxEnvironmentSeam.AssertSandboxPathIfActive(candidatePath, ctx.Sandbox);
    }
}
