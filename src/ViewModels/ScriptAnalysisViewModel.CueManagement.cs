/*
 * Creates, links, duplicates, deletes and undoes cues tied to script paragraphs. Two sides are
 * kept in step: the script store (_store), which holds anchors and paragraphs, and the cue core,
 * which holds cue records keyed by Wbid. Each operation updates both sides, mirrors paragraph
 * changes into SelectedScript or Scripts, and then calls RefreshAll. Design-stage scripts use
 * sequence-less design cues. Performance-stage scripts need a bound sequence and, for new console
 * cues, a writable console connection. The undo methods receive the paragraph list captured before
 * a change and write clones of it back.
 */
using MA2Workbench.Models;
using MA2Workbench.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace MA2Workbench.ViewModels;

public sealed partial class ScriptAnalysisViewModel
{
    /// <summary>
    /// Returns cues that can still be linked: those with a cue number, no script id and no anchor
    /// in the store. In the Design stage only cues without a sequence qualify; otherwise the cue
    /// must be in the script's sequence. Without a store the anchored set is empty.
    /// </summary>
    public IReadOnlyList<CueCoreRecord> UnlinkedCues()
    {
        if (SelectedScript is null || _cueMonitor.CueCore is null) return [];
        var anchored = _store?.Snapshot().Anchors.Select(x => x.Wbid).ToHashSet(StringComparer.OrdinalIgnoreCase) ?? new(StringComparer.OrdinalIgnoreCase);
        return _cueMonitor.CueCore.All(false).Where(cue =>
            (SelectedScript.WorkflowStage == ScriptWorkflowStage.Design ? string.IsNullOrWhiteSpace(cue.SequenceNumber) : cue.SequenceNumber == SelectedScript.SequenceNumber) &&
            !string.IsNullOrWhiteSpace(cue.CueNumber) &&
            string.IsNullOrWhiteSpace(cue.ScriptId) && !anchored.Contains(cue.Wbid)).ToArray();
    }

    public Task CreateCueFromSelectionAsync(IReadOnlyCollection<string> paragraphIds, string? existingWbid = null)
        => AddCueAsync(paragraphIds, existingWbid);
    public Task CreateBlankCueAsync() => AddCueAsync();
    /// <summary>
    /// Reverses a cue creation. It removes that Wbid's anchors in every script, restores the
    /// paragraphs and marks the cue deleted. In the Performance stage it does nothing, so a created
    /// console cue is never marked deleted by undo.
    /// </summary>
    public void UndoCreatedCue(string scriptId, string wbid, IReadOnlyList<ScriptParagraphRecord> previousParagraphs)
    {
        if (_store is null || SelectedScript?.Id != scriptId || _cueMonitor.CueCore is null) return;
        if (SelectedScript.WorkflowStage == ScriptWorkflowStage.Performance) return;
        _store.Update(document =>
        {
            document.Anchors.RemoveAll(x => x.Wbid.Equals(wbid, StringComparison.OrdinalIgnoreCase));
            // Clones go to both the store and SelectedScript, so neither shares paragraph objects
            // with the other or with the caller's list.
            document.Scripts.First(x => x.Id == scriptId).Paragraphs = previousParagraphs.Select(CloneParagraph).ToList();
        });
        _cueMonitor.CueCore.MarkDeleted(wbid);
        SelectedScript.Paragraphs = previousParagraphs.Select(CloneParagraph).ToList();
        RefreshAll();
        Status = "已撤销刚才建立的 Cue，剧本文字已恢复。";
    }
    /// <summary>
    /// Reverses the linking of an existing cue. Only anchors in this script are removed, and the
    /// cue is detached with empty script and anchor ids rather than deleted.
    /// </summary>
    public void UndoLinkedCue(string scriptId, string wbid, IReadOnlyList<ScriptParagraphRecord> previousParagraphs)
    {
        if (_store is null || SelectedScript?.Id != scriptId || _cueMonitor.CueCore is null) return;
        _store.Update(document =>
        {
            document.Anchors.RemoveAll(x => x.Wbid.Equals(wbid, StringComparison.OrdinalIgnoreCase) && x.ScriptId == scriptId);
            document.Scripts.First(x => x.Id == scriptId).Paragraphs = previousParagraphs.Select(CloneParagraph).ToList();
        });
        _cueMonitor.CueCore.AttachScript(wbid, "", "");
        SelectedScript.Paragraphs = previousParagraphs.Select(CloneParagraph).ToList();
        RefreshAll();
        Status = "已撤销剧本与已有 Cue 的关联，Cue 本身已保留。";
    }
    internal static ScriptParagraphRecord CloneParagraph(ScriptParagraphRecord item) => new() { Id = item.Id, SectionId = item.SectionId, Order = item.Order, Page = item.Page, Text = item.Text, Rtf = item.Rtf, CueWbid = item.CueWbid, FontSize = item.FontSize, Kind = item.Kind, IsHeading = item.IsHeading };

