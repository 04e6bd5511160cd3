/*
 * Keeps secrets encrypted at rest under a master key. PutAsync seals the plaintext with AesGcmSeal
 * and stores the blob under a new random id. GetAsync loads and opens the blob again, and the
 * string helpers convert through UTF-8. The master key is fetched from IMasterKeyStore on each
 * operation, and the SqliteSecrets factory is invoked for each storage call.
 */
using System.Security.Cryptography;
using System.Text;

namespace Cyrifen.Core.Security;

public sealed class Vault
{
    private readonly IMasterKeyStore _keys;
    private readonly Func<SqliteSecrets> _secrets;

    public Vault(IMasterKeyStore keys, Func<SqliteSecrets> secrets)
    {
        _keys = keys;
        _secrets = secrets;
    }

    public async Task<string> PutAsync(byte[] plaintext, CancellationToken cancellationToken = default)
    {
        // The returned id is the caller's only handle to the secret and is what a profile would
        // store.
        var id = Guid.NewGuid().ToString("N");
        var key = await _keys.GetOrCreateAsync(cancellationToken).ConfigureAwait(false);
        var blob = AesGcmSeal.Encrypt(key, plaintext);
        // The caller's array is cleared in place right after sealing, before the blob is saved, so
        // the caller cannot reuse it afterwards.
        CryptographicOperations.ZeroMemory(plaintext);
        _secrets().Put(id, blob);
        return id;
    }

    public async Task<string> PutStringAsync(string value, CancellationToken cancellationToken = default) =>
        await PutAsync(Encoding.UTF8.GetBytes(value), cancellationToken).ConfigureAwait(false);

    public async Task<byte[]?> GetAsync(string id, CancellationToken cancellationToken = default)
    {
        // A missing id returns null without fetching the master key.
        var blob = _secrets().Get(id);
        if (blob is null)
        {
            return null;
        }

        var key = await _keys.GetOrCreateAsync(cancellationToken).ConfigureAwait(false);
        // If the master key changed since sealing, for example a new in-memory key, this throws
        // rather than returning null.
        return AesGcmSeal.Decrypt(key, blob);
    }

    public async Task<string?> GetStringAsync(string id, CancellationToken cancellationToken = default)
    {
        var bytes = await GetAsync(id, cancellationToken).ConfigureAwait(false);
        return bytes is null ? null : Encoding.UTF8.GetString(bytes);
    }

    public void Delete(string id) => _secrets().Delete(id);
}
