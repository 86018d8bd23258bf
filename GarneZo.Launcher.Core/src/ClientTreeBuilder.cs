using System.ComponentModel;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace GarneZo.Launcher.Core;

/// <summary>
/// Builds the patched client in a directory separate from the reference copy, which is only read here. Every
/// reference file taken over unchanged is a hard link to the reference copy; a hard link is only legal on the same
/// volume, so this builder refuses any other layout. The files the build produces — the patched game exe,
/// buildversion.ini, the file patches and the patch list save — are written fresh from bytes produced in memory,
/// through a temp file and a rename, so an inode shared with another link is never changed in place.
/// </summary>
public static class ClientTreeBuilder
{
    /// <summary>
    /// SetLastError lets HardLink read the failure code through Marshal.GetLastWin32Error after a
    /// false return.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "CreateHardLinkW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateHardLinkNative(string lpFileName, string lpExistingFileName, IntPtr lpSecurityAttributes);

    /// <summary>
    /// Supplies the volume serial number, file index and link count behind SameFile and LinkCount.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(SafeFileHandle hFile, out ByHandleFileInformation info);

    /// <summary>
    /// Builds or updates the patched client at <paramref name="destRoot"/> from <paramref name="referenceRoot"/>:
    /// every classified reference file that is not produced by the build is hard-linked to its reference
    /// counterpart; the game exe (or, with a gate, the gate stub in its place), the file patches, buildversion.ini
    /// and the patch list save are written from memory. The patch list save (`PatchInfos_GlobalBetaBuild.sav`) is
    /// either <paramref name="patchSave"/> or the reference copy's own; it must list every patch pak, and a given
    /// save must also match the reference paks' sizes and name the TA_&lt;n&gt;.pak it mounts. Anything in the tree
    /// that this build did not produce is deleted afterwards, except our own paks.
    /// </summary>
    /// <exception cref="IOException">hard-linking failed (e.g. cross-volume)</exception>
    /// <exception cref="InvalidOperationException">the gate stub does not match the patch data, or the layout is not link-safe</exception>
    /// <exception cref="InvalidDataException">the reference copy, a file patch or the patch list save is unusable</exception>
    public static ClientTreeResult Build(
        string referenceRoot, string destRoot, ClientPatcher patcher, ServerTarget target,
        Action<string>? log = null, byte[]? gateStub = null, byte[]? patchSave = null)
    {
        // A gate block and a stub must come together; a mismatch either way is refused before
        // anything on disk is touched.
        var gate = patcher.Data.Gate is not null;
        if (gate)
        {
            if (gateStub is null || gateStub.Length == 0)
                throw new InvalidOperationException("the client patch data has a gate block: the stub exe (--gate-stub) is required");
        }
        else if (gateStub is not null)
        {
            throw new InvalidOperationException("a gate stub was given but the client patch data has no gate block");
        }
        // Full paths first, so the containment check and the volume-root comparison below see
        // absolute paths.
        referenceRoot = Path.GetFullPath(referenceRoot);
        destRoot = Path.GetFullPath(destRoot);
        if (!Directory.Exists(referenceRoot))
            throw new DirectoryNotFoundException($"reference client not found: {referenceRoot}");
        // Nesting either way is refused: pruning the client tree could then delete reference
        // files, or listing the reference copy would pick up built files.
        if (PathUtil.IsUnder(destRoot, referenceRoot) || PathUtil.IsUnder(referenceRoot, destRoot))
            throw new InvalidOperationException("the client tree and the reference copy must not contain each other");
        // Hard-linking needs one volume.
        if (!string.Equals(Path.GetPathRoot(referenceRoot), Path.GetPathRoot(destRoot), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("hard links need the client tree on the same volume as the reference copy");
        // Without a blocked copy of the CEF helper the reference copy must hold the helper itself: it is linked into
        // the tree under its blocked name below.
        var gateLive = !File.Exists(PathUtil.Combine(referenceRoot, UpdaterPolicy.CefHelper));
        // gateLive is true when the reference copy has no blocked helper, so the unblocked source
        // must be there to link from.
        if (gateLive && !File.Exists(PathUtil.Combine(referenceRoot, UpdaterPolicy.CefHelperSource)))
            throw new InvalidDataException(
                $"the reference copy has neither {UpdaterPolicy.CefHelper} nor {UpdaterPolicy.CefHelperSource}: " +
                "without the CEF helper every CEF page of a fresh install shows black");

        var result = new ClientTreeResult();
        // Full destination paths of everything this build produced, kept or written; the prune
        // step deletes whatever is not in here.
        var wanted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        Directory.CreateDirectory(destRoot);

        // Pass-through entries: every classified reference file the build does not produce itself is hard-linked
        // from the reference copy (the CEF helper under its blocked name). An existing destination that already
        // is a link to the reference file with the same length and last-write time is kept; anything else is
        // replaced.
        foreach (var rel in ManifestBuilder.ListFiles(referenceRoot))
        {
            // The CEF helper source skips classification because it is always linked, under its
            // blocked name.
            var cef = gateLive && IsCefHelperSource(rel);
            if (!cef && UpdaterPolicy.Classify("client/" + rel, out var reason) is null)
            {
                // Classify returns null for files the updater never delivers; the reason it gives
                // is recorded rather than thrown.
                result.Skipped.Add((rel, reason!));
                continue;
            }
            // Files produced from memory are skipped here so they are never linked and are not
            // counted twice in Files and Bytes.
            if (IsPatched(rel))
                continue;
            if (IsPatchInfoSave(rel))
                continue;
            if (patcher.FilePatch(rel) is not null)
                continue; // written from its file patch below, never hard-linked to the reference
            var refPath = PathUtil.Combine(referenceRoot, rel);
            var destRel = cef ? UpdaterPolicy.CefHelper : rel;
            var dest = PathUtil.Combine(destRoot, destRel);
            wanted.Add(dest);

            var refInfo = new FileInfo(refPath);
            // Files and Bytes count every pass-through entry, whether it is kept or newly linked.
            result.Files++;
            result.Bytes += refInfo.Length;

            var destInfo = new FileInfo(dest);
            // Length and write time are cheap checks; SameFile opens both files, so it runs last.
            if (destInfo.Exists
                && destInfo.Length == refInfo.Length
                && destInfo.LastWriteTimeUtc == refInfo.LastWriteTimeUtc
                && SameFile(refPath, dest))
            {
                result.Kept++;
            }
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                // A hard link cannot be created over an existing name, so whatever is there is
                // deleted first.
                if (destInfo.Exists)
                    File.Delete(dest);
                HardLink(dest, refPath);
                result.Linked++;
                log?.Invoke($"link  {(cef ? $"{rel} -> {destRel}" : rel)}");
            }
        }

        // The patched game exe, from the reference's pristine original (its `.orig` snapshot when present),
        // written under the installed exe name.
        var exePath = PathUtil.Combine(referenceRoot, ClientRules.GameExe);
        // The .orig snapshot is preferred as the pristine source, so an exe already patched in the
        // reference copy is not patched again.
        var exe = File.ReadAllBytes(File.Exists(exePath + ClientPatcher.OrigSuffix) ? exePath + ClientPatcher.OrigSuffix : exePath);
        var patched = patcher.BuildPatchedExe(exe, target, "en");
        var exeRel = PathUtil.Normalize(patcher.Data.InstalledExe);
        WriteIfChanged(PathUtil.Combine(destRoot, exeRel), patched, result, wanted, log, exeRel);
        if (gate)
        {
            // with a gate, the stub takes the game exe's place
            WriteIfChanged(PathUtil.Combine(destRoot, ClientRules.GameExe), gateStub!, result, wanted, log, ClientRules.GameExe);
        }

        // The file patches, each applied to the reference's pristine original; a patch on a file the updater
        // never delivers, or one missing from the reference copy, is a misconfiguration, not a silent skip.
        foreach (var fp in patcher.Data.Files)
        {
            var rel = PathUtil.Normalize(fp.Path);
            // A file patch must target a file the updater delivers; otherwise it is refused, not
            // skipped.
            if (UpdaterPolicy.Classify("client/" + rel, out _) is null)
                throw new InvalidDataException($"file patch {rel}: the updater never delivers that file");
            var fpRef = PathUtil.Combine(referenceRoot, rel);
            var src = File.Exists(fpRef + ClientPatcher.OrigSuffix) ? fpRef + ClientPatcher.OrigSuffix : fpRef;
            if (!File.Exists(src))
                throw new FileNotFoundException($"file patch {rel}: not in the reference copy", src);
            WriteIfChanged(PathUtil.Combine(destRoot, rel), ClientPatcher.BuildPatchedFile(fp, File.ReadAllBytes(src)), result, wanted, log, rel);
        }

        // buildversion.ini is read from the same pristine source as the exe and carries the server info url
        var buildVersion = "MirMobile/Content/additional/buildversion.ini";
        var iniPath = PathUtil.Combine(referenceRoot, buildVersion);
        var ini = File.ReadAllBytes(File.Exists(iniPath + ClientPatcher.OrigSuffix) ? iniPath + ClientPatcher.OrigSuffix : iniPath);
        // UTF-8 BOM is EF BB BF. It is stripped before decoding and written back only when the
        // source had one.
        var bom = ini.Length >= 3 && ini[0] == 0xEF && ini[1] == 0xBB && ini[2] == 0xBF;
        var text = new UTF8Encoding(false).GetString(ini, bom ? 3 : 0, ini.Length - (bom ? 3 : 0));
        // new UTF8Encoding(true).GetPreamble() is the three BOM bytes and new
        // UTF8Encoding(false).GetPreamble() is empty, so the output keeps the source's BOM state.
        var iniBytes = new UTF8Encoding(bom).GetPreamble().Concat(new UTF8Encoding(false).GetBytes(
            ClientPatcher.SetServerInfoUrl(text, target.ServerInfoUrl))).ToArray();
        WriteIfChanged(PathUtil.Combine(destRoot, buildVersion), iniBytes, result, wanted, log, buildVersion);

        // The patch list save: the given one or the reference copy's, cross-checked against the patch paks.
        var saveRel = UpdaterPolicy.PatchInfoSave;
        var savePath = PathUtil.Combine(referenceRoot, saveRel);
        // Only paks the updater delivers count, each paired with its length in the reference copy.
        var patchPaks = SavePatchInfo.PatchPaks(
            ManifestBuilder.ListFiles(referenceRoot)
                .Where(r => UpdaterPolicy.Classify("client/" + r, out _) is not null)
                .Select(r => (r, new FileInfo(PathUtil.Combine(referenceRoot, r)).Length)))
            .ToList();
        var save = patchSave;
        var sourceText = patchSave is null ? "of the reference copy" : "given (--patch-save)";
        if (save is null && File.Exists(savePath))
        {
            // Sharing read, write and delete lets the save be read while another process holds it
            // open.
            using var stream = new FileStream(savePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            save = new byte[stream.Length];
            stream.ReadExactly(save);
        }
        if (save is null)
        {
            // A missing save is accepted only when the reference copy has no patch paks at all.
            if (patchPaks.Count > 0)
                throw new InvalidDataException(
                    $"the reference copy has {patchPaks.Count} patch pak(s) and no {saveRel}: " +
                    "give the client's patch list save (--patch-save)");
        }
        else
        {
            var saved = SavePatchInfo.TryParse(save)
                        ?? throw new InvalidDataException($"{saveRel} {sourceText} is not a SavePatchInfo save");
            var missing = saved.Missing(patchPaks);
            // An empty pak list is refused even when nothing is missing.
            if (saved.Paks.Count == 0 || missing.Count > 0)
                throw new InvalidDataException(
                    $"{saveRel} {sourceText} does not list every patch pak " +
                    $"({saved.Paks.Count} listed, missing: {string.Join(", ", missing.Take(5))}{(missing.Count > 5 ? ", ..." : "")}); " +
                    "start the reference client once so it records its patches");
            // Only a given save is checked against pak sizes; the reference copy's own save passes
            // with the listing check alone.
            if (patchSave is not null)
            {
                var sizes = PakSizes(patchPaks);
                var wrong = saved.Paks
                    .Where(p => !sizes.TryGetValue(p.Key, out var size) || p.Value != size.ToString(CultureInfo.InvariantCulture))
                    .Select(p => p.Key)
                    .ToList();
                // A DataTableVersion of 7 requires TA_7.pak among the patch paks.
                if (saved.DataTableVersion is int version && !sizes.ContainsKey($"TA_{version}.pak"))
                    wrong.Add($"TA_{version}.pak");
                if (wrong.Count > 0)
                    throw new InvalidDataException(
                        $"{saveRel} {sourceText} lists {wrong.Count} pak(s) the reference copy's " +
                        $"MirMobile/Patches does not have with that size: {string.Join(", ", wrong.Take(5))}{(wrong.Count > 5 ? ", ..." : "")}");
            }
            WriteIfChanged(PathUtil.Combine(destRoot, saveRel), save, result, wanted, log, saveRel);
        }

        // Prune the tree: anything this build did not produce is deleted, except our own paks, and then every
        // directory left empty.
        foreach (var rel in ManifestBuilder.ListFiles(destRoot))
        {
            var path = PathUtil.Combine(destRoot, rel);
            // wanted holds full paths built the same way; OwnPak is matched on the forward-slash
            // form.
            if (!wanted.Contains(path) && !ClientRules.OwnPak.IsMatch(rel.Replace('\\', '/')))
            {
                File.Delete(path);
                result.Removed++;
                log?.Invoke($"remove {rel}");
            }
        }
        // Longest paths first, so a child directory is removed before its parent is tested, and a
        // parent emptied that way is removed too. destRoot itself is not enumerated and stays.
        foreach (var dir in Directory.EnumerateDirectories(destRoot, "*", SearchOption.AllDirectories).OrderByDescending(d => d.Length))
        {
            if (!Directory.EnumerateFileSystemEntries(dir).Any())
                Directory.Delete(dir);
        }

        return result;
    }

    /// <summary>
    /// The patch paks' sizes by name (case-insensitive). Two paks whose names differ only in case are refused.
    /// </summary>
    public static Dictionary<string, long> PakSizes(IEnumerable<(string, long)> paks)
    {
        // Any name repeated under a case-insensitive compare throws, an exact repeat included.
        var sizes = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        var seen = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, size) in paks)
        {
            if (seen.TryGetValue(name, out var other))
                throw new InvalidDataException(
                    $"the reference copy's {"MirMobile/Patches/"} has two paks whose names " +
                    $"differ only in case: {other}, {name}");
            seen[name] = name;
            sizes[name] = size;
        }
        return sizes;
    }

