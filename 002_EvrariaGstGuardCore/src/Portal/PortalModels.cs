namespace Evraria.GstGuard.Core.Portal;

/// <summary>
/// What came back from trying to sign in: the verdict, the gateway's message and, when it sent
/// one, its error code.
/// </summary>
public sealed record PortalLoginResult(
    PortalLoginStatus Status,
    string Message,
    string? ErrorCode = null)
{
    /// <summary>
    /// Only Success counts as signed in. Every other status is a failed attempt.
    /// </summary>
    public bool Ok => Status == PortalLoginStatus.Success;
}

/// <summary>
/// The gateway ended an existing session.
/// </summary>
public sealed class PortalSessionExpiredException(string message) : Exception(message);

/// <summary>
/// A portal call failed. <see cref="HttpStatus"/> is the HTTP status the gateway returned when
/// there was one, zero otherwise.
/// </summary>
public sealed class PortalException(string message, int httpStatus = 0) : Exception(message)
{
    /// <summary>
    /// Zero means the gateway gave no HTTP status, such as when the request never got a response.
    /// </summary>
    public int HttpStatus { get; } = httpStatus;

    /// <summary>
    /// Set when the failure points to the IP allow list on the client's GST registration rather
    /// than to the credentials.
    /// </summary>
    public bool Firewall { get; init; }
}
