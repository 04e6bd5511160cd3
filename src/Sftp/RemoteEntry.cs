namespace Cyrifen.Core.Sftp;

/// <summary>One file or folder in a remote listing, SFTP or FTP alike.</summary>
public sealed class RemoteEntry
{
    public required string Name { get; init; }
    public required string FullName { get; init; }
    public bool IsDirectory { get; init; }
    public long Length { get; init; }
    public DateTimeOffset Modified { get; init; }
    public string Permissions { get; init; } = "";
}
