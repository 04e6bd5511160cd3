using System.Net.Sockets;
using System.Security.Cryptography;
using Cyrifen.Core.Cloud;
using Cyrifen.Core.Errors;
using Cyrifen.Core.Import;
using Cyrifen.Core.Profiles;
using Cyrifen.Core.Security;
using Cyrifen.Core.Sftp;
using Cyrifen.Core.Transfers;
using Renci.SshNet.Common;

namespace Cyrifen.Core.Tests;

/// <summary>The jobs that need no server, through a runtime on a temp folder.</summary>
public sealed class LocalJobTests
{
    [Fact]
    public void ProfilesSaveListSearchGetAndDelete()
    {
        using var rt = Env.Runtime();
        var beta = new HostProfile { Name = "Beta", Hostname = "db.internal", Username = "ops", Tags = "prod,sql", Group = "Data", Protocol = HostProtocol.Sftp, Auth = AuthMethod.PrivateKey };
        rt.Profiles.Upsert(beta);
        rt.Profiles.Upsert(new HostProfile { Name = "alpha", Hostname = "web1", Username = "deploy" });
        rt.Profiles.Upsert(new HostProfile { Name = "zeta", Hostname = "edge", Favorite = true });

        Assert.Equal(["zeta", "alpha", "Beta"], rt.Profiles.List().Select(p => p.Name));
        foreach (var (query, name) in new[] { ("alp", "alpha"), ("db.int", "Beta"), ("deplo", "alpha"), ("sql", "Beta"), ("data", "Beta") })
            Assert.Equal(name, Assert.Single(rt.Profiles.Search(query)).Name);
        Assert.Equal(3, rt.Profiles.Search("  ").Count);

        var loaded = rt.Profiles.Get(beta.Id)!;
        Assert.Equal((HostProtocol.Sftp, AuthMethod.PrivateKey, "Data"), (loaded.Protocol, loaded.Auth, loaded.Group));
        rt.Profiles.Delete(beta.Id);
        Assert.Null(rt.Profiles.Get(beta.Id));
    }

    [Fact]
    public void HostKeysAreTrustedInNormalFormAndReplaced()
    {
        using var rt = Env.Runtime();
        rt.Profiles.TrustHostKey(new PresentedHostKey { Host = "h", Port = 22, KeyType = "ssh-ed25519", Sha256Fingerprint = "SHA256:abcd=", HostKey = [1, 2] });
        var rec = rt.Profiles.GetHostKey("h", 22)!;
        Assert.Equal(("abcd", "AQI="), (rec.Sha256Fingerprint, rec.KeyBase64));
        Assert.Null(rt.Profiles.GetHostKey("h", 2222));
        Assert.Equal(HostKeyDecision.Trusted, HostKeyPolicy.Decide(rec, new PresentedHostKey { Host = "h", KeyType = "ssh-ed25519", Sha256Fingerprint = "abcd" }));

        var replacement = new PresentedHostKey { Host = "h", Port = 22, KeyType = "ssh-rsa", Sha256Fingerprint = "efgh" };
        Assert.Equal(HostKeyDecision.Changed, HostKeyPolicy.Decide(rec, replacement));
        rt.Profiles.ReplaceHostKey(replacement);
        var only = Assert.Single(rt.Profiles.ListHostKeys());
        Assert.Equal(("ssh-rsa", "efgh", (string?)null), (only.KeyType, only.Sha256Fingerprint, only.KeyBase64));
    }

    [Fact]
    public async Task VaultKeepsSecretsSealed()
    {
        using var rt = Env.Runtime();
        var id = await rt.Vault.PutStringAsync("s3cret");
        Assert.Equal("s3cret", await rt.Vault.GetStringAsync(id));
        rt.Vault.Delete(id);
        Assert.Null(await rt.Vault.GetStringAsync(id));

        var key = RandomNumberGenerator.GetBytes(AesGcmSeal.KeySize);
        var blob = AesGcmSeal.Encrypt(key, "data"u8, "aad"u8);
        Assert.Equal("data"u8.ToArray(), AesGcmSeal.Decrypt(key, blob, "aad"u8));
        Assert.ThrowsAny<CryptographicException>(() => AesGcmSeal.Decrypt(key, blob, "other"u8));
        blob[^1] ^= 1;
        Assert.ThrowsAny<CryptographicException>(() => AesGcmSeal.Decrypt(key, blob, "aad"u8));
    }

    [Fact]
    public void QuickConnectParsesTargets()
    {
        Assert.Equal(("root", "example.com", 2222), Target(QuickConnect.Parse("root@example.com:2222")));
        Assert.Equal(("admin", "2001:db8::1", 2200), Target(QuickConnect.Parse("ssh://admin@[2001:db8::1]:2200")));
        Assert.Equal(("me", "myhost", 22), Target(QuickConnect.Parse("myhost", "me")));
        Assert.Throws<ArgumentException>(() => QuickConnect.Parse("  "));

        static (string, string, int) Target(QuickConnectTarget t) => (t.Username, t.Hostname, t.Port);
    }

