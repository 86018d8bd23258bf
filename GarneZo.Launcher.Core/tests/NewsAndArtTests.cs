using System.Net;

namespace GarneZo.Launcher.Core.Tests;

public sealed class NewsAndArtTests : IDisposable
{
    readonly string _data = Path.Combine(Path.GetTempPath(), "gz-news-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_data)) Directory.Delete(_data, true);
    }

    const string Site = """
        [{"id":"patch 2","title":"Patch","date":"2024-05-02","body":["First.","Second."],
          "i18n":{"ko":{"title":"패치"},"ja":"x"}},
         {"title":"Old","date":"2024-01-01","summary":"S","body":"B","url":"/events/old.html"},
         {"title":"","date":"2025-01-01"}, 7]
        """;

    [Fact]
    public async Task News_loads_from_the_site_caches_it_and_links_on_the_site()
    {
        var http = new HttpClient(new SignInHandler(r => r.RequestUri!.ToString() == LauncherConfig.SiteUrl + LauncherConfig.NewsPath
            ? Ok(Site) : new HttpResponseMessage(HttpStatusCode.NotFound)));
        var (items, source) = await NewsFeed.LoadAsync(http, LauncherConfig.SiteUrl, _data, null);

        Assert.Equal(NewsSource.Site, source);
        Assert.Equal(["Patch", "Old"], items.Select(i => i.Title));
        Assert.Equal(("First.", "S"), (items[0].Body, items[1].Body));
        Assert.Equal(Site, File.ReadAllText(Path.Combine(_data, NewsFeed.CachePath)));
        Assert.Equal(new NewsItem("패치", "First."), items[0].In("ko") with { Date = null, I18n = null, Id = null });
        Assert.Same(items[0], items[0].In("ja"));
        Assert.Equal("https://game-portal.example/news.html?lang=ko#patch%202",
            NewsFeed.ArticleUri(items[0], "ko", LauncherConfig.SiteUrl)?.AbsoluteUri);
        Assert.Equal("https://game-portal.example/events/old.html",
            NewsFeed.ArticleUri(items[1], "xx", LauncherConfig.SiteUrl)?.AbsoluteUri);
    }

    [Fact]
    public async Task News_falls_back_to_cache_then_bundled_then_nothing()
    {
        const string bundled = """{"Items":[{"Title":"Bundled","Body":"b"}]}""";
        var down = new HttpClient(new SignInHandler(_ => throw new HttpRequestException("offline")));
        Assert.Equal(("Bundled", NewsSource.Bundled), Titles(await NewsFeed.LoadAsync(down, LauncherConfig.SiteUrl, _data, bundled)));
        Assert.Equal(NewsSource.None, (await NewsFeed.LoadAsync(null, null, _data, "{broken")).Source);

        var good = new HttpClient(new SignInHandler(_ => Ok(Site)));
        await NewsFeed.LoadAsync(good, LauncherConfig.SiteUrl, _data, bundled);
        // A feed that does not parse leaves the cache as it was.
        var garbled = new HttpClient(new SignInHandler(_ => Ok("<html>")));
        Assert.Equal(("Patch,Old", NewsSource.Cache), Titles(await NewsFeed.LoadAsync(garbled, LauncherConfig.SiteUrl, _data, bundled)));
        Assert.Equal(NewsSource.Cache, (await NewsFeed.LoadAsync(down, LauncherConfig.SiteUrl, _data, bundled)).Source);
    }

    [Fact]
    public void Parse_sorts_by_date_with_undated_last_and_reads_the_bundled_shape()
    {
        var items = NewsFeed.Parse("""{"items":[{"title":"U"},{"title":"A","date":"2024-01-02"},{"title":"B","date":"2024-03-01"}]}""");
        Assert.Equal(["B", "A", "U"], items.Select(i => i.Title));
        Assert.Empty(NewsFeed.Parse("null"));
        Assert.ThrowsAny<System.Text.Json.JsonException>(() => NewsFeed.Parse("\"text\""));
    }

    [Theory]
    [InlineData("https://evil.test/x", null)]
    [InlineData("http://game-portal.example/x", null)]
    [InlineData("//cdn.game-portal.example/x", "https://cdn.game-portal.example/x")]
    public void Article_links_leaving_the_site_are_dropped(string url, string? expected) =>
        Assert.Equal(expected, NewsFeed.ArticleUri(new NewsItem("t", "b", Url: url), "en", LauncherConfig.SiteUrl)?.AbsoluteUri);

