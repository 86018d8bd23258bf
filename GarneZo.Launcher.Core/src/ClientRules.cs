using System.Text.RegularExpressions;

namespace GarneZo.Launcher.Core;

/// <summary>
/// What the launcher counts as its own in a client folder: its paks and the game executables.
/// Relative paths here use forward slashes, as the manifest writes them.
/// </summary>
public static class ClientRules
{
    public const string GameExe = "MirMobile/Binaries/Win64/Mir4G.exe";

    /// <summary>The gated game exe the updater delivers now.</summary>
    public const string GatedExe = "MirMobile/Binaries/Win64/GarneZo.exe";

    /// <summary>The gated game exe's former name, renamed to <see cref="GatedExe"/>.</summary>
    public const string LegacyGatedExe = "MirMobile/Binaries/Win64/Mir4G-QUAVETEC.exe";

    /// <summary>
    /// The launcher's own paks, the protocol key pak included: never part of the reference copy, so a
    /// build or a scan leaves them alone.
    /// </summary>
    public static readonly Regex OwnPak = new("^MirMobile/Content/Paks/GarneZo[^/]*$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    internal static readonly string[] GameExes = { GameExe, GatedExe, LegacyGatedExe };

    /// <summary>True for the game executables, whatever slash the path uses.</summary>
    public static bool IsGameExe(string rel) =>
        GameExes.Contains(PathUtil.Normalize(rel), StringComparer.OrdinalIgnoreCase);

    /// <summary>True when a client is installed under <paramref name="root"/>: its game exe is there.</summary>
    public static bool IsInstall(string root) =>
        !string.IsNullOrWhiteSpace(root) && File.Exists(PathUtil.Combine(root, GameExe));

    /// <summary>
    /// Renames the legacy gated exe to <paramref name="newRel"/>, unless the new name is already
    /// taken. True when the rename happened.
    /// </summary>
    public static bool MigrateGatedExe(string root, string newRel)
    {
        var legacy = PathUtil.Combine(root, LegacyGatedExe);
        var target = PathUtil.Combine(root, newRel);
        if (!File.Exists(legacy) || File.Exists(target))
            return false;
        try
        {
            File.Move(legacy, target);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Deletes the legacy gated exe once <paramref name="plan"/> shows the new one verified: planned
    /// unchanged against the signed manifest. True when it was deleted.
    /// </summary>
    public static bool RemoveLegacyGatedExe(string root, UpdatePlan plan)
    {
        var verified = plan.Remote.Signed && plan.Files.Any(f =>
            f.Placement.Target == UpdateTarget.Client
            && f.State == PlannedState.Unchanged
            && string.Equals(PathUtil.Normalize(f.Placement.RelativePath), GatedExe, StringComparison.OrdinalIgnoreCase));
        return verified && FileHasher.TryDelete(PathUtil.Combine(root, LegacyGatedExe));
    }
}
