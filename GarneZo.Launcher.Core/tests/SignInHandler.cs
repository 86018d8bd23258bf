using System.Net;

namespace GarneZo.Launcher.Core.Tests;

/// <summary>
/// Answers requests from a script and records what was sent, so the clients' classification
/// (sign-in, probes, news and art) is tested without any network.
/// </summary>
internal sealed class SignInHandler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
    public List<(HttpMethod Method, string Url, string? Body)> Sent { get; } = [];

    /// <summary>A client whose every request gets this status and body.</summary>
    public static HttpClient Client(HttpStatusCode status, string body, out SignInHandler handler)
    {
        handler = new SignInHandler(_ => new HttpResponseMessage(status) { Content = new StringContent(body) });
        return new HttpClient(handler);
    }

    /// <summary>A client whose every request fails with this exception.</summary>
    public static HttpClient Throwing(Exception error) => new(new SignInHandler(_ => throw error));

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // The body is read here because the caller disposes the content once the request ends.
        Sent.Add((request.Method, request.RequestUri!.ToString(),
            request.Content is null ? null : await request.Content.ReadAsStringAsync(ct)));
        ct.ThrowIfCancellationRequested();
        return answer(request);
    }
}
