namespace Belverex.Core;

/// <summary>
/// Error raised for a failed Belverex API call. <see cref="Status"/> carries
/// the status code so callers can tell failures apart without parsing the
/// message string.
/// </summary>
public sealed class BelverexException : System.Exception
{
    /// <summary>
    /// Status is stored as given, with no range check, so any integer including zero or negative
    /// reaches callers.
    /// </summary>
    public BelverexException(int status, string message) : base(message)
    {
        Status = status;
    }

    public int Status { get; }
}
