using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Belverex.Core;

/// Talks to a Belverex server: signs people in, streams answers, and tells us
/// what sign-in methods the server offers.
public sealed class BelverexClient
{
    private readonly HttpClient _http;
    private readonly string _deviceName;
    private readonly string _platform;

    public BelverexClient(HttpClient http, string deviceName, string platform = "windows")
    {
        _http = http;
        _deviceName = deviceName;
        _platform = platform;
    }

    /// Which sign-in methods this server offers.
    public async Task<ServerFeatures> FeaturesAsync(string server, CancellationToken ct = default) =>
        Decode<ServerFeatures>(await SendAsync(HttpMethod.Get, server, "auth/config", null, null, ct));

    // --- Authentication --------------------------------------------------

    public async Task<Session> LoginAsync(string server, string email, string password,
                                          CancellationToken ct = default) =>
        Decode<Session>(await PostAppAsync(server, "auth/login",
            new() { ["email"] = email, ["password"] = password }, ct));

    /// Emails a one-time code and returns what the code is for.
    public async Task<string> SendCodeAsync(string server, string email, CancellationToken ct = default)
    {
        var json = await PostAppAsync(server, "auth/code", new() { ["email"] = email }, ct);
        // A reply without a "purpose" string is treated as "login".
        return JsonNode.Parse(json)?["purpose"]?.GetValue<string>() ?? "login";
    }

    /// Trades an emailed code for a session. `verify` completes registration.
    public async Task<Session> SignInWithCodeAsync(string server, string email, string code,
                                                   bool verify, CancellationToken ct = default) =>
        Decode<Session>(await PostAppAsync(server, verify ? "auth/verify" : "auth/code/verify",
            new() { ["email"] = email, ["code"] = code }, ct));

    /// Links a computer to an account using a pairing code.
    public async Task<Session> PairAsync(string server, string code,
                                         CancellationToken ct = default) =>
        Decode<Session>(await PostAppAsync(server, "auth/pair",
            new() { ["code"] = code.Trim().ToUpperInvariant() }, ct));

    /// Finishes a new account made through Google, redeeming the invite.
    public async Task<Session> CompleteSocialAsync(string server, string ticket, string invite,
                                                   CancellationToken ct = default) =>
        Decode<Session>(await PostAppAsync(server, "auth/social/complete",
            new() { ["ticket"] = ticket, ["invite"] = invite }, ct));

    /// Where to send the browser for Google sign-in.
    public static string GoogleStartUrl(string server) =>
        Trim(server) + "/auth/google/start?client=app";

    public async Task<User> MeAsync(AgentConfig cfg, CancellationToken ct = default)
    {
        var json = await SendAsync(HttpMethod.Get, cfg.ServerUrl, "v1/me", cfg.Token, null, ct);
        // The user is nested under "user" in the reply, unlike the other calls, which decode the
        // whole body.
        return JsonSerializer.Deserialize<User>(JsonNode.Parse(json)!["user"])!;
    }

    /// A fresh token for linking another machine to this account.
    public async Task<Pairing> NewPairingCodeAsync(AgentConfig cfg, CancellationToken ct = default) =>
        Decode<Pairing>(await SendAsync(HttpMethod.Post, cfg.ServerUrl, "v1/pairing", cfg.Token, "{}", ct));

    /// Forgets this computer on the server as well. Best effort: any failure is ignored.
    public async Task SignOutAsync(AgentConfig cfg, CancellationToken ct = default)
    {
        try
        {
            var list = await SendAsync(HttpMethod.Get, cfg.ServerUrl, "v1/devices", cfg.Token, null, ct);
            // Signing out deletes only the device the server marks as current; with no "current"
            // id nothing is deleted.
            var current = JsonNode.Parse(list)?["current"]?.GetValue<int?>();
            if (current is { } id)
                await SendAsync(HttpMethod.Delete, cfg.ServerUrl, $"v1/devices/{id}", cfg.Token, null, ct);
        }
        catch (Exception) { /* signing out shouldn't fail because the network did */ }
    }

    // --- Asking ----------------------------------------------------------

