/*
 * Drives a connected MA2 console over a telnet client. Each query wraps a Lua body with
 * CueProtocol so the console stores its reply in a console variable. The variable is then polled
 * with ListVar until an echo tagged with the query's nonce and ending in ":END" arrives. Incoming
 * text is buffered under a lock and matched against that nonce, and a semaphore keeps one request
 * in flight. Write methods back up a cue, re-read it, write, then verify by reading back;
 * MonitorAsync repeats reads on a 200 ms cadence.
 */
using System.Text;
using System.Text.RegularExpressions;
using MA2Workbench.Models;

namespace MA2Workbench.Services;

public sealed class CueMonitorService : IAsyncDisposable
{
    private readonly Ma2TelnetClient _client;
    /// <summary>
    /// Serialises every QueryAsync and SendExclusiveAsync call, so only one request at a time owns
    /// _pending, _nonce and _received, and no command interleaves with a query's polling.
    /// </summary>
    private readonly SemaphoreSlim _requestLock = new(1, 1);
    /// <summary>
    /// Guards _pending, _nonce and _received, which are touched both by query methods and by the
    /// client's event callbacks.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Collects all text received since the current query started, because a reply can arrive split
    /// across several TextReceived events.
    /// </summary>
    private readonly StringBuilder _received = new();
    /// <summary>
    /// Console variable name unique to this instance (prefix plus 12 uppercase hex characters of a
    /// new GUID); used for every reply and cleared by CleanupAsync.
    /// </summary>
    private readonly string _variable = "WBCM_" + Guid.NewGuid().ToString("N")[..12].ToUpperInvariant();
    /// <summary>
    /// Set only while a query waits; OnText completes it with the reply, and overflow or a closed
    /// connection fails it.
    /// </summary>
    private TaskCompletionSource<string>? _pending;
    /// <summary>
    /// Per-query tag: a ListVar echo counts as the reply only when it carries this value, so a
    /// value left over from an earlier query is ignored.
    /// </summary>
    private string? _nonce;
    /// <summary>
    /// Set once any query has run, telling CleanupAsync that the console variable may hold data
    /// worth clearing.
    /// </summary>
    private bool _used;
    /// <summary>
    /// Raised with each command text just before it is sent, including every ListVar poll.
    /// </summary>
    public event EventHandler<string>? CommandSending;
    public event EventHandler<string>? Note;

    /// <summary>
    /// Applies to each QueryAsync call separately, covering the send and all polls; on expiry the
    /// query fails with TimeoutException.
    /// </summary>
    public TimeSpan QueryTimeout { get; set; } = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Subscribes to the client's events at construction; DisposeAsync removes both handlers.
    /// </summary>
    public CueMonitorService(Ma2TelnetClient client) { _client = client; client.TextReceived += OnText; client.ConnectionClosed += OnClosed; }
    /// <summary>
    /// Runs on the client's event callback. Appends the text to the buffer and completes the
    /// pending query once a full reply line for the current variable and nonce is present.
    /// </summary>
    private void OnText(object? _, string text)
    {
        lock (_gate)
        {
            // Text arriving while no query is waiting is discarded, not buffered.
            if (_pending is null || _nonce is null) return;
            _received.Append(text);
            // Caps the buffer at one million characters; past that the query fails with
            // IOException instead of growing without bound. The finally block in QueryAsync clears
            // the buffer afterwards.
            if (_received.Length > 1_000_000)
            {
                _pending.TrySetException(new IOException("本次 MA2 反馈过长，查询已停止。"));
                return;
            }
            var clean = CueProtocol.Clean(_received.ToString());
            // Matches a line "Global : $<variable> = <nonce>:...:END" that starts at the text
            // start or after a newline and is followed by a newline. Group 1 takes everything
            // after "<nonce>:" through ":END", so a line still being received is not accepted.
            var match = Regex.Match(clean, "(?:^|\\n)\\s*Global\\s*:\\s*\\$" + _variable + "\\s*=\\s*" + _nonce + ":([^\\n]*:END)\\s*(?:\\n)");
            // Once completed, the source ignores any later match in further text.
            if (match.Success) _pending.TrySetResult(match.Groups[1].Value.Trim());
        }
    }
    /// <summary>
    /// A closed connection fails the waiting query at once with the close reason, instead of
    /// letting it run into the timeout.
    /// </summary>
    private void OnClosed(object? _, string reason) { lock (_gate) _pending?.TrySetException(new IOException(reason)); }

