using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;

namespace GarneZo.Launcher.Core.Tests;

/// <summary>A temp folder per test, removed afterwards.</summary>
internal sealed class TempDir : IDisposable
{
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "gz-test-" + Guid.NewGuid().ToString("N"));

    public TempDir() => Directory.CreateDirectory(Root);

    /// <summary>
    /// Test paths use '/' and are turned into the platform separator, so one spelling works
    /// everywhere.
    /// </summary>
    public string At(string rel) => Path.Combine(Root, rel.Replace('/', Path.DirectorySeparatorChar));

    public string Write(string rel, byte[] bytes)
    {
        var path = At(rel);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    /// <summary>Every file and folder under the root, to show that a refused run touched nothing.</summary>
    public string[] Listing() =>
        Directory.EnumerateFileSystemEntries(Root, "*", SearchOption.AllDirectories).Order().ToArray();

    public void Dispose()
    {
        // An IOException while deleting is swallowed, so a file still held open does not fail the
        // test.
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}

/// <summary>
/// The update site: serves files by their path below the host, answers a Range request with 206
/// (unless <see cref="HonourRange"/> is off) and logs each request with the start of its range.
/// </summary>
internal sealed class FakeSite : HttpMessageHandler
{
    public const string Base = "https://updates.test/";
    public Dictionary<string, byte[]> Files { get; } = new();
    public List<(string Path, long? From)> Requests { get; } = new();
    public List<string> Hosts { get; } = new();
    /// <summary>Statuses answered, one per request, before anything is served.</summary>
    public Queue<HttpStatusCode> Failures { get; } = new();
    public bool HonourRange { get; set; } = true;

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // The path is unescaped and loses its leading slash to match the Files keys, e.g.
        // "client/...".
        var path = Uri.UnescapeDataString(request.RequestUri!.AbsolutePath.TrimStart('/'));
        // Only the first range's start is logged. Logging comes before the failure queue, so
        // failed requests are counted too.
        var from = request.Headers.Range?.Ranges.First().From;
        Requests.Add((path, from));
        Hosts.Add(request.RequestUri.Host);
        if (Failures.TryDequeue(out var status))
            return Task.FromResult(new HttpResponseMessage(status));
        if (!Files.TryGetValue(path, out var body))
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));
        // With no range, or with HonourRange off, the whole body comes back with 200, like a
        // server that ignores Range.
        if (from is not long start || !HonourRange)
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) });
        // A start at or past the end gets 416.
        if (start >= body.Length)
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.RequestedRangeNotSatisfiable));
        var partial = new HttpResponseMessage(HttpStatusCode.PartialContent) { Content = new ByteArrayContent(body[(int)start..]) };
        // For 5000 bytes from 2000, the header is "bytes 2000-4999/5000".
        partial.Content.Headers.ContentRange = new ContentRangeHeaderValue(start, body.Length - 1, body.Length);
        return Task.FromResult(partial);
    }
}

internal static class Make
{
    public static byte[] Bytes(int length, int seed)
    {
        var b = new byte[length];
        // A seeded Random repeats its bytes for the same seed and length, so two calls can be
        // compared.
        new Random(seed).NextBytes(b);
        return b;
    }

    public static string Sha(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    public static ManifestEntry Entry(string path, byte[] bytes) => new(path, bytes.Length, Sha(bytes));

    public static Manifest Manifest(long sequence, params ManifestEntry[] files)
    {
        // The version is derived from the sequence: 1_700_000_000 gives "v1700000000".
        var m = new Manifest { Product = "GarneZo", Version = "v" + sequence, Sequence = sequence };
        m.Files.AddRange(files);
        return m;
    }

    public static byte[] Envelope(Manifest m, byte[] seed) => ManifestSigner.Sign(Encoding.UTF8.GetBytes(m.ToJson()), seed);
}
