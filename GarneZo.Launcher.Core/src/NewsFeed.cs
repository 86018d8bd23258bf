using System.Net.Http;
using System.Text.Json;

namespace GarneZo.Launcher.Core;

/// <summary>A news item's translated text.</summary>
public sealed record NewsText(string? Title = null, string? Body = null, string? Tag = null);

/// <summary>A news item; <see cref="I18n"/> carries the translations by language.</summary>
public sealed record NewsItem(
	string Title,
	string Body,
	string? Date = null,
	string? Tag = null,
	string? Url = null,
	Dictionary<string, NewsText>? I18n = null,
	string? Id = null)
{
	/// <summary>The item in the given language, falling back to the original field by field.</summary>
	public NewsItem In(string language) =>
		I18n == null || !I18n.TryGetValue(language, out var text)
			? this
			: this with { Title = text.Title ?? Title, Body = text.Body ?? Body, Tag = text.Tag ?? Tag };
}

/// <summary>The <c>{"Items":[...]}</c> shape of the bundled list.</summary>
public sealed class NewsDocument
{
	public List<NewsItem> Items { get; set; } = new List<NewsItem>();
}

/// <summary>
/// News read from content/news.json;
/// falls back to the local cache, then to the bundled list, without a network.
/// </summary>
public static class NewsFeed
{
	/// <summary>File under DataDir, path included.</summary>
	public const string CachePath = "news/news.json";

	/// <summary>
	/// Reads an export. Two shapes are accepted: an array of news items (the site feed) or
	/// <c>{"Items":[...]}</c> (the bundled list). Entries without a title are dropped; sorted by date, newest first.
	/// </summary>
	/// <exception cref="JsonException">Unusable JSON.</exception>
	public static List<NewsItem> Parse(string json)
	{
		using var doc = JsonDocument.Parse(json);
		// An array root is the site feed. Any other root goes to the bundled-list shape: a literal
		// null gives an empty list, and a non-object root throws JsonException.
		var items = doc.RootElement.ValueKind switch
		{
			JsonValueKind.Array =>
				doc.RootElement.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.Object).Select(FromSite).ToList(),
			// Names are matched ignoring case, so the documented "Items" binds as well as "items".
			_ => JsonSerializer.Deserialize<NewsDocument>(json, JsonSerializerOptions.Web)?.Items ?? new List<NewsItem>(),
		};

