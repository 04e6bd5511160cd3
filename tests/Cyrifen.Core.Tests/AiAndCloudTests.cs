using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Cyrifen.Core.Ai;
using Cyrifen.Core.Cloud;
using Cyrifen.Core.Profiles;
using Cyrifen.Core.Security;
using Cyrifen.Stubs;

namespace Cyrifen.Core.Tests;

/// <summary>The AI helper against the chat stand-in, and backup and push against the sync stand-in.</summary>
public sealed class AiAndCloudTests
{
    private static async Task<List<AiChunk>> Collect(AiService ai, string? selection = null)
    {
        var chunks = new List<AiChunk>();
        await foreach (var c in ai.CompleteAsync(new AiRequest { Action = "explain", UserPrompt = "why did it fail", Selection = selection }))
            chunks.Add(c);
        return chunks;
    }

    [Fact]
    public async Task UnconfiguredAiGivesOneNotice()
    {
        using var rt = Env.Runtime();
        var notice = Assert.Single(await Collect(rt.Ai));
        Assert.True(notice.Done);
        Assert.StartsWith("AI is optional", notice.Text);
    }

    [Fact]
    public async Task ConfiguredAiStreamsRedactedCompletionAndReportsRefusedKey()
    {
        using var stub = new ChatCompletionsStub("good-key");
        using var rt = Env.Runtime();
        rt.Ai.Settings = new AiSettings { Provider = AiProviderKind.OpenAi, Model = "m1", Endpoint = stub.Endpoint, ApiKeySecretId = await rt.Vault.PutStringAsync("good-key") };
        var selection = "-----BEGIN OPENSSH PRIVATE KEY-----\nb3BlbnNzaC1rZXktdjE\n-----END OPENSSH PRIVATE KEY-----\nmysql -u root password=hunter2\nexit 1";

        var chunks = await Collect(rt.Ai, selection);
        Assert.True(chunks[^1].Done);
        Assert.All(chunks, c => Assert.True(c.Redacted));
        Assert.Equal(stub.LastReply, string.Concat(chunks.Select(c => c.Text)));
        Assert.Contains("why did it fail", stub.LastReply);
        Assert.DoesNotContain("hunter2", stub.LastBody);
        Assert.DoesNotContain("b3BlbnNzaC1rZXktdjE", stub.LastBody);

        rt.Ai.Settings.ApiKeySecretId = await rt.Vault.PutStringAsync("bad-key");
        Assert.StartsWith("Provider returned 401", Assert.Single(await Collect(rt.Ai)).Text);
    }

    [Fact]
    public void RedactorReplacesSecretShapesAndLeavesPlainText()
    {
        foreach (var (input, secret) in new[]
        {
            ("curl -H 'Authorization: Bearer eyJhbGciOi.x.y' host", "eyJhbGciOi"),
            ("export AWS_ACCESS_KEY=AKIAIOSFODNN7EXAMPLE", "AKIAIOSFODNN7EXAMPLE"),
            ("{\"api_key\": \"abc123\"}", "abc123"),
            ("client_secret: 'p q r'", "p q r"),
        })
        {
            var r = SecretRedactor.Redact(input);
            Assert.True(r.Changed, input);
            Assert.DoesNotContain(secret, r.Text);
        }

        Assert.Equal(new RedactionResult("ls -la /var/log", false), SecretRedactor.Redact("ls -la /var/log"));
        Assert.False(SecretRedactor.Redact(null).Changed);
    }

    [Fact]
    public void ClassifierRanksCommands()
    {
        Assert.Equal(CommandRisk.High, CommandRiskClassifier.Classify("sudo RM -RF /"));
        Assert.Equal(CommandRisk.Caution, CommandRiskClassifier.Classify("rm -rf ./build"));
        Assert.Equal(CommandRisk.Low, CommandRiskClassifier.Classify("ls -la"));
    }

    private static SyncDocument Document() => new()
    {
        DeviceId = "dev1",
        Profiles = [new HostProfile { Name = "web", Hostname = "web.local", Auth = AuthMethod.PrivateKey }],
        Snippets = [new SnippetRecord { Id = "s1", Name = "Uptime", Command = "uptime" }],
        Workspaces = [new WorkspaceRecord { Id = "w1", Name = "Ops", LayoutJson = "{\"tabs\":1}" }],
    };

    [Fact]
    public void BackupRoundTripsAndRefusesWrongPassword()
    {
        using var rt = Env.Runtime();
        var doc = Document();
        var blob = rt.Cloud.CreateEncryptedBackup(doc, "correct horse");
        Assert.Equal(JsonSerializer.Serialize(doc), JsonSerializer.Serialize(rt.Cloud.RestoreEncryptedBackup(blob, "correct horse")));
        Assert.ThrowsAny<CryptographicException>(() => rt.Cloud.RestoreEncryptedBackup(blob, "wrong"));
    }

    [Fact]
    public async Task PushNeedsSignInSealsWithDeviceKeyAndReportsRefusedToken()
    {
        var keys = new MemoryMasterKeyStore();
        using var rt = Env.Runtime(keys);
        var server = new CloudSyncStub("token-1");
        var cloud = new CloudSyncService(rt.Vault, keys, new HttpClient(server));
        var doc = Document();

        var offline = await cloud.PushAsync(doc);
        Assert.False(offline.Ok);
        Assert.StartsWith("Not signed in", offline.Message);

        cloud.Account.AccessTokenSecretId = await rt.Vault.PutStringAsync("token-1");
        Assert.True((await cloud.PushAsync(doc)).Ok);
        Assert.NotNull(cloud.Account.LastSync);
        var plain = AesGcmSeal.Decrypt(await keys.GetOrCreateAsync(), server.Stored, "cyrifen-cloud-v1"u8);
        Assert.Equal(JsonSerializer.Serialize(doc), Encoding.UTF8.GetString(plain));

        cloud.Account.AccessTokenSecretId = await rt.Vault.PutStringAsync("token-2");
        var refused = await cloud.PushAsync(doc);
        Assert.False(refused.Ok);
        Assert.StartsWith("Cloud returned 401", refused.Message);

        var silent = new CloudSyncService(rt.Vault, keys, new HttpClient(new SilentServer()) { Timeout = TimeSpan.FromMilliseconds(200) }) { Account = cloud.Account };
        Assert.StartsWith("Could not reach", (await silent.PushAsync(doc)).Message);
    }

    /// <summary>A sync server that never answers.</summary>
    private sealed class SilentServer : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            await Task.Delay(Timeout.Infinite, cancellationToken);
            return new HttpResponseMessage();
        }
    }
}
