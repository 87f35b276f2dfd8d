// Stand-in for the assistant's server (sign-in and answers), so that the client core can be run on
// this machine. It is not the real server: state is kept in memory only and lost when it stops.
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

// Serves the sign-in and ask endpoints as minimal APIs, keeping accounts, tokens, emailed codes,
// Google tickets and pairing codes in dictionaries that share one lock. Every sign-in route ends,
// when it succeeds, in SessionFor, which adds a numbered device to the account and binds a new
// random token to it. The /v1 group's filter turns the bearer token into the caller before any
// handler in that group runs. /ask streams server-sent events that echo the question word by word,
// taking one from the account's quota for each question that is not blank.
var app = WebApplication.Create(args);
var gate = new object();
var accounts = new Dictionary<string, Account>();
var tokens = new Dictionary<string, (Account Account, Device Device)>();
var codes = new Dictionary<string, string>();
var tickets = new Dictionary<string, string>();
var pairings = new Dictionary<string, (Account Account, DateTime Expires)>();
var nextDevice = 0;

string V(Dictionary<string, string?> body, string key) => body.GetValueOrDefault(key) ?? "";
IResult Error(string error, int status = 400) => Results.Json(new { error }, statusCode: status);
object UserOf(Account a) => new
{
    email = a.Email, plan = "free", role = "user",
    trial = new { state = "active", days_left = 14, quota = a.Quota },
};
Account AccountFor(string email) => accounts.TryGetValue(email, out var a) ? a : accounts[email] = new Account(email);
bool TakeCode(string email, string code) =>
    codes.TryGetValue(email, out var c) && c == code && codes.Remove(email);

// Each session is a new device on the account, with a new token bound to it.
IResult SessionFor(Account a, Dictionary<string, string?> body)
{
    var device = new Device(++nextDevice, V(body, "name"), V(body, "platform"));
    a.Devices.Add(device);
    var token = RandomNumberGenerator.GetHexString(32);
    tokens[token] = (a, device);
    return Results.Json(new { token, user = UserOf(a) });
}

(Account Account, Device Device)? Caller(HttpContext http)
{
    var auth = http.Request.Headers.Authorization.ToString();
    lock (gate)
        return auth.StartsWith("Bearer ") && tokens.TryGetValue(auth[7..], out var t) ? t : null;
}

app.MapGet("/auth/config", () => Results.Json(new { google = true, email = true, invite_only = true }));

app.MapPost("/auth/login", (Dictionary<string, string?> b) =>
{
    var (email, password) = (V(b, "email"), V(b, "password"));
    if (email == "" || password == "") return Error("Enter your email and password");
    lock (gate)
    {
        if (!accounts.TryGetValue(email, out var a)) accounts[email] = a = new Account(email) { Password = password };
        else if (a.Password != password) return Error("Wrong email or password", 401);
        return SessionFor(a, b);
    }
});

// Stands in for the email: the code is printed.
app.MapPost("/auth/code", (Dictionary<string, string?> b) =>
{
    var email = V(b, "email");
    var code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
    lock (gate)
    {
        codes[email] = code;
        Console.WriteLine($"code for {email}: {code}");
        return Results.Json(new { purpose = accounts.ContainsKey(email) ? "login" : "register" });
    }
});

app.MapPost("/auth/code/verify", (Dictionary<string, string?> b) =>
{
    lock (gate)
        return accounts.TryGetValue(V(b, "email"), out var a) && TakeCode(V(b, "email"), V(b, "code"))
            ? SessionFor(a, b) : Error("That code is wrong or has expired");
});

app.MapPost("/auth/verify", (Dictionary<string, string?> b) =>
{
    lock (gate)
        return TakeCode(V(b, "email"), V(b, "code"))
            ? SessionFor(AccountFor(V(b, "email")), b) : Error("That code is wrong or has expired");
});