    private async Task SendAsync(string command, CancellationToken ct)
    {
        // Listeners see the command before the send, so they see it even if the send then fails.
        CommandSending?.Invoke(this, command);
        await _client.SendCommandAsync(command, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends a single command while holding the request lock, so it cannot land between a query's
    /// bridge command and its ListVar polls.
    /// </summary>
    public async Task SendExclusiveAsync(string command, CancellationToken ct)
    {
        await _requestLock.WaitAsync(ct).ConfigureAwait(false);
        try { await SendAsync(command, ct).ConfigureAwait(false); }
        finally { _requestLock.Release(); }
    }

    /// <summary>
    /// Core request: sends a bridge command built from the body, the variable and a fresh nonce,
    /// polls ListVar until OnText completes the reply, then decodes it with
    /// CueProtocol.DecodeReply. fixedWriteReply selects BridgeWriteCommand instead of
    /// BridgeCommand.
    /// </summary>
    private async Task<string[]> QueryAsync(string body, CancellationToken ct, bool fixedWriteReply = false)
    {
        await _requestLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // A fresh nonce per query means replies to earlier queries, which ListVar may still
            // echo, cannot satisfy this one.
            var nonce = Guid.NewGuid().ToString("N")[..12].ToUpperInvariant();
            // RunContinuationsAsynchronously keeps the awaiting code off OnText's thread, which
            // holds _gate when it completes the source.
            var completion = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Publishing the nonce and completion and clearing the buffer in one locked step means
            // OnText never matches old text against the new nonce.
            lock (_gate) { _nonce = nonce; _pending = completion; _received.Clear(); }
            // Linked to the caller's token, so either the caller or the timeout cancels the sends
            // and delays.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(QueryTimeout);
            _used = true;
            var command = fixedWriteReply
                ? CueProtocol.BridgeWriteCommand(_variable, nonce, body)
                : CueProtocol.BridgeCommand(_variable, nonce, body);
            try
            {
                await SendAsync(command, timeout.Token).ConfigureAwait(false);
                // Each round waits 20 ms, asks the console to list the variable, then waits up to
                // 35 ms for OnText. A reply or a failure set by OnText or OnClosed ends the loop.
                while (!completion.Task.IsCompleted)
                {
                    await Task.Delay(20, timeout.Token).ConfigureAwait(false);
                    await SendAsync("ListVar " + _variable, timeout.Token).ConfigureAwait(false);
                    // Task.WhenAny does not throw when the delay is cancelled, so the explicit
                    // check on the next line is what ends the loop on timeout.
                    await Task.WhenAny(completion.Task, Task.Delay(35, timeout.Token)).ConfigureAwait(false);
                    timeout.Token.ThrowIfCancellationRequested();
                }
                // Rethrows an IOException set by buffer overflow or by OnClosed.
                var payload = await completion.Task.ConfigureAwait(false);
                return CueProtocol.DecodeReply(payload);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // Reached only when the linked timeout fired and the caller's token did not;
                // cancellation by the caller propagates unchanged. The buffered text is used to
                // say which read failed and whether a reply was cut off.
                string partial;
                lock (_gate) partial = CueProtocol.Clean(_received.ToString());
                // The operation label is picked from marker strings in the Lua body and serves
                // only the error message.
                var operation = body.Contains("string.gmatch") ? "读取 Cue 列表"
                    : body.Contains("SELECTEDEXEC") || body.Contains("EXECUTOR_OCCUPIED") ? "读取执行器与 Sequence"
                    : "读取控台反馈";
                // A buffer that contains "<nonce>:" but no ":END" is reported as a truncated
                // reply; anything else is reported as no complete reply.
                var detail = partial.Contains(nonce + ":", StringComparison.Ordinal) && !partial.Contains(":END", StringComparison.Ordinal)
                    ? "本次返回疑似被截断，缺少结束标记。"
                    : "没有收到本次请求的完整返回。";
                throw new TimeoutException($"MA2 查询超时（{operation}）：{detail}查看原始反馈中的 Error / Please login；不会猜测 Cue 或 Info。");
            }
            finally { lock (_gate) { _pending = null; _nonce = null; _received.Clear(); } }
        }
        finally
        {
            // Released after the inner finally has reset the shared state, so the next query
            // starts clean.
            _requestLock.Release();
        }
    }

    /// <summary>
    /// Normalises sequence and cue, then expects three or four fields; a missing fourth becomes an
    /// empty string.
    /// </summary>
    public async Task<CueInfo> ReadInfoAsync(string sequence, string cue, CancellationToken ct = default)
    {
        sequence = CueProtocol.Sequence(sequence); cue = CueProtocol.Cue(cue);
        var f = await QueryAsync(CueProtocol.ReadInfoBody(sequence, cue), ct).ConfigureAwait(false);
        if (f.Length is not (3 or 4)) throw new IOException("Cue Info / Name 返回字段不完整。");
        return new(sequence, cue, f[0], f[1], f[2], f.Length == 4 ? f[3] : "");
    }
    /// <summary>
    /// Expects four fields. A cue field of NONE in any casing is kept as the literal "NONE";
    /// everything else passes through CueProtocol.Cue.
    /// </summary>
    public async Task<CurrentCue> ReadCurrentAsync(string sequence, string executor, CancellationToken ct = default)
    {
        var f = await QueryAsync(CueProtocol.CurrentBody(sequence, executor), ct).ConfigureAwait(false);
        if (f.Length != 4) throw new IOException("当前 Cue 返回字段不完整。");
        var cue = f[2].Equals("NONE", StringComparison.OrdinalIgnoreCase) ? "NONE" : CueProtocol.Cue(f[2]);
        return new(CueProtocol.SelectedExecutor(f[0]), CueProtocol.Sequence(f[1]), cue, f[3]);
    }
    /// <summary>
    /// Reads the console's selection instead of a given executor. The sequence stays "NONE" only
    /// when its field is exactly "NONE" and the cue is NONE; otherwise it is normalised.
    /// </summary>
    public async Task<CurrentCue> ReadSelectedAsync(CancellationToken ct = default)
    {
        var f = await QueryAsync(CueProtocol.SelectedBody(), ct).ConfigureAwait(false);
        if (f.Length != 4) throw new IOException("控台当前选择返回不完整。");
        var cue = f[2].Equals("NONE", StringComparison.OrdinalIgnoreCase) ? "NONE" : CueProtocol.Cue(f[2]);
        var sequence = f[1] == "NONE" && cue == "NONE" ? "NONE" : CueProtocol.Sequence(f[1]);
        return new(CueProtocol.SelectedExecutor(f[0]), sequence, cue, f[3]);
    }
    public async Task<int> ReadNextFixtureTypeNumberAsync(CancellationToken ct = default)
    {
        // The Lua scan records the highest FixtureType index from 2 to 1000 that has a handle and
        // returns one more. With types 2, 3 and 7 present it returns 8, not the gap at 4; with
        // none present it returns 3.
        var reply = await QueryAsync("local o=gma.show.getobj;local n=2;for i=2,1000 do if o.handle('FixtureType '..i) then n=i end end;return{tostring(n+1)}", ct).ConfigureAwait(false);
        // Only 3 to 1000 is accepted, so when FixtureType 1000 exists the reply 1001 fails here.
        if (reply.Length != 1 || !int.TryParse(reply[0], out var next) || next < 3 || next > 1000)
            throw new IOException("MA2 返回的 Fixture Type 追加位置无效。");
        return next;
    }
    /// <summary>
    /// Reads the current selection first, then sends GO through the other overload; the read and
    /// the send each take the request lock separately.
    /// </summary>
    public async Task<string> SendGoAsync(bool forward, CancellationToken ct = default)
    {
        var selected = await ReadSelectedAsync(ct).ConfigureAwait(false);
        return await SendGoAsync(forward, selected.SelectedExecutor, ct).ConfigureAwait(false);
    }
    public async Task<string> SendGoAsync(bool forward, string selectedExecutor, CancellationToken ct = default)
    {
        var executor = CueProtocol.SelectedExecutor(selectedExecutor);
        // MA2 操作员会话只有一个“选中执行器”。SelectedExecutor 读取与 GO 必须互斥，否则并发读取会改变当前执行器并触发 Exec-Selected 错误。
        await SendExclusiveAsync((forward ? "Go+" : "GoBack") + " Executor " + executor, ct).ConfigureAwait(false);
        // Tells listeners what was sent, because GO plays cues on the console.
        Note?.Invoke(this, $"已发送 {(forward ? "GO+" : "GO−")} → Executor {executor}。此操作会真实播放控台 Cue。");
        return executor;
    }
    /// <summary>
    /// Reads cue numbers in pages of 50. Each page repeats the cue count in field 0; the first
    /// count fixes the total, and any different count aborts. A total of 120 takes offsets 0, 50
    /// and 100, three queries. A cue seen again on a later page is skipped.
    /// </summary>
    public async Task<IReadOnlyList<string>> ReadSequenceOrderAsync(string sequence, CancellationToken ct = default)
    {
        sequence = CueProtocol.Sequence(sequence);
        var result = new List<string>();
        int? total = null;
        for (var offset = 0; total is null || offset < total; offset += 50)
        {
            var part = await QueryAsync(CueProtocol.SequenceOrderBody(sequence, offset, 50), ct).ConfigureAwait(false);
            if (part.Length == 0 || !int.TryParse(part[0], out var count) || count is < 0 or > 100000)
                throw new IOException("Sequence 对象数量返回无效。");
            total ??= count;
            if (count != total) throw new IOException("读取期间 Sequence 结构发生变化，请稍后重试。");
            foreach (var value in part.Skip(1).Select(CueProtocol.Cue))
                if (!result.Contains(value, StringComparer.Ordinal)) result.Add(value);
            // An empty sequence ends after one query; otherwise the loop condition stops once
            // offset reaches the total.
            if (count == 0) break;
        }
        return result;
    }
    /// <summary>
    /// Pages like ReadSequenceOrderAsync but two cues per query, each as a pair of fields: the cue
    /// number, then a value stored as the item's last field. A total of 5 takes offsets 0, 2 and 4.
    /// </summary>
    public async Task<IReadOnlyList<SequenceCueIndexItem>> ReadSequenceIndexAsync(string sequence, CancellationToken ct = default)
    {
        sequence = CueProtocol.Sequence(sequence); var result = new List<SequenceCueIndexItem>();
        int? total = null; var offset = 0;
        while (total is null || offset < total)
        {
            var part = await QueryAsync(CueProtocol.SequenceIndexBody(sequence, offset, 2), ct).ConfigureAwait(false);
            if (part.Length == 0 || !int.TryParse(part[0], out var count) || count is < 0 or > 100000) throw new IOException("Sequence Cue 列表数量返回无效。");
            total ??= count;
            if (count != total) throw new IOException("读取期间 Sequence 结构发生变化，请稍后重试。");
            // The field count after the count must be even, so every cue has its pair.
            if ((part.Length - 1) % 2 != 0) throw new IOException("Sequence Cue 列表返回字段不完整。");
            for (var i = 1; i < part.Length; i += 2)
            {
                var cue = CueProtocol.Cue(part[i]);
                // A cue already collected from an earlier page is skipped; the first entry wins.
                if (!result.Any(x => x.Cue == cue)) result.Add(new(cue, "", "", part[i + 1]));
            }
            if (count == 0) break;
            offset += 2;
        }
        return result;
    }
    public async Task<CueInfo?> ReadNextInfoAsync(string sequence, string currentCue, CancellationToken ct = default)
    {
        sequence = CueProtocol.Sequence(sequence); currentCue = CueProtocol.Cue(currentCue);
        var f = await QueryAsync(CueProtocol.NextInfoBody(sequence, currentCue), ct).ConfigureAwait(false);
        // A lone "END" field means no cue follows currentCue.
        if (f.Length == 1 && f[0] == "END") return null;
        if (f.Length != 4) throw new IOException("下一条 Cue 返回字段不完整。");
        return new(sequence, CueProtocol.Cue(f[0]), f[1], f[2], f[3], "");
    }
    /// <summary>
    /// Test variant: unique is off, so the marker-count check is skipped and a new id becomes
    /// "TEST001" instead of a random one.
    /// </summary>
    public Task<CueInfo> WriteTestIdAsync(string sequence, string cue, Func<CueInfo, Task> backup, CancellationToken ct = default) =>
        WriteIdAsync(sequence, cue, backup, unique: false, ct);

    /// <summary>
    /// Adds a WBID marker to a cue's Info and returns the read-back state. Checks run in this
    /// order: the expected selection and Info, then marker sanity, then idempotence. After that it
    /// backs up, re-reads, re-checks the selection if one is expected, and writes. The final
    /// read-back must show the same handle and exactly the merged Info.
    /// </summary>
    public async Task<CueInfo> WriteIdAsync(string sequence, string cue, Func<CueInfo, Task> backup, bool unique = true, CancellationToken ct = default, CurrentCue? expectedSelection = null, CueInfo? expectedInfo = null, string? requestedId = null)
    {
        // A supplied id must be 1 to 64 ASCII letters or digits.
        if (requestedId != null && !Regex.IsMatch(requestedId, "\\A[A-Za-z0-9]{1,64}\\z")) throw new ArgumentException("指定 WBID 格式无效。", nameof(requestedId));
        // When a selection is expected, it must be on and point at the same normalised sequence
        // and cue, or the write is refused before any read.
        if (expectedSelection is not null && (expectedSelection.IsOff || expectedSelection.Sequence != CueProtocol.Sequence(sequence) || expectedSelection.Cue != CueProtocol.Cue(cue))) throw new InvalidOperationException("SELECTION_CHANGED");
        var before = await ReadInfoAsync(sequence, cue, ct).ConfigureAwait(false);
        if (expectedInfo is not null && !SameWriteState(before, expectedInfo)) throw new InvalidOperationException("CUE_CHANGED / INFO_CHANGED");
        var matches = CueProtocol.MarkerPattern.Matches(before.Info);
        // In unique mode, the parsed WBIDs must agree in number with the marker matches, and at
        // most one marker may exist.
        if (unique && (before.Wbids.Length != matches.Count || matches.Count > 1)) throw new InvalidOperationException("WBID 格式异常或存在多个标记，请人工检查；未修改 Info。");
        // A single "TEST001" marker in unique mode is rewritten to a real id rather than kept.
        var reviseTest = unique && matches.Count == 1 && matches[0].Groups[1].Value == "TEST001";
        // Info already carrying a WBID is returned unchanged, so repeated calls write nothing.
        if (CueProtocol.WbidPattern.IsMatch(before.Info) && !reviseTest) { Note?.Invoke(this, "已有 WBID，保留原 ID，不覆盖、不重复追加。"); return before; }
        // Text containing "WBID:" with no well-formed marker is treated as a malformed marker and
        // refused.
        if (!reviseTest && matches.Count == 0 && before.Info.Contains("WBID:", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Info 存在格式异常的 WBID 标记，请先人工检查；未修改 Info。");
        // 实验标记在有效位置原地改为随机 WBID；独立采集保留原 Info 并追加标记。
        var id = matches.Count == 1 && !reviseTest ? matches[0].Groups[1].Value : requestedId ?? (unique ? Guid.NewGuid().ToString("N").ToUpperInvariant() : "TEST001");
        var merged = reviseTest ? CueProtocol.MarkerPattern.Replace(before.Info, "[WBID:" + id + "]") : CueProtocol.AppendWbid(before.Info, id);
        // If the merged text equals the current Info, nothing is written.
        if (merged == before.Info) return before;
        var selectionGuard = expectedSelection is null ? "" : CueProtocol.SelectionGuard(expectedSelection);
        var writeBody = selectionGuard + CueProtocol.GuardedInfoWriteBody(before, merged);
        CueProtocol.BridgeWriteCommand(_variable, "000000000000", writeBody);
        // The backup of the pre-write state runs before any write; an exception from it stops the
        // method with the console untouched.
        await backup(before).ConfigureAwait(false);
        // A re-read after the backup catches edits made while the backup ran.
        if (!SameWriteState(await ReadInfoAsync(sequence, cue, ct).ConfigureAwait(false), before)) throw new InvalidOperationException("Cue 或 Info 在读取后发生变化，已取消写入，请重试。");
        if (expectedSelection is not null && !SameSelectedPosition(await ReadSelectedAsync(ct).ConfigureAwait(false), expectedSelection)) throw new InvalidOperationException("SELECTION_CHANGED");
        var reply = await QueryAsync(writeBody, ct, fixedWriteReply: true).ConfigureAwait(false);
        // Only a single "WRITE_SENT" field counts as success; nothing is retried.
        if (reply.Length != 1 || reply[0] != "WRITE_SENT") throw new IOException("写入未收到有效确认，请读取 Info 检查；不会自动重试。");
        var after = await ReadInfoAsync(sequence, cue, ct).ConfigureAwait(false);
        // The read-back compares the handle and the full Info text, so a write that landed on
        // another object or altered other text fails.
        if (after.Handle != before.Handle || after.Info != merged) throw new IOException("写入后核验未通过。原 Info 已备份；请检查控台，不会自动重试或覆盖。");
        Note?.Invoke(this, $"已回读确认 [WBID:{id}]；原 Info 已保留。未执行 SaveShow。");
        return after;
    }

    /// <summary>
    /// Replaces a duplicated WBID on one cue with another id, using the same backup, re-read, write
    /// and read-back steps as WriteIdAsync.
    /// </summary>
    public async Task<CueInfo> ReassignDuplicateWbidAsync(CueInfo expected, string duplicateId, string replacementId, Func<CueInfo, Task> backup, CancellationToken ct = default)
    {
        // Both ids must be 1 to 64 letters or digits and must differ when case is ignored.
        if (!Regex.IsMatch(duplicateId, "\\A[A-Za-z0-9]{1,64}\\z") || !Regex.IsMatch(replacementId, "\\A[A-Za-z0-9]{1,64}\\z") || duplicateId.Equals(replacementId, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("重复 WBID 修复参数无效，未修改 Info。");
        var latest = await ReadInfoAsync(expected.Sequence, expected.Cue, ct).ConfigureAwait(false);
        if (!SameWriteState(latest, expected)) throw new InvalidOperationException("CUE_CHANGED / INFO_CHANGED");
        var matches = CueProtocol.MarkerPattern.Matches(latest.Info);
        // Exactly one marker must be present, and its id must match duplicateId ignoring case.
        if (matches.Count != 1 || !matches[0].Groups[1].Value.Equals(duplicateId, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("重复 WBID 已发生变化，未修改 Info。");
        // The count of 1 limits the replacement to the first marker.
        var merged = CueProtocol.MarkerPattern.Replace(latest.Info, "[WBID:" + replacementId + "]", 1);
        var writeBody = CueProtocol.GuardedInfoWriteBody(latest, merged);
        CueProtocol.BridgeWriteCommand(_variable, "000000000000", writeBody);
        await backup(latest).ConfigureAwait(false);
        if (!SameWriteState(await ReadInfoAsync(latest.Sequence, latest.Cue, ct).ConfigureAwait(false), latest)) throw new InvalidOperationException("CUE_CHANGED / INFO_CHANGED");
        var reply = await QueryAsync(writeBody, ct, fixedWriteReply: true).ConfigureAwait(false);
        if (reply.Length != 1 || reply[0] != "WRITE_SENT") throw new IOException("重复 WBID 写入未收到有效确认，不会自动覆盖。");
        var after = await ReadInfoAsync(latest.Sequence, latest.Cue, ct).ConfigureAwait(false);
        if (after.Handle != latest.Handle || after.Info != merged) throw new IOException("重复 WBID 修复后的回读核验未通过，不会自动重试覆盖。");
        Note?.Invoke(this, $"Cue {after.Cue} 的重复 WBID 已重新指派为 {replacementId}；未执行 SaveShow。");
        return after;
    }

    /// <summary>
    /// Name is not compared; any change in sequence, cue, handle or Info counts as a conflicting
    /// edit.
    /// </summary>
    static bool SameWriteState(CueInfo left, CueInfo right) =>
        left.Sequence == right.Sequence && left.Cue == right.Cue && left.Handle == right.Handle && left.Info == right.Info;

    /// <summary>
    /// Compares executor, sequence and cue and ignores the fourth field, so a change there alone is
    /// not a move.
    /// </summary>
    public static bool SameSelectedPosition(CurrentCue left, CurrentCue right) =>
        left.SelectedExecutor == right.SelectedExecutor && left.Sequence == right.Sequence && left.Cue == right.Cue;

    /// <summary>
    /// Resolves the sequence behind an executor for publishing. If the executor reports "EMPTY", it
    /// is created with the first cue. After selecting the executor, the selection is read back to
    /// learn the sequence: an existing binding must still match, and a new first cue gets
    /// firstCue.Wbid through WriteIdAsync.
    /// </summary>
    public async Task<ExecutorPublishTarget> PreparePublishExecutorAsync(string executor, CueCoreRecord firstCue, Func<CueInfo, Task> backup, CancellationToken ct = default)
    {
        executor = CueProtocol.Executor(executor);
        var initial = await QueryAsync(CueProtocol.ExecutorSequenceBody(executor), ct).ConfigureAwait(false);
        // Expects a single field: "EMPTY" or a sequence value.
        if (initial.Length != 1) throw new IOException("执行器反馈无效，已停止发布。");
        var created = initial[0] == "EMPTY";
        if (created)
        {
            var reply = await QueryAsync(CueProtocol.CreateExecutorCueBody(executor, firstCue.CueNumber, firstCue.CueName), ct, fixedWriteReply: true).ConfigureAwait(false);
            if (reply.Length != 1 || reply[0] != "WRITE_SENT") throw new IOException("执行器创建未收到确认。");
        }
        await SendExclusiveAsync("Select Executor " + executor, ct).ConfigureAwait(false);
        // 回读 MA2 当前 Selected Executor，不解析发送命令字符串。
        var selected = await ReadPublishExecutorAsync(executor, ct).ConfigureAwait(false);
        // For an existing executor, the read-back sequence must equal the first answer after
        // normalisation.
        if (!created && selected.Sequence != CueProtocol.Sequence(initial[0])) throw new IOException("执行器绑定已变化，已停止发布。");
        if (created)
        {
            var current = await ReadInfoAsync(selected.Sequence, firstCue.CueNumber, ct).ConfigureAwait(false);
            // The new cue must carry the requested name and no WBID yet before the id is written.
            if (current.Name != firstCue.CueName || current.Wbids.Length != 0) throw new IOException("执行器首条 Cue 回读不一致，未继续发布。");
            // Passing current as expectedInfo makes WriteIdAsync refuse if the cue changed since
            // this read.
            await WriteIdAsync(selected.Sequence, firstCue.CueNumber, backup, ct: ct, requestedId: firstCue.Wbid, expectedInfo: current).ConfigureAwait(false);
        }
        return new ExecutorPublishTarget(selected.Sequence, created);
    }
    /// <summary>
    /// The sequence must not be NONE; the cue and last fields are returned without normalisation.
    /// </summary>
    public async Task<CurrentCue> ReadPublishExecutorAsync(string executor, CancellationToken ct = default)
    {
        var f = await QueryAsync(CueProtocol.PublishSelectedBody(executor), ct).ConfigureAwait(false);
        if (f.Length != 4 || f[1] == "NONE") throw new IOException("无法从选中执行器确定 Sequence，未绑定剧本。");
        return new(CueProtocol.SelectedExecutor(f[0]), CueProtocol.Sequence(f[1]), f[2], f[3]);
    }

    /// <summary>
    /// Creates a cue, confirms it has no WBID, then hands it to WriteIdAsync with the given wbid;
    /// the label is first normalised by CueProtocol.CueLabel.
    /// </summary>
    public async Task<CueInfo> CreateCueAsync(string sequence, string cue, string label, string wbid, Func<CueInfo, Task> backup, CancellationToken ct = default)
    {
        sequence = CueProtocol.Sequence(sequence); cue = CueProtocol.Cue(cue); label = CueProtocol.CueLabel(label);
        var body = CueProtocol.CreateCueBody(sequence, cue, label);
        CueProtocol.BridgeWriteCommand(_variable, "000000000000", body);
        var reply = await QueryAsync(body, ct, fixedWriteReply: true).ConfigureAwait(false);
        if (reply.Length != 1 || reply[0] != "WRITE_SENT") throw new IOException("创建 Cue 未收到有效确认。");
        var current = await ReadInfoAsync(sequence, cue, ct).ConfigureAwait(false);
        if (current.Wbids.Length != 0) throw new InvalidOperationException("新 Cue 已含 WBID，停止自动绑定，请校验 Cue 表。");
        return await WriteIdAsync(sequence, cue, backup, ct: ct, requestedId: wbid, expectedInfo: current).ConfigureAwait(false);
    }

    /// <summary>
    /// Renumbers a cue; a target equal to the current number returns without sending. Success means
    /// the cue read at the target number has the same WBIDs, in order, and the same Info.
    /// </summary>
    public async Task<CueInfo> MoveCueAsync(CueInfo before, string targetCue, CancellationToken ct = default)
    {
        targetCue = CueProtocol.Cue(targetCue);
        if (before.Cue == targetCue) return before;
        var body = CueProtocol.MoveCueBody(before, targetCue);
        CueProtocol.BridgeWriteCommand(_variable, "000000000000", body);
        var reply = await QueryAsync(body, ct, fixedWriteReply: true).ConfigureAwait(false);
        if (reply.Length != 1 || reply[0] != "WRITE_SENT") throw new IOException("Cue 改号未收到有效确认。");
        var after = await ReadInfoAsync(before.Sequence, targetCue, ct).ConfigureAwait(false);
        if (!after.Wbids.SequenceEqual(before.Wbids) || after.Info != before.Info)
            throw new IOException("Cue 改号后的 WBID / Info 回读不一致，请立即检查控台。");
        return after;
    }

    /// <summary>
    /// Renames a cue; an unchanged label returns without sending. The read-back must show the same
    /// handle, the new name and unchanged Info.
    /// </summary>
    public async Task<CueInfo> RenameCueAsync(CueInfo before, string label, CancellationToken ct = default)
    {
        label = CueProtocol.CueLabel(label);
        if (before.Name == label) return before;
        var body = CueProtocol.RenameCueBody(before, label);
        CueProtocol.BridgeWriteCommand(_variable, "000000000000", body);
        var reply = await QueryAsync(body, ct, fixedWriteReply: true).ConfigureAwait(false);
        if (reply.Length != 1 || reply[0] != "WRITE_SENT") throw new IOException("Cue 改名未收到有效确认。");
        var after = await ReadInfoAsync(before.Sequence, before.Cue, ct).ConfigureAwait(false);
        if (after.Handle != before.Handle || after.Name != label || after.Info != before.Info)
            throw new IOException("Cue 改名后的对象 / 名称 / Info 回读不一致，请立即检查控台。");
        return after;
    }

    /// <summary>
    /// Deletion is checked by re-reading the whole sequence index, which costs one query per two
    /// cues.
    /// </summary>
    public async Task DeleteCueAsync(CueInfo before, CancellationToken ct = default)
    {
        var body = CueProtocol.DeleteCueBody(before);
        CueProtocol.BridgeWriteCommand(_variable, "000000000000", body);
        var reply = await QueryAsync(body, ct, fixedWriteReply: true).ConfigureAwait(false);
        if (reply.Length != 1 || reply[0] != "WRITE_SENT") throw new IOException("删除 Cue 未收到有效确认，请读取控台核对。");
        var after = await ReadSequenceIndexAsync(before.Sequence, ct).ConfigureAwait(false);
        if (after.Any(x => x.Cue == before.Cue)) throw new IOException("Cue 删除后仍在控台列表中，未更新本地数据。");
    }

    /// <summary>
    /// Polls the position until ct is cancelled or a read throws. On a change it reports (position,
    /// null); for a position that is not off it then reads Info, re-reads the position and, if
    /// unchanged, reports (position, Info). While stable, Info is re-read about once per second and
    /// reported only when it differs.
    /// </summary>
    public async Task MonitorAsync(string sequence, string executor, Func<CurrentCue, CueInfo?, Task> changed, Action<CurrentCue> polled, CancellationToken ct, bool followSelected = false)
    {
        CurrentCue? last = null; CueInfo? lastInfo = null;
        var nextStableInfo = DateTime.MinValue;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            var started = System.Diagnostics.Stopwatch.StartNew();
            var current = followSelected ? await ReadSelectedAsync(ct).ConfigureAwait(false)
                : await ReadCurrentAsync(sequence, executor, ct).ConfigureAwait(false);
            // polled runs on every iteration; changed runs only on changes.
            polled(current);
            if (last is null || !SameSelectedPosition(current, last))
            {
                // 变化时先推送轻量位置结果；Off 不等待 Info 返回，避免执行器/Sequence 无 Info 被误显示为错误。
                await changed(current, null).ConfigureAwait(false);
                if (!current.IsOff)
                {
                    var info = await ReadInfoAsync(current.Sequence, current.Cue, ct).ConfigureAwait(false);
                    var confirmed = followSelected ? await ReadSelectedAsync(ct).ConfigureAwait(false)
                        : await ReadCurrentAsync(sequence, executor, ct).ConfigureAwait(false);
                    // If the position moved during the Info read, last is cleared so the next pass
                    // counts as a change; continue skips the pacing delay and polls again at once.
                    if (!SameSelectedPosition(confirmed, current)) { last = null; continue; }
                    await changed(current, info).ConfigureAwait(false);
                    lastInfo = info;
                }
                else lastInfo = null;
                // Holds off stable-state Info re-reads for one second after a change.
                last = current; nextStableInfo = DateTime.UtcNow.AddSeconds(1);
            }
            // Info 写入不改变 Cue 指针。低频回读，保持 200 ms 监听下界且降低磁盘/日志/事件总线压力。
            else if (!current.IsOff && DateTime.UtcNow >= nextStableInfo)
            {
                var info = await ReadInfoAsync(current.Sequence, current.Cue, ct).ConfigureAwait(false);
                var confirmed = followSelected ? await ReadSelectedAsync(ct).ConfigureAwait(false)
                    : await ReadCurrentAsync(sequence, executor, ct).ConfigureAwait(false);
                if (!SameSelectedPosition(confirmed, current)) { last = null; lastInfo = null; continue; }
                // Compared with != against the Info last reported.
                if (info != lastInfo)
                {
                    await changed(current, info).ConfigureAwait(false);
                    lastInfo = info;
                }
                nextStableInfo = DateTime.UtcNow.AddSeconds(1);
            }
            // Keeps each iteration at least 200 ms long: a pass taking 150 ms waits 50 ms, and one
            // taking 250 ms does not wait.
            var wait = TimeSpan.FromMilliseconds(200) - started.Elapsed;
            if (wait > TimeSpan.Zero) await Task.Delay(wait, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Clears the console variable with SetVar within one second. A failure is reported through
    /// Note rather than thrown, and _used stays set so a later call can retry.
    /// </summary>
    public async Task CleanupAsync()
    {
        if (!_used || !_client.IsConnected) return;
        try { using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(1)); await SendAsync("SetVar $" + _variable + " =", cts.Token).ConfigureAwait(false); _used = false; }
        catch (Exception ex) { Note?.Invoke(this, "临时变量清理未完成：" + ex.Message); }
    }
    public async ValueTask DisposeAsync()
    {
        // Cleanup runs while the handlers are still attached; removing them afterwards stops
        // OnText from receiving more text.
        await CleanupAsync().ConfigureAwait(false);
        _client.TextReceived -= OnText; _client.ConnectionClosed -= OnClosed;
        _requestLock.Dispose();
    }
}
