/*
 * Runs queued transfer jobs on the thread pool, letting at most MaxParallel of them do work at
 * once. Enqueue stamps and stores a job by Id, then starts Run, which waits on the shared
 * semaphore before calling the job's Work delegate with progress and its token. State and progress
 * changes raise Changed, possibly from pool threads.
 */
using System.Collections.Concurrent;
using Cyrifen.Core.Sftp;

namespace Cyrifen.Core.Transfers;

public sealed class TransferEngine
{
    public event Action<TransferJob>? Changed;
    public int MaxParallel { get; }
    private readonly SemaphoreSlim _gate;
    private readonly ConcurrentDictionary<string, TransferJob> _jobs = new();

    public TransferEngine(int maxParallel = 3)
    {
        // Out-of-range values are clamped, so 0 becomes 1 and 20 becomes 8.
        MaxParallel = Math.Clamp(maxParallel, 1, 8);
        _gate = new SemaphoreSlim(MaxParallel);
    }

    public IReadOnlyList<TransferJob> List() => _jobs.Values.OrderByDescending(j => j.StartedAt).ToList();

    public string Enqueue(TransferJob job)
    {
        job.StartedAt = DateTimeOffset.UtcNow;
        // A duplicate Id replaces the stored job.
        _jobs[job.Id] = job;
        // Run may raise Changed before this method does.
        _ = Task.Run(() => Run(job));
        Changed?.Invoke(job);
        return job.Id;
    }

    public void Cancel(string id)
    {
        // A job that already ended keeps its outcome.
        if (_jobs.TryGetValue(id, out var job) && job.State is TransferState.Queued or TransferState.Running)
        {
            job.Cts.Cancel();
            job.State = TransferState.Canceled;
            Changed?.Invoke(job);
        }
    }

    private async Task Run(TransferJob job)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // A job canceled while waiting for a slot skips its work.
            if (job.State == TransferState.Canceled) return;
            job.State = TransferState.Running;
            Changed?.Invoke(job);

            var progress = new SyncProgress<TransferProgress>(p =>
            {
                job.BytesDone = (long)p.Done;
                job.BytesTotal = p.Total;
                Changed?.Invoke(job);
            });

            // A job without Work completes at once.
            if (job.Work is not null)
                await job.Work(progress, job.Cts.Token).ConfigureAwait(false);

            job.State = TransferState.Completed;
            job.FinishedAt = DateTimeOffset.UtcNow;
        }
        catch (OperationCanceledException)
        {
            job.State = TransferState.Canceled;
        }
        catch (Exception ex)
        {
            job.State = TransferState.Failed;
            job.Error = ex.Message;
        }
        finally
        {
            job.FinishedAt ??= DateTimeOffset.UtcNow;
            Changed?.Invoke(job);
            // Releasing in finally frees the slot on every outcome.
            _gate.Release();
        }
    }
}
