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

    public UpdatePolicyException(IReadOnlyList<Rejection> rejected)
        : base("the update was refused: " + string.Join("; ", rejected.Select(r => r.Path + ": " + string.Join(", ", r.Reasons))))
    {
        Rejected = rejected;
    }
}

/// <summary>
/// A downloaded artifact did not match the manifest.
/// </summary>
public sealed class UpdateIntegrityException : Exception
{
    public string FilePath { get; }

    public UpdateIntegrityException(string filePath, string message)
        : base(filePath + ": " + message)
    {
        FilePath = filePath;
    }
}
