/*
 * Records that mirror JSON bodies exchanged with the server, each binding its generated property
 * to a snake_case wire name through JsonPropertyName on the property target. Session nests User,
 * which nests Trial, so one deserialized session body fills the whole object graph.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Belverex.Core;

public sealed record Trial([property: JsonPropertyName("state")] string State, [property: JsonPropertyName("days_left")] int DaysLeft, [property: JsonPropertyName("quota")] int Quota);

public sealed record User([property: JsonPropertyName("email")] string Email, [property: JsonPropertyName("plan")] string Plan, [property: JsonPropertyName("role")] string Role, [property: JsonPropertyName("trial")] Trial Trial);

/// <summary>
/// Token and User arrive together in one body, so a Session never needs a separate user lookup.
/// </summary>
public sealed record Session([property: JsonPropertyName("token")] string Token, [property: JsonPropertyName("user")] User User);

public sealed record ServerFeatures([property: JsonPropertyName("google")] bool Google, [property: JsonPropertyName("email")] bool Email, [property: JsonPropertyName("invite_only")] bool InviteOnly);

public sealed record Pairing([property: JsonPropertyName("code")] string Code, [property: JsonPropertyName("deep_link")] string DeepLink, [property: JsonPropertyName("expires_in")] int ExpiresIn);

/// <summary>
/// Only Text is required; the other fields default to null, while Device defaults to "windows"
/// unless a caller passes another value or an explicit null.
/// </summary>
public sealed record AskRequest(
    [property: JsonPropertyName("text")] string Text,
    [property: JsonPropertyName("selection")] string? Selection = null,
    [property: JsonPropertyName("app")] string? App = null,
    [property: JsonPropertyName("copied")] string? Copied = null,
    [property: JsonPropertyName("draft")] string? Draft = null,
    [property: JsonPropertyName("adjust")] string? Adjust = null,
    [property: JsonPropertyName("device")] string? Device = "windows");
