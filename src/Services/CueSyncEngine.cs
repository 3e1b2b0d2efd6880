/*
 * Keeps a Cue Core record store and the MA2 console in step through an adapter, both for one-off
 * ShowNexa edits and for whole-sequence checks. For create, move and rename, the console call runs
 * first and the core confirms only the info it returns; any failure marks the WBID as errored and
 * is rethrown. Sequence validation reads the console index and gives duplicate WBIDs fresh ones.
 * It then binds cues that lack a WBID, upserts the read-back details, marks unseen core entries
 * missing, and returns a report that is also logged.
 */
namespace MA2Workbench.Services;

/// <summary>
/// Checked is the full index count, including cues skipped as malformed. Deleted counts core
/// entries that were active before the run and whose WBID is absent afterwards.
/// </summary>
public sealed record CueSyncReport(
    string Sequence,
    int Checked,
    int Added,
    int Renumbered,
    int Renamed,
    int Cloned,
    int Bound,
    int Deleted,
    int Restored,
    int Conflicts,
    IReadOnlyList<string> Messages)
{
    /// <summary>
    /// Logged once per validation, before the individual messages.
    /// </summary>
    public string Summary =>
        $"Sequence {Sequence} 校验完成：{Checked} 条；新增 {Added}，改号 {Renumbered}，改名 {Renamed}，" +
        $"复制修复 {Cloned}，补 WBID {Bound}，删除待恢复 {Deleted}，恢复 {Restored}，冲突 {Conflicts}";
}

/// <summary>
/// Workbench 侧 Cue 同步编排器。
///
/// 关键原则：
/// 1. ShowNexa 保存路径必须持有 WBID；
/// 2. 打开路径只建立关联或标记问题，不静默改 MA2；
/// 3. MA2 返回成功后才提交 Cue Core 事务。
/// </summary>
public sealed class CueSyncEngine
{
    private readonly CueCoreService _core;
    private readonly ICueConsoleAdapter _adapter;
    /// <summary>
    /// Every call uses the null-conditional form, so a null sink turns logging off.
    /// </summary>
    private readonly Action<string>? _log;

    public CueSyncEngine(
        CueCoreService core,
        ICueConsoleAdapter adapter,
        Action<string>? log = null)
    {
        _core = core;
        _adapter = adapter;
        _log = log;
    }

    /// <summary>
    /// 处理用户切换 Current Cue 时发生的变化。
    /// 须先把 Cue 同步到 Core，
    /// 否则 MA2 界面上新建但尚未保存的 Cue 不会出现在 WBID 识别内容器。
    /// </summary>
    public async Task<CueInfo> ObserveCurrentAsync(
        CurrentCue current,
        CueInfo info,
        Func<CueInfo, Task> backup,
        CancellationToken ct = default)
    {
        // Markers in the raw Info text are counted alongside the parsed Wbids, and the two counts
        // must agree before a WBID is accepted.
        var markerMatches = CueProtocol.MarkerPattern.Matches(info.Info);

        // No marker and no WBID means a cue created on the console but never bound. The adapter
        // writes a new WBID, and the returned info is stored as SYNCED.
        if (markerMatches.Count == 0 && info.Wbids.Length == 0)
        {
            var assigned = await _adapter.AssignWbidAsync(info.Sequence, info.Cue, backup, ct, current, info).ConfigureAwait(false);
            _core.UpsertFromMa2(assigned, Models.CueSyncStatus.SYNCED);
            _log?.Invoke($"Cue Core：MA2 新 Cue {info.Cue} 已分配 WBID。");
            return assigned;
        }

        // Any other mix, such as two markers or one marker with no parsed WBID, throws without
        // touching the console or the core.
        if (markerMatches.Count != 1 || info.Wbids.Length != 1)
            throw new InvalidOperationException("当前 Cue 的 WBID 格式异常或存在多个标记，已标记冲突，未自动修改。");

        var wbid = info.Wbids[0];
        // Looked up before the upsert so the log can compare the stored position with the
        // console's.
        var historical = _core.Find(wbid);
        _core.UpsertFromMa2(info, Models.CueSyncStatus.SYNCED);

        if (historical == null)
            _log?.Invoke($"Cue Core：已接纳 MA2 Cue {info.Cue} 的现有 WBID。");
        else if (historical.SequenceNumber != info.Sequence || historical.CueNumber != info.Cue)
            _log?.Invoke($"Cue Core：WBID {wbid} 的位置已更新为 Sequence {info.Sequence} / Cue {info.Cue}。");

        return info;
    }

    /// <summary>
    /// 拉取 Sequence 时的完整校验：逐条回读 Cue 并同步到 Core。
    /// </summary>
    public Task<CueSyncReport> ValidateSequenceAsync(
        string sequence,
        Func<CueInfo, Task> backup,
        CancellationToken ct = default) =>
        ValidateSequenceCoreAsync(sequence, backup, deepReadAll: true, ct);

