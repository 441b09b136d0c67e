/*
 * Turns raw launcher arguments into a LauncherCliOptions record and guards the paths that result.
 * ParseAndNormalize runs three passes in a fixed order. SanitizeArgs drops auto-start switches.
 * NormalizeRelativePathArgs checks value options and rebases path values against the caller's
 * working directory. A final loop then fills a ParseState, which builds the options and the list
 * of tokens forwarded to the player. Both loops share the option sets declared at the top, so each
 * loop must classify a given token the same way. ValidateContainment checks the resolved paths
 * against the sandbox and, in isolated test mode, against a boundary from ResolveIsolatedBoundary,
 * while SeedDefaultSettingsIfMissing writes missing first-run settings files from an embedded
 * example.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Foundation.Core;
using reEngine.Core.Updates;

namespace TaldaTec.Launcher;

/// <summary>
/// Launcher command-line parsing, relative path normalization, path containment guards
/// and first-run settings seeding.
/// </summary>
internal static class LauncherCliAndContainment
{
    /// <summary>
    /// Manifest resource name of the embedded example settings read by LoadEmbeddedSettingsExample;
    /// if no resource has this name, seeding falls back to empty objects and default settings
    /// instances.
    /// </summary>
    private const string SettingsExampleResource = "TaldaTec.Launcher.SettingsExample.json";

    /// <summary>
    /// The false argument suppresses the byte order mark, so the controls file written below begins
    /// directly with its JSON text.
    /// </summary>
    private static readonly System.Text.UTF8Encoding Utf8NoBom = new(false);
    /// <summary>
    /// Lenient reader for the embedded seed: property names match regardless of case, comments are
    /// skipped and trailing commas are accepted, so a hand-edited example file still deserializes.
    /// </summary>
    private static readonly JsonSerializerOptions JsonReadOpts = new() { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
    /// <summary>
    /// Indented output for the controls file, which is written as raw JSON rather than through the
    /// settings store.
    /// </summary>
    private static readonly JsonSerializerOptions JsonWriteOpts = new() { WriteIndented = true };

    /// <summary>
    /// Options that take a value. NormalizeRelativePathArgs rejects any of these that has no
    /// following value or an empty one, which is what lets ParseAndNormalize read the next token
    /// without a bounds check. "--preload-media" is listed but is handled earlier in both loops,
    /// where its value is optional.
    /// </summary>
    private static readonly HashSet<string> ValueOptions = new(StringComparer.OrdinalIgnoreCase)
    {
        "--open", "--module", "--rom", "--preload-media", "--media-path", "--verify-module", "--reengine-dir", "--suite-dir", "--data-dir",
        "--config", "--log-dir", "--save-dir", "--feed", "--port", "--ui", "--backend", "--aspect-mode", "--scale", "--region",
        "--execution-tier", "--audio-driver", "--frames", "--lockstep-steps", "--overscan", "--profile", "--suite-tab",
        "--automation-port", "--automation-token", "--fixture", "--dump-screenshot", "--dump-audio", "--shutdown-timeout-ms"
    };

    /// <summary>
    /// Subset of value options whose value is a file system path and may be rebased onto the
    /// caller's working directory; the rest, such as "--port" or "--scale", pass through unchanged.
    /// ShouldRebasePath exempts some values of these keys as well.
    /// </summary>
    private static readonly HashSet<string> PathOptions = new(StringComparer.OrdinalIgnoreCase)
    {
        "--open", "--module", "--rom", "--preload-media", "--media-path", "--verify-module",
        "--reengine-dir", "--suite-dir", "--data-dir", "--config", "--log-dir", "--save-dir",
        "--feed", "--fixture", "--dump-screenshot", "--dump-audio"
    };

    // Options consumed by the launcher itself and not forwarded to the player argv.
    private static readonly HashSet<string> LauncherStrippedOptions = new(StringComparer.OrdinalIgnoreCase)
    {
        "--reengine-dir", "--suite-dir", "--data-dir", "--config", "--log-dir", "--save-dir", "--open", "--module"
    };

    /// <summary>
    /// Any of these, bare or in "key=value" form, sets Wait in the parsed options. Because
    /// "--automation-port" is listed, giving a port also makes the launch wait.
    /// </summary>
    private static readonly HashSet<string> SyncWaitFlags = new(StringComparer.OrdinalIgnoreCase)
    {
        "--wait", "--lockstep-oracle", "--lockstep-steps", "--verify", "--verify-module",
        "--frames", "--dry-run", "--dump-screenshot", "--dump-audio", "--headless", "--tray-only", "--doctor",
        "--automation-port"
    };

    /// <summary>True when the arguments contain <c>--automation-port</c>, either separate or with an inline value.</summary>
    internal static bool HasAutomationPortFlag(IReadOnlyList<string> args) =>
        args != null && args.Any(a =>
            string.Equals(a, "--automation-port", StringComparison.OrdinalIgnoreCase) ||
            a.StartsWith("--automation-port=", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Overload for callers that do not need to know whether an auto-start switch was removed.
    /// </summary>
    internal static string[] SanitizeArgs(string[] args) => SanitizeArgs(args, out _);

    /// <summary>
    /// Drops each argument whose trimmed text begins with "--autostart" or "--auto-start" by
    /// prefix, so "--autostart=1" goes too, and reports through strippedAutoStart whether any was
    /// dropped. Kept arguments are copied untrimmed, and null entries become empty strings so later
    /// passes never see null.
    /// </summary>
    internal static string[] SanitizeArgs(string[] args, out bool strippedAutoStart)
    {
        strippedAutoStart = false;
        if (args == null || args.Length == 0) return Array.Empty<string>();
        var output = new List<string>(args.Length);
        foreach (var item in args)
        {
            var t = (item ?? string.Empty).Trim();
            if (t.StartsWith("--autostart", StringComparison.OrdinalIgnoreCase) ||
                t.StartsWith("--auto-start", StringComparison.OrdinalIgnoreCase))
                strippedAutoStart = true;
            else
                output.Add(item ?? string.Empty);
        }
        return output.ToArray();
    }

    /// <summary>
    /// Rewrites relative paths to absolute ones against callerWorkingDir, or the process's current
    /// directory when that is blank, and validates value options along the way. Output keeps the
    /// input order; a token is copied as given unless it is a rebased path, a quote-stripped value,
    /// or an expanded "--lockstep-oracle" count.
    /// </summary>
    internal static string[] NormalizeRelativePathArgs(IReadOnlyList<string>? args, string? callerWorkingDir = null)
    {
        if (args is null || args.Count == 0) return Array.Empty<string>();
        // Resolving callerWorkingDir with GetFullPath means a relative working directory is itself
        // taken against the current directory.
        string baseDir = string.IsNullOrWhiteSpace(callerWorkingDir) ? Environment.CurrentDirectory : Path.GetFullPath(callerWorkingDir);

        var normalized = new List<string>(args.Count);
        for (int i = 0; i < args.Count; i++)
        {
            var raw = args[i] ?? string.Empty;
            var token = raw.Trim();
            // Blank tokens are kept untrimmed so the output lines up with the input;
            // ParseAndNormalize skips them later.
            if (token.Length == 0)
            {
                normalized.Add(raw);
                continue;
            }

            // Inline "--key=value" form. The original token is kept unless its value is rebased,
            // in which case the key is rejoined with the absolute path, e.g. "--log-dir=logs"
            // under C:\work becomes "--log-dir=C:\work\logs".
            if (TrySplitInlineOption(token, out var key, out var val))
            {
                if (ValueOptions.Contains(key) && string.IsNullOrWhiteSpace(val))
                    throw new ArgumentException($"Option '{key}' requires a non-empty value.");

                normalized.Add(PathOptions.Contains(key) && ShouldRebasePath(key, val, baseDir)
                    ? $"{key}={Path.GetFullPath(val, baseDir)}"
                    : raw);
                continue;
            }

            // Unlike other value options, the path after "--preload-media" is optional and is
            // consumed only when IsPreloadPathToken accepts it. So "--preload-media game.recomp"
            // leaves game.recomp as a positional argument, which is rebased below and later
            // becomes the open path.
            if (string.Equals(token, "--preload-media", StringComparison.OrdinalIgnoreCase))
            {
                normalized.Add(token);
                if (IsPreloadPathToken(args, i))
                    normalized.Add(Path.GetFullPath(args[++i].Trim().Trim('"'), baseDir));
                continue;
            }

            // A positive integer right after "--lockstep-oracle" becomes an explicit step option,
            // e.g. "--lockstep-oracle 500" turns into "--lockstep-oracle --lockstep-steps 500". A
            // zero, negative or non-numeric next token is left in place for the next iteration.
            if (string.Equals(token, "--lockstep-oracle", StringComparison.OrdinalIgnoreCase))
            {
                normalized.Add(token);
                if (i + 1 < args.Count && int.TryParse(args[i + 1].Trim(), System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out var parsedSteps) && parsedSteps > 0)
                {
                    normalized.Add("--lockstep-steps");
                    normalized.Add(parsedSteps.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    i++;
                }
                continue;
            }

            // A separate value is required and must not look like another option, so "--data-dir
            // --verbose" throws rather than taking "--verbose" as the directory. The value is
            // emitted trimmed and without surrounding quotes even when it is not rebased.
            if (ValueOptions.Contains(token))
            {
                if (i + 1 >= args.Count || args[i + 1].TrimStart().StartsWith("--", StringComparison.Ordinal))
                    throw new ArgumentException($"Option '{token}' requires a value.");

                var value = (args[++i] ?? string.Empty).Trim().Trim('"');
                if (string.IsNullOrWhiteSpace(value))
                    throw new ArgumentException($"Option '{token}' requires a non-empty value.");

                normalized.Add(token);
                normalized.Add(PathOptions.Contains(token) && ShouldRebasePath(token, value, baseDir)
                    ? Path.GetFullPath(value, baseDir)
                    : value);
                continue;
            }

            // Any other token that does not start with '-' is treated as a positional path and
            // rebased, except the help spellings "/?" and "help", which would otherwise be turned
            // into file paths.
            if (!token.StartsWith("-", StringComparison.Ordinal) &&
                !string.Equals(token, "/?", StringComparison.Ordinal) &&
                !string.Equals(token, "help", StringComparison.OrdinalIgnoreCase))
            {
                normalized.Add(Path.GetFullPath(token.Trim('"'), baseDir));
                continue;
            }

            // Remaining tokens are switches without values and are copied unchanged.
            normalized.Add(raw);
        }
        return normalized.ToArray();
    }

    /// <summary>
    /// Runs on the normalized tokens, so each stored path is already absolute and each value option
    /// other than "--preload-media" is known to have a value. Launcher-only options set fields
    /// without being forwarded; all other tokens except help, version and positional paths are kept
    /// in order in Forwarded.
    /// </summary>
    internal static LauncherCliOptions ParseAndNormalize(string[] rawArgs, string? callerWorkingDir = null)
    {
        var raw = rawArgs ?? Array.Empty<string>();
        // Sanitizing before normalization keeps auto-start switches out of both the rebased array
        // and the forwarded list, while the untouched raw array still goes to Build.
        var normalized = NormalizeRelativePathArgs(SanitizeArgs(raw, out bool strippedAutoStart), callerWorkingDir);

        var state = new ParseState();
        for (int i = 0; i < normalized.Length; i++)
        {
            var token = normalized[i].Trim();
            if (token.Length == 0) continue;

            // Inline options set fields and Wait exactly as their two-token form does, but are
            // forwarded as the single original token.
            if (TrySplitInlineOption(token, out var key, out var val))
            {
                if (SyncWaitFlags.Contains(key)) state.Wait = true;
                state.ApplyOption(key, val);
                if (!LauncherStrippedOptions.Contains(key)) state.Forwarded.Add(token);
                continue;
            }

            if (token.Equals("--help", StringComparison.OrdinalIgnoreCase) ||
                token.Equals("-h", StringComparison.OrdinalIgnoreCase) ||
                token.Equals("/?", StringComparison.OrdinalIgnoreCase) ||
                token.Equals("help", StringComparison.OrdinalIgnoreCase))
            {
                state.Help = true;
                continue;
            }

            if (token.Equals("--version", StringComparison.OrdinalIgnoreCase) ||
                token.Equals("-v", StringComparison.OrdinalIgnoreCase))
            {
                state.Version = true;
                continue;
            }

            // These flags only set fields and then fall through; since they are not value options
            // and start with '-', the last line of the loop forwards them.
            if (token.Equals("--dry-run", StringComparison.OrdinalIgnoreCase)) state.DryRun = true;
            if (token.Equals("--verify", StringComparison.OrdinalIgnoreCase))  state.Verify = true;
            if (SyncWaitFlags.Contains(token)) state.Wait = true;

            // Mirrors the optional-value handling in NormalizeRelativePathArgs so both loops
            // consume the same token. The first media path wins over any later "--rom" or
            // "--preload-media".
            if (token.Equals("--preload-media", StringComparison.OrdinalIgnoreCase))
            {
                state.Forwarded.Add(token);
                if (IsPreloadPathToken(normalized, i))
                {
                    i++;
                    state.RomPath ??= normalized[i];
                    state.Forwarded.Add(normalized[i]);
                }
                continue;
            }

            // Normalization already guaranteed a following value, so the index can advance without
            // a check.
            if (ValueOptions.Contains(token))
            {
                val = normalized[++i];
                state.ApplyOption(token, val);
                if (!LauncherStrippedOptions.Contains(token))
                {
                    state.Forwarded.Add(token);
                    state.Forwarded.Add(val);
                }
                continue;
            }

            // Positional path: the first one becomes OpenPath unless "--open" or "--module" came
            // earlier, and later positional paths are dropped; none are forwarded.
            if (!token.StartsWith("-", StringComparison.Ordinal))
            {
                if (!state.HasExplicitOpenOrModule) { state.OpenPath = token; state.HasExplicitOpenOrModule = true; }
                continue;
            }

            // Unrecognized switches such as "--fullscreen" are passed through to the player.
            state.Forwarded.Add(token);
        }

        return state.Build(raw, normalized, strippedAutoStart);
    }

    /// <summary>
    /// True when <c>APP_ISOLATED_TEST</c> requests a strict data-dir boundary.
    /// </summary>
    internal static bool IsIsolatedTestEnabled()
    {
        // Accepts "1", "true" or "yes" after trimming, the words in any case; an unset variable
        // gives false.
        var v = Environment.GetEnvironmentVariable("APP_ISOLATED_TEST");
        return string.Equals(v?.Trim(), "1", StringComparison.Ordinal)
            || string.Equals(v?.Trim(), "true", StringComparison.OrdinalIgnoreCase)
            || string.Equals(v?.Trim(), "yes", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Checks the configured paths first against an active sandbox and then, only in isolated test
    /// mode, against a boundary derived from the resolved data directory. Null option values become
    /// empty strings and are skipped, so only paths actually given are checked.
    /// </summary>
    internal static void ValidateContainment(LauncherCliOptions options, AppEnvironment env, string resolvedSaveDir)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(env);

        string[] candidates =
        [
            env.DataDirectory,
            env.ConfigFilePath,
            env.LogDirectory,
            resolvedSaveDir,
            options.OpenPath ?? string.Empty,
            options.RomPath ?? string.Empty,
            options.ReEngineDir ?? string.Empty,
            options.SuiteDir ?? string.Empty,
            options.DumpScreenshotPath ?? string.Empty,
            options.DumpAudioPath ?? string.Empty,
            options.FixturePath ?? string.Empty
        ];

        // Each non-blank candidate goes through the sandbox seam; this step runs whether or not
        // isolated test mode is on.
        if (env.Sandbox.IsSandboxActive)
        {
            foreach (var path in candidates)
            {
                if (!string.IsNullOrWhiteSpace(path))
                    SandboxEnvironmentSeam.AssertSandboxPathIfActive(path, env.Sandbox);
            }
        }

        if (!IsIsolatedTestEnabled())
            return;

        // Isolated mode needs an explicit root, either "--data-dir" or one of three environment
        // variables; without one, a containment violation is raised through the seam.
        var explicitIsolatedRoot = !string.IsNullOrWhiteSpace(options.DataDir)
            || new[] { "SELVONIA_OUTERFORTRESS_CART_01_DATA_DIR", "DATA_DIR", "APP_HOME" }
                .Any(v => !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(v)));
        if (!explicitIsolatedRoot)
            SandboxEnvironmentSeam.ThrowContainmentViolation(
                $"Fail-Closed Containment Violation: APP_ISOLATED_TEST=1 requires explicit --data-dir.", null);

        // The boundary comes from env.DataDirectory, the resolved directory, not the raw option.
        // An InvalidOperationException from the containment check is passed to the seam with its
        // message and as the inner exception; other exception types are not caught here.
        var boundary = ResolveIsolatedBoundary(env.DataDirectory);
        foreach (var rawPath in candidates)
        {
            if (string.IsNullOrWhiteSpace(rawPath))
                continue;
            try
            {
                AppEnvironment.AssertPathContained(Path.GetFullPath(rawPath), boundary);
            }
            catch (InvalidOperationException ex)
            {
                SandboxEnvironmentSeam.ThrowContainmentViolation(ex.Message, ex);
            }
        }
    }

    /// <summary>
    /// Strict isolated-test root. ReEngine scoped data uses
    /// <c>&lt;shell&gt;\games\&lt;titleId&gt;\data</c> — when the explicit data-dir is such a <c>data</c> leaf,
    /// the containment boundary is the shell root; for any other <c>data</c> leaf it is the leaf's parent.
    /// </summary>
    internal static string ResolveIsolatedBoundary(string dataDir)
    {
        // Trailing separators are trimmed so GetDirectoryName and GetFileName see the last real
        // segment. Worked cases: C:\s\games\t1\data gives C:\s; C:\games\t1\data gives C:\games\t1
        // because the shell root C:\ is a drive root; C:\x\data gives C:\x; C:\data gives C:\data,
        // as its parent is a drive root; a leaf not named data is returned as is.
        var full = Path.GetFullPath(dataDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var dataParent = Path.GetDirectoryName(full);
        if (!string.IsNullOrWhiteSpace(dataParent) &&
            string.Equals(Path.GetFileName(full), "data", StringComparison.OrdinalIgnoreCase))
        {
            var gamesParent = Path.GetDirectoryName(dataParent);
            if (!string.IsNullOrWhiteSpace(gamesParent) &&
                string.Equals(Path.GetFileName(gamesParent), "games", StringComparison.OrdinalIgnoreCase))
            {
                var shellRoot = Path.GetDirectoryName(gamesParent);
                if (!string.IsNullOrWhiteSpace(shellRoot) && !IsDriveRoot(shellRoot))
                    return shellRoot;
            }
            if (!IsDriveRoot(dataParent))
                return dataParent;
        }

        return full;
    }

    /// <summary>
    /// Ensure default <c>settings.json</c> and its video, audio and controls sidecars exist on first run.
    /// Values come from the embedded <c>SettingsExample.json</c>; existing files are not overwritten.
    /// </summary>
    internal static void SeedDefaultSettingsIfMissing(string dataDirectory, string? configFilePath = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDirectory);

        // Without a config path the core file goes to data\config\settings.json; the three
        // sidecars always sit in the core file's directory, so a custom config path moves them
        // too.
        var data = Path.GetFullPath(dataDirectory);
        var configPath = string.IsNullOrWhiteSpace(configFilePath)
            ? Path.Combine(data, "config", "settings.json")
            : Path.GetFullPath(configFilePath);
        var configDir = Path.GetDirectoryName(configPath) ?? Path.Combine(data, "config");
        var videoPath = Path.Combine(configDir, "settings.video.json");
        var audioPath = Path.Combine(configDir, "settings.audio.json");
        var controlsPath = Path.Combine(configDir, "settings.controls.json");

        var needCore = !File.Exists(configPath);
        var needVideo = !File.Exists(videoPath);
        var needAudio = !File.Exists(audioPath);
        var needControls = !File.Exists(controlsPath);
        // Returns before reading the embedded resource when all four files exist; otherwise only
        // the missing ones are written.
        if (!needCore && !needVideo && !needAudio && !needControls)
            return;

        var seedRoot = LoadEmbeddedSettingsExample();
        var store = new SettingsDomainStore(data, configPath);
        // The config directory is created before anything is written into it, including the
        // controls file, which bypasses the store.
        Directory.CreateDirectory(configDir);

        if (needCore)
        {
            // The seed is cloned before the domain sections are removed, because seedRoot is still
            // read for video, audio and controls below. Removing them leaves only core keys for
            // the core settings type.
            var coreNode = seedRoot.DeepClone() as JsonObject ?? new JsonObject();
            coreNode.Remove("$schema");
            coreNode.Remove("video");
            coreNode.Remove("audio");
            coreNode.Remove("controls");
            store.SaveCore(JsonSerializer.Deserialize<ReEngineSettings>(coreNode, JsonReadOpts) ?? new ReEngineSettings());
        }
        // A missing or non-object section, or a null deserialization result, falls back to a
        // default instance.
        if (needVideo)
            store.SaveVideo(seedRoot["video"] is JsonObject v
                ? JsonSerializer.Deserialize<ReEngineVideoSettings>(v, JsonReadOpts) ?? new ReEngineVideoSettings()
                : new ReEngineVideoSettings());
        if (needAudio)
            store.SaveAudio(seedRoot["audio"] is JsonObject a
                ? JsonSerializer.Deserialize<ReEngineAudioSettings>(a, JsonReadOpts) ?? new ReEngineAudioSettings()
                : new ReEngineAudioSettings());
        // Controls are not deserialized into a type: the seed section is written as JSON, or a
        // minimal default object when the seed has none.
        if (needControls)
            WriteControlsFileAtomically(
                controlsPath,
                (seedRoot["controls"]?.DeepClone()) as JsonObject);
    }

    /// <summary>
    /// Writes to a unique temp file beside the target, then moves it into place without overwrite.
    /// If a controls file appeared meanwhile, the move throws and the existing file is kept; the
    /// finally block then removes the temp file, and after a successful move there is nothing left
    /// to delete.
    /// </summary>
    private static void WriteControlsFileAtomically(string controlsPath, JsonObject? controlsObj)
    {
        // Minimal controls document used when the seed has no controls object.
        controlsObj ??= new JsonObject
        {
            ["schemaVersion"] = 2,
            ["domain"] = "controls",
            ["profileMode"] = "modernPc",
            ["useGlobalFormatRules"] = true,
        };

        // The "N" format gives 32 hex digits without hyphens, so each call writes to its own temp
        // name in the target's directory.
        var controlsTemp = $"{controlsPath}.{Guid.NewGuid():N}.tmp";
        try
        {
            File.WriteAllText(controlsTemp, controlsObj.ToJsonString(JsonWriteOpts), Utf8NoBom);
            File.Move(controlsTemp, controlsPath, overwrite: false);
        }
        finally
        {
            if (File.Exists(controlsTemp))
            {
                try { File.Delete(controlsTemp); } catch { /* best-effort cleanup */ }
            }
        }
    }

    /// <summary>
    /// Returns an empty object when the resource is missing or its root is not an object, which
    /// makes every seeded file a default; malformed JSON makes JsonNode.Parse throw.
    /// </summary>
    private static JsonObject LoadEmbeddedSettingsExample()
    {
        using var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(SettingsExampleResource);
        if (stream == null)
            return new JsonObject();

        using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);
        return JsonNode.Parse(reader.ReadToEnd()) as JsonObject ?? new JsonObject();
    }

    /// <summary>
    /// Splits "--key=value" at the first '='. It needs the "--" prefix and at least one key
    /// character, so "--=x" and single-dash tokens are not split; the value is trimmed and loses
    /// surrounding double quotes, e.g. "--config= "a b.json"" yields key "--config" and value a
    /// b.json.
    /// </summary>
    private static bool TrySplitInlineOption(string token, out string key, out string val)
    {
        key = token; val = string.Empty;
        if (!token.StartsWith("--", StringComparison.Ordinal)) return false;
        var idx = token.IndexOf('=');
        if (idx <= 2) return false;
        key = token[..idx]; val = token[(idx + 1)..].Trim().Trim('"');
        return true;
    }

    /// <summary>
    /// True when the next token can be taken as the media path: it exists, does not start with '-'
    /// after leading whitespace, and does not end in .recomp or .json, so a package or JSON file
    /// after the flag is not consumed as media.
    /// </summary>
    private static bool IsPreloadPathToken(IReadOnlyList<string> args, int idx) =>
        idx + 1 < args.Count
        && !args[idx + 1].TrimStart().StartsWith("-", StringComparison.Ordinal)
        && !args[idx + 1].EndsWith(".recomp", StringComparison.OrdinalIgnoreCase)
        && !args[idx + 1].EndsWith(".json", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Decides whether a path option's value is rebased. Absolute http and https feed URLs stay as
    /// given. "--verify-module" values are rebased only when they look like paths: rooted,
    /// containing a separator, starting with '.', or naming an existing file or directory under
    /// baseDir; e.g. "core" stays "core" but "./core" becomes absolute. Every other key is rebased.
    /// </summary>
    private static bool ShouldRebasePath(string key, string val, string baseDir)
    {
        if (string.IsNullOrWhiteSpace(val)) return false;
        if (key.Equals("--feed", StringComparison.OrdinalIgnoreCase) && Uri.TryCreate(val, UriKind.Absolute, out var uri))
        {
            if (uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) ||
                uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) return false;
        }
        return !key.Equals("--verify-module", StringComparison.OrdinalIgnoreCase)
               || Path.IsPathRooted(val) || val.Contains('/') || val.Contains('\\') || val.StartsWith('.')
               || File.Exists(Path.Combine(baseDir, val)) || Directory.Exists(Path.Combine(baseDir, val));
    }

    /// <summary>
    /// Compares a path with its own root after trimming separators, ignoring case, so on Windows
    /// C:\ counts as a drive root while C:\x does not.
    /// </summary>
    private static bool IsDriveRoot(string path) =>
        string.Equals(
            Path.GetPathRoot(path)?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
            path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Mutable accumulator for ParseAndNormalize, filled in token order, so later options overwrite
    /// earlier ones except where ApplyOption keeps the first value.
    /// </summary>
    private sealed class ParseState
    {
        public string? ReEngineDir;
        public string? SuiteDir;
        public string? DataDir;
        public string? ConfigPath;
        public string? LogDir;
        public string? SaveDir;
        public string? OpenPath;
        public string? RomPath;
        public string? DumpScreenshot;
        public string? DumpAudio;
        public string? FixturePath;
        public bool HasExplicitOpenOrModule;
        public bool UsedLegacyModule;
        public bool Help;
        public bool Version;
        public bool DryRun;
        public bool Verify;
        public bool Wait;
        public int? AutomationPort;
        /// <summary>
        /// Tokens passed through to the player in command-line order; a two-token value option adds
        /// its key and value as separate entries.
        /// </summary>
        public readonly List<string> Forwarded = new();

        /// <summary>
        /// Keys are matched in lowercase, so option case does not matter; keys without a case here,
        /// such as "--port" or "--scale", change no field and reach the player only through
        /// Forwarded.
        /// </summary>
        public void ApplyOption(string key, string val)
        {
            switch (key.ToLowerInvariant())
            {
                case "--reengine-dir": ReEngineDir = val; break;
                case "--suite-dir":    SuiteDir = val; break;
                case "--data-dir":     DataDir = val; break;
                case "--config":       ConfigPath = val; break;
                case "--log-dir":      LogDir = val; break;
                case "--save-dir":     SaveDir = val; break;
                // "--open" always wins: "--module a --open b" and "--open b --module a" both give
                // OpenPath b with UsedLegacyModule false.
                case "--open":
                    OpenPath = val;
                    HasExplicitOpenOrModule = true;
                    UsedLegacyModule = false;
                    break;
                // "--module" sets the path only when nothing explicit came first, including an
                // earlier positional path; it still marks the open path explicit, so a later
                // positional path is ignored.
                case "--module":
                    if (!HasExplicitOpenOrModule)
                    {
                        OpenPath = val;
                        UsedLegacyModule = true;
                    }
                    HasExplicitOpenOrModule = true;
                    break;
                // The first media path from either option is kept.
                case "--rom":
                case "--preload-media":
                    RomPath ??= val; break;
                case "--dump-screenshot": DumpScreenshot = val; break;
                case "--dump-audio": DumpAudio = val; break;
                case "--fixture":
                    FixturePath = val;
                    break;
                // Accepts invariant-culture integers from 0 to 65535; "70000" or "abc" throws
                // ArgumentException.
                case "--automation-port":
                    if (!int.TryParse(val, System.Globalization.NumberStyles.Integer,
                            System.Globalization.CultureInfo.InvariantCulture, out var port) || port < 0 || port > 65535)
                        throw new ArgumentException($"Invalid --automation-port value '{val}'.");
                    AutomationPort = port;
                    break;
            }
        }

        /// <summary>
        /// raw is the argument array before sanitizing, rebased the normalized one, and
        /// strippedAutoStart comes from SanitizeArgs.
        /// </summary>
        public LauncherCliOptions Build(string[] raw, string[] rebased, bool strippedAutoStart) => new(
            raw, rebased, Forwarded.ToArray(), ReEngineDir, SuiteDir, DataDir, ConfigPath, LogDir, SaveDir,
            OpenPath, HasExplicitOpenOrModule, UsedLegacyModule, RomPath, DumpScreenshot, DumpAudio, FixturePath,
            AutomationPort, Help, Version, DryRun, Verify, Wait, strippedAutoStart);
    }
}

