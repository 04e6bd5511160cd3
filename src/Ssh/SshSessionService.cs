using Renci.SshNet;
using Cyrifen.Core.Errors;
using Cyrifen.Core.Profiles;
using Cyrifen.Core.Security;

namespace Cyrifen.Core.Ssh;

/// <summary>One-shot connect parameters assembled from a <see cref="HostProfile"/> plus inline
/// credentials (typed into the UI). Secret values are never persisted here.</summary>
public sealed class ConnectRequest
{
    public string? ProfileId { get; init; }
    public string Host { get; init; } = "";
    public int Port { get; init; } = 22;
    public string Username { get; init; } = "";
    public AuthMethod Auth { get; init; }
    public string? Password { get; init; }
    /// <summary>
    /// These are raw key bytes taken from the UI, not a vault reference; they live only for this
    /// request.
    /// </summary>
    public byte[]? PrivateKey { get; init; }
    public string? Passphrase { get; init; }
    public string? JumpProfileId { get; init; }
    /// <summary>
    /// These defaults match the keepalive_seconds and timeout_seconds column defaults in
    /// host_profiles.
    /// </summary>
    public int KeepAliveSeconds { get; init; } = 30;
    public int TimeoutSeconds { get; init; } = 20;
    public uint Cols { get; init; } = 120;
    public uint Rows { get; init; } = 32;
    public string Title { get; init; } = "";
    public bool SavePassword { get; init; }
}

/// <summary>Result of an attempted connection. When <see cref="HostKeyDecision"/> is set,
/// the UI must show the fingerprint and ask before retrying with that key.</summary>
public sealed class ConnectResult
{
    public bool Connected { get; init; }
    public string? SessionId { get; init; }
    public HostKeyDecision? HostKeyDecision { get; init; }
    public PresentedHostKey? PresentedKey { get; init; }
    public ClientError? Error { get; init; }

    public static ConnectResult Ok(string id) => new() { Connected = true, SessionId = id };

    /// <summary>
    /// An unknown key leaves Error null; it is not a failure, only a prompt asking the user to
    /// trust the key before retrying.
    /// </summary>
    public static ConnectResult NeedTrust(PresentedHostKey key) =>
        new() { Connected = false, HostKeyDecision = Security.HostKeyDecision.Unknown, PresentedKey = key };

    /// <summary>
    /// A changed key sets Error to the hostkey.changed message, which tells it apart from the
    /// unknown-key case.
    /// </summary>
    public static ConnectResult Blocked(PresentedHostKey key) =>
        new()
        {
            Connected = false,
            HostKeyDecision = Security.HostKeyDecision.Changed,
            PresentedKey = key,
            Error = new ClientError(
                "hostkey.changed",
                "HOST KEY CHANGED",
                "The host identity does not match the key previously trusted for this address. This can be a man-in-the-middle attack.",
                [
                    "Do not continue unless you intentionally rotated this server's host key.",
                    "Compare the SHA256 fingerprint using a second trusted channel.",
                    "If you rotated the key yourself, replace the recorded identity from the warning dialog.",
                ]),
        };

    public static ConnectResult Fail(ClientError error) => new() { Connected = false, Error = error };
}

/// <summary>A live SSH connection with its interactive shell and traffic counters.</summary>
public sealed class LiveSession
{
    public required string Id { get; init; }
    public required string Title { get; set; }
    public required string Host { get; init; }
    public required int Port { get; init; }
    public required string Username { get; init; }
    public SessionKind Kind { get; init; }
    public SessionStatus Status { get; set; }
    public string? ProfileId { get; init; }
    public long BytesIn { get; set; }
    public long BytesOut { get; set; }
    public string? Cipher { get; set; }
    public string? ServerVersion { get; set; }
    internal SshClient? Client { get; set; }
    /// <summary>
    /// When a jump host is used, traffic goes through JumpForward on JumpClient, and Client
    /// connects via that local forward.
    /// </summary>
    internal SshClient? JumpClient { get; set; }
    internal ForwardedPortLocal? JumpForward { get; set; }
    internal ShellStream? Shell { get; set; }
    /// <summary>
    /// The request is kept for reconnecting, so any password or key bytes it carries stay in memory
    /// with the session.
    /// </summary>
    public ConnectRequest? LastRequest { get; set; }
    /// <summary>
    /// The timestamp defaults to object creation in UTC unless the connecting code sets it.
    /// </summary>
    public DateTimeOffset ConnectedAt { get; set; } = DateTimeOffset.UtcNow;
    internal CancellationTokenSource Cts { get; set; } = new();
}
