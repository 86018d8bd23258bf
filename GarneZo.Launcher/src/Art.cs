using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GarneZo.Launcher.Core;

namespace GarneZo.Launcher;

/// <summary>
/// The pictures the launcher shows: the art RemoteArt fetched into the data folder, decoded at
/// the width they are drawn at and kept until new art arrives. Missing or unreadable art is a
/// blank placeholder, never an error.
/// </summary>
public static class Art
{
    /// <summary>Where RemoteArt puts the fetched files (the data folder's <see cref="RemoteArt.Folder"/>).</summary>
    public static string DownloadRoot { get; set; } = "";

    /// <summary>
    /// Decoded images by path and width. Decoding runs on pool threads as well as the UI
    /// thread; a file that could not be read is kept as null so it is not read again until
    /// <see cref="Forget"/>.
    /// </summary>
    private static readonly ConcurrentDictionary<(string Relative, int Width), ImageSource?> Decoded = new();

    /// <summary>The fallback backdrop: one transparent pixel, so the window's own colour shows through.</summary>
    public static ImageSource Backdrop { get; } = Blank();

    /// <summary>Puts the art the XAML takes by key into the application's resources.</summary>
    public static void Install(ResourceDictionary resources) => resources[nameof(Backdrop)] = Backdrop;

    /// <summary>Whether the fetched art holds this file.</summary>
    public static bool Has(string relative) => File.Exists(PathOf(relative));

    public static bool IsDecoded(string relative, int width) => Decoded.ContainsKey((relative, width));

    /// <summary>Decodes off the UI thread, so a large plate does not stall the window.</summary>
    public static Task<ImageSource?> ImageAsync(string relative, int width) =>
        Decoded.TryGetValue((relative, width), out var image)
            ? Task.FromResult(image)
            : Task.Run(() => Image(relative, width));

    /// <summary>The image at that width, or null when the file is missing or unreadable.</summary>
    public static ImageSource? Image(string relative, int width) =>
        Decoded.GetOrAdd((relative, width), key => Decode(key.Relative, key.Width));

    /// <summary>A page backdrop: the image, else <see cref="Backdrop"/>.</summary>
    public static ImageSource Background(string relative, int width) => Image(relative, width) ?? Backdrop;

    /// <summary>A class's emblem for the class strip; null when it was not fetched.</summary>
    public static ImageSource? Emblem(int classId) => Image($"classes/emblem-{classId}.png", 64);

    /// <summary>Drops every decoded image, after a sync replaced files on disk.</summary>
    public static void Forget() => Decoded.Clear();

    /// <summary>
    /// The interface font for a language: a font that has the language's script, with Segoe UI
    /// behind it for Latin text.
    /// </summary>
    public static FontFamily FontFor(string language) => new(language switch
    {
        "ko" => "Malgun Gothic, Segoe UI",
        "ja" => "Yu Gothic UI, Segoe UI",
        "zh-Hans" => "Microsoft YaHei UI, Segoe UI",
        "zh-Hant" => "Microsoft JhengHei UI, Segoe UI",
        "th" => "Leelawadee UI, Segoe UI",
        _ => "Segoe UI",
    });

    private static string PathOf(string relative) => PathUtil.Combine(DownloadRoot, relative);

    private static ImageSource? Decode(string relative, int width)
    {
        try
        {
            var path = PathOf(relative);
            if (!File.Exists(path)) return null;
            var image = new BitmapImage();
            image.BeginInit();
            // OnLoad reads the whole file now, so the next sync can replace it; IgnoreImageCache
            // keeps WPF from handing back the picture it decoded from the file before.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            image.DecodePixelWidth = width;
            image.UriSource = new Uri(path);
            image.EndInit();
            // Frozen so an image decoded on a pool thread can be shown on the UI thread.
            image.Freeze();
            return image;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException
                                   or FormatException or InvalidOperationException or ArgumentException or InvalidDataException)
        {
            return null;
        }
    }

    private static ImageSource Blank()
    {
        var pixel = BitmapSource.Create(1, 1, 96, 96, PixelFormats.Pbgra32, null, new byte[4], 4);
        pixel.Freeze();
        return pixel;
    }
}

/// <summary>Where a class's portrait lies among the fetched art (RemoteArt's classes/portrait-N.png).</summary>
public static class ClassPortrait
{
    public static string Relative(int classId) => $"classes/portrait-{classId}.png";
}
