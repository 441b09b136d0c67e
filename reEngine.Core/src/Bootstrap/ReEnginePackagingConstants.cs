namespace reEngine.Core.Bootstrap;

/// <summary>Stable identifiers embedded in the native shell, installer scripts, and update bundles.</summary>
public static class ReEnginePackagingConstants
{
	/// <summary>Canonical app id used in update manifests and release archive names.</summary>
	public const string AppId = "reengine";

	/// <summary>Shell display name.</summary>
	public const string DisplayName = "reEngine";

	/// <summary>Pre-1.0 release line.</summary>
	public const string Version = "0.6.1";

	/// <summary>Studio packaging hint reported by <c>shell info</c>.</summary>
	public const string StudioName = "IxriDor";

	/// <summary>Suite packaging hint reported by <c>shell info</c>.</summary>
	public const string SuiteName = "reEngine";

	/// <summary>Default per-user install subfolder.</summary>
	public const string UmbrellaSubpath = @"IxriDor\reEngine\reEngine";

	/// <summary>Default post-install workspace profile for this suite (`Lightweight` or `Full`).</summary>
	public const string DefaultInstallProfile = "lightweight";

	/// <summary>Primary UI accent colour for the shell.</summary>
	public const string BrandAccentHex = "#38BDF8";

	/// <summary>Whether the shell may start automatically; off by default.</summary>
	public const bool AllowAutoStart = false;

	/// <summary>Default ROM preload folder.</summary>
	public const string DefaultPreloadRomDir = "data/rom";

	/// <summary>JSON file name for the managed virtual registry layer inside the workspace root.</summary>
	public const string VirtualRegistryFileName = "virtual_registry.json";
}