/// <summary>
/// Fixed identity values and user-facing text; Usage is assembled from constants at compile time
/// with CRLF line endings.
/// </summary>
internal static class LauncherHelpText
{
    internal const string ProductVersion = "0.1.0";
    internal const string DisplayTitle = "SelvoNia OuterFortress (Cart) 01";
    internal const string ModuleId = "selvonia-outerfortress-cart-01";
    internal const string DefaultRecompFileName = "SelvoNia-OuterFortress-Cart-01.recomp";
    internal const string DefaultEngineTrack = "0.1.x";
    internal const string DefaultMinEngineVersion = "0.1.3";
    internal const string Usage =
        DisplayTitle + " v" + ProductVersion + " — Clean-Room Cartridge Launcher\r\n" +
        "Usage: SelvoNia-OuterFortress-Cart-01.exe [options]\r\n\r\n" +
        "Suite & Engine Routing:\r\n" +
        "  --reengine-dir <dir>              Explicit reEngine installation directory override\r\n" +
        "  --suite-dir <dir>                 Explicit IxriDor\\reEngine suite umbrella directory\r\n" +
        "  --open <path>, --module <path>    Override .recomp package (default: app\\" + DefaultRecompFileName + ")\r\n\r\n" +
        "Execution & Media:\r\n" +
        "  --rom <path>, --preload-media     Supply or discover local BYO cartridge image under data\\rom\\\r\n" +
        "  --backend <id>                    opengl | vulkan | directx | parallelCpu | software\r\n" +
        "  --aspect-mode <mode>              nativePar | fourByThree | squareInteger | nativeFit | horPlus16By9\r\n" +
        "  --scale <1|2|4|8>                 Integer viewport scale multiplier (default: 2)\r\n" +
        "  --region <auto|ntsc|pal|dendy>    Target frame/scanline region standard\r\n" +
        "  --execution-tier <tier>           staticAotOnly | aotWithJitFallback | aotWithThreadedIr | jitBringup | interpreterOracle\r\n" +
        "  --lockstep-oracle                 Enable quarantined Tier 4 differential oracle verification\r\n" +
        "  --lockstep-steps <n>              Run N-step AOT vs reference oracle differential lockstep\r\n" +
        "  --fullscreen, --window            Start borderless fullscreen or desktop windowed\r\n" +
        "  --frames <n>                      Run fixed verification frame count and exit\r\n" +
        "  --dump-screenshot <png>           Write deterministic final composite frame PNG\r\n" +
        "  --dump-audio <wav>                Write deterministic stereo PCM WAV capture\r\n\r\n" +
        "Environment & Diagnostics:\r\n" +
        "  --data-dir <dir>                  Override writable data, local AOT cache, and save root\r\n" +
        "  --config <path>                   Override core settings JSON file path\r\n" +
        "  --log-dir <dir>                   Override diagnostic log directory\r\n" +
        "  --save-dir <dir>                  Override save and quick-save directory\r\n" +
        "  --port <n>                        Override host service port\r\n" +
        "  --tray-only, --dry-run, --verify  Tray/background mode, preflight dry-run, or cartridge/runtime verify\r\n" +
        "  --wait, --enable-logs             Wait synchronously for player exit or enable verbose logs\r\n" +
        "  --version, --help                 Print launcher version or show this usage help\r\n" +
        "  (Set APP_ISOLATED_TEST=1 to enforce strict --data-dir isolation)";

