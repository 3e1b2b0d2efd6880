/*
 * Handles the cue side of the script-analysis view model: rebinding a script's cue reference to
 * another cue, loading a script and rebuilding its cue list, storing the cue-table column layout
 * and the separate script-viewer header fields, and managing each cue's images and drawing boards.
 * Data is read from `_cueMonitor.CueCore` and from a `_store` snapshot into observable
 * collections. Changes are written through `_store.Update` or `CueCore`, then refresh methods
 * rebuild the collections and pick the selection again by id. `RefreshCues` cascades into the
 * image-strip, image and board refreshes. `LoadHeaderSettings` takes display names from
 * `CueColumns`, so columns must be loaded first or header names fall back to the defaults.
 */
using MA2Workbench.Core;
using MA2Workbench.Models;
using MA2Workbench.Services;
using System.Windows.Media.Imaging;
using System.IO;
using System.Linq;

namespace MA2Workbench.ViewModels;

public sealed partial class ScriptAnalysisViewModel : ObservableObject
{
    /// <summary>
    /// Moves the selected script's reference from `oldWbid` to `newWbid`. It returns false without
    /// changes if the store, script or cue core is missing or validation fails. It also returns
    /// false, with the message in `Status`, if any step throws.
    /// </summary>
    public bool RebindScriptCue(string oldWbid, string newWbid)
    {
        if (_store is null || SelectedScript is null || _cueMonitor.CueCore is null) return false;
        var script = SelectedScript;
        var oldCue = _cueMonitor.CueCore.Find(oldWbid);
        // Donor cue must be unlinked; a cue already attached to a script is
        // another script's live reference.
        var newCue = UnlinkedCues().FirstOrDefault(x =>
            x.Wbid.Equals(newWbid, StringComparison.OrdinalIgnoreCase));
        // The old cue must exist and be tied to this script and its sequence number. The new cue
        // must be found among the unlinked cues; the id match ignores case.
        if (oldCue is null || newCue is null ||
            oldCue.SequenceNumber != script.SequenceNumber ||
            oldCue.ScriptId != script.Id)
        {
            Status = "更换绑定失败：Cue 已被关联或不属于当前剧本的 Sequence。";
            return false;
        }
        // The anchor may be null. The paragraph is taken as the lowest-`Order` paragraph carrying
        // the old id. If no paragraph carries it, the anchor's paragraph is used. With neither,
        // `paragraph` is null and the rebind fails.
        var oldAnchor = _store.Snapshot().Anchors.FirstOrDefault(x => x.ScriptId == script.Id && x.Wbid.Equals(oldWbid, StringComparison.OrdinalIgnoreCase));
        var paragraph = script.Paragraphs.OrderBy(x => x.Order).FirstOrDefault(x => x.CueWbid.Equals(oldWbid, StringComparison.OrdinalIgnoreCase))
            ?? script.Paragraphs.FirstOrDefault(x => x.Id == oldAnchor?.ParagraphId);
        if (paragraph is null)
        {
            Status = "更换绑定失败：找不到剧本中的 Cue 位置。";
            return false;
        }
        // An existing anchor keeps its `Id`, section, paragraph, position, offset and context, so
        // only the bound id changes. Without one, a fresh anchor is placed after the found
        // paragraph.
        var newAnchor = oldAnchor is null
            ? NewAnchor(script, paragraph, newWbid)
            : new ScriptAnchorRecord
            {
                Id = oldAnchor.Id,
                ScriptId = script.Id,
                SectionId = oldAnchor.SectionId,
                ParagraphId = oldAnchor.ParagraphId,
                Position = oldAnchor.Position,
                CharacterOffset = oldAnchor.CharacterOffset,
                Context = oldAnchor.Context,
                Wbid = newWbid
            };
        try
        {
            IsBusy = true;
            Status = "正在更换 Cue 绑定…";
            // Every anchor of this script with the old id is removed, but only one replacement is
            // added. `First` throws if the stored document lacks the script; the catch below
            // handles that.
            _store.Update(document =>
            {
                document.Anchors.RemoveAll(x => x.ScriptId == script.Id && x.Wbid.Equals(oldWbid, StringComparison.OrdinalIgnoreCase));
                document.Anchors.Add(newAnchor);
                foreach (var p in document.Scripts.First(x => x.Id == script.Id).Paragraphs.Where(x => x.CueWbid.Equals(oldWbid, StringComparison.OrdinalIgnoreCase)))
                {
                    p.CueWbid = newWbid;
                }
            });
            // Link the new cue to the script and release the old cue's
            // script/anchor references; the old cue itself stays in storage.
            _cueMonitor.CueCore.AttachScript(newWbid, script.Id, newAnchor.Id);
            // Empty script and anchor ids detach the old cue from the script.
            _cueMonitor.CueCore.AttachScript(oldWbid, "", "");
            // The same rewrite is applied to `SelectedScript`'s own paragraphs, separately from
            // the stored document edited above.
            foreach (var p in script.Paragraphs.Where(x => x.CueWbid.Equals(oldWbid, StringComparison.OrdinalIgnoreCase)))
                p.CueWbid = newWbid;
            RefreshAll();
            // After `RefreshAll` rebuilds `Cues`, the new cue is selected.
            SelectedCue = Cues.FirstOrDefault(x => x.Record.Wbid == newWbid);
            Status = $"已改为关联 Cue {newCue.CueNumber}；原 Cue 保留且已解除剧本关联。";
            return true;
        }
        catch (Exception ex) { Status = "更换绑定失败：" + ex.Message; return false; }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// The context is capped at 160 characters. For example, a 300-character paragraph stores its
    /// first 160 characters, while a 90-character one is stored whole.
    /// </summary>
    private static ScriptAnchorRecord NewAnchor(ScriptDocumentRecord script, ScriptParagraphRecord paragraph, string wbid) => new()
    {
        ScriptId = script.Id,
        SectionId = paragraph.SectionId,
        ParagraphId = paragraph.Id,
        Position = ScriptAnchorPosition.AFTER,
        Context = paragraph.Text.Length > 160 ? paragraph.Text[..160] : paragraph.Text,
        Wbid = wbid
    };

    /// <summary>
    /// Resets sections and selects the first one, then copies the script's sequence into both
    /// sequence fields. It raises the dependent property notifications and then rebuilds lines,
    /// cues and commands. With no script selected, the sequence fields become empty strings.
    /// </summary>
    private void LoadScript()
    {
        Sections.Clear();
        if (SelectedScript is not null) { foreach (var section in SelectedScript.Sections) Sections.Add(section); }
        SelectedSection = Sections.FirstOrDefault();
        SequenceNumber = SelectedScript?.SequenceNumber ?? "";
        BoundSequence = SelectedScript?.SequenceNumber ?? "";
        OnPropertyChanged(nameof(WorkflowStageText));
        OnPropertyChanged(nameof(PublishModeButtonText));
        OnPropertyChanged(nameof(PublishModeToolTip));
        OnPropertyChanged(nameof(CanMonitorScript));
        // `WorkflowStage` is nullable, so an unset stage counts as the default value. The
        // monitor's sequence is switched only for scripts in the Performance stage.
        if (SelectedScript?.WorkflowStage.GetValueOrDefault() == ScriptWorkflowStage.Performance) _cueMonitor.Sequence = SelectedScript.SequenceNumber;
        OnPropertyChanged(nameof(ScanWarning));
        BuildLines();
        RefreshCues();
        RaiseCommands();
        ScriptChanged?.Invoke();
    }

    private void RefreshAll() { RefreshCues(); BuildLines(); ScriptLayoutChanged?.Invoke(); }

    /// <summary>
    /// Remembers the selected cue's id, rebuilds `Cues`, then restores the selection by that id. A
    /// cue that disappeared leaves the selection null.
    /// </summary>
    private void RefreshCues()
    {
        var selectedId = SelectedCue?.Record.Wbid;
        Cues.Clear();
        var core = _cueMonitor.CueCore;
        var store = _store?.Snapshot();
        // With no core or store, `Cues` stays empty and the notifications and media refreshes
        // below are skipped.
        if (core is null || store is null) return;
        foreach (var record in DisplayCueRecords())
        {
            // The anchor is matched by cue id alone, across all scripts, and the first match wins.
            var anchor = store.Anchors.FirstOrDefault(x => x.Wbid.Equals(record.Wbid, StringComparison.OrdinalIgnoreCase));
            // A cue is flagged as executing only while connected, in the Performance stage, and
            // when it is the cue currently reported as executing.
            Cues.Add(new ScriptCueItem(record, anchor, _projectRoot) { IsExecuting = _isConnected() && SelectedScript?.WorkflowStage.GetValueOrDefault() == ScriptWorkflowStage.Performance && record.Wbid == _executingCueId });
        }
        // The backing field is assigned instead of the property, and the change is then announced
        // by hand.
        _selectedCue = Cues.FirstOrDefault(x => x.Record.Wbid == selectedId);
        OnPropertyChanged(nameof(SelectedCue));
        OnPropertyChanged(nameof(AnchorSummary));
        OnPropertyChanged(nameof(Wbid));
        OnPropertyChanged(nameof(SyncSummary));
        OnPropertyChanged(nameof(CurrentImagePath));
        OnPropertyChanged(nameof(CurrentCueImageTitle));
        // These run after the selection is restored because each of them reads `SelectedCue`.
        RefreshCueImageStrip(); RefreshCueImages(); RefreshCueBoards(); RaiseCommands();
    }

    // Persists a column drag-reorder; called live during the drag.
    public void UpdateColumnOrder(IEnumerable<string> orderedKeys)
    {
        // Keys with no matching column do not use up a number. For example, keys [A, X, B] with X
        // unknown give A=0 and B=1. `close: false` keeps the settings panel open.
        var order = 0;
        foreach (var key in orderedKeys)
        {
            var column = CueColumns.FirstOrDefault(x => x.FieldKey == key);
            if (column is not null) column.Order = order++;
        }
        SaveColumnSettings(close: false);
    }

    private void LoadColumnSettings(IEnumerable<ScriptCueColumnRecord>? stored)
    {
        CueColumns.Clear();
        var saved = stored?.ToArray() ?? [];
        // If stored settings contain any of these three keys, all saved settings are discarded and
        // the defaults apply.
        if (saved.Any(x => x.FieldKey is "CueType" or "Prompt" or "DesignNotes")) saved = [];
        // Only keys in `DefaultCueColumns` are kept, in that list's order. Saved entries for any
        // other key are dropped.
        foreach (var fallback in DefaultCueColumns)
        {
            var column = saved.FirstOrDefault(x => x.FieldKey.Equals(fallback.FieldKey, StringComparison.OrdinalIgnoreCase));
            CueColumns.Add(new()
            {
                FieldKey = fallback.FieldKey,
                DisplayName = string.IsNullOrWhiteSpace(column?.DisplayName) ? fallback.DisplayName : column.DisplayName,
                IsVisible = column?.IsVisible ?? true,
                Order = column?.Order ?? fallback.Order
            });
        }
        // ActScene is pinned first, then all orders are renumbered from 0. For example, ActScene
        // 5, Notes 0 and Sync 2 become 0, 1 and 2. Equal orders keep the default-list sequence
        // because `OrderBy` is stable.
        var ordered = CueColumns.OrderBy(x => x.FieldKey == "ActScene" ? int.MinValue : x.Order).ToArray();
        for (var i = 0; i < ordered.Length; i++) ordered[i].Order = i;
        CueColumnsChanged?.Invoke();
    }

    private void SaveColumnSettings(bool close = true)
    {
        // Columns are written in `Order` sequence. A blank display name is saved as the field key;
        // any other name is trimmed.
        _store?.Update(document => document.CueColumns = [.. CueColumns.OrderBy(x => x.Order).Select(x => new ScriptCueColumnRecord
        {
            FieldKey = x.FieldKey,
            DisplayName = string.IsNullOrWhiteSpace(x.DisplayName) ? x.FieldKey : x.DisplayName.Trim(),
            IsVisible = x.IsVisible,
            Order = x.Order
        })]);
        // Keep the independent header-field list's names in step with the new
        // headers (they are what the script viewer renders).
        SyncHeaderNames();
        if (close) IsColumnSettingsOpen = false;
        CueColumnsChanged?.Invoke();
        Status = "Cue 表列设置已保存。";
    }

    // The script viewer's display fields are configured independently of the
    // Cue table columns; their display names follow the table columns.
    private void LoadHeaderSettings(IEnumerable<ScriptCueColumnRecord>? stored)
    {
        // Saved visibility is matched by exact key. Without a saved entry, every field is visible
        // except Sync, Image and Notes. `Order` always comes from the defaults.
        var saved = stored?.ToArray() ?? [];
        CueHeaderFields.Clear();
        foreach (var field in DefaultCueColumns)
        {
            var s = saved.FirstOrDefault(x => x.FieldKey == field.FieldKey);
            CueHeaderFields.Add(new()
            {
                FieldKey = field.FieldKey,
                DisplayName = CueColumns.FirstOrDefault(x => x.FieldKey == field.FieldKey)?.DisplayName ?? field.DisplayName,
                IsVisible = s?.IsVisible ?? field.FieldKey is not ("Sync" or "Image" or "Notes"),
                Order = field.Order
            });
        }
        CueColumnsChanged?.Invoke();
    }

    private void SyncHeaderNames()
    {
        foreach (var field in CueHeaderFields)
            field.DisplayName = CueColumns.FirstOrDefault(x => x.FieldKey == field.FieldKey)?.DisplayName ?? field.DisplayName;
        // After the names change, the same items are re-added so that collection observers see a
        // rebuilt list.
        var rebuilt = CueHeaderFields.ToArray();
        CueHeaderFields.Clear();
        foreach (var item in rebuilt) CueHeaderFields.Add(item);
    }

    private void SaveHeaderSettings()
    {
        SyncHeaderNames();
        // Header records store no display name, because names are always taken from the table
        // columns.
        _store?.Update(document => document.CueHeaderFields = [.. CueHeaderFields.Select(x => new ScriptCueColumnRecord { FieldKey = x.FieldKey, IsVisible = x.IsVisible, Order = x.Order })]);
        IsHeaderSettingsOpen = false;
        CueColumnsChanged?.Invoke();
        Status = "剧本显示设置已保存；不影响 Cue 表显示。";
    }

    // Restores the built-in column defaults and saves them.
    private void ResetColumnSettings()
    {
        // Reloading from the defaults, then saving, also closes the column panel, since `close`
        // defaults to true.
        LoadColumnSettings(DefaultCueColumns);
        SaveColumnSettings();
    }
    private void MoveSection(int offset)
    {
        // The new index is clamped to the list bounds. For example, with 3 sections, moving +1
        // from index 2 stays at 2. A selection missing from `Sections` gives -1, so +1 lands on
        // index 0.
        if (SelectedSection is null || Sections.Count == 0) return;
        var i = Sections.IndexOf(SelectedSection);
        SelectedSection = Sections[Math.Clamp(i + offset, 0, Sections.Count - 1)];
    }

    private void RefreshCueImageStrip()
    {
        CueImageStrip.Clear();
        if (Cues.Count == 0) return;
        // Up to three cues are taken around the selection. With the first cue selected, only cues
        // 0 and 1 appear; with no selection, cue 0 is treated as current.
        var index = SelectedCue is null ? 0 : Cues.IndexOf(SelectedCue);
        if (index < 0) index = 0;
        // Left, current, right.
        for (var i = Math.Max(0, index - 1); i <= Math.Min(Cues.Count - 1, index + 1); i++) CueImageStrip.Add(Cues[i]);
    }

    private void RefreshCueImages(string? selectRef = null)
    {
        // The previously chosen image ref is kept so that it can be selected again after the
        // rebuild.
        var desired = selectRef ?? SelectedCueImage?.ImageRef;
        CueImages.Clear();
        if (SelectedCue is not null && !string.IsNullOrWhiteSpace(_projectRoot))
        {
            var store = new CueImageAssetStore(_projectRoot);
            foreach (var imageRef in SelectedCue.Record.PromptImageRefs)
            {
                try
                {
                    // Prompt images whose file is missing are skipped. An `IOException` while
                    // resolving a path skips only that image.
                    var path = store.FullPath(imageRef);
                    if (File.Exists(path)) CueImages.Add(new(imageRef, path, store.ThumbnailPath(imageRef)));
                }
                catch (IOException) { }
            }
        }
        if (SelectedCue is not null && !string.IsNullOrWhiteSpace(_projectRoot))
        {
            var previewStore = new CueBoardPreviewStore(_projectRoot);
            foreach (var board in SelectedCue.Record.CueBoards)
            {
                var path = previewStore.PathFor(board.Id);
                // Board previews get a "board:" ref prefix plus the board id. The preview file
                // serves as both the full image and the thumbnail.
                if (File.Exists(path)) CueImages.Add(new("board:" + board.Id, path, path, board.Id));
            }
        }
        RefreshVisibleCueImages(desired); OnPropertyChanged(nameof(CurrentImagePath)); OnPropertyChanged(nameof(CurrentImageSource));
    }

    private void RefreshVisibleCueImages(string? desired)
    {
        VisibleCueImages.Clear();
        // Mode 0 shows every image. Any other mode shows only board previews. If the desired ref
        // is gone, the first visible image is selected.
        foreach (var image in CueImages.Where(x => MediaModeIndex == 0 || x.IsBoard)) VisibleCueImages.Add(image);
        SelectedCueImage = VisibleCueImages.FirstOrDefault(x => x.ImageRef == desired) ?? VisibleCueImages.FirstOrDefault();
    }

    private void RefreshCueBoards(string? selectId = null)
    {
        var desired = selectId ?? SelectedCueBoard?.Id;
        CueBoards.Clear();
        if (SelectedCue is not null)
        {
            foreach (var board in SelectedCue.Record.CueBoards) CueBoards.Add(board);
        }
        // Falls back to the first board when the previous one no longer exists.
        SelectedCueBoard = CueBoards.FirstOrDefault(x => x.Id == desired) ?? CueBoards.FirstOrDefault();
    }

    public string? ResolveCueImage(string? imageRef)
    {
        // Returns null for blank inputs, a missing file, or an `IOException` while resolving the
        // path.
        if (string.IsNullOrWhiteSpace(_projectRoot) || string.IsNullOrWhiteSpace(imageRef))
            return null;
        try
        {
            var path = new CueImageAssetStore(_projectRoot).FullPath(imageRef);
            return File.Exists(path) ? path : null;
        }
        catch (IOException) { return null; }
    }

    public void CreateCueBoard(bool useCurrentImage)
    {
        if (SelectedCue is null || _cueMonitor.CueCore is null) { Status = "请先选择需要关联的Cue"; return; }
        // The name is numbered from the cue's current board count plus one. The background is the
        // selected image's ref only when requested and an image is selected; otherwise it is
        // empty.
        var board = new CueBoardRecord
        {
            Name = $"画板 {SelectedCue.Record.CueBoards.Count + 1}",
            BackgroundImageRef = useCurrentImage ? SelectedCueImage?.ImageRef ?? "" : ""
        };
        _cueMonitor.CueCore.SaveCueBoard(SelectedCue.Record.Wbid, board);
        RefreshSelectedMedia();
        // Selects the newly created board by its id.
        RefreshCueBoards(board.Id);
        Status = "已为当前 Cue 新建画板。";
    }

    public void SaveCueBoard(CueBoardRecord board)
    {
        if (SelectedCue is null) return;
        SaveCueBoardForCue(SelectedCue.Record.Wbid, board);
    }

    /// Saves a board against the specific cue that owns it, not against the
    /// current selection.
    public void SaveCueBoardForCue(string wbid, CueBoardRecord board)
    {
        var cue = _cueMonitor.CueCore?.Find(wbid);
        // Boards not already on the cue are ignored, so this path only updates existing boards and
        // never creates them.
        if (cue is null || !cue.CueBoards.Any(x => x.Id == board.Id)) return;
        _cueMonitor.CueCore!.SaveCueBoard(wbid, board);
        if (SelectedCue?.Record.Wbid == wbid)
            SelectedCue.UpdateRecord(_cueMonitor.CueCore.Find(wbid));
        Status = "当前 Cue 画板已保存。";
    }

    public void SaveCueBoardPreview(string wbid, string boardId, BitmapSource bitmap)
    {
        // Nothing is written unless a project root is set and the board belongs to that cue.
        if (string.IsNullOrWhiteSpace(_projectRoot) || _cueMonitor.CueCore?.Find(wbid)?.CueBoards.Any(x => x.Id == boardId) != true) return;
        new CueBoardPreviewStore(_projectRoot).Save(boardId, bitmap);
        if (SelectedCue?.Record.Wbid == wbid)
            RefreshSelectedMedia("board:" + boardId);
    }

    public void RecycleSelectedCueBoard()
    {
        if (SelectedCue is null || SelectedCueBoard is null || _cueMonitor.CueCore is null) return;
        RecycleCueBoard(SelectedCue.Record.Wbid, SelectedCueBoard.Id);
    }

    /// Deletion targets a specific cue's board, not the selection.
    public void RecycleCueBoard(string wbid, string boardId)
    {
        // The board is recycled on the given cue. Media and board lists are rebuilt only when that
        // cue is the selected one.
        if (_cueMonitor.CueCore is null) return;
        _cueMonitor.CueCore.RecycleCueBoard(wbid, boardId);
        if (SelectedCue?.Record.Wbid == wbid)
        {
            RefreshSelectedMedia();
            RefreshCueBoards();
        }
        Status = "画板已移入当前 Cue 的回收区。";
    }
}
