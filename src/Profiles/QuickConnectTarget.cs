namespace Cyrifen.Core.Profiles;

/// <summary>
/// Quick Connect accepts the common compact form <c>user@host:port</c>.
/// </summary>
public sealed record QuickConnectTarget(string Username, string Hostname, int Port, string Original);