    /// Asks a question and yields answers as they arrive.
    public async IAsyncEnumerable<AskEvent> AskAsync(
        AgentConfig cfg, AskRequest body, [EnumeratorCancellation] CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, Trim(cfg.ServerUrl) + "/v1/ask")
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
        };
        req.Headers.Authorization = new("Bearer", cfg.Token);
        req.Headers.Accept.Add(new("text/event-stream"));

        // ResponseHeadersRead returns once headers arrive, so events can be yielded while the body
        // is still streaming; a buffered read would hold every answer until the server closed the
        // stream.
        using var res = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!res.IsSuccessStatusCode)
            throw Failure((int)res.StatusCode, await res.Content.ReadAsStringAsync(ct));

        // Owned by the iterator so it is released when the caller stops reading.
        using var reader = new StreamReader(await res.Content.ReadAsStreamAsync(ct));
        var evName = "message";
        // Blank separator lines match neither prefix and are passed over; the loop ends when
        // ReadLineAsync returns null at end of stream.
        while (await reader.ReadLineAsync(ct) is { } line)
        {
            // The event name persists across data lines until the next "event:" line, so several
            // data lines after one "event: delta" each parse as deltas; it starts as "message",
            // which Parse maps to null.
            if (line.StartsWith("event:")) { evName = line[6..].Trim(); continue; }
            if (!line.StartsWith("data:")) continue;
            // Only the text after "data:" is trimmed and parsed, so an unknown event name or
            // non-JSON data is skipped here rather than ending the stream.
            if (Parse(evName, line[5..].Trim()) is { } ev) yield return ev;
        }
    }

    /// Decodes one Server-Sent Event. String fields default to empty, and data
    /// that isn't JSON or an unknown event yields null.
    public static AskEvent? Parse(string ev, string data)
    {
        JsonNode? o;
        try { o = JsonNode.Parse(data); }
        catch (JsonException) { return null; }

        // Missing keys read as empty strings, so a delta with no "t" yields an empty piece of
        // text.
        string S(string k) => o?[k]?.GetValue<string>() ?? "";

        return ev switch
        {
            "route" => new AskEvent.Route(S("route"), S("source")),
            "delta" => new AskEvent.Delta(S("t")),
            "reset" => new AskEvent.Reset(),
            "link" => new AskEvent.Link(S("url")),
            "done" => new AskEvent.Done(o?["ms"]?.GetValue<int>() ?? 0, S("route")),
            "error" => new AskEvent.Failure(S("message")),
            _ => null,
        };
    }

    /// Turns a failed status into something safe to show.
    public static BelverexException Failure(int status, string body)
    {
        JsonNode? o = null;
        // A body that isn't JSON leaves o null, so only the status decides the message.
        try { o = JsonNode.Parse(body); } catch (JsonException) { }

        var code = o?["error"]?.GetValue<string>();
        var message = status switch
        {
            401 when code is null or "unauthorized" => "This computer is signed out. Open Pelmeto and sign in again.",
            402 => o?["state"]?.GetValue<string>() == "expired"
                ? "Your free trial has ended. Invite a friend or upgrade in Pelmeto on the web."
                : "You've reached today's limit. It resets at midnight.",
            _ => code ?? $"Server returned HTTP {status}",
        };
        return new BelverexException(status, message);
    }

    // --- Plumbing --------------------------------------------------------

    private static string Trim(string server) => server.Trim().TrimEnd('/');

    /// Refuses an empty body rather than defaulting it.
    private static T Decode<T>(string json) =>
        JsonSerializer.Deserialize<T>(json) ?? throw new BelverexException(0, "Empty reply from the server");

    private Task<string> PostAppAsync(string server, string path,
                                      Dictionary<string, string> body, CancellationToken ct)
    {
        // These keys are written into the caller's dictionary after its own entries, so a caller
        // key named client, platform or name is overwritten.
        body["client"] = "app";
        body["platform"] = _platform;
        body["name"] = _deviceName;
        return SendAsync(HttpMethod.Post, server, path, null, JsonSerializer.Serialize(body), ct);
    }

    private async Task<string> SendAsync(HttpMethod method, string server, string path,
                                         string? token, string? json, CancellationToken ct)
    {
        if (!Uri.TryCreate(Trim(server) + "/" + path, UriKind.Absolute, out var url)
            || url.Scheme is not ("http" or "https"))
            throw new BelverexException(0, "Enter a server address such as https://assistant.example");

        using var req = new HttpRequestMessage(method, url);
        if (token is not null) req.Headers.Authorization = new("Bearer", token);
        if (json is not null) req.Content = new StringContent(json, Encoding.UTF8, "application/json");

        using var res = await _http.SendAsync(req, ct);
        // The body is read before the status check so that Failure can pull the error code out of
        // it.
        var body = await res.Content.ReadAsStringAsync(ct);
        if (!res.IsSuccessStatusCode) throw Failure((int)res.StatusCode, body);
        return body;
    }
}