    private async Task AddCueAsync(IReadOnlyCollection<string>? paragraphIds = null, string? existingWbid = null)
    {
        // Linking an existing cue skips the project-structure check; only creating a cue needs it.
        if (existingWbid is null && !AllowProjectStructure()) return;
        if (_store is null || SelectedScript is null || SelectedParagraph is null) return;
        var design = SelectedScript.WorkflowStage == ScriptWorkflowStage.Design;
        // The console-write check applies only when a new cue is created in the Performance stage.
        if (!design && existingWbid is null && !_canWriteConsole())
        {
            NotifyConsoleConnectionRequired("新增控台 Cue");
            return;
        }
        if (!design && string.IsNullOrWhiteSpace(SelectedScript.SequenceNumber))
        { Status = "演出剧本缺少 Sequence 绑定。"; return; }
        // Design cues carry no sequence. Otherwise the script's sequence number is passed through
        // CueProtocol.Sequence before it is used in the prompt and in creation.
        var sequence = design ? "" : CueProtocol.Sequence(SelectedScript.SequenceNumber);
        // The chosen Wbid is checked again against UnlinkedCues, so a cue linked in the meantime,
        // or one from another sequence, is rejected.
        var existing = existingWbid is null ? null : UnlinkedCues().FirstOrDefault(x => x.Wbid == existingWbid);
        if (existingWbid is not null && existing is null)
        {
            Status = "所选 Cue 已被关联或不属于当前 Sequence，请重新选择。"; return;
        }
        var suggestion = existing is null ? SuggestCueNumber() : "";
        if (existing is null && !design)
        {
            // Creating a cue on the console requires confirmation, and Cancel is the default
            // button.
            if (ThemedMessageBox.Show($"将在 MA2 Sequence {sequence} 创建 Cue {suggestion}。\nStore 会使用当前程序器内容，不执行 SaveShow。是否继续？", "在剧本中创建 Cue", MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel) != MessageBoxResult.OK) return;
        }
        try
        {
            IsBusy = true;
            Status = existing is null ? "正在创建 Cue，请稍候…" : "正在关联已有 Cue，请稍候…";
            // Awaiting an empty Render-priority dispatcher call lets the busy status paint before
            // the cue creation blocks the view.
            await Application.Current!.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);
            // Design cues are created by the core on the thread pool; Performance cues are created
            // through the monitor. For a suggestion of 5, the cue name is "LQ 5".
            var cue = existing ?? (design ? await Task.Run(() => _cueMonitor.CueCore!.CreateDesignCue(suggestion, "LQ " + suggestion)) : await _cueMonitor.CreateScriptCueAsync(sequence, suggestion, "LQ " + suggestion, default, true));
            if (existing is null)
            {
                _cueMonitor.CueCore.UpdateLocalName(cue.Wbid, "剧本 Cue", true);
            }
            // When no paragraph ids are given, a new empty paragraph is created right after the
            // selected one and takes the cue's Wbid. Otherwise the anchor sits on the selected
            // paragraph and the listed paragraphs take the Wbid.
            var blank = paragraphIds is null
                ? new ScriptParagraphRecord
                {
                    SectionId = SelectedParagraph.SectionId,
                    Page = SelectedParagraph.Page,
                    Order = SelectedParagraph.Order + 1,
                    CueWbid = cue.Wbid
                }
                : null;
            var anchor = NewAnchor(SelectedScript, blank ?? SelectedParagraph, cue.Wbid);
            _store.Update(document =>
            {
                document.Anchors.Add(anchor);
            });
            if (blank is not null)
            {
                // Makes room for the new paragraph. If the selected paragraph has Order 4,
                // paragraphs 5 and 6 become 6 and 7, and the new one takes 5.
                foreach (var item in SelectedScript.Paragraphs.Where(x => x.Order > SelectedParagraph.Order)) item.Order++;
                SelectedScript.Paragraphs.Add(blank);
            }
            if (paragraphIds is not null)
            {
                // Ids are matched ignoring case; ids with no matching paragraph are skipped.
                var selectedIds = paragraphIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
                foreach (var paragraph in SelectedScript.Paragraphs.Where(x => selectedIds.Contains(x.Id)))
                    paragraph.CueWbid = cue.Wbid;
            }
            // Paragraphs are saved sorted by Order, and only then is the cue attached to the
            // script and anchor in the core.
            SaveDocument(SelectedScript.Id, SelectedScript.Paragraphs.OrderBy(x => x.Order).ToList());
                _cueMonitor.CueCore.AttachScript(cue.Wbid, SelectedScript.Id, anchor.Id);
            RefreshAll();
            // Selection is reapplied by Wbid because RefreshAll rebuilds Cues.
            SelectedCue = Cues.FirstOrDefault(x => x.Record.Wbid == cue.Wbid);
            Status = existing is not null
                ? $"已关联已有 Cue {cue.CueNumber}，没有在控台新建 Cue。"
                : design ? $"设计 Cue {cue.CueNumber} 已保存在 ShowNexa，尚未发布到控台。" : $"Cue {cue.CueNumber} 已创建并同步到 MA2。";
        }
        catch (Exception ex) { Status = "创建 Cue 失败：" + ex.Message; }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// consoleDeleted means the cue has already been removed from the console; without it,
    /// Performance-stage scripts refuse the delete.
    /// </summary>
    internal void DeleteSelectedCueConfirmed(bool consoleDeleted = false)
    {
        if (SelectedCue is null || _cueMonitor.CueCore is null) return;
        if (SelectedScript?.WorkflowStage == ScriptWorkflowStage.Performance && !consoleDeleted)
        {
            Status = "演出编辑模式必须先从控台删除 Cue。";
            return;
        }
        // Raised first so subscribers can save in-progress edits before the cue disappears.
        SavePendingEditsRequested?.Invoke();
        var wbid = SelectedCue.Record.Wbid;
        try
        {
            // Marks the cue deleted, then clears its Wbid from paragraphs in every stored script
            // and in the in-memory Scripts. Anchors are not touched here.
            _cueMonitor.CueCore.MarkDeleted(wbid);
            _store?.Update(document =>
            {
                foreach (var paragraph in document.Scripts.SelectMany(x => x.Paragraphs).Where(x => x.CueWbid.Equals(wbid, StringComparison.OrdinalIgnoreCase)))
                {
                    paragraph.CueWbid = "";
                }
            });
            foreach (var paragraph in Scripts.SelectMany(x => x.Paragraphs).Where(x => x.CueWbid.Equals(wbid, StringComparison.OrdinalIgnoreCase)))
            {
                paragraph.CueWbid = "";
            }
            RefreshAll();
            Status = consoleDeleted
                ? $"Cue {wbid} 已从 MA2 删除并回读确认；剧本文字已移出 Cue 框。"
                : $"设计 Cue {wbid} 已删除；剧本文字已移出 Cue 框。";
        }
        catch (Exception ex)
        {
            // The view is refreshed even on failure so it shows whatever state the steps reached.
            Status = "删除 Cue 未完成：" + ex.Message;
            RefreshAll();
        }
    }

