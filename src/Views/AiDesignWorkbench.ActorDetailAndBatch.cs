using System.IO;
using System.Net.Http;
using System.Threading;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MA2Workbench.Models;
using MA2Workbench.Services;

namespace MA2Workbench.Views;

public sealed partial class AiDesignWorkbench : Window
{
    /// <summary>Converts readiness to an explicit table status.</summary>
    private sealed class GenerationIssueConverter(AiDesignWorkbench owner) : System.Windows.Data.IValueConverter
    {
        /// <summary>
        /// Anything that is not an AiSetPlan shows blank; an empty or null issue counts as ready,
        /// and any non-empty text is shown after the "待补齐：" prefix.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) =>
            value is not AiSetPlan plan ? "" : owner.GenerationIssue(plan) is { Length: > 0 } issue ? $"待补齐：{issue}" : "已就绪";

        /// <summary>
        /// The column is display-only, so edits never write back.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) =>
            System.Windows.Data.Binding.DoNothing;
    }

    private Grid _actorDetail = new();

    /// <summary>Shows one actor's three-view preview and its actions (the detail pane of ActorPage).</summary>
    private void ShowActorDetail(AiDesignPortrait person)
    {
        Grid detail = _actorDetail;
        // Flushes pending DataGrid edits into the model first, so Save, Pick or a regenerate never
        // works from stale text typed in a cell.
        void CommitLookEdits() { foreach (Action edit in _tableEdits) edit(); }
        detail.Children.Clear();
        _selectedActorRole = person.Name;
        DockPanel panel = new(); detail.Children.Add(panel);
        TextBlock title = AiDialogUi.Label($"{person.Name} · 正面／侧面／背面多视图");
        DockPanel.SetDock(title, System.Windows.Controls.Dock.Top);
        title.FontSize = 15; title.FontWeight = System.Windows.FontWeights.SemiBold;
        panel.Children.Add(title);
        // Actions stay disabled while a request is in flight (_request is non-null).
        WrapPanel topActions = new() { IsEnabled = _request == null };
        DockPanel.SetDock(topActions, System.Windows.Controls.Dock.Bottom);
        panel.Children.Add(topActions);
        topActions.Children.Add(AiDialogUi.Button("编辑／AI生成多视图", (_, _) => Guard(() => { CommitLookEdits(); Save(); EditPortrait(person); }), "SecondaryButton"));
        topActions.Children.Add(AiDialogUi.Button("选择多视图文件", (_, _) => Guard(() => { CommitLookEdits(); Pick(value => person.ImageRef = value); Refresh(); }), "SecondaryButton"));
        topActions.Children.Add(AiDialogUi.Button("粘贴多视图", (_, _) => Guard(() =>
        {
            CommitLookEdits();
            // An empty clipboard throws here, before ImageRef is touched, so the current image is
            // kept.
            BitmapSource image = Clipboard.GetImage() ?? throw new IOException("剪贴板没有图片。");
            person.ImageRef = new CueImageAssetStore(_store.Root).AddBitmap(image);
            Save(); Refresh();
        }), "SecondaryButton"));
        topActions.Children.Add(AiDialogUi.Button("保存演员资料", (_, _) => Guard(() => { CommitLookEdits(); Save(); }), "SecondaryButton"));
        BitmapSource? image = Image(person.ImageRef);
        panel.Children.Add(new Border
        {
            Background = ThemePalette.Brush("PreviewBrush"), CornerRadius = new System.Windows.CornerRadius(4),
            Margin = new System.Windows.Thickness(0, 8, 8, 8),
            Child = image is null ? AiDialogUi.EmptyState("尚未设置人物三视图", "上传演员的正面、侧面、背面参考，或填写固定外貌后生成三视图。后续效果图会沿用这份人物参考。") :
                new Image { Source = image, Stretch = System.Windows.Media.Stretch.Uniform, Margin = new System.Windows.Thickness(12) }
        });
    }

