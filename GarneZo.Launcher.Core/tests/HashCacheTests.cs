namespace GarneZo.Launcher.Core.Tests;

/// <summary>The remembered digests a verify reuses between runs.</summary>
public sealed class HashCacheTests : IDisposable
{
    private readonly TempDir _dir = new();

    public void Dispose() => _dir.Dispose();

    /// <summary>A clock the test moves.</summary>
    private sealed class Clock : TimeProvider
    {
        /// <summary>
        /// A fixed start, so the interval checks depend only on the amounts the test adds.
        /// </summary>
        public DateTimeOffset Now { get; set; } = new(2025, 1, 1, 0, 0, 0, TimeSpan.Zero);
        public override DateTimeOffset GetUtcNow() => Now;
    }

    [Fact]
    public void Saved_digests_are_reused_by_the_next_run_until_the_file_changes()
    {
        var bytes = Make.Bytes(3000, 1);
        var file = _dir.Write("game/a.pak", bytes);
        var cachePath = _dir.At("data/hashes.json");
        var cache = HashCache.Load(cachePath);
        Assert.Equal(Make.Sha(bytes), cache.Sha256(file));
        cache.Save();

        var next = HashCache.Load(cachePath);
        long reported = 0;
        Assert.Equal(Make.Sha(bytes), next.Sha256(file, n => reported += n));
        Assert.Equal(3000, reported); // a hit still counts the file's bytes for progress

        // The bytes are unchanged, but a different write time alone makes the entry a miss.
        File.SetLastWriteTimeUtc(file, File.GetLastWriteTimeUtc(file).AddSeconds(-5));
        Assert.False(next.TryGet(file, out _));
        // A damaged cache file loads as empty instead of throwing.
        File.WriteAllText(cachePath, "{ damaged");
        Assert.Equal(0, HashCache.Load(cachePath).Count);
    }

    [Fact]
    public void Save_drops_forgotten_and_deleted_files()
    {
        var a = _dir.Write("game/a.pak", [1]);
        var b = _dir.Write("game/b.pak", [2]);
        var c = _dir.Write("game/c.pak", [3]);
        var cache = HashCache.Load(_dir.At("data/hashes.json"));
        foreach (var f in new[] { a, b, c }) cache.Sha256(f);
        // The forgotten file a and the deleted file b both stay out of the saved file, leaving
        // only c.
        cache.Forget(a);
        File.Delete(b);
        cache.Save();

        var next = HashCache.Load(_dir.At("data/hashes.json"));
        Assert.Equal(1, next.Count);
        Assert.True(next.TryGet(c, out _));
    }

    [Fact]
    public void SaveIfDue_writes_at_most_once_per_interval()
    {
        var clock = new Clock();
        var path = _dir.At("data/hashes.json");
        var cache = HashCache.Load(path, clock);
        cache.Sha256(_dir.Write("game/a.pak", [1]));
        // The first SaveIfDue writes at once.
        cache.SaveIfDue(TimeSpan.FromSeconds(5));
        Assert.Equal(1, HashCache.Load(path).Count);

        cache.Sha256(_dir.Write("game/b.pak", [2]));
        clock.Now += TimeSpan.FromSeconds(4);
        // 4 s after the last write is inside the 5 s interval, so b is not written yet.
        cache.SaveIfDue(TimeSpan.FromSeconds(5));
        Assert.Equal(1, HashCache.Load(path).Count);
        clock.Now += TimeSpan.FromSeconds(1);
        // At exactly 5 s the save is due.
        cache.SaveIfDue(TimeSpan.FromSeconds(5));
        Assert.Equal(2, HashCache.Load(path).Count);
    }
}
