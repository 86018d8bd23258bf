namespace GarneZo.Launcher.Core.Tests;

public sealed class ServerAndSettingsTests : IDisposable
{
    /// <summary>
    /// Each test gets its own folder under the temp path, deleted with everything in it afterwards.
    /// </summary>
    readonly string _dir = Path.Combine(Path.GetTempPath(), "gz-cfg-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    const string Bundled = """{"servers":[{"name":"Bundled","address":"bundled.game.test"}]}""";

    [Fact]
    public void Server_list_prefers_the_tree_copy_and_builds_the_sign_in_url()
    {
        // "host" wins over "address". The host is lowercased and its trailing dot dropped, and
        // allow entries are trimmed.
        WriteTree("""{"servers":[{"name":"Main","address":"old.game.test","host":"Play.Game.Test.","apiPort":7200,"allow":[" 192.0.2.7 "]}]}""");
        var entry = ServerList.Load(_dir, Bundled).First();
        var server = ServerTarget.From(entry);

        Assert.Equal(("Main", "play.game.test", 7200), (server.Name, server.Host, server.ApiPort));
        // The language goes into the path as a short code: zh-Hant becomes tc.
        Assert.Equal("http://play.game.test:7200/m4/tc", server.LoginUrl("zh-Hant"));
        Assert.Equal("http://play.game.test:7200/serverinfo/serverinfo.json", server.ServerInfoUrl);
        Assert.Equal(["192.0.2.7"], server.Allow);
        Assert.False(server.IsLoopback);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("""{"servers":[]}""")]
    [InlineData("{broken")]
    public void Server_list_falls_back_to_the_bundled_copy(string? tree)
    {
        // A missing file, an empty list and unparseable JSON all fall back to the bundled list.
        if (tree is not null) WriteTree(tree);
        Assert.Equal("Bundled", ServerList.Load(_dir, Bundled).Single().Name);
        // When the bundled copy is itself broken or absent, the result is an empty list, not an
        // exception.
        Assert.Empty(ServerList.Load(_dir, "{broken"));
        Assert.Empty(ServerList.Load(_dir, null));
    }

    [Theory]
    [InlineData("http", null, "http://a.test:7100/m4/en")]
    [InlineData("http", 80, "http://a.test/m4/en")]
    [InlineData("https", null, "https://a.test/m4/en")]
    [InlineData("https", 8443, "https://a.test:8443/m4/en")]
    public void Login_url_carries_a_port_only_when_it_is_not_the_scheme_default(string scheme, int? port, string url) =>
        Assert.Equal(url, new ServerTarget("a.test", loginScheme: scheme, loginPort: port).LoginUrl("en"));

    [Fact]
    public void Login_url_longer_than_the_client_slot_is_refused_on_input()
    {
        Assert.Equal(21, ServerTarget.MaxHostLength("http", 7100));
        Assert.Equal(26, ServerTarget.MaxHostLength("http"));
        var fits = new ServerTarget(new string('h', 16) + ".test");
        Assert.Equal(ServerTarget.MaxLoginUrl, fits.LoginUrl("en").Length);
        var e = Assert.Throws<ServerConfigException>(() => new ServerTarget(new string('h', 17) + ".test"));
        Assert.Contains("at most 21", e.Message);
        // "fr" is not a known language, so building its URL throws.
        Assert.Throws<ServerConfigException>(() => fits.LoginUrl("fr"));
    }

    [Theory]
    [InlineData(" Example.COM. ", "example.com")]
    [InlineData("127.0.0.1", "127.0.0.1")]
    [InlineData("1.2.3", null)]
    [InlineData("300.1.1.1", null)]
    [InlineData("", null)]
    [InlineData("a..test", null)]
    [InlineData("-a.test", null)]
    [InlineData("host.123", null)]
    [InlineData("http://a.test/x", null)]
    public void Host_is_one_spelling_of_a_name_or_an_ipv4_address(string host, string? expected)
    {
        // Names are trimmed, lowercased and lose a trailing dot. A name whose last label is all
        // digits is refused, so "1.2.3" cannot pass as a name.
        if (expected is null) Assert.Throws<ServerConfigException>(() => ServerTarget.ValidateHost(host));
        else Assert.Equal(expected, ServerTarget.ValidateHost(host));
    }

    [Fact]
    public void Server_settings_out_of_range_are_refused()
    {
        Assert.Throws<ServerConfigException>(() => new ServerTarget("a.test", apiPort: 0));
        Assert.Throws<ServerConfigException>(() => new ServerTarget("a.test", loginPort: 65536));
        Assert.Throws<ServerConfigException>(() => new ServerTarget("a.test", loginScheme: "ftp"));
        // The allow list takes addresses, not host names.
        Assert.Throws<ServerConfigException>(() => new ServerTarget("a.test", allow: ["a.test"]));
        Assert.Throws<ServerConfigException>(() => ServerTarget.From(new ServerEntry("None", Address: " ")));
        Assert.True(new ServerTarget("localhost").IsLoopback);
    }

    [Fact]
    public void Settings_save_and_load_back_without_the_session_flag()
    {
        var path = Path.Combine(_dir, "a", "settings.json");
        // A missing file loads as defaults.
        Assert.Equal(new LauncherSettings(), LauncherSettings.Load(path));
        new LauncherSettings { Language = "ja", ResX = 1920, MinimizeToTrayOnPlay = false, ProtocolKeyRequired = false }.Save(path);
        var back = LauncherSettings.Load(path);
        // ProtocolKeyRequired was saved as false but loads as true, because it is never written to
        // the file.
        Assert.Equal(("ja", 1920, false, true), (back.Language, back.ResX, back.MinimizeToTrayOnPlay, back.ProtocolKeyRequired));
        Assert.DoesNotContain("protocolKeyRequired", File.ReadAllText(path), StringComparison.OrdinalIgnoreCase);

        File.WriteAllText(path, "{broken");
        // An unreadable file loads as defaults rather than throwing.
        Assert.Equal(new LauncherSettings(), LauncherSettings.Load(path));
    }

    [Fact]
    public void Validate_names_each_bad_field()
    {
        // 640 and 4320 pass, while 7681 and 359 fail. Language codes are case sensitive, so "EN"
        // fails.
        Assert.Empty(new LauncherSettings { ResX = 640, ResY = 4320 }.Validate());
        Assert.Equal(["Language", "ResX", "ResY", "GameLanguage"],
            new LauncherSettings { Language = "EN", ResX = 7681, ResY = 359, GameLanguage = "fr" }.Validate());
    }

    [Fact]
    public void Language_pick_saves_refuses_unknown_codes_and_reports_a_failed_save()
    {
        var path = Path.Combine(_dir, "settings.json");
        var settings = new LauncherSettings();
        // An unknown code returns null and writes nothing.
        Assert.Null(settings.PickLanguage("fr", path));
        Assert.False(File.Exists(path));

        var pick = settings.PickLanguage("ko", path)!;
        Assert.Null(pick.SaveError);
        Assert.Equal("ko", LauncherSettings.Load(path).Language);

        var blocked = Path.Combine(path, "settings.json");   // a file stands where its folder would be
        var failed = settings.PickLanguage("th", blocked)!;
        Assert.IsAssignableFrom<IOException>(failed.SaveError);
        // The returned settings carry the pick even though the save failed. The caller's object
        // keeps "en".
        Assert.Equal(("th", "en"), (failed.Settings!.Language, settings.Language));
    }

    void WriteTree(string json)
    {
        var path = Path.Combine(_dir, ServerList.TreePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, json);
    }
}
