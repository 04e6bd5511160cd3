namespace Cyrifen.Core.Sftp;

/// <summary>
/// Size + modification time, UTC.
/// </summary>
public sealed record FileStamp(DateTime LastWriteUtc, long Size);
