using System.Text.Json.Serialization;

namespace Belverex.Core;

// Field names follow the server's wire format.

/// Everything the agent needs, persisted encrypted on this machine.
public sealed record AgentConfig(
    [property: JsonPropertyName("serverURL")] string ServerUrl,
    [property: JsonPropertyName("token")] string Token,
    [property: JsonPropertyName("email")] string Email)
{
    public const string DefaultServer = "https://assistant.example";
}
