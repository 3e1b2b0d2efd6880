/*
 * Keeps the script view's cue rows in step with their stored records, and writes edited paragraph
 * text back to the store after a pause. PersistParagraphSoonAsync waits on a timer's token,
 * updates the store, and then clears that timer from _paragraphSaveTimers. ScriptCueItem copies
 * its editable fields from a CueCoreRecord once, while sync, status, image and act/scene text are
 * read live from Record. Callers edit a CopyForEdit clone and push it back with CopyValuesFrom,
 * which raises change events that the plain setters do not.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using MA2Workbench.Core;
using MA2Workbench.Models;
using MA2Workbench.Services;

namespace MA2Workbench.ViewModels;

public sealed partial class ScriptAnalysisViewModel : ObservableObject
{
    /// <summary>
    /// Debounced save: cancelling timer during the 650 ms delay ends the call through
    /// OperationCanceledException with nothing written, so in a burst of edits only the last one
    /// reaches the store. The text is read from paragraph when the delay ends, not when the call
    /// starts. In finally, the dictionary entry is removed and disposed only while it is still this
    /// timer, so a newer timer stored by a later edit for the same paragraph stays in place.
    /// </summary>
    private async Task PersistParagraphSoonAsync(string scriptId, ScriptParagraphRecord paragraph, CancellationTokenSource timer)
    {
        try
        {
            await Task.Delay(650, timer.Token);
            _store?.Update(d =>
            {
                // Both lookups go by id inside the store update, so if the script or paragraph is
                // gone by then, nothing is changed.
                var target = d.Scripts.FirstOrDefault(x => x.Id == scriptId)?.Paragraphs.FirstOrDefault(x => x.Id == paragraph.Id);
                if (target != null) target.Text = paragraph.Text;
            });
            // Status and error text are set through the dispatcher, so the properties change on
            // the UI thread whichever thread the continuation resumes on.
            Application.Current?.Dispatcher.BeginInvoke(() => Status = "段落已保存", DispatcherPriority.Background);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Application.Current?.Dispatcher.BeginInvoke(() => ReportEditorError(ex.Message)); }
        finally { if (_paragraphSaveTimers.TryGetValue(paragraph.Id, out var current) && ReferenceEquals(current, timer)) { _paragraphSaveTimers.Remove(paragraph.Id); timer.Dispose(); } }
    }
}
public sealed class ScriptCueItem : INotifyPropertyChanged
{
    private bool _isExecuting;
    public event PropertyChangedEventHandler? PropertyChanged;

    public ScriptCueItem(CueCoreRecord record, ScriptAnchorRecord? anchor,
                         string projectRoot)
    {
        Record = record;
        Anchor = anchor;
        CueNumber = record.CueNumber;
        // A non-blank LocalName is used as the shown name, while ConsoleName always keeps the
        // record's CueName.
        CueName = string.IsNullOrWhiteSpace(record.LocalName) ? record.CueName : record.LocalName;
        ConsoleName = record.CueName;
        ConsoleNameManual = record.ConsoleNameManual;
        CueType = record.CueType;
        Prompt = record.PromptText;
        DesignNotes = record.DesignNotes;
        Notes = record.Notes;
        StoryTime = record.StoryTime;
        Environment = record.Environment;
        Characters = record.Characters;
        EventSummary = record.EventSummary;
        var firstImage = record.PromptImageRefs.FirstOrDefault() ?? "";
        // This path is computed once, from the first image ref. For example, images/a.png under
        // root C:\show becomes C:\show\images\a.png. ImagePath repeats the same steps against the
        // current Record.
        ImageFullPath = string.IsNullOrWhiteSpace(firstImage) ? "" :
            Path.GetFullPath(Path.Combine(projectRoot,
            firstImage.Replace('/', Path.DirectorySeparatorChar)));
    }

    public CueCoreRecord Record { get; private set; }

    /// <summary>
    /// Raises a change only for ImageStatus, although Sync, StatusText, IndicatorBrush and ActScene
    /// also read Record.
    /// </summary>
    public void UpdateRecord(CueCoreRecord record)
    {
        Record = record;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ImageStatus)));
    }
    /// <summary>创建浅拷贝供编辑，避免直接修改已显示的行。</summary>
    public ScriptCueItem CopyForEdit() => (ScriptCueItem)MemberwiseClone();
    /// <summary>用编辑副本的值更新原行显示，并触发属性变更事件保持UI同步。</summary>
    public void CopyValuesFrom(ScriptCueItem source, CueCoreRecord? savedRecord = null)
    {
        if (savedRecord != null) Record = savedRecord;
        CueNumber = source.CueNumber; CueName = source.CueName;
        ConsoleName = source.ConsoleName; ConsoleNameManual = source.ConsoleNameManual;
        EventSummary = source.EventSummary; StoryTime = source.StoryTime;
        Environment = source.Environment; Characters = source.Characters;
        Notes = source.Notes; DesignNotes = source.DesignNotes; Prompt = source.Prompt;
        // The list also covers derived properties, because a new savedRecord can change sync
        // state, act/scene and image status.
        foreach (var name in new[]{nameof(CueNumber),nameof(CueName),nameof(ConsoleName),
            nameof(EventSummary),nameof(StoryTime),nameof(Environment),nameof(Characters),
            nameof(Notes),nameof(Sync),nameof(StatusText),nameof(IndicatorBrush),
            nameof(Prompt),nameof(DesignNotes),nameof(ConsoleNameManual),nameof(ActScene),nameof(ImageStatus)})
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
    public ScriptAnchorRecord? Anchor { get; }
    public string CueNumber  { get; set; }
    public string CueName    { get; set; }
    public string ConsoleName { get; set; }
    public bool ConsoleNameManual { get; set; }
    public bool RegenerateConsoleName { get; set; }
    public string CueType    { get; set; }
    public string Prompt     { get; set; }
    public string DesignNotes { get; set; }
    public string Notes       { get; set; }

    /// <summary>
    /// Empty parts are dropped: Act "2" with Scene "" gives "2", and with both set the result is
    /// "2／3".
    /// </summary>
    public string ActScene => string.Join("／",
        new[] { Record.Act, Record.Scene }.Where(x => x.Length > 0));
    // ── 剧情时间 / 环境 / 人物 / 事件 ─────────────────────────────────
    public string StoryTime   { get; set; }
    public string Environment  { get; set; }
    public string Characters   { get; set; }
    public string EventSummary { get; set; }

    public string Sync => Record.SyncStatus switch
    {
        CueSyncStatus.SYNCED  => "✓ 已同步",
        CueSyncStatus.PENDING => "● 待同步",
        CueSyncStatus.CONFLICT => "! 冲突",
        _ => "× 错误"
    };
    public bool IsExecuting
    {
        get => _isExecuting;
        set
        {
            if (_isExecuting == value) return;
            _isExecuting = value;
            foreach (var name in new[] { nameof(IsExecuting), nameof(StatusText), nameof(IndicatorBrush) })
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
    /// <summary>
    /// Strips the leading symbol and space from Sync, so "✓ 已同步" shows as "已同步".
    /// </summary>
    public string StatusText => IsExecuting ? "正在执行"
        : Sync.TrimStart('✓', '●', '!', '×', ' ');
    /// <summary>
    /// While executing, the success brush is shown whatever the sync state; otherwise any unlisted
    /// state falls to the danger brush, matching Sync's error text.
    /// </summary>
    public System.Windows.Media.Brush IndicatorBrush => ThemePalette.Brush(
        IsExecuting ? "SuccessBrush" : Record.SyncStatus switch
        {
            CueSyncStatus.SYNCED => "SuccessBrush",
            CueSyncStatus.CONFLICT => "WarningBrush",
            CueSyncStatus.PENDING => "MutedTextBrush",
            _ => "DangerBrush"
        });
    public string Location => Anchor == null ? "未关联剧本" : "已关联";
    public string ImageStatus => Record.PromptImageRefs.Count > 0 || Record.CueBoards.Count > 0
        ? "已添加" : "未添加";
    public string ImageFullPath { get; }

    public string ImagePath(string projectRoot)
    {
        var first = Record.PromptImageRefs.FirstOrDefault();
        return string.IsNullOrWhiteSpace(first) ? "" :
            Path.GetFullPath(Path.Combine(projectRoot,
            first.Replace('/', Path.DirectorySeparatorChar)));
    }
}
