// Stand-in for a decomp platform provider, the plug-in DLL that a platform package ships beside its
// engine and that is not part of this product. It answers for platform "standin", creates the output
// folder it is given and reports a stage result. It decompiles nothing.
using reEngine.Core.Decomp;
using reEngine.Core.Manifests;

namespace DecompProviderStandIn;

public sealed class StandInDecompProvider : IDecompPlatformProvider
{
    public string PlatformId => "standin";

    public string DisplayName => "Stand-in decomp provider";

    public string MinimumEngineVersion => "0.0.0";

    public Task<DecompStageResult> RunDecompAsync(DecompRunOptions options, CancellationToken ct = default)
    {
        Directory.CreateDirectory(options.OutputDirectory);
        return Task.FromResult(new DecompStageResult(
            options.TargetStage, true, $"Stand-in ran stage {options.TargetStage}.", options.OutputDirectory, [], TimeSpan.Zero, null));
    }

    public DecompCleanRoomValidationResult ValidateCleanRoomOutput(string outputDirectory) =>
        new(true, [], "Stand-in checked nothing.");
}
