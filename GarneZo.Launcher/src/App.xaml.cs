using System.Windows;
using GarneZo.Launcher.Core;

namespace GarneZo.Launcher;

/// <summary>
/// The start: reads the command line, keeps to one launcher per user and opens the window.
/// A second start only signals the first, which brings its window back.
/// </summary>
public partial class App : Application
{
    /// <summary>--screenshots=DIR: capture the pages into DIR, then close.</summary>
    public static string? ScreenshotDir { get; private set; }

    /// <summary>--from-game: opened by the game exe started directly rather than by the player.</summary>
    public static bool FromGame { get; private set; }

    /// <summary>--updater-url=URL, --site-url=URL, --client-url=URL: other addresses than LauncherConfig's, for a test server.</summary>
    public static string? UpdaterUrlOverride { get; private set; }
    public static string? SiteUrlOverride { get; private set; }
    public static string? ClientUrlOverride { get; private set; }

    private static SingleInstance? _instance;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        foreach (var arg in e.Args)
        {
            if (arg == "--from-game") FromGame = true;
            else if (Value(arg, "--screenshots=") is { } dir) ScreenshotDir = dir;
            else if (Value(arg, "--updater-url=") is { } updater) UpdaterUrlOverride = updater;
            else if (Value(arg, "--site-url=") is { } site) SiteUrlOverride = site;
            else if (Value(arg, "--client-url=") is { } client) ClientUrlOverride = client;
        }

        _instance = new SingleInstance();
        if (!_instance.TryTake(TimeSpan.Zero))
        {
            // Another launcher runs: it shows its window, this one leaves without one.
            _instance.SignalOther();
            _instance.Dispose();
            _instance = null;
            Shutdown();
            return;
        }

        var window = new MainWindow();
        MainWindow = window;
        // The signal arrives on a pool thread; the window is only touched on its own.
        _instance.Listen(() => Dispatcher.BeginInvoke(new Action(window.BringBack)));
        window.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _instance?.Dispose();
        _instance = null;
        base.OnExit(e);
    }

    /// <summary>Lets a restarted launcher take the single instance while this one is still closing.</summary>
    public static void ReleaseSingleInstance() => _instance?.Release();

    private static string? Value(string arg, string prefix) =>
        arg.StartsWith(prefix, StringComparison.Ordinal) && arg.Length > prefix.Length ? arg[prefix.Length..] : null;
}
