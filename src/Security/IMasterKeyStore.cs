namespace Cyrifen.Core.Security;

/// <summary>Holds the 32-byte master key that seals vault secrets and cloud snapshots. A lasting
/// store is handed in by the library's caller.</summary>
public interface IMasterKeyStore
{
    Task<byte[]> GetOrCreateAsync(CancellationToken cancellationToken = default);
}
