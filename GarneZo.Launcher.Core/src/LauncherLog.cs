using System;
using System.IO;

namespace GarneZo.Launcher.Core;

/// <summary>
/// One file, which the player can be asked for.
/// </summary>
/// <remarks>
/// The app has no console, so the only record of what a run did is what it wrote to disk -
/// and for a run that failed, that record is the thing being asked for when a player says
/// "it does not open". A line of text rather than a structured log, because the reader is a
/// person with a text view open, not a collector.
/// </remarks>
public sealed class LauncherLog
{
    /// <summary>
    /// 1 MiB, which is 1048576 bytes.
    /// </summary>
    public const long MaxBytes = 1 << 20;

    public string Path { get; }
    private readonly object _gate = new();

    public LauncherLog(string path) => Path = path;

    public void Write(string context, string detail)
    {
        // on one line each, so a trailing exception message and a path can never smear the
        // next entry into the middle of this one
        var line =
            $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {context}: {detail.ReplaceLineEndings(" | ").Trim()}{Environment.NewLine}";

        // The lock orders writes made through this instance, so a trim and an append cannot
        // interleave.
        lock (_gate)
        {
            try
            {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(Path))!);

                var f = new FileInfo(Path);
                if (f.Exists && f.Length > MaxBytes)
                {
                    // keep the recent half - the oldest of a long run is the least likely
                    // to be the entry a person is about to be asked for
                    var t = File.ReadAllText(Path);
                    // The cut is by characters. A file of 1100000 chars keeps its last 550000.
                    File.WriteAllText(Path, t[(t.Length / 2)..]);
                }

                File.AppendAllText(Path, line);
            }
            catch (Exception x) when (x is IOException or UnauthorizedAccessException)
            {
                // logging a failure must never be the second failure a player sees
            }
        }
    }

    /// <summary>
    /// Only the first inner exception's message is added; deeper ones are not shown.
    /// </summary>
    public void Write(string context, Exception ex) =>
        Write(context, ex.InnerException is null
            ? $"{ex.GetType().Name}: {ex.Message}"
            : $"{ex.GetType().Name}: {ex.Message} ({ex.InnerException.Message})");
}
