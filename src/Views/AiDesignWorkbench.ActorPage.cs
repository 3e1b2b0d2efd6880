/*
 * Builds the workbench page that lists every role and actor in the script, and handles the
 * supporting dialogs for that page. The grid binds directly to `_design.People`, and selecting a
 * row shows that person in the right-hand detail pane through `ShowActorDetail`. Adding, deleting
 * and editing change the design and then call `Save()` and `Refresh()`. Deleted role names are
 * kept in `DeletedActorRoles` until the role is added again. The board editor stores its strokes
 * with the original background and replaces the row image with a flattened render. The latest AI
 * response is cached per script with a hash of the source, so it can be reviewed later only while
 * the scenes and metadata are unchanged.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MA2Workbench.Models;
using MA2Workbench.Services;

namespace MA2Workbench.Views;

public sealed partial class AiDesignWorkbench : Window
{
    private readonly AiVisualStore _store;
    private AiScriptDesign _design;
    private readonly AiDesignScene[] _scenes;
    private readonly string _title;
    private readonly Dictionary<string, JsonElement> _scriptMetadata;
    private readonly ScriptCastMember[] _masterCast;
    private readonly string _selectedText;
    private readonly string _selectedCue;
    private Button? _analyzeButton;
    private Button? _missingButton;
    /// <summary>
    /// Non-null while an AI request is running; the page disables its generation, add and edit
    /// controls and makes the grid read-only whenever this is set.
    /// </summary>
    private CancellationTokenSource? _request;
    private bool _closed;
    private bool _batchActive;
    /// <summary>
    /// Set by `PauseBatch` during a batch; the pause button is enabled only while a batch is active
    /// and this flag is still false.
    /// </summary>
    private bool _pauseBatch;
    private Button? _cancelButton;
    private Button? _resultButton;
    private Func<Task>? _pendingResult;

    #region 角色库、全剧三视图与图片方案
    /// <summary>
    /// Remembers the selected role name, so a rebuilt page can select the same row again; it is
    /// compared against `AiDesignService.PersonName` of each row's name.
    /// </summary>
    private string? _selectedActorRole;
    /// <summary>
    /// Control states are read once, from `_request` and the batch flags, when the page is built,
    /// so they reflect later changes only after the page is rebuilt.
    /// </summary>
    private UIElement ActorPage()
    {
        var page = new DockPanel();
        var top = new StackPanel(); DockPanel.SetDock(top, Dock.Top); page.Children.Add(top);
        top.Children.Add(AiDialogUi.Label("全剧角色与演员 · 多视图统一用于后续效果图的人物参考，不按场次筛选。"));
        var tools = new WrapPanel(); top.Children.Add(tools);
        var all = AiDialogUi.Button("批量生成三视图", (_, _) => _ = GenerateMissing(true), "PrimaryButton");
        all.IsEnabled = _request == null; tools.Children.Add(all);
        tools.Children.Add(AiDialogUi.Label("同时生成"));
        // Concurrency 1 to 3 maps to combo indexes 0 to 2; for example, `_portraitConcurrency` 2
        // selects "2 张", and picking index 2 sets it to 3.
        var parallel = new ComboBox { ItemsSource = new[] { "1 张", "2 张", "3 张" }, SelectedIndex = _portraitConcurrency - 1, Width = 85, Margin = new(4) };
        parallel.IsEnabled = _request == null;
        parallel.SelectionChanged += (_, _) => _portraitConcurrency = parallel.SelectedIndex + 1;
        tools.Children.Add(parallel);
        var pause = AiDialogUi.Button("暂停批量生成", (_, _) => PauseBatch(), "SecondaryButton"); pause.IsEnabled = _batchActive && !_pauseBatch; tools.Children.Add(pause);
        var add = AiDialogUi.Button("添加角色与演员", (_, _) => AddActor(), "SecondaryButton");
        add.IsEnabled = _request == null; tools.Children.Add(add);

        var split = new Grid();
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.15, GridUnitType.Star), MinWidth = 430 });
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 320 });
        page.Children.Add(split);
        // The grid edits the `People` items in place, so typed values go straight into the design
        // model.
        var table = new DataGrid { IsReadOnly = _request != null, ItemsSource = _design.People, AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false, SelectionMode = DataGridSelectionMode.Single, SelectionUnit = DataGridSelectionUnit.FullRow, HeadersVisibility = DataGridHeadersVisibility.Column, MinRowHeight = 70, Margin = new(0, 0, 12, 0) };
        split.Children.Add(table);
        // Each tuple gives the header, the bound property name and a star width; the description
        // column gets twice the share of the other two.
        foreach (var (h, pn, w) in new[] { ("角色", nameof(AiDesignPortrait.Name), 1d), ("演员", nameof(AiDesignPortrait.ActorName), 1d), ("固定外貌说明", nameof(AiDesignPortrait.Description), 2d) })
        {
            var style = new Style(typeof(TextBlock)); style.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap)); style.Setters.Add(new Setter(Control.MarginProperty, new Thickness(5)));
            // Bindings write on every keystroke, and the role column is read-only because rows are
            // matched by `Name` for selection and for the deleted-roles list.
            table.Columns.Add(new DataGridTextColumn { Header = h, Binding = new System.Windows.Data.Binding(pn) { Mode = System.Windows.Data.BindingMode.TwoWay, UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged }, IsReadOnly = pn == "Name", MinWidth = pn == "Description" ? 180 : 80, Width = new DataGridLength(w, DataGridLengthUnitType.Star), ElementStyle = style });
        }
        var portrait = new FrameworkElementFactory(typeof(System.Windows.Controls.Image));
        portrait.SetValue(FrameworkElement.HeightProperty, 60.0); portrait.SetValue(System.Windows.Controls.Image.StretchProperty, System.Windows.Media.Stretch.Uniform);
        // The thumbnail cell is built through `FrameworkElementFactory`, and `ActorImageConverter`
        // turns the row's `ImageRef` into an image source.
        portrait.SetBinding(System.Windows.Controls.Image.SourceProperty, new System.Windows.Data.Binding(nameof(AiDesignPortrait.ImageRef)) { Converter = new ActorImageConverter(this) });
        table.Columns.Add(new DataGridTemplateColumn { Header = "多视图", CellTemplate = new DataTemplate { VisualTree = portrait }, Width = 120, IsReadOnly = true });
        var detail = _actorDetail = new Grid(); Grid.SetColumn(detail, 1); split.Children.Add(detail);
        // Registers a callback so other code can commit a pending cell edit in this grid.
        _tableEdits.Add(() => table.CommitEdit());
        table.LoadingRow += (_, e) => { e.Row.ContextMenu = new ContextMenu(); var edit = new MenuItem { Header = "编辑" }; edit.Click += (_, _) => { if (e.Row.Item is AiDesignPortrait person) ShowActorDetail(person); }; var delete = new MenuItem { Header = "删除" }; delete.Click += (_, _) => { if (e.Row.Item is AiDesignPortrait person) DeleteActor(person); }; e.Row.ContextMenu.Items.Add(edit); e.Row.ContextMenu.Items.Add(delete); };
        // Swallows right-clicks that do not land inside a row, such as on headers or empty space,
        // so no context menu opens there.
        table.PreviewMouseRightButtonDown += (_, e) => { if (FindAncestor<DataGridRow>((DependencyObject)e.OriginalSource) == null) e.Handled = true; };
        // `CellEditEnding` fires before the value is committed, so the detail refresh is deferred
        // until after the edit reaches the bound item.
        table.CellEditEnding += (_, _) => Dispatcher.BeginInvoke(() => { if (table.SelectedItem is AiDesignPortrait person) ShowActorDetail(person); });
        table.SelectionChanged += (_, _) => { if (table.SelectedItem is AiDesignPortrait person) { _selectedActorRole = person.Name; ShowActorDetail(person); } };
        // Falls back to the first person when the remembered role is gone, or to null when the
        // list is empty; setting `SelectedItem` triggers `SelectionChanged`, which fills the
        // detail pane.
        table.SelectedItem = _design.People.FirstOrDefault(x => AiDesignService.PersonName(x.Name) == _selectedActorRole) ?? _design.People.FirstOrDefault();
        return page;
    }

    private void PauseBatch()
    {
        // Has no effect when no batch is running; requests already in flight are left to finish.
        if (!_batchActive) return;
        _pauseBatch = true;
        _status.Text = "正在暂停：已提交的图片会继续完成并显示保存，不再提交新的请求。";
    }

    private void DeleteActor(AiDesignPortrait person)
    {
        // `Remove` returns false if the person is not in the list, in which case nothing is
        // recorded or saved.
        if (!_design.People.Remove(person)) return;
        // Records the role name once, so it is not added twice; `AddActor` clears this mark when
        // the role is added again.
        if (!_design.DeletedActorRoles.Contains(person.Name)) _design.DeletedActorRoles.Add(person.Name);
        _selectedActorRole = null;
        Save(); Refresh();
        _status.Text = $"已删除角色与演员：{person.Name}。可通过添加角色与演员重新添加；剧本原文与服化Cue保留。";
    }

    private void AddActor()
    {
        var window = new Window { Owner = this }; AiDialogUi.Theme(window, "添加角色与演员", 640, 460);
        var panel = new StackPanel { Margin = new(18) }; window.Content = panel;
        panel.Children.Add(AiDialogUi.Label("角色名称")); var role = AiDialogUi.Box(); panel.Children.Add(role);
        panel.Children.Add(AiDialogUi.Label("演员姓名（可稍后填写）")); var actor = AiDialogUi.Box(); panel.Children.Add(actor);
        panel.Children.Add(AiDialogUi.Label("固定外貌说明")); var description = AiDialogUi.Box(multiline: true); panel.Children.Add(description);
        // Validation runs inside the button handler, so an empty or duplicate role keeps the
        // dialog open; duplicates are compared after `PersonName` normalisation of both names.
        panel.Children.Add(AiDialogUi.Button("保存", (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(role.Text)) { ThemedMessageBox.Show(window, "请填写角色名称。", "角色与演员"); return; }
            if (_design.People.Any(x => AiDesignService.PersonName(x.Name) == AiDesignService.PersonName(role.Text))) { ThemedMessageBox.Show(window, "该角色已经在列表中，请直接填写对应演员。", "角色与演员"); return; }
            window.DialogResult = true;
        }, "SecondaryButton"));
        if (window.ShowDialog() == true)
        {
            // Clears the deletion mark for exactly the trimmed role name before the person is
            // added back.
            _design.DeletedActorRoles.RemoveAll(x => x == role.Text.Trim());
            // Role and actor names are trimmed, but the description is stored exactly as typed.
            _design.People.Add(new() { Name = role.Text.Trim(), ActorName = actor.Text.Trim(), Description = description.Text });
            _selectedActorRole = role.Text.Trim(); Save(); Refresh();
        }
    }

    private void EditDesignBoard(AiSetPlan row, bool create)
    {
        // With `create` false, the board must already have a stored background or strokes, or an
        // `IOException` is thrown.
        if (!create && row.BoardBackground.Length == 0 && row.BoardStrokes.Length == 0) throw new IOException("请先新建画板。");
        var window = new Window { Owner = this }; AiDialogUi.Theme(window, $"{row.Number} · 设计画板", 1100, 800);
        var panel = new DockPanel { Margin = new(14) }; window.Content = panel;
        var tools = new WrapPanel(); DockPanel.SetDock(tools, Dock.Top); panel.Children.Add(tools);
        var ink = new InkCanvas { Width = 960, Height = 600, Background = new SolidColorBrush(Color.FromRgb(30, 30, 30)), DefaultDrawingAttributes = new DrawingAttributes { Color = Colors.DeepSkyBlue, Width = 4, Height = 4 } };
        // A new board starts over the row's current image; reopening uses the stored original
        // background, so the flattened render is never layered under itself.
        var background = create ? row.ImageRef : row.BoardBackground;
        if (background.Length > 0 && Image(background) is { } source) ink.Background = new ImageBrush(source) { Stretch = System.Windows.Media.Stretch.Uniform };
        // Strokes are stored as base64 of the `StrokeCollection.Save` bytes and decoded back into
        // a stream here.
        if (!create && row.BoardStrokes.Length > 0) ink.Strokes = new StrokeCollection(new MemoryStream(Convert.FromBase64String(row.BoardStrokes)));
        panel.Children.Add(new ScrollViewer { Content = ink, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        tools.Children.Add(AiDialogUi.Button("画笔", (_, _) => ink.EditingMode = InkCanvasEditingMode.Ink, "SecondaryButton"));
        tools.Children.Add(AiDialogUi.Button("橡皮", (_, _) => ink.EditingMode = InkCanvasEditingMode.EraseByStroke, "SecondaryButton"));
        Color[] colors = [Colors.DeepSkyBlue, Colors.Red, Colors.Yellow, Colors.White];
        foreach (var color in colors) { var button = new Button { Background = new SolidColorBrush(color), Width = 28, Height = 28, Margin = new(3) }; button.Click += (_, _) => ink.DefaultDrawingAttributes.Color = color; tools.Children.Add(button); }
        tools.Children.Add(AiDialogUi.Button("清除笔迹", (_, _) => ink.Strokes.Clear(), "SecondaryButton"));
        tools.Children.Add(AiDialogUi.Button("保存并关闭", (_, _) =>
        {
            using var ms = new MemoryStream(); ink.Strokes.Save(ms);
            row.BoardStrokes = Convert.ToBase64String(ms.ToArray()); row.BoardBackground = background;
            // Renders the canvas through a `VisualBrush` into a 960×600 bitmap at 96 DPI, which is
            // one pixel per canvas unit, and freezes it so it cannot change afterwards.
            ink.UpdateLayout(); var bitmap = new RenderTargetBitmap(960, 600, 96, 96, PixelFormats.Pbgra32); var visual = new DrawingVisual(); using (var context = visual.RenderOpen()) context.DrawRectangle(new VisualBrush(ink), null, new Rect(0, 0, 960, 600)); bitmap.Render(visual); bitmap.Freeze();
            // The composite image is added as a new asset and replaces the row image, while
            // `BoardBackground` keeps the background it was drawn over.
            AiDesignService.ReplaceImage(row, new CueImageAssetStore(_store.Root).AddBitmap(bitmap)); Save(); window.DialogResult = true;
        }, "SecondaryButton"));
        // Cancel closes the dialog without changing the row.
        tools.Children.Add(AiDialogUi.Button("取消", (_, _) => window.Close(), "SecondaryButton"));
        window.ShowDialog();
    }
    #endregion

    #region 结果缓存、回顾与交稿
    /// <summary>
    /// One draft file is kept per script, named by the 64-character hex SHA-256 of `ScriptId`.
    /// </summary>
    private string AttemptPath => Path.Combine(_store.Root, "Scripts", "AI", "Drafts", Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(_design.ScriptId))) + ".json");

    /// <summary>
    /// Hashes the JSON of the scenes and the metadata together, so a change to either one makes a
    /// cached draft stale.
    /// </summary>
    private string SourceHash => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { _scenes, _scriptMetadata }))));

    private void CacheAttempt(string response, AiDesignScene[] scope, AiDesignTarget target)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(AttemptPath)!);
        // Writes to a `.tmp` file and then moves it over the target, so the draft file is replaced
        // as a whole; only the latest attempt is kept.
        var temp = AttemptPath + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(new DesignAttempt(response, scope, target, SourceHash)));
        File.Move(temp, AttemptPath, true);
    }

    private Task ReviewLast() => Run(_ =>
    {
        if (!File.Exists(AttemptPath)) throw new IOException("没有保存的 AI 初稿，请先生成一次。");
        var saved = JsonSerializer.Deserialize<DesignAttempt>(File.ReadAllText(AttemptPath)) ?? throw new IOException("已保存的初稿无法读取。");
        // Also accepts a hash taken over the scenes alone when there is no script metadata;
        // otherwise a mismatch stops the review, and the cached file is left in place.
        if (saved.SourceHash != SourceHash && !(_scriptMetadata.Count == 0 && saved.SourceHash == Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(_scenes)))))) throw new IOException("剧本内容已变化，请重新生成；之前的AI返回仍保留。");
        // Scenery drafts open on tab 0 and every other target opens on tab 1.
        _tabs.SelectedIndex = saved.Target == AiDesignTarget.Scenery ? 0 : 1;
        ShowDraft(saved.Response, saved.Scope, saved.Target);
        return Task.CompletedTask;
    });

    #endregion
}
