namespace Cyrifen.Core.Profiles;

/// <summary>The protocol a profile opens; stored in lower case.</summary>
public enum HostProtocol
{
    Ssh,
    Sftp,
    Ftp,
}

/// <summary>How a profile signs in.</summary>
public enum AuthMethod
{
    Password,
    PrivateKey,
}

/// <summary>What happens when a session drops; only a manual reconnect is offered.</summary>
public enum ReconnectMode
{
    Manual,
}
