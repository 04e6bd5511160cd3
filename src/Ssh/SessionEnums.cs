namespace Cyrifen.Core.Ssh;

/// <summary>Whether a session reaches its host directly or through a jump host.</summary>
public enum SessionKind
{
    Direct,
    Jump,
}

/// <summary>A session stays listed after it drops, so it can be reconnected.</summary>
public enum SessionStatus
{
    Connected,
    Disconnected,
}
