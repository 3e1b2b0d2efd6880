/*
 * Manages the prompt images attached to the selected cue. Picked files or a pasted bitmap are
 * stored through CueImageAssetStore under the project root, and their references are written to
 * the cue core by the cue's Wbid. Removal, restore and reordering also go through the core. After
 * every change RefreshSelectedMedia reloads the record from the core into SelectedCue and rebuilds
 * the image list and commands. Entries flagged as boards are handed to the board methods instead.
 */
using MA2Workbench.Models;
using MA2Workbench.Services;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;

namespace MA2Workbench.ViewModels;

public sealed partial class ScriptAnalysisViewModel
{
    // Cue 媒体 / 图片提示规划
    private void AddCueImage()
    {
        // Checked before the dialog opens so the title can show the cue number.
        if (SelectedCue is null) { Status = "请先选择需要关联的Cue"; return; }
        var dialog = new OpenFileDialog
        {
            Title = $"为 Cue {SelectedCue.CueNumber} 添加图片提示", Filter = "图片文件 (*.png;*.jpg;*.jpeg;*.bmp;*.webp)|*.png;*.jpg;*.jpeg;*.bmp;*.webp", Multiselect = true
        };
        // A cancelled dialog changes nothing; otherwise all chosen files are added in one call.
        if (dialog.ShowDialog() != true) return;
        AddCueImageFiles(dialog.FileNames);
    }

    public void AddCueImageFiles(IEnumerable<string> files)
    {
        if (SelectedCue is null || _cueMonitor.CueCore is null || string.IsNullOrWhiteSpace(_projectRoot))
        { Status = "请先选择需要关联的Cue"; return; }
        try
        {
            var store = new CueImageAssetStore(_projectRoot);
            // Starts from a copy of the current references so the old and new references are
            // written to the core in one update.
            var images = SelectedCue.Record.PromptImageRefs.ToList();
            string? last = null;
            foreach (var file in files)
            {
                // AddFile returns the stored reference. last keeps the final one so it is selected
                // after the refresh. With no files, last stays null and the core receives the
                // unchanged list.
                last = store.AddFile(file);
                // The duplicate check ignores case, so a reference already present is not added a
                // second time.
                if (!images.Contains(last, System.StringComparer.OrdinalIgnoreCase)) images.Add(last);
            }
            _cueMonitor.CueCore.UpdatePromptImages(SelectedCue.Record.Wbid, images);
            RefreshSelectedMedia(last);
            Status = $"Cue {SelectedCue.CueNumber} 已关联 {images.Count} 张图片。";
        }
        catch (System.Exception ex) { Status = "添加图片失败：" + ex.Message; }
    }

    public void AddCueImageBitmap(BitmapSource bitmap)
    {
        if (SelectedCue is null || _cueMonitor.CueCore is null || string.IsNullOrWhiteSpace(_projectRoot))
        { Status = "请先选择需要关联的Cue"; return; }
        try
        {
            var reference = new CueImageAssetStore(_projectRoot).AddBitmap(bitmap);
            var images = SelectedCue.Record.PromptImageRefs.ToList();
            if (!images.Contains(reference, System.StringComparer.OrdinalIgnoreCase)) images.Add(reference);
            _cueMonitor.CueCore.UpdatePromptImages(SelectedCue.Record.Wbid, images);
            RefreshSelectedMedia(reference);
            Status = $"Cue {SelectedCue.CueNumber} 的剪贴板图片已保存。";
        }
        catch (System.Exception ex) { Status = "粘贴图片失败：" + ex.Message; }
    }


    private void RemoveCueImage()
    {
        if (SelectedCue is null || _cueMonitor.CueCore is null || SelectedCueImage is null) return;
        if (SelectedCueImage.IsBoard)
        {
            // Selects the board with the same id so RecycleSelectedCueBoard acts on it; if none
            // matches, SelectedCueBoard becomes null.
            SelectedCueBoard = CueBoards.FirstOrDefault(x => x.Id == SelectedCueImage.BoardId);
            RecycleSelectedCueBoard();
            return;
        }
        // Moves the reference into the cue's recycle area rather than deleting it, so
        // RestoreLastCueImage can bring it back.
        _cueMonitor.CueCore.RecyclePromptImage(SelectedCue.Record.Wbid, SelectedCueImage.ImageRef);
        RefreshSelectedMedia();
        Status = "图片已移入当前 Cue 的项目回收区，可点击“恢复图片”取回。";
    }

    public void RestoreLastCueImage()
    {
        if (SelectedCue is null || _cueMonitor.CueCore is null) return;
        // Takes the last recycled reference, so repeated restores bring images back newest first,
        // one per call.
        var reference = SelectedCue.Record.RecycledImageRefs.LastOrDefault();
        if (reference is null) { Status = "当前 Cue 的图片回收区为空。"; return; }
        _cueMonitor.CueCore.RestorePromptImage(SelectedCue.Record.Wbid, reference);
        RefreshSelectedMedia(reference);
        Status = "图片已从项目回收区恢复。";
    }

    public void MoveCueImage(int direction)
    {
        if (SelectedCue is null || SelectedCueImage is null || _cueMonitor.CueCore is null) return;
        if (SelectedCueImage.IsBoard)
        {
            SelectedCueBoard = CueBoards.FirstOrDefault(x => x.Id == SelectedCueImage.BoardId);
            MoveSelectedCueBoard(direction);
            return;
        }
        // direction is an offset added to the current position. With three images, the one at
        // index 2 and direction +1 gives target 3, which is out of range, so nothing moves.
        var index = SelectedCue.Record.PromptImageRefs.IndexOf(SelectedCueImage.ImageRef);
        var target = index + direction;
        if (target < 0 || target >= SelectedCue.Record.PromptImageRefs.Count) return;
        // Captured before the move so the same image stays selected after the refresh.
        var selected = SelectedCueImage.ImageRef;
        _cueMonitor.CueCore.MovePromptImage(SelectedCue.Record.Wbid, index, target);
        RefreshSelectedMedia(selected);
    }

    private void RefreshSelectedMedia(string? selectRef = null)
    {
        if (SelectedCue is null) return;
        // The record is re-read from the core so the view shows the core's state. If the core or
        // the record is absent, nothing is refreshed.
        var record = _cueMonitor.CueCore?.Find(SelectedCue.Record.Wbid);
        if (record is null) return;
        SelectedCue.UpdateRecord(record);
        RefreshCueImages(selectRef);
        RaiseCommands();
    }


}
