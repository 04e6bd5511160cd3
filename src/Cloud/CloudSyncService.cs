/*
 * Turns a sync document into JSON and seals it with AES-GCM in one of two ways. A backup uses a
 * key derived from a password. A cloud snapshot uses the master key store and is uploaded with a
 * bearer token read from the vault. Each way binds its own label as associated data. PushAsync
 * reports sign-in, status and network failures as result objects, and on success it changes only
 * LastSync. Sign-in state comes from the mutable Account.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Cyrifen.Core.Security;

namespace Cyrifen.Core.Cloud;

/// <summary>Optional encrypted snapshot sync. Failure must never endanger local data.</summary>
public sealed class CloudSyncService
{
    /// <summary>
    /// Replacing or editing Account changes IsSignedIn and which vault secret PushAsync reads.
    /// </summary>
    public CloudAccount Account { get; set; } = new();

    private readonly Vault _vault;
    private readonly IMasterKeyStore _master;
    private readonly HttpClient _http;

    public CloudSyncService(Vault vault, IMasterKeyStore master, HttpClient? http = null)
    {
        _vault = vault;
        _master = master;
        // Only a client created here gets the 20-second timeout; a supplied client keeps its own
        // settings.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        // This is added to the client's default headers, so a supplied client also sends it on its
        // other requests.
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("Cyrifen/0.1.1");
    }

    /// <summary>
    /// This checks only that a secret id is set; the token itself is first read in PushAsync.
    /// </summary>
    public bool IsSignedIn => !string.IsNullOrEmpty(Account.AccessTokenSecretId);

    /// <summary>
    /// The work runs synchronously, and the returned task is already complete.
    /// </summary>
    public Task<byte[]> CreateEncryptedBackupAsync(SyncDocument document, string password)
    {
        return Task.FromResult(CreateEncryptedBackup(document, password));
    }

    public byte[] CreateEncryptedBackup(SyncDocument document, string password)
    {
        var plaintext = JsonSerializer.SerializeToUtf8Bytes(document);
        var key = DeriveBackupKey(password);
        try
        {
            // The label is bound as associated data, so a cloud blob sealed with
            // "cyrifen-cloud-v1" will not open as a backup.
            return AesGcmSeal.Encrypt(key, plaintext, Encoding.UTF8.GetBytes("cyrifen-backup-v1"));
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(key);
        }
    }

    public SyncDocument RestoreEncryptedBackup(byte[] blob, string password)
    {
        // The key is derived again from the password, and the finally block clears it even when
        // decryption or parsing throws.
        var key = DeriveBackupKey(password);
        try
        {
            var plain = AesGcmSeal.Decrypt(key, blob, Encoding.UTF8.GetBytes("cyrifen-backup-v1"));
            // A payload that is the JSON literal null deserializes to null and raises this
            // exception.
            return JsonSerializer.Deserialize<SyncDocument>(plain) ?? throw new InvalidOperationException("Backup was empty.");
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(key);
        }
    }

    public async Task<CloudPushResult> PushAsync(SyncDocument document, CancellationToken cancellationToken = default)
    {
        if (!IsSignedIn)
            return new CloudPushResult(false, "Not signed in. Cyrifen works offline; sign in only to sync devices.");

        // The vault read and key retrieval sit outside the try, so their exceptions reach the
        // caller.
        var token = await _vault.GetStringAsync(Account.AccessTokenSecretId!, cancellationToken).ConfigureAwait(false);
        var key = await _master.GetOrCreateAsync(cancellationToken).ConfigureAwait(false);
        var plaintext = JsonSerializer.SerializeToUtf8Bytes(document);
        var blob = AesGcmSeal.Encrypt(key, plaintext, Encoding.UTF8.GetBytes("cyrifen-cloud-v1"));

        using var req = new HttpRequestMessage(HttpMethod.Put, "https://terminal.example/api/v1/sync")
        {
            Content = new ByteArrayContent(blob)
        };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

        try
        {
            using var resp = await _http.SendAsync(req, cancellationToken).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                return new CloudPushResult(false, $"Cloud returned {(int)resp.StatusCode}. Your local data was not modified.");
            // LastSync moves only after a success status.
            Account.LastSync = DateTimeOffset.UtcNow;
            return new CloudPushResult(true, "Encrypted snapshot uploaded.");
        }
        // A timeout of the HttpClient surfaces as TaskCanceledException; the caller's own
        // cancellation still throws.
        catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            return new CloudPushResult(false, "Could not reach Cyrifen Cloud. Working locally.");
        }
    }

    /// <summary>
    /// The salt is fixed, so the same password always gives the same 32-byte key. Restore can
    /// therefore rebuild the key with no stored salt, using PBKDF2-SHA256 over 210,000 iterations.
    /// </summary>
    private static byte[] DeriveBackupKey(string password) => System.Security.Cryptography.Rfc2898DeriveBytes.Pbkdf2(
        password, Encoding.UTF8.GetBytes("cyrifen-backup-kdf-v1"), 210_000, System.Security.Cryptography.HashAlgorithmName.SHA256, 32);
}
