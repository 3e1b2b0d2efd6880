/*
 * Drives the script-and-cue side of the analysis view: it builds the line list from the selected
 * script's paragraphs and their anchored cues, fills the cue editor fields, suggests cue numbers
 * from paragraph position, and reorders or restores cue boards through _cueMonitor.CueCore. Most
 * members read shared selection state (SelectedScript, SelectedCue, SelectedParagraph) and the
 * anchors in _store.Snapshot(). After the core changes a cue's boards, the media and board views
 * are rebuilt. RaiseCommands and the Can* predicates tie command availability to the selection,
 * the busy flag and the script's workflow stage. Scripts saved without a stage get one assigned on
 * load.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using MA2Workbench.Core;
using MA2Workbench.Models;
using MA2Workbench.Services;

using System.Windows.Threading;

using Microsoft.Win32;

namespace MA2Workbench.ViewModels;

public sealed partial class ScriptAnalysisViewModel : ObservableObject
{
    /// <summary>
    /// Default layout for the cue table: eleven columns, each pairing a field key with its display
    /// label, with Order values running 0 to 10 in sequence.
    /// </summary>
    private static readonly ScriptCueColumnRecord[] DefaultCueColumns =
    [
        new ScriptCueColumnRecord { FieldKey = "ActScene", DisplayName = "幕／场", Order = 0 },
        new ScriptCueColumnRecord { FieldKey = "CueNumber", DisplayName = "Cue 编号", Order = 1 },
        new ScriptCueColumnRecord { FieldKey = "CueName", DisplayName = "Cue 名称", Order = 2 },
        new ScriptCueColumnRecord { FieldKey = "ConsoleName", DisplayName = "控台名称", Order = 3 },
        new ScriptCueColumnRecord { FieldKey = "StoryTime", DisplayName = "时间", Order = 4 },
        new ScriptCueColumnRecord { FieldKey = "Environment", DisplayName = "环境", Order = 5 },
        new ScriptCueColumnRecord { FieldKey = "Characters", DisplayName = "人物", Order = 6 },
        new ScriptCueColumnRecord { FieldKey = "EventSummary", DisplayName = "事件", Order = 7 },
        new ScriptCueColumnRecord { FieldKey = "Notes", DisplayName = "备注", Order = 8 },
        new ScriptCueColumnRecord { FieldKey = "Sync", DisplayName = "状态", Order = 9 },
        new ScriptCueColumnRecord { FieldKey = "Image", DisplayName = "图片", Order = 10 }
    ];

    /// <summary>恢复最近删除的画板（直接恢复快照）</summary>
    public void RestoreLastCueBoard()
    {
        // Does nothing unless a cue is selected and the cue core exists.
        if (SelectedCue == null || _cueMonitor.CueCore == null) return;
        var wbid = SelectedCue.Record.Wbid;
        _cueMonitor.CueCore.RestoreLastCueBoard(wbid);
        // Passes null to both refreshes, where MoveSelectedCueBoard passes the moved board's id.
        RefreshSelectedMedia(null);
        RefreshCueBoards(null);
        Status = "已恢复最近删除的画板。";
    }

    /// <summary>移动 Cue 画板顺序</summary>
    public void MoveSelectedCueBoard(int direction)
    {
        if (SelectedCue == null || SelectedCueBoard == null || _cueMonitor.CueCore == null) return;
        var cue = SelectedCue.Record;
        var boards = cue.CueBoards;
        // direction is an index offset, e.g. -1 moves up one place and +1 down one; from index 0
        // with -1 the target is -1 and the bounds check returns.
        var idx = boards.FindIndex(b => b.Id == SelectedCueBoard.Id);
        var target = idx + direction;
        if (target < 0 || target >= boards.Count) return;
        // Captured before the move so the refresh can reselect the same board by id.
        var selectedBoardId = SelectedCueBoard.Id;
        _cueMonitor.CueCore.MoveCueBoard(cue.Wbid, idx, target);
        RefreshSelectedMedia(null);
        RefreshCueBoards(selectedBoardId);
    }

    /// <summary>
    /// A blank or all-space search matches every cue; otherwise any of the four text fields may
    /// contain the query, ignoring case.
    /// </summary>
    private bool MatchesCueSearch(CueCoreRecord cue)
    {
        var q = CueSearch.Trim();
        return q.Length == 0
            || cue.CueNumber.Contains(q, StringComparison.OrdinalIgnoreCase)
            || cue.CueName.Contains(q, StringComparison.OrdinalIgnoreCase)
            || cue.LocalName.Contains(q, StringComparison.OrdinalIgnoreCase)
            || cue.PromptText.Contains(q, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Rebuilds Lines from scratch: each paragraph in Order, then the cues anchored to it. Anchors
    /// of other scripts are ignored. With no cue core the dictionary is empty, so only paragraph
    /// lines appear. ToDictionary throws if two cues share a Wbid differing only in case.
    /// </summary>
    private void BuildLines()
    {
        Lines.Clear();
        if (SelectedScript == null || _store == null) return;
        var q = ScriptSearch.Trim();
        var snapshot = _store.Snapshot();
        var anchorsByParagraph = snapshot.Anchors
            .Where(x => x.ScriptId == SelectedScript.Id)
            .ToLookup(x => x.ParagraphId);
        var cues = _cueMonitor.CueCore?.All(true).ToDictionary(x => x.Wbid, StringComparer.OrdinalIgnoreCase)
                   ?? new Dictionary<string, CueCoreRecord>();
        foreach (var paragraph in SelectedScript.Paragraphs.OrderBy(x => x.Order))
        {
            var paragraphMatches = q.Length == 0 || paragraph.Text.Contains(q, StringComparison.OrdinalIgnoreCase);
            if (paragraphMatches) Lines.Add(ScriptLineItem.ForParagraph(paragraph));
            foreach (var anchor in anchorsByParagraph[paragraph.Id])
            {
                // Skips anchors whose cue is missing or pending deletion.
                if (!cues.TryGetValue(anchor.Wbid, out var cue) || cue.LifecycleStatus == CueLifecycleStatus.DELETED_PENDING) continue;
                // Unlike MatchesCueSearch, the cue number is not searched here.
                var cueMatches = q.Length == 0 || cue.CueName.Contains(q, StringComparison.OrdinalIgnoreCase)
                                 || cue.LocalName.Contains(q, StringComparison.OrdinalIgnoreCase)
                                 || cue.PromptText.Contains(q, StringComparison.OrdinalIgnoreCase);
                // A cue line is kept if either the cue or its paragraph matches. A cue can
                // therefore appear without its paragraph line: with query "storm" found only in a
                // cue's prompt, the cue is listed but its paragraph is not.
                if (cueMatches || paragraphMatches) Lines.Add(ScriptLineItem.ForCue(cue, anchor));
            }
        }
    }

    /// <summary>
    /// Sets the selection without raising FocusLineRequested, unlike SelectParagraph.
    /// </summary>
    public void SelectParagraphFromEditor(ScriptParagraphRecord paragraph)
    {
        SelectedParagraph = paragraph;
    }

    private void SelectParagraph(ScriptParagraphRecord? paragraph)
    {
        if (paragraph == null) return;
        SelectedParagraph = paragraph;
        // The focus key is "P:" followed by the paragraph id.
        FocusLineRequested?.Invoke($"P:{paragraph.Id}");
    }

    private void LoadCueEditor(CueCoreRecord? cue)
    {
        // On null only the five text fields are cleared; CueType and CueColor keep their previous
        // values, and the three summaries are not re-raised.
        if (cue == null)
        {
            CueNumber = CueName = PromptText = Notes = DesignNotes = "";
            return;
        }
        CueNumber = cue.CueNumber;
        CueName = cue.CueName;
        CueType = cue.CueType;
        CueColor = cue.ColorTag;
        PromptText = cue.PromptText;
        Notes = cue.Notes;
        DesignNotes = cue.DesignNotes;
        // Raised explicitly so bound views re-read these values for the newly loaded cue.
        OnPropertyChanged(nameof(AnchorSummary));
        OnPropertyChanged(nameof(Wbid));
        OnPropertyChanged(nameof(SyncSummary));
    }

    /// <summary>
    /// Only digits and a decimal point are accepted: "12.5" gives 12.5, while "-1", " 3" or "A1"
    /// give 0.
    /// </summary>
    private static decimal NumberOf(CueCoreRecord cue) => decimal.TryParse(cue.CueNumber, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var number) ? number : 0;

    private string SuggestCueNumber()
    {
        var sequence = SelectedScript?.SequenceNumber ?? SequenceNumber;
        var existing = _cueMonitor.CueCore?.All(false)
            .Where(x => CueOrderSequences.SameSequence(x.SequenceNumber, sequence)).ToArray()
            ?? Array.Empty<CueCoreRecord>();
        // The first cue in a sequence is always "1".
        if (existing.Length == 0) return "1";
        if (SelectedScript == null || SelectedParagraph == null || _store == null)
            return (existing.Select(NumberOf).DefaultIfEmpty(0).Max() + 1).ToString("0.###", CultureInfo.InvariantCulture);

        var paragraphOrder = SelectedScript.Paragraphs.ToDictionary(x => x.Id, x => x.Order, StringComparer.OrdinalIgnoreCase);
        // Maps each anchored cue to its paragraph's Order; unknown paragraphs and unanchored cues
        // get int.MaxValue and sort last.
        var anchors = _store.Snapshot().Anchors.Where(x => x.ScriptId == SelectedScript.Id)
            .ToDictionary(x => x.Wbid, x => paragraphOrder.TryGetValue(x.ParagraphId, out var order) ? order : int.MaxValue,
                StringComparer.OrdinalIgnoreCase);
        var ordered = existing
            .Select(x => new { Cue = NumberOf(x), Order = anchors.TryGetValue(x.Wbid, out var order) ? order : int.MaxValue })
            .Where(x => x.Cue > 0)
            .OrderBy(x => x.Order).ThenBy(x => x.Cue).ToArray();
        // The list is sorted by paragraph then number, so this is the highest-numbered cue on the
        // selected paragraph, or on the paragraph accepted by Matches.
        var previous = ordered.LastOrDefault(x => Matches(x.Order, SelectedParagraph.Order));
        var next = ordered.FirstOrDefault(x => x.Order > SelectedParagraph.Order);
        decimal candidate;
        // Between neighbours the midpoint is used, e.g. 3 and 4 give 3.5; a next of 5 alone gives
        // 4, and a next of 0.8 alone gives 0.4.
        if (previous != null && next != null && next.Cue > previous.Cue)
            candidate = Math.Round((previous.Cue + next.Cue) / 2m, 3);
        else if (previous != null)
            candidate = previous.Cue + 1m;
        else if (next != null)
            candidate = next.Cue > 1 ? next.Cue - 1m : next.Cue / 2m;
        else
            candidate = existing.Select(NumberOf).DefaultIfEmpty(0).Max() + 1m;

        var used = existing.Select(NumberOf).ToHashSet();
        while (used.Contains(candidate)) candidate += 0.1m;
        // Trailing zeros are dropped, so 3.500 becomes "3.5".
        return candidate.ToString("0.###", CultureInfo.InvariantCulture);

        bool Matches(int cueParagraphOrder, int selectedParagraphOrder)
        {
            if (cueParagraphOrder == selectedParagraphOrder) return true;
            // Integer division: selected orders 1–3 give shots 0 and from 0, so a cue on paragraph
            // 0 also counts; order 4 gives from 1 and no extra match; order 9 gives shots 2 and
            // from 8, but 9 ≠ 8, so only the exact match counts.
            var shots = Math.Max((selectedParagraphOrder - 1) / 4, 0);
            var from = shots == 0 ? Math.Max(selectedParagraphOrder - 3, 0) : shots * 4;
            return shots == 0
                ? from == 0 && cueParagraphOrder == from
                : selectedParagraphOrder == shots * 4 && cueParagraphOrder == from;
        }
    }

    private string BuildAnchorSummary(ScriptAnchorRecord anchor)
    {
        // Builds "script / section / page / paragraph", falling back to "剧本", "正文" and "—"; the
        // paragraph number is Order + 1 and prints empty if the paragraph is not found.
        var script = Scripts.FirstOrDefault(x => x.Id == anchor.ScriptId);
        var section = script?.Sections.FirstOrDefault(x => x.Id == anchor.SectionId)?.Title ?? "正文";
        var paragraph = script?.Paragraphs.FirstOrDefault(x => x.Id == anchor.ParagraphId);
        return $"{script?.Name ?? "剧本"} / {section} / 第 {paragraph?.Page?.ToString() ?? "—"} 页 / 段落 {paragraph?.Order + 1}";
    }

    private void OnCueObserved(string wbid)
    {
        // Without a current WPF application there is no dispatcher and the refresh is dropped.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // Queued asynchronously so the refresh runs on the UI thread rather than the notifying
        // thread.
        dispatcher?.BeginInvoke(new Action(() =>
        {
            RefreshSelectedMedia();
            MirrorCueMonitor();
        }));
    }

    /// <summary>
    /// Makes each command re-query its CanExecute; a command whose type differs from the cast is
    /// skipped by the as-cast.
    /// </summary>
    private void RaiseCommands()
    {
        (ToggleFollowCurrentCueCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (OpenDesignWorkbenchCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (AnalyzeScriptCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (GenerateCueImageCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (ImportScriptCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (OpenSourceCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (AddCueCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (AddCueAtCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (SaveCueCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (DeleteCueCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (PublishScriptCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (ValidatePerformanceSequenceCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (MoveDesignCueUpCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (MoveDesignCueDownCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (DuplicateCueCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (LinkCueCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (AddCueImageCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (RemoveCueImageCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (ShowCueImageCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (PreviousSectionCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (NextSectionCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (NewScriptCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (DeleteScriptCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (UndoDeleteScriptCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (BindSequenceCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// False when no script is selected, outside the Performance stage, or while busy.
    /// </summary>
    private bool CanValidatePerformance(object? _)
        => SelectedScript?.WorkflowStage == ScriptWorkflowStage.Performance && !IsBusy;

    /// <summary>
    /// Cue writes need a selected cue and the Design stage; CanBindSequence applies the same
    /// condition.
    /// </summary>
    private bool CanPerformCueWrite(object? _)
        => SelectedCue != null && SelectedScript?.WorkflowStage == ScriptWorkflowStage.Design && !IsBusy;

    private bool CanBindSequence(object? _)
        => SelectedCue != null && SelectedScript?.WorkflowStage == ScriptWorkflowStage.Design && !IsBusy;

    private void MigrateLegacyWorkflowStages(ScriptProjectDocument document)
    {
        // Only scripts with no stage are touched: any SYNCED cue makes the script Performance,
        // otherwise it becomes Design and loses its sequence number. With no cue core every such
        // script becomes Design.
        foreach (var script in document.Scripts.Where(x => !x.WorkflowStage.HasValue))
        {
            var cues = _cueMonitor.CueCore?.All(false).Where(x => x.ScriptId == script.Id).ToArray() ?? Array.Empty<CueCoreRecord>();
            script.WorkflowStage = cues.Any(x => x.SyncStatus == CueSyncStatus.SYNCED) ? ScriptWorkflowStage.Performance : ScriptWorkflowStage.Design;
            if (script.WorkflowStage == ScriptWorkflowStage.Design) script.SequenceNumber = "";
        }
    }

    /// <summary>
    /// Bundles a script with its anchors and the string pairs of its cue links in one value.
    /// </summary>
    private sealed record DeletedScriptSnapshot(ScriptDocumentRecord Script, ScriptAnchorRecord[] Anchors, (string, string)[] CueLinks);
}
