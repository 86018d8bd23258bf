namespace GarneZo.Launcher.Core;

/// <summary>
/// One property tag as laid down in a GVAS save.
/// </summary>
/// <remarks>
/// Size is the byte length of the value that follows the tag. Inner is set only for a container
/// (array, set, map): it names the element type, which the value header does not repeat.
/// </remarks>
internal sealed record GvasTag(string Name, string Type, long Size, string? Inner);
