namespace MA2Workbench.Services;

/// <summary>发布目标执行器关联的 Sequence；CreatedFirstCue 表示首个 Cue 是为空执行器新建的。</summary>
public sealed record ExecutorPublishTarget(string Sequence, bool CreatedFirstCue);