    /// <summary>True for the reference-copy source of the CEF helper, which is linked under its blocked name.</summary>
    private static bool IsCefHelperSource(string rel) => PathUtil.Normalize(rel).Equals(UpdaterPolicy.CefHelperSource, StringComparison.OrdinalIgnoreCase);

    /// <summary>True for the patch list save, which is written by the build instead of linked.</summary>
    private static bool IsPatchInfoSave(string rel) =>
        PathUtil.Normalize(rel).Equals(UpdaterPolicy.PatchInfoSave, StringComparison.OrdinalIgnoreCase);

    /// <summary>True when this entry is built from memory instead of linked from the reference copy.</summary>
    private static bool IsPatched(string rel)
    {
        return ClientRules.IsGameExe(rel) || rel.Equals("MirMobile/Content/additional/buildversion.ini", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Writes <paramref name="bytes"/> to <paramref name="dest"/> unless the destination already holds exactly
    /// these bytes with a single link (the producer recomputes on every build; an identical result needs no
    /// write). A write goes through a temp file + rename, so a shared inode is never changed in place.
    /// </summary>
    private static void WriteIfChanged(
        string dest, byte[] bytes, ClientTreeResult result, HashSet<string> wanted, Action<string>? log, string rel)
    {
        // wanted and the totals are updated even when the file is kept, so a kept file survives
        // the prune.
        wanted.Add(dest);
        result.Files++;
        result.Bytes += bytes.Length;
        // LinkCount 1 is required, so a destination still hard-linked to another file is rewritten
        // even when its bytes match.
        if (File.Exists(dest)
            && new FileInfo(dest).Length == bytes.Length
            && LinkCount(dest) == 1
            && File.ReadAllBytes(dest).AsSpan().SequenceEqual(bytes))
        {
            result.Kept++;
            return;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
        // The temp file sits in the destination directory, so the rename stays on one volume. The
        // overwriting move replaces the name and leaves other links to the old inode untouched.
        var tmp = dest + ".m4e.tmp";
        File.WriteAllBytes(tmp, bytes);
        File.Move(tmp, dest, true);
        result.Written++;
        log?.Invoke($"write {rel}");
    }

    /// <summary>Creates the hard link <paramref name="link"/> to the existing file <paramref name="existing"/> — never a copy.</summary>
    /// <exception cref="IOException">hard-linking failed (e.g. cross-volume)</exception>
    public static void HardLink(string link, string existing)
    {
        if (!CreateHardLinkNative(link, existing, IntPtr.Zero))
            throw new IOException($"hard link {link} -> {existing} failed", new Win32Exception(Marshal.GetLastWin32Error()));
    }

    /// <summary>
    /// Sequential layout must follow BY_HANDLE_FILE_INFORMATION field for field; reordering fields
    /// breaks the marshalling.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ByHandleFileInformation
    {
        public uint FileAttributes;
        public System.Runtime.InteropServices.ComTypes.FILETIME CreationTime;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastAccessTime;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWriteTime;
        public uint VolumeSerialNumber;
        public uint FileSizeHigh;
        public uint FileSizeLow;
        public uint NumberOfLinks;
        public uint FileIndexHigh;
        public uint FileIndexLow;
    }

    /// <summary>True when both paths name the same file (same volume serial number and file index).</summary>
    public static bool SameFile(string a, string b)
    {
        // Throws when either path does not exist; Build calls this only after the destination was
        // seen to exist.
        var ia = Info(a);
        var ib = Info(b);
        return ia.VolumeSerialNumber == ib.VolumeSerialNumber
               && ia.FileIndexHigh == ib.FileIndexHigh
               && ia.FileIndexLow == ib.FileIndexLow;
    }

    /// <summary>Number of hard links to the file.</summary>
    public static uint LinkCount(string path) => Info(path).NumberOfLinks;

    /// <summary>
    /// GetFileInformationByHandle through a read-only handle that shares read, write and delete access.
    /// </summary>
    private static ByHandleFileInformation Info(string path)
    {
        // Read access with full sharing, so a file held open elsewhere can still be inspected.
        using var handle = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, FileOptions.None, 0);
        return GetFileInformationByHandle(handle, out var info) ? info : throw new Win32Exception(Marshal.GetLastWin32Error());
    }
}
