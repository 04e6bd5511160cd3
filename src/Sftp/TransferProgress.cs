namespace Cyrifen.Core.Sftp;

/// <summary>
/// Per-file transfer progress: bytes done, total size and path.
/// </summary>
public sealed record TransferProgress(ulong Done, long Total, string Path);
