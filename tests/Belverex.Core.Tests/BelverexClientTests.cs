/*
 * Checks BelverexClient against FakeServer, which answers from canned replies keyed by method and
 * path and records each request's route, bearer token, Accept header and body. Connect builds a
 * client named "desk" on "linux" over that handler, so each test can assert both what the client
 * parsed and exactly what it sent, and in what order. The cases cover each sign-in route, the
 * calls that need a token, the reading of server-sent events for ask, how failed replies become
 * BelverexException messages, and the refusal of addresses that are not HTTP.
 */
using System.Text.Json;

namespace Belverex.Core.Tests;

public class BelverexClientTests
{
    private const string Server = "http://server.test/ ";
    private const string UserJson = """
        {"email":"ann@example.com","plan":"free","role":"user","trial":{"state":"active","days_left":14,"quota":5}}
        """;
    private const string SessionJson = $$"""{"token":"t1","user":{{UserJson}}}""";
    /// <summary>
    /// Tests that need a token use this config, and then check that "tok" reached the Authorization
    /// header.
    /// </summary>
    private static readonly AgentConfig Cfg = new("http://server.test", "tok", "ann@example.com");

    /// <summary>
    /// With no replies given, every request is still recorded but then fails as a network error.
    /// </summary>
    private static (BelverexClient Client, FakeServer Server) Connect(params (string, int, string)[] replies)
    {
        var server = new FakeServer(replies);
        return (new BelverexClient(new HttpClient(server), "desk", "linux"), server);
    }

    /// <summary>
    /// Every field the client sends must be a JSON string, or this deserialization fails.
    /// </summary>
    private static Dictionary<string, string> BodyOf(FakeServer.Request r) =>
        JsonSerializer.Deserialize<Dictionary<string, string>>(r.Body!)!;

    [Fact]
    public async Task FeaturesReadsTheSignInMethods()
    {
        // The reply's invite_only is read into the third value of ServerFeatures.
        var (client, server) = Connect(("GET /auth/config", 200, """{"google":true,"email":false,"invite_only":true}"""));
        Assert.Equal(new ServerFeatures(true, false, true), await client.FeaturesAsync(Server));
        Assert.Equal("GET /auth/config", Assert.Single(server.Requests).Route);
    }

    [Fact]
    public async Task LoginSendsCredentialsAndThisComputer()
    {
        var (client, server) = Connect(("POST /auth/login", 200, SessionJson));
        var session = await client.LoginAsync(Server, "ann@example.com", "secret");
        Assert.Equal("t1", session.Token);
        Assert.Equal("ann@example.com", session.User.Email);
        // The comparison covers the whole dictionary, so the client sends exactly these five
        // fields: "client" is always "app", and name and platform come from the constructor.
        Assert.Equal(new Dictionary<string, string>
        {
            ["email"] = "ann@example.com", ["password"] = "secret", ["client"] = "app", ["platform"] = "linux", ["name"] = "desk",
        }, BodyOf(Assert.Single(server.Requests)));
    }

    [Fact]
    public async Task EmailedCodeSignsInOrRegisters()
    {
        // The two verify routes let one test show which path the verify flag picks.
        var (client, server) = Connect(("POST /auth/code", 200, """{"purpose":"register"}"""),
            ("POST /auth/verify", 200, SessionJson), ("POST /auth/code/verify", 200, SessionJson));
        Assert.Equal("register", await client.SendCodeAsync(Server, "ann@example.com"));
        Assert.Equal("t1", (await client.SignInWithCodeAsync(Server, "ann@example.com", "123456", verify: true)).Token);
        await client.SignInWithCodeAsync(Server, "ann@example.com", "654321", verify: false);
        // With verify true the code goes to /auth/verify and with false to /auth/code/verify.
        Assert.Equal(["POST /auth/code", "POST /auth/verify", "POST /auth/code/verify"], server.Requests.Select(r => r.Route));
        // Requests[1] is the call made with verify true, so its body must carry that call's code.
        Assert.Equal("123456", BodyOf(server.Requests[1])["code"]);
    }

