namespace GarneZo.Launcher.Core;

using System.Text.Json;

/// <summary>One entry of the launcher's server list (tree path <c>config/servers.json</c>).</summary>
public sealed record ServerEntry(
    string Name,
    string? Address = null,
    string? Region = null,
    string? Host = null,
    int? ApiPort = null,
    string? LoginScheme = null,
    int? LoginPort = null,
    List<string>? Allow = null)
{
    /// <summary>The entry's host: Host when set, else Address.</summary>
    public string? DisplayHost => Host ?? Address;
}

public static class ServerList
{
    public const string TreePath = "config/servers.json";

    private sealed class Doc
    {
        public List<ServerEntry> Servers { get; set; } = new();
    }

    /// <summary>Effective list: the tree copy when valid — a fetched file overrides the
    /// bundled safety net — else the bundled fallback.</summary>
    public static List<ServerEntry> Load(string dataDir, string? bundledJson)
    {
        string path = PathUtil.Combine(dataDir, TreePath);
        try
        {
            if (File.Exists(path))
            {
                var fromTree = Parse(File.ReadAllText(path));
                // An empty tree list counts as missing, so the bundled list still applies.
                if (fromTree is { Count: > 0 }) return fromTree;
            }
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException) { }
        // An unreadable or malformed tree file falls through to the bundled copy instead of
        // failing the load.
        try
        {
            if (bundledJson != null) return Parse(bundledJson);
        }
        catch (JsonException) { }
        // Never null: with no usable source the caller gets an empty list.
        return new();
    }

    public static List<ServerEntry> LoadFile(string path) => Parse(File.ReadAllText(path));

    /// <summary>
    /// A JSON null document yields an empty list; malformed JSON throws JsonException.
    /// </summary>
    public static List<ServerEntry> Parse(string json)
        => JsonSerializer.Deserialize<Doc>(json, Manifest.JsonOptions)?.Servers ?? new();
}
