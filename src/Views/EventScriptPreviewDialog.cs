/*
 * Builds, entirely in code, a modal preview of an event script before its cues are imported. From
 * top to bottom it shows a summary, a read-only grid of cues, the source text of the selected cue,
 * and a row of actions. The caller reads DialogResult: the confirm button sets it to true, and the
 * cancel button closes the window without confirming. The duplicate flag changes both the summary
 * wording and the confirm button's label. It does not change what the caller receives.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using MA2Workbench.Services;

namespace MA2Workbench.Views;

/// <summary>事件剧本导入前的明确预览与确认。</summary>
public sealed class EventScriptPreviewDialog : Window
{
    public EventScriptPreviewDialog(EventScriptPayload payload, bool duplicate)
    {
        Title = "导入剧本 Cue · 预览";
        Width = 900;
        Height = 650;
        MinWidth = 650;
        MinHeight = 450;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Background = ThemePalette.Brush("WindowBrush");
        Foreground = ThemePalette.Brush("TextBrush");

        var root = new Grid { Margin = new Thickness(16) };
        // The rows are: summary at auto height, then grid and source text sharing the remaining
        // height 2:1, then actions at auto height. For example, 600 px left over gives the grid
        // 400 and the text 200.
        foreach (var height in new[] { GridLength.Auto, new GridLength(2, GridUnitType.Star), new GridLength(1, GridUnitType.Star), GridLength.Auto })
            root.RowDefinitions.Add(new RowDefinition { Height = height });

        // The line about kept front matter appears only when ScriptContextService.FrontMatter
        // returns non-empty text for the payload metadata.
        var summary = new TextBlock
        {
            Text = $"《{payload.Title}》 · {payload.Cues.Length} 个 Cue\n" +
                   (ScriptContextService.FrontMatter(payload.Metadata).Length > 0 ? "已保留剧本前置信息与完整人物表。\n" : "") +
                   (duplicate ? "检测到相同文件或同名剧本。继续将创建独立副本，不会覆盖已有 Cue。" :
                    "按文件顺序导入，每个条目建立一个 Cue；选中条目可预览对应原文。"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12)
        };
        root.Children.Add(summary);

        // The grid binds straight to the payload.Cues array, with a single selection, so exactly
        // one cue's text is shown at a time.
        var grid = new DataGrid
        {
            IsReadOnly = true,
            AutoGenerateColumns = false,
            CanUserAddRows = false,
            Background = ThemePalette.Brush("PanelBrush"),
            Foreground = ThemePalette.Brush("TextBrush"),
            RowBackground = ThemePalette.Brush("PanelRaisedBrush"),
            ItemsSource = payload.Cues,
            SelectionMode = DataGridSelectionMode.Single
        };
        // Each tuple holds a header, a property path on EventScriptCue, and a width in pixels.
        // Sorting is switched off, so rows stay in payload order.
        foreach (var column in new[] { ("Cue 名称", nameof(EventScriptCue.Name), 180d), ("幕／场", nameof(EventScriptCue.ActScene), 130d),
                                      ("时间", nameof(EventScriptCue.Time), 150d), ("事件摘要", nameof(EventScriptCue.Event), 320d) })
        {
            grid.Columns.Add(new DataGridTextColumn { Header = column.Item1, Binding = new System.Windows.Data.Binding(column.Item2), Width = column.Item3, CanUserSort = false });
        }
        Grid.SetRow(grid, 1); root.Children.Add(grid);

        var content = new TextBox
        {
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Background = ThemePalette.Brush("PanelBrush"),
            Foreground = ThemePalette.Brush("TextBrush"),
            Margin = new Thickness(0, 10, 0, 0),
            Padding = new Thickness(8)
        };
        // When nothing is selected, or the item is not an EventScriptCue, the text box is empty.
        grid.SelectionChanged += (_, _) => content.Text = (grid.SelectedItem as EventScriptCue)?.Text ?? "";
        // The selection handler is attached before this line. Setting the index therefore fills
        // the text box with the first cue's text as soon as the dialog opens.
        grid.SelectedIndex = 0;
        Grid.SetRow(content, 2); root.Children.Add(content);

        var guide = new Button { Content = "下载 AI 分析规范", Padding = new Thickness(8, 5, 8, 5), Margin = new Thickness(0, 0, 8, 0), ToolTip = "把规范文件和原始材料一起发给 AI；有 Cue 划分要求时一起说明。完成后导入 AI 生成的 .snscript 或 .json 文件。" };
        // Passes this window to the download service.
        guide.Click += (_, _) => ScriptSpecificationService.Download(this);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
        actions.Children.Add(guide);
        // As the IsCancel button, it closes the dialog without a true result when clicked or when
        // Escape is pressed.
        actions.Children.Add(new Button { Content = "取消", IsCancel = true, Width = 80, Margin = new Thickness(0, 0, 8, 0) });
        var import = new Button { Content = duplicate ? "仍然导入独立副本" : "确认导入", Padding = new Thickness(14, 5, 14, 5), Style = ThemePalette.Style("PrimaryButton") };
        import.Click += (_, _) => { DialogResult = true; };
        actions.Children.Add(import);
        Grid.SetRow(actions, 3); root.Children.Add(actions);

        Content = root;
    }
}
