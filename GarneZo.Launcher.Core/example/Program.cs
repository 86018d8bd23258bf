using GarneZo.Launcher.Core;

// The publisher's and the updater's jobs end to end on local folders: build and sign the update
// manifest of a source tree with a fresh key, verify the envelope with that key, and plan the
// update of an install folder against it. Nothing is downloaded.
if (args.Length != 2)
{
    Console.WriteLine("usage: GarneZo.Launcher.Example <source folder> <install folder>");
    return 2;
}
var source = Path.GetFullPath(args[0]);
var install = Path.GetFullPath(args[1]);
if (!Directory.Exists(source) || !Directory.EnumerateFileSystemEntries(source).Any())
{
    Console.WriteLine($"the source folder {source} is missing or empty");
    return 1;
}

// No reference client here, so the fingerprint passes every file.
var noClient = new ClientFingerprint("");
var built = UpdaterManifestBuilder.BuildAndWrite(source, noClient, "example");
foreach (var rejection in built.Rejected)
    Console.WriteLine($"refused  {rejection.Path}: {string.Join("; ", rejection.Reasons)}");
if (!built.Ok)
{
    Console.WriteLine("nothing signed: the update policy refused the entries above");
    return 1;
}
Console.WriteLine($"manifest {built.Manifest.Product} {built.Manifest.Version}, sequence {built.Manifest.Sequence}");
foreach (var entry in built.Manifest.Files)
    Console.WriteLine($"  {entry.Path}  {entry.Size} bytes  {entry.Sha256}");

// The key lives only for this run: a real publisher keeps it, and the launcher pins its public half.
var keyFile = Path.Combine(Path.GetTempPath(), "garnezo-example-" + Guid.NewGuid().ToString("N") + ".key");
var publicKey = ManifestSigner.CreateKeyFile(keyFile);
try
{
    ManifestSigner.SignFolder(source, ManifestSigner.ReadKeyFile(keyFile));
}
finally
{
    File.Delete(keyFile);
}
var envelope = File.ReadAllBytes(Path.Combine(source, ManifestSigner.SignedFileName));
var verified = new ManifestTrust([publicKey]).Verify(envelope, null);
Console.WriteLine($"verified {ManifestSigner.SignedFileName} with key {ManifestSigner.KeyId(publicKey)}: signed={verified.Signed}");

// The install folder mirrors the tree's top folders: client/ is the game, launcher/ the launcher,
// data/ the launcher's data (config/ lands there).
var paths = new UpdaterPaths(Path.Combine(install, "launcher"), Path.Combine(install, "data"), Path.Combine(install, "client"));
using var http = new HttpClient();
var updater = new Updater(http, "http://localhost/", paths, noClient, HashCache.InMemory());
try
{
    var plan = updater.Plan(verified);
    Console.WriteLine($"plan for {install}: {plan.PendingCount} pending, {plan.PendingBytes} bytes, restart needed: {plan.NeedsRestart}");
    foreach (var file in plan.Files)
        Console.WriteLine($"  {file.State,-9} {file.Placement.Target,-8} {file.Placement.RelativePath}");
}
catch (UpdatePolicyException ex)
{
    foreach (var rejection in ex.Rejected)
        Console.WriteLine($"refused  {rejection.Path}: {string.Join("; ", rejection.Reasons)}");
    return 1;
}
return 0;
