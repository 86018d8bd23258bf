using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace GarneZo.Launcher.Core;

/// <summary>
/// The data of <c>client-patch.json</c>: where the patched game exe is installed, the exe's login
/// slots, buildversion.ini and the file patches. Gate is null when the client has no gate block;
/// with one, a stub exe stands at Mir4G.exe and the patched game at <see cref="InstalledExe"/>.
/// </summary>
public sealed record ClientPatchData(
    string InstalledExe,
    IReadOnlyList<long> LoginSlots,
    BuildVersionPatch BuildVersion,
    IReadOnlyList<FilePatch> Files,
    GatePatch? Gate = null)
{
    public const string TreePath = "config/client-patch.json";

    /// <summary>
    /// The tree copy when valid (a fetched file overrides the bundled one), else the bundled copy,
    /// as <see cref="ServerList.Load"/> does; null when neither is usable.
    /// </summary>
    public static ClientPatchData? Load(string dataDir, string? bundledJson)
    {
        try
        {
            string path = PathUtil.Combine(dataDir, TreePath);
            if (File.Exists(path) && Parse(File.ReadAllText(path)) is { } fromTree)
                return fromTree;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or InvalidDataException) { }
        try
        {
            if (bundledJson != null) return Parse(bundledJson);
        }
        catch (Exception ex) when (ex is JsonException or InvalidDataException) { }
        return null;
    }

    /// <summary>Null for a JSON null; a document without an exe or login slot is refused.</summary>
    public static ClientPatchData? Parse(string json)
    {
        var data = JsonSerializer.Deserialize<ClientPatchData>(json, Manifest.JsonOptions);
        if (data is null) return null;
        if (string.IsNullOrWhiteSpace(data.InstalledExe) || data.LoginSlots is not { Count: > 0 } || data.BuildVersion is null)
            throw new InvalidDataException("client-patch.json needs InstalledExe, LoginSlots and BuildVersion");
        return data with
        {
            InstalledExe = PathUtil.Normalize(data.InstalledExe),
            Files = data.Files ?? Array.Empty<FilePatch>(),
        };
    }
}

/// <summary>The client's buildversion.ini, whose ServerInfoURL line names the server.</summary>
public sealed record BuildVersionPatch(string Path);

/// <summary>One patched file: bytes written at fixed offsets.</summary>
public sealed record FilePatch(string Path, IReadOnlyList<ByteEdit> Edits);

/// <summary>Hex bytes written at an offset; the file keeps its size.</summary>
public sealed record ByteEdit(long Offset, string Hex);

/// <summary>The gate block: its presence is what counts (the stub comes from the updater).</summary>
public sealed record GatePatch;

/// <summary>What <see cref="ClientPatcher.Inspect"/> found in a game folder.</summary>
public sealed record ClientPatchState(bool Ready, bool Installed, bool CanPatchLocally, IReadOnlyList<string> Problems);

/// <summary>
/// Points a client at a server: the login URL in the exe's login slots, the server-info URL in
/// buildversion.ini, and the file patches. Each patch is a set of fixed writes built from the file
/// as it is now, so patching again for another server or language, or after an update replaced a
/// file, gives the right bytes. The first patch of a file keeps a <c>.orig</c> copy, which
/// <see cref="ClientTreeBuilder"/> reads as the reference folder's pristine source.
/// </summary>
public sealed class ClientPatcher
{
    public const string OrigSuffix = ".orig";

    // The ticket segment LauncherTicket puts into the ServerInfoURL.
    private static readonly Regex TicketInUrl = new("/l/([A-Za-z0-9_-]+)/serverinfo/serverinfo\\.json", RegexOptions.CultureInvariant);

    public ClientPatchData Data { get; }

    public ClientPatcher(ClientPatchData data) => Data = data;

