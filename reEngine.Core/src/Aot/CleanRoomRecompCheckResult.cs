namespace reEngine.Core.Aot;

/// <summary>
/// Result of verifying a send-out `.recomp` package contains no forbidden generated artifacts.
/// </summary>
public sealed record CleanRoomRecompCheckResult(
	bool IsClean,
	IReadOnlyList<string> UnexpectedGeneratedAssemblies,
	string Summary);