		// Dates are compared as plain strings, so the order is chronological only when every date
		// uses one fixed-width format such as yyyy-MM-dd. Undated items compare as "" and sort
		// last.
		return items
			.Where(i => !string.IsNullOrWhiteSpace(i.Title))
			.OrderByDescending(i => i.Date ?? "", StringComparer.Ordinal)
			.ToList();
	}

	/// <summary>
	/// Missing keys and non-string values, including numbers and JSON null, both come back as null.
	/// </summary>
	private static string? Str(JsonElement e, string name) =>
		e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

	/// <summary>
	/// The feed's summary: <c>summary</c> if the export provides one, otherwise
	/// the first paragraph of the body.
	/// </summary>
	private static string? Summary(JsonElement e)
	{
		var s = Str(e, "summary");
		if (!string.IsNullOrEmpty(s)) return s;
		// A string body is returned whole. For an array body, the first string element is used and
		// other kinds are skipped. An empty array gives null.
		if (!e.TryGetProperty("body", out var body)) return null;
		if (body.ValueKind == JsonValueKind.String) return body.GetString();
		return body.ValueKind == JsonValueKind.Array
			? body.EnumerateArray().Where(p => p.ValueKind == JsonValueKind.String).Select(p => p.GetString()).FirstOrDefault()
			: null;
	}

	/// <summary>A news item of the site feed, as read from a JSON entry.</summary>
	private static NewsItem FromSite(JsonElement e)
	{
		// This stays null when there is no i18n object, so In returns the item unchanged.
		Dictionary<string, NewsText>? translations = null;
		if (e.TryGetProperty("i18n", out var i18n) && i18n.ValueKind == JsonValueKind.Object)
		{
			translations = new Dictionary<string, NewsText>(StringComparer.Ordinal);
			// Languages whose value is not an object are dropped. If a language name repeats, the
			// last entry wins.
			foreach (var lang in i18n.EnumerateObject().Where(p => p.Value.ValueKind == JsonValueKind.Object))
				translations[lang.Name] = new NewsText(Str(lang.Value, "title"), Summary(lang.Value), Str(lang.Value, "tag"));
		}

		// A missing title becomes "", which makes Parse drop the entry.
		return new NewsItem(
			Title: Str(e, "title") ?? "",
			Body: Summary(e) ?? "",
			Date: Str(e, "date"),
			Tag: Str(e, "tag"),
			Url: Str(e, "url"),
			I18n: translations,
			Id: Str(e, "id"));
	}

	/// <summary>The feed URL: the normalized site URL, followed by content/news.json.</summary>
	public static Uri NewsUri(string siteUrl) => new(Updater.NormalizeBase(siteUrl), LauncherConfig.NewsPath);

	/// <summary>The site feed (then cached), else the local cache, else the bundled list; an empty list as a last resort.</summary>
	public static async Task<(List<NewsItem> Items, NewsSource Source)> LoadAsync(
		HttpClient? http, string? siteUrl, string dataDir, string? bundledJson, CancellationToken ct = default)
	{
		var cache = PathUtil.Combine(dataDir, CachePath);
		if (http != null && !string.IsNullOrWhiteSpace(siteUrl))
		{
			try
			{
				var json = await http.GetStringAsync(NewsFeed.NewsUri(siteUrl), ct);
				// The feed is parsed before the cache is written, so a feed that does not parse
				// never overwrites a cache that does.
				var fresh = NewsFeed.Parse(json);
				try
				{
					Directory.CreateDirectory(Path.GetDirectoryName(cache)!);
					await File.WriteAllTextAsync(cache, json, ct);
				}
				catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
				return (fresh, NewsSource.Site);
			}
			catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or IOException or UnauthorizedAccessException or UriFormatException or ArgumentException) { }
		}

		try
		{
			if (File.Exists(cache))
				return (NewsFeed.Parse(await File.ReadAllTextAsync(cache, ct)), NewsSource.Cache);
		}
		catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException) { }

		try
		{
			if (bundledJson != null) return (NewsFeed.Parse(bundledJson), NewsSource.Bundled);
		}
		catch (JsonException) { }

		// Nothing worked: the caller gets an empty list tagged None rather than an exception.
		return (new List<NewsItem>(), NewsSource.None);
	}

	/// <summary>
	/// The page the item opens: the raw <c>url</c>, or news.html#id (+ ?lang).
	/// Null if the URL falls outside <see cref="SiteLinks.IsAllowed"/>.
	/// </summary>
	public static Uri? ArticleUri(NewsItem item, string language, string siteUrl)
	{
		try
		{
			var @base = Updater.NormalizeBase(siteUrl);
			Uri u;
			if (!string.IsNullOrWhiteSpace(item.Url))
			{
				// A relative url resolves against the site base. An absolute url replaces the base
				// entirely, which is why the check below applies to both branches.
				u = new Uri(@base, item.Url.Trim());
			}
			else
			{
				// Only known languages are added to the query, and they are escaped.
				var qs = LauncherSettings.Languages.Contains(language) ? "?lang=" + Uri.EscapeDataString(language) : "";
				var frag = string.IsNullOrWhiteSpace(item.Id) ? "" : "#" + Uri.EscapeDataString(item.Id.Trim());
				u = new Uri(@base, LauncherConfig.NewsPage + qs + frag);
			}
			return SiteLinks.IsAllowed(u) ? u : null;
		}
		catch (Exception ex) when (ex is UriFormatException or ArgumentException) { return null; }
	}
}
