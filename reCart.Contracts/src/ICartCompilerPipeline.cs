/*
 * Two-stage contract: PackageCleanRoomRecomp takes ROM bytes, a manifest and an output zip path;
 * CompileAndLoadAsync loads a package as a game module, with optional progress and cancellation.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace reCart.Contracts;

public interface ICartCompilerPipeline
{
    string PackageCleanRoomRecomp(
        ReadOnlySpan<byte> romBytes,
        CartPackageManifest manifest,
        string outputRecompZipPath);

    Task<ICartRecompGameModule> CompileAndLoadAsync(
        string recompPackagePath,
        string romSha256Hex,
        string dataDirectory,
        Action<string>? progressCallback = null,
        CancellationToken ct = default);
}
