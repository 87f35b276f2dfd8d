namespace Belverex.Core;

/// <summary>
/// One event emitted while a Belverex <c>ask</c> call streams back from the
/// API: route, delta, reset, link, done or failure, each with its own
/// payload fields.
/// </summary>
public abstract record AskEvent
{
    /// <summary>
    /// Nested sealed records close the set of event kinds, so a switch over AskEvent can match each
    /// case by type.
    /// </summary>
    public sealed record Route(string Name, string Source) : AskEvent;
    public sealed record Delta(string Text) : AskEvent;
    /// <summary>
    /// Carries no payload; only its type signals the reset.
    /// </summary>
    public sealed record Reset : AskEvent;
    public sealed record Link(string Url) : AskEvent;
    public sealed record Done(int Ms, string RouteName) : AskEvent;
    public sealed record Failure(string Message) : AskEvent;
}
