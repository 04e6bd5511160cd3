using System.Net;
using System.Net.Sockets;
using System.Text;
using Cyrifen.Core.Errors;
using Cyrifen.Core.Profiles;
using Cyrifen.Core.Security;
using Cyrifen.Core.Ssh;
using Cyrifen.Core.Transfers;
using Cyrifen.Core.Tunnels;

namespace Cyrifen.Core.Tests;

/// <summary>Terminal sessions, SFTP and tunnels against a real sshd.</summary>
public sealed class SshTests(SshdFixture sshd) : IClassFixture<SshdFixture>
{
    private ConnectRequest KeyRequest(string? jump = null, string? profile = null) => new()
    {
        Host = "127.0.0.1", Port = sshd.Port, Username = sshd.User, Auth = AuthMethod.PrivateKey,
        PrivateKey = profile is null ? sshd.ClientKey : null, ProfileId = profile, JumpProfileId = jump,
    };

    private async Task Trust(CyrifenRuntime rt) =>
        rt.Profiles.TrustHostKey((await rt.Ssh.ConnectAsync(KeyRequest())).PresentedKey!);

    private static async Task<string> Echo(CyrifenRuntime rt, string id)
    {
        var output = new StringBuilder();
        rt.Ssh.Output += (sid, bytes) => { if (sid == id) lock (output) output.Append(Encoding.UTF8.GetString(bytes)); };
        rt.Ssh.Write(id, "echo cyr$((40+2))\n");
        await Env.Until(() => { lock (output) return output.ToString().Contains("cyr42"); });
        lock (output) return output.ToString();
    }

    [Fact]
    public async Task UnknownKeyAsksForTrustThenShellRoundTripsResizesAndReconnects()
    {
        using var rt = Env.Runtime();
        var first = await rt.Ssh.ConnectAsync(KeyRequest());
        Assert.False(first.Connected);
        Assert.Equal(HostKeyDecision.Unknown, first.HostKeyDecision);
        Assert.Null(first.Error);

        rt.Profiles.TrustHostKey(first.PresentedKey!);
        var ok = await rt.Ssh.ConnectAsync(KeyRequest());
        Assert.True(ok.Connected, ok.Error?.Message);
        var id = ok.SessionId!;
        await Echo(rt, id);
        var session = rt.Ssh.Get(id)!;
        Assert.True(session.BytesIn > 0 && session.BytesOut > 0);
        Assert.Equal($"{sshd.User}@127.0.0.1:{sshd.Port}", session.Title);

        rt.Ssh.Resize(id, 91, 27);
        var size = new StringBuilder();
        rt.Ssh.Output += (_, b) => { lock (size) size.Append(Encoding.UTF8.GetString(b)); };
        rt.Ssh.Write(id, "stty size\n");
        await Env.Until(() => { lock (size) return size.ToString().Contains("27 91"); });

        rt.Ssh.Disconnect(id);
        Assert.Equal(SessionStatus.Disconnected, session.Status);
        Assert.Equal("ssh.closed", Assert.Throws<CyrifenException>(() => rt.Ssh.Write(id, "x")).Error.Code);

        var again = await rt.Ssh.ReconnectAsync(id);
        Assert.True(again.Connected);
        Assert.Equal(id, again.SessionId);
        await Echo(rt, id);
    }

    [Fact]
    public async Task ChangedKeyIsBlockedUntilReplaced()
    {
        using var rt = Env.Runtime();
        rt.Profiles.TrustHostKey(new PresentedHostKey { Host = "127.0.0.1", Port = sshd.Port, KeyType = "ssh-ed25519", Sha256Fingerprint = "SHA256:bm90LXRoZS1yZWFsLWtleQ" });
        var blocked = await rt.Ssh.ConnectAsync(KeyRequest());
        Assert.False(blocked.Connected);
        Assert.Equal(HostKeyDecision.Changed, blocked.HostKeyDecision);
        Assert.Equal("hostkey.changed", blocked.Error!.Code);

        rt.Profiles.ReplaceHostKey(blocked.PresentedKey!);
        Assert.True((await rt.Ssh.ConnectAsync(KeyRequest())).Connected);
    }

    [Fact]
    public async Task WrongPasswordAndClosedPortMapToErrors()
    {
        using var rt = Env.Runtime();
        await Trust(rt);
        var wrong = await rt.Ssh.ConnectAsync(new ConnectRequest { Host = "127.0.0.1", Port = sshd.Port, Username = sshd.User, Password = "not-the-password" });
        Assert.Equal("auth.failed", wrong.Error!.Code);

        var closed = await rt.Ssh.ConnectAsync(new ConnectRequest { Host = "127.0.0.1", Port = Env.FreePort(), Username = sshd.User, Password = "x" });
        Assert.Equal("conn.refused", closed.Error!.Code);
    }

