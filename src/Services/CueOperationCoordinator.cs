using System.Threading;

namespace MA2Workbench.Services;

/// <summary>Serializes receive/move/write. Only one caller owns the control session at a time.</summary>
public sealed class CueOperationCoordinator
{
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>Acquires the single owner. If receive is running it is paused, and resumed afterwards if writing is still possible.</summary>
    public async Task<T> ExecuteAsync<T>(Func<bool> isFollowing, Func<bool> canWrite,
        Func<Task> pause, Action resume, Func<Task<T>> action, CancellationToken ct = default)
    {
        // Awaited before the try, so a wait cancelled by ct never reaches Release and the count
        // cannot go above one.
        await _gate.WaitAsync(ct);
        var paused = false;
        try
        {
            if (isFollowing()) { paused = true; await pause(); }
            ct.ThrowIfCancellationRequested();
            if (!canWrite()) throw new InvalidOperationException("控台写入暂不可用，请确认连接正常并等待其他任务完成。");
            return await action();
        }
        finally
        {
            // Resumes only what this call paused. The inner finally frees the gate even if resume
            // throws.
            try { if (paused && canWrite()) resume(); }
            finally { _gate.Release(); }
        }
    }
}
