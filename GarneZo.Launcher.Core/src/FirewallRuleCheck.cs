using System.Collections;
using System.Net;
using System.Net.Sockets;

namespace GarneZo.Launcher.Core;

/// <summary>
/// Finds outbound "GarneZo" block rules that reject the configured server.
/// </summary>
public static class FirewallRuleCheck
{
    /// <summary>The group the launcher installs its rules under.</summary>
    public const string Group = "GarneZo";

    /// <summary>Rules this installation put there: group- or name-attributed.</summary>
    public static bool IsOurs(FirewallRuleInfo rule) =>
        string.Equals(rule.Group.Trim(), Group, StringComparison.OrdinalIgnoreCase)
        || rule.Name.StartsWith(Group, StringComparison.OrdinalIgnoreCase)
        || rule.Name.StartsWith("GarneZo", StringComparison.OrdinalIgnoreCase);

    /// <summary>Our enabled outbound block rules whose remote-address list covers one of the server's addresses — but is never raised against the crash reporter itself.</summary>
    public static List<FirewallRuleInfo> Stale(
        IEnumerable<FirewallRuleInfo> rules, IReadOnlyCollection<IPAddress> server) =>
        rules.Where(rule =>
            IsOurs(rule) && rule.Enabled && rule.Outbound && rule.Block
            // The launcher's own crash reporter never posts to the server —
            // it only uploads diagnostics to Epic — so raising the rule
            // against it would suggest deleting a rule its program is meant
            // to have.
            && !IsCrashReporter(rule.Program)
            && server.Any(address => Covers(rule.RemoteAddresses, address))).ToList();

    /// <summary>
    /// Backslashes become slashes, so the file name is extracted from Windows paths on any
    /// platform.
    /// </summary>
    private static bool IsCrashReporter(string program) =>
        Path.GetFileName(program.Replace('\\', '/')).Equals(
            "CrashReportClient.exe", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Whether a comma-separated remote-address list (wildcard, single address,
    /// CIDR, or dash range) matches an address.
    /// </summary>
    public static bool Covers(string remoteAddresses, IPAddress address)
    {
        // A mapped address is turned back into IPv4, so IPv4 list entries can match it.
        if (address.IsIPv4MappedToIPv6)
            address = address.MapToIPv4();
        var value = Number(address);
        foreach (var raw in remoteAddresses.Split(
            ',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (raw == "*" || raw.Equals("Any", StringComparison.OrdinalIgnoreCase))
                return true;
            if (Range(raw) is var (family, low, high) && family == address.AddressFamily
                && low <= value && value <= high)
                return true;
        }
        return false;
    }

    /// <summary>Family and inclusive numeric bounds of one list entry; null for Windows keywords and garbage.</summary>
    private static (AddressFamily Family, UInt128 Low, UInt128 High)? Range(string entry)
    {
        var dash = entry.IndexOf('-');
        // A dash at position 0 is not treated as a range. Both ends must share a family, and the
        // bounds are inclusive.
        if (dash > 0)
        {
            return IPAddress.TryParse(entry[..dash], out var start)
                   && IPAddress.TryParse(entry[(dash + 1)..], out var end)
                   && start.AddressFamily == end.AddressFamily
                ? (start.AddressFamily, Number(start), Number(end)) : null;
        }

        var slash = entry.IndexOf('/');
        if (!IPAddress.TryParse(slash > 0 ? entry[..slash] : entry, out var network))
            return null;
        var bits = network.AddressFamily == AddressFamily.InterNetwork ? 32 : 128;
        var prefix = bits;
        if (slash > 0)
        {
            var mask = entry[(slash + 1)..];
            if (IPAddress.TryParse(mask, out var maskAddress) && mask.Contains('.'))
                prefix = (int)UInt128.PopCount(Number(maskAddress));
            else if (!int.TryParse(mask, out prefix) || prefix < 0 || prefix > bits)
                return null;
        }
        var hostMask = prefix == bits ? UInt128.Zero : (UInt128.One << (bits - prefix)) - 1;
        var low = Number(network) & ~hostMask;
        return (network.AddressFamily, low, low | hostMask);
    }

    /// <summary>The address as one big-endian number for range arithmetic.</summary>
    private static UInt128 Number(IPAddress address)
    {
        var result = UInt128.Zero;
        foreach (var octet in address.GetAddressBytes())
            result = (result << 8) | octet;
        return result;
    }

    /// <summary>
    /// The Windows Firewall rules from the local policy store, through the
    /// COM interface behind Get-NetFirewallRule. The PowerShell module would
    /// shell out once per request (dozens of rules); the interface enumerates
    /// in microseconds. Empty off Windows and whenever the store is
    /// unreachable — "no rules" already means skipping the check.
    /// </summary>
    public static List<FirewallRuleInfo> ReadRules()
    {
        var rules = new List<FirewallRuleInfo>();
        if (!OperatingSystem.IsWindows())
            return rules;
        try
        {
            // This is null when the ProgID is not registered.
            var type = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
            if (type is null)
                return rules;
            dynamic policy = Activator.CreateInstance(type)!;
            foreach (dynamic rule in (IEnumerable)policy.Rules)
            {
                // Each rule is read separately, so one failed cast skips that rule rather than the
                // whole list.
                try
                {
                    rules.Add(new FirewallRuleInfo(
                        (string)rule.Name ?? "",
                        (string)rule.Grouping ?? "",
                        (bool)rule.Enabled,
                        (int)rule.Direction == 2, // outbound; inbound is 1
                        (int)rule.Action == 0,    // block; allow is 1
                        (string)rule.RemoteAddresses ?? "",
                        (string)rule.ApplicationName ?? ""));
                }
                catch (Exception)
                {
                    // One unreadable rule is not the answer.
                }
            }
        }
        catch (Exception)
        {
            // Store unreachable — nothing to report.
        }
        return rules;
    }

    /// <summary>
    /// Off the UI thread, exactly like the firewall import. Resolution mirrors
    /// <see cref="WindowsFirewall"/>: a literal IPv4 answers its own address and
    /// never waits on DNS, so a rule on the numeric address is still caught.
    /// Both functions are injectable for tests.
    /// </summary>
    public static async Task<List<FirewallRuleInfo>> FindAsync(
        ServerTarget server,
        Func<List<FirewallRuleInfo>>? read = null,
        Func<string, Task<IPAddress[]>>? resolve = null)
    {
        if (server.IsLoopback)
            return [];
        IPAddress[] addresses;
        try
        {
            // A literal address skips DNS entirely.
            addresses = IPAddress.TryParse(server.Host, out var literal)
                ? [literal]
                : await (resolve ?? (h => Dns.GetHostAddressesAsync(h)))(server.Host);
        }
        catch (Exception e) when (e is SocketException or ArgumentException)
        {
            // An unresolvable host reports nothing instead of failing the caller.
            return [];
        }
        // Mapped addresses are converted before the IPv4 filter, so they are kept rather than
        // dropped.
        addresses = addresses
            .Select(a => a.IsIPv4MappedToIPv6 ? a.MapToIPv4() : a)
            .Where(a => a.AddressFamily == AddressFamily.InterNetwork)
            .ToArray();
        if (addresses.Length == 0)
            return [];

        // COM enumeration runs on the thread pool, keeping the caller's thread free.
        var rules = await Task.Run(read ?? ReadRules);
        return Stale(rules, addresses);
    }
}
