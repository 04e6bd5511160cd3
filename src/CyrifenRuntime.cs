/*
 * Builds the core service graph over one data directory. It opens the SQLite database, then hands
 * its connection, the vault and the SSH session service to the stores and services that depend on
 * them, and seeds default snippets on every open. Dispose shuts down tunnels, SSH, SFTP and FTP
 * before closing the database those stores write to.
 */
using Microsoft.Extensions.Logging;
using Cyrifen.Core.Ai;
using Cyrifen.Core.Cloud;
using Cyrifen.Core.Ftp;
using Cyrifen.Core.Profiles;
using Cyrifen.Core.Security;
using Cyrifen.Core.Sftp;
using Cyrifen.Core.Snippets;
using Cyrifen.Core.Ssh;
using Cyrifen.Core.Storage;
using Cyrifen.Core.Transfers;
using Cyrifen.Core.Tunnels;

namespace Cyrifen.Core;

/// <summary>Composition root for the cross-platform core. The UI layers receive this and
/// never construct services themselves so there is exactly one database + one session
/// table process-wide.</summary>
public sealed class CyrifenRuntime : IDisposable
{
    public required string DataDirectory { get; init; }
    public required AppDatabase Database { get; init; }
    public required Vault Vault { get; init; }
    public required ProfileStore Profiles { get; init; }
    public required SshSessionService Ssh { get; init; }
    public required SftpService Sftp { get; init; }
    public required FtpService Ftp { get; init; }
    public required TunnelService Tunnels { get; init; }
    public required TransferEngine Transfers { get; init; }
    public required SnippetStore Snippets { get; init; }
    public required WorkspaceStore Workspaces { get; init; }
    public required CloudSyncService Cloud { get; init; }
    public required AiService Ai { get; init; }

    public static CyrifenRuntime Open(string dataDirectory, IMasterKeyStore masterKeyStore, ILogger? logger = null)
    {
        Directory.CreateDirectory(dataDirectory);
        var db = AppDatabase.Open(dataDirectory);
        // The vault gets a factory, not a store, so each call of the lambda builds a new
        // SqliteSecrets on the same shared connection.
        var vault = new Vault(masterKeyStore, () => db.Secrets());
        var profiles = new ProfileStore(db.Connection);
        var ssh = new SshSessionService(profiles, vault);
        var sftp = new SftpService(profiles, vault, ssh);
        var snippets = new SnippetStore(db.Connection);
        snippets.SeedDefaults();
        // With no logger given, nothing is logged.
        logger?.LogInformation("{App} runtime opened at {Dir}", "Cyrifen", dataDirectory);
        return new CyrifenRuntime
        {
            DataDirectory = dataDirectory,
            Database = db,
            Vault = vault,
            Profiles = profiles,
            Ssh = ssh,
            Sftp = sftp,
            Ftp = new FtpService(),
            Tunnels = new TunnelService(ssh),
            Transfers = new TransferEngine(3),
            Snippets = snippets,
            Workspaces = new WorkspaceStore(db.Connection),
            Cloud = new CloudSyncService(vault, masterKeyStore, null),
            Ai = new AiService(vault, null),
        };
    }

    public void Dispose()
    {
        // Tunnels stop first because their forwards are attached to SSH clients and are detached
        // through Ssh.Get, which finds nothing once Ssh.Dispose has cleared its table.
        Tunnels.Dispose();
        Ssh.Dispose();
        Sftp.Dispose();
        Ftp.Dispose();
        // The database closes last because the stores above use its connection.
        Database.Dispose();
    }
}
