using System.Security.Cryptography;

namespace GarneZo.Launcher.Core;

/// <summary>
/// Streamed SHA-256 of local files, as the manifest writes it: lowercase hex.
/// </summary>
public static class FileHasher
{
    /// <summary>
    /// Hashes the file in blocks, so a large pak never sits in memory; <paramref name="onBytes"/>
    /// hears every block read, which is what drives the verify progress.
    /// </summary>
    public static string Sha256(string path, Action<long>? onBytes = null, CancellationToken ct = default)
    {
        // Sharing read and write lets a file that another process holds open still be verified.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 16);
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[1 << 20];
        int read;
        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            ct.ThrowIfCancellationRequested();
            sha.AppendData(buffer, 0, read);
            onBytes?.Invoke(read);
        }
        return Convert.ToHexStringLower(sha.GetHashAndReset());
    }

    /// <summary>Deletes the file if it is there; a file that cannot be deleted is left, never thrown.</summary>
    public static bool TryDelete(string path)
    {
        try
        {
            if (!File.Exists(path)) return false;
            File.Delete(path);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
