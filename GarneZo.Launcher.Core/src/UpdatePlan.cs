namespace GarneZo.Launcher.Core;

/// <summary>
/// Exists, ExistingBytes and PartBytes default to false and 0 unless the planner sets them.
/// </summary>
public sealed record PlannedFile(
    ManifestEntry Entry,
    UpdatePlacement Placement,
    string TargetPath,
    PlannedState State)
{
    public bool Exists { get; init; }
    public long ExistingBytes { get; init; }
    public long PartBytes { get; init; }
}

public sealed class UpdatePlan
{
    public required Manifest Remote { get; init; }
    public List<PlannedFile> Files { get; } = [];
    public List<string> Retired { get; } = [];

    /// <summary>
    /// Not cached. Each derived property below re-enumerates Files.
    /// </summary>
    public IEnumerable<PlannedFile> Pending => Files.Where(f => f.State == PlannedState.Download);
    public long PendingBytes => Pending.Sum(f => f.Entry.Size);
    public int PendingCount => Pending.Count();

    /// <summary>
    /// PendingBytes counts full sizes, while this subtracts bytes already in part files. Example: a
    /// 100-byte entry with 40 part bytes adds 100 there and 60 here.
    /// </summary>
    public long RemainingBytes => Pending.Sum(f => Math.Max(0, f.Entry.Size - f.PartBytes));
    public IEnumerable<PlannedFile> ClientPending => Pending.Where(f => f.Placement.Target == UpdateTarget.Client);
    public int ClientPendingCount => ClientPending.Count();
    public long ClientPendingBytes => ClientPending.Sum(f => f.Entry.Size);
    public bool HasClient => Files.Any(f => f.Placement.Target == UpdateTarget.Client);
    public ClientStatus Client
    {
        get
        {
            bool noExe = ClientPending.Any(f => !f.Exists && ClientRules.IsGameExe(f.Placement.RelativePath));
            // A pending game executable that is missing locally makes the result NeedsInstall,
            // which wins over NeedsUpdate.
            return noExe ? ClientStatus.NeedsInstall : ClientPending.Any() ? ClientStatus.NeedsUpdate : ClientStatus.Ready;
        }
    }

    /// <summary>
    /// Any launcher file in a state other than Unchanged requires a restart.
    /// </summary>
    public bool NeedsRestart => Files.Any(f => f.Placement.Target == UpdateTarget.Launcher && f.State != PlannedState.Unchanged);

    /// <summary>
    /// True when the plan covers only part of the remote manifest: client work is left out while
    /// the launcher half is kept. Defaults to <c>false</c>.
    /// </summary>
    public bool Partial { get; init; }

    /// <summary>
    /// A copy without the client downloads. Used when a client download failed but the launcher
    /// portion can still update. The source plan is not mutated.
    /// </summary>
    public UpdatePlan WithoutClientDownloads()
    {
        UpdatePlan launcher = new() { Remote = Remote, Partial = true };
        // Only client downloads are dropped. Client files in other states stay, and the same
        // PlannedFile instances are shared.
        launcher.Files.AddRange(Files.Where(f => f.State != PlannedState.Download
            || f.Placement.Target != UpdateTarget.Client));
        launcher.Retired.AddRange(Retired);
        return launcher;
    }
}
