/*
 * Opens SSH connections, optionally through a jump host, and keeps a table of interactive shell
 * sessions. OpenAsync builds authentication from inline secrets or vault-held profile secrets. It
 * connects the jump host, forwards a loopback port to the target, then connects the target under a
 * host-key check. ConnectAsync wraps the resulting client in a shell stream and registers a
 * LiveSession under its id. It then starts Pump, which raises Output with each chunk read.
 * Disconnected sessions stay in the table, so ReconnectAsync can reuse an id and its last request,
 * until Dispose clears everything.
 */
using System.Collections.Concurrent;
using System.Text;
using Renci.SshNet;
using Cyrifen.Core.Errors;
using Cyrifen.Core.Profiles;
using Cyrifen.Core.Security;

namespace Cyrifen.Core.Ssh;

/// <summary>One-shot connect parameters assembled from a <see cref="HostProfile"/> plus inline
/// credentials (typed into the UI). Secret values are never persisted here.</summary>
public sealed class ConnectRequest
{
    /// <summary>
    /// Used to save a typed password, and to fall back to the profile's vault secrets when no
    /// inline password or key is given.
    /// </summary>
    public string? ProfileId { get; init; }
    public string Host { get; init; } = "";
    public int Port { get; init; } = 22;
    public string Username { get; init; } = "";
    public AuthMethod Auth { get; init; }
    public string? Password { get; init; }
    public byte[]? PrivateKey { get; init; }
    public string? Passphrase { get; init; }
    /// <summary>
    /// The jump profile is always authenticated with its own stored secrets, never with this
    /// request's inline ones.
    /// </summary>
    public string? JumpProfileId { get; init; }
    public int KeepAliveSeconds { get; init; } = 30;
    public int TimeoutSeconds { get; init; } = 20;
    public uint Cols { get; init; } = 120;
    public uint Rows { get; init; } = 32;
    public string Title { get; init; } = "";
    /// <summary>
    /// Acts only when Password and ProfileId are both set, the profile exists and the connection
    /// has already succeeded.
    /// </summary>
    public bool SavePassword { get; init; }
}

/// <summary>Result of an attempted connection. When <see cref="HostKeyDecision"/> is set,
/// the UI must show the fingerprint and ask before retrying with that key.</summary>
public sealed class ConnectResult
{
    public bool Connected { get; init; }
    public string? SessionId { get; init; }
    /// <summary>
    /// Null on success and on failures that have nothing to do with host keys.
    /// </summary>
    public HostKeyDecision? HostKeyDecision { get; init; }
    public PresentedHostKey? PresentedKey { get; init; }
    public ClientError? Error { get; init; }

    public static ConnectResult Ok(string id) => new() { Connected = true, SessionId = id };

    /// <summary>
    /// Carries no Error; callers tell this case apart by HostKeyDecision being Unknown.
    /// </summary>
    public static ConnectResult NeedTrust(PresentedHostKey key) =>
        new() { Connected = false, HostKeyDecision = Security.HostKeyDecision.Unknown, PresentedKey = key };

    public static ConnectResult Blocked(PresentedHostKey key) =>
        new()
        {
            Connected = false,
            HostKeyDecision = Security.HostKeyDecision.Changed,
            PresentedKey = key,
            Error = new ClientError(
                "hostkey.changed",
                "HOST KEY CHANGED",
                "The host identity does not match the key previously trusted for this address. This can be a man-in-the-middle attack.",
                [
                    "Do not continue unless you intentionally rotated this server's host key.",
                    "Compare the SHA256 fingerprint using a second trusted channel.",
                    "If you rotated the key yourself, replace the recorded identity from the warning dialog.",
                ]),
        };

    /// <summary>
    /// Leaves HostKeyDecision null, unlike NeedTrust and Blocked.
    /// </summary>
    public static ConnectResult Fail(ClientError error) => new() { Connected = false, Error = error };
}

/// <summary>A live SSH connection with its interactive shell and traffic counters.</summary>
public sealed class LiveSession
{
    public required string Id { get; init; }
    public required string Title { get; set; }
    public required string Host { get; init; }
    public required int Port { get; init; }
    public required string Username { get; init; }
    public SessionKind Kind { get; init; }
    /// <summary>
    /// Starts as Connected; Disconnect or the end of Pump sets it to Disconnected.
    /// </summary>
    public SessionStatus Status { get; set; }
    public string? ProfileId { get; init; }
    /// <summary>
    /// BytesIn grows on the pump thread, while Write adds to BytesOut.
    /// </summary>
    public long BytesIn { get; set; }
    public long BytesOut { get; set; }
    public string? Cipher { get; set; }
    public string? ServerVersion { get; set; }
    internal SshClient? Client { get; set; }
    internal SshClient? JumpClient { get; set; }
    internal ForwardedPortLocal? JumpForward { get; set; }
    internal ShellStream? Shell { get; set; }
    public ConnectRequest? LastRequest { get; set; }
    public DateTimeOffset ConnectedAt { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// Pump checks this only between reads, so a read that is already waiting ends through the
    /// shell disposal that Disconnect does next.
    /// </summary>
    internal CancellationTokenSource Cts { get; set; } = new();
}

/// <summary>A connected client with the jump host and forward it rides, or why it failed.</summary>
internal sealed class SshLink<T> where T : BaseClient
{
    /// <summary>
    /// OpenAsync sets either Client (with Jump and Forward when used) or Failure, never both.
    /// </summary>
    public T? Client { get; init; }
    public SshClient? Jump { get; init; }
    public ForwardedPortLocal? Forward { get; init; }
    public ConnectResult? Failure { get; init; }

