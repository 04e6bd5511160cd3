using Cyrifen.Core.Sftp;

namespace Cyrifen.Core.Transfers;

/// <summary>A file transfer run in the background so large uploads/downloads do not block UI or
/// other sessions. Each job owns a cancellation source.</summary>
public sealed class TransferJob
{
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public required string Label { get; init; }
    public required TransferDirection Direction { get; init; }
    public required string Host { get; init; }
    public TransferState State { get; set; }
    public long BytesDone { get; set; }
    public long BytesTotal { get; set; }
    public string? Error { get; set; }
    public DateTimeOffset StartedAt { get; set; }
    public DateTimeOffset? FinishedAt { get; set; }
    /// <summary>
    /// The source is created once per job and can't be replaced, so cancelling it is final for that
    /// job.
    /// </summary>
    internal CancellationTokenSource Cts { get; } = new();

    /// <summary>The work to run, reporting progress and honouring cancellation.</summary>
    public Func<IProgress<TransferProgress>, CancellationToken, Task>? Work { get; set; }
}