// Stands in for Google: the account's email comes from the query, and the ticket is the reply.
app.MapGet("/auth/google/start", (string email) =>
{
    var ticket = RandomNumberGenerator.GetHexString(32);
    lock (gate) tickets[ticket] = email;
    return Results.Text(ticket);
});

app.MapPost("/auth/social/complete", (Dictionary<string, string?> b) =>
{
    if (V(b, "invite") == "") return Error("Enter your invite code");
    lock (gate)
        return tickets.Remove(V(b, "ticket"), out var email)
            ? SessionFor(AccountFor(email), b) : Error("That Google sign-in has expired; start again");
});

app.MapPost("/auth/pair", (Dictionary<string, string?> b) =>
{
    lock (gate)
        return pairings.Remove(V(b, "code"), out var p) && p.Expires > DateTime.UtcNow
            ? SessionFor(p.Account, b) : Error("That pairing code is wrong or has expired");
});

// The caller is looked up once here and handed to the handlers.
var v1 = app.MapGroup("/v1").AddEndpointFilter(async (ctx, next) =>
{
    if (Caller(ctx.HttpContext) is not { } caller) return Error("unauthorized", 401);
    ctx.HttpContext.Items["caller"] = caller;
    return await next(ctx);
});
(Account Account, Device Device) CallerOf(HttpContext http) => ((Account, Device))http.Items["caller"]!;

v1.MapGet("/me", (HttpContext http) =>
{
    lock (gate) return Results.Json(new { user = UserOf(CallerOf(http).Account) });
});

v1.MapPost("/pairing", (HttpContext http) =>
{
    var code = RandomNumberGenerator.GetString("ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789", 8);
    var expires_in = 600;
    lock (gate) pairings[code] = (CallerOf(http).Account, DateTime.UtcNow.AddSeconds(expires_in));
    var deep_link = $"{http.Request.Scheme}://{http.Request.Host}/pair?code={code}";
    return Results.Json(new { code, deep_link, expires_in });
});

v1.MapGet("/devices", (HttpContext http) =>
{
    var (a, d) = CallerOf(http);
    lock (gate) return Results.Json(new { devices = a.Devices.ToList(), current = d.Id });
});

v1.MapDelete("/devices/{id:int}", (HttpContext http, int id) =>
{
    var a = CallerOf(http).Account;
    lock (gate)
    {
        a.Devices.RemoveAll(d => d.Id == id);
        foreach (var t in tokens.Where(t => t.Value.Account == a && t.Value.Device.Id == id).ToList())
            tokens.Remove(t.Key);
    }
    return Results.NoContent();
});

v1.MapPost("/ask", async (HttpContext http, Ask ask) =>
{
    var clock = Stopwatch.StartNew();
    var a = CallerOf(http).Account;
    async Task Send(string name, object data)
    {
        await http.Response.WriteAsync($"event: {name}\ndata: {JsonSerializer.Serialize(data)}\n\n");
        await http.Response.Body.FlushAsync();
    }

    var empty = string.IsNullOrWhiteSpace(ask.Text);
    // The trial check: each answered ask takes one from the quota, and nothing resets it.
    lock (gate)
    {
        if (a.Quota <= 0) return Results.Json(new { error = "limit", state = "active" }, statusCode: 402);
        if (!empty) a.Quota--;
    }
    http.Response.ContentType = "text/event-stream";
    if (empty)
    {
        await Send("error", new { message = "Ask something first" });
        return Results.Empty;
    }
    await Send("route", new { route = "echo", source = "stand-in" });
    foreach (Match word in Regex.Matches($"You asked: {ask.Text}", @"\S+\s*"))
        await Send("delta", new { t = word.Value });
    await Send("done", new { ms = (int)clock.ElapsedMilliseconds, route = "echo" });
    return Results.Empty;
});

app.Run();

sealed class Account(string email)
{
    public string Email { get; } = email;
    public string? Password { get; init; }
    public int Quota { get; set; } = 5;
    public List<Device> Devices { get; } = [];
}

record Device(int Id, string Name, string Platform);

record Ask(string? Text);
