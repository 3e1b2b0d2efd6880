/*
 * Hosts the pre-production and performance editor inside the script-analysis workspace. On Loaded
 * it binds to the MainViewModel in DataContext and subscribes to that view model, its
 * script-analysis model, the shared ProductionTaskQueue and the cue core, and these notifications
 * lead back to Render. Render reopens the project's workflow store, synchronizes it with the cue
 * core and scripts, then replaces Content with one page chosen by ScriptWorkspacePage: the
 * embedded script editor, the character table, the master cue table, or a per-discipline design
 * table. Each detail form registers its save closure in _saveEditor, and actions that rebuild the
 * page call it first so typed text reaches the store before the controls are discarded. Structural
 * cue edits go through the script-analysis commands, gated by phase and console connection, while
 * AI and image work is queued and reviewed in ShowTasks.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using MA2Workbench.Models;
using MA2Workbench.Services;
using MA2Workbench.ViewModels;

namespace MA2Workbench.Views;

/// <summary>剧本分析内嵌的前期/演出工作流编辑器。</summary>
public sealed class ProductionWorkflowView : UserControl
{
    /// <summary>
    /// The view model currently subscribed to; set in Attach and cleared in Detach, and while it is
    /// null Render and the deferred refresh do nothing.
    /// </summary>
    private MainViewModel? _vm;
    /// <summary>
    /// Reopened from the current project root on every Render, so closures reread Snapshot by id
    /// instead of relying on rows captured at build time.
    /// </summary>
    private ProductionWorkflowStore? _store;
    private CueCoreService? _core;
    /// <summary>
    /// Flush action of the detail editor now on screen, capturing that editor's text boxes;
    /// replaced when a new editor is built and cleared by Render, so null means nothing is pending.
    /// </summary>
    private Action? _saveEditor;
    /// <summary>
    /// Created once and reused across renders so the embedded script editor keeps its own state
    /// between page switches.
    /// </summary>
    private ScriptAnalysisView? _embeddedScript;
    private CueCoreService? _observedCore;
    /// <summary>
    /// Coalesces bursts of change notifications into a single dispatcher callback; reset inside
    /// that callback before it does any work.
    /// </summary>
    private bool _refreshQueued;
    /// <summary>
    /// One status line shared by every page; Shell moves it into each new page frame.
    /// </summary>
    private readonly TextBlock _status = AiDialogUi.Label("");
    /// <summary>
    /// Ids of the selected cue, design change and character survive Render so each rebuilt grid can
    /// reselect the same row; an empty string means no selection.
    /// </summary>
    private string _selectedCue = "", _selectedChange = "", _selectedCharacter = "";

    public ProductionWorkflowView()
    {
        // Subscribing on Loaded and releasing on Unloaded keeps the static
        // ProductionTaskQueue.Changed event from holding this control after it leaves the visual
        // tree; Loaded can fire again later, and Attach handles that re-entry.
        Loaded += (_, _) => Attach();
        Unloaded += (_, _) => Detach();
    }

    private void Attach()
    {
        // Without a MainViewModel as DataContext nothing is subscribed and the control keeps
        // whatever content it had.
        if (DataContext is not MainViewModel vm) return;
        // Handlers are added only when the view model instance changes, so repeated Loaded events
        // do not stack duplicate subscriptions; Detach first removes the handlers from any
        // previous instance. Render still runs on every Attach.
        if (!ReferenceEquals(_vm, vm))
        {
            Detach();
            _vm = vm;
            vm.PropertyChanged += VmChanged;
            vm.ScriptAnalysis.PropertyChanged += ScriptChanged;
            ProductionTaskQueue.Changed += QueueChanged;
        }
        Render();
    }
    private void Detach()
    {
        if (_vm is not null)
        {
            _vm.PropertyChanged -= VmChanged;
            _vm.ScriptAnalysis.PropertyChanged -= ScriptChanged;
        }
        // Removed even when no view model was attached; removing a handler that was never added
        // leaves the event unchanged.
        ProductionTaskQueue.Changed -= QueueChanged;
        if (_observedCore is not null) _observedCore.Changed -= CoreChanged;
        _observedCore = null;
        _vm = null;
    }
    private void QueueChanged()
    {
        if (_store is null) return;
        // Only the most recent queue entry for the open project root updates the status line;
        // entries from other projects are ignored.
        var job = ProductionTaskQueue.Tasks.LastOrDefault(x => x.Root == _store.Root);
        if (job is null) return;
        _status.Text = $"{job.Title} · {job.Status} · {job.Detail}";
        // A job that finished or needs attention may have written images or drafts into the store,
        // so it triggers the same deferred refresh as a cue core change.
        if (job.State is DesignTaskState.Completed or DesignTaskState.NeedsAttention) CoreChanged();
    }
    private void CoreChanged()
    {
        // While a refresh is already scheduled, further notifications are dropped; the pending
        // callback reads the state as it is when it finally runs.
        if (_refreshQueued) return;
        _refreshQueued = true;
        // Background priority defers the rebuild until pending input and layout work is done, so a
        // notification raised in the middle of an operation does not replace controls that the
        // operation is still using.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            _refreshQueued = false;
            if (_vm is null) return;
            // On the script information page the live embedded ScriptAnalysisView is showing, so
            // instead of a full Render, which would rebuild it, only the store is resynchronized
            // and the project timeline refreshed.
            if (_vm.SelectedModule == "剧本分析" && _vm.ScriptWorkspacePage == "剧本信息")
            {
                _store?.Synchronize(_core, _vm.ScriptAnalysis.Scripts.ToArray());
                _vm.ScriptAnalysis.RefreshProjectTimeline();
            }
            else
                Guard(() =>
                {
                    // Flushing before Render keeps edits typed into the current form from being
                    // lost when its controls are replaced.
                    _saveEditor?.Invoke();
                    Render();
                });
        }), System.Windows.Threading.DispatcherPriority.Background);
    }
    private void ScriptChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (_vm is null) return;
        if (e.PropertyName == nameof(ScriptAnalysisViewModel.Status))
            _status.Text = _vm.ScriptAnalysis.Status;
        // A change in the publish button text rebuilds the page, because the lighting page reads
        // that label only once, when it builds its buttons.
        if (e.PropertyName == nameof(ScriptAnalysisViewModel.PublishModeButtonText))
            CoreChanged();
    }
    private void VmChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Saving must come before Render because Render clears _saveEditor and reopens the store
        // for the new project root; the other order would drop unsaved edits.
        if (e.PropertyName is nameof(MainViewModel.SelectedModule) or nameof(MainViewModel.ScriptWorkspacePage) or nameof(MainViewModel.ProjectRoot))
        {
            Guard(() => _saveEditor?.Invoke());
            Render();
        }
    }
    /// <summary>
    /// Many paths throw IOException with a user-facing message on purpose, and it ends up here as
    /// the status text. The empty-state placeholder is used only when there is no content yet;
    /// otherwise the existing page stays visible.
    /// </summary>
    private void Guard(Action action)
    {
        try { action(); }
        catch (Exception ex) { _status.Text = ex.Message; Content ??= AiDialogUi.EmptyState("暂时无法打开工作流", ex.Message); }
    }
    /// <summary>
    /// Bindings are given as property-name strings; ExportGrid reads the same binding path back by
    /// reflection, so each exported column has to be a DataGridTextColumn with a plain Binding.
    /// </summary>
    private static void Column(DataGrid grid, string label, string property, double width = 130)
    {
        grid.Columns.Add(new DataGridTextColumn
        {
            Header = label,
            Binding = new Binding(property),
            Width = new DataGridLength(width),
            ElementStyle = new Style(typeof(TextBlock))
            {
                Setters =
                {
                    new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap),
                    new Setter(FrameworkElement.MarginProperty, new Thickness(4)),
                },
            },
        });
    }
    /// <summary>
    /// Grids are read-only with full-row extended selection: edits happen in the side detail panel,
    /// and multi-selection feeds the "generate selected" button on the design pages.
    /// </summary>
    private DataGrid GridTable()
        => new()
        {
            AutoGenerateColumns = false, CanUserAddRows = false, IsReadOnly = true,
            SelectionMode = DataGridSelectionMode.Extended, SelectionUnit = DataGridSelectionUnit.FullRow,
            MinRowHeight = 44, HeadersVisibility = DataGridHeadersVisibility.Column,
        };
    /// <summary>
    /// Builds the shared page frame: a header with title, phase line and a button bar returned
    /// through out, plus the status strip docked at the bottom. The caller adds its main content
    /// after this returns, so with DockPanel's default LastChildFill that content takes the
    /// remaining space.
    /// </summary>
    private DockPanel Shell(string title, out WrapPanel buttons)
    {
        DockPanel page = new() { Margin = new Thickness(12) };
        StackPanel head = new();
        DockPanel.SetDock(head, System.Windows.Controls.Dock.Top);
        page.Children.Add(head);
        head.Children.Add(AiDialogUi.Heading(title));
        head.Children.Add(AiDialogUi.Label($"{Phase()} · 总Cue永久ID关联 · 图片及设计说明可离线编辑"));
        buttons = new WrapPanel { Margin = new Thickness(0, 8, 0, 6) };
        head.Children.Add(buttons);
        // Refresh flushes the open editor before rebuilding, for the same reason as the automatic
        // refresh path.
        buttons.Children.Add(AiDialogUi.Button("刷新", (_, _) => Guard(() => { _saveEditor?.Invoke(); Render(); }), "SecondaryButton"));
        buttons.Children.Add(AiDialogUi.Button("后台任务", (_, _) => ShowTasks(), "SecondaryButton"));
        buttons.Children.Add(AiDialogUi.Button("AI设置", (_, _) =>
        { new AiSettingsDialog(false) { Owner = Window.GetWindow(this) }.ShowDialog(); }, "SecondaryButton"));
        // The status TextBlock may still sit in the previous page's border; a WPF element can have
        // only one parent, so it is detached before being placed in the new border.
        if (_status.Parent is System.Windows.Controls.Border oldStatus) oldStatus.Child = null;
        Border statusSurface = new() { Background = ThemePalette.Brush("PanelBrush"), Padding = new Thickness(8) };
        statusSurface.Child = _status;
        DockPanel.SetDock(statusSurface, System.Windows.Controls.Dock.Bottom);
        page.Children.Add(statusSurface);
        return page;
    }
    /// <summary>
    /// Performance mode applies as soon as any script is in the Performance stage. Other methods
    /// test the returned label with Contains("演出"), so only the performance label may contain that
    /// word.
    /// </summary>
    private string Phase()
        => _vm?.ScriptAnalysis.Scripts.Any(x => x.WorkflowStage == ScriptWorkflowStage.Performance) == true
            ? "演出编辑／联机模式" : "前期设计模式";
    private void Render()
    {
        // Outside the script-analysis module nothing is rebuilt and the last Content stays.
        if (_vm is null || _vm.SelectedModule != "剧本分析") return;
        Guard(() =>
        {
            // The old editor's controls are about to be discarded, so its save closure is dropped;
            // the new page registers its own.
            _saveEditor = null;
            // With no open project the cue core is null, and the thrown message is shown through
            // Guard.
            _core = _vm.CueMonitor.CueCore ?? throw new IOException("请先打开或创建项目。");
            // The Changed handler is re-hooked only when the core instance differs, so repeated
            // renders do not stack handlers and the handler follows a project switch.
            if (!ReferenceEquals(_observedCore, _core))
            {
                if (_observedCore is not null) _observedCore.Changed -= CoreChanged;
                _observedCore = _core; _core.Changed += CoreChanged;
            }
            // The store is opened for the current ProjectRoot on every render, so changing the
            // project root switches stores as well.
            _store = ProductionWorkflowStore.Open(_vm.ProjectRoot);
            _store.Synchronize(_core, _vm.ScriptAnalysis.Scripts.ToArray());
            // Any page name not listed falls through to the lighting design page.
            Content = _vm.ScriptWorkspacePage switch
            {
                "剧本信息" => Coordination(),
                "人物信息" => CharacterInformation(),
                "总 Cue 表" => Timeline(),
                "舞美设计" => Professional(DesignDiscipline.Scenery),
                "服化设计" => Professional(DesignDiscipline.Costume),
                _ => Professional(DesignDiscipline.Lighting),
            };
        });
    }
    /// <summary>
    /// Maps the store's CueOrder onto core records, dropping ids the core cannot find and cues
    /// pending deletion, so the result can be shorter than CueOrder; Move relies on exactly this
    /// visible subset.
    /// </summary>
    private CueCoreRecord[] Ordered()
        => _store!.Snapshot().CueOrder.Select(_core!.Find).Where(x => x is not null &&
            x.LifecycleStatus != CueLifecycleStatus.DELETED_PENDING).Cast<CueCoreRecord>().ToArray();
    /// <summary>
    /// Lays out table, 6-pixel splitter and detail panel at 1.5 : 1 star. For example, at 1000
    /// pixels wide the 994 remaining pixels split into about 596 for the table and 398 for the
    /// detail, subject to minimums of 320 and 280.
    /// </summary>
    private (Grid Host, ContentControl Detail) Split(UIElement left)
    {
        Grid split = new();
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.5, GridUnitType.Star), MinWidth = 320 });
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6) });
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 280 });
        split.Children.Add(left);
        GridSplitter splitter = new() { Width = 6, HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch };
        Grid.SetColumn(splitter, 1); split.Children.Add(splitter);
        ContentControl detail = new() { Margin = new Thickness(10, 0, 0, 0) };
        Grid.SetColumn(detail, 2); split.Children.Add(detail);
        return (split, detail);
    }
    /// <summary>
    /// Flattened cue for the master table; ToString gives "number · name" because the ListBox
    /// pickers in ChooseCue and ChooseAnalysisRange show rows without an item template.
    /// </summary>
    private sealed record CueRow(string Id, string ActScene, string Number, string Name, string Time,
        string Environment, string Event, string Notes, string Departments)
    { public override string ToString() => $"{Number} · {Name}"; }
    /// <summary>
    /// Property names here have to match the strings that Professional passes to Column, because
    /// those bindings are untyped.
    /// </summary>
    private sealed record DesignRow(string Id, string CueId, string ActScene, string Number, string Name, string Space,
        string Description, string People, string ImageStatus, string Time, string Environment, string EventName);
    /// <summary>
    /// Act and scene are joined with "／", skipping empty parts: Act "1" with Scene "" gives "1".
    /// Departments lists one discipline name per change on this cue, so two lighting changes show
    /// the lighting name twice.
    /// </summary>
    private CueRow Row(CueCoreRecord cue)
    {
        var doc = _store!.Snapshot();
        return new(cue.Wbid, string.Join("／", new[] { cue.Act, cue.Scene }.Where(x => x.Length > 0)),
            cue.CueNumber, cue.LocalName, cue.StoryTime, cue.Environment, cue.EventSummary, cue.Notes,
            string.Join("、", doc.Changes.Where(x => x.CueId == cue.Wbid)
                .Select(x => DisciplineName(x.Discipline))));
    }
    /// <summary>
    /// Any discipline other than Costume or Scenery is named lighting, matching Render's default
    /// branch.
    /// </summary>
    private static string DisciplineName(DesignDiscipline d) => d switch
    { DesignDiscipline.Costume => "服化", DesignDiscipline.Scenery => "舞美", _ => "灯光" };
    private UIElement Coordination()
    {
        // Makes sure a script is selected before the embedded editor appears; it stays null only
        // when there are no scripts.
        _vm!.ScriptAnalysis.SelectedScript ??= _vm.ScriptAnalysis.Scripts.FirstOrDefault();
        DockPanel page = new() { Margin = new Thickness(10) };
        page.Children.Add(ScriptAndTimeline());
        return page;
    }
    private UIElement CharacterInformation()
    {
        DockPanel page = new() { Margin = new Thickness(10) };
        page.Children.Add(People());
        return page;
    }
    private UIElement ScriptAndTimeline()
    {
        // Switches the script view model into project-timeline mode and registers the embedded
        // view's FlushPendingEdits as the save closure, so page switches flush script edits the
        // same way as form edits.
        _vm!.ScriptAnalysis.UseProjectTimeline = true;
        _embeddedScript ??= new ScriptAnalysisView { DataContext = _vm.ScriptAnalysis };
        // The reused view may still be a child of the previous page's panel and cannot have two
        // parents, so it is removed before being returned as the new Content.
        if (_embeddedScript.Parent is Panel oldParent) oldParent.Children.Remove(_embeddedScript);
        _embeddedScript.ConfigureProjectTimeline();
        _saveEditor = _embeddedScript.FlushPendingEdits;
        return _embeddedScript;
    }

    /// <summary>
    /// Character page: a table of people with a detail form built on selection; each form registers
    /// its own Save closure.
    /// </summary>
    private UIElement People()
    {
        DockPanel page = new();
        WrapPanel bar = new(); DockPanel.SetDock(bar, System.Windows.Controls.Dock.Top); page.Children.Add(bar);
        var add = AiDialogUi.Button("新增人物", (_, _) => Guard(() =>
        {
            // Pending edits are flushed before the add, because the Render that follows discards
            // the current form.
            _saveEditor?.Invoke(); _store!.Update(x => x.Characters.Add(new() { Name = "新人物" })); Render();
        }), "SecondaryButton"); bar.Children.Add(add);
        // Queues a portrait job for every character whose portrait cannot be loaded, whether the
        // reference is empty or its file cannot be read.
        bar.Children.Add(AiDialogUi.Button("批量补齐三视图", (_, _) => Guard(() =>
        { _saveEditor?.Invoke(); foreach (var p in _store!.Snapshot().Characters.Where(x => LoadImage(x.PortraitRef) is null)) ProductionTaskQueue.Portrait(_store!, p.Id); _status.Text = "批量三视图已提交后台，每完成一张即保存并显示，缺资料的任务单独标注。"; }), "SecondaryButton"));
        var grid = GridTable();
        Column(grid, "角色", nameof(ProductionCharacter.Name), 130);
        Column(grid, "演员", nameof(ProductionCharacter.Actor), 130);
        Column(grid, "固定外貌", nameof(ProductionCharacter.Appearance), 200);
        Column(grid, "三视图", nameof(ProductionCharacter.PortraitRef), 130);
        Column(grid, "永久人物ID", nameof(ProductionCharacter.Id), 220);
        var contextMenu = new ContextMenu();
        var delete = new MenuItem { Header = "删除人物" };
        // Deletion is refused while any design change still lists this character, so costume
        // character lists keep pointing at existing people.
        delete.Click += (_, _) => Guard(() =>
        {
            if (grid.SelectedItem is not ProductionCharacter person) return;
            if (_store!.Snapshot().Changes.Any(x => x.CharacterIds.Contains(person.Id)))
                throw new IOException("该人物已被服化变化引用，请先解除引用再删除。");
            if (ThemedMessageBox.Show(Window.GetWindow(this), $"删除人物“{person.Name}”？", "删除人物",
                    MessageBoxButton.OKCancel, MessageBoxImage.None) != MessageBoxResult.OK) return;
            // 该编辑器保存闭包绑定已删除的人物；先丢弃旧闭包，避免切换选区时把旧数据重新写回。
            _saveEditor = null;
            // After removal _selectedCharacter still holds the deleted id, so the rebuilt grid
            // falls back to its first row.
            _store.Update(doc => doc.Characters.RemoveAll(x => x.Id == person.Id)); Render();
        });
        contextMenu.Items.Add(delete); grid.ContextMenu = contextMenu;
        // The grid shows the Characters list of the current snapshot; changes reach it only
        // through _store.Update followed by Render.
        grid.ItemsSource = _store!.Snapshot().Characters; var (host, detail) = Split(grid); page.Children.Add(host);
        grid.SelectionChanged += (_, _) =>
        {
            if (grid.SelectedItem is not ProductionCharacter person) return;
            // The previous person's form is saved before the new one is built; that closure still
            // holds the previous text boxes and person id.
            _saveEditor?.Invoke();
            StackPanel form = new(); form.Children.Add(AiDialogUi.Label($"人物ID：{person.Id}"));
            TextBox name = AiDialogUi.Box(person.Name), actor = AiDialogUi.Box(person.Actor),
                appearance = AiDialogUi.Box(person.Appearance, true);
            foreach (var (label, box) in new[] { ("角色名称", name), ("演员", actor), ("固定外貌", appearance) })
            { form.Children.Add(AiDialogUi.Label(label)); form.Children.Add(box); }
            var bitmap = LoadImage(person.PortraitRef);
            form.Children.Add(bitmap is null
                ? AiDialogUi.EmptyState("尚无三视图", "保存固定外貌后生成，或上传已有三视图。")
                : new Image { Source = bitmap, Height = 220, Stretch = System.Windows.Media.Stretch.Uniform });
            // Finds the character by id inside the document passed to Update and copies the three
            // boxes into it; Single requires exactly one match.
            void Save() => _store!.Update(x =>
            {
                var p = x.Characters.Single(a => a.Id == person.Id);
                p.Name = name.Text; p.Actor = actor.Text; p.Appearance = appearance.Text;
            });
            _saveEditor = Save;
            _selectedCharacter = person.Id;
            // Render after saving lets the table show the new name and appearance.
            var update = AiDialogUi.Button("保存人物资料", (_, _) => Guard(() => { Save(); Render(); }), "SecondaryButton");
            var pick = AiDialogUi.Button("上传三视图", (_, _) => Guard(() =>
            {
                // Saved first so typed text survives the Render that follows the file pick.
                Save();
                // Pick calls back only when a file is confirmed; Render runs either way.
                Pick(reference => _store!.Update(x => x.Characters.Single(c => c.Id == person.Id).PortraitRef = reference)); Render();
            }), "SecondaryButton");
            var generate = AiDialogUi.Button("AI生成三视图", (_, _) => Guard(() =>
            {
                Save();
                // Checks the appearance in the saved snapshot, so text just typed counts because
                // Save has already run.
                if (_store!.Snapshot().Characters.Single(x => x.Id == person.Id).Appearance.Trim().Length == 0)
                    throw new IOException("请先填写固定外貌。");
                ProductionTaskQueue.Portrait(_store, person.Id);
                _status.Text = "三视图已提交后台，可继续编辑。";
            }), "PrimaryButton");
            form.Children.Add(update); form.Children.Add(pick); form.Children.Add(generate);
            detail.Content = new ScrollViewer { Content = form };
        };
        // Setting SelectedItem raises SelectionChanged, which builds the form, so the handler has
        // to be attached first. It prefers the remembered character, else the first; with no
        // characters the detail stays empty.
        grid.SelectedItem = grid.Items.Cast<ProductionCharacter>().FirstOrDefault(x => x.Id == _selectedCharacter)
            ?? grid.Items.Cast<ProductionCharacter>().FirstOrDefault();
        return page;
    }
    /// <summary>
    /// Resolves a reference through CueImageAssetStore and decodes the first frame with OnLoad
    /// caching, so the pixels are read before the using block closes the stream; freezing makes the
    /// bitmap read-only. An empty reference or any failure returns null, which callers treat as "no
    /// image".
    /// </summary>
    private BitmapSource? LoadImage(string imageRef)
    {
        try
        {
            if (imageRef.Length == 0) return null;
            using var stream = File.OpenRead(new CueImageAssetStore(_store!.Root).FullPath(imageRef));
            var image = BitmapDecoder.Create(stream, BitmapCreateOptions.None,
                BitmapCacheOption.OnLoad).Frames[0];
            image.Freeze();
            return image;
        }
        catch { return null; }
    }
    private void Pick(Action<string> use)
    {
        // Only png, jpg, jpeg and bmp files are offered; the chosen file is copied into the asset
        // store and the returned reference is passed on, while cancelling changes nothing.
        OpenFileDialog dialog = new() { Filter = "图片|*.png;*.jpg;*.jpeg;*.bmp" };
        if (dialog.ShowDialog(Window.GetWindow(this)) == true)
            use(new CueImageAssetStore(_store!.Root).AddFile(dialog.FileName));
    }
    /// <summary>
    /// Master cue table in store order, with a read-only summary of each discipline's effective
    /// state for the selected cue.
    /// </summary>
    private UIElement Timeline()
    {
        DockPanel page = Shell("总 Cue 表", out var buttons);
        DataGrid grid = GridTable();
        Column(grid, "幕／场", nameof(CueRow.ActScene), 160);
        Column(grid, "Cue编号", nameof(CueRow.Number), 100);
        Column(grid, "事件", nameof(CueRow.Name), 240);
        Column(grid, "涉及专业", nameof(CueRow.Departments), 160);
        grid.ItemsSource = Ordered().Select(Row).ToArray();
        var (host, detail) = Split(grid); page.Children.Add(host);
        grid.SelectionChanged += (_, _) =>
        {
            if (grid.SelectedItem is not CueRow row) return;
            // Remembered for Move, AddTimelineCue, Structure and ChooseAnalysisRange, which all
            // act on the selected cue.
            _selectedCue = row.Id;
            var panel = new StackPanel();
            panel.Children.Add(AiDialogUi.Heading($"{row.Number} · {row.Name}"));
            panel.Children.Add(AiDialogUi.Label($"永久Cue ID：{row.Id}\n时间：{row.Time}\n环境：{row.Environment}\n事件：{row.Event}"));
            foreach (DesignDiscipline d in Enum.GetValues<DesignDiscipline>())
            {
                // Asks the store, for each discipline, which change applies at this cue; null is
                // shown as no effective state.
                var change = _store!.Effective(row.Id, d, _core);
                panel.Children.Add(AiDialogUi.Label($"{DisciplineName(d)}：{(change is null ? "尚无有效状态" :
                    change.Name + "\n" + change.Description + "\n采用图：" + (change.AdoptedImageRef.Length > 0 ? "已设置" : "未设置"))}"));
            }
            detail.Content = new ScrollViewer { Content = panel };
        };
        // Reselects the remembered cue after a rebuild, else the first row; SelectionChanged then
        // fills the detail.
        grid.SelectedItem = grid.Items.Cast<CueRow>().FirstOrDefault(x => x.Id == _selectedCue)
            ?? grid.Items.Cast<CueRow>().FirstOrDefault();
        buttons.Children.Add(AiDialogUi.Button("新增／插入Cue", (_, _) => AddTimelineCue(), "SecondaryButton"));
        // Delete and renumber run through Structure, which first selects the same cue in the
        // script view model so those commands act on it.
        buttons.Children.Add(AiDialogUi.Button("删除Cue", (_, _) => Structure(() => _vm!.ScriptAnalysis.DeleteCueCommand.Execute(null)), "SecondaryButton"));
        buttons.Children.Add(AiDialogUi.Button("批量改号", (_, _) => Structure(ShowRenumber), "SecondaryButton"));
        buttons.Children.Add(AiDialogUi.Button("导出Excel", (_, _) => ExportGrid(grid, "总Cue表"), "SecondaryButton"));
        // Moving only reorders the store's CueOrder and is refused in the performance phase.
        buttons.Children.Add(AiDialogUi.Button("上移", (_, _) => Move(-1), "SecondaryButton"));
        buttons.Children.Add(AiDialogUi.Button("下移", (_, _) => Move(1), "SecondaryButton"));
        return page;
    }

    /// <summary>总Cue结构修改必须受同一个联机门禁保护，并复用脚本分析的同步服务。</summary>
    private void SelectLegacyCue()
    {
        // The script-analysis commands act on that view model's own selection, so the selected cue
        // and its owning script, found by ScriptId, are made current there; a cue without a script
        // stops with a message.
        var cue = _core!.Find(_selectedCue) ?? throw new IOException("请先选中总Cue。");
        var script = _vm!.ScriptAnalysis.Scripts.FirstOrDefault(x => x.Id == cue.ScriptId)
            ?? throw new IOException("该Cue未关联剧本，请先在剧本导入页关联。");
        _vm.ScriptAnalysis.SelectedScript = script;
        _vm.ScriptAnalysis.SelectCueFromScript(cue.Wbid);
    }
    /// <summary>
    /// In the performance phase structural changes need a connected console. The status hint is set
    /// after the command returns, because the command's effect can arrive later and is then shown
    /// by Refresh.
    /// </summary>
    private void Structure(Action action)
        => Guard(() =>
        {
            if (Phase().Contains("演出") && !_vm!.IsConnected) throw new IOException("项目已发布，请连接MA2控台后再修改总Cue结构。");
            SelectLegacyCue();
            action();
            _status.Text = "操作通过现有Cue与控台同步服务执行，完成后点击刷新查看。";
        });
    /// <summary>
    /// Swaps the selected cue with its neighbour in the visible order; delta is -1 for up and 1 for
    /// down.
    /// </summary>
    private void Move(int delta)
        => Guard(() =>
        {
            if (Phase().Contains("演出")) throw new IOException("演出阶段请通过联机Cue排序／批量改号同步结构。");
            var ids = Ordered().Select(x => x.Wbid).ToList();
            // For example, with ids [A,B,C], B selected and delta -1, index is 1 and target 0,
            // giving [B,A,C]; an unselected cue or a move past either end returns without change.
            int index = ids.IndexOf(_selectedCue), target = index + delta;
            if (index < 0 || target < 0 || target >= ids.Count) return;
            (ids[index], ids[target]) = (ids[target], ids[index]);
            // Writes the new order back only into CueOrder slots holding visible ids, in sequence,
            // so hidden entries keep their positions: CueOrder [A,X,B,C] with X hidden and ids
            // [B,A,C] becomes [B,X,A,C].
            _store!.Update(x => { var live = ids.ToHashSet(); int position = 0;
                for (int i = 0; i < x.CueOrder.Count; i++) if (live.Contains(x.CueOrder[i])) x.CueOrder[i] = ids[position++]; }); Render();
        });
    /// <summary>
    /// One table per design discipline, listing that discipline's changes in cue order, with an
    /// editor for the selected change.
    /// </summary>
    private UIElement Professional(DesignDiscipline discipline)
    {
        DockPanel page = Shell(DisciplineName(discipline) + "设计", out var buttons);
        var doc = _store!.Snapshot();
        // Option keys are the discipline's enum name plus a suffix, such as "Lighting.time"; a
        // missing key reads as false, so the extra columns start hidden.
        bool showTime = doc.DisplayOptions.GetValueOrDefault(discipline + ".time");
        bool showEnvironment = doc.DisplayOptions.GetValueOrDefault(discipline + ".environment");
        DataGrid grid = GridTable();
        Column(grid, "幕／场", "ActScene", 140);
        Column(grid, "Cue编号", "Number", 90);
        Column(grid, "名称", "Name", 160);
        // Column sets differ per discipline; lighting reuses the Space column for the console cue
        // name, which the row builder fills from cue.CueName.
        if (discipline == DesignDiscipline.Scenery) Column(grid, "场景／空间", "Space", 180);
        if (discipline == DesignDiscipline.Costume) Column(grid, "当前在场人物", "People", 180);
        if (discipline == DesignDiscipline.Lighting)
        {
            Column(grid, "控台Cue名称", "Space", 180);
            Column(grid, "事件名称", "EventName", 160);
        }
        Column(grid, "设计说明", "Description", 220);
        Column(grid, "效果图", "ImageStatus", 100);
        if (showTime) Column(grid, "时间", "Time", 130);
        if (showEnvironment) Column(grid, "环境", "Environment", 130);
        // Walks visible cues in order and, for each, its changes in this discipline, so a change
        // whose cue is not visible gets no row. Image status is adopted when AdoptedImageRef is
        // set, pending when any version exists, otherwise "未生成", the value the fill buttons filter
        // on. Unknown character ids show as an unknown-person label.
        grid.ItemsSource = Ordered().SelectMany(cue =>
            doc.Changes.Where(x => x.CueId == cue.Wbid && x.Discipline == discipline)
                .Select(x => new DesignRow(x.Id, cue.Wbid, Row(cue).ActScene, cue.CueNumber, x.Name,
                    discipline == DesignDiscipline.Lighting ? cue.CueName : x.Space, x.Description,
                    string.Join("、", x.CharacterIds.Select(id => doc.Characters.FirstOrDefault(p => p.Id == id)?.Name ?? "未知人物")),
                    x.AdoptedImageRef.Length > 0 ? "已采用" : x.Images.Count > 0 ? "待采用" : "未生成", cue.StoryTime, cue.Environment, cue.LocalName))).ToArray();
        var (host, detail) = Split(grid); page.Children.Add(host);
        grid.SelectionChanged += (_, _) =>
        {
            if (grid.SelectedItem is not DesignRow row) return;
            // The previous editor is flushed and dropped before the new one registers, and both
            // the cue and the change ids are remembered.
            _saveEditor?.Invoke(); _saveEditor = null; _selectedCue = row.CueId; _selectedChange = row.Id;
            detail.Content = DesignEditor(_store!.Snapshot().Changes.Single(x => x.Id == row.Id));
        };
        grid.SelectedItem = grid.Items.Cast<DesignRow>().FirstOrDefault(x => x.Id == _selectedChange)
            ?? grid.Items.Cast<DesignRow>().FirstOrDefault();
        // An empty table shows guidance in the detail pane instead of a blank panel.
        if (grid.Items.Count == 0) detail.Content = AiDialogUi.EmptyState("尚无专业变化Cue", "新增变化并引用总Cue，或让AI从总Cue中提取变化点。");
        buttons.Children.Add(AiDialogUi.Button("新增总Cue", (_, _) => AddTimelineCue(), "SecondaryButton"));
        buttons.Children.Add(AiDialogUi.Button("导出Excel", (_, _) => ExportGrid(grid, DisciplineName(discipline) + "设计"), "SecondaryButton"));
        // A cancelled or empty pick adds nothing; the new change's id becomes the selection so the
        // rebuilt table opens it.
        buttons.Children.Add(AiDialogUi.Button("新增变化", (_, _) => Guard(() =>
        { _saveEditor?.Invoke(); var cue = ChooseCue(); if (cue is null) return; _selectedChange = _store!.AddChange(cue, discipline).Id; Render(); }), "PrimaryButton"));
        buttons.Children.Add(AiDialogUi.Button("删除变化", (_, _) => Guard(() =>
        {
            if (grid.SelectedItem is not DesignRow row) return;
            if (ThemedMessageBox.Show(Window.GetWindow(this), "删除这条专业变化？总Cue保留，后续自动沿用前一个有效状态。",
                "删除专业变化", MessageBoxButton.OKCancel, MessageBoxImage.None) != MessageBoxResult.OK) return;
            _store!.Update(x => x.Changes.RemoveAll(a => a.Id == row.Id)); Render();
        }), "SecondaryButton"));
        // A null range means the dialog was cancelled, and nothing is queued.
        buttons.Children.Add(AiDialogUi.Button("AI提取变化Cue", (_, _) => Guard(() =>
        { _saveEditor?.Invoke(); var ids = ChooseAnalysisRange(); if (ids is not null) { ProductionAnalysisService.Analyze(_store!, _core!, discipline, ids); _status.Text = "分析已提交后台，完成后到任务中查看初稿。"; } }), "SecondaryButton"));
        buttons.Children.Add(AiDialogUi.Button("生成选中效果图", (_, _) => Guard(() =>
        { _saveEditor?.Invoke(); foreach (var row in grid.SelectedItems.Cast<DesignRow>()) ProductionTaskQueue.Image(_store!, _core!, _store!.Snapshot().Changes.Single(x => x.Id == row.Id)); _status.Text = "已提交选中项，单项失败会标注并继续后续任务。"; }), "SecondaryButton"));
        // Queues the first 5 or 10 rows in table order whose status is still "未生成"; rows with
        // pending or adopted images are skipped.
        foreach (var count in new[] { 5, 10 })
            buttons.Children.Add(AiDialogUi.Button($"补齐前{count}张", (_, _) => Guard(() =>
            { _saveEditor?.Invoke(); foreach (var row in grid.Items.Cast<DesignRow>().Where(x => x.ImageStatus == "未生成").Take(count)) ProductionTaskQueue.Image(_store!, _core!, _store!.Snapshot().Changes.Single(x => x.Id == row.Id)); _status.Text = "已提交后台，可继续切换页面与编辑。"; }), "SecondaryButton"));
        // Each checkbox writes its display option and re-renders so the columns are rebuilt;
        // isTime picks the ".time" or ".environment" key.
        foreach (var (label, isOn, isTime) in new[] { ("显示时间", showTime, true), ("显示环境", showEnvironment, false) })
        {
            var check = new CheckBox
            {
                Content = label,
                IsChecked = isOn,
                Margin = new Thickness(8),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            };
            check.Click += (_, _) =>
            {
                _saveEditor?.Invoke();
                _store!.Update(doc => doc.DisplayOptions[discipline + (isTime ? ".time" : ".environment")] = check.IsChecked == true);
                Render();
            };
            buttons.Children.Add(check);
        }
        // Lighting only: publish and validate first select the matching cue in the script view
        // model, while GO+ and GO− run their commands directly without changing the selection.
        if (discipline == DesignDiscipline.Lighting)
        {
            buttons.Children.Add(AiDialogUi.Button(_vm!.ScriptAnalysis.PublishModeButtonText,
                (_, _) => Guard(() =>
                {
                    SelectLegacyCue();
                    _vm.ScriptAnalysis.PublishScriptCommand.Execute(null);
                }), "PrimaryButton"));
            buttons.Children.Add(AiDialogUi.Button("校验控台", (_, _) => Guard(() =>
            {
                SelectLegacyCue();
                _vm.ScriptAnalysis.ValidatePerformanceSequenceCommand.Execute(null);
            }), "SecondaryButton"));
            buttons.Children.Add(AiDialogUi.Button("GO+", (_, _) => _vm.ScriptAnalysis.GoPlusCommand.Execute(null), "SecondaryButton"));
            buttons.Children.Add(AiDialogUi.Button("GO−", (_, _) => _vm.ScriptAnalysis.GoMinusCommand.Execute(null), "SecondaryButton"));
        }
        return page;
    }
    /// <summary>
    /// Modal picker. Confirming sets DialogResult, which closes the window; it returns the selected
    /// row's id, or null when closed or when nothing was selected.
    /// </summary>
    private string? ChooseCue()
    {
        Window window = new() { Owner = Window.GetWindow(this) };
        AiDialogUi.Theme(window, "选择总Cue变化点", 650, 520);
        DockPanel page = new() { Margin = new Thickness(16) }; window.Content = page;
        var confirm = AiDialogUi.Button("引用选中Cue", (_, _) => { window.DialogResult = true; }, "PrimaryButton");
        DockPanel.SetDock(confirm, System.Windows.Controls.Dock.Bottom); page.Children.Add(confirm);
        ListBox list = new() { ItemsSource = Ordered().Select(Row) };
        page.Children.Add(list);
        // Returns null when the dialog is closed, or when it is confirmed with no row selected.
        return window.ShowDialog() == true ? (list.SelectedItem as CueRow)?.Id : null;
    }
    /// <summary>
    /// Scope index 0 means all visible cues, 1 the selected cue's act, 2 its act and scene, 3 the
    /// cue alone, and 4 the rows ticked in the list, which is read only for index 4.
    /// </summary>
    private string[]? ChooseAnalysisRange()
    {
        Window window = new() { Owner = Window.GetWindow(this) };
        AiDialogUi.Theme(window, "选择AI分析范围", 620, 600);
        StackPanel page = new() { Margin = new Thickness(18) };
        window.Content = page;
        ComboBox scope = new() { ItemsSource = new[] { "整部剧本／全部总Cue", "当前Cue所在幕", "当前Cue所在场", "当前Cue", "选择多个总Cue" }, SelectedIndex = 0 };
        var list = new ListBox
        {
            ItemsSource = Ordered().Select(Row).ToArray(),
            SelectionMode = SelectionMode.Multiple,
            Height = 260,
            Margin = new Thickness(0, 8, 0, 8),
        };
        page.Children.Add(scope);
        page.Children.Add(list);
        page.Children.Add(AiDialogUi.Label("按幕／场选择以总Cue已有信息为准，不重新划分剧本。"));
        page.Children.Add(AiDialogUi.Button("提交后台分析", (_, _) => { window.DialogResult = true; }, "PrimaryButton"));
        if (window.ShowDialog() != true) return null;
        // With multi-select, confirming with nothing ticked ends in an error instead of an empty
        // range.
        if (scope.SelectedIndex == 4)
        {
            var ids = list.SelectedItems.Cast<CueRow>().Select(x => x.Id).ToArray();
            return ids.Length == 0 ? throw new IOException("请选中至少一个总Cue。") : ids;
        }
        var cues = Ordered();
        var current = _core!.Find(_selectedCue);
        // Scopes 1 to 3 are relative to the selected cue, so they need one; scope 0 does not.
        if (scope.SelectedIndex > 0 && current is null) throw new IOException("请先选中一个Cue。");
        // For example, if the selected cue has Act "2" and Scene "1", scope 1 returns every
        // visible cue whose Act is "2" and scope 2 narrows to Scene "1"; both use exact string
        // comparison.
        return cues.Where(x => scope.SelectedIndex switch
        {
            0 => true,
            1 => x.Act == current!.Act,
            2 => x.Act == current!.Act && x.Scene == current.Scene,
            _ => x.Wbid == current!.Wbid,
        }).Select(x => x.Wbid).ToArray();
    }
    /// <summary>
    /// Scenery needs no portraits. Costume checks its own characters, and any other discipline
    /// checks the costume change in effect at the same cue. The first listed character without a
    /// loadable portrait is selected, the character page is opened and false is returned; no
    /// costume change, or every portrait present, returns true.
    /// </summary>
    private bool RequirePortraits(ProfessionalChange row)
    {
        if (row.Discipline == DesignDiscipline.Scenery) return true;
        var costume = row.Discipline == DesignDiscipline.Costume
            ? row
            : _store!.Effective(row.CueId, DesignDiscipline.Costume, _core);
        var person = _store!.Snapshot().Characters
            .FirstOrDefault(x => costume?.CharacterIds.Contains(x.Id) == true && LoadImage(x.PortraitRef) is null);
        if (person is null) return true;
        _selectedCharacter = person.Id;
        // Set before switching modules so the character grid selects this person when it is
        // rendered.
        _vm!.SelectModuleCommand.Execute("人物信息");
        ThemedMessageBox.Show(Window.GetWindow(this),
            $"人物“{person.Name}”缺少有效三视图，已跳转人物信息并选中。请先上传或生成并采用三视图，再返回专业设计生成效果图。",
            "需要人物三视图", MessageBoxButton.OK, MessageBoxImage.Information);
        return false;
    }
    /// <summary>
    /// Detail editor for one design change; registers Save as the flush closure and rebuilds the
    /// page after each action.
    /// </summary>
    private UIElement DesignEditor(ProfessionalChange row)
    {
        StackPanel panel = new();
        // The cue is assumed to exist because Professional lists only changes whose cue is
        // visible.
        CueCoreRecord cue = _core!.Find(row.CueId)!;
        panel.Children.Add(AiDialogUi.Heading($"{cue.CueNumber} · {DisciplineName(row.Discipline)}"));
        panel.Children.Add(AiDialogUi.Label($"事件：{cue.LocalName}\n时间：{cue.StoryTime}\n环境：{cue.Environment}"));
        if (row.Discipline == DesignDiscipline.Lighting)
        {
            panel.Children.Add(AiDialogUi.Label("控台Cue名称"));
            var consoleName = AiDialogUi.Box(cue.CueName);
            panel.Children.Add(consoleName);
            // This handler is async, so it catches its own exceptions instead of going through
            // Guard; the name is saved through the script view model after selecting that cue, and
            // the page is rebuilt only when the save reports success.
            panel.Children.Add(AiDialogUi.Button("保存控台名称", async (_, _) =>
            {
                try
                {
                    SelectLegacyCue();
                    var manual = _vm!.ScriptAnalysis.SelectedCue!;
                    manual.ConsoleName = consoleName.Text;
                    bool saved = await _vm.ScriptAnalysis.SaveCueRowAsync(manual, true);
                    _status.Text = _vm.ScriptAnalysis.Status;
                    if (saved) Render();
                }
                catch (Exception ex) { _status.Text = ex.Message; }
            }, "SecondaryButton"));
        }
        panel.Children.Add(AiDialogUi.Label("名称")); TextBox name = AiDialogUi.Box(row.Name); panel.Children.Add(name);
        // Stays null except for scenery, and then Save keeps the stored Space.
        TextBox? space = null;
        if (row.Discipline == DesignDiscipline.Scenery)
        { panel.Children.Add(AiDialogUi.Label("场景／空间描述")); space = AiDialogUi.Box(row.Space, true); panel.Children.Add(space); }
        panel.Children.Add(AiDialogUi.Label("设计说明")); TextBox description = AiDialogUi.Box(row.Description, true); panel.Children.Add(description);
        List<(CheckBox Box, string Id)> people = [];
        if (row.Discipline == DesignDiscipline.Costume)
        {
            panel.Children.Add(AiDialogUi.Label("当前在场人物（全部不选表示空台）"));
            foreach (var p in _store!.Snapshot().Characters)
            {
                var box = new CheckBox { Content = p.Name + " · " + p.Actor, IsChecked = row.CharacterIds.Contains(p.Id), Margin = new Thickness(3) };
                panel.Children.Add(box); people.Add((box, p.Id));
            }
        }
        // Writes and increments Revision only when name, space, description or characters differ
        // from the stored values, so flushing an untouched editor leaves Revision unchanged.
        void Save() => _store!.Update(doc =>
        {
            var target = doc.Changes.Single(x => x.Id == row.Id);
            // Costume takes the ticked boxes in character-list order, other disciplines keep the
            // stored ids: boxes A ticked and B not give [A], and against a stored [A,B]
            // SequenceEqual fails and Revision rises by one.
            var ids = row.Discipline == DesignDiscipline.Costume ? people.Where(x => x.Box.IsChecked == true).Select(x => x.Id).ToList() : target.CharacterIds;
            if (target.Name != name.Text || target.Space != (space?.Text ?? target.Space) || target.Description != description.Text || !target.CharacterIds.SequenceEqual(ids))
            { target.Name = name.Text; target.Space = space?.Text ?? target.Space; target.Description = description.Text; target.CharacterIds = ids; target.Revision++; }
        });
        _saveEditor = Save;
        WrapPanel buttons = new(); panel.Children.Add(buttons);
        buttons.Children.Add(AiDialogUi.Button("保存设计", (_, _) => Guard(() => { Save(); Render(); }), "SecondaryButton"));
        buttons.Children.Add(AiDialogUi.Button("AI生成效果图", (_, _) => Guard(() =>
        {
            Save();
            // Reread after Save so the portrait check and the queued job see the saved text.
            var saved = _store!.Snapshot().Changes.Single(x => x.Id == row.Id);
            if (!RequirePortraits(saved)) return;
            ProductionTaskQueue.Image(_store, _core!, saved); _status.Text = "图片已提交后台，完成后刷新查看版本。";
        }), "PrimaryButton"));
        // Uploaded images become new versions labelled as manual uploads; none is adopted
        // automatically.
        buttons.Children.Add(AiDialogUi.Button("选择图片", (_, _) => Guard(() => { Save(); Pick(reference => _store!.Update(doc =>
            doc.Changes.Single(x => x.Id == row.Id).Images.Add(new() { ImageRef = reference, Label = "手动上传" }))); Render(); }), "SecondaryButton"));
        buttons.Children.Add(AiDialogUi.Button("粘贴图片", (_, _) => Guard(() => { Save();
            // With no image on the clipboard the throw is reported through Guard; otherwise the
            // bitmap is stored as an asset and added as a version.
            var image = Clipboard.GetImage() ?? throw new IOException("剪贴板没有图片。"); string reference = new CueImageAssetStore(_store!.Root).AddBitmap(image);
            _store!.Update(doc => doc.Changes.Single(x => x.Id == row.Id).Images.Add(new() { ImageRef = reference, Label = "手动上传" })); Render(); }), "SecondaryButton"));
        // Reference images are kept in ReferenceRefs, a separate list from the versions.
        buttons.Children.Add(AiDialogUi.Button("添加参考图", (_, _) => Guard(() => { Save(); Pick(reference => _store!.Update(doc => doc.Changes.Single(x => x.Id == row.Id).ReferenceRefs.Add(reference))); Render(); }), "SecondaryButton"));
        foreach (var reference in row.ReferenceRefs)
        {
            WrapPanel refPanel = new(); panel.Children.Add(refPanel);
            refPanel.Children.Add(AiDialogUi.Label(Path.GetFileName(reference)));
            refPanel.Children.Add(AiDialogUi.Button("移除参考", (_, _) => Guard(() => { Save(); _store!.Update(doc => doc.Changes.Single(x => x.Id == row.Id).ReferenceRefs.Remove(reference)); Render(); }), "SecondaryButton"));
        }
        if (row.Images.Count == 0) panel.Children.Add(AiDialogUi.EmptyState("尚无效果图", "生成、上传或粘贴图片后，可选择某一版本为当前采用。"));
        // Appears only when something was deleted; it moves the most recently deleted version back
        // into Images but does not re-adopt it.
        if (row.DeletedImages.Count > 0) buttons.Children.Add(AiDialogUi.Button("恢复最近删除图片", (_, _) => Guard(() => { Save(); _store!.Update(doc =>
        { var target = doc.Changes.Single(x => x.Id == row.Id); var image = target.DeletedImages.Last(); target.DeletedImages.Remove(image); target.Images.Add(image); }); Render(); }), "SecondaryButton"));
        // Versions are listed newest first; each label shows local time as month-day hour:minute
        // and marks the adopted version.
        foreach (var version in row.Images.OrderByDescending(x => x.CreatedUtc))
        {
            panel.Children.Add(AiDialogUi.Label($"{version.Label} · {version.CreatedUtc.ToLocalTime():MM-dd HH:mm}" + (row.AdoptedImageId == version.Id ? " · 当前采用" : "")));
            BitmapSource? bitmap = LoadImage(version.ImageRef);
            panel.Children.Add(new Image { Source = bitmap, Height = 240, Stretch = System.Windows.Media.Stretch.Uniform });
            WrapPanel actions = new();
            panel.Children.Add(actions);
            // Adopting records the version id and bumps Revision so the change is seen as
            // modified.
            actions.Children.Add(AiDialogUi.Button("设为当前采用", (_, _) => Guard(() =>
            {
                Save(); _store!.Update(doc =>
                { var target = doc.Changes.Single(x => x.Id == row.Id); target.AdoptedImageId = version.Id; target.Revision++; }); Render();
            }), "SecondaryButton"));
            actions.Children.Add(AiDialogUi.Button("全屏", (_, _) =>
            {
                Window full = new() { Owner = Window.GetWindow(this), WindowState = WindowState.Maximized,
                    Content = new Image { Source = bitmap, Stretch = System.Windows.Media.Stretch.Uniform } };
                AiDialogUi.Theme(full, "效果图", 1000, 750); full.Show();
            }, "SecondaryButton"));
            // Deleting moves the version into DeletedImages so it can be restored, clears adoption
            // if this version was adopted, and bumps Revision.
            actions.Children.Add(AiDialogUi.Button("删除此版本", (_, _) => Guard(() => { Save(); _store!.Update(doc =>
            {
                var target = doc.Changes.Single(x => x.Id == row.Id);
                target.DeletedImages.Add(target.Images.Single(x => x.Id == version.Id));
                target.Images.RemoveAll(x => x.Id == version.Id);
                if (target.AdoptedImageId == version.Id) target.AdoptedImageId = "";
                target.Revision++;
            }); Render(); }), "SecondaryButton"));
        }
        return new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    /// <summary>导出当前用户看见的表格快照。</summary>
    private void ExportGrid(DataGrid grid, string title)
        => Guard(() =>
        {
            // Flushes the open editor first; the rows exported are the grid's Items as last
            // rendered, with its current columns in their current order.
            _saveEditor?.Invoke();
            SaveFileDialog dialog = new() { Filter = "Excel工作簿|*.xlsx", FileName = title + ".xlsx" };
            if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
            var columns = grid.Columns.OfType<DataGridTextColumn>().ToArray();
            string[] headers = columns.Select(x => x.Header?.ToString() ?? "").ToArray();
            // Each cell reads the property named by the column's binding path through reflection
            // and uses its ToString; a missing property or null value becomes an empty string.
            string[][] rows = grid.Items.Cast<object>().Select(row => columns.Select(col =>
                row.GetType().GetProperty(((Binding)col.Binding!).Path.Path)?.GetValue(row)?.ToString() ?? "").ToArray()).ToArray();
            // Pixel widths are divided by 7 with a floor of 12: a 240-pixel column gives about
            // 34.3, 100 gives about 14.3 and 70 gives 12.
            double[] widths = columns.Select(x => Math.Max(12, x.Width.Value / 7)).ToArray();
            CueTableExcelExporter.Export(dialog.FileName, new(headers, rows, widths));
            _status.Text = $"已导出 {rows.Length} 条记录。";
        });

    /// <summary>
    /// In the performance phase the add goes through Structure to the script command; otherwise the
    /// user gives a number and a name, the event is created through the script view model, the
    /// store is resynchronized and the new id is placed after the selected cue.
    /// </summary>
    private void AddTimelineCue()
        => Guard(() =>
        {
            _saveEditor?.Invoke();
            if (Phase().Contains("演出"))
            {
                Structure(() => _vm!.ScriptAnalysis.AddCueCommand.Execute(null));
                return;
            }
            if (_vm!.ScriptAnalysis.SelectedScript is null)
                _vm.ScriptAnalysis.SelectedScript = _vm.ScriptAnalysis.Scripts.FirstOrDefault();
            Window dialog = new() { Owner = Window.GetWindow(this) };
            AiDialogUi.Theme(dialog, "新增总Cue", 520, 330);
            StackPanel page = new() { Margin = new Thickness(18) };
            dialog.Content = page;
            var current = _core!.Find(_selectedCue);
            // Proposes the selected cue's number plus 0.1 in the invariant culture: "3" becomes
            // "3.1", and "3.10" becomes "3.20" because decimal keeps the larger scale; with no
            // selection it is "1". A number that does not parse as decimal ends in Guard.
            TextBox numberBox = AiDialogUi.Box(current is null ? "1" :
                (decimal.Parse(current.CueNumber, CultureInfo.InvariantCulture)
                + 0.1m).ToString(CultureInfo.InvariantCulture));
            TextBox nameBox = AiDialogUi.Box("新增事件");
            page.Children.Add(AiDialogUi.Label("显示Cue编号")); page.Children.Add(numberBox);
            page.Children.Add(AiDialogUi.Label("事件名称")); page.Children.Add(nameBox);
            page.Children.Add(AiDialogUi.Button("新增", (_, _) =>
            { dialog.DialogResult = true; }, "PrimaryButton"));
            if (dialog.ShowDialog() != true) return;
            string id = _vm.ScriptAnalysis.CreateProductionEvent(numberBox.Text, nameBox.Text, _selectedCue);
            // Synchronizing first makes the new id present in CueOrder; the update then moves it
            // wherever it landed, so [A,B,C,N] with A selected becomes [A,N,B,C], and an unknown
            // selection puts it last.
            _store!.Synchronize(_core, _vm.ScriptAnalysis.Scripts.ToArray());
            _store.Update(doc =>
            {
                // Removed before reinserting so the id appears only once.
                doc.CueOrder.Remove(id);
                int current = doc.CueOrder.IndexOf(_selectedCue);
                doc.CueOrder.Insert(current < 0 ? doc.CueOrder.Count : current + 1, id);
            });
            _selectedCue = id;
            Render();
        });

    /// <summary>
    /// Two paths: pre-production renumbers every visible cue in store order through the cue core,
    /// while performance previews and runs the script view model's batch renumbering for the
    /// selected script.
    /// </summary>
    private void ShowRenumber()
    {
        // The performance path needs the matching script selected up front; a failure here leaves
        // ShowRenumber before the dialog opens.
        if (Phase().Contains("演出")) SelectLegacyCue();
        Window dialog = new() { Owner = Window.GetWindow(this) };
        AiDialogUi.Theme(dialog, "重新整理Cue编号", 520, 350);
        StackPanel page = new() { Margin = new Thickness(18) };
        dialog.Content = page;
        page.Children.Add(AiDialogUi.Label("当前剧本Cue按现有顺序重新编号；永久ID和各专业关联保留。"));
        TextBox start = AiDialogUi.Box("1"), step = AiDialogUi.Box("1");
        page.Children.Add(AiDialogUi.Label("起始编号")); page.Children.Add(start);
        page.Children.Add(AiDialogUi.Label("步长")); page.Children.Add(step);
        page.Children.Add(AiDialogUi.Button("预览并执行", async (_, _) =>
        {
            try
            {
                if (!Phase().Contains("演出"))
                {
                    // Start and step are passed as raw text; any parse or renumber error is caught
                    // below and shown in a message box on the dialog.
                    string[] ids = Ordered().Select(x => x.Wbid).ToArray();
                    if (ThemedMessageBox.Show(dialog, $"按总时间线顺序重新编号全部 {ids.Length} 条Cue，永久ID与专业关联保留。",
                        "确认重新编号", MessageBoxButton.OKCancel, MessageBoxImage.None) != MessageBoxResult.OK) return;
                    _core!.RenumberProductionTimeline(ids, start.Text, step.Text);
                    dialog.Close(); Render(); return;
                }
                // Only cues whose record SequenceNumber matches the selected script's are
                // previewed, and the preview list is what gets confirmed and run.
                var preview = _vm!.ScriptAnalysis.PreviewBatchRenumber(
                    _vm.ScriptAnalysis.Cues.Where(x => x.Record.SequenceNumber == _vm.ScriptAnalysis.SelectedScript!.SequenceNumber)
                        .Select(x => x.Record.Wbid).ToArray(), start.Text, step.Text);
                if (ThemedMessageBox.Show(dialog, string.Join("\n", preview.Select(x => x.ToString())), "确认改号",
                    MessageBoxButton.OKCancel, MessageBoxImage.None) != MessageBoxResult.OK) return;
                await _vm.ScriptAnalysis.ExecuteBatchRenumberAsync(preview);
                dialog.Close(); Render();
            }
            catch (Exception ex) { ThemedMessageBox.Show(dialog, ex.Message, "改号未完成"); }
        }, "SecondaryButton"));
        dialog.ShowDialog();
    }

    /// <summary>
    /// Non-modal queue window for this project. Store and core are copied into locals so its
    /// handlers keep acting on this project even after the view renders another one.
    /// </summary>
    public void ShowTasks()
    {
        if (_store is null || _core is null) return;
        var store = _store; var core = _core;
        Window window = new() { Owner = Window.GetWindow(this) };
        AiDialogUi.Theme(window, "专业AI后台队列", 900, 580);
        DockPanel page = new() { Margin = new Thickness(16) }; window.Content = page;
        WrapPanel bar = new(); DockPanel.SetDock(bar, System.Windows.Controls.Dock.Top); page.Children.Add(bar);
        DataGrid grid = GridTable();
        Column(grid, "任务", nameof(ProductionTask.Title), 260);
        Column(grid, "状态", nameof(ProductionTask.Status), 110);
        Column(grid, "说明", nameof(ProductionTask.Detail), 380);
        // Filtering by Root shows only this project's jobs from the shared queue.
        var tasks = new System.Windows.Data.ListCollectionView(ProductionTaskQueue.Tasks);
        tasks.Filter = x => ((ProductionTask)x).Root == store.Root;
        grid.ItemsSource = tasks;
        // Concurrency is offered as 1 to 3; a cleared selection falls back to 2.
        ComboBox concurrent = new() { ItemsSource = new[] { 1, 2, 3 }, SelectedItem = ProductionTaskQueue.Concurrency, Width = 65, Margin = new Thickness(6) };
        concurrent.SelectionChanged += (_, _) => ProductionTaskQueue.Concurrency = (int)(concurrent.SelectedItem ?? 2);
        bar.Children.Add(AiDialogUi.Label("同时生成")); bar.Children.Add(concurrent);
        bar.Children.Add(AiDialogUi.Button("暂停队列", (_, _) => ProductionTaskQueue.Pause(), "SecondaryButton"));
        bar.Children.Add(AiDialogUi.Button("继续", (_, _) => ProductionTaskQueue.Resume(), "SecondaryButton"));
        bar.Children.Add(AiDialogUi.Button("重试选中", (_, _) =>
        { foreach (var j in grid.SelectedItems.Cast<ProductionTask>()) ProductionTaskQueue.Retry(j); }, "SecondaryButton"));
        bar.Children.Add(AiDialogUi.Button("取消选中", (_, _) =>
        { foreach (var j in grid.SelectedItems.Cast<ProductionTask>()) ProductionTaskQueue.Cancel(j); }, "SecondaryButton"));
        bar.Children.Add(AiDialogUi.Button("查看／采用结果", (_, _) => Guard(() =>
        {
            if (grid.SelectedItem is not ProductionTask job) return;
            _saveEditor?.Invoke();
            // Result handling depends on the job's kind: a text result is an analysis draft, a
            // "portrait" job with an image is a character portrait, and any other image belongs to
            // a design change.
            if (job.TextResult.Length > 0)
            {
                // Analysis jobs carry the discipline after an "analysis:" prefix in ChangeId and
                // comma-separated cue ids in CueId, so "analysis:Costume" parses to Costume.
                var discipline = Enum.Parse<DesignDiscipline>(job.ChangeId["analysis:".Length..]);
                var analysisIds = job.CueId.Split(',');
                // A stored input signature that no longer matches a fresh one means the sources
                // changed while the draft was generated; an empty signature skips this check.
                if (job.InputSignature.Length > 0 && job.InputSignature != ProductionAnalysisService.Signature(store, core, discipline, analysisIds))
                    throw new IOException("生成期间源资料或设计发生变化，请重新分析；原初稿仍保留。");
                var draft = ProductionAnalysisService.Parse(job.TextResult, store, discipline, analysisIds);
                Window preview = new() { Owner = window };
                AiDialogUi.Theme(preview, "AI专业变化初稿", 850, 650);
                DockPanel panel = new() { Margin = new Thickness(18) }; preview.Content = panel;
                var adopt = AiDialogUi.Button("采用初稿", (_, _) => { preview.DialogResult = true; }, "PrimaryButton");
                DockPanel.SetDock(adopt, System.Windows.Controls.Dock.Bottom); panel.Children.Add(adopt);
                TextBox text = AiDialogUi.Box(string.Join("\n\n", draft.Changes.Select(x => core.Find(x.CueId)?.CueNumber + " · " + x.Name +
                    "\n" + x.Description + "\n人物：" + string.Join("、", x.CharacterIds.Select(id => store.Snapshot().Characters.Single(cx => cx.Id == id).Name)))), true);
                text.IsReadOnly = true; panel.Children.Add(text);
                if (preview.ShowDialog() == true)
                {
                    // After adoption the job is marked completed, and the page is rebuilt only if
                    // the same project is still open.
                    ProductionAnalysisService.Adopt(store, draft, true);
                    job.Update(DesignTaskState.Completed, "初稿已采用，原有图片版本保留。");
                    if (_store?.Root == store.Root) Render();
                }
            }
            else if (job.ChangeId == "portrait" && job.ImageRef.Length > 0)
            {
                Window preview = new() { Owner = window };
                AiDialogUi.Theme(preview, "人物三视图预览", 850, 650);
                DockPanel panel = new(); preview.Content = panel;
                var adopt = AiDialogUi.Button("采用人物三视图", (_, _) => { preview.DialogResult = true; }, "SecondaryButton");
                DockPanel.SetDock(adopt, System.Windows.Controls.Dock.Bottom); panel.Children.Add(adopt);
                panel.Children.Add(new Image { Source = LoadImage(job.ImageRef), Stretch = System.Windows.Media.Stretch.Uniform });
                if (preview.ShowDialog() == true)
                {
                    // For portrait jobs CueId holds the character id, whose PortraitRef receives
                    // the generated image.
                    store.Update(doc => doc.Characters.Single(x => x.Id == job.CueId).PortraitRef = job.ImageRef);
                    job.Update(DesignTaskState.Completed, "人物三视图已采用。");
                    if (_store?.Root == store.Root) Render();
                }
            }
            else if (job.ImageRef.Length > 0)
            {
                // Design images open only in their own project and only while both the change and
                // its cue still exist; the selection is then set, the window closed and the
                // discipline's page shown.
                if (_store?.Root != store.Root) throw new IOException("请先打开此任务所属项目查看效果图。");
                var row = store.Snapshot().Changes.FirstOrDefault(x => x.Id == job.ChangeId);
                if (row is null || core.Find(job.CueId) is not { LifecycleStatus: not CueLifecycleStatus.DELETED_PENDING })
                    throw new IOException("原Cue或专业变化已删除，图片保留在项目素材库。");
                _selectedChange = job.ChangeId; _selectedCue = job.CueId;
                window.Close(); _vm!.SelectModuleCommand.Execute(DisciplineName(row.Discipline) + "设计"); Render();
            }
        }), "SecondaryButton"));
        bar.Children.Add(AiDialogUi.Button("剧本分析任务", (_, _) => AiBackgroundWindows.ShowTasks(window), "SecondaryButton"));
        var notice = AiDialogUi.Label("任务在后台继续；失败不影响其他任务。暂停后已提交请求仍会完成。退出软件会结束未完成请求。完成图片保留为版本，需主动设为当前采用。");
        DockPanel.SetDock(notice, System.Windows.Controls.Dock.Bottom); page.Children.Add(notice); page.Children.Add(grid);
        window.Show();
    }
}