    /// <summary>
    /// Creates a new cue with the suggested number, anchors it on the selected paragraph, and
    /// copies the source's business, script, event and image data onto it.
    /// </summary>
    private async Task DuplicateCueAsync()
    {
        if (SelectedCue is null || SelectedParagraph is null || SelectedScript is null || _store is null || _cueMonitor.CueCore is null) return;
        var source = SelectedCue.Record;
        if (SelectedScript.WorkflowStage == ScriptWorkflowStage.Performance && !_canWriteConsole())
        {
            NotifyConsoleConnectionRequired("复制控台 Cue");
            return;
        }
        if (SelectedScript.WorkflowStage == ScriptWorkflowStage.Performance
            && source.SequenceNumber != SelectedScript.SequenceNumber)
        { Status = "Cue 与当前剧本的 Sequence 不一致。"; return; }
        try
        {
            IsBusy = true;
            var suggestion = SuggestCueNumber();
            var target = SelectedScript.WorkflowStage == ScriptWorkflowStage.Design
                ? await Task.Run(() => _cueMonitor.CueCore!.CreateDesignCue(suggestion, "LQ " + suggestion))
                : await _cueMonitor.CreateScriptCueAsync(source.SequenceNumber, suggestion, "LQ " + suggestion, default, true);
            var sourceName = string.IsNullOrWhiteSpace(source.LocalName) ? source.CueName : source.LocalName;
            // Uses CueName when LocalName is blank. The name is cut to 97 characters before " 复制"
            // is appended, so a 120-character name keeps its first 97.
            _cueMonitor.CueCore.UpdateLocalName(
                target.Wbid,
                sourceName[..Math.Min(sourceName.Length, 97)] + " 复制",
                SelectedScript.WorkflowStage == ScriptWorkflowStage.Design);
            var anchor = NewAnchor(SelectedScript, SelectedParagraph, target.Wbid);
            _store.Update(document =>
            {
                document.Anchors.Add(anchor);
            });
            _cueMonitor.CueCore.UpdateBusiness(
                target.Wbid, source.CueType, source.ColorTag, source.PromptText, source.PromptNext,
                source.PromptRtf, source.Notes, source.DesignNotes, SelectedScript.Id, anchor.Id);
            _cueMonitor.CueCore.UpdateScriptDetails(
                target.Wbid, source.StoryTime, source.Environment, source.Characters, source.EventSummary);
            _cueMonitor.CueCore.UpdateEventDetails(
                target.Wbid, source.Act, source.Scene, source.ScriptText, source.CharacterNames);
            // The copy receives the same image references as the source, not new stored files.
            _cueMonitor.CueCore.UpdatePromptImages(target.Wbid, source.PromptImageRefs);
            RefreshAll();
            SelectedCue = Cues.FirstOrDefault(x => x.Record.Wbid == target.Wbid);
            Status = $"已复制为 Cue {target.CueNumber}，并生成独立 WBID。";
        }
        catch (Exception ex) { Status = "复制 Cue 失败：" + ex.Message; }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Any anchors for this Wbid in any script are removed before the new one is added, so the cue
    /// ends up with a single anchor at the selected paragraph.
    /// </summary>
    private void LinkSelectedCue()
    {
        if (_store is null || SelectedScript is null || SelectedParagraph is null || SelectedCue is null || _cueMonitor.CueCore is null) return;
        if (SelectedCue.Record.SequenceNumber != SelectedScript.SequenceNumber)
        {
            Status = "Cue 与当前剧本的 Sequence 不一致。";
            return;
        }
        var wbid = SelectedCue.Record.Wbid;
        var anchor = NewAnchor(SelectedScript, SelectedParagraph, wbid);
        _store.Update(document =>
        {
            document.Anchors.RemoveAll(x => x.Wbid.Equals(wbid, StringComparison.OrdinalIgnoreCase));
            document.Anchors.Add(anchor);
        });
        _cueMonitor.CueCore.AttachScript(wbid, SelectedScript.Id, anchor.Id);
        RefreshAll();
        SelectedCue = Cues.FirstOrDefault(x => x.Record.Wbid == wbid);
        // If the cue is missing from the refreshed list, SelectedCue is null and the message shows
        // an empty number.
        Status = $"Cue {SelectedCue?.Record.CueNumber} 已关联到当前剧本位置。";
    }
}
