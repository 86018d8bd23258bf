namespace GarneZo.Launcher.Core;

/// <summary>Decides whether an installed file counts as the given manifest entry.</summary>
public delegate bool InstalledEquivalence(string relativePath, string installedFile, ManifestEntry entry, CancellationToken ct);
