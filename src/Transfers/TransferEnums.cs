namespace Cyrifen.Core.Transfers;

public enum TransferDirection
{
    Upload,
    Download,
}

/// <summary>A job starts Queued and ends Completed, Failed or Canceled.</summary>
public enum TransferState
{
    Queued,
    Running,
    Completed,
    Failed,
    Canceled,
}