    [Fact]
    public async Task CodeReplyWithoutPurposeReadsLogin()
    {
        // A reply with no purpose field reads as "login".
        var (client, _) = Connect(("POST /auth/code", 200, "{}"));
        Assert.Equal("login", await client.SendCodeAsync(Server, "ann@example.com"));
    }

    [Fact]
    public async Task PairSendsTheCodeTrimmedAndUpperCased()
    {
        var (client, server) = Connect(("POST /auth/pair", 200, SessionJson));
        // " ab12cd34 " goes out as "AB12CD34": trimmed of spaces, then upper-cased.
        Assert.Equal("t1", (await client.PairAsync(Server, " ab12cd34 ")).Token);
        Assert.Equal("AB12CD34", BodyOf(Assert.Single(server.Requests))["code"]);
    }

    [Fact]
    public async Task GoogleSignUpCompletesWithTheInvite()
    {
        // GoogleStartUrl only builds the address and makes no request; it appends client=app.
        Assert.Equal("http://server.test/auth/google/start?client=app", BelverexClient.GoogleStartUrl(Server));
        var (client, server) = Connect(("POST /auth/social/complete", 200, SessionJson));
        Assert.Equal("t1", (await client.CompleteSocialAsync(Server, "ticket1", "INVITE")).Token);
        var body = BodyOf(Assert.Single(server.Requests));
        Assert.Equal(("ticket1", "INVITE"), (body["ticket"], body["invite"]));
    }

    [Fact]
    public async Task MeReadsTheUserNestedUnderUser()
    {
        // The user arrives wrapped in a "user" object, and snake-case days_left fills the second
        // value of Trial.
        var (client, server) = Connect(("GET /v1/me", 200, $$"""{"user":{{UserJson}}}"""));
        var user = await client.MeAsync(Cfg);
        Assert.Equal(new User("ann@example.com", "free", "user", new Trial("active", 14, 5)), user);
        Assert.Equal("tok", Assert.Single(server.Requests).Token);
    }

    [Fact]
    public async Task NewPairingCodeIsMadeForTheSignedInAccount()
    {
        var (client, server) = Connect(("POST /v1/pairing", 200, """{"code":"AB12CD34","deep_link":"http://server.test/pair?code=AB12CD34","expires_in":600}"""));
        // The deep link and expires_in are passed through unchanged from the reply.
        Assert.Equal(new Pairing("AB12CD34", "http://server.test/pair?code=AB12CD34", 600), await client.NewPairingCodeAsync(Cfg));
        Assert.Equal("tok", Assert.Single(server.Requests).Token);
    }

    [Fact]
    public async Task SignOutDeletesTheCurrentDevice()
    {
        // Of devices 3 and 7, sign-out deletes only the one named as current, after reading the
        // list.
        var (client, server) = Connect(("GET /v1/devices", 200, """{"devices":[{"id":3},{"id":7}],"current":7}"""),
            ("DELETE /v1/devices/7", 204, ""));
        await client.SignOutAsync(Cfg);
        Assert.Equal(["GET /v1/devices", "DELETE /v1/devices/7"], server.Requests.Select(r => r.Route));
        Assert.All(server.Requests, r => Assert.Equal("tok", r.Token));
    }

    [Fact]
    public async Task SignOutWithoutCurrentOrNetworkDeletesNothingAndDoesNotThrow()
    {
        // A device list with no current field means only the GET is made.
        var (client, server) = Connect(("GET /v1/devices", 200, """{"devices":[{"id":3}]}"""));
        await client.SignOutAsync(Cfg);
        Assert.Single(server.Requests);
        (client, server) = Connect();
        // Here the GET itself fails as a network error, yet SignOutAsync returns normally; the
        // failed request is still recorded, so the count stays one.
        await client.SignOutAsync(Cfg);
        Assert.Single(server.Requests);
    }