    [Fact]
    public async Task ConnectsThroughJumpProfileWithVaultKeys()
    {
        using var rt = Env.Runtime();
        await Trust(rt);
        HostProfile Saved(string name)
        {
            var p = new HostProfile { Name = name, Hostname = "127.0.0.1", Port = sshd.Port, Username = sshd.User, Auth = AuthMethod.PrivateKey };
            p.KeySecretId = rt.Vault.PutAsync(sshd.ClientKey).GetAwaiter().GetResult();
            rt.Profiles.Upsert(p);
            return p;
        }

        var jump = Saved("bastion");
        var target = Saved("target");
        var result = await rt.Ssh.ConnectAsync(KeyRequest(jump: jump.Id, profile: target.Id));
        Assert.True(result.Connected, result.Error?.Message);
        Assert.Equal(SessionKind.Jump, rt.Ssh.Get(result.SessionId!)!.Kind);
        await Echo(rt, result.SessionId!);
    }

    [Fact]
    public async Task SftpUploadJobListDownloadAndClose()
    {
        using var rt = Env.Runtime();
        await Trust(rt);
        var open = await rt.Sftp.OpenAsync(KeyRequest());
        Assert.True(open.Connected, open.Error?.Message);
        var id = open.SessionId!;
        var local = Path.Combine(Env.TempDir(), "data.bin");
        var data = new byte[300_000];
        Random.Shared.NextBytes(data);
        File.WriteAllBytes(local, data);
        var remoteDir = Path.Combine(sshd.Dir, "up-" + Guid.NewGuid().ToString("N"));
        await rt.Sftp.MkdirAsync(id, remoteDir, default);

        var job = new TransferJob { Label = "data.bin", Direction = TransferDirection.Upload, Host = "127.0.0.1" };
        job.Work = (progress, ct) => rt.Sftp.UploadAsync(id, local, remoteDir + "/data.bin", progress, ct);
        rt.Transfers.Enqueue(job);
        await Env.Until(() => job.State is TransferState.Completed or TransferState.Failed);
        Assert.Equal((TransferState.Completed, data.Length, data.Length), (job.State, job.BytesDone, job.BytesTotal));

        await rt.Sftp.RenameAsync(id, remoteDir + "/data.bin", remoteDir + "/renamed.bin", default);
        var entry = Assert.Single(await rt.Sftp.ListAsync(id, remoteDir));
        Assert.Equal(("renamed.bin", data.Length, false), (entry.Name, (int)entry.Length, entry.IsDirectory));

        var back = Path.Combine(Env.TempDir(), "back.bin");
        await rt.Sftp.DownloadAsync(id, remoteDir + "/renamed.bin", back, null, default);
        Assert.Equal(data, File.ReadAllBytes(back));

        await rt.Sftp.DeleteFileAsync(id, remoteDir + "/renamed.bin", default);
        await rt.Sftp.DeleteDirAsync(id, remoteDir, default);
        Assert.False(Directory.Exists(remoteDir));
        await rt.Sftp.CloseAsync(id);
        var closed = await Assert.ThrowsAsync<CyrifenException>(() => rt.Sftp.ListAsync(id, "/"));
        Assert.Equal("sftp.closed", closed.Error.Code);
    }

    [Fact]
    public async Task LocalTunnelCarriesBytesAndStopFreesPort()
    {
        using var rt = Env.Runtime();
        var unknown = Assert.Throws<CyrifenException>(() => rt.Tunnels.Start(new TunnelSpec { SessionId = "nope" }));
        Assert.Equal("tunnel.session", unknown.Error.Code);

        await Trust(rt);
        var session = (await rt.Ssh.ConnectAsync(KeyRequest())).SessionId!;
        var echo = new TcpListener(IPAddress.Loopback, 0);
        echo.Start();
        _ = Task.Run(async () =>
        {
            using var peer = await echo.AcceptTcpClientAsync();
            var s = peer.GetStream();
            var buf = new byte[64];
            var n = await s.ReadAsync(buf);
            await s.WriteAsync(buf.AsMemory(0, n).ToArray().Reverse().ToArray());
        });
        var bind = (uint)Env.FreePort();
        var spec = new TunnelSpec { SessionId = session, Kind = TunnelKind.Local, BindPort = bind, DestHost = "127.0.0.1", DestPort = (uint)((IPEndPoint)echo.LocalEndpoint).Port };
        Assert.True(rt.Tunnels.Start(spec).Running);
        Assert.Equal("tunnel.bind", Assert.Throws<CyrifenException>(() => rt.Tunnels.Start(new TunnelSpec { SessionId = session, BindPort = bind, DestHost = "127.0.0.1", DestPort = 1 })).Error.Code);

        using (var client = new TcpClient("127.0.0.1", (int)bind))
        {
            var stream = client.GetStream();
            await stream.WriteAsync("abc"u8.ToArray());
            var reply = new byte[3];
            await stream.ReadExactlyAsync(reply);
            Assert.Equal("cba", Encoding.ASCII.GetString(reply));
        }

        Assert.True(rt.Tunnels.Start(spec).Running);
        Assert.Single(rt.Tunnels.List());
        rt.Tunnels.Stop(spec.Id);
        Assert.Empty(rt.Tunnels.List());
        var rebound = new TcpListener(IPAddress.Loopback, (int)bind);
        rebound.Start();
        rebound.Stop();
        echo.Stop();
    }
}
