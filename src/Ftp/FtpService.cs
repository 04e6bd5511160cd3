/*
 * Keeps connected FluentFTP clients in a pool keyed by random ids. OpenAsync builds and connects a
 * client and only then registers it, and it hands the id back to the caller. Every other operation
 * resolves the id through Client, which throws an "ftp.closed" error once the id is gone.
 * CloseAsync removes one client, and Dispose drops them all. The dictionary is locked only for
 * lookups and updates, so transfers on different sessions run outside the lock.
 */
using FluentFTP;
using Cyrifen.Core.Errors;
using Cyrifen.Core.Sftp;

namespace Cyrifen.Core.Ftp;

public sealed class FtpConnectRequest
{
    public required string Host { get; init; }
    public int Port { get; init; } = 21;
    public required string Username { get; init; }
    public string Password { get; init; } = "";
    public FtpSecurity Security { get; init; }
    public bool Passive { get; init; } = true;
}

/// <summary>FTP/FTPS client pool.</summary>
public sealed class FtpService : IDisposable
{
    private readonly Dictionary<string, AsyncFtpClient> _clients = new();

    /// <summary>
    /// ExplicitTls and ImplicitTls pick the matching FluentFTP mode, and any other Security value
    /// connects in plaintext.
    /// </summary>
    public async Task<string> OpenAsync(FtpConnectRequest request, CancellationToken cancellationToken = default)
    {
        var client = new AsyncFtpClient(request.Host, request.Username, request.Password, request.Port);
        client.Config.EncryptionMode = request.Security switch
        {
            FtpSecurity.ExplicitTls => FtpEncryptionMode.Explicit,
            FtpSecurity.ImplicitTls => FtpEncryptionMode.Implicit,
            _ => FtpEncryptionMode.None,
        };
        client.Config.ValidateAnyCertificate = false;
        // Unticking Passive chooses active mode (PORT): the server connects back to this machine.
        client.Config.DataConnectionType = request.Passive ? FtpDataConnectionType.PASV : FtpDataConnectionType.PORT;

        // A failed connect disposes the client before rethrowing, so nothing half-open reaches the
        // pool.
        try
        {
            await client.Connect(cancellationToken).ConfigureAwait(false);
        }
        catch (FluentFTP.Exceptions.FtpCommandException e)
        {
            client.Dispose();
            throw new CyrifenException(new ClientError("ftp.auth", "FTP login failed", e.Message,
                new[] { "Confirm username and password.", "Some servers require FTPS (explicit TLS)." }));
        }
        catch
        {
            client.Dispose();
            throw;
        }

        // The "N" format gives 32 hex digits with no hyphens.
        var id = Guid.NewGuid().ToString("N");
        lock (_clients) _clients[id] = client;
        return id;
    }

    /// <summary>
    /// Reports the configured mode rather than probing the connection.
    /// </summary>
    public bool IsEncrypted(string id) => Client(id).Config.EncryptionMode != FtpEncryptionMode.None;

    public async Task<IReadOnlyList<RemoteEntry>> ListAsync(string id, string path, CancellationToken ct = default)
    {
        // Drops the "." and ".." entries, turns backslashes into '/', and treats Modified as UTC
        // without converting it. Directories sort first, then names ignoring case, e.g. dir "A",
        // "a.log", "b.txt".
        var items = await Client(id).GetListing(path, ct).ConfigureAwait(false);
        return items
            .Where(i => i.Name is not "." and not "..")
            .Select(i => new RemoteEntry
            {
                Name = i.Name,
                FullName = i.FullName.Replace('\\', '/'),
                IsDirectory = i.Type == FtpObjectType.Directory,
                Length = i.Size,
                Modified = new DateTimeOffset(DateTime.SpecifyKind(i.Modified, DateTimeKind.Utc)),
                Permissions = i.Chmod.ToString(),
            })
            .OrderByDescending(e => e.IsDirectory)
            .ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Overwrites an existing remote file, and the true argument lets FluentFTP create missing
    /// remote directories. No verification is done after the transfer.
    /// </summary>
    public Task UploadAsync(string id, string local, string remote, IProgress<FtpProgress>? progress, CancellationToken ct)
        => Client(id).UploadFile(local, remote, FtpRemoteExists.Overwrite, true, FtpVerify.None, progress, ct);

    /// <summary>
    /// Overwrites an existing local file and does no verification.
    /// </summary>
    public Task DownloadAsync(string id, string remote, string local, IProgress<FtpProgress>? progress, CancellationToken ct)
        => Client(id).DownloadFile(local, remote, FtpLocalExists.Overwrite, FtpVerify.None, progress, ct);

    public Task RenameAsync(string id, string from, string to, CancellationToken ct)
        => Client(id).Rename(from, to, ct);

    public Task DeleteFileAsync(string id, string path, CancellationToken ct) => Client(id).DeleteFile(path, ct);
    public Task DeleteDirAsync(string id, string path, CancellationToken ct) => Client(id).DeleteDirectory(path, ct);
    public Task MkdirAsync(string id, string path, CancellationToken ct) => Client(id).CreateDirectory(path, ct);

    /// <summary>
    /// An unknown id is a no-op. The id is removed first, so later calls fail with "ftp.closed".
    /// </summary>
    public async Task CloseAsync(string id)
    {
        AsyncFtpClient? c;
        lock (_clients) _clients.Remove(id, out c);
        if (c is not null)
        {
            // Disconnect errors are swallowed and it gets no token, so Dispose always runs.
            try { await c.Disconnect(CancellationToken.None); } catch { }
            c.Dispose();
        }
    }

    public void Dispose()
    {
        lock (_clients)
        {
            // Clients are disposed without a Disconnect, and one failure does not stop the rest.
            foreach (var c in _clients.Values) { try { c.Dispose(); } catch { } }
            _clients.Clear();
        }
    }

    /// <summary>
    /// Only the lookup is locked, and the caller uses the client after the lock is released.
    /// </summary>
    private AsyncFtpClient Client(string id)
    {
        lock (_clients)
            return _clients.TryGetValue(id, out var c)
                ? c
                : throw new CyrifenException(new ClientError("ftp.closed", "FTP closed", "The FTP session ended.", new[] { "Reconnect." }));
    }
}
