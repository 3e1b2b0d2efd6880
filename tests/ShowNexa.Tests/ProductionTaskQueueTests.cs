/*
 * Before each test InitializeAsync starts a local HTTPS StandIn server and points the static
 * ProductionTaskQueue at it. Each client the queue makes passes its requests through Gate, which
 * counts them in the shared Traffic object and can hold them or make them fail. The tests start
 * jobs, poll their State with Until while the queue works in the background, then check state,
 * detail and results. DisposeAsync opens Traffic and resumes the queue before the server stops, so
 * a held or paused queue does not carry into the next test.
 */
using AiServiceStandIn;
using MA2Workbench.Models;
using MA2Workbench.Services;

namespace ShowNexa.Tests;

/// <summary>ProductionTaskQueue's jobs against the stand-in AI service. The queue is static: its tests stay in this one class.</summary>
public class ProductionTaskQueueTests : IAsyncLifetime
{
    /// <summary>
    /// The same key is given to the StandIn server and sent by every endpoint the queue uses.
    /// </summary>
    private const string Key = "test-key";
    private StandIn _service = null!;
    /// <summary>
    /// One Traffic per test, shared by every client the Client factory builds.
    /// </summary>
    private readonly Traffic _traffic = new();

    /// <summary>What the requests to the stand-in do: how many are under way (and the most at once); held until opened; the next
    /// ones failing as a broken connection would.</summary>
    private sealed class Traffic
    {
        /// <summary>
        /// Starts out completed, so requests pass until Hold is called.
        /// </summary>
        private TaskCompletionSource _open = Opened();
        /// <summary>
        /// Requests counts every request made, Running those in flight, Most the peak of Running,
        /// and Failing how many of the next requests still fail.
        /// </summary>
        public int Requests, Running, Most, Failing;
        private static TaskCompletionSource Opened() { TaskCompletionSource open = new(); open.SetResult(); return open; }
        /// <summary>
        /// Continuations run asynchronously, so Open does not resume the held requests on the
        /// caller's thread.
        /// </summary>
        public void Hold() => _open = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public void Open() => _open.TrySetResult();
        /// <summary>
        /// Each request reads the source current when it arrives, so Hold only affects later
        /// requests.
        /// </summary>
        public Task Wait => _open.Task;
    }
    private sealed class Gate(Traffic traffic, HttpMessageHandler inner) : DelegatingHandler(inner)
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Counting before the wait means held requests are counted too.
            Interlocked.Increment(ref traffic.Requests);
            var running = Interlocked.Increment(ref traffic.Running);
            // The read-compare-write of the peak is not atomic, so it is locked.
            lock (traffic) traffic.Most = Math.Max(traffic.Most, running);
            try
            {
                // The cancellation token still ends a request held here.
                await traffic.Wait.WaitAsync(ct);
                // Every request decrements Failing and fails while the result stays at 0 or above:
                // with Failing = 1 the first gets 0 and fails, the next gets -1 and goes through.
                // From the default 0, none fail.
                if (Interlocked.Decrement(ref traffic.Failing) >= 0) throw new HttpRequestException("连接中断");
                return await base.SendAsync(request, ct);
            }
            finally { Interlocked.Decrement(ref traffic.Running); }
        }
    }

    public async Task InitializeAsync()
    {
        // The jobs' updates would go to the test's own synchronization context; the queue then raises them where they happen.
        SynchronizationContext.SetSynchronizationContext(null);
        var service = _service = await StandIn.StartAsync(0, Key);
        // The image flag picks the model, so portraits and text analysis reach different models on
        // the same server.
        ProductionTaskQueue.Endpoint = image => (new() { BaseUrl = service.BaseUrl, Model = image ? "stand-in-image" : "stand-in-text", Size = "320x200" }, Key);
        // Redirects are off, and only the StandIn server's own certificate, matched by thumbprint,
        // is accepted.
        ProductionTaskQueue.Client = () => new AiApiClient(new Gate(_traffic, new HttpClientHandler
        {
            AllowAutoRedirect = false,
            ServerCertificateCustomValidationCallback = (_, certificate, _, _) => certificate?.Thumbprint == service.Certificate.Thumbprint,
        }));
        // Two requests at a time, unless a test changes it.
        ProductionTaskQueue.Concurrency = 2;
    }
    public async Task DisposeAsync()
    {
        // Held requests and paused jobs are let go before the server is disposed.
        _traffic.Open(); ProductionTaskQueue.Resume();
        await _service.DisposeAsync();
    }

    /// <summary>
    /// Three cues: the first two share a scene and a place, the third is in another scene.
    /// </summary>
    private static Production Show() => new(("1", "开场", "序幕", "夜晚街道", "小明走上街头"), ("2", "相遇", "序幕", "夜晚街道", "小明遇见小红"),
        ("3", "转场", "第一场", "清晨公园", "小红独自晨练"));
    /// <summary>
    /// Any state other than Waiting or Running counts as done.
    /// </summary>
    private static bool Finished(ProductionTask task) => task.State is not (DesignTaskState.Waiting or DesignTaskState.Running);
    private static async Task Until(Func<bool> done)
    {
        // Polls up to 500 times at 20 ms, about ten seconds; the last Assert reports the timeout.
        for (var i = 0; i < 500 && !done(); i++) await Task.Delay(20);
        Assert.True(done());
    }

    [Fact]
    public async Task AnalysisDraftIsAnsweredFromTheCuesAndAdopted()
    {
        using var show = Show();
        var (ming, hong) = (show.Character("小明"), show.Character("小红"));

        var task = ProductionAnalysisService.Analyze(show.Store, show.Core, DesignDiscipline.Costume, show.Ids);
        await Until(() => Finished(task));

        // A successful analysis ends in NeedsAttention, awaiting adoption, with the discipline in
        // ChangeId and the comma-joined cue ids in CueId.
        Assert.Equal((DesignTaskState.NeedsAttention, "analysis:Costume", string.Join(",", show.Ids)), (task.State, task.ChangeId, task.CueId));
        Assert.Equal(ProductionAnalysisService.Signature(show.Store, show.Core, DesignDiscipline.Costume, show.Ids), task.InputSignature);
        // CueId is split back into the ids the answer must stay within.
        var draft = ProductionAnalysisService.Parse(task.TextResult, show.Store, DesignDiscipline.Costume, task.CueId.Split(','));
        ProductionAnalysisService.Adopt(show.Store, draft, true);
        // The changes follow the cue texts: only the first character in cue 1, both in cue 2, only
        // the second in cue 3.
        Assert.Equal([ming, ming + "," + hong, hong], show.Store.Snapshot().Changes.Select(x => string.Join(",", x.CharacterIds)));
        Assert.Equal(show.Ids, show.Store.Snapshot().Changes.Select(x => x.CueId));
    }

    [Fact]
    public async Task PortraitIsGeneratedAndKeptForAdoption()
    {
        using var show = Show();
        var id = show.Character("小明", "高个，短发，灰色风衣");

        var task = ProductionTaskQueue.Portrait(show.Store, id);
        await Until(() => Finished(task));

        Assert.Equal((DesignTaskState.NeedsAttention, "portrait", id), (task.State, task.ChangeId, task.CueId));
        // The first four bytes of the picture saved under the project folder are checked.
        Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, File.ReadAllBytes(Path.Combine(show.Temp.Root, task.ImageRef))[..4]);
        // Generating a portrait does not set it; the character's PortraitRef stays empty until
        // adopted.
        Assert.Equal("", show.Store.Snapshot().Characters.Single().PortraitRef);
    }

    [Fact]
    public async Task MissingInputNeedsAttentionWithoutARequest()
    {
        using var show = Show();
        var portrait = ProductionTaskQueue.Portrait(show.Store, show.Character("小明"));
        // Deleting the middle cue makes the analysis input incomplete.
        show.Core.MarkDeleted(show.Ids[1]);
        var analysis = ProductionAnalysisService.Analyze(show.Store, show.Core, DesignDiscipline.Scenery, show.Ids);
        await Until(() => Finished(portrait) && Finished(analysis));

        Assert.Equal((DesignTaskState.NeedsAttention, "请先填写固定外貌。"), (portrait.State, portrait.Detail));
        Assert.Equal((DesignTaskState.NeedsAttention, "总Cue已删除。"), (analysis.State, analysis.Detail));
        // Both jobs stop before any request, so the counter stays at 0.
        Assert.Equal(0, _traffic.Requests);
    }

    [Fact]
    public async Task ConcurrencyIsLimitedAndPauseLetsRunningRequestsFinish()
    {
        using var show = Show();
        _traffic.Hold();
        // Four jobs, the first cue twice, so two must wait behind the limit of two.
        var tasks = show.Ids.Append(show.Ids[0]).Select(id => ProductionAnalysisService.Analyze(show.Store, show.Core, DesignDiscipline.Lighting, [id])).ToArray();
        // Held at Gate, the first two stay running while the other two wait.
        await Until(() => _traffic.Running == 2);
        Assert.Equal([DesignTaskState.Running, DesignTaskState.Running, DesignTaskState.Waiting, DesignTaskState.Waiting], tasks.Select(x => x.State));

        ProductionTaskQueue.Pause();
        _traffic.Open();
        // Pause does not stop the two running jobs; once opened they finish.
        await Until(() => Finished(tasks[0]) && Finished(tasks[1]));
        await Task.Delay(200);
        // After a further 200 ms the waiting jobs still have not started and no new request was
        // made.
        Assert.Equal((2, DesignTaskState.Waiting, DesignTaskState.Waiting), (_traffic.Requests, tasks[2].State, tasks[3].State));

        ProductionTaskQueue.Resume();
        await Until(() => tasks.All(Finished));
        Assert.All(tasks, x => Assert.Equal(DesignTaskState.NeedsAttention, x.State));
        // Four requests in all, never more than two at once.
        Assert.Equal((4, 2), (_traffic.Requests, _traffic.Most));
    }

    [Fact]
    public async Task OneFailureDoesNotStopTheOthersAndRetryRunsItAgain()
    {
        using var show = Show();
        // One at a time, so the first job is the one that gets the failing request.
        ProductionTaskQueue.Concurrency = 1;
        _traffic.Failing = 1;
        var tasks = show.Ids.Select(id => ProductionAnalysisService.Analyze(show.Store, show.Core, DesignDiscipline.Scenery, [id])).ToArray();
        await Until(() => tasks.All(Finished));

        Assert.Equal([DesignTaskState.Failed, DesignTaskState.NeedsAttention, DesignTaskState.NeedsAttention], tasks.Select(x => x.State));
        Assert.Contains("连接中断", tasks[0].Detail);
        // Retry sends the failed job again; the failing count is used up, so this time it
        // succeeds.
        ProductionTaskQueue.Retry(tasks[0]);
        await Until(() => Finished(tasks[0]));
        Assert.Equal(DesignTaskState.NeedsAttention, tasks[0].State);
        Assert.Single(ProductionAnalysisService.Parse(tasks[0].TextResult, show.Store, DesignDiscipline.Scenery, [show.Ids[0]]).Changes);
    }
}
