using System.Text.RegularExpressions;

namespace GarneZo.Launcher.Core;

/// <summary>Where a manifest entry belongs.</summary>
public enum UpdateTarget { Client, Launcher, Data }

/// <summary>Manifest-relative path (forward slashes) plus the folder it goes into.</summary>
public sealed record UpdatePlacement(UpdateTarget Target, string RelativePath);

/// <summary>
/// Which files the updaters deliver, and where. Launcher files carry the GarneZo prefix,
/// so the prefix alone keeps the updaters off the Wemade side.
/// </summary>
public static class UpdaterPolicy
{
    const RegexOptions Opts = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

    /// <summary>
    /// Delivery name of the Epic/CEF web helper inside the source tree. It ships renamed with a
    /// ".blocked" suffix. Without this helper every CEF page (sign-in, shop) stays black.
    /// </summary>
    public const string CefHelper = "Engine/Binaries/Win64/EpicWebHelper.exe.blocked";

    /// <summary>The helper's plain name: <see cref="CefHelper"/> without the ".blocked" suffix.</summary>
    public static readonly string CefHelperSource = CefHelper[..^".blocked".Length];

    /// <summary>
    /// The helper's entry exactly as <see cref="ManifestBuilder"/> formats it (forward slashes
    /// under the top folder), so it can be matched against the built list.
    /// </summary>
    public const string CefHelperEntry = "client/" + CefHelper;

    /// <summary>
    /// PatchInfo save the client tree carries; delivered although save files are otherwise
    /// never delivered.
    /// </summary>
    public const string PatchInfoSave =
        "MirMobile/SaveData/Saved/SaveGames/PatchInfos_GlobalBetaBuild.sav";

    /// <summary>
    /// These are matched against every path segment below the top folder, so folder names count as
    /// well as file names. The suffix rule alone would refuse the CEF helper and the PatchInfo
    /// save, hence their exception in Classify.
    /// </summary>
    static readonly Regex[] NeverNames = new[]
    {
        new Regex("^ucldr_", Opts),
        new Regex("^Mir4Launcher", Opts),
        new Regex("^(EpicWebHelper|CrashReportClient|UnrealCEFSubProcess)", Opts),
        new Regex(@"\.(orig|blocked|sav|part|tmp|log)$", Opts),
        new Regex("^(Saved|SaveData|Logs|webcache|_backup|art_garnezo|client_data|client_data_orig)$", Opts),
        new Regex(@"^GarneZo_Key_P\.pak$", Opts),
    };

    /// <summary>
    /// These are consulted only for launcher/ and config/ through IsDeniedName; client/ entries
    /// never meet them.
    /// </summary>
    static readonly Regex[] ClientNames = new[]
    {
        new Regex("^Mir4G", Opts),
        new Regex("^MirMobile-WindowsNoEditor", Opts),
        new Regex(@"^Dir_\d+_\d+\.pak$", Opts),
        new Regex("^pakchunk", Opts),
        new Regex(@"^buildversion\.ini", Opts),
        new Regex(@"^(google-services\.json|GoogleService-Info\.plist|Mir4Cursor.*\.cur|pso_cache_assets\.txt|flist\.dat|mlist\.dat)$", Opts),
        new Regex(@"^(libcef|chrome_elf|gmesdk|libgmecrypto.*|libgmessl.*|GfnRuntimeSdk|GFSDK_Aftermath.*|PhysX.*|APEX_.*|NvCloth.*|Px[A-Za-z]+.*|xaudio2_9redist|OpenImageDenoise|tbb12|d3dcompiler_47|libEGL|libGLESv2|openxr_loader|libogg_64|libvorbis.*|dbghelp)\.dll$", Opts),
        new Regex(@"\.(ush|usf|utoc|ucas|sig|uasset|uexp|umap|ubulk|cur)$", Opts),
    };

    /// <summary>
    /// This is matched against the second segment only: "client/Engine/x.pak" passes, while a file
    /// lying directly under client/ or client/Engine fails the length check.
    /// </summary>
    static readonly Regex ClientTop = new("^(Engine|MirMobile)$", Opts);
    /// <summary>
    /// For example, "GarneZo.Updater.exe" and "garnezo.dll" match, since case is ignored. The
    /// denylist runs before this rule.
    /// </summary>
    static readonly Regex LauncherFile = new(@"^GarneZo[A-Za-z0-9_.\-]*\.(exe|dll)$", Opts);
    /// <summary>
    /// The file name only; config/ has no subfolders, since Classify requires exactly two segments.
    /// </summary>
    static readonly Regex DataConfigFile = new(@"^[A-Za-z0-9_.\-]+\.json$", Opts);