    /// <summary>
    /// ShowNexa “新 Cue”保存：先预登记，MA2 成功后确认。
    /// </summary>
    public async Task<CueInfo> CreateFromShowNexaAsync(
        string sequence,
        string cue,
        string label,
        Func<CueInfo, Task> backup,
        CancellationToken ct = default)
    {
        // The "N" format gives 32 hex digits with no hyphens, upper-cased here.
        var wbid = Guid.NewGuid().ToString("N").ToUpperInvariant();
        // Registered as pending before the console call, so a failure still leaves a core record
        // that the catch can mark.
        _core.CreatePending(wbid, sequence, cue, label);

        try
        {
            var info = await _adapter.CreateCueAsync(sequence, cue, label, wbid, backup, ct).ConfigureAwait(false);
            // The comparison ignores case. A mismatch or several WBIDs counts as failure and goes
            // through the catch below.
            if (info.Wbids.Length != 1 || !info.Wbids[0].Equals(wbid, StringComparison.OrdinalIgnoreCase))
                throw new IOException("创建后的 WBID 回读不一致。");

            _core.ConfirmFromShowNexa(info);
            return info;
        }
        catch
        {
            // Catches everything, including cancellation, and rethrows the original exception
            // after marking the pending record.
            _core.MarkError(wbid);
            throw;
        }
    }

    /// <summary>
    /// ShowNexa Move Cue：MA2 成功后更新 Core 位置，失败则标记错误。
    /// </summary>
    public async Task<CueInfo> MoveFromShowNexaAsync(
        CueInfo current,
        string targetCue,
        CancellationToken ct = default)
    {
        // The guard sits outside the try, so a cue without a unique WBID is rejected without any
        // MarkError.
        if (current.Wbids.Length != 1)
            throw new InvalidOperationException("当前 Cue 没有唯一 WBID，不能改号。");

        var wbid = current.Wbids[0];
        try
        {
            // The core stores the position from the adapter's returned info, not targetCue.
            var info = await _adapter.MoveCueAsync(current, targetCue, ct).ConfigureAwait(false);
            _core.ConfirmFromShowNexa(info);
            return info;
        }
        catch
        {
            _core.MarkError(wbid);
            throw;
        }
    }

    /// <summary>
    /// ShowNexa Rename：MA2 成功后在 Core 确认，失败则标记错误。
    /// </summary>
    public async Task<CueInfo> RenameFromShowNexaAsync(
        CueInfo current,
        string label,
        CancellationToken ct = default)
    {
        if (current.Wbids.Length != 1)
            throw new InvalidOperationException("当前 Cue 没有唯一 WBID，不能改名。");

        var wbid = current.Wbids[0];
        try
        {
            var info = await _adapter.RenameCueAsync(current, label, ct).ConfigureAwait(false);
            _core.ConfirmFromShowNexa(info);
            return info;
        }
        catch
        {
            _core.MarkError(wbid);
            throw;
        }
    }