    [Theory]
    [InlineData("https://game-portal.example/a", true)]
    [InlineData("https://News.Game-Portal.Example./a", true)]
    [InlineData("http://game-portal.example/a", false)]
    [InlineData("https://game-portal.example:8443/a", false)]
    [InlineData("https://user@game-portal.example/a", false)]
    [InlineData("https://xgame-portal.example/a", false)]
    [InlineData("https://game-portal.example.evil.test/a", false)]
    public void Site_links_allow_the_site_domain_and_its_subdomains(string url, bool allowed) =>
        Assert.Equal(allowed, SiteLinks.IsAllowed(new Uri(url)));

    [Fact]
    public async Task Art_syncs_every_file_once_into_the_data_folder()
    {
        var asked = new List<string>();
        var http = new HttpClient(new SignInHandler(r => { asked.Add(r.RequestUri!.AbsolutePath); return Ok(Image(r.RequestUri.AbsolutePath)); }));
        var now = DateTime.UtcNow;

        Assert.Equal(RemoteArt.Files.Count, await RemoteArt.SyncAsync(http, LauncherConfig.SiteUrl, _data, now));
        Assert.Contains("/assets/official/classes/portrait-8.png", asked);
        var home = RemoteArt.LocalPath(_data, RemoteArt.HomeKeyArt[0]);
        Assert.Equal(Image(".jpg"), File.ReadAllBytes(home));
        Assert.Empty(Directory.GetFiles(_data, "*.part", SearchOption.AllDirectories));

        Assert.Equal(0, await RemoteArt.SyncAsync(http, LauncherConfig.SiteUrl, _data, now));
        Assert.Equal(RemoteArt.Files.Count, await RemoteArt.SyncAsync(http, LauncherConfig.SiteUrl, _data, now + RemoteArt.MaxAge + TimeSpan.FromMinutes(1)));
    }

    [Fact]
    public async Task Art_keeps_the_last_good_copy_when_a_fetch_is_refused()
    {
        var now = DateTime.UtcNow;
        await RemoteArt.SyncAsync(new HttpClient(new SignInHandler(r => Ok(Image(r.RequestUri!.AbsolutePath)))), LauncherConfig.SiteUrl, _data, now);
        var later = now + RemoteArt.MaxAge + TimeSpan.FromMinutes(1);
        Func<HttpResponseMessage>[] bad =
        [
            () => new(HttpStatusCode.NotFound),
            () => Ok("<html>not an image</html>"u8.ToArray()),
            () => Ok(new byte[RemoteArt.MaxBytes + 1]),
        ];
        foreach (var reply in bad)
            Assert.Equal(0, await RemoteArt.SyncAsync(new HttpClient(new SignInHandler(_ => reply())), LauncherConfig.SiteUrl, _data, later));
        Assert.Equal(0, await RemoteArt.SyncAsync(new HttpClient(new SignInHandler(_ => throw new HttpRequestException())), LauncherConfig.SiteUrl, _data, later));
        Assert.Equal(Image(".png"), File.ReadAllBytes(RemoteArt.LocalPath(_data, "classes/emblem-1.png")));
        Assert.Equal(0, await RemoteArt.SyncAsync(new HttpClient(new SignInHandler(r => Ok(Image(r.RequestUri!.AbsolutePath)))), "https://other.test/", _data, later));
    }

    [Theory]
    [InlineData("keyart/a-1.jpg", "https://game-portal.example/base/assets/official/keyart/a-1.jpg")]
    [InlineData("Keyart/a.JPG", null)]
    [InlineData("keyart/a/b.jpg", null)]
    [InlineData("classes/../x.png", null)]
    [InlineData("other/a.png", null)]
    public void Art_paths_stay_under_the_two_art_folders(string relative, string? expected) =>
        Assert.Equal(expected, RemoteArt.UriOf("https://game-portal.example/base", relative)?.AbsoluteUri);

    static (string, NewsSource) Titles((List<NewsItem> Items, NewsSource Source) r) => (string.Join(",", r.Items.Select(i => i.Title)), r.Source);

    static byte[] Image(string path) => path.EndsWith(".png")
        ? [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1] : [0xFF, 0xD8, 0xFF, 1];

    static HttpResponseMessage Ok(string body) => new(HttpStatusCode.OK) { Content = new StringContent(body) };
    static HttpResponseMessage Ok(byte[] body) => new(HttpStatusCode.OK) { Content = new ByteArrayContent(body) };
}
