using System.Text;

namespace GarneZo.Launcher.Core.Tests;

/// <summary>The scan of a built client for official hosts and public IPv4 literals.</summary>
public sealed class OfficialHostsTests : IDisposable
{
    private readonly TempDir _dir = new();

    public void Dispose() => _dir.Dispose();

    [Fact]
    public void ScanTree_reports_hosts_in_ascii_and_utf16_and_skips_exempt_files()
    {
        _dir.Write("c/Engine/Binaries/Win64/Game.dll",
            [.. "url=https://Api.Wemade.com/login\0\0"u8, .. Encoding.Unicode.GetBytes("cdn.wemix.com")]);
        _dir.Write("c/MirMobile/Content/Paks/pakchunk0.pak", "wemade.com"u8.ToArray());
        _dir.Write("c/MirMobile/Content/Paks/GarneZo_P.pak", "wemade.com"u8.ToArray());
        _dir.Write("c/Engine/Binaries/ThirdParty/CEF3/Win64/libcef.dll", "google.com"u8.ToArray());
        _dir.Write("c/Engine/Content/SlateDebug/Fonts/LastResort.ttf", "fonts.apple.com"u8.ToArray());

        var hits = OfficialHosts.ScanTree(_dir.At("c"));

        Assert.Equal([
            ("Engine/Binaries/Win64/Game.dll", "Api.Wemade.com", false),
            ("Engine/Binaries/Win64/Game.dll", "cdn.wemix.com", true),
            ("MirMobile/Content/Paks/GarneZo_P.pak", "wemade.com", false),
        ], hits.Select(h => (h.Path, h.Host, h.Utf16)));
        Assert.Empty(OfficialHosts.ScanTree(_dir.At("missing")));
    }

    [Theory]
    [InlineData("see mygoogle.com now", "")]
    [InlineData("at wemix.com. end", "wemix.com")]
    [InlineData("wemix.comx", "")]
    [InlineData("https://type.googleapis.com/x", "")]
    [InlineData("wemade.com Co., Ltd.", "")]
    [InlineData("ip 1.2.3.4. end", "1.2.3.4")]
    [InlineData("10.1.2.3", "")]
    [InlineData("999.1.2.3", "")]
    [InlineData("01.2.3.4", "")]
    [InlineData("1.2.3.4.5", "")]
    [InlineData("2.5.4.3", "")]
    [InlineData("version=1.2.3.4", "")]
    [InlineData("-1.2.3.4", "")]
    [InlineData("\u0001\u0000\u00071.2.3.4\u0000\u0000", "")]
    public void Scan_reports_only_real_hosts_and_addresses(string text, string host)
    {
        var hits = OfficialHosts.Scan(Encoding.ASCII.GetBytes(text)).Select(h => h.Host);
        Assert.Equal(host.Length == 0 ? [] : [host], hits);
    }
}
