namespace GarneZo.Launcher.Core;

/// <summary>
/// What one <see cref="ClientTreeBuilder.Build"/> did. Files and Bytes count every entry the tree
/// holds afterwards, kept or new; Kept, Linked and Written split them by what happened.
/// </summary>
public sealed class ClientTreeResult
{
    public int Files { get; set; }
    public long Bytes { get; set; }
    public int Kept { get; set; }
    public int Linked { get; set; }
    public int Written { get; set; }
    public int Removed { get; set; }

    /// <summary>Reference files the updater never delivers, each with the policy's reason.</summary>
    public List<(string Path, string Reason)> Skipped { get; } = new();
}
