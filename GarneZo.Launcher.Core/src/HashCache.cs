using System.Text.Json;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Collections.Generic;

namespace GarneZo.Launcher.Core;

/// <summary>
/// SHA-256 of a local file, remembered beside the file.
/// </summary>
/// <remarks>
/// <para>Hashing is where a verify spends its time: a cold run reads every file before it can
/// tell whether any are stale. On a second run at the same version the digests are the ones
/// the first run wrote, so writing them down turns the cost of the run from "read every byte"
/// into "stat every file".</para>
/// <para>A cached digest is only believed while the file has not changed under it: the
/// recorded length and last write time must both still match, otherwise the file is hashed
/// again.</para>
/// <para>The cache is never the *only* thing saying a file matched - the digest it returns is
/// compared against the manifest as a fresh one would be.</para>
/// </remarks>
public sealed class HashCache
{
    private readonly string? _path;
    private readonly TimeProvider? _clock;
    /// <summary>
    /// Keys are full paths compared without case. Remember and Forget both key by full path, so
    /// they reach the same entry.
    /// </summary>
    private readonly Dictionary<string, Entry> _map = new(StringComparer.OrdinalIgnoreCase);
    private bool _dirty;
    private DateTimeOffset _lastSave = DateTimeOffset.MinValue;

    // When the save was last *attempted*, whether or not it got as far as the disk. A second
    // counter is what keeps a failing write from being retried at every checkpoint:
    // `_lastSave` only advances on success.
    private DateTimeOffset _lastTry = DateTimeOffset.MinValue;

    private HashCache(string? path, TimeProvider? clock)
    {
        _path = path;
        // The clock always ends up set, which is why later uses can dereference it with the
        // null-forgiving operator.
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>
    /// A cache that remembers nothing - for callers that have no home to keep one in.
    /// </summary>
    public static HashCache InMemory() => new(null, null);

    /// <summary>
    /// Reads the cache, starting empty if there is none or if it is damaged - a cache that
    /// fails to read is a cache that is empty, and the values in it are only ever believed
    /// against the file they describe.
    /// </summary>
    public static HashCache Load(string path, TimeProvider? clock = null)
    {
        var cache = new HashCache(path, clock);
        if (path is null || !File.Exists(path))
            return cache;

        try
        {
            var entries = JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(path), Manifest.JsonOptions);
            if (entries is not null)
                foreach (var (file, entry) in entries)
                    if (entry is not null && entry.Sha256 is { Length: 64 })
                        cache._map[file] = entry;
        }
        catch (Exception x) when (x is JsonException or IOException or UnauthorizedAccessException)
        {
            // an empty cache costs re-hashing, which is the cost it set out to avoid and no more
        }

        return cache;
    }

    public int Count => _map.Count;

    /// <summary>
    /// The recorded digest, if the file is exactly as it was when that digest was taken.
    /// </summary>
    public bool TryGet(string file, out string sha256)
    {
        sha256 = "";
        var info = new FileInfo(file);
        if (!info.Exists || !_map.TryGetValue(info.FullName, out var entry))
            return false;

        // Length and last-write ticks must both match exactly. A touch that keeps the length but
        // moves the time forces a rehash.
        if (entry.Size != info.Length || entry.Mtime != info.LastWriteTimeUtc.Ticks)
            return false;

        sha256 = entry.Sha256;
        return true;
    }

    /// <summary>
    /// The file's digest - the recorded one when that is still true of the file, otherwise a
    /// fresh one that is recorded. <paramref name="onBytes"/> is told the file's length either
    /// way, because a verify's progress is in bytes and a cache hit that moved none would
    /// leave it short of 100%.
    /// </summary>
    public string Sha256(string file, Action<long>? onBytes = null, CancellationToken ct = default)
    {
        if (TryGet(file, out var recorded))
        {
            onBytes?.Invoke(new FileInfo(file).Length);
            return recorded;
        }

        var hash = FileHasher.Sha256(file, onBytes, ct);
        Remember(file, hash);
        return hash;
    }

    /// <summary>
    /// Records a digest the caller already has, so the same bytes need not be hashed a
    /// second time.
    /// </summary>
    public void Remember(string file, string sha256)
    {
        var info = new FileInfo(file);
        if (!info.Exists)
            return;

        // The digest is stored lowercase so every recorded value has one case.
        _map[info.FullName] = new Entry(info.Length, info.LastWriteTimeUtc.Ticks, sha256.ToLowerInvariant());
        _dirty = true;
    }

    /// <summary>
    /// Drops the recorded digest for a file whose contents are being replaced - otherwise a
    /// write the check cannot detect (the same length, a clock that did not move) would leave
    /// the next verify believing the old digest.
    /// </summary>
    public void Forget(string file)
    {
        if (_map.Remove(Path.GetFullPath(file)))
            _dirty = true;
    }

    /// <summary>
    /// Writes the cache out if it has changed and the interval has passed since the last
    /// attempt - called at the checkpoints a long run has, so that an interrupted run has
    /// already paid for the hashing it did.
    /// </summary>
    public void SaveIfDue(TimeSpan interval)
    {
        if (!_dirty)
            return;
        var now = _clock!.GetUtcNow();
        // The later of the last success and the last attempt is the reference. With a 30s
        // interval, a save that failed at t=0 is not tried again before t=30s.
        if (now - (_lastSave > _lastTry ? _lastSave : _lastTry) < interval)
            return;
        // This is set before the save, so a failing write still holds off the next try.
        _lastTry = now;
        Save();
    }

    public void Save()
    {
        if (_path is null || !_dirty)
            return;
        try
        {
            // drop entries for files that no longer exist, so that the cache does not grow
            // by the count of everything ever hashed here
            foreach (var k in _map.Keys.Where(k => !File.Exists(k)).ToList())
                _map.Remove(k);

            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            var temp = _path + ".tmp";
            // The data is written to a side file and then moved over the old one. A crash
            // mid-write leaves the previous cache whole, and a damaged one would read as empty
            // anyway.
            File.WriteAllText(temp, JsonSerializer.Serialize(_map, Manifest.JsonOptions));
            File.Move(temp, _path, overwrite: true);
            // The dirty flag is cleared only once the move succeeded, so a failed save is tried
            // again later.
            _dirty = false;
            _lastSave = _clock!.GetUtcNow();
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException)
        {
            // a lost cache costs the next run its hashes - it must not cost this one its update
        }
    }

    /// <summary>
    /// Mtime is the file's UTC last-write time in ticks.
    /// </summary>
    private sealed record Entry(long Size, long Mtime, string Sha256);
}