    /// <summary>
    /// deepReadAll set to true makes every index entry get a detail read; false reads only entries
    /// the core lacks or holds at another position.
    /// </summary>
    private async Task<CueSyncReport> ValidateSequenceCoreAsync(
        string sequence,
        Func<CueInfo, Task> backup,
        bool deepReadAll,
        CancellationToken ct)
    {
        // Normalised first, so comparisons with stored sequence numbers and the report use the
        // same form.
        sequence = CueProtocol.Sequence(sequence);
        // Snapshot taken before any change, keyed without case, and used only to count deletions
        // at the end.
        var before = _core.ActiveInSequence(sequence).ToDictionary(cue => cue.Wbid, StringComparer.OrdinalIgnoreCase);
        // A list, because entries are replaced in place when WBIDs are reassigned or bound.
        var index = (await _adapter.ReadSequenceIndexAsync(sequence, ct).ConfigureAwait(false)).ToList();
        var messages = new List<string>();
        var added = 0;
        var renumbered = 0;
        var renamed = 0;
        var cloned = 0;
        var bound = 0;
        var restored = 0;
        var conflicts = 0;

        // Example: cues 1 and 1.5 both carrying WBID A form one group of two. Blank WBIDs never
        // group.
        var duplicateGroups = index
            .Where(item => !string.IsNullOrWhiteSpace(item.Wbid))
            .GroupBy(item => item.Wbid!, StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() > 1)
            .ToArray();

        foreach (var group in duplicateGroups)
        {
            var occurrences = group.ToList();
            var historical = _core.Find(group.Key);
            // The keeper is the occurrence at the core's recorded cue, if the core places the WBID
            // in this sequence; otherwise it is the first in index order.
            var keeper = historical is not null
                ? occurrences.FirstOrDefault(item => item.Cue == historical.CueNumber && sequence == historical.SequenceNumber) ?? occurrences[0]
                : occurrences[0];

            // Entries that share the keeper's cue number are left alone. For the group [1, 1.5, 2]
            // with keeper 1, cues 1.5 and 2 get new WBIDs.
            foreach (var duplicate in occurrences.Where(item => item != keeper && item.Cue != keeper.Cue).ToArray())
            {
                // The catch filter lets cancellation escape, so the run aborts with no report.
                ct.ThrowIfCancellationRequested();

                try
                {
                    var source = await _adapter.ReadCueAsync(sequence, duplicate.Cue, ct).ConfigureAwait(false);
                    var replacement = Guid.NewGuid().ToString("N").ToUpperInvariant();
                    var reassigned = await _adapter.ReassignWbidAsync(source, group.Key, replacement, backup, ct).ConfigureAwait(false);

                    _core.Clone(group.Key, replacement, reassigned);
                    // Patching the index makes the main loop and the final present set see the
                    // replacement instead of the shared WBID. FindIndex takes the first entry with
                    // that cue number.
                    var position = index.FindIndex(item => item.Cue == duplicate.Cue);
                    if (position >= 0)
                        index[position] = duplicate with { Wbid = replacement };

                    cloned++;
                    messages.Add($"Cue {duplicate.Cue} 是 {keeper.Cue} 的复制项，已改用新 WBID。");
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // The shared WBID is marked conflicted, not the copy, and the loop moves on to
                    // the next duplicate.
                    _core.MarkConflict(group.Key);
                    conflicts++;
                    messages.Add($"Cue {duplicate.Cue} 重复 WBID 修复失败：{ex.Message}");
                }
            }
        }

        for (var i = 0; i < index.Count; i++)
        {
            var item = index[i];
            ct.ThrowIfCancellationRequested();

            CueInfo? detail = null;
            var wbid = item.Wbid;

            // A detail read tells a truly unbound cue apart from one with a malformed marker.
            if (string.IsNullOrWhiteSpace(wbid))
            {
                detail = await _adapter.ReadCueAsync(sequence, item.Cue, ct).ConfigureAwait(false);
                var markers = CueProtocol.MarkerPattern.Matches(detail.Info);
                if (markers.Count == 0 && detail.Wbids.Length == 0)
                {
                    detail = await _adapter.AssignWbidAsync(sequence, item.Cue, backup, ct, null, detail).ConfigureAwait(false);
                    // Single throws unless exactly one WBID came back, and nothing here catches
                    // that, so validation stops.
                    wbid = detail.Wbids.Single();
                    bound++;
                    messages.Add($"Cue {item.Cue} 没有 WBID，已自动建立关联。");
                }
                else if (markers.Count == 1 && detail.Wbids.Length == 1)
                {
                    wbid = detail.Wbids[0];
                }
                else
                {
                    // The entry keeps its blank WBID, so it stays out of the present set below.
                    conflicts++;
                    messages.Add($"Cue {item.Cue} 的 WBID 格式异常，未自动覆盖。");
                    continue;
                }

                // Written back so the present set includes the bound WBID.
                index[i] = item with { Wbid = wbid };
            }

            var old = _core.Find(wbid);
            // With deepReadAll true, stale is always true and every cue is read.
            var stale = deepReadAll || detail is not null || old is null || old.SequenceNumber != sequence || old.CueNumber != item.Cue;
            if (stale && detail is null)
                detail = await _adapter.ReadCueAsync(sequence, item.Cue, ct).ConfigureAwait(false);

            if (detail is not null)
            {
                if (old is null)
                    added++;
                else
                {
                    // Renumbered checks both sequence and cue. Renamed compares the stored name
                    // with the read one. Restored counts DELETED_PENDING entries found again.
                    if (old.SequenceNumber != sequence || old.CueNumber != item.Cue) renumbered++;
                    if (old.CueName != detail.Name) renamed++;
                    if (old.LifecycleStatus == Models.CueLifecycleStatus.DELETED_PENDING) restored++;
                }

                _core.UpsertFromMa2(detail, Models.CueSyncStatus.SYNCED);
            }
        }

        // Built from the patched index, so replacement and newly bound WBIDs count as present.
        var present = index
            .Where(item => !string.IsNullOrWhiteSpace(item.Wbid))
            .Select(item => item.Wbid!)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Counted before MarkMissing changes the core. Example: A, B and C active before and A and
        // C in the index gives 1.
        var deleted = before.Values.Count(cue => !present.Contains(cue.Wbid));
        _core.MarkMissing(sequence, present);

        var report = new CueSyncReport(
            sequence,
            index.Count,
            added,
            renumbered,
            renamed,
            cloned,
            bound,
            deleted,
            restored,
            conflicts,
            messages);

        _log?.Invoke(report.Summary);
        foreach (var message in messages)
            _log?.Invoke("Cue Core：" + message);

        return report;
    }
}
