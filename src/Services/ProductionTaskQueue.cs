using System.Collections.ObjectModel;
using MA2Workbench.Core;
using MA2Workbench.Models;

namespace MA2Workbench.Services;

/// <summary>专业AI后台任务：一项分析、一张人物三视图或一张效果图。</summary>
public sealed class ProductionTask : ObservableObject
{
    public ProductionTask(string root, string title, string changeId, string cueId)
    { Root = root; Title = title; ChangeId = changeId; CueId = cueId; }
    public string Root { get; }
    public string Title { get; }
    public string ChangeId { get; }
    public string CueId { get; }
    public DesignTaskState State { get; private set; }
    public string Status => State switch
    {
        DesignTaskState.Waiting => "排队中",
        DesignTaskState.Running => "生成中",
        DesignTaskState.Completed => "已完成",
        DesignTaskState.Failed => "失败",
        _ => "待处理",
    };
    public string Detail { get; private set; } = "等待后台执行。";
    public string InputSignature { get; set; } = "";
    public string TextResult { get; set; } = "";
    public string ImageRef { get; set; } = "";
    internal Func<ProductionTask, CancellationToken, Task> Work { get; init; } = (_, _) => Task.CompletedTask;
    internal CancellationTokenSource? Cancellation { get; set; }

    public void Update(DesignTaskState state, string detail)
    {
        // State changes immediately on the calling thread; only the change notifications are
        // marshalled to the UI.
        State = state; Detail = detail;
        ProductionTaskQueue.OnUi(() =>
        {
            OnPropertyChanged(nameof(State)); OnPropertyChanged(nameof(Status)); OnPropertyChanged(nameof(Detail));
            ProductionTaskQueue.RaiseChanged();
        });
    }
}

/// <summary>专业工作流的AI后台队列：限制并发；暂停只停止取新任务，已发出的请求照常完成；单项失败不影响其他任务。</summary>
public static partial class ProductionTaskQueue
{
    private static readonly object Gate = new();
    private static readonly List<ProductionTask> Queue = [];
    private static SynchronizationContext? _ui;
    /// <summary>
    /// _running counts tasks started by Pump. It is only decremented in Run's finally block.
    /// </summary>
    private static int _concurrency = 2, _running;
    private static bool _paused;

    /// <summary>AI 接口与密钥：程序读取用户设置和系统凭据；测试指向替身服务。</summary>
    internal static Func<bool, (AiEndpointSettings Settings, string Key)> Endpoint = image =>
    {
        var all = AiSettingsStore.Load(); var settings = image ? all.Image : all.Text;
        return (settings, AiSettingsStore.Key(settings, image));
    };
    internal static Func<AiApiClient> Client = () => new AiApiClient();

    /// <summary>在界面线程上触发。</summary>
    public static event Action? Changed;
    /// <summary>只在界面线程上增减。</summary>
    public static ObservableCollection<ProductionTask> Tasks { get; } = [];
    public static int Concurrency
    {
        get => _concurrency;
        // The value is clamped to 1..3, so 5 becomes 3. Raising it starts waiting tasks at once;
        // lowering it never stops running ones.
        set { _concurrency = Math.Clamp(value, 1, 3); Pump(); }
    }

    /// <summary>
    /// Running tasks continue after a pause. Waiting tasks stay Waiting until Resume.
    /// </summary>
    public static void Pause() { lock (Gate) _paused = true; }
    public static void Resume() { lock (Gate) _paused = false; Pump(); }
    public static void Retry(ProductionTask task)
    {
        lock (Gate)
        {
            // Only Failed or NeedsAttention tasks are requeued, and the same Work runs again.
            if (task.State is not (DesignTaskState.Failed or DesignTaskState.NeedsAttention)) return;
            task.Update(DesignTaskState.Waiting, "重新排队。");
        }
        Pump();
    }
    public static void Cancel(ProductionTask task)
    {
        lock (Gate)
        {
            // A cancelled waiting task is marked Failed so Pump skips it. A running task is only
            // signalled, and Run records the outcome.
            if (task.State == DesignTaskState.Waiting) task.Update(DesignTaskState.Failed, "已取消。");
            else if (task.State == DesignTaskState.Running) task.Cancellation?.Cancel();
        }
    }

