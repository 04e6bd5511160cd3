using Renci.SshNet;
using Renci.SshNet.Sftp;
using Cyrifen.Core.Errors;
using Cyrifen.Core.Profiles;
using Cyrifen.Core.Security;
using Cyrifen.Core.Ssh;
using Cyrifen.Core.Transfers;

namespace Cyrifen.Core.Sftp;

/// <summary>SFTP client pool, driven the same way as FtpService. Clients connect through
/// SshSessionService, so authentication, host keys and jump hosts work as for terminals.</summary>
public sealed class SftpService : IDisposable
{
    private readonly SshSessionService _ssh;
    private readonly Dictionary<string, SshLink<SftpClient>> _clients = new();

    public SftpService(ProfileStore profiles, Vault vault, SshSessionService ssh) => _ssh = ssh;

    /// <summary>Returns Ok with the client id, or the same NeedTrust / Blocked / Fail results as a terminal.</summary>
    public async Task<ConnectResult> OpenAsync(ConnectRequest request, CancellationToken cancellationToken = default)
    {
        var link = await _ssh.OpenAsync(request, info => new SftpClient(info), cancellationToken).ConfigureAwait(false);
        if (link.Client is null) return link.Failure!;
        var id = Guid.NewGuid().ToString("N");
        lock (_clients) _clients[id] = link;
        return ConnectResult.Ok(id);
    }

    /// <summary>Folders first, then by name ignoring case; "." and ".." are left out.</summary>
    public async Task<IReadOnlyList<RemoteEntry>> ListAsync(string id, string path, CancellationToken ct = default)
    {
        var entries = new List<RemoteEntry>();
        await foreach (var f in Client(id).ListDirectoryAsync(path, ct).ConfigureAwait(false))
        {
            if (f.Name is "." or "..") continue;
            entries.Add(new RemoteEntry
            {
                Name = f.Name,
                FullName = f.FullName,
                IsDirectory = f.IsDirectory,
                Length = f.Length,
                Modified = new DateTimeOffset(DateTime.SpecifyKind(f.LastWriteTimeUtc, DateTimeKind.Utc)),
                Permissions = Mode(f.Attributes),
            });
        }

        return entries
            .OrderByDescending(e => e.IsDirectory)
            .ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public async Task UploadAsync(string id, string local, string remote, IProgress<TransferProgress>? progress, CancellationToken ct)
    {
        var client = Client(id);
        await using var input = File.OpenRead(local);
        var total = input.Length;
        await client.UploadFileAsync(input, remote,
            new SyncProgress<UploadFileProgressReport>(r => progress?.Report(new TransferProgress(r.TotalBytesUploaded, total, remote))), ct).ConfigureAwait(false);
    }

    public async Task DownloadAsync(string id, string remote, string local, IProgress<TransferProgress>? progress, CancellationToken ct)
    {
        var client = Client(id);
        var total = (await client.GetAttributesAsync(remote, ct).ConfigureAwait(false)).Size;
        await using var output = File.Create(local);
        await client.DownloadFileAsync(remote, output,
            new SyncProgress<DownloadFileProgressReport>(r => progress?.Report(new TransferProgress(r.TotalBytesDownloaded, total, remote))), ct).ConfigureAwait(false);
    }

    public Task RenameAsync(string id, string from, string to, CancellationToken ct) => Client(id).RenameFileAsync(from, to, ct);
    public Task DeleteFileAsync(string id, string path, CancellationToken ct) => Client(id).DeleteFileAsync(path, ct);
    public Task DeleteDirAsync(string id, string path, CancellationToken ct) => Client(id).DeleteDirectoryAsync(path, ct);
    public Task MkdirAsync(string id, string path, CancellationToken ct) => Client(id).CreateDirectoryAsync(path, ct);

    public Task CloseAsync(string id)
    {
        SshLink<SftpClient>? link;
        lock (_clients) _clients.Remove(id, out link);
        link?.Close();
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        lock (_clients)
        {
            foreach (var link in _clients.Values) link.Close();
            _clients.Clear();
        }
    }

    /// <summary>
    /// Unknown or closed ids throw the user-facing "sftp.closed" error.
    /// </summary>
    private SftpClient Client(string id)
    {
        lock (_clients)
            return _clients.TryGetValue(id, out var link)
                ? link.Client!
                : throw new CyrifenException(new ClientError("sftp.closed", "SFTP closed", "The SFTP session ended.", new[] { "Reconnect." }));
    }

    /// <summary>Octal permission digits, as FTP listings show them (for example "755").</summary>
    private static string Mode(SftpFileAttributes a) => string.Concat(
        new[]
        {
            (a.OwnerCanRead, a.OwnerCanWrite, a.OwnerCanExecute),
            (a.GroupCanRead, a.GroupCanWrite, a.GroupCanExecute),
            (a.OthersCanRead, a.OthersCanWrite, a.OthersCanExecute),
        }.Select(t => (t.Item1 ? 4 : 0) + (t.Item2 ? 2 : 0) + (t.Item3 ? 1 : 0)));
}
