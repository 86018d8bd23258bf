namespace GarneZo.Launcher.Core;

/// <summary>
/// The updater's on-disk layout. Updater state lives under one root, <paramref name="DataDir"/>.
///
/// - <paramref name="ClientRoot"/> is the game.
/// - <paramref name="LauncherDir"/> is the running launcher.
/// - The launcher's own updater state lives under <see cref="DataDir"/>.
/// </summary>
public sealed record UpdaterPaths(
    string LauncherDir,   // the running launcher
    string DataDir,       // launcher-owned: settings, logs, and everything below
    string ClientRoot)    // the game
{
    /// <summary>Part files, staged files and quarantine.</summary>
    public string UpdatesDir => Path.Combine(DataDir, "updates");

    /// <summary>Downloaded client files land here before they are moved into place.</summary>
    public string StagingDir => Path.Combine(UpdatesDir, "staging");

    /// <summary>Launcher bundle staging.</summary>
    public string LauncherStageDir => Path.Combine(UpdatesDir, "launcher");

    /// <summary>Resumable per-file download state.</summary>
    public string StatePath => Path.Combine(UpdatesDir, "state.json");

    /// <summary>SHA-256 of files already verified.</summary>
    public string HashCachePath => Path.Combine(UpdatesDir, "hashes.json");

    /// <summary>
    /// Like every path in this record, this is built from DataDir alone. ClientRoot and LauncherDir
    /// are not used here.
    /// </summary>
    public string ManifestSequencePath => Path.Combine(UpdatesDir, "manifest-sequence.json");

    /// <summary>
    /// The record authorizing a launcher replacement. Stored under <see cref="DataDir"/>,
    /// which the launcher owns.
    /// </summary>
    public string SelfUpdateGuardPath => Path.Combine(UpdatesDir, "self-update.json");
}