    /// <summary>The file patch for <paramref name="rel"/>, or null when that file is not patched.</summary>
    public FilePatch? FilePatch(string rel) =>
        Data.Files.FirstOrDefault(f => string.Equals(PathUtil.Normalize(f.Path), PathUtil.Normalize(rel), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A copy of <paramref name="exe"/> whose login slots hold <c>target.LoginUrl(language)</c>,
    /// NUL-padded to <see cref="ServerTarget.LoginSlot"/> bytes.
    /// </summary>
    /// <exception cref="InvalidDataException">a slot lies outside the exe</exception>
    public byte[] BuildPatchedExe(byte[] exe, ServerTarget target, string language)
    {
        var slot = new byte[ServerTarget.LoginSlot];
        Encoding.ASCII.GetBytes(target.LoginUrl(language)).CopyTo(slot, 0);
        var patched = (byte[])exe.Clone();
        foreach (var offset in Data.LoginSlots)
        {
            if (offset < 0 || offset + slot.Length > exe.Length)
                throw new InvalidDataException($"login slot at {offset} lies outside the game exe ({exe.Length} bytes)");
            slot.CopyTo(patched, offset);
        }
        return patched;
    }

    /// <summary>A copy of <paramref name="original"/> with the patch's edits written in.</summary>
    /// <exception cref="InvalidDataException">an edit is not hex or lies outside the file</exception>
    public static byte[] BuildPatchedFile(FilePatch filePatch, byte[] original)
    {
        var patched = (byte[])original.Clone();
        foreach (var edit in filePatch.Edits ?? Array.Empty<ByteEdit>())
        {
            byte[] bytes;
            try { bytes = Convert.FromHexString(edit.Hex ?? ""); }
            catch (FormatException) { throw new InvalidDataException($"file patch {filePatch.Path}: not hex at {edit.Offset}"); }
            if (edit.Offset < 0 || edit.Offset + bytes.Length > original.Length)
                throw new InvalidDataException($"file patch {filePatch.Path}: edit at {edit.Offset} lies outside the file ({original.Length} bytes)");
            bytes.CopyTo(patched, edit.Offset);
        }
        return patched;
    }

    /// <summary>Sets the value of the ini's single ServerInfoURL line; anything else is refused.</summary>
    /// <exception cref="InvalidDataException">no single ServerInfoURL line</exception>
    public static string SetServerInfoUrl(string iniText, string url) => LauncherTicket.ReplaceUrl(iniText, _ => url);

    /// <summary>
    /// Whether the client under <paramref name="root"/> is patched for <paramref name="server"/>,
    /// and if not, whether <see cref="Apply"/> can do it here.
    /// </summary>
    public ClientPatchState Inspect(string root, ServerTarget server)
    {
        var problems = new List<string>();
        var installed = ClientRules.IsInstall(root) && File.Exists(PathUtil.Combine(root, Data.InstalledExe));
        if (!installed)
            return new ClientPatchState(false, false, false, new[] { "no game installed in " + root });
        bool ready = true, canPatch = true;
        try
        {
            var exePath = PathUtil.Combine(root, Data.InstalledExe);
            var exe = File.ReadAllBytes(exePath);
            if (!SlotsHoldServer(exe, server))
            {
                ready = false;
                problems.Add(Data.InstalledExe + ": not patched for " + server.Host);
            }
            if (Data.LoginSlots.Any(o => o < 0 || o + ServerTarget.LoginSlot > exe.Length))
            {
                canPatch = false;
                problems.Add(Data.InstalledExe + ": the login slots do not fit this exe");
            }
            foreach (var fp in Data.Files)
            {
                var path = PathUtil.Combine(root, fp.Path);
                if (!File.Exists(path))
                {
                    ready = canPatch = false;
                    problems.Add(fp.Path + ": missing");
                    continue;
                }
                var current = File.ReadAllBytes(path);
                try
                {
                    // The edits are fixed writes, so a patched file (delivered or patched here) is
                    // one that patching again leaves as it is.
                    if (!BuildPatchedFile(fp, current).AsSpan().SequenceEqual(current))
                    {
                        ready = false;
                        problems.Add(fp.Path + ": not patched");
                    }
                }
                catch (InvalidDataException ex)
                {
                    ready = canPatch = false;
                    problems.Add(ex.Message);
                }
            }
            var ini = PathUtil.Combine(root, Data.BuildVersion.Path);
            if (!File.Exists(ini))
            {
                ready = canPatch = false;
                problems.Add(Data.BuildVersion.Path + ": missing");
            }
            else
            {
                var text = Encoding.Latin1.GetString(File.ReadAllBytes(ini));
                var lines = LauncherTicket.LineRx.Matches(text);
                if (lines.Count != 1)
                {
                    ready = canPatch = false;
                    problems.Add(Data.BuildVersion.Path + ": no single ServerInfoURL line");
                }
                // A launcher ticket in the URL is the launcher's own and still counts as this server.
                else if (LauncherTicket.Strip(lines[0].Groups[2].Value.TrimEnd()) != server.ServerInfoUrl)
                {
                    ready = false;
                    problems.Add(Data.BuildVersion.Path + ": ServerInfoURL is not " + server.ServerInfoUrl);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ready = canPatch = false;
            problems.Add(ex.Message);
        }
        return new ClientPatchState(ready, true, canPatch, problems);
    }

    /// <summary>
    /// Patches the game folder for <paramref name="server"/> in <paramref name="language"/>: the exe,
    /// the file patches and buildversion.ini, each from the file as it is now. The first time a file
    /// is patched, a <c>.orig</c> copy of it is kept beside it.
    /// </summary>
    public void Apply(string root, ServerTarget server, string language)
    {
        var exePath = PathUtil.Combine(root, Data.InstalledExe);
        Replace(exePath, BuildPatchedExe(File.ReadAllBytes(KeepPristine(exePath)), server, language));
        foreach (var fp in Data.Files)
        {
            var path = PathUtil.Combine(root, fp.Path);
            Replace(path, BuildPatchedFile(fp, File.ReadAllBytes(KeepPristine(path))));
        }
        var ini = PathUtil.Combine(root, Data.BuildVersion.Path);
        // Latin-1 round-trips every byte, so the rest of the ini (and a BOM) stays as it was.
        var text = Encoding.Latin1.GetString(File.ReadAllBytes(KeepPristine(ini)));
        // A launcher ticket already written for this start stays in the URL.
        Replace(ini, Encoding.Latin1.GetBytes(LauncherTicket.ReplaceUrl(text, url =>
            LauncherTicket.WithTicket(server.ServerInfoUrl, TicketInUrl.Match(url) is { Success: true } m ? m.Groups[1].Value : null))));
    }

    /// <summary>
    /// True when the installed, locally patched exe still is the delivered one: with the delivered
    /// client's language ("en") in its login slots, its bytes hash to the manifest entry.
    /// </summary>
    public bool MatchesDelivered(string file, ManifestEntry entry, ServerTarget server, CancellationToken ct)
    {
        try
        {
            var exe = File.ReadAllBytes(file);
            ct.ThrowIfCancellationRequested();
            if (exe.Length != entry.Size) return false;
            var delivered = BuildPatchedExe(exe, server, "en");
            return Convert.ToHexStringLower(SHA256.HashData(delivered)) == entry.Sha256;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or ServerConfigException)
        {
            return false;
        }
    }

    /// <summary>True when every login slot holds this server's login URL, in any client language.</summary>
    private bool SlotsHoldServer(byte[] exe, ServerTarget server)
    {
        var urls = ServerTarget.LoginCodes.Keys.Select(server.LoginUrl).ToHashSet();
        return Data.LoginSlots.All(offset =>
        {
            if (offset < 0 || offset + ServerTarget.LoginSlot > exe.Length) return false;
            var slot = exe.AsSpan((int)offset, ServerTarget.LoginSlot);
            var end = slot.IndexOf((byte)0);
            return end > 0 && urls.Contains(Encoding.ASCII.GetString(slot[..end])) && !slot[end..].ContainsAnyExcept((byte)0);
        });
    }

    /// <summary>Returns <paramref name="path"/>, first keeping a <c>.orig</c> copy of it when there is none.</summary>
    private static string KeepPristine(string path)
    {
        var orig = path + OrigSuffix;
        if (!File.Exists(orig))
            File.Copy(path, orig);
        return path;
    }

    /// <summary>Through a temp file and a rename, so the game never reads a half-written file.</summary>
    private static void Replace(string path, byte[] bytes)
    {
        if (File.Exists(path) && File.ReadAllBytes(path).AsSpan().SequenceEqual(bytes)) return;
        var tmp = path + ".patch.tmp";
        File.WriteAllBytes(tmp, bytes);
        File.Move(tmp, path, true);
    }
}