    /// <summary>
    /// One-line version banner built from the title, version and module id.
    /// </summary>
    internal static string VersionLine => DisplayTitle + " v" + ProductVersion + " (" + ModuleId + ")";
    /// <summary>
    /// Builds a three-line message (what happened, why, how to fix) joined with the platform
    /// newline; detail is trimmed and appended in parentheses only when it has non-whitespace text.
    /// </summary>
    internal static string FormatMissingEngineRemediation(string engineId, string track, string minVersion, string? detail = null)
    {
        var detailSuffix = string.IsNullOrWhiteSpace(detail) ? string.Empty : " (" + detail.Trim() + ")";
        return string.Join(Environment.NewLine,
            $"What happened: No compatible {engineId} runtime (track '{track}' >= v{minVersion}) was found{detailSuffix}.",
            $"Why: {DisplayTitle} distributes only clean-room cartridge metadata and delegates execution to a compatible {engineId} player (reCart.exe / app\\reCart.Player.exe).",
            $"How to fix: Install reEngine + {engineId} v{minVersion}+ (using the Full installer or under %LOCALAPPDATA%\\Programs\\IxriDor\\reEngine\\engines\\{engineId}\\v{minVersion}\\), or pass --reengine-dir <dir> or --suite-dir <dir>."
        );
    }
}
