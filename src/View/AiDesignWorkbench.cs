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
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) =>
            value is not AiSetPlan plan ? "" : owner.GenerationIssue(plan) is { Length: > 0 } issue ? $"待补齐：{issue}" : "已就绪";

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) =>
            System.Windows.Data.Binding.DoNothing;
    }

    /// <summary>Builds editable actor rows and three-view previews.</summary>
    private void BuildActorTab()
    {
        System.Windows.Controls.TabItem tab = new() { Header = "角色与演员" };
        _tabs.Items.Add(tab);
        DockPanel dock = new() { Margin = new System.Windows.Thickness(12) };
        tab.Content = dock;

        WrapPanel controls = new() { Margin = new System.Windows.Thickness(0, 0, 0, 8) };
        DockPanel.SetDock(controls, System.Windows.Controls.Dock.Top);
        ComboBox parallel = new() { Width = 82, VerticalContentAlignment = System.Windows.VerticalAlignment.Center };
        parallel.Items.Add("单张1张"); parallel.Items.Add("并行2张"); parallel.Items.Add("并行3张"); parallel.Items.Add("并行4张");
        parallel.SelectedIndex = Math.Clamp(_portraitConcurrency, 1, 4) - 1;
        parallel.SelectionChanged += (_, _) => _portraitConcurrency = parallel.SelectedIndex + 1;
        DataGrid? table = null;
        Button batchGenerateButton = AiDialogUi.PrimaryButton("批量生成三视图", async (_, _) => await GenerateMissing(true));
        batchGenerateButton.IsEnabled = _request == null;
        System.Windows.Controls.TextBlock parallelLabel = AiDialogUi.Label("并行生成数量");
        parallelLabel.VerticalAlignment = System.Windows.VerticalAlignment.Center; parallelLabel.Margin = new System.Windows.Thickness(0, 0, 6, 0);
        Button pauseBatchButton = AiDialogUi.Button("暂停批量生成", (_, _) => PauseBatch(), "SecondaryButton");
        pauseBatchButton.Visibility = _batchActive ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        Button importButton = AiDialogUi.Button("从服化Cue添加", (_, _) => Guard(() => AddActor()));
        controls.Children.Add(importButton);
        controls.Children.Add(batchGenerateButton);
        controls.Children.Add(parallelLabel);
        controls.Children.Add(parallel);
        controls.Children.Add(pauseBatchButton);
        dock.Children.Add(controls);

        Grid editor = new();
        editor.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(520) });
        editor.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(10) });
        editor.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
        dock.Children.Add(editor);

        table = DataGridUi.Create<AiDesignPortrait>(_actorRows, item => item.Name, new[]
        {
            DataGridUi.Text("角色（名字）", value => value.Name, (value, text) => value.Name = text, width: 92),
            DataGridUi.Text("角色属性", value => value.Role, (value, text) => value.Role = text, width: 72),
            DataGridUi.Text("文字描述", value => value.FixedTraits, (value, text) => value.FixedTraits = text, width: 160)
        }, selection: System.Windows.Controls.DataGridSelectionMode.Single);
        table.BeginningEdit += (_, _) => Dispatcher.BeginInvoke(PreserveSelectedActor);
        table.CellEditEnding += (_, _) => Dispatcher.BeginInvoke(() =>
        {
            if (!_closed) { CommitLookEdits(); Save(); }
        });
        System.Windows.Controls.Grid detail = new();
        void CommitLookEdits()
        {
            table.CommitEdit(DataGridEditingUnit.Cell, true);
            table.CommitEdit(DataGridEditingUnit.Row, true);
        }

        void ShowSelectedActor()
        {
            detail.Children.Clear();
            if (table.SelectedItem is not AiDesignPortrait person) return;
            _selectedActorRole = person.Name;
            DockPanel panel = new(); detail.Children.Add(panel);
            TextBlock title = AiDialogUi.Label($"{person.Name} · 正面／侧面／背面多视图");
            DockPanel.SetDock(title, System.Windows.Controls.Dock.Top);
            title.FontSize = 15; title.FontWeight = System.Windows.FontWeights.SemiBold;
            panel.Children.Add(title);
            WrapPanel topActions = new() { IsEnabled = _request == null };
            DockPanel.SetDock(topActions, System.Windows.Controls.Dock.Bottom);
            panel.Children.Add(topActions);
            topActions.Children.Add(AiDialogUi.Button("编辑／AI生成多视图", (_, _) => Guard(() => { CommitLookEdits(); Save(); EditPortrait(person); }), "SecondaryButton"));
            topActions.Children.Add(AiDialogUi.Button("选择多视图文件", (_, _) => Guard(() => { CommitLookEdits(); Pick(value => person.ImageRef = value); Refresh(); }), "SecondaryButton"));
            topActions.Children.Add(AiDialogUi.Button("粘贴多视图", (_, _) => Guard(() =>
            {
                CommitLookEdits();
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
        table.SelectionChanged += (_, _) => ShowSelectedActor();
        table.LoadingRow += (_, e) =>
        {
            ContextMenu menu = new();
            MenuItem delete = new()
            {
                Header = "删除角色与演员", IsEnabled = _request == null,
                ToolTip = "删除此人物记录；剧本原文、服化Cue与已有图片文件保留。"
            };
            delete.Click += (_, _) => Guard(() => { CommitLookEdits(); if (e.Row.Item is AiDesignPortrait actor) DeleteActor(actor); });
            menu.Items.Add(delete);
            e.Row.ContextMenu = menu;
        };
        table.AddHandler(System.Windows.Controls.Control.PreviewMouseRightButtonDownEvent,
            new System.Windows.Input.MouseButtonEventHandler((_, e) =>
            {
                if (e.OriginalSource is System.Windows.DependencyObject source &&
                    ItemsControl.ContainerFromElement(table, source) is DataGridRow row)
                    table.SelectedItem = row.Item;
            }), true);
        editor.Children.Add(table);
        System.Windows.Controls.GridSplitter splitter = new() { Width = 8, ResizeBehavior = System.Windows.Controls.GridResizeBehavior.PreviousAndNext };
        Grid.SetColumn(splitter, 1); editor.Children.Add(splitter);
        Grid.SetColumn(detail, 2); editor.Children.Add(detail);
        table.SelectedItem = _actorRows.FirstOrDefault(x => x.Name == _selectedActorRole);
    }

    /// <summary>Starts idempotent generation for only missing rows.</summary>
    private async System.Threading.Tasks.Task GenerateMissing(bool actorsOnly, CancellationToken ct)
    {
        foreach (Action edit in _tableEdits) edit();
        _store.Save();
        actorsOnly = actorsOnly || _tabs.SelectedIndex == 2;
        (AiDesignPortrait[] needPortraits, AiSetPlan[] needImages, string[] skipped) = MissingImageBatch(actorsOnly);
        int total = needPortraits.Length + needImages.Length;
        string skippedNote = skipped.Length == 0 ? "" : $"\n已跳过 {skipped.Length} 项待补齐资料：\n{string.Join("\n", skipped)}";
        if (total == 0 && skipped.Length > 0) { _status.Text = $"本次没有可生成的条目。{skippedNote}"; return; }
        if (total == 0) { _status.Text = actorsOnly ? "所有人物已有三视图；可选择单个人物重新生成。" : "设计图已齐全；可选择单行重新生成。"; return; }
        string scope = actorsOnly
            ? $"将为 {needPortraits.Length} 个人物生成正面、侧面、背面并列的三视图（每人一张）。已有图片保留，只补齐缺少图片的人物。同时生成最多 {_portraitConcurrency} 张。每张完成后立即显示并保存，可中途暂停；已经提交的请求会完成并保存，不再提交后续人物。请求发送至所选图片服务并按服务规则计费。"
            : $"将依次生成 {needPortraits.Length} 张人物多视图、{needImages.Count(x => x is not AiCostumePlan)} 张舞美图、{needImages.Count(x => x is AiCostumePlan)} 张服化图，共 {total} 张，发送设计说明及相关参考图至所选服务并按服务规则计费。每张完成后保存到设计表，已有图不重复生成。";
        if (ThemedMessageBox.Show(this, scope + skippedNote, actorsOnly ? "批量生成三视图" : "生成缺少的设计图", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
        int done = 0; CueImageAssetStore assets = new(_store.Root);
        if (actorsOnly) { _batchActive = true; _pauseBatch = false; _cancelButton.Content = "暂停批量生成"; _tabs.IsEnabled = true; Refresh(); }
        await AiImageBatch.Run(needPortraits, actorsOnly ? _portraitConcurrency : 1, async (person, token) =>
        {
            if (_closed) { return; }
            if (TargetStillExists?.Invoke() == false) { throw new IOException("原剧本已删除，停止保存新的结果。"); }
            BitmapSource image = await Generate(AiDesignService.PortraitPrompt(person), AiDesignService.PortraitReferences(person, _env), token);
            person.ImageRef = assets.AddBitmap(image);
            _store.Save();
            done++;
        }, () => _pauseBatch, ct);
        if (actorsOnly && _pauseBatch) { _status.Text = $"已暂停 · 已完成并保存 {done}/{total} 张。再次点击批量生成三视图继续补齐。"; return; }
        foreach (AiSetPlan row in needImages) { ct.ThrowIfCancellationRequested(); _status.Text = $"{done}/{total} 正在生成 {row.Name}"; BitmapSource image = await Generate(RowPrompt(row), RowRefs(row), ct); if (_closed) return; if (TargetStillExists?.Invoke() == false) { throw new IOException("原剧本已删除，停止保存新的结果。"); } AiDesignService.ReplaceImage(row, assets.AddBitmap(image)); _store.Save(); done++; }
        _status.Text = (actorsOnly ? $"已生成并保存 {done} 个人物的三视图，可逐人编辑、重生成或上传替换。" : $"已生成并保存 {done} 张设计初稿图，可逐行编辑、重生成或上传替换。") + skippedNote;
    }
}