    [Fact]
    public async Task AskStreamsEventsInOrder()
    {
        // The delta block has two data lines and gives two Delta events, so each data line is read
        // on its own; the blank line at the end closes the last event.
        var (client, server) = Connect(("POST /v1/ask", 200, """
            event: route
            data: {"route":"echo","source":"stand-in"}

            event: delta
            data: {"t":"Hello "}
            data: {"t":"there"}

            event: reset
            data: {}

            event: link
            data: {"url":"http://server.test/x"}

            event: done
            data: {"ms":42,"route":"echo"}

            event: error
            data: {"message":"Too long"}

            """));
        var events = await client.AskAsync(Cfg, new AskRequest("Hi?")).ToListAsync();
        Assert.Equal<AskEvent>([new AskEvent.Route("echo", "stand-in"), new AskEvent.Delta("Hello "), new AskEvent.Delta("there"),
            new AskEvent.Reset(), new AskEvent.Link("http://server.test/x"), new AskEvent.Done(42, "echo"),
            new AskEvent.Failure("Too long")], events);
        var request = Assert.Single(server.Requests);
        // The ask request announces that it accepts an event stream.
        Assert.Equal(("tok", "text/event-stream"), (request.Token, request.Accept));
        Assert.Equal("Hi?", JsonDocument.Parse(request.Body!).RootElement.GetProperty("text").GetString());
    }

    [Fact]
    public async Task AskSkipsUnknownEventsAndNonJsonAndThrowsOnAFailedReply()
    {
        // The unknown ping event is dropped, and a data line that is not JSON is skipped without
        // losing the next line in the same event.
        var (client, _) = Connect(("POST /v1/ask", 200, """
            event: ping
            data: {"t":"ignored"}

            event: delta
            data: not json
            data: {"t":"kept"}

            """));
        var events = await client.AskAsync(Cfg, new AskRequest("Hi?")).ToListAsync();
        Assert.Equal<AskEvent>([new AskEvent.Delta("kept")], events);

        (client, _) = Connect(("POST /v1/ask", 402, """{"error":"limit","state":"active"}"""));
        // The 402 is thrown once the stream is enumerated, so the test awaits ToListAsync rather
        // than AskAsync itself.
        var ex = await Assert.ThrowsAsync<BelverexException>(() =>
            client.AskAsync(Cfg, new AskRequest("Hi?")).ToListAsync().AsTask());
        Assert.Equal(402, ex.Status);
    }

    [Fact]
    public async Task FailedCallThrowsAMessageSafeToShow()
    {
        // An error text other than "unauthorized" is passed on as the message, with the reply's
        // status.
        var (client, _) = Connect(("POST /auth/login", 401, """{"error":"Wrong email or password"}"""));
        var ex = await Assert.ThrowsAsync<BelverexException>(() => client.LoginAsync(Server, "ann@example.com", "bad"));
        Assert.Equal((401, "Wrong email or password"), (ex.Status, ex.Message));
    }

    [Fact]
    public void FailureMessagesFollowStatusAndCode()
    {
        // A 401 gives the signed-out message both with no error field and with the bare
        // "unauthorized" code.
        Assert.Contains("signed out", BelverexClient.Failure(401, "{}").Message);
        Assert.Contains("signed out", BelverexClient.Failure(401, """{"error":"unauthorized"}""").Message);
        // For 402 the state field picks the message: "expired" means the trial has ended, "active"
        // means today's limit is reached.
        Assert.Contains("free trial has ended", BelverexClient.Failure(402, """{"state":"expired"}""").Message);
        Assert.Contains("today's limit", BelverexClient.Failure(402, """{"state":"active"}""").Message);
        // A body that is not JSON falls back to the status alone.
        Assert.Equal("Server returned HTTP 502", BelverexClient.Failure(502, "<html>Bad gateway</html>").Message);
    }

    [Fact]
    public async Task AddressThatIsNotHttpIsRefusedBeforeAnyRequest()
    {
        var (client, server) = Connect();
        // A scheme other than HTTP and a missing scheme are both refused, and the empty request
        // list shows that this happens before anything is sent.
        await Assert.ThrowsAsync<BelverexException>(() => client.FeaturesAsync("ftp://server.test"));
        await Assert.ThrowsAsync<BelverexException>(() => client.FeaturesAsync("server.test"));
        Assert.Empty(server.Requests);
    }
}
