/*
 * Runs an async action over a list with at most three workers pulling items from a shared counter.
 * Workers stop on pause, cancellation or the first failure. Cancellation is rethrown, a failure
 * surfaces as an IOException wrapping the first error, and a pause simply returns.
 */
namespace MA2Workbench.Services;

using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using MA2Workbench.Models;

public static class AiImageBatch
{
    public static async Task Run<T>(IReadOnlyList<T> items, int concurrency, Func<T, CancellationToken, Task> generateAndSave, Func<bool> paused, CancellationToken ct)
    {
        var next = -1;
        var failed = 0;
        var errors = new System.Collections.Concurrent.ConcurrentQueue<Exception>();
        // Worker count is concurrency clamped to 1–3, then capped by item count: concurrency 5
        // with 2 items gives 2 workers, and an empty list starts none.
        await Task.WhenAll(Enumerable.Range(0, Math.Min(Math.Clamp(concurrency, 1, 3), items.Count)).Select(async _ =>
        {
            while (!paused() && Volatile.Read(ref failed) == 0 && !ct.IsCancellationRequested)
            {
                // Starting the counter at -1 makes the first claimed index 0, and each index goes
                // to exactly one worker.
                var index = Interlocked.Increment(ref next);
                if (index >= items.Count) return;
                try { await generateAndSave(items[index], ct); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
                catch (Exception exception) { errors.Enqueue(exception); Interlocked.Exchange(ref failed, 1); break; }
            }
        }));
        ct.ThrowIfCancellationRequested();
        if (errors.TryPeek(out var failure)) throw new IOException("批量生成已停止：" + failure.Message + "。已完成图片保留。", failure);
    }
}
