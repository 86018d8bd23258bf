namespace GarneZo.Launcher.Core;

/// <summary>Fixed addresses, names and folders the launcher uses.</summary>
public static class LauncherConfig
{
    public const string UpdaterUrl = "https://game-portal.example/updater/";
    public const string ClientUrl = "https://download.game-portal.example/";
    public const string SiteUrl = "https://game-portal.example/";
    /// <summary>
    /// This is the host only, without scheme or trailing slash, unlike SiteUrl.
    /// </summary>
    public const string SiteDomain = "game-portal.example";
    public const string NewsPath = "content/news.json";
    public const string NewsPage = "news.html";
    public const string LaunchScriptName = "launch_official.ps1";
    public const string ScriptsFolder = "scripts";
    /// <summary>
    /// These are bare names, not paths; the folder they sit in is chosen elsewhere.
    /// </summary>
    public const string DefaultGameFolder = "Game";
    public const string LogFileName = "launcher.log";
    public const string LogsFolder = "logs";
    public const string DiscordApplicationId = "YOUR_DISCORD_APPLICATION_ID";
    public const string DiscordLogoUrl = "https://game-portal.example/assets/img/discord-presence-512.png";
    public const string DiscordPlayUrl = "https://game-portal.example";
    public const string DiscordInviteUrl = "https://discord.gg/YOUR_INVITE_CODE";
}