    /// <summary>人物三视图：固定外貌为空时标记待处理，不请求接口。</summary>
    public static ProductionTask Portrait(ProductionWorkflowStore store, string characterId)
    {
        var name = store.Snapshot().Characters.FirstOrDefault(x => x.Id == characterId)?.Name ?? "";
        return Add(new(store.Root, "人物三视图 · " + name, "portrait", characterId)
        {
            Work = async (task, ct) =>
            {
                // The person is looked up again at run time, because they may have been deleted or
                // edited while the task was queued.
                var person = store.Snapshot().Characters.FirstOrDefault(x => x.Id == characterId);
                if (person is null) { task.Update(DesignTaskState.NeedsAttention, "人物已删除。"); return; }
                if (person.Appearance.Trim().Length == 0) { task.Update(DesignTaskState.NeedsAttention, "请先填写固定外貌。"); return; }
                var (settings, key) = Endpoint(true);
                using var client = Client();
                var bytes = await client.GenerateAsync(settings, key, AiDesignService.MultiViewPrompt(new()
                { Name = person.Name, ActorName = person.Actor, Description = person.Appearance }), [], ct);
                task.ImageRef = await SaveImage(store.Root, bytes);
                task.Update(DesignTaskState.NeedsAttention, "三视图已生成，请查看并采用。");
            },
        });
    }

    /// <summary>把生成的图片存入项目素材库，返回图片引用。</summary>
    private static partial Task<string> SaveImage(string root, byte[] image);

    internal static ProductionTask Add(ProductionTask task)
    {
        // The UI context is captured on the first Add. If that call is off the UI thread, _ui
        // stays null and OnUi runs actions inline.
        _ui ??= SynchronizationContext.Current;
        lock (Gate) Queue.Add(task);
        OnUi(() => { Tasks.Add(task); RaiseChanged(); });
        Pump();
        return task;
    }
    private static void Pump()
    {
        List<ProductionTask> start = [];
        lock (Gate)
        {
            if (_paused) return;
            foreach (var task in Queue.Where(x => x.State == DesignTaskState.Waiting).ToArray())
            {
                if (_running >= _concurrency) break;
                // Running is set inside the lock, so a concurrent Pump cannot start the same task
                // twice.
                _running++; task.Update(DesignTaskState.Running, "正在请求AI服务…"); start.Add(task);
            }
        }
        // Tasks are started outside the lock. The task Run returns is not awaited, because Run
        // handles all of its own exceptions.
        foreach (var task in start) _ = Run(task);
    }
    private static async Task Run(ProductionTask task)
    {
        using var cancel = task.Cancellation = new CancellationTokenSource();
        try
        {
            // Task.Run keeps the synchronous start of Work off the caller's thread.
            await Task.Run(() => task.Work(task, cancel.Token));
            // The task is marked Completed only if Work left it Running. A Work that set
            // NeedsAttention keeps that state.
            if (task.State == DesignTaskState.Running) task.Update(DesignTaskState.Completed, "已完成。");
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested) { task.Update(DesignTaskState.Failed, "已取消；服务端可能已开始生成并计费。"); }
        catch (Exception ex) { task.Update(DesignTaskState.Failed, ex.Message); }
        finally
        {
            // The slot is freed before Pump runs again, so the next waiting task can start.
            lock (Gate) { task.Cancellation = null; _running--; }
            Pump();
        }
    }
    internal static void OnUi(Action action)
    {
        // The action runs inline when no UI context was captured or when already on it. Otherwise
        // it is posted asynchronously.
        if (_ui is null || _ui == SynchronizationContext.Current) action();
        else _ui.Post(_ => action(), null);
    }
    internal static void RaiseChanged() => Changed?.Invoke();
}
