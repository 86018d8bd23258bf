using System.Net;
using System.Net.Sockets;

namespace GarneZo.Launcher.Core.Tests;

public class FirewallRuleCheckTests
{
    /// <summary>
    /// The defaults make a rule that counts: a "GarneZo" name, enabled, outbound, blocking, for the
    /// game exe.
    /// </summary>
    static FirewallRuleInfo Rule(string addresses, string name = "GarneZo block", string group = "", bool enabled = true,
        bool outbound = true, bool block = true, string program = @"C:\Game\Mir4G.exe") =>
        new(name, group, enabled, outbound, block, addresses, program);

    [Fact]
    public async Task Old_block_rules_covering_the_server_are_found()
    {
        var server = new ServerTarget("play.game.test");
        // Only the first counts. The second is another app's rule. The third is ours by its
        // trimmed group but applies to the crash reporter. The fourth covers another address.
        List<FirewallRuleInfo> rules =
        [
            Rule("198.51.100.0/24"),
            Rule("*", name: "Other app"),
            Rule("198.51.100.7", name: "x", group: " garnezo ", program: @"C:\Game\Engine\CrashReportClient.exe"),
            Rule("203.0.113.1"),
        ];
        var found = await FirewallRuleCheck.FindAsync(server, () => rules,
            host => Task.FromResult(new[] { IPAddress.Parse("::ffff:198.51.100.7"), IPAddress.IPv6Loopback }));
        Assert.Equal([rules[0]], found);
    }

    [Fact]
    public async Task Nothing_is_read_for_loopback_unresolvable_or_ipv6_only_servers()
    {
        var read = 0;
        List<FirewallRuleInfo> Read() { read++; return [Rule("*")]; }
        // localhost is never resolved and the rules are never read for it; the resolver would
        // throw if called.
        Assert.Empty(await FirewallRuleCheck.FindAsync(new ServerTarget("localhost"), Read, _ => throw new InvalidOperationException()));
        Assert.Empty(await FirewallRuleCheck.FindAsync(new ServerTarget("gone.test"), Read, _ => throw new SocketException()));
        Assert.Empty(await FirewallRuleCheck.FindAsync(new ServerTarget("v6.test"), Read, _ => Task.FromResult(new[] { IPAddress.Parse("2001:db8::1") })));
        Assert.Equal(0, read);
        // A literal IPv4 address is used as is, without a lookup.
        Assert.Single(await FirewallRuleCheck.FindAsync(new ServerTarget("192.0.2.1"), Read, _ => throw new InvalidOperationException("no DNS for a literal")));
    }

    [Fact]
    public void Only_our_enabled_outbound_block_rules_count()
    {
        var server = new[] { IPAddress.Parse("192.0.2.1") };
        FirewallRuleInfo[] quiet =
        [
            Rule("*", enabled: false), Rule("*", outbound: false), Rule("*", block: false),
            Rule("*", name: "Game", group: "Other"), Rule("*", program: "crashreportclient.exe"),
        ];
        Assert.Empty(FirewallRuleCheck.Stale(quiet, server));
        // A "GarneZo" group makes a rule ours whatever its name.
        Assert.Single(FirewallRuleCheck.Stale([Rule("*", name: "Game", group: "GarneZo")], server));
    }

    [Theory]
    [InlineData("Any", "192.0.2.9", true)]
    [InlineData("10.0.0.1, 192.0.2.9", "192.0.2.9", true)]
    [InlineData("192.0.2.0/255.255.255.0", "192.0.2.9", true)]
    [InlineData("192.0.2.128/25", "192.0.2.9", false)]
    [InlineData("192.0.2.0/33", "192.0.2.9", false)]
    [InlineData("192.0.2.5-192.0.2.9", "192.0.2.9", true)]
    [InlineData("192.0.2.10-192.0.2.20", "192.0.2.9", false)]
    [InlineData("192.0.2.1-2001:db8::1", "192.0.2.9", false)]
    [InlineData("-192.0.2.9", "192.0.2.9", false)]
    [InlineData("LocalSubnet", "192.0.2.9", false)]
    [InlineData("2001:db8::/32", "192.0.2.9", false)]
    [InlineData("2001:db8::/32", "2001:db8::5", true)]
    public void Remote_address_lists(string list, string address, bool covers) =>
        Assert.Equal(covers, FirewallRuleCheck.Covers(list, IPAddress.Parse(address)));
}
