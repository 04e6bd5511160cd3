using System.Collections.Concurrent;
using Renci.SshNet;
using Cyrifen.Core.Errors;
using Cyrifen.Core.Ssh;

namespace Cyrifen.Core.Tunnels;

public sealed class TunnelSpec
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public required string SessionId { get; set; }
    public string Name { get; set; } = "";
    public TunnelKind Kind { get; set; }
    public string BindAddress { get; set; } = "127.0.0.1";
    public uint BindPort { get; set; }
    public string DestHost { get; set; } = "";
    public uint DestPort { get; set; }
}

public sealed class TunnelState
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required TunnelKind Kind { get; init; }
    public required string Bind { get; init; }
    public required string Destination { get; init; }
    public required bool Running { get; init; }
    public string? Error { get; init; }
}

/// <summary>Manages port forwarding on an existing live session. Forwards are owned by the
/// session's SshClient, so they ride that connection and close with it.</summary>
public sealed class TunnelService : IDisposable
{
    private readonly SshSessionService _ssh;
    private readonly ConcurrentDictionary<string, (TunnelSpec Spec, ForwardedPort Port)> _tunnels = new();

    public TunnelService(SshSessionService ssh) => _ssh = ssh;

    /// <summary>
    /// Forwards attach to a live session's client, so a missing or disconnected session is rejected
    /// before any port object is built.
    /// </summary>
    public TunnelState Start(TunnelSpec spec)
    {
        var session = _ssh.Get(spec.SessionId)
            ?? throw new CyrifenException(new ClientError("tunnel.session", "No SSH session", "Start a terminal session before opening a tunnel.", []));
        if (session.Client is null || !session.Client.IsConnected)
            throw new CyrifenException(new ClientError("tunnel.dead", "SSH disconnected", "Reconnect the host, then start the tunnel.", []));

        // A reused spec Id restarts the tunnel: the earlier port is stopped and released first.
        Stop(spec.Id);
        // Dynamic forwarding ignores DestHost and DestPort; the SOCKS client chooses each
        // destination.
        ForwardedPort port = spec.Kind switch
        {
            TunnelKind.Local => new ForwardedPortLocal(spec.BindAddress, spec.BindPort, spec.DestHost, spec.DestPort),
            TunnelKind.Dynamic => new ForwardedPortDynamic(spec.BindAddress, spec.BindPort),
            TunnelKind.Remote => new ForwardedPortRemote(spec.BindAddress, spec.BindPort, spec.DestHost, spec.DestPort),
            _ => throw new ArgumentOutOfRangeException(),
        };
        try
        {
            session.Client.AddForwardedPort(port);
            port.Start();
        }
        catch (Exception ex)
        {
            // A failed bind detaches and disposes the port so it doesn't stay attached in a
            // half-started state; errors from disposal are swallowed so the bind error is the one
            // reported.
            try { session.Client.RemoveForwardedPort(port); } catch { }
            try { port.Dispose(); } catch { }
            throw new CyrifenException(new ClientError(
                "tunnel.bind",
                "Tunnel failed to bind",
                ex.Message,
                [
                    "The local port may already be in use.",
                    "Remote forwarding requires server permission (GatewayPorts / AllowTcpForwarding).",
                ]));
        }
        // A tunnel is registered only after Start succeeds.
        _tunnels[spec.Id] = (spec, port);
        return Snapshot(spec, port, null);
    }

    public void Stop(string id)
    {
        // An unknown or already stopped id is ignored, so calling this twice is harmless.
        if (!_tunnels.TryRemove(id, out var t)) return;
        try { t.Port.Stop(); } catch { }
        // Detached from the session's client so stopped ports do not pile up on the connection.
        try { _ssh.Get(t.Spec.SessionId)?.Client?.RemoveForwardedPort(t.Port); } catch { }
        try { t.Port.Dispose(); } catch { }
    }

    public IReadOnlyList<TunnelState> List()
        => _tunnels.Select(kv => Snapshot(kv.Value.Spec, kv.Value.Port, null)).ToList();

    public void Dispose()
    {
        // The keys are copied first because Stop removes entries from the dictionary while it is
        // being walked.
        foreach (var id in _tunnels.Keys.ToArray()) Stop(id);
    }

    private static TunnelState Snapshot(TunnelSpec spec, ForwardedPort port, string? error)
        => new()
    {
        Id = spec.Id,
        Name = string.IsNullOrWhiteSpace(spec.Name) ? spec.Kind.ToString() : spec.Name,
        Kind = spec.Kind,
        Bind = $"{spec.BindAddress}:{spec.BindPort}",
        Destination = spec.Kind == TunnelKind.Dynamic ? "SOCKS" : $"{spec.DestHost}:{spec.DestPort}",
        Running = port.IsStarted,
        Error = error,
    };
}