    public void Close() => SshSessionService.Close(Client, Forward, Jump);
}

/// <summary>Opens SSH terminal sessions over SSH.NET, checks host keys against the trusted ones
/// and keeps the table of live sessions.</summary>
public sealed class SshSessionService : IDisposable
{
    private readonly ProfileStore _profiles;
    private readonly Vault _vault;
    /// <summary>
    /// Keyed by session id; holds disconnected sessions too, until Dispose clears them.
    /// </summary>
    private readonly ConcurrentDictionary<string, LiveSession> _sessions = new();

    /// <summary>Shell output as it arrives: the session id and the bytes.</summary>
    public event Action<string, byte[]>? Output;

    public SshSessionService(ProfileStore profiles, Vault vault)
    {
        _profiles = profiles;
        _vault = vault;
    }

    /// <summary>
    /// Returns a session whatever its status, unlike the private Session helper.
    /// </summary>
    public LiveSession? Get(string id) => _sessions.TryGetValue(id, out var s) ? s : null;

    /// <summary>
    /// Returns a copy ordered oldest connection first.
    /// </summary>
    public IReadOnlyList<LiveSession> List() => _sessions.Values.OrderBy(s => s.ConnectedAt).ToList();

    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens.
    /// </summary>
    public Task<ConnectResult> ConnectAsync(ConnectRequest request, CancellationToken cancellationToken = default)
        => ConnectAsync(request, Guid.NewGuid().ToString("N"), cancellationToken);

