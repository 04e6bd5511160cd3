using Renci.SshNet.Common;
using System.Net.Sockets;

namespace Cyrifen.Core.Errors;

/// <summary>
/// A user-facing error: a stable code, a human title and a few next-step hints.
/// </summary>
public sealed record ClientError(
    string Code,
    string Title,
    string Message,
    IReadOnlyList<string> Hints,
    string? Detail = null)
{
    /// <summary>
    /// Map an exception to a user-friendly error.
    /// </summary>
    public static ClientError From(Exception ex) => Map(ex);

    // Exception shape checks are intentionally narrow; anything else maps to
    // the generic "unexpected" error.
    public static ClientError Map(Exception ex)
    {
        // ToString carries the type, message, stack trace and inner exceptions, so every mapped
        // report keeps the full technical detail. It is built even when a CyrifenException arm
        // returns its own Error and drops it.
        string detail = ex.ToString();
        // The first matching arm wins. A SocketException whose code is not ConnectionRefused,
        // HostNotFound, TimedOut or TryAgain falls through to "unexpected". So does an
        // SshConnectionException whose message lacks "host key", since that arm matches on message
        // text regardless of case. The generic arm shows the raw exception message to the user.
        return ex switch
        {
            CyrifenException cyrifen => cyrifen.Error,
            SocketException { SocketErrorCode: SocketError.ConnectionRefused } =>
                new ClientError(
                    "conn.refused", "Connection refused",
                    "The host answered, but nothing accepted the connection on the configured port.",
                    ["Confirm the SSH/FTP service is running.",
                     "Check the port.",
                     "Check the server firewall."],
                    detail),
            SocketException { SocketErrorCode: SocketError.HostNotFound } =>
                new ClientError(
                    "dns.failed", "Host not found",
                    "DNS could not resolve the hostname.",
                    ["Check the hostname spelling.",
                     "Try the IP address.",
                     "Check local DNS/VPN."],
                    detail),
            SocketException { SocketErrorCode: SocketError.TimedOut or SocketError.TryAgain } =>
                new ClientError(
                    "conn.timeout", "Connection timed out",
                    "No response before the timeout. The host may be unreachable or filtered.",
                    ["Check network and VPN.",
                     "Check the server firewall.",
                     "Increase the connection timeout."],
                    detail),
            SshAuthenticationException =>
                new ClientError(
                    "auth.failed", "Authentication failed",
                    "The server rejected the username, password, or key.",
                    ["Confirm the username.",
                     "Retry the password or key passphrase.",
                     "Confirm the account is allowed from this IP."],
                    detail),
            SshConnectionException sce when sce.Message.Contains("host key", StringComparison.OrdinalIgnoreCase) =>
                new ClientError(
                    "hostkey.blocked", "Host key not trusted",
                    "The connection was blocked because the host identity is unknown or changed.",
                    ["Compare the SHA256 fingerprint out-of-band.",
                     "Do not accept a changed key unless you rotated it yourself."],
                    detail),
            _ => new ClientError(
                    "unexpected", "Something went wrong",
                    ex.Message,
                    ["Retry.",
                     "Open logs from Settings → Advanced if it keeps happening."],
                    detail),
        };
    }
}
