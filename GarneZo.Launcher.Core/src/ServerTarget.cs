/*
 * Checks a game server's host, ports, sign-in scheme and allowed addresses when it is built, and
 * turns each into one canonical spelling. It then builds URLs from those values: the sign-in URL
 * for each client language and the serverinfo URL. From maps a ServerEntry onto the constructor,
 * and the constructor ends by building one sign-in URL, so a target too long for the client never
 * gets created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace GarneZo.Launcher.Core;

public sealed class ServerTarget
{
    public const int LoginSlot = 40;

    // The client slices the whole URL through a fixed buffer, so a longer one
    // is silently cut short and login fails with nothing said about why.
    public const int MaxLoginUrl = 39;

    public const string LoginPath = "/m4/";
    public const string ServerInfoPath = "/serverinfo/serverinfo.json";
    public const int DefaultApiPort = 7100;

    public static readonly IReadOnlyDictionary<string, string> LoginCodes =
        new Dictionary<string, string>
        {
            ["en"] = "en", ["ko"] = "ko", ["zh-Hant"] = "tc", ["zh-Hans"] = "sc",
            ["ja"] = "ja", ["th"] = "th", ["es"] = "es", ["pt"] = "pt",
            ["in"] = "in", ["vi"] = "vi", ["de"] = "de", ["ru"] = "ru",
        };

    // A host or an IPv4 literal, never a URL: the launcher composes one and
    // an input that already had one smuggled a path into the client's URL.
    static readonly Regex Label = new("^(?!-)[a-z0-9-]{1,63}(?<!-)$", RegexOptions.CultureInvariant);

    public string Name { get; }
    public string Host { get; }
    public int ApiPort { get; }
    public string LoginScheme { get; }
    public int? LoginPort { get; }
    public IReadOnlyList<string> Allow { get; }

    public ServerTarget(string host, int apiPort = DefaultApiPort,
        string loginScheme = "http", int? loginPort = null,
        string name = "", IEnumerable<string>? allow = null)
    {
        Host = ValidateHost(host);
        ApiPort = ValidatePort(apiPort);
        if (loginScheme is not ("http" or "https"))
            throw new ServerConfigException("loginScheme must be http or https: " + loginScheme);
        LoginScheme = loginScheme;
        int? port = loginPort
            ?? (loginScheme == "http" ? ApiPort : null);
        LoginPort = port is not null && ValidatePort(port.Value) != DefaultPort(loginScheme)
            ? port : null;
        Name = name;
        Allow = (allow ?? Array.Empty<string>()).Select(ValidateAddress).ToList();
        // Every code in LoginCodes is two characters, so any language gives the same length and
        // this one check covers them all.
        LoginUrl("zh-Hant");       // an over-long target is rejected on input
    }

    public static ServerTarget From(ServerEntry entry)
    {
        // Host wins over Address even when it is blank but not null, so a whitespace Host fails
        // here rather than falling back.
        string host = entry.Host ?? entry.Address;
        if (string.IsNullOrWhiteSpace(host))
            throw new ServerConfigException($"server {entry.Name} has no host");
        return new(host, entry.ApiPort ?? DefaultApiPort,
            entry.LoginScheme ?? "http", entry.LoginPort, entry.Name, entry.Allow);
    }

    public string LoginBase => LoginScheme + "://" + Host + (LoginPort is { } p ? ":" + p : "");
    /// <summary>
    /// Always plain http on ApiPort, with the port left out only when it is 80.
    /// </summary>
    public string ServerInfoUrl =>
        "http://" + Host + (ApiPort == 80 ? "" : ":" + ApiPort) + ServerInfoPath;

    /// <summary>
    /// Host is already lowercased by ValidateHost, so comparing against "localhost" exactly is
    /// enough.
    /// </summary>
    public bool IsLoopback =>
        Host == "localhost" || (IPAddress.TryParse(Host, out var ip) && IPAddress.IsLoopback(ip));

    public string LoginUrl(string language)
    {
        if (!LoginCodes.TryGetValue(language, out var code))
            throw new ServerConfigException("not a client language: " + language);
        string url = LoginBase + LoginPath + code;
        if (url.Length > MaxLoginUrl)
            throw new ServerConfigException(
                $"the sign-in URL {url} is {url.Length} characters; the client holds at most " +
                $"{MaxLoginUrl} (host at most {MaxHostLength(LoginScheme, LoginPort)} characters " +
                $"with {LoginScheme}" + (LoginPort is { } p ? " port " + p : "") + ")");
        return url;
    }

    public static int MaxHostLength(string scheme, int? port = null)
    {
        string authority = port is { } p && p != DefaultPort(scheme) ? ":" + p : "";
        // Subtracts "://", any non-default ":port", "/m4/" and the two-character language code.
        // For http with no port: 39 - 7 - 4 - 2 = 26; with port 7100: 26 - 5 = 21; for https: 25.
        return MaxLoginUrl - (scheme.Length + 3) - authority.Length - LoginPath.Length - 2;
    }

    static int DefaultPort(string scheme) => scheme == "https" ? 443 : 80;

    // An IPv4 address with the zeros removed, or a lowercase host name, so
    // each output has exactly one spelling.
    public static string ValidateHost(string host)
    {
        string text = (host ?? "").Trim().ToLowerInvariant().TrimEnd('.');
        if (text.Length == 0) throw new ServerConfigException("the server host is empty");
        // A string of only digits and dots must be a full dotted quad. The split count rejects
        // short forms such as "127.1" that TryParse would accept, and ip.ToString gives the single
        // canonical text.
        if (Regex.IsMatch(text, "^[0-9.]+$"))
        {
            if (!IPAddress.TryParse(text, out var ip) ||
                ip.AddressFamily != AddressFamily.InterNetwork ||
                text.Split('.').Length != 4)
                throw new ServerConfigException("not an IPv4 address: " + host);
            return ip.ToString();
        }
        string[] labels = text.Split('.');
        // 253 is the DNS name limit. An all-digit last label is refused so a malformed number like
        // "1.2.3.4.5" can't pass as a host name.
        if (text.Length > 253 || !labels.All(l => Label.IsMatch(l)) ||
            labels[^1].All(char.IsAsciiDigit))
            throw new ServerConfigException("not a host name or IPv4 address: " + host);
        return text;
    }

    static int ValidatePort(int port)
    {
        // Accepts 1 through 65535.
        if (port is <= 0 or >= 65536)
            throw new ServerConfigException($"not a TCP port: {port}");
        return port;
    }

    static string ValidateAddress(string address)
    {
        // Accepts IPv4 or IPv6 literals and stores each in its canonical text form.
        if (!IPAddress.TryParse(address.Trim(), out var ip))
            throw new ServerConfigException("not an IP address in allow: " + address);
        return ip.ToString();
    }
}