    [Fact]
    public void OpenSshImportReadsHostBlocksAndSkipsWildcards()
    {
        var items = OpenSshImporter.Parse("""
            Host *
                User nobody
            Host web
                HostName web.example.com
                User deploy
                Port 2200
                IdentityFile ~/.ssh/web
            Host db
                HostName 10.0.0.5
                ProxyJump web
            """);
        Assert.Equal(2, items.Count);
        Assert.Equal(("web", "web.example.com", "deploy", 2200, "~/.ssh/web"), (items[0].Name, items[0].Hostname, items[0].Username, items[0].Port, items[0].IdentityFile));
        Assert.Equal(("db", "", 22, "web"), (items[1].Name, items[1].Username, items[1].Port, items[1].Jump));
    }

    [Fact]
    public void PathSafetyKeepsPathsInsideRoot()
    {
        var root = Env.TempDir();
        Assert.Equal(Path.Combine(root, "a", "b.txt"), PathSafety.CombineSafe(root, "a/b.txt"));
        Assert.Equal("path.escape", Assert.Throws<CyrifenException>(() => PathSafety.CombineSafe(root, "a/../../x")).Error.Code);
        Assert.Equal("path.escape", Assert.Throws<CyrifenException>(() => PathSafety.CombineSafe(root, "../" + Path.GetFileName(root).ToUpperInvariant() + "/x")).Error.Code);
        Assert.Equal("path.rooted", Assert.Throws<CyrifenException>(() => PathSafety.CombineSafe(root, "/etc/passwd")).Error.Code);
        Assert.All(new[] { "", "..", "a..b", "a\nb" }, n => Assert.True(PathSafety.IsHostileName(n)));
        Assert.False(PathSafety.IsHostileName("report.v2.txt"));
    }

    [Fact]
    public void ClientErrorMapsExceptions()
    {
        Assert.Equal("conn.refused", ClientError.Map(new SocketException((int)SocketError.ConnectionRefused)).Code);
        Assert.Equal("auth.failed", ClientError.Map(new SshAuthenticationException("denied")).Code);
        Assert.Equal("hostkey.blocked", ClientError.Map(new SshConnectionException("Host key verification failed")).Code);
        var other = ClientError.Map(new InvalidOperationException("boom"));
        Assert.Equal(("unexpected", "boom"), (other.Code, other.Message));
    }

    [Fact]
    public async Task TransferEngineRunsFailsAndCancels()
    {
        using var rt = Env.Runtime();
        TransferJob Job(Func<IProgress<TransferProgress>, CancellationToken, Task> work) =>
            new() { Label = "f", Direction = TransferDirection.Download, Host = "h", Work = work };
        var ok = Job(async (p, ct) =>
        {
            for (ulong i = 1; i <= 200; i++) p.Report(new TransferProgress(i * 5, 1000, "f"));
            await Task.Yield();
        });
        var bad = Job(async (p, ct) => { await Task.Yield(); throw new IOException("disk full"); });
        var slow = Job((p, ct) => Task.Delay(Timeout.Infinite, ct));
        foreach (var job in new[] { ok, bad, slow }) rt.Transfers.Enqueue(job);

        await Env.Until(() => ok.State == TransferState.Completed && bad.State == TransferState.Failed);
        Assert.Equal((1000, 1000), (ok.BytesDone, ok.BytesTotal));
        Assert.Equal("disk full", bad.Error);
        rt.Transfers.Cancel(slow.Id);
        await Env.Until(() => slow.State == TransferState.Canceled && slow.FinishedAt is not null);
    }

    [Fact]
    public void SnippetsSeedOnceAndSnippetsAndWorkspacesSave()
    {
        var dir = Env.TempDir();
        int seeded;
        using (var first = CyrifenRuntime.Open(dir, new MemoryMasterKeyStore()))
        {
            var list = first.Snippets.List();
            seeded = list.Count;
            Assert.NotEmpty(list);
            list[0].Command = "df -h /";
            first.Snippets.Upsert(list[0]);
        }

        using var rt = CyrifenRuntime.Open(dir, new MemoryMasterKeyStore());
        var again = rt.Snippets.List();
        Assert.Equal(seeded, again.Select(s => s.Id).Distinct().Count());
        Assert.Equal(seeded, again.Count);
        Assert.Contains(again, s => s.Command == "df -h /");

        var mine = new SnippetRecord { Name = "Tail syslog", Command = "tail -f /var/log/syslog", Tags = "logs" };
        rt.Snippets.Upsert(mine);
        Assert.Contains(rt.Snippets.List(), s => s.Id == mine.Id && s.Command == mine.Command);
        rt.Snippets.Delete(mine.Id);
        Assert.Equal(seeded, rt.Snippets.List().Count);

        var ws = new WorkspaceRecord { Name = "Ops", LayoutJson = "{\"tabs\":2}", AutoConnect = true };
        rt.Workspaces.Upsert(ws);
        var saved = Assert.Single(rt.Workspaces.List());
        Assert.Equal((ws.Id, "{\"tabs\":2}", true), (saved.Id, saved.LayoutJson, saved.AutoConnect));
        rt.Workspaces.Delete(ws.Id);
        Assert.Empty(rt.Workspaces.List());
    }
}