    /// <summary>Closes the session and connects it again from its last request, under the same id.</summary>
    public async Task<ConnectResult> ReconnectAsync(string id, CancellationToken cancellationToken = default)
    {
        // live: false lets a Disconnected session be reconnected. An unknown id throws ssh.closed.
        // ConnectAsync sets LastRequest on every session it stores.
        var request = Session(id, live: false).LastRequest!;
        // The old client and jump host close first. If the new connect fails, the old entry stays
        // listed as Disconnected.
        Disconnect(id);
        return await ConnectAsync(request, id, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Sends typed input to the shell.</summary>
    public void Write(string id, string text)
    {
        var session = Session(id);
        // BytesOut counts encoded bytes, so typing "é" adds 2.
        var bytes = Encoding.UTF8.GetBytes(text);
        session.Shell!.Write(bytes, 0, bytes.Length);
        session.Shell.Flush();
        session.BytesOut += bytes.Length;
    }

    /// <summary>
    /// Only Connected sessions can be resized; the pixel width and height are passed as 0.
    /// </summary>
    public void Resize(string id, uint cols, uint rows) => Session(id).Shell!.ChangeWindowSize(cols, rows, 0, 0);

    /// <summary>Closes the shell, the connection and any jump host; the session stays listed as
    /// Disconnected. An unknown id is ignored.</summary>
    public void Disconnect(string id)
    {
        if (Get(id) is not { } s) return;
        s.Status = SessionStatus.Disconnected;
        // Cancelling before disposing the shell stops Pump from reading again.
        s.Cts.Cancel();
        try { s.Shell?.Dispose(); } catch { }
        Close(s.Client, s.JumpForward, s.JumpClient);
    }

    public void Dispose()
    {
        // Iterates over a copied key array, so Disconnect runs on a stable set before the table is
        // emptied.
        foreach (var id in _sessions.Keys.ToArray()) Disconnect(id);
        _sessions.Clear();
    }

    private async Task<ConnectResult> ConnectAsync(ConnectRequest request, string id, CancellationToken ct)
    {
        var link = await OpenAsync(request, info => new SshClient(info), ct).ConfigureAwait(false);
        // On failure OpenAsync has already closed whatever it opened.
        if (link.Client is not { } client) return link.Failure!;
        try
        {
            // Runs after the connect succeeds, so a password the server rejected is never stored.
            if (request.SavePassword && request.Password is not null && request.ProfileId is not null
                && _profiles.Get(request.ProfileId) is { } profile)
            {
                // The vault returns a new secret id, which is written onto the profile and
                // persisted by Upsert.
                profile.PasswordSecretId = await _vault.PutStringAsync(request.Password, ct).ConfigureAwait(false);
                _profiles.Upsert(profile);
            }

            // Uses terminal type xterm-256color with zero pixel size and a 64 KiB buffer.
            var shell = client.CreateShellStream("xterm-256color", request.Cols, request.Rows, 0, 0, 64 * 1024);
            var session = new LiveSession
            {
                Id = id,
                Title = string.IsNullOrWhiteSpace(request.Title) ? $"{request.Username}@{request.Host}:{request.Port}" : request.Title,
                Host = request.Host,
                Port = request.Port,
                Username = request.Username,
                Kind = link.Jump is null ? SessionKind.Direct : SessionKind.Jump,
                Status = SessionStatus.Connected,
                ProfileId = request.ProfileId,
                Cipher = client.ConnectionInfo.CurrentServerEncryption,
                ServerVersion = client.ConnectionInfo.ServerVersion,
                Client = client,
                JumpClient = link.Jump,
                JumpForward = link.Forward,
                Shell = shell,
                LastRequest = request,
                ConnectedAt = DateTimeOffset.UtcNow,
            };
            // The indexer overwrites any entry with this id, which is how ReconnectAsync replaces
            // the old session object.
            _sessions[id] = session;
            // Runs without being awaited on the thread pool, so Output handlers are called from
            // that thread.
            _ = Task.Run(() => Pump(session));
            return ConnectResult.Ok(id);
        }
        catch (Exception ex)
        {
            // Shell creation or saving the password failed after connecting; the client, forward
            // and jump host are released before the error is returned.
            link.Close();
            return ConnectResult.Fail(ClientError.Map(ex));
        }
    }

    /// <summary>Hands shell output to Output until the shell closes.</summary>
    private void Pump(LiveSession session)
    {
        var buffer = new byte[16 * 1024];
        try
        {
            int n;
            // The loop ends on cancellation, on a read returning 0, or on an exception.
            while (!session.Cts.IsCancellationRequested && (n = session.Shell!.Read(buffer, 0, buffer.Length)) > 0)
            {
                session.BytesIn += n;
                // The range copies the first n bytes into a new array, so handlers may keep it
                // while the buffer is reused.
                Output?.Invoke(session.Id, buffer[..n]);
            }
        }
        catch { }
        // This changes the captured object only, so after a reconnect the old pump cannot mark the
        // replacement session Disconnected.
        session.Status = SessionStatus.Disconnected;
    }

    /// <summary>
    /// Connects a client of the caller's kind with the request's authentication, host-key check
    /// and jump host. SftpService opens its clients through here too.
    /// </summary>
    internal async Task<SshLink<T>> OpenAsync<T>(ConnectRequest request, Func<ConnectionInfo, T> create, CancellationToken ct)
        where T : BaseClient
    {
        // These start null so the catch and the final Close release exactly what was opened before
        // a failure.
        SshClient? jump = null;
        ForwardedPortLocal? forward = null;
        T? client = null;
        ConnectResult? failure = null;
        try
        {
            var (host, port) = (request.Host, request.Port);
            if (request.JumpProfileId is not null)
            {
                // A missing jump profile throws here and is turned into a Fail result by the catch
                // below.
                var jp = _profiles.Get(request.JumpProfileId) ?? throw new CyrifenException(new ClientError(
                    "jump.missing", "Jump host not found", "The jump host profile no longer exists.", ["Pick another jump host."]));
                jump = new SshClient(Info(jp.Hostname, jp.Port, jp.Username, await AuthAsync(jp.Username, jp.Auth, null, null, null, jp, ct), jp.TimeoutSeconds));
                // The jump host's key is checked under its own hostname and port, and its
                // NeedTrust or Blocked result is returned just as for the target.
                failure = await ConnectCheckedAsync(jump, jp.Hostname, jp.Port, jp.KeepAliveSeconds, ct).ConfigureAwait(false);
                if (failure is null)
                {
                    forward = new ForwardedPortLocal("127.0.0.1", 0, request.Host, (uint)request.Port);
                    jump.AddForwardedPort(forward);
                    forward.Start();
                    (host, port) = ("127.0.0.1", (int)forward.BoundPort);
                }
            }

            if (failure is null)
            {
                // The profile is read only for its vault secrets; an unknown id gives null and
                // inline secrets alone.
                var profile = request.ProfileId is null ? null : _profiles.Get(request.ProfileId);
                var auth = await AuthAsync(request.Username, request.Auth, request.Password, request.PrivateKey, request.Passphrase, profile, ct);
                // The factory lets callers build a client of another BaseClient type over the same
                // connection info.
                client = create(Info(host, port, request.Username, auth, request.TimeoutSeconds));
                // Through a jump host the key is still checked under the target's own host and port.
                failure = await ConnectCheckedAsync(client, request.Host, request.Port, request.KeepAliveSeconds, ct).ConfigureAwait(false);
                // On success nothing is closed; the returned link now owns the client, forward and
                // jump host.
                if (failure is null) return new SshLink<T> { Client = client, Jump = jump, Forward = forward };
            }
        }
        catch (Exception ex)
        {
            // Any other exception, authentication failures included, becomes a Fail result mapped
            // by ClientError.Map.
            failure = ConnectResult.Fail(ClientError.Map(ex));
        }

        // Reached only on failure; each of the three may still be null.
        Close(client, forward, jump);
        return new SshLink<T> { Failure = failure };
    }

    /// <summary>Connects, accepting the host key only when it equals the trusted one; an unknown key
    /// gives NeedTrust and a different one Blocked. Other failures throw.</summary>
    private async Task<ConnectResult?> ConnectCheckedAsync(BaseClient client, string host, int port, int keepAliveSeconds, CancellationToken ct)
    {
        PresentedHostKey? presented = null;
        var decision = HostKeyDecision.Trusted;
        // The handler records the presented key and decision. Setting CanTrust to false makes
        // ConnectAsync throw, and the filter below turns that into NeedTrust or Blocked.
        client.HostKeyReceived += (_, e) =>
        {
            presented = new PresentedHostKey { Host = host, Port = port, KeyType = e.HostKeyName, Sha256Fingerprint = e.FingerPrintSHA256, HostKey = e.HostKey };
            decision = HostKeyPolicy.Decide(_profiles.GetHostKey(host, port), presented);
            e.CanTrust = decision == HostKeyDecision.Trusted;
        };
        // Both the jump host and the target take their keep-alive interval from the caller's
        // argument.
        client.KeepAliveInterval = TimeSpan.FromSeconds(keepAliveSeconds);
        try
        {
            await client.ConnectAsync(ct).ConfigureAwait(false);
            return null;
        }
        catch (Exception) when (presented is not null && decision != HostKeyDecision.Trusted)
        {
            return decision == HostKeyDecision.Unknown ? ConnectResult.NeedTrust(presented) : ConnectResult.Blocked(presented);
        }
    }

    /// <summary>Inline secrets win; without any, the named profile's secrets are read from the Vault.</summary>
    private async Task<AuthenticationMethod> AuthAsync(string user, AuthMethod auth, string? password, byte[]? key, string? passphrase, HostProfile? profile, CancellationToken ct)
    {
        // An inline password or key skips the profile entirely; otherwise password, key and
        // passphrase are all taken from the profile, replacing any inline passphrase.
        if (password is null && key is null && profile is not null)
        {
            password = profile.PasswordSecretId is null ? null : await _vault.GetStringAsync(profile.PasswordSecretId, ct).ConfigureAwait(false);
            key = profile.KeySecretId is null ? null : await _vault.GetAsync(profile.KeySecretId, ct).ConfigureAwait(false);
            passphrase = profile.PassphraseSecretId is null ? null : await _vault.GetStringAsync(profile.PassphraseSecretId, ct).ConfigureAwait(false);
        }

        // Only AuthMethod.PrivateKey selects key authentication; a missing key becomes an empty
        // stream, and a missing password becomes an empty string.
        return auth == AuthMethod.PrivateKey
            ? new PrivateKeyAuthenticationMethod(user, new PrivateKeyFile(new MemoryStream(key ?? []), passphrase))
            : new PasswordAuthenticationMethod(user, password ?? "");
    }

    private static ConnectionInfo Info(string host, int port, string user, AuthenticationMethod auth, int timeoutSeconds)
        => new(host, port, user, auth) { Timeout = TimeSpan.FromSeconds(timeoutSeconds) };

    /// <summary>Closes a client, then the forward and jump host it rode; errors are swallowed.</summary>
    internal static void Close(BaseClient? client, ForwardedPortLocal? forward, SshClient? jump)
    {
        // The client closes before the forward it connects through, and the forward closes before
        // the jump host that carries it.
        try { client?.Dispose(); } catch { }
        try { forward?.Dispose(); } catch { }
        try { jump?.Dispose(); } catch { }
    }

    /// <summary>
    /// By default only a Connected session is returned; an unknown id or a closed session throws
    /// ssh.closed.
    /// </summary>
    private LiveSession Session(string id, bool live = true)
        => Get(id) is { } s && (!live || s.Status == SessionStatus.Connected)
            ? s
            : throw new CyrifenException(new ClientError("ssh.closed", "SSH session closed", "The SSH session ended.", ["Reconnect."]));
}
