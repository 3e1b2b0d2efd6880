/*
 * Builds the whole script page in code and keeps it in step with the ScriptAnalysisViewModel found
 * in DataContext. The constructor lays out a command bar, a left pane of script lines and a right
 * pane with the cue grid and the editor and media tabs. Most controls bind by property name, so
 * they only come alive once a matching view model is attached. Attach moves the event
 * subscriptions whenever DataContext changes. Script, layout, column and line-collection events
 * all lead to QueueLines, which merges the rebuilds of the line list into one background
 * dispatcher pass. Paragraph edits mark the script dirty for FlushPendingEdits, cue-from-paragraph
 * actions leave a one-shot undo in _undo, and board editing opens a modal ink window that saves
 * back through the view model.
 */
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MA2Workbench.Models;
using MA2Workbench.Services;
using MA2Workbench.ViewModels;

namespace MA2Workbench.Views;

/// <summary>The script page: scripts and sections, the script text with its cues, the cue table, the cue editor and the
/// cue's pictures and boards. Built in code on ScriptAnalysisViewModel (its DataContext).</summary>
public sealed class ScriptAnalysisView : UserControl
{
    /// <summary>
    /// Holds one element per script line. BuildLines clears it and fills it again from the view
    /// model's Lines on every rebuild.
    /// </summary>
    private readonly StackPanel _lines = new();
    /// <summary>
    /// Assigned in the constructor. It scrolls _lines and is the area that BringIntoView moves
    /// within.
    /// </summary>
    private readonly ScrollViewer _linesScroll;
    private readonly DataGrid _cues = new()
    {
        AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false, CanUserReorderColumns = true,
        SelectionMode = DataGridSelectionMode.Single, HeadersVisibility = DataGridHeadersVisibility.Column, MinRowHeight = 28,
    };
    /// <summary>
    /// BuildSettings refills both panels: _columnSettings lists every cue column, and
    /// _headerSettings lists the fields shown in the script's cue boxes.
    /// </summary>
    private readonly StackPanel _columnSettings = new(), _headerSettings = new();
    /// <summary>
    /// Maps line keys to their elements so FocusLine and Search can scroll to a line. Keys are
    /// case-insensitive, so keys that differ only in case share one entry and the last line built
    /// wins.
    /// </summary>
    private readonly Dictionary<string, FrameworkElement> _lineElements = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps each generated grid column back to its field key, so a drag reorder can be reported as
    /// an ordered list of field keys.
    /// </summary>
    private readonly Dictionary<DataGridColumn, string> _columnKeys = new();
    private ScriptAnalysisViewModel? _vm;
    /// <summary>
    /// The paragraph box that last got keyboard focus; its selected text feeds
    /// DesignSelectionTextProvider. It is reset on every rebuild because the old boxes are thrown
    /// away.
    /// </summary>
    private TextBox? _lastEditor;
    /// <summary>
    /// Id of the script whose paragraph text changed here since the last flush. It is null when
    /// nothing is pending.
    /// </summary>
    private string? _dirtyScriptId;
    /// <summary>
    /// _rebuildQueued stops more than one BuildLines from being posted at a time. _columnsLoading
    /// mutes the ColumnReordered handler while BuildColumns clears and refills the grid.
    /// </summary>
    private bool _rebuildQueued, _columnsLoading;
    private readonly Button _undoCue;
    /// <summary>
    /// Single-slot undo for the last split or link of a paragraph into a cue. _undoCue is enabled
    /// only while this is set.
    /// </summary>
    private Action? _undo;

