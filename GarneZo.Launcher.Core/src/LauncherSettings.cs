using System.Text.Json;
using System.Text.Json.Serialization;

namespace GarneZo.Launcher.Core;

/// <summary>
/// Player-facing launcher preferences, kept as a JSON file next to
/// manifest.json.
/// </summary>
public sealed record LauncherSettings
{
    public const string DefaultLanguage = "en";

    /// <summary>
    /// The language codes accepted for both the launcher and the game client.
    /// </summary>
    public static readonly string[] Languages = ["en", "ko", "zh-Hant", "zh-Hans", "ja", "th", "es", "pt"];

    public bool CheckUpdatesOnStart { get; set; } = true;

    public string Language { get; set; } = DefaultLanguage;

    public string GameLanguage { get; set; } = DefaultLanguage;

    public int ResX { get; set; } = 1280;

    public int ResY { get; set; } = 720;

    /// <summary>
    /// Minimize the launcher window on game start.
    /// </summary>
    public bool MinimizeToTrayOnPlay { get; set; } = true;

    public bool DiscordRichPresence { get; set; } = true;

    /// <summary>
    /// Excluded from the file, so every load resets it to true and a save never stores it.
    /// </summary>
    [JsonIgnore]
    public bool ProtocolKeyRequired { get; set; } = true;

    /// <summary>
    /// A missing, unreadable or malformed file yields the defaults.
    /// </summary>
    public static LauncherSettings Load(string path)
    {
        try
        {
            // A file holding the JSON literal null also falls back to defaults. Values are not
            // checked here; out-of-range values come back as read until Validate is called.
            return File.Exists(path)
                ? JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(path), Manifest.JsonOptions) ?? new()
                : new();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return new();
        }
    }

    public void Save(string path)
    {
        // Resolving the full path first gives a bare file name its directory too.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, JsonSerializer.Serialize(this, Manifest.JsonOptions));
    }

    /// <summary>
    /// A code outside <see cref="Languages"/> is rejected with null; otherwise
    /// the changed settings are saved, and a failed save is reported in the
    /// result rather than thrown.
    /// </summary>
    public LanguagePick? PickLanguage(string code, string path)
    {
        // The change is made on a copy, so this instance keeps its old Language even when saving
        // fails.
        LauncherSettings? next = WithLanguage(code);
        if (next is null)
        {
            return null;
        }
        try
        {
            next.Save(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The unsaved settings are still returned, so the caller can apply them for this
            // session.
            return new(next, ex);
        }

        return new(next, null);
    }

    /// <summary>
    /// null = rejected.
    /// </summary>
    public LauncherSettings? WithLanguage(string code) =>
        Languages.Contains(code) ? this with { Language = code } : null;

    /// <summary>
    /// Returns the names of the invalid properties, empty when all pass. Size bounds are inclusive;
    /// language codes must match exactly and case-sensitively, so "EN" is rejected.
    /// </summary>
    public List<string> Validate()
    {
        List<string> bad = [];
        if (!Languages.Contains(Language))
        {
            bad.Add(nameof(Language));
        }
        if (ResX is < 640 or > 7680)
        {
            bad.Add(nameof(ResX));
        }
        if (ResY is < 360 or > 4320)
        {
            bad.Add(nameof(ResY));
        }
        if (!Languages.Contains(GameLanguage))
        {
            bad.Add(nameof(GameLanguage));
        }
        return bad;
    }
}

/// <summary>
/// The outcome of a validated language change: the new settings, and the
/// error if saving them failed.
/// </summary>
public sealed record LanguagePick(LauncherSettings? Settings, Exception? SaveError);
