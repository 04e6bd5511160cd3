/*
 * A mutable settings record for one saved host connection, which ProfileStore writes to and reads
 * from the host_profiles table. It holds the connection target, the authentication choice with
 * optional secret id strings, organisation fields such as group, tags and favourite, session
 * behaviour and Unix-second timestamps. The property defaults give a new profile a fresh id, port
 * 22, a 30-second keep-alive and a 20-second timeout.
 */
namespace Cyrifen.Core.Profiles;

public sealed class HostProfile
{
    /// <summary>
    /// Each new instance gets a random 32-character hex id with no dashes. ProfileStore uses this
    /// id as the upsert key.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string Hostname { get; set; } = "";
    public int Port { get; set; } = 22;
    public string Username { get; set; } = "";
    public HostProtocol Protocol { get; set; }
    public AuthMethod Auth { get; set; }
    public string? PasswordSecretId { get; set; }
    public string? KeySecretId { get; set; }
    public string? PassphraseSecretId { get; set; }
    public string? JumpProfileId { get; set; }
    public string? Group { get; set; }
    public string Tags { get; set; } = "";
    public bool Favorite { get; set; }
    public string? Color { get; set; }
    public string? StartupDirectory { get; set; }
    public string? StartupCommand { get; set; }
    public int KeepAliveSeconds { get; set; } = 30;
    public int TimeoutSeconds { get; set; } = 20;
    public ReconnectMode Reconnect { get; set; }
    public string? TerminalProfile { get; set; }
    public long CreatedAt { get; set; }
    public long UpdatedAt { get; set; }

    /// <summary>
    /// A non-blank Name wins. Otherwise the label is built from the connection fields, for example
    /// Username "admin", Hostname "srv1" and Port 2222 give "admin@srv1:2222".
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(Name) ? $"{Username}@{Hostname}:{Port}" : Name;
}