    public ScriptAnalysisView()
    {
        var root = new DockPanel { Margin = new Thickness(4) };
        var bar = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
        DockPanel.SetDock(bar, Dock.Top); root.Children.Add(bar);
        // These buttons bind Command by name against the inherited DataContext, so they stay inert
        // until a view model is attached.
        foreach (var (text, command) in new[]
        {
            ("导入剧本", nameof(ScriptAnalysisViewModel.ImportScriptCommand)), ("新建剧本", nameof(ScriptAnalysisViewModel.NewScriptCommand)),
            ("删除剧本", nameof(ScriptAnalysisViewModel.DeleteScriptCommand)), ("撤销删除", nameof(ScriptAnalysisViewModel.UndoDeleteScriptCommand)),
            ("打开原文件", nameof(ScriptAnalysisViewModel.OpenSourceCommand)), ("刷新", nameof(ScriptAnalysisViewModel.RefreshCommand)),
            ("Sequence", nameof(ScriptAnalysisViewModel.BindSequenceCommand)), ("校验控台 Cue 表", nameof(ScriptAnalysisViewModel.ValidatePerformanceSequenceCommand)),
            ("AI 分析剧本", nameof(ScriptAnalysisViewModel.AnalyzeScriptCommand)), ("下载 AI 分析规范", nameof(ScriptAnalysisViewModel.DownloadAiGuideCommand)),
            ("设计工作台", nameof(ScriptAnalysisViewModel.OpenDesignWorkbenchCommand)), ("AI 效果图", nameof(ScriptAnalysisViewModel.GenerateCueImageCommand)),
            ("开始监控", nameof(ScriptAnalysisViewModel.StartMa2MonitorCommand)), ("停止监控", nameof(ScriptAnalysisViewModel.StopMa2MonitorCommand)),
            ("GO+", nameof(ScriptAnalysisViewModel.GoPlusCommand)), ("GO−", nameof(ScriptAnalysisViewModel.GoMinusCommand)),
            ("Cue 表列设置", nameof(ScriptAnalysisViewModel.ToggleColumnSettingsCommand)), ("剧本显示设置", nameof(ScriptAnalysisViewModel.ToggleHeaderSettingsCommand)),
        }) bar.Children.Add(CommandButton(text, command));
        var publish = CommandButton("", nameof(ScriptAnalysisViewModel.PublishScriptCommand));
        // The publish button's text and tooltip come from the view model, so the same button can
        // show different modes.
        publish.SetBinding(ContentProperty, new Binding(nameof(ScriptAnalysisViewModel.PublishModeButtonText)));
        publish.SetBinding(ToolTipProperty, new Binding(nameof(ScriptAnalysisViewModel.PublishModeToolTip)));
        // Index 7 places it after the first seven buttons of the array above, right behind the
        // Sequence button.
        bar.Children.Insert(7, publish);
        var follow = CommandButton("", nameof(ScriptAnalysisViewModel.ToggleFollowCurrentCueCommand));
        follow.SetBinding(ContentProperty, new Binding(nameof(ScriptAnalysisViewModel.FollowCurrentCueButtonText)));
        bar.Children.Add(follow);
        bar.Children.Add(Check("跟随图片", nameof(ScriptAnalysisViewModel.FollowCueImage)));
        bar.Children.Add(Check("总时间线", nameof(ScriptAnalysisViewModel.UseProjectTimeline)));
        // The slot is cleared before the action runs. A second click therefore cannot replay it,
        // and an undo that records a new undo is not wiped afterwards.
        _undoCue = AiDialogUi.Button("撤销划分 / 关联", (_, _) => { var undo = _undo; SetUndo(null); undo?.Invoke(); });
        // The undo button starts disabled.
        bar.Children.Add(_undoCue); SetUndo(null);

        var status = BoundText(nameof(ScriptAnalysisViewModel.Status));
        // Docked to the bottom before the split is added; the DockPanel's last child takes
        // whatever space is left.
        DockPanel.SetDock(status, Dock.Bottom); root.Children.Add(status);

        var split = new Grid();
        // There are three columns: the left is 1 star with a 280 px minimum, then a 6 px splitter,
        // then the right at 1.4 stars with a 360 px minimum. For example, 1000 px of width gives
        // about 414 px and 580 px.
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 280 });
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6) });
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.4, GridUnitType.Star), MinWidth = 360 });
        root.Children.Add(split);

        // Left: script, sections, search and the text with its cues.
        var left = new DockPanel();
        var head = new StackPanel(); DockPanel.SetDock(head, Dock.Top); left.Children.Add(head);
        var scripts = new ComboBox { DisplayMemberPath = nameof(ScriptDocumentRecord.Name) };
        scripts.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(ScriptAnalysisViewModel.Scripts)));
        // Two-way, so picking a script here sets SelectedScript in the view model.
        scripts.SetBinding(Selector.SelectedItemProperty, new Binding(nameof(ScriptAnalysisViewModel.SelectedScript)) { Mode = BindingMode.TwoWay });
        head.Children.Add(scripts);
        head.Children.Add(BoundText(nameof(ScriptAnalysisViewModel.WorkflowStageText)));
        head.Children.Add(BoundText(nameof(ScriptAnalysisViewModel.ScanWarning)));
        var sectionRow = new DockPanel { Margin = new Thickness(0, 4, 0, 4) };
        var previous = CommandButton("上一节", nameof(ScriptAnalysisViewModel.PreviousSectionCommand)); DockPanel.SetDock(previous, Dock.Left); sectionRow.Children.Add(previous);
        var next = CommandButton("下一节", nameof(ScriptAnalysisViewModel.NextSectionCommand)); DockPanel.SetDock(next, Dock.Right); sectionRow.Children.Add(next);
        var sections = new ComboBox { DisplayMemberPath = nameof(ScriptSectionRecord.DisplayTitle) };
        sections.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(ScriptAnalysisViewModel.Sections)));
        sections.SetBinding(Selector.SelectedItemProperty, new Binding(nameof(ScriptAnalysisViewModel.SelectedSection)) { Mode = BindingMode.TwoWay });
        sectionRow.Children.Add(sections);
        head.Children.Add(sectionRow);
        head.Children.Add(AiDialogUi.Label("搜索剧本"));
        head.Children.Add(BoundBox(nameof(ScriptAnalysisViewModel.ScriptSearch)));
        _headerSettings.Visibility = Visibility.Collapsed;
        // Collapsed is only the starting value; the binding sets visibility from
        // IsHeaderSettingsOpen once the view model resolves.
        _headerSettings.SetBinding(VisibilityProperty, new Binding(nameof(ScriptAnalysisViewModel.IsHeaderSettingsOpen)) { Converter = new BooleanToVisibilityConverter() });
        head.Children.Add(_headerSettings);
        // This is the last child of the left DockPanel, so the scroller fills everything under the
        // header.
        _linesScroll = new ScrollViewer { Content = _lines, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Background = ThemePalette.Brush("PanelBrush") };
        left.Children.Add(_linesScroll);
        split.Children.Add(left);
        var splitter = new GridSplitter { Width = 6, HorizontalAlignment = HorizontalAlignment.Stretch };
        Grid.SetColumn(splitter, 1); split.Children.Add(splitter);

        // Right: cue table above, cue editor and media below.
        var right = new Grid();
        // The rows are: auto-sized search and settings, the cue grid (1 star, at least 160 px), a
        // 6 px splitter, and the lower tabs (1 star, at least 200 px).
        right.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        right.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star), MinHeight = 160 });
        right.RowDefinitions.Add(new RowDefinition { Height = new GridLength(6) });
        right.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star), MinHeight = 200 });
        Grid.SetColumn(right, 2); split.Children.Add(right);
        var tableHead = new StackPanel();
        tableHead.Children.Add(AiDialogUi.Label("搜索 Cue"));
        tableHead.Children.Add(BoundBox(nameof(ScriptAnalysisViewModel.CueSearch)));
        _columnSettings.SetBinding(VisibilityProperty, new Binding(nameof(ScriptAnalysisViewModel.IsColumnSettingsOpen)) { Converter = new BooleanToVisibilityConverter() });
        tableHead.Children.Add(_columnSettings);
        right.Children.Add(tableHead);
        _cues.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(ScriptAnalysisViewModel.Cues)));
        // One way: clearing Cues on a refresh must not write null back and blank the cue editor; a click selects through SelectionChanged.
        _cues.SetBinding(Selector.SelectedItemProperty, new Binding(nameof(ScriptAnalysisViewModel.SelectedCue)) { Mode = BindingMode.OneWay });
        // Pushes a user's row click into SelectedCue. The reference check skips the write when the
        // selection came from the one-way binding itself, so the two do not echo each other.
        _cues.SelectionChanged += (_, _) => { if (_vm is not null && _cues.SelectedItem is ScriptCueItem item && !ReferenceEquals(item, _vm.SelectedCue)) _vm.SelectedCue = item; };
        _cues.RowEditEnding += (_, e) =>
        {
            // Only committed edits of cue rows are saved; cancelled edits are ignored.
            if (e.EditAction != DataGridEditAction.Commit || e.Row.Item is not ScriptCueItem item) return;
            // Posted at Background priority so the save runs after the grid has finished
            // committing the row.
            Dispatcher.BeginInvoke(async () => { if (_vm is not null) await _vm.SaveCueRowAsync(item, true); }, System.Windows.Threading.DispatcherPriority.Background);
        };
        _cues.ColumnReordered += (_, _) =>
        {
            // Reorders fired while BuildColumns rebuilds the grid are not user drags and must not
            // be saved.
            if (_columnsLoading) return;
            // Turns the columns into field keys by on-screen DisplayIndex. Every column must come
            // from BuildColumns, or the _columnKeys lookup throws.
            var order = _cues.Columns.OrderBy(x => x.DisplayIndex).Select(x => _columnKeys[x]).ToArray();
            // Posted so the view model gets the new order after the grid's reorder event has
            // returned.
            Dispatcher.BeginInvoke(() => _vm?.UpdateColumnOrder(order));
        };
        Grid.SetRow(_cues, 1); right.Children.Add(_cues);
        var rowSplitter = new GridSplitter { Height = 6, HorizontalAlignment = HorizontalAlignment.Stretch };
        Grid.SetRow(rowSplitter, 2); right.Children.Add(rowSplitter);
        var lower = new TabControl();
        // The editor and media panels are built once and stay bound by name to whatever
        // DataContext is current.
        lower.Items.Add(new TabItem { Header = "Cue 编辑", Content = new ScrollViewer { Content = Editor(), VerticalScrollBarVisibility = ScrollBarVisibility.Auto } });
        lower.Items.Add(new TabItem { Header = "图片与画板", Content = new ScrollViewer { Content = Media(), VerticalScrollBarVisibility = ScrollBarVisibility.Auto } });
        Grid.SetRow(lower, 3); right.Children.Add(lower);
        Content = root;
        // Each DataContext change reattaches; a context that is not a ScriptAnalysisViewModel
        // detaches and leaves the view empty.
        DataContextChanged += (_, _) => Attach(DataContext as ScriptAnalysisViewModel);
    }

    /// <summary>Shows the project's whole cue timeline (ProductionWorkflowView's script page).</summary>
    public void ConfigureProjectTimeline()
    {
        // Attach does nothing when the view model is already attached, so calling it here only
        // catches a DataContext set before this call.
        Attach(DataContext as ScriptAnalysisViewModel);
        if (_vm is null) return;
        _vm.UseProjectTimeline = true;
        // Rebuilds the grid, the settings and the lines right away instead of waiting for a queued
        // pass, so the timeline shows at once.
        BuildColumns(); BuildSettings(); BuildLines();
    }

    /// <summary>Saves the script text edited here and not yet saved.</summary>
    public void FlushPendingEdits()
    {
        // The marker is cleared before saving, so a save that fails is not tried again by the next
        // flush.
        if (_vm is null || _dirtyScriptId is not { } id) return;
        _dirtyScriptId = null;
        var script = _vm.Scripts.FirstOrDefault(x => x.Id == id);
        // A script that is gone or has no paragraphs is dropped without saving.
        if (script is null || script.Paragraphs.Count == 0) return;
        // Saves the complete paragraph list sorted by Order. Errors go to ReportEditorError rather
        // than out of the method, since it also runs as the SavePendingEditsRequested handler.
        try { _vm.SaveDocument(id, script.Paragraphs.OrderBy(x => x.Order).ToList()); }
        catch (Exception ex) { _vm.ReportEditorError(ex.Message); }
    }

    private void Attach(ScriptAnalysisViewModel? vm)
    {
        // Reattaching the same instance is a no-op, which keeps handlers from being subscribed
        // twice.
        if (ReferenceEquals(vm, _vm)) return;
        if (_vm is not null)
        {
            // Unhooks every handler and the selection provider from the old view model so it no
            // longer drives this view.
            _vm.FocusLineRequested -= FocusLine; _vm.ScriptChanged -= QueueLines; _vm.ScriptLayoutChanged -= QueueLines;
            _vm.SearchRequested -= Search; _vm.CueColumnsChanged -= ColumnsChanged; _vm.SavePendingEditsRequested -= FlushPendingEdits;
            _vm.Lines.CollectionChanged -= LinesChanged; _vm.DesignSelectionTextProvider = null;
        }
        // The undo closure refers to the previous view model, so it is dropped here.
        _vm = vm; SetUndo(null);
        if (vm is null) return;
        vm.FocusLineRequested += FocusLine; vm.ScriptChanged += QueueLines; vm.ScriptLayoutChanged += QueueLines;
        vm.SearchRequested += Search; vm.CueColumnsChanged += ColumnsChanged; vm.SavePendingEditsRequested += FlushPendingEdits;
        vm.Lines.CollectionChanged += LinesChanged;
        // The view model reads the current selection of the last focused paragraph box, or an
        // empty string when no box has had focus since the last rebuild.
        vm.DesignSelectionTextProvider = () => _lastEditor?.SelectedText ?? "";
        // ColumnsChanged only queues a line rebuild, so BuildLines also runs now to show content
        // straight away.
        ColumnsChanged(); BuildLines();
    }

    /// <summary>
    /// Every change to Lines leads to the same single queued rebuild, including each item of a
    /// series of adds.
    /// </summary>
    private void LinesChanged(object? sender, NotifyCollectionChangedEventArgs e) => QueueLines();
    /// <summary>
    /// Columns and settings are rebuilt at once; the lines are queued because the cue boxes in the
    /// script show fields from the same settings.
    /// </summary>
    private void ColumnsChanged() { BuildColumns(); BuildSettings(); QueueLines(); }

    private void QueueLines()
    {
        // If a rebuild is already posted, later events ride on it. For example, ScriptChanged
        // followed by three Lines adds in one pass produces one BuildLines.
        if (_rebuildQueued) return;
        _rebuildQueued = true;
        // The flag is reset before building, so an event raised during the build can queue a
        // further pass.
        Dispatcher.BeginInvoke(() => { _rebuildQueued = false; BuildLines(); }, System.Windows.Threading.DispatcherPriority.Background);
    }

    private void BuildLines()
    {
        // The old elements are thrown away, so the key map and the remembered editor must go with
        // them.
        _lines.Children.Clear(); _lineElements.Clear(); _lastEditor = null;
        if (_vm is null) return;
        // Only visible header fields are used, sorted by Order. Their keys are looked up by Field
        // for each cue box.
        var fields = _vm.CueHeaderFields.Where(x => x.IsVisible).OrderBy(x => x.Order).Select(x => x.FieldKey).ToArray();
        foreach (var line in _vm.Lines)
        {
            // A line with a cue becomes a clickable cue box, and a line with a paragraph becomes
            // an editable box. A line with neither gets an empty TextBlock so its key still maps
            // to an element.
            FrameworkElement element = line.Cue is { } cue ? CueLine(line, cue, fields) : line.Paragraph is { } paragraph ? ParagraphLine(paragraph) : new TextBlock();
            // With a duplicate key the later element takes over the map entry, but both elements
            // are still shown.
            _lineElements[line.Key] = element;
            _lines.Children.Add(element);
        }
        // An empty script shows a placeholder instead of a blank pane.
        if (_vm.Lines.Count == 0)
            _lines.Children.Add(AiDialogUi.EmptyState("尚无剧本内容", "导入 DOCX、PDF 或事件剧本，或新建空白剧本。"));
    }

    private FrameworkElement ParagraphLine(ScriptParagraphRecord paragraph)
    {
        var box = AiDialogUi.Box(paragraph.Text, true);
        box.MinHeight = 0; box.BorderThickness = new Thickness(0); box.Margin = new Thickness(4, 1, 4, 1);
        if (paragraph.IsHeading) { box.FontWeight = FontWeights.SemiBold; box.FontSize = 15; }
        // Writes back only real changes. Clearing the undo is needed because the snapshot it holds
        // no longer matches the edited paragraphs.
        box.TextChanged += (_, _) =>
        {
            if (_vm?.SelectedScript is null || paragraph.Text == box.Text) return;
            paragraph.Text = box.Text; SetUndo(null);
            // Marks the script dirty so FlushPendingEdits can save the whole document later, while
            // QueueParagraphSave handles this paragraph.
            _dirtyScriptId = _vm.SelectedScript.Id;
            _vm.QueueParagraphSave(paragraph);
        };
        // Focus remembers the box for the design-selection provider and makes this paragraph the
        // view model's current one.
        box.GotKeyboardFocus += (_, _) => { _lastEditor = box; _vm?.SelectParagraphFromEditor(paragraph); };
        var menu = new ContextMenu();
        // Menu items do nothing when no view model is attached at click time.
        void Item(string header, Action action)
        {
            var item = new MenuItem { Header = header };
            item.Click += (_, _) => { if (_vm is not null) action(); };
            menu.Items.Add(item);
        }
        var addAt = new MenuItem { Header = "在此段后新建 Cue", CommandParameter = paragraph };
        // The command binds to the view model that was current when this box was built; the
        // paragraph goes in as the parameter.
        addAt.SetBinding(MenuItem.CommandProperty, new Binding(nameof(ScriptAnalysisViewModel.AddCueAtCommand)) { Source = _vm });
        menu.Items.Add(addAt);
        // Started without awaiting; any undo is recorded when the task finishes.
        Item("把此段划为新 Cue", () => _ = CueFromParagraphAsync(paragraph, null));
        var existing = new MenuItem { Header = "把此段关联到已有 Cue" };
        menu.Items.Add(existing);
        // The list is refilled each time the menu opens, so it shows the cues that are unlinked at
        // that moment and is disabled when there are none.
        menu.Opened += (_, _) =>
        {
            AddUnlinkedCues(existing, cue => _ = CueFromParagraphAsync(paragraph, cue.Wbid));
            existing.IsEnabled = existing.Items.Count > 0;
        };
        foreach (var (header, kind) in new[] { ("插入正文", ScriptParagraphKind.Normal), ("插入台词", ScriptParagraphKind.Dialogue), ("插入舞台说明", ScriptParagraphKind.StageDirection), ("插入场次标题", ScriptParagraphKind.Heading), ("插入备注", ScriptParagraphKind.Note), ("插入分隔线", ScriptParagraphKind.Divider) })
            Item(header, () => _vm!.InsertParagraphAfter(paragraph, kind));
        Item("删除此段", () =>
        {
            var script = _vm!.SelectedScript;
            // Does nothing for a script with fewer than two paragraphs, so a script always keeps
            // at least one.
            if (script is null || script.Paragraphs.Count < 2) return;
            // Deletes by saving every other paragraph in Order, rather than removing a single
            // item.
            _vm.SaveDocument(script.Id, script.Paragraphs.Where(x => x.Id != paragraph.Id).OrderBy(x => x.Order).ToList());
        });
        box.ContextMenu = menu;
        return box;
    }

    /// <summary>Makes a new cue of the paragraph, or links it to an existing one, keeping the paragraphs as they were for 撤销.</summary>
    private async Task CueFromParagraphAsync(ScriptParagraphRecord paragraph, string? existingWbid)
    {
        // Captures the view model and script, so the lines after the await work on the same script
        // even if the selection changes meanwhile.
        if (_vm is not { SelectedScript: { } script } vm) return;
        // Takes a deep copy of the paragraphs before the change; the undo restores from this copy.
        var before = script.Paragraphs.Select(ScriptAnalysisViewModel.CloneParagraph).ToList();
        vm.SelectParagraphFromEditor(paragraph);
        await vm.CreateCueFromSelectionAsync([paragraph.Id], existingWbid);
        // Reads the cue the paragraph carries after the call; an empty result means no cue was
        // assigned.
        var wbid = script.Paragraphs.FirstOrDefault(x => x.Id == paragraph.Id)?.CueWbid ?? "";
        // There is nothing to undo if no cue was set, or if any paragraph in the snapshot already
        // carried that cue. For example, choosing a cue the paragraph was already linked to leaves
        // the undo slot unchanged.
        if (wbid.Length == 0 || before.Any(x => x.CueWbid.Equals(wbid, StringComparison.OrdinalIgnoreCase))) return;
        // A new cue gets the create-undo; passing an existing cue's id gets the link-undo.
        SetUndo(existingWbid is null ? () => vm.UndoCreatedCue(script.Id, wbid, before) : () => vm.UndoLinkedCue(script.Id, wbid, before));
    }

    private void SetUndo(Action? undo) { _undo = undo; _undoCue.IsEnabled = undo is not null; }

    private void AddUnlinkedCues(ItemsControl menu, Action<CueCoreRecord> choose)
    {
        // Cleared first, so opening the menu again does not stack duplicate entries.
        menu.Items.Clear();
        foreach (var cue in _vm?.UnlinkedCues() ?? Array.Empty<CueCoreRecord>())
        {
            // The label is the cue number plus the local name, or the console name when the local
            // name is empty, for example "5 · Opening".
            var item = new MenuItem { Header = $"{cue.CueNumber} · {(cue.LocalName.Length > 0 ? cue.LocalName : cue.CueName)}" };
            item.Click += (_, _) => choose(cue);
            menu.Items.Add(item);
        }
    }

    private FrameworkElement CueLine(ScriptLineItem line, CueCoreRecord cue, string[] fields)
    {
        var panel = new StackPanel();
        // Empty field values are dropped, so no empty parts appear between the separators.
        var values = fields.Select(key => Field(cue, key)).Where(x => x.Length > 0).ToArray();
        // The values are joined with a bar, for example "1／2  |  5"; if every field is empty, the
        // line's CueTitle is used instead.
        panel.Children.Add(new TextBlock { Text = values.Length > 0 ? string.Join("  |  ", values) : line.CueTitle, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Foreground = ThemePalette.Brush("TextBrush") });
        if (line.CuePrompt.Length > 0) panel.Children.Add(AiDialogUi.Label(line.CuePrompt));
        var border = new Border
        {
            Child = panel, Padding = new Thickness(8, 4, 8, 4), Margin = new Thickness(4, 2, 4, 2), Cursor = Cursors.Hand,
            Background = ThemePalette.Brush("PanelRaisedBrush"), BorderBrush = ThemePalette.Brush("AccentBrush"), BorderThickness = new Thickness(3, 0, 0, 0),
        };
        // Clicking the box selects its cue by Wbid through the view model.
        border.MouseLeftButtonUp += (_, _) => _vm?.SelectCueFromScript(cue.Wbid);
        return border;
    }

    /// <summary>
    /// Turns a header field key into display text. An unknown key gives an empty string, which
    /// CueLine then leaves out.
    /// </summary>
    private static string Field(CueCoreRecord cue, string key) => key switch
    {
        "ActScene" => string.Join("／", new[] { cue.Act, cue.Scene }.Where(x => x.Length > 0)),
        "CueNumber" => cue.CueNumber,
        "CueName" => string.IsNullOrWhiteSpace(cue.LocalName) ? cue.CueName : cue.LocalName,
        "ConsoleName" => cue.CueName,
        "StoryTime" => cue.StoryTime,
        "Environment" => cue.Environment,
        "Characters" => cue.Characters,
        "EventSummary" => cue.EventSummary,
        "Notes" => cue.Notes,
        "Sync" => cue.SyncStatus.ToString(),
        "Image" => cue.PromptImageRefs.Count > 0 || cue.CueBoards.Count > 0 ? "有图片" : "",
        _ => "",
    };

    private void FocusLine(string key)
    {
        // Runs a pending rebuild now so freshly added lines are in the map. The rebuild already
        // posted still runs later and builds the lines again.
        if (_rebuildQueued) { _rebuildQueued = false; BuildLines(); }
        // An unknown key is ignored.
        if (!_lineElements.TryGetValue(key, out var element)) return;
        element.BringIntoView();
    }

    private void Search(string text)
    {
        // Blank search text is ignored.
        if (_vm is null || text.Trim().Length == 0) return;
        // Finds the first line whose text or cue title contains the trimmed text, ignoring case.
        // It only scrolls to that line and selects nothing.
        var line = _vm.Lines.FirstOrDefault(x => x.Text.Contains(text.Trim(), StringComparison.OrdinalIgnoreCase) || x.CueTitle.Contains(text.Trim(), StringComparison.OrdinalIgnoreCase));
        // Uses the map from the last build, so a line added since then is not found until the
        // rebuild has run.
        if (line is not null && _lineElements.TryGetValue(line.Key, out var element)) element.BringIntoView();
    }

    private void BuildColumns()
    {
        if (_vm is null) return;
        // Clearing and adding columns can raise ColumnReordered; the flag keeps those events from
        // being saved as a user order.
        _columnsLoading = true;
        _cues.Columns.Clear(); _columnKeys.Clear();
        // Only visible columns are created, in Order; hidden columns keep their settings but get
        // no grid column.
        foreach (var column in _vm.CueColumns.Where(x => x.IsVisible).OrderBy(x => x.Order))
        {
            // The Image column binds to ImageStatus, and every other column binds to a path equal
            // to its field key, so keys must name ScriptCueItem properties.
            var path = column.FieldKey == "Image" ? nameof(ScriptCueItem.ImageStatus) : column.FieldKey;
            var grid = new DataGridTextColumn
            {
                Header = column.DisplayName, Binding = new Binding(path), Width = new DataGridLength(column.FieldKey is "EventSummary" or "Notes" ? 220 : 110),
                IsReadOnly = column.FieldKey is "ActScene" or "Sync" or "Image",
            };
            _columnKeys[grid] = column.FieldKey;
            _cues.Columns.Add(grid);
        }
        _columnsLoading = false;
    }

    private void BuildSettings()
    {
        // Both panels are cleared first, so they stay empty when there is no view model.
        _columnSettings.Children.Clear(); _headerSettings.Children.Clear();
        if (_vm is null) return;
        _columnSettings.Children.Add(AiDialogUi.Label("Cue 表列：勾选显示，可改列名；拖动表头调整顺序。"));
        // Lists every column, hidden ones too, so a column can be turned back on.
        foreach (var column in _vm.CueColumns.OrderBy(x => x.Order))
        {
            var row = new DockPanel();
            var visible = new CheckBox { IsChecked = column.IsVisible, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
            // The check box and name box change the column record in place; nothing here rebuilds
            // the grid, which happens when CueColumnsChanged fires.
            visible.Click += (_, _) => column.IsVisible = visible.IsChecked == true;
            DockPanel.SetDock(visible, Dock.Left); row.Children.Add(visible);
            var name = AiDialogUi.Box(column.DisplayName);
            name.TextChanged += (_, _) => column.DisplayName = name.Text;
            row.Children.Add(name);
            _columnSettings.Children.Add(row);
        }
        var columnActions = new WrapPanel();
        columnActions.Children.Add(CommandButton("保存列设置", nameof(ScriptAnalysisViewModel.ApplyColumnSettingsCommand)));
        columnActions.Children.Add(CommandButton("恢复默认列", nameof(ScriptAnalysisViewModel.ResetColumnSettingsCommand)));
        _columnSettings.Children.Add(columnActions);
        _headerSettings.Children.Add(AiDialogUi.Label("剧本中 Cue 框显示的字段："));
        var fields = new WrapPanel();
        // Header fields are listed in stored order, not sorted by Order.
        foreach (var field in _vm.CueHeaderFields)
        {
            var check = new CheckBox { Content = field.DisplayName, IsChecked = field.IsVisible, Margin = new Thickness(0, 0, 10, 4), Foreground = ThemePalette.Brush("TextBrush") };
            check.Click += (_, _) => field.IsVisible = check.IsChecked == true;
            fields.Children.Add(check);
        }
        _headerSettings.Children.Add(fields);
        _headerSettings.Children.Add(CommandButton("保存显示设置", nameof(ScriptAnalysisViewModel.ApplyHeaderSettingsCommand)));
    }

    private UIElement Editor()
    {
        var form = new StackPanel { Margin = new Thickness(6) };
        var actions = new WrapPanel();
        foreach (var (text, command) in new[]
        {
            ("新建 Cue", nameof(ScriptAnalysisViewModel.AddCueCommand)), ("保存 Cue", nameof(ScriptAnalysisViewModel.SaveCueCommand)),
            ("删除 Cue", nameof(ScriptAnalysisViewModel.DeleteCueCommand)), ("复制到当前段落", nameof(ScriptAnalysisViewModel.DuplicateCueCommand)),
            ("关联到当前段落", nameof(ScriptAnalysisViewModel.LinkCueCommand)), ("上移", nameof(ScriptAnalysisViewModel.MoveDesignCueUpCommand)),
            ("下移", nameof(ScriptAnalysisViewModel.MoveDesignCueDownCommand)),
        }) actions.Children.Add(CommandButton(text, command));
        actions.Children.Add(AiDialogUi.Button("定位剧本位置", (_, _) =>
        {
            // Needs a selected cue with an anchor. The anchor's paragraph is looked up in the
            // selected script only.
            if (_vm?.SelectedCue?.Anchor is not { } anchor) return;
            var paragraph = _vm.SelectedScript?.Paragraphs.FirstOrDefault(x => x.Id == anchor.ParagraphId);
            // Selects through the view model's command, and only when the paragraph exists and the
            // command allows it.
            if (paragraph is not null && _vm.SelectParagraphCommand.CanExecute(paragraph)) _vm.SelectParagraphCommand.Execute(paragraph);
        }));
        var rebind = AiDialogUi.Button("更换绑定", (sender, _) =>
        {
            if (_vm?.SelectedCue is not { } selected) return;
            // The menu is built on each click and opens just below the button that was pressed.
            var menu = new ContextMenu { PlacementTarget = (UIElement)sender, Placement = PlacementMode.Bottom };
            // Choosing an entry moves the selected cue's script link onto the chosen unlinked cue.
            AddUnlinkedCues(menu, cue => _vm?.RebindScriptCue(selected.Record.Wbid, cue.Wbid));
            // A disabled placeholder keeps the menu from opening empty.
            if (menu.Items.Count == 0) menu.Items.Add(new MenuItem { Header = "此 Sequence 没有未关联剧本的 Cue", IsEnabled = false });
            menu.IsOpen = true;
        });
        // The button is shown only while CanMonitorScript is true.
        rebind.SetBinding(VisibilityProperty, new Binding(nameof(ScriptAnalysisViewModel.CanMonitorScript)) { Converter = new BooleanToVisibilityConverter() });
        actions.Children.Add(rebind);
        form.Children.Add(actions);
        form.Children.Add(BoundText(nameof(ScriptAnalysisViewModel.AnchorSummary)));
        form.Children.Add(BoundText(nameof(ScriptAnalysisViewModel.Wbid)));
        form.Children.Add(BoundText(nameof(ScriptAnalysisViewModel.SyncSummary)));
        foreach (var (label, property, multiline) in new[]
        {
            ("Cue 编号", nameof(ScriptAnalysisViewModel.CueNumber), false), ("控台名称（英文）", nameof(ScriptAnalysisViewModel.CueName), false),
            ("Prompt 提示", nameof(ScriptAnalysisViewModel.PromptText), true), ("备注", nameof(ScriptAnalysisViewModel.Notes), true),
            ("设计说明", nameof(ScriptAnalysisViewModel.DesignNotes), true),
        })
        {
            form.Children.Add(AiDialogUi.Label(label));
            form.Children.Add(BoundBox(property, multiline));
        }
        foreach (var (label, items, property) in new[]
        {
            ("Cue 类型", nameof(ScriptAnalysisViewModel.CueTypes), nameof(ScriptAnalysisViewModel.CueType)),
            ("颜色", nameof(ScriptAnalysisViewModel.CueColors), nameof(ScriptAnalysisViewModel.CueColor)),
        })
        {
            form.Children.Add(AiDialogUi.Label(label));
            var combo = new ComboBox();
            combo.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(items));
            // Two-way selection writes the chosen type or colour back to the view model.
            combo.SetBinding(Selector.SelectedItemProperty, new Binding(property) { Mode = BindingMode.TwoWay });
            form.Children.Add(combo);
        }
        form.Children.Add(AiDialogUi.Label("Sequence（发布后绑定）"));
        // The box is read-only in the UI, so it only shows the bound Sequence.
        var sequence = BoundBox(nameof(ScriptAnalysisViewModel.BoundSequence)); sequence.IsReadOnly = true;
        form.Children.Add(sequence);
        return form;
    }

    private UIElement Media()
    {
        var panel = new StackPanel { Margin = new Thickness(6) };
        // The strip lays out one button per cue in a wrapping panel.
        var strip = new ItemsControl { ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(WrapPanel))) };
        strip.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(ScriptAnalysisViewModel.CueImageStrip)));
        var stripButton = new FrameworkElementFactory(typeof(Button));
        stripButton.SetBinding(ContentProperty, new Binding(nameof(ScriptCueItem.CueNumber)));
        // The cue number is formatted into the button text, for example "Cue 12".
        stripButton.SetValue(ContentStringFormatProperty, "Cue {0}");
        // Each button's own DataContext is its strip item, so the command is taken from the
        // DataContext of the enclosing ScriptAnalysisView.
        stripButton.SetBinding(Button.CommandProperty, new Binding("DataContext." + nameof(ScriptAnalysisViewModel.SelectCueCommand)) { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(ScriptAnalysisView), 1) });
        // An empty binding passes the strip item itself as the command parameter.
        stripButton.SetBinding(Button.CommandParameterProperty, new Binding());
        stripButton.SetValue(StyleProperty, ThemePalette.Style("SecondaryButton"));
        strip.ItemTemplate = new DataTemplate { VisualTree = stripButton };
        panel.Children.Add(strip);
        panel.Children.Add(BoundText(nameof(ScriptAnalysisViewModel.CurrentCueImageTitle)));
        var mode = new ComboBox { ItemsSource = new[] { "图片与画板", "仅画板" } };
        // The mode combo is bound by index: 0 shows pictures and boards, 1 shows boards only.
        mode.SetBinding(Selector.SelectedIndexProperty, new Binding(nameof(ScriptAnalysisViewModel.MediaModeIndex)) { Mode = BindingMode.TwoWay });
        panel.Children.Add(mode);
        var image = new Image { Height = 240, Stretch = System.Windows.Media.Stretch.Uniform, Cursor = Cursors.Hand };
        image.SetBinding(Image.SourceProperty, new Binding(nameof(ScriptAnalysisViewModel.CurrentImageSource)));
        // Clicking the image runs the full-screen command only when it can execute.
        image.MouseLeftButtonUp += (_, _) => { if (_vm?.ShowCueImageCommand.CanExecute(null) == true) _vm.ShowCueImageCommand.Execute(null); };
        panel.Children.Add(image);
        var images = new ListBox { DisplayMemberPath = nameof(CueImageItem.Caption), MaxHeight = 120 };
        images.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(ScriptAnalysisViewModel.VisibleCueImages)));
        images.SetBinding(Selector.SelectedItemProperty, new Binding(nameof(ScriptAnalysisViewModel.SelectedCueImage)) { Mode = BindingMode.TwoWay });
        panel.Children.Add(images);
        var imageActions = new WrapPanel();
        imageActions.Children.Add(CommandButton("添加图片", nameof(ScriptAnalysisViewModel.AddCueImageCommand)));
        imageActions.Children.Add(CommandButton("移除", nameof(ScriptAnalysisViewModel.RemoveCueImageCommand)));
        imageActions.Children.Add(CommandButton("全屏查看", nameof(ScriptAnalysisViewModel.ShowCueImageCommand)));
        imageActions.Children.Add(AiDialogUi.Button("恢复图片", (_, _) => _vm?.RestoreLastCueImage()));
        imageActions.Children.Add(AiDialogUi.Button("前移", (_, _) => _vm?.MoveCueImage(-1)));
        imageActions.Children.Add(AiDialogUi.Button("后移", (_, _) => _vm?.MoveCueImage(1)));
        imageActions.Children.Add(AiDialogUi.Button("粘贴图片", (_, _) =>
        {
            // Pasting does nothing unless the clipboard holds an image.
            if (Clipboard.ContainsImage() && Clipboard.GetImage() is { } bitmap) _vm?.AddCueImageBitmap(bitmap);
        }));
        panel.Children.Add(imageActions);
        panel.Children.Add(AiDialogUi.Label("画板"));
        var boards = new ListBox { DisplayMemberPath = nameof(CueBoardRecord.Name), MaxHeight = 100 };
        boards.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(ScriptAnalysisViewModel.CueBoards)));
        boards.SetBinding(Selector.SelectedItemProperty, new Binding(nameof(ScriptAnalysisViewModel.SelectedCueBoard)) { Mode = BindingMode.TwoWay });
        // A double click opens the board, just like the open button.
        boards.MouseDoubleClick += (_, _) => OpenBoard();
        panel.Children.Add(boards);
        var boardActions = new WrapPanel();
        boardActions.Children.Add(AiDialogUi.Button("打开画板", (_, _) => OpenBoard()));
        boardActions.Children.Add(AiDialogUi.Button("新建画板", (_, _) => _vm?.CreateCueBoard(false)));
        boardActions.Children.Add(AiDialogUi.Button("以当前图片建画板", (_, _) => _vm?.CreateCueBoard(true)));
        boardActions.Children.Add(AiDialogUi.Button("删除画板", (_, _) => _vm?.RecycleSelectedCueBoard()));
        boardActions.Children.Add(AiDialogUi.Button("恢复画板", (_, _) => _vm?.RestoreLastCueBoard()));
        boardActions.Children.Add(AiDialogUi.Button("画板前移", (_, _) => _vm?.MoveSelectedCueBoard(-1)));
        boardActions.Children.Add(AiDialogUi.Button("画板后移", (_, _) => _vm?.MoveSelectedCueBoard(1)));
        panel.Children.Add(boardActions);
        return panel;
    }

    /// <summary>Draws on the selected board: its background image under an InkCanvas; saving writes the strokes (ISF) and a preview for the cue that owns it.</summary>
    private void OpenBoard()
    {
        // Needs both a selected cue and a selected board; otherwise nothing opens.
        if (_vm is not { SelectedCue: { } cue, SelectedCueBoard: { } board } vm) return;
        // The cue's Wbid is taken once, so the save goes to the cue the board was opened from.
        var wbid = cue.Record.Wbid;
        var window = new Window { Owner = Window.GetWindow(this) };
        AiDialogUi.Theme(window, $"Cue {cue.CueNumber} · {board.Name}", 1000, 720);
        var panel = new DockPanel { Margin = new Thickness(10) }; window.Content = panel;
        var tools = new WrapPanel(); DockPanel.SetDock(tools, Dock.Top); panel.Children.Add(tools);
        var ink = new InkCanvas { Width = 960, Height = 600, Background = ThemePalette.Brush("PreviewBrush") };
        // The board's background image is used when it resolves to a path and loads; otherwise the
        // theme's preview brush stays.
        if (vm.ResolveCueImage(board.BackgroundImageRef) is { } path && CueMediaPanel.Load(path) is { } image) ink.Background = new ImageBrush(image) { Stretch = Stretch.Uniform };
        // Stored strokes are Base64 text holding ISF data; an empty string means a blank board.
        if (board.StrokesIsf.Length > 0) ink.Strokes = new StrokeCollection(new MemoryStream(Convert.FromBase64String(board.StrokesIsf)));
        panel.Children.Add(new ScrollViewer { Content = ink, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        tools.Children.Add(AiDialogUi.Button("画笔", (_, _) => ink.EditingMode = InkCanvasEditingMode.Ink));
        tools.Children.Add(AiDialogUi.Button("橡皮", (_, _) => ink.EditingMode = InkCanvasEditingMode.EraseByStroke));
        tools.Children.Add(AiDialogUi.Button("清除笔迹", (_, _) => ink.Strokes.Clear()));
        tools.Children.Add(AiDialogUi.PrimaryButton("保存画板", (_, _) =>
        {
            using var isf = new MemoryStream();
            ink.Strokes.Save(isf);
            board.StrokesIsf = Convert.ToBase64String(isf.ToArray());
            // The preview is sized from the canvas's laid-out size at 96 dpi; the 960×600 canvas
            // gives a 960×600 pixel bitmap.
            var preview = new RenderTargetBitmap((int)ink.ActualWidth, (int)ink.ActualHeight, 96, 96, PixelFormats.Pbgra32);
            var visual = new DrawingVisual();
            // Painting the canvas through a VisualBrush captures its background and strokes
            // together in one image.
            using (var context = visual.RenderOpen()) context.DrawRectangle(new VisualBrush(ink), null, new Rect(0, 0, ink.ActualWidth, ink.ActualHeight));
            // Frozen after rendering so the bitmap can no longer change once handed on.
            preview.Render(visual); preview.Freeze();
            // The preview is saved before the board record, and both go to the captured cue.
            vm.SaveCueBoardPreview(wbid, board.Id, preview);
            vm.SaveCueBoardForCue(wbid, board);
            window.Close();
        }));
        // ShowDialog blocks until the window closes, so this view cannot change the selection
        // while drawing.
        window.ShowDialog();
    }

    private static Button CommandButton(string text, string command)
    {
        var button = new Button { Content = text, Style = ThemePalette.Style("SecondaryButton"), Margin = new Thickness(0, 0, 6, 4) };
        // Command is resolved by name against the inherited DataContext.
        button.SetBinding(Button.CommandProperty, new Binding(command));
        return button;
    }

    private static CheckBox Check(string text, string property)
    {
        var check = new CheckBox { Content = text, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 6, 4), Foreground = ThemePalette.Brush("TextBrush") };
        // Two-way, so ticking the box sets the bound view model property.
        check.SetBinding(ToggleButton.IsCheckedProperty, new Binding(property) { Mode = BindingMode.TwoWay });
        return check;
    }

    private static TextBlock BoundText(string property)
    {
        var text = AiDialogUi.Label("");
        text.SetBinding(TextBlock.TextProperty, new Binding(property));
        return text;
    }

    private static TextBox BoundBox(string property, bool multiline = false)
    {
        var box = AiDialogUi.Box("", multiline);
        // PropertyChanged pushes every keystroke to the view model instead of waiting for the box
        // to lose focus.
        box.SetBinding(TextBox.TextProperty, new Binding(property) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        return box;
    }
}
