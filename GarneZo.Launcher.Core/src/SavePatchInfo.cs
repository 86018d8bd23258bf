using System.IO;

namespace GarneZo.Launcher.Core;

/// <summary>
/// profile.gvas is the host's record of which pak files are fully on disk: MadCore checks
/// <c>m_PatchFileInfos</c> before downloading. The bytes can look complete on disk
/// while the record disagrees, so a missing entry is reason to ask the host for the pak
/// again rather than to keep what is there.
///
/// Read from <c>/Script/MirMobile.SavePatchInfo</c>; <see cref="GvasReader"/> reads the
/// property stream.
/// </summary>
public sealed class SavePatchInfo
{
    /// <summary>
    /// The header must equal this exactly, or Parse rejects the file.
    /// </summary>
    public const string ClassName = "/Script/MirMobile.SavePatchInfo";

    /// <summary>pak name (no .pak) -> size string, as the client records it</summary>
    public IReadOnlyDictionary<string, string> Paks { get; }

    public int? DataTableVersion { get; }

    private SavePatchInfo(Dictionary<string, string> paks, int? dataTableVersion)
    {
        Paks = paks;
        DataTableVersion = dataTableVersion;
    }

    /// <summary>null when the file is absent, unreadable, or not a record of that name</summary>
    public static SavePatchInfo? TryRead(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }
            // 64 MiB cap: the parser would otherwise allocate whatever an oversized file claims
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            if (stream.Length > 64 * 1024 * 1024)
            {
                return null;
            }
            var bytes = new byte[stream.Length];
            // A file that shrinks after Length is read makes ReadExactly throw
            // EndOfStreamException, an IOException, so the result is null.
            stream.ReadExactly(bytes);
            return TryParse(bytes);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public static SavePatchInfo? TryParse(byte[] data)
    {
        try
        {
            return Parse(data);
        }
        catch (FormatException)
        {
            // A malformed record gives null rather than an exception.
            return null;
        }
    }

    /// <summary>
    /// The paks among those names the record does not account for at this size. A size
    /// mismatch counts as missing: a half-finished pak has the wrong size, not only
    /// the absent entry.
    /// </summary>
    public List<string> Missing(IEnumerable<(string name, long size)> paks)
    {
        var missing = new List<string>();
        foreach (var (name, size) in paks)
        {
            // Sizes are compared as invariant text: a recorded "1024" matches 1024, while "01024"
            // or an empty size never does.
            if (!Paks.TryGetValue(name, out var recorded) || recorded != size.ToString(System.Globalization.CultureInfo.InvariantCulture))
            {
                // the data table pak of the recorded version is not held against the record
                if (DataTableVersion is { } version && string.Equals(name, $"TA_{version}.pak", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                missing.Add(name);
            }
        }
        return missing;
    }

    /// <summary>
    /// Whether the patch info save is on disk the way it was delivered. Size and hash settle the
    /// common case; otherwise a readable record decides, and without one the size alone does.
    /// </summary>
    public static bool IsUpToDate(
        string installed, ManifestEntry delivered, IEnumerable<(string name, long size)> manifestPaks, Func<string, string> sha256)
    {
        if (!File.Exists(installed))
        {
            return false;
        }
        var fresh = new FileInfo(installed).Length;
        // Sizes are compared first, so the hash is only computed when the length already agrees.
        if (fresh == delivered.Size && string.Equals(sha256(installed), delivered.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        // an unreadable record leaves the size to decide; an empty one accounts for nothing
        var record = TryRead(installed);
        if (record is null)
        {
            return fresh >= delivered.Size;
        }
        return record.Paks.Count > 0 && record.Missing(manifestPaks).Count == 0;
    }

    /// <summary>the entries directly under MirMobile/Patches/, which is where the trust decision is made</summary>
    public static IEnumerable<(string name, long size)> PatchPaks(IEnumerable<(string path, long size)> files) =>
        files
            .Select(f => (path: PathUtil.Normalize(f.path), f.size))
            .Where(f => f.path.StartsWith("MirMobile/Patches/", StringComparison.OrdinalIgnoreCase)
                && f.path.IndexOf('/', "MirMobile/Patches/".Length) < 0
                && f.path.EndsWith(".pak", StringComparison.OrdinalIgnoreCase))
            .Select(f => (name: f.path[("MirMobile/Patches/".Length)..], f.size));

    private static SavePatchInfo Parse(byte[] data)
    {
        var reader = new GvasReader(data);
        if (reader.Header() != ClassName)
        {
            throw new FormatException("not a SavePatchInfo");
        }
        // Names are matched ignoring case, and a repeated name keeps its last entry.
        var paks = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        int? dataTableVersion = null;
        var found = false;
        while (true)
        {
            var tag = reader.Tag();
            if (tag is null)
            {
                break;
            }
            // The end of this property's value; the loop resumes there whatever a branch did or
            // did not consume.
            var next = reader.Pos + tag.Size;
            if (tag.Name == "m_PatchFileInfos" && tag.Type == "ArrayProperty" && tag.Inner == "StructProperty")
            {
                var count = reader.Int32();
                // Bounded before any loop runs, so a corrupt count cannot drive millions of
                // iterations or go negative.
                if (count is < 0 or > 1_000_000)
                {
                    throw new FormatException("bad pak count");
                }
                // An empty array has no element tag to read, yet still counts as found and leaves
                // Paks empty.
                if (count > 0)
                {
                    // the element declaration comes once, ahead of the elements
                    var elementTag = reader.Tag() ?? throw new FormatException("missing array element tag");
                    if (elementTag.Type != "StructProperty")
                    {
                        throw new FormatException("array elements are not structs");
                    }
                    for (var i = 0; i < count; i++)
                    {
                        string? name = null;
                        string? size = null;
                        while (true)
                        {
                            var field = reader.Tag();
                            if (field is null)
                            {
                                break;
                            }
                            var end = reader.Pos + field.Size;
                            if (field.Type == "StrProperty" && field.Name == "Name")
                            {
                                name = reader.FString();
                            }
                            else if (field.Type == "StrProperty" && field.Name == "Size")
                            {
                                size = reader.FString();
                            }
                            // anything else is skipped by its own declared size, not parsed
                            reader.Seek(end);
                        }
                        if (string.IsNullOrEmpty(name))
                        {
                            throw new FormatException("pak without a name");
                        }
                        // A struct without a Size is stored as "", which never matches a size in
                        // Missing.
                        paks[name] = size ?? "";
                    }
                }
                found = true;
            }
            else if (tag.Name == "m_nDataTableVersion" && tag.Type == "IntProperty" && tag.Size == 4)
            {
                dataTableVersion = reader.Int32();
            }
            reader.Seek(next);
        }
        // A record without the array is rejected even when every other property read fine.
        if (!found)
        {
            throw new FormatException("no m_PatchFileInfos");
        }
        return new SavePatchInfo(paks, dataTableVersion);
    }
}
