namespace GarneZo.Launcher.Core;

/// <summary>
/// One or more manifest entries were refused by the update policy.
/// </summary>
public sealed class UpdatePolicyException : Exception
{
    /// <summary>
    /// One exception carries every refused entry, not just the first.
    /// </summary>
    public IReadOnlyList<Rejection> Rejected { get; }
}

/// <summary>
/// A downloaded artifact did not match the manifest.
/// </summary>
public sealed class UpdateIntegrityException : Exception
{
    public string FilePath { get; }
}
