namespace GarneZo.Launcher.Core;

/// <summary>
/// One Windows Firewall rule as <see cref="FirewallRuleCheck.ReadRules"/> reads it: Outbound and
/// Block are the rule's direction and action, RemoteAddresses and Program the store's own strings.
/// </summary>
public sealed record FirewallRuleInfo(
    string Name,
    string Group,
    bool Enabled,
    bool Outbound,
    bool Block,
    string RemoteAddresses,
    string Program);