    /// <summary>Starts idempotent generation for only missing rows.</summary>
    private async System.Threading.Tasks.Task GenerateMissing(bool actorsOnly, CancellationToken ct)
    {
        // Typed edits are committed and saved before choosing rows, so the missing set reflects
        // what is on screen.
        foreach (Action edit in _tableEdits) edit();
        _store.Save();
        // Tab index 2 is treated as actors-only, even when called from the general button.
        actorsOnly = actorsOnly || _tabs.SelectedIndex == 2;
        (AiDesignPortrait[] needPortraits, AiSetPlan[] needImages, string[] skipped) = MissingImageBatch(actorsOnly);
        int total = needPortraits.Length + needImages.Length;
        string skippedNote = skipped.Length == 0 ? "" : $"\n已跳过 {skipped.Length} 项待补齐资料：\n{string.Join("\n", skipped)}";
        // When every candidate was skipped, the user gets the skipped list and no billing prompt.
        if (total == 0 && skipped.Length > 0) { _status.Text = $"本次没有可生成的条目。{skippedNote}"; return; }
        if (total == 0) { _status.Text = actorsOnly ? "所有人物已有三视图；可选择单个人物重新生成。" : "设计图已齐全；可选择单行重新生成。"; return; }
        string scope = actorsOnly
            ? $"将为 {needPortraits.Length} 个人物生成正面、侧面、背面并列的三视图（每人一张）。已有图片保留，只补齐缺少图片的人物。同时生成最多 {_portraitConcurrency} 张。每张完成后立即显示并保存，可中途暂停；已经提交的请求会完成并保存，不再提交后续人物。请求发送至所选图片服务并按服务规则计费。"
            : $"将依次生成 {needPortraits.Length} 张人物多视图、{needImages.Count(x => x is not AiCostumePlan)} 张舞美图、{needImages.Count(x => x is AiCostumePlan)} 张服化图，共 {total} 张，发送设计说明及相关参考图至所选服务并按服务规则计费。每张完成后保存到设计表，已有图不重复生成。";
        if (ThemedMessageBox.Show(this, scope + skippedNote, actorsOnly ? "批量生成三视图" : "生成缺少的设计图", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
        int done = 0; CueImageAssetStore assets = new(_store.Root);
        // Only the actor batch can pause. Tabs stay enabled so other pages can be browsed while it
        // runs.
        if (actorsOnly) { _batchActive = true; _pauseBatch = false; _cancelButton.Content = "暂停批量生成"; _tabs.IsEnabled = true; Refresh(); }
        // Portraits use the chosen concurrency only in actor mode; the mixed batch sends one at a
        // time.
        await AiImageBatch.Run(needPortraits, actorsOnly ? _portraitConcurrency : 1, async (person, token) =>
        {
            // After the window closes, remaining portraits are dropped without saving.
            if (_closed) { return; }
            // Throwing stops the batch, so no result is written into a deleted script.
            if (TargetStillExists?.Invoke() == false) { throw new IOException("原剧本已删除，停止保存新的结果。"); }
            BitmapSource image = await Generate(AiDesignService.MultiViewPrompt(person), [], token);
            person.ImageRef = assets.AddBitmap(image);
            // Saving after each image means a pause or a later failure keeps every finished
            // portrait.
            _store.Save();
            done++;
        }, () => _pauseBatch, ct);
        // A pause also returns before the set and costume rows.
        if (actorsOnly && _pauseBatch) { _status.Text = $"已暂停 · 已完成并保存 {done}/{total} 张。再次点击批量生成三视图继续补齐。"; return; }
        // Rows run strictly in order, with cancellation checked before each. A result that arrives
        // after close is discarded, and each row is saved as soon as it is replaced.
        foreach (AiSetPlan row in needImages) { ct.ThrowIfCancellationRequested(); _status.Text = $"{done}/{total} 正在生成 {row.Name}"; BitmapSource image = await Generate(RowPrompt(row), RowRefs(row), ct); if (_closed) return; if (TargetStillExists?.Invoke() == false) { throw new IOException("原剧本已删除，停止保存新的结果。"); } AiDesignService.ReplaceImage(row, assets.AddBitmap(image)); _store.Save(); done++; }
        _status.Text = (actorsOnly ? $"已生成并保存 {done} 个人物的三视图，可逐人编辑、重生成或上传替换。" : $"已生成并保存 {done} 张设计初稿图，可逐行编辑、重生成或上传替换。") + skippedNote;
    }
}
