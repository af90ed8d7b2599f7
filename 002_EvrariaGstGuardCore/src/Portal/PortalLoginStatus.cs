/*
 * Lists every result a GST portal login attempt can report, from success to failure.
 */
using System.Text.Json;

namespace Evraria.GstGuard.Core.Portal;

public enum PortalLoginStatus
{
    Success,
    InvalidCaptcha,
    InvalidCredentials,
    PasswordExpired,
    OtpRequired,
    Blocked,
    ServerBusy,
    Rejected,
    Failed,
}
