namespace Cyrifen.Core.Tunnels;

/// <summary>Local (-L), remote (-R) or dynamic SOCKS (-D) forwarding.</summary>
public enum TunnelKind
{
    Local,
    Remote,
    Dynamic,
}
