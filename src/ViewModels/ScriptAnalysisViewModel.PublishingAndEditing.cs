/*
 * Publishes a design-stage script's cues to a console executor, validates a performance script
 * against the console sequence, opens the stored script source, and edits script paragraphs and
 * cue-box heights. Most edits are applied twice, once inside `_store.Update` on the stored
 * document and once on the in-memory `ScriptDocumentRecord`, and the two copies have to stay in
 * step. `Status` carries every progress and error message. `IsBusy` is held around the two console
 * round-trips.
 */
using System.Linq;
using System.Windows;
using MA2Workbench.Core;
using MA2Workbench.Models;
using MA2Workbench.Services;

namespace MA2Workbench.ViewModels;

public sealed partial class ScriptAnalysisViewModel : ObservableObject
{
    /// <summary>
    /// Runs only for a script in the Design stage with a store and a cue core loaded. Pending
    /// editor edits are flushed before the cue list is read.
    /// </summary>
    private async Task PublishSelectedScriptAsync()
    {
        if (_store is null || SelectedScript is not { WorkflowStage: ScriptWorkflowStage.Design } script || _cueMonitor.CueCore is null) return;
        if (!_canWriteConsole()) { NotifyConsoleConnectionRequired("发布到控台"); return; }
        SavePendingEditsRequested?.Invoke();
        // Candidate cues are every cue not pending deletion, sorted by `NumberOf`.
        var cues = _cueMonitor.CueCore.All(false).Where(x => x.LifecycleStatus != CueLifecycleStatus.DELETED_PENDING).OrderBy(NumberOf).ToArray();
        if (cues.Length == 0) { Status = "当前剧本没有 Cue，无法发布。"; return; }
        // When a production workflow file exists, only cues named in lighting-discipline changes
        // are published. They are reordered by the workflow's cue order.
        if (File.Exists(Path.Combine(_projectRoot, "Scripts", "Workflow", "production.json")))
        {
            ProductionWorkflowDocument workflow = ProductionWorkflowStore.Open(_projectRoot).Snapshot();
            var lighting = workflow.Changes.Where(x => x.Discipline == DesignDiscipline.Lighting).Select(x => x.CueId).ToHashSet();
            cues = cues.Where(x => lighting.Contains(x.Wbid)).OrderBy(x => workflow.CueOrder.IndexOf(x.Wbid)).ToArray();
            // Requires cue numbers to strictly increase along the workflow order. For example,
            // workflow order A (number 2) then B (number 1) yields a false pair and aborts. Equal
            // numbers also abort.
            if (cues.Zip(cues.Skip(1), (a, b) => NumberOf(a) < NumberOf(b)).Any(x => !x)) { Status = "总Cue顺序与编号不一致，请先按总时间线重新编号后发布。"; return; }
            if (cues.Length == 0) { Status = "当前剧本没有灯光变化Cue，请先在灯光设计中整理。"; return; }
        }
        // Preview rows use 1-based positions and show the local name, falling back to the cue name
        // when the local name is blank.
        var rows = cues.Select((x, i) => new Views.PublishScriptDialog.PreviewRow(i + 1, x.CueNumber, string.IsNullOrWhiteSpace(x.LocalName) ? x.CueName : x.LocalName, x.CueName)).ToArray();
        var dialog = new Views.PublishScriptDialog(CurrentExecutorSuggestion(), rows) { Owner = Application.Current?.MainWindow };
        if (dialog.ShowDialog() != true) return;
        try
        {
            IsBusy = true;
            string executor = CueProtocol.Executor(dialog.ExecutorNumber);
            Status = $"正在将 {cues.Length} 条 Cue 发布到执行器 {executor}，自动读取 Sequence 并校验…";
            // The store is captured so a project switch during the await can be detected. Progress
            // messages are applied only while the same store is still current.
            var store = _store;
            string sequence = await _cueMonitor.PublishDesignCuesToExecutorAsync(executor, cues, message => { if (ReferenceEquals(store, _store)) Status = message; });
            if (!ReferenceEquals(store, _store)) throw new InvalidOperationException("发布期间工程已切换，未绑定当前工程。");
            // The stage change is written to the stored document first and then mirrored on the
            // in-memory script, so bindings and persistence agree.
            _store.Update(d => { var s = d.Scripts.First(x => x.Id == script.Id); s.SequenceNumber = sequence; s.WorkflowStage = ScriptWorkflowStage.Performance; s.PublishedUtc = DateTimeOffset.UtcNow; });
            script.SequenceNumber = sequence; script.WorkflowStage = ScriptWorkflowStage.Performance; script.PublishedUtc = DateTimeOffset.UtcNow;
            BoundSequence = sequence; SequenceNumber = sequence;
            OnPropertyChanged(nameof(WorkflowStageText)); OnPropertyChanged(nameof(PublishModeButtonText)); OnPropertyChanged(nameof(PublishModeToolTip)); OnPropertyChanged(nameof(CanMonitorScript));
            _cueMonitor.Sequence = sequence;
            RefreshAll();
            Status = $"已发布到执行器 {executor}，自动绑定 Sequence {sequence}；{cues.Length} 条 Cue 回读校验通过，编号以控台为准，现为演出编辑模式。";
        }
        catch (Exception ex)
        {
            // The script is moved to Performance only after a successful publish, so on any
            // exception it stays in Design. Cues already sent to the console are not rolled back.
            Status = "发布未完成，仍处于前期设计模式：" + ex.Message;
            ThemedMessageBox.Show(ImportOwner, $"{Status}\n\n控台可能已写入部分 Cue；请保留现有 Cue，核对发布结果后再处理。", "发布未完成", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { IsBusy = false; RaiseCommands(); }
    }
    /// <summary>
    /// Requires a Performance-stage script. Its `SequenceNumber` is passed on with a null-forgiving
    /// operator.
    /// </summary>
    private async Task ValidatePerformanceSequenceAsync()
    {
        if (SelectedScript is not { WorkflowStage: ScriptWorkflowStage.Performance } script) return;
        if (!_canWriteConsole()) { NotifyConsoleConnectionRequired("校验控台 Cue 表"); return; }
        // The cue views are refreshed from the validation result before the report summary
        // replaces the progress message.
        try { IsBusy = true; Status = "正在从 MA2 读取 Sequence " + script.SequenceNumber + "…"; var report = await _cueMonitor.ValidateScriptSequenceAsync(script.SequenceNumber!); RefreshAll(); Status = report.Summary; }
        catch (Exception ex) { Status = "控台校验未完成：" + ex.Message; }
        finally { IsBusy = false; }
    }
    private void OpenStoredSource()
    {
        if (SelectedScript is null) return;
        try
        {
            // The stored relative path uses '/' separators, which are converted for the local file
            // system before being resolved against the project root.
            var path = Path.GetFullPath(Path.Combine(_projectRoot, SelectedScript.ProjectSourcePath.Replace('/', Path.DirectorySeparatorChar)));
            // The root check appends a separator, so a sibling folder whose name merely starts
            // with the root's name does not pass. The comparison ignores case.
            if (!path.StartsWith(Path.GetFullPath(_projectRoot) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !File.Exists(path)) throw new IOException("项目内剧本源文件不存在。");
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex) { Status = "无法打开剧本源文件：" + ex.Message; }
    }
    /// <summary>
    /// Debounces saves per paragraph. A newer edit cancels and disposes the previous token for the
    /// same paragraph id before a fresh save is scheduled and left unawaited.
    /// </summary>
    public void QueueParagraphSave(ScriptParagraphRecord paragraph)
    {
        if (_store is null || SelectedScript is null) return;
        if (_paragraphSaveTimers.Remove(paragraph.Id, out var oldTimer)) { oldTimer.Cancel(); oldTimer.Dispose(); }
        var timer = new CancellationTokenSource(); _paragraphSaveTimers[paragraph.Id] = timer;
        _ = PersistParagraphSoonAsync(SelectedScript.Id, paragraph, timer);
    }
    public void InsertParagraphAfter(ScriptParagraphRecord paragraph, ScriptParagraphKind kind)
    {
        if (_store is null || SelectedScript is null) return;
        // Each paragraph kind gets a placeholder text. Any other kind gets an empty string.
        var text = kind switch { ScriptParagraphKind.StageDirection => "【舞台说明】", ScriptParagraphKind.Dialogue => "角色：请输入台词", ScriptParagraphKind.Heading => "新场次", ScriptParagraphKind.Divider => "────────────", ScriptParagraphKind.Note => "备注：", _ => "" };
        // The new paragraph takes the next order slot. Later paragraphs are shifted by one below,
        // so inserting after order 3 moves orders 4 and 5 to 5 and 6, and the new paragraph
        // becomes 4.
        var created = new ScriptParagraphRecord { SectionId = paragraph.SectionId, Order = paragraph.Order + 1, Page = paragraph.Page, Text = text, Kind = kind, IsHeading = kind == ScriptParagraphKind.Heading };
        // A heading opens a level-2 section, parented to the section of the paragraph it follows.
        // The new paragraph is then assigned to that new section.
        ScriptSectionRecord? createdSection = created.IsHeading ? new() { Title = created.Text, Level = 2, ParagraphId = created.Id, ParentId = paragraph.SectionId } : null;
        if (createdSection is not null) created.SectionId = createdSection.Id;
        foreach (var x in SelectedScript.Paragraphs.Where(x => x.Order > paragraph.Order)) x.Order++;
        SelectedScript.Paragraphs.Add(created);
        if (createdSection is not null) { SelectedScript.Sections.Add(createdSection); Sections.Add(createdSection); }
        // The same order shift is repeated on the stored document. The stored document receives a
        // field-by-field copy rather than the in-memory instance.
        _store.Update(document =>
        {
            var script = document.Scripts.First(x => x.Id == SelectedScript.Id);
            foreach (var x in script.Paragraphs.Where(x => x.Order > paragraph.Order)) x.Order++;
            script.Paragraphs.Add(new ScriptParagraphRecord { Id = created.Id, SectionId = created.SectionId, Order = created.Order, Page = created.Page, Text = created.Text, Rtf = created.Rtf, FontSize = created.FontSize, Kind = created.Kind, IsHeading = created.IsHeading });
            if (createdSection is not null) script.Sections.Add(new ScriptSectionRecord { Id = createdSection.Id, Title = createdSection.Title, Level = createdSection.Level, ParagraphId = createdSection.ParagraphId, ParentId = createdSection.ParentId });
        });
        // Lines are rebuilt before selecting, so the new paragraph exists in the line list when it
        // is selected.
        BuildLines(); SelectParagraph(created); ScriptLayoutChanged?.Invoke(); Status = "已插入内容，点击文字即可继续编辑。";
    }
    public IReadOnlyList<ScriptAnchorRecord> CurrentAnchors() => SelectedScript is null || _store is null ? [] : _store.Snapshot().Anchors.Where(x => x.ScriptId == SelectedScript.Id).ToArray();
    /// <summary>
    /// A cue counts as active only if the cue core finds it and it is not pending deletion.
    /// </summary>
    public bool IsActiveCue(string wbid) => _cueMonitor.CueCore?.Find(wbid) is { } cue && cue.LifecycleStatus != CueLifecycleStatus.DELETED_PENDING;
    public double? CueBoxHeight(string wbid) => SelectedScript?.CueBoxHeights?.TryGetValue(wbid, out double height) == true ? height : null;
    public void SaveCueBoxHeight(string wbid, double height)
    {
        if (_store is null || SelectedScript is null || !double.IsFinite(height)) return;
        // Non-finite heights are ignored, and finite ones are clamped to 55–900, so 1000 is stored
        // as 900. Height keys are matched case-insensitively.
        height = Math.Clamp(height, 55, 900); var script = SelectedScript;
        _store.Update(document => { var s = document.Scripts.First(x => x.Id == script.Id); (s.CueBoxHeights ??= new(StringComparer.OrdinalIgnoreCase))[wbid] = height; });
        (script.CueBoxHeights ??= new(StringComparer.OrdinalIgnoreCase))[wbid] = height;
    }
    /// <summary>
    /// 这里只更新状态提示，不向 VM 数据模型写回。
    /// </summary>
    public void ReportEditorError(string message) => Status = "剧本自动保存失败：" + message;

    /// <summary>
    /// 保存剧本和章节。
    /// </summary>
    /// <param name="scriptId">当前打开的剧本 Id。</param>
    /// <param name="edited">编辑器里的完整段落列表；顺序就是当前剧本顺序。</param>
    /// <remarks>
    /// 重新编号段落；被删段落上的锚点按原来的 ParagraphId 重新定位到相邻段落并清除旧 offset。
    /// 若原段落被删除且没有更早的未删除段落，回退到后一段，再没有则落到首段；章节标题随所属段落文字更新。
    /// </remarks>
    public void SaveDocument(string scriptId, IReadOnlyList<ScriptParagraphRecord> edited)
    {
        // An empty paragraph list returns without saving, which guarantees a first paragraph
        // exists for the fallbacks below.
        if (_store is null || edited.Count == 0) return;
        ScriptDocumentRecord? script = Scripts.FirstOrDefault(x => x.Id == scriptId);
        if (script is null) return;
        // The pre-save order is captured before the update, because it is what locates the
        // neighbours of deleted paragraphs.
        var oldOrder = script.Paragraphs.OrderBy(x => x.Order).ToArray();
        var currentIds = edited.Select(x => x.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Computed from the snapshot before the update and used only for the count in the final
        // status message.
        var deletedAnchors = _store.Snapshot().Anchors
            .Where(x => x.ScriptId == scriptId && !currentIds.Contains(x.ParagraphId))
            .Select(x => x.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        _store.Update(document =>
        {
            var storedScript = document.Scripts.First(x => x.Id == script.Id);
            // Each paragraph's order is reset to its index in the edited list.
            storedScript.Paragraphs = edited.Select((item, index) => new ScriptParagraphRecord
            {
                Id = item.Id, SectionId = item.SectionId, Order = index, Page = item.Page, Text = item.Text, Rtf = item.Rtf, FontSize = item.FontSize, Kind = item.Kind, IsHeading = item.IsHeading, CueWbid = item.CueWbid,
            }).ToList();
            foreach (var anchor in document.Anchors.Where(x => x.ScriptId == script.Id && !currentIds.Contains(x.ParagraphId)))
            {
                // The nearest earlier surviving paragraph is preferred. For example, with old
                // order P0, P1, P2 and P1 deleted, an anchor on P1 moves to P0. An id missing from
                // the old order gives index -1, so the search falls through to the first surviving
                // paragraph.
                int oldIndex = Array.FindIndex(oldOrder, x => x.Id == anchor.ParagraphId);
                var fallback = oldOrder.Take(Math.Max(0, oldIndex)).LastOrDefault(x => currentIds.Contains(x.Id))
                    ?? oldOrder.Skip(Math.Max(0, oldIndex + 1)).FirstOrDefault(x => currentIds.Contains(x.Id));
                var owner = storedScript.Paragraphs.FirstOrDefault(x => x.Id == fallback?.Id) ?? storedScript.Paragraphs[0];
                anchor.ParagraphId = owner.Id; anchor.SectionId = owner.SectionId;
                // Context keeps at most 160 characters. An offset of -1 marks the anchor as no
                // longer pointing at a character position.
                anchor.Context = owner.Text.Length > 160 ? owner.Text[..160] : owner.Text; anchor.CharacterOffset = -1;
            }
            // Sections on deleted paragraphs use the same neighbour fallback. Every section whose
            // paragraph exists has its title reset to that paragraph's text.
            foreach (var section in storedScript.Sections)
            {
                if (!currentIds.Contains(section.ParagraphId))
                {
                    int oldIndex = Array.FindIndex(oldOrder, x => x.Id == section.ParagraphId);
                    var fallback = oldOrder.Take(Math.Max(0, oldIndex)).LastOrDefault(x => currentIds.Contains(x.Id))
                        ?? oldOrder.Skip(Math.Max(0, oldIndex + 1)).FirstOrDefault(x => currentIds.Contains(x.Id));
                    section.ParagraphId = fallback?.Id ?? storedScript.Paragraphs[0].Id;
                }
                var owner = storedScript.Paragraphs.FirstOrDefault(x => x.Id == section.ParagraphId);
                if (owner is not null) section.Title = owner.Text;
            }
        });
        // The in-memory script gets clones carrying the new orders, so later edits in the editor
        // do not alter the saved records.
        script.Paragraphs = edited.Select((item, index) => { var clone = CloneParagraph(item); clone.Order = index; return clone; }).ToList();
        string? selectedId = SelectedParagraph?.Id;
        if (SelectedScript?.Id == scriptId)
        {
            // The previous selection is restored by id, or falls back to the first paragraph if it
            // was deleted.
            SelectedParagraph = script.Paragraphs.FirstOrDefault(x => x.Id == selectedId) ?? script.Paragraphs.FirstOrDefault();
            BuildLines();
        }
        Status = deletedAnchors.Count == 0 ? "剧本修改已自动保存。" : $"剧本修改已保存；{deletedAnchors.Count} 个 Cue 锚点随被删段落移动到相邻文字。";
    }
}
