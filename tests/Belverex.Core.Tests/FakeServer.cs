using System.Net;

namespace Belverex.Core.Tests;

/// An HttpMessageHandler that answers as the server does: each reply is keyed by method and path,
/// and every request is recorded. A request it has no reply for fails as a network error.
public sealed class FakeServer(params (string Route, int Status, string Body)[] replies) : HttpMessageHandler
{
    public sealed record Request(string Route, string? Token, string? Accept, string? Body);

    public List<Request> Requests { get; } = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, CancellationToken ct)
    {
        var route = $"{req.Method} {req.RequestUri!.AbsolutePath}";
        Requests.Add(new(route, req.Headers.Authorization?.Parameter, req.Headers.Accept.ToString(),
            req.Content is null ? null : await req.Content.ReadAsStringAsync(ct)));
        var (_, status, body) = replies.FirstOrDefault(r => r.Route == route);
        if (body is null) throw new HttpRequestException("network down");
        return new HttpResponseMessage((HttpStatusCode)status) { Content = new StringContent(body) };
    }
}
