namespace Cyrifen.Core.Transfers;

/// <summary>Reports on the calling thread, in order, so the last count reported is the one kept.
/// Progress&lt;T&gt; posts each report to the thread pool when there is no synchronization context,
/// where a late earlier report can overwrite the final one.</summary>
internal sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
{
    public void Report(T value) => report(value);
}
