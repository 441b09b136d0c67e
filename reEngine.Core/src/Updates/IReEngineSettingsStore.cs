namespace reEngine.Core.Updates;

/// <summary>Loads and saves reEngine native settings, split into core, video and audio parts.</summary>
public interface IReEngineSettingsStore
{
    string ConfigDirectory { get; }

    /// <summary>
    /// Loads the settings and migrates any older format when one is found.
    /// </summary>
    ReEngineSettingsBundle LoadOrMigrate();

    void SaveAll(ReEngineSettingsBundle bundle);

    /// <summary>
    /// Each part can be saved on its own without rewriting the others.
    /// </summary>
    void SaveCore(ReEngineSettings core);

    void SaveVideo(ReEngineVideoSettings video);

    void SaveAudio(ReEngineAudioSettings audio);
}