    /// <summary>
    /// True when the source tree will deliver no CEF web helper under its own name, and so no
    /// client launch can put the helper in place: every CEF page (sign-in, shop) goes black.
    /// Returns the problem, or null when the entry is there.
    /// </summary>
    public static string? MissingCefHelper(IEnumerable<string> treePaths)
        => treePaths.Any(p => string.Equals(PathUtil.Normalize(p), CefHelperEntry, StringComparison.OrdinalIgnoreCase))
            ? null
            : $"{CefHelperEntry} is missing: without the CEF helper every CEF page (sign-in, shop) shows black " +
              $"on a fresh install; rebuild the client tree (UpdaterTool client delivers a plain {CefHelperSource} as .blocked)";

    /// <summary>
    /// This is the full tree path including "client/". The same pak name is also in NeverNames, so
    /// Classify refuses it anywhere.
    /// </summary>
    public const string RetiredKeyPak =
        "client/MirMobile/Content/Paks/GarneZo_Key_P.pak";

    /// <summary>Entries that must not exist in the client tree.</summary>
    public static bool IsRetired(string treePath)
        => string.Equals(PathUtil.Normalize(treePath), RetiredKeyPak, StringComparison.OrdinalIgnoreCase);

    /// <summary>True when a file of this name may never be delivered, whatever folder it sits in.</summary>
    public static bool IsNeverDelivered(string name) => NeverNames.Any(r => r.IsMatch(name));

    /// <summary>True when a file with this name belongs to the Wemade client and so must not become a launcher or config file.</summary>
    public static bool IsDeniedName(string fileName) => IsNeverDelivered(fileName) || ClientNames.Any(r => r.IsMatch(fileName));

    /// <summary>
    /// Sorts one source-tree path.
    /// </summary>
    public static UpdatePlacement? Classify(string treePath, out string? reason)
    {
        reason = null;
        var path = PathUtil.Normalize(treePath);
        var parts = path.Split('/');

        // Empty segments (a double, leading or trailing slash), "." and "..", colons, padded names
        // and trailing dots are refused. Windows drops trailing dots and spaces, so two tree paths
        // could otherwise reach one file.
        if (path.Length == 0 || parts.Any(s => s is "" or "." or ".." || s.Contains(':') || s.Trim() != s || s.EndsWith('.')))
        {
            reason = "unsafe path"; return null;
        }

        var name = parts[^1];
        // The top folder is dropped: "client/Engine/x.dll" becomes "Engine/x.dll".
        var rest = string.Join('/', parts.Skip(1));
        // The top folder is lower-cased, so "Client/" and "CONFIG/" sort like their lower-case
        // forms.
        var top = parts[0].ToLowerInvariant();

        // Only these two exact client paths escape the never-delivered names; the same names
        // anywhere else are refused.
        var exemptClientFile = top == "client"
            && (rest.Equals(CefHelper, StringComparison.OrdinalIgnoreCase)
                || rest.Equals(PatchInfoSave, StringComparison.OrdinalIgnoreCase));

        // never-delivered names anywhere below the top folder
        if (!exemptClientFile && parts.Skip(1).Any(IsNeverDelivered))
        {
            reason = "never delivered (Wellbia loader, Wemade launcher, crash reporter, CEF helper, backup, save, log or local folder)"; return null;
        }

        switch (top)
        {
            case "client":
                if (parts.Length < 3 || !ClientTop.IsMatch(parts[1]))
                    { reason = "the client tree only holds Engine/ and MirMobile/"; return null; }
                return new UpdatePlacement(UpdateTarget.Client, rest);

            case "launcher":
                if (IsDeniedName(name)) { reason = "Wemade client file name (denylist)"; return null; }
                if (parts.Skip(1).Any(s => s.Equals("official", StringComparison.OrdinalIgnoreCase)))
                    { reason = "official MIR4 art (assets/official) is extracted locally, never delivered"; return null; }
                if (parts.Length != 2 || !LauncherFile.IsMatch(name))
                    { reason = "not a launcher file (GarneZo*.exe or GarneZo*.dll, top level of launcher/)"; return null; }
                return new UpdatePlacement(UpdateTarget.Launcher, rest);

            case "config":
                if (IsDeniedName(name)) { reason = "Wemade client file name (denylist)"; return null; }
                if (parts.Length != 2 || !DataConfigFile.IsMatch(name))
                    { reason = "config/ only holds .json"; return null; }
                // Unlike client and launcher entries, config keeps its "config/" prefix in the
                // placement path.
                return new UpdatePlacement(UpdateTarget.Data, path);

            default:
                reason = "top folder must be client/, launcher/ or config/ (news come from the website)"; return null;
        }
    }
}
