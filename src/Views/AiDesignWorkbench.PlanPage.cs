/*
 * Builds the stage-set and costume cue pages of the AI design workbench and the image tools that
 * go with them, plus the batch checks that decide which portraits and cue images can be generated.
 * PlanPage lays out a shared cue table with an image editor beside it. Table edits are committed
 * through CommitTable, which is also registered in _tableEdits so batch generation can flush
 * pending edits first. Costume cues depend on a character portrait: GenerationIssue and
 * RequireCostumeReference send the user to the actor tab when none is usable. Structural changes
 * call Save, Refresh and BackupDesign, and each backup writes a new JSON snapshot.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using MA2Workbench.Models;
using MA2Workbench.Services;

namespace MA2Workbench.Views;

public sealed partial class AiDesignWorkbench : Window
{
    private Task GeneratePortrait(AiDesignPortrait person, Window owner)
    {
        return Run(async ct =>
        {
            if (person.Description.Trim().Length == 0)
                throw new IOException("请先填写人物固定外貌或生成AI设计初稿。");
            // The portrait is serialized before the slow generation call and compared again once
            // the result arrives. If the person was edited or removed meanwhile, the result is
            // rejected with an error instead of overwriting newer data.
            var original = System.Text.Json.JsonSerializer.Serialize(person);
            _status.Text = "正在生成 " + person.Name + " 多视图";
            var bitmap = await Generate(AiDesignService.MultiViewPrompt(person), [person.ImageRef], ct);
            QueueResult(async () =>
            {
                if (!_design.People.Contains(person) || original != System.Text.Json.JsonSerializer.Serialize(person)) throw new IOException("人物已修改或删除，未覆盖已有资料。");
                // The new bitmap is stored and saved only when the preview dialog returns true;
                // otherwise it is discarded.
                if (await Preview(bitmap, this))
                { person.ImageRef = new CueImageAssetStore(_store.Root).AddBitmap(bitmap); Save(); }
            });
        });
    }

    private Task GenerateMissing(bool actorsOnly = false)
    {
        // While a request is running or a result is still waiting to be applied, no new batch
        // starts and a completed task is returned.
        if (_request != null || _pendingResult != null) return Task.CompletedTask;
        // Flushes uncommitted grid edits on every plan page, so the batch sees text the user has
        // typed but not yet committed.
        foreach (var apply in _tableEdits) apply();
        // Tab index 2 is the actor page, so generating from there always limits the batch to
        // portraits.
        actorsOnly = actorsOnly || _tabs.SelectedIndex == 2;
        return GenerateMissingReady(actorsOnly);
    }

    private Task GenerateMissingReady(bool actorsOnly)
    {
        return Run(ct => GenerateMissing(actorsOnly, ct));
    }

    private AiDesignPortrait? CostumeActor(AiCostumePlan row) =>
        _design.People.FirstOrDefault(x => AiDesignService.PersonName(x.Name) == AiDesignService.PersonName(row.Character));

    private bool HasPortrait(AiDesignPortrait actor)
    {
        // A reference that cannot be loaded counts the same as a missing portrait, because any
        // exception yields false.
        try { return Image(actor.ImageRef) != null; }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Returns an empty string when the row can be generated; otherwise it returns the first
    /// blocking reason. Costume checks run first, then the description check, then ValidateRow,
    /// whose exception message becomes the reason.
    /// </summary>
    private string GenerationIssue(AiSetPlan row)
    {
        if (row is AiCostumePlan costume)
        {
            if (string.IsNullOrWhiteSpace(costume.Character)) return "未选择人物";
            var actor = CostumeActor(costume);
            if (actor == null) return "缺少角色资料";
            if (!HasPortrait(actor)) return "缺少有效三视图";
        }
        if (string.IsNullOrWhiteSpace(row.Description)) return "缺少设计说明";
        try { ValidateRow(row); }
        catch (Exception ex) { return ex.Message; }
        return "";
    }

    private (AiDesignPortrait[] People, AiSetPlan[] Designs, string[] Skipped) MissingImageBatch(bool actorsOnly)
    {
        // People are selected by whether their portrait actually loads, but cue rows only by an
        // empty ImageRef. A row whose reference points to an unreadable file is therefore not
        // picked up here.
        var people = _design.People.Where(x => !HasPortrait(x)).ToArray();
        var sets = actorsOnly ? [] : _design.Sets.Concat(_design.Costumes).Where(x => x.ImageRef.Length == 0).ToArray();
        // The skipped list holds one readable line per excluded item. People without a fixed
        // appearance description come first, then cue rows shown as "number · name: reason".
        var skipped = people.Where(x => string.IsNullOrWhiteSpace(x.Description)).Select(x => x.Name + "：缺少固定外貌说明")
            .Concat(sets.Select(x => new { Row = x, Issue = GenerationIssue(x) }).Where(x => x.Issue.Length > 0)
            .Select(x => x.Row.Number + " · " + x.Row.Name + "：" + x.Issue)).ToArray();
        // Only describable people and issue-free rows are returned for generation. GenerationIssue
        // is evaluated again here rather than reused from the skipped pass.
        return (people.Where(x => !string.IsNullOrWhiteSpace(x.Description)).ToArray(),
            sets.Where(x => GenerationIssue(x).Length == 0).ToArray(), skipped);
    }

    private bool RequireCostumeReference(AiSetPlan row)
    {
        // Stage-set rows need no portrait, so they always pass.
        if (row is not AiCostumePlan costume) return true;
        var role = AiDesignService.PersonName(costume.Character);
        if (string.IsNullOrWhiteSpace(role))
        {
            ThemedMessageBox.Show(this, "请先为这条服化Cue选择人物，再生成效果图。", "需要人物三视图", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }
        var actor = CostumeActor(costume);
        // A matching actor with a loadable portrait lets generation continue. Every other path
        // below returns false after sending the user to the actor tab.
        if (actor != null && HasPortrait(actor)) return true;
        bool created = actor == null;
        if (actor == null)
        {
            // A missing actor is created from the normalized role name. Its description comes from
            // the matching master-cast entry, or stays empty.
            actor = new AiDesignPortrait { Name = role, Description = _masterCast.FirstOrDefault(x => AiDesignService.PersonName(x.Name) == role)?.Description ?? "" };
            _design.People.Add(actor);
            // Clears the role from DeletedActorRoles, which the delete-cue handler fills, so the
            // newly created actor is not left listed as deleted.
            _design.DeletedActorRoles.RemoveAll(x => AiDesignService.PersonName(x) == role);
        }
        // Selecting the actor and switching to tab 2 after Refresh opens the actor page with this
        // person already chosen.
        _selectedActorRole = actor.Name;
        Save();
        Refresh();
        _tabs.SelectedIndex = 2;
        _status.Text = "请先保存“" + actor.Name + "”的人物三视图，再返回服装Cue管理生成效果图。";
        ThemedMessageBox.Show(this, (created ? "已自动创建角色“" + actor.Name + "”。" : "角色“" + actor.Name + "”尚未保存有效的三视图。") + "\n已跳转到角色与演员管理并选中该人物。请上传或AI生成正面、侧面、背面三视图并保存，再返回服装Cue管理生成效果图。\n本次未提交服化图片生成请求。", "需要人物三视图", MessageBoxButton.OK, MessageBoxImage.Information);
        return false;
    }

    private UIElement ScriptInfoPage()
    {
        var root = new DockPanel { Margin = new Thickness(12) };
        var header = AiDialogUi.Label("作品信息与完整人物表 · 来自导入资料，供舞美、服化与角色管理共用");
        DockPanel.SetDock(header, Dock.Top); root.Children.Add(header);
        var open = AiDialogUi.Button("查看完整原始材料", (_, _) =>
        {
            // The full source text is shown only when metadata has a "source_text" entry that is a
            // JSON string; otherwise a status hint is shown.
            if (!_scriptMetadata.TryGetValue("source_text", out var text) || text.ValueKind != System.Text.Json.JsonValueKind.String)
            { _status.Text = "旧导入文件没有保存分析前的完整原文，请从原始剧本重新分析。"; return; }
            var w = new Window { Owner = this };
            AiDialogUi.Theme(w, "原始剧本材料", 850, 700);
            w.Content = new TextBox {
                Text = text.GetString(), IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(16)
            };
            w.ShowDialog();
        }, "SecondaryButton");
        DockPanel.SetDock(open, Dock.Bottom); root.Children.Add(open);
        // Added last, so the DockPanel fills the remaining space with this read-only text between
        // the header and the button.
        root.Children.Add(new TextBox { Text = _scriptMetadata.Count == 0
                ? "此旧文件没有附带作品信息与完整人物表；可从原始剧本重新分析并保留资料。"
                : ScriptContextService.Describe(_scriptMetadata), IsReadOnly = true,
            AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        return root;
    }

    private void Normalize(AiScriptDesign design)
    {
        // Fills blanks in place and leaves existing values untouched. The counter n advances for
        // every row, so a blank number takes the row's position. For example, a blank third set
        // row becomes "SC-03" even if earlier rows have custom numbers.
        void Rows(IEnumerable<AiSetPlan> rows, string prefix)
        {
            int n = 0;
            foreach (var x in rows)
            {
                n++;
                if (x.Number.Length == 0)
                    x.Number = $"{prefix}-{n:00}";
                // Derives applicable scenes from the labels of the _scenes entries whose Key
                // appears in SceneKeys, joined with "、".
                if (x.ApplicableScenes.Length == 0)
                    x.ApplicableScenes = string.Join("、", _scenes.Where(s => x.SceneKeys.Contains(s.Key)).Select(s => s.Label));
                // A costume row with no on-stage text defaults to its character.
                if (x is AiCostumePlan c && x.Onstage.Length == 0)
                    x.Onstage = c.Character;
            }
        }
        Rows(design.Sets, "SC");
        Rows(design.Costumes, "C");
    }

    private UIElement PlanPage(bool costume)
    {
        // Blank numbers and derived fields are filled before the table binds to the list, so the
        // grid never shows them empty.
        Normalize(_design);
        var root = new DockPanel();
        var buttons = new WrapPanel();
        DockPanel.SetDock(buttons, Dock.Top);
        root.Children.Add(buttons);
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.65, GridUnitType.Star), MinWidth = 400 });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 300 });
        root.Children.Add(grid);
        var table = new DataGrid { AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false, SelectionMode = DataGridSelectionMode.Extended, SelectionUnit = DataGridSelectionUnit.FullRow, HeadersVisibility = DataGridHeadersVisibility.Column, Margin = new Thickness(0, 0, 5, 0), MinRowHeight = 64 };
        grid.Children.Add(table);
        var splitter = new GridSplitter { Width = 6, HorizontalAlignment = HorizontalAlignment.Stretch, ResizeBehavior = GridResizeBehavior.PreviousAndNext };
        grid.Children.Add(splitter);
        // Children[1] is the splitter just added; the table stays in column 0 and the editor goes
        // into column 2.
        Grid.SetColumn(grid.Children[1], 1);
        var editor = new Grid();
        editor.Children.Add(AiDialogUi.EmptyState(costume ? "尚无服化Cue" : "尚无舞美场景Cue",
            "使用AI生成Cue表，或点击新增Cue开始整理。选择表格中的一行后，在这里查看和生成设计图。"));
        Grid.SetColumn(editor, 2);
        grid.Children.Add(editor);
        // Keeps the empty-state placeholder so ShowEditor can put it back after clearing the
        // editor.
        var empty = editor.Children[0];
        // The non-generic IList lets the same table, merge, split and export code serve both the
        // Sets and the Costumes list.
        System.Collections.IList rows = costume ? _design.Costumes : _design.Sets;
        table.ItemsSource = rows;
        void Column(string header, string path, double width) => table.Columns.Add(new DataGridTextColumn { Header = header, Binding = new System.Windows.Data.Binding(path) { Mode = System.Windows.Data.BindingMode.TwoWay, UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged }, Width = new DataGridLength(width, DataGridLengthUnitType.Star), ElementStyle = new Style(typeof(TextBlock)) { Setters = { new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap), new Setter(MarginProperty, new Thickness(5)) } }, EditingElementStyle = new Style(typeof(TextBox)) { Setters = { new Setter(TextBox.TextWrappingProperty, TextWrapping.Wrap), new Setter(TextBox.AcceptsReturnProperty, true) } } });
        // Commits the cell first and then the row, so a half-typed value reaches the bound object
        // before a button acts on it.
        void CommitTable() { table.CommitEdit(DataGridEditingUnit.Cell, true); table.CommitEdit(DataGridEditingUnit.Row, true); }
        // Every toolbar action commits pending edits first and runs inside Guard.
        void AddButton(string text, Action action) => buttons.Children.Add(AiDialogUi.Button(text, (_, _) => Guard(() => { CommitTable(); action(); }), "SecondaryButton"));
        AiSetPlan Row() => Selected(table) ?? throw new IOException("请先在表格中选择一行设计Cue。");
        void MergeCues()
        {
            // Rows are taken in list order, not click order, so the topmost selected row becomes
            // the merge target and the others are removed.
            var selected = rows.Cast<AiSetPlan>().Where(table.SelectedItems.Contains).ToArray();
            if (selected.Length < 2) throw new IOException("请按住 Ctrl 选择至少两行再合并。");
            AiDesignService.Merge(selected[0], selected.Skip(1), _scenes);
            foreach (var item in selected.Skip(1)) rows.Remove(item);
            Save(); Refresh(); BackupDesign();
        }
        // Split may return null, in which case nothing changes. A returned child is inserted
        // directly after its source row.
        void SplitCue() { var row = Row(); if (Split(row) is not { } child) return; rows.Insert(rows.IndexOf(row) + 1, child); Save(); Refresh(); BackupDesign(); }
        void AssociateSelectedScene() { SelectScenes(Row()); Refresh(); }
        void EditEvents() => SelectEvents(Row());
        void ExportCueTable() => ExportPlans(rows.Cast<AiSetPlan>().ToArray(), costume);
        void ShowEditor(object? item)
        {
            editor.Children.Clear();
            if (item is not AiSetPlan row) { editor.Children.Add(empty); return; }
            // Remembers the selected row Id per page, so a rebuilt page can restore the selection.
            _selectedPlans[costume] = row.Id;
            // The commit callback given to the image panel refreshes the grid and rebuilds the
            // editor for the same row, so image changes show at once.
            editor.Children.Add(PlanImage(row, costume, () => { CommitTable(); table.Items.Refresh(); ShowEditor(row); }));
        }
        Column(costume ? "服装Cue编号" : "场景Cue编号", "Number", .65);
        Column("变化点", "ChangePoint", 1);
        Column("适用场次", "ApplicableScenes", 1);
        if (!costume) Column("场景名称", "Name", .8);
        Column(costume ? "现在台上人物" : "现在台上景物", "Onstage", 1.15);
        Column("设计说明", "Description", 1.6);
        if (costume)
        {
            // Binds the whole row through a converter, which is meant to show each costume row's
            // generation issue in a read-only column.
            table.Columns.Add(new DataGridTextColumn { Header = "生成检查", IsReadOnly = true, MinWidth = 140, Width = 160, Binding = new System.Windows.Data.Binding(".") { Converter = new GenerationIssueConverter(this) }, ElementStyle = new Style(typeof(TextBlock)) { Setters = { new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap), new Setter(MarginProperty, new Thickness(5)) } } });
        }
        // Registers this page's commit so GenerateMissing can flush its edits. Each call to
        // PlanPage adds another entry.
        _tableEdits.Add(CommitTable);
        AddButton("新增Cue", () =>
        {
            var list = _design.Sets;
            if (_tabs.SelectedIndex == 0)
            {
                var row = Selected(table) as AiSetPlan;
                // The new set cue goes after the selected row, or at the end when nothing is
                // selected. Its number is list size plus one: with 4 rows it becomes "SC-05".
                list.Insert(row == null ? list.Count : list.IndexOf(row) + 1, new AiSetPlan { Number = "SC-" + (list.Count + 1).ToString("00") });
            }
            else
            {
                var costumes = _design.Costumes;
                var actors = _design.People.Select(x => x.Name).ToArray();
                string suggestedRole = _selectedActorRole ?? actors.FirstOrDefault() ?? "";
                // The template costume is the selected row. Failing that, it is the last costume
                // of the selected actor role, and failing that, the last costume of all.
                var source = Selected(table) as AiCostumePlan
                    ?? (!string.IsNullOrWhiteSpace(_selectedActorRole)
                        ? costumes.LastOrDefault(x => AiDesignService.PersonName(x.Character) == _selectedActorRole)
                        : null)
                    ?? costumes.LastOrDefault();
                var role = source == null ? suggestedRole : AiDesignService.PersonName(source.Character);
                // An empty role means there are no cues and no actors to copy from, so the user is
                // sent to the actor tab and nothing is added.
                if (role.Length == 0)
                {
                    _status.Text = "请先在“角色与演员管理”中新增至少一个角色或上传/分析剧本。";
                    _tabs.SelectedIndex = 2;
                    return;
                }
                string characterName = actors.FirstOrDefault(x => AiDesignService.PersonName(x) == role) ?? role;
                var portrait = _design.People.FirstOrDefault(x => AiDesignService.PersonName(x.Name) == role);
                // The description comes first from the portrait, then from the template cue, then
                // from the master cast entry.
                string description = portrait?.Description ?? source?.Description ?? _masterCast.FirstOrDefault(x => AiDesignService.PersonName(x.Name) == role)?.Description ?? "";
                int index = source == null ? costumes.Count : costumes.IndexOf(source) + 1;
                costumes.Insert(index, new AiCostumePlan { Number = "C-" + (costumes.Count + 1).ToString("00"), Name = characterName, Character = characterName, Description = description, Onstage = characterName });
            }
            Refresh(); Save(); BackupDesign();
        });
        AddButton("删除Cue", () =>
        {
            if (Selected(table) is AiCostumePlan costume)
            {
                string role = AiDesignService.PersonName(costume.Character);
                // Deleting the last costume cue for a role also removes that role's actor and
                // records the role in DeletedActorRoles. Only the single selected item is checked,
                // even under multi-selection.
                if (role.Length > 0 && !_design.Costumes.Any(x => x != costume && AiDesignService.PersonName(x.Character) == role) && _design.People.FirstOrDefault(x => AiDesignService.PersonName(x.Name) == role) is { } actor)
                {
                    _design.People.Remove(actor);
                    _design.DeletedActorRoles.Add(actor.Name);
                }
            }
            RemoveSelected(table, _tabs.SelectedIndex == 0 ? _design.Sets : _design.Costumes);
        });
        AddButton("上移", () => Move(table, _tabs.SelectedIndex == 0 ? _design.Sets : _design.Costumes, -1));
        AddButton("下移", () => Move(table, _tabs.SelectedIndex == 0 ? _design.Sets : _design.Costumes, 1));
        AddButton("合并Cue", MergeCues);
        AddButton("拆分Cue", SplitCue);
        AddButton("重新编号", () => { Renumber(_tabs.SelectedIndex == 0 ? _design.Sets : _design.Costumes, _tabs.SelectedIndex == 0 ? "SC" : "C"); Refresh(); BackupDesign(); });
        AddButton("关联场次", AssociateSelectedScene);
        AddButton("适用事件", EditEvents);
        AddButton("导出Cue表", ExportCueTable);
        // Selection drives the side editor. ShowEditor(null) first shows the empty state; setting
        // SelectedItem then restores the remembered row and fires SelectionChanged.
        table.SelectionChanged += (_, _) => ShowEditor(table.SelectedItem);
        table.CellEditEnding += (_, _) => BackupDesign();
        ShowEditor(null);
        table.SelectedItem = rows.Cast<AiSetPlan>().FirstOrDefault(x => x.Id == _selectedPlans.GetValueOrDefault(costume));
        return root;
    }

    private UIElement PlanImage(AiSetPlan row, bool costume, Action commit)
    {
        var panel = new DockPanel { Margin = new Thickness(6) };
        var header = new StackPanel();
        DockPanel.SetDock(header, Dock.Top); panel.Children.Add(header);
        header.Children.Add(AiDialogUi.Label("图片与画板"));
        header.Children.Add(AiDialogUi.Label(row.Number + " · " + row.Name));
        ComboBox? person = null;
        if (costume)
        {
            // Offers all people plus the row's current character, without blanks or duplicates, so
            // a character missing from People still shows as selected.
            person = new ComboBox { ItemsSource = _design.People.Select(x => x.Name).Append(((AiCostumePlan)row).Character).Where(x => x.Length > 0).Distinct().ToArray(), SelectedItem = ((AiCostumePlan)row).Character, MinHeight = 28 };
            header.Children.Add(AiDialogUi.Label("服化人物")); header.Children.Add(person);
            person.SelectionChanged += (_, _) =>
            {
                ((AiCostumePlan)row).Character = person.SelectedItem?.ToString() ?? "";
                // Changing the person writes straight to the row and then runs the image adoption
                // and commit steps, as every image action here does.
                AdoptImages(); commit();
            };
        }
        var image = new System.Windows.Controls.Image { Source = Image(row.ImageRef), Stretch = System.Windows.Media.Stretch.Uniform };
        var empty = AiDialogUi.EmptyState("尚未添加设计图", "整理左侧设计说明后生成效果图，也可以粘贴或选择已有图片。");
        var frame = new Grid { Background = ThemePalette.Brush("PreviewBrush"), Margin = new Thickness(0, 8, 0, 8) };
        frame.Children.Add(empty); frame.Children.Add(image);
        // The placeholder is shown only when the reference yields no image source.
        empty.Visibility = image.Source == null ? Visibility.Visible : Visibility.Collapsed;
        var buttons = new WrapPanel();
        DockPanel.SetDock(buttons, Dock.Bottom);
        panel.Children.Add(buttons);
        void AddImageButton(string text, Action action) => buttons.Children.Add(AiDialogUi.Button(text, (_, _) => Guard(action), "SecondaryButton"));
        void SetImage(string reference) => AiDesignService.ReplaceImage(row, reference);
        buttons.Children.Add(AiDialogUi.Button("AI生成效果图", async (_, _) => await GenerateRow(row), "PrimaryButton"));
        AddImageButton("粘贴图片", () =>
        {
            // The clipboard image is stored as a new asset and its returned path becomes the row
            // image. An empty clipboard raises an error, which Guard handles.
            var path = new CueImageAssetStore(_store.Root).AddBitmap(Clipboard.GetImage() ?? throw new IOException("剪贴板没有图片。"));
            SetImage(path); AdoptImages(); commit();
        });
        AddImageButton("选择文件", () => Pick(reference => { SetImage(reference); AdoptImages(); commit(); }));
        AddImageButton("删除图片", () => { SetImage(""); AdoptImages(); commit(); });
        AddImageButton("恢复图片", () => { RestoreImage(row); AdoptImages(); commit(); });
        AddImageButton("全屏", () => { var full = new Window { Owner = this, WindowState = WindowState.Maximized, Content = new System.Windows.Controls.Image { Source = Image(row.ImageRef) ?? throw new IOException("尚未添加设计图。"), Stretch = System.Windows.Media.Stretch.Uniform } }; AiDialogUi.Theme(full, row.Number + " · 设计图", 1000, 750); full.Show(); });
        AddImageButton("新建画板", () => { EditDesignBoard(row, true); AdoptImages(); commit(); });
        AddImageButton("编辑画板", () => { EditDesignBoard(row, false); AdoptImages(); commit(); });
        var history = new WrapPanel();
        DockPanel.SetDock(history, Dock.Bottom);
        panel.Children.Add(history);
        // Shows the current image first, followed by up to the last 11 history entries, with
        // blanks and duplicates removed. That gives at most 12 thumbnails.
        foreach (var reference in row.ImageHistory.TakeLast(11).Prepend(row.ImageRef).Where(x => x.Length > 0).Distinct())
        {
            var button = new Button { Content = new System.Windows.Controls.Image { Source = Image(reference), Width = 70, Height = 48, Stretch = System.Windows.Media.Stretch.Uniform }, Margin = new Thickness(2), ToolTip = "选择此设计图" };
            button.Click += (_, _) =>
            {
                SetImage(reference);
                AdoptImages();
                commit();
            };
            history.Children.Add(button);
        }
        panel.Children.Add(frame);
        return panel;
    }

    private void BackupDesign()
    {
        // Each call writes a new GUID-named JSON snapshot of the whole design. The folder is
        // created on demand, and older snapshots are kept.
        string folder = Path.Combine(_store.Root, "Scripts", "AI", "History"); Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, Guid.NewGuid().ToString("N") + ".json"), System.Text.Json.JsonSerializer.Serialize(_design));
    }

    private void RestoreImage(AiSetPlan row)
    {
        // With no history the method throws before opening any dialog.
        if (row.ImageHistory.Count == 0) throw new IOException("没有可恢复的图片。");
        var dialog = new Window { Owner = this };
        AiDialogUi.Theme(dialog, "恢复设计图", 720, 520);
        var stack = new WrapPanel();
        dialog.Content = new ScrollViewer { Content = stack };
        // Lists the history newest first. A click replaces the row image and closes the dialog;
        // closing it without a choice leaves the row unchanged.
        foreach (var previous in row.ImageHistory.AsEnumerable().Reverse())
        {
            var button = new Button { Content = new System.Windows.Controls.Image { Source = Image(previous), Width = 180, Height = 120, Stretch = System.Windows.Media.Stretch.Uniform }, Margin = new Thickness(5) };
            button.Click += (_, _) =>
            {
                AiDesignService.ReplaceImage(row, previous); dialog.DialogResult = true;
            };
            stack.Children.Add(button);
        }
        dialog.ShowDialog();
    }
}
