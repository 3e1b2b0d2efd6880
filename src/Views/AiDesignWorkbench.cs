/*
 * Hosts a WPF design window that loads a script's AI set and costume design from the project
 * store, adds people from the script's cast metadata and cue scenes, and shows four tabs that
 * Refresh rebuilds. ConfirmCast turns an AI response into a reconciled design: when the
 * reconciliation step says names need review, a modal dialog lets the user map each AI name to
 * script roles, drop it, or keep it as a new role. Edits made in the tab tables are queued in
 * _tableEdits and replayed, then saved, when the window closes. While a generation request is
 * running, Guard blocks changes, and the cancel button either pauses a batch or cancels the
 * request.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using MA2Workbench.Models;
using MA2Workbench.Services;

namespace MA2Workbench.Views;

public sealed partial class AiDesignWorkbench : Window
{
    /// <summary>
    /// Returns null if the user cancels the dialog. If no review is needed, it returns the
    /// untouched response with reviewed set to false. Otherwise it returns the confirmed design
    /// serialized again to JSON, its scenes, and true.
    /// </summary>
    private (string response, AiDesignScene[] scope, bool reviewed)? ConfirmCast(string response, AiDesignScene[] scope)
    {
        var design = AiCastReconciliation.Read(response);
        var master = _masterCast.Select(x => x.Name);
        if (!AiCastReconciliation.NeedsReview(design, scope, master))
        {
            return (response, scope, false);
        }
        // Candidate roles are every person named in the scoped scenes plus the master cast, with
        // duplicates removed so each role gets a single check box.
        var choices = scope.SelectMany(x => x.People).Concat(_masterCast.Select(x => x.Name)).Distinct().ToArray();
        var dialog = new Window { Owner = this };
        AiDialogUi.Theme(dialog, "确认 AI 人物与剧本角色", 920, 720);
        var root = new DockPanel { Margin = new Thickness(16) };
        dialog.Content = root;
        var heading = new StackPanel();
        // The heading is added before the scroll viewer so the viewer, as the DockPanel's last
        // child, fills the space left above the bottom-docked heading.
        DockPanel.SetDock(heading, Dock.Bottom);
        root.Children.Add(heading);
        heading.Children.Add(AiDialogUi.Label("确认只整理这次初稿，下一步还有采用预览。重复人物资料将合并；遗漏资料建立空白待整理行。不会修改剧本 Cue 或覆盖演员参考图。"));
        var list = new StackPanel();
        root.Children.Add(new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        list.Children.Add(AiDialogUi.Label("逐项确认 AI 名称对应的剧本角色。组合人物可以勾选多个角色；确为原文中的新角色才选择保留。"));
        var options = new List<(string Name, CheckBox[] Roles, CheckBox Discard, CheckBox New)>();
        foreach (var name in AiCastReconciliation.Names(design))
        {
            // A role starts checked when its PersonName form equals that of the AI name, so exact
            // or normalised matches need no clicks.
            var roles = choices.Select(role => new CheckBox { Content = role, Tag = role, IsChecked = AiDesignService.PersonName(role) == AiDesignService.PersonName(name), Margin = new Thickness(6) }).ToArray();
            var discard = new CheckBox { Content = "不采用此人物", Margin = new Thickness(6) };
            var add = new CheckBox { Content = "原文确有此角色，保留为新增角色", Margin = new Thickness(6) };
            options.Add((name, roles, discard, add));
            var rolePanel = new WrapPanel();
            foreach (var role in roles) rolePanel.Children.Add(role);
            rolePanel.Children.Add(discard);
            rolePanel.Children.Add(add);
            // Names with no pre-checked role open expanded so unmatched entries are visible at
            // once. A blank name gets a placeholder header.
            var expander = new Expander { Header = "AI：" + (name.Length > 0 ? name : "（姓名为空）"), Content = rolePanel, IsExpanded = !roles.Any(x => x.IsChecked == true), Margin = new Thickness(0, 4, 0, 4) };
            list.Children.Add(expander);
        }
        var warning = AiDialogUi.Label("");
        heading.Children.Add(warning);
        heading.Children.Add(AiDialogUi.Button("确认对应并预览初稿", (_, _) =>
        {
            foreach (var option in options)
            {
                // Each name must have exactly one kind of answer: one or more roles, or discard,
                // or keep-as-new, and keep-as-new also needs a non-blank name. For example, one
                // role plus keep-as-new trips the second clause. The first failing name writes the
                // warning and leaves the dialog open.
                var selected = option.Roles.Count(x => x.IsChecked == true);
                if ((selected == 0 && option.Discard.IsChecked != true && option.New.IsChecked != true)
                    || (selected > 0 && (option.Discard.IsChecked == true || option.New.IsChecked == true))
                    || (option.Discard.IsChecked == true && option.New.IsChecked == true)
                    || (option.New.IsChecked == true && string.IsNullOrWhiteSpace(option.Name)))
                {
                    warning.Text = "请为“" + option.Name + "”选择对应角色，或明确选择不采用／保留新增角色；这些选项不能同时使用。";
                    return;
                }
            }
            // Setting DialogResult closes the dialog and makes ShowDialog return true; no other
            // path here sets it.
            dialog.DialogResult = true;
        }, "SecondaryButton"));
        if (dialog.ShowDialog() != true) return null;
        var added = options.Where(x => x.New.IsChecked == true).Select(x => x.Name).ToHashSet();
        // Each AI name maps to no roles when discarded, to itself when kept as new, and otherwise
        // to the Tag strings of its checked roles.
        var manual = options.ToDictionary(x => x.Name, x => x.Discard.IsChecked == true ? Array.Empty<string>() : x.New.IsChecked == true ? new[] { x.Name } : x.Roles.Where(c => c.IsChecked == true).Select(c => (string)c.Tag!).ToArray());
        var (confirmed, confirmedScenes) = AiCastReconciliation.Confirm(design, scope, manual, added, _masterCast.Select(x => x.Name));
        return (System.Text.Json.JsonSerializer.Serialize(confirmed), confirmedScenes, true);
    }
    /// <summary>
    /// Keyed by a bool flag, so it holds at most two entries.
    /// </summary>
    private readonly Dictionary<bool, string> _selectedPlans = new();
    private readonly TabControl _tabs = new();
    private readonly TextBlock _status = AiDialogUi.Label("AI生成Cue表只生成当前页面；确认场次共用关系后再生成设计图。设计师可随时编辑或上传替换。分析会发送剧本原文，生成会发送方案与参考图，费用由所选 API 账户承担。");
    private readonly WrapPanel _actions = new();
    private int _portraitConcurrency = 2;
    /// <summary>
    /// Deferred writes from the table pages. Refresh clears them whenever it rebuilds those pages,
    /// and Closing replays them before saving.
    /// </summary>
    private readonly List<Action> _tableEdits = new();
    public Func<bool>? SourceStillCurrent { get; set; }
    public Func<bool>? TargetStillExists { get; set; }

    public AiDesignWorkbench(string root, string scriptId, string title, IReadOnlyList<CueCoreRecord> cues, string selectedText = "", string selectedCue = "", IReadOnlyDictionary<string, JsonElement>? metadata = null)
    {
        _store = new AiVisualStore(root);
        _design = AiDesignService.Design(_store, scriptId);
        _scenes = AiDesignService.Scenes(cues);
        _title = title;
        _selectedText = selectedText;
        _selectedCue = selectedCue;
        // JsonElement.Clone detaches each value from its source document, so the metadata stays
        // valid after the caller's document is disposed.
        _scriptMetadata = metadata?.ToDictionary(x => x.Key, x => x.Value.Clone()) ?? [];
        _masterCast = ScriptContextService.Cast(_scriptMetadata);
        foreach (var person in _masterCast)
        {
            // Master cast members are added with their descriptions before Normalize runs. Names
            // the design marks as deleted, or already lists, are skipped.
            if (!_design.DeletedActorRoles.Contains(person.Name) && !_design.People.Any(x => x.Name == person.Name))
            {
                _design.People.Add(new AiDesignPortrait { Name = person.Name, Description = person.Description });
            }
        }
        Normalize(_design);
        foreach (var name in _scenes.SelectMany(x => x.People).Distinct())
        {
            // Scene people are added after Normalize with the same skip rules, but with a name
            // only.
            if (!_design.DeletedActorRoles.Contains(name) && !_design.People.Any(x => x.Name == name)) _design.People.Add(new() { Name = name });
        }
        AiDialogUi.Theme(this, "舞美与人物服化 · " + title, 1440, 850);
        MinWidth = 960; MinHeight = 600;
        var rootPanel = new DockPanel { Margin = new Thickness(18) }; Content = rootPanel;
        var footer = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        var footerBar = new Border { Background = ThemePalette.Brush("PanelBrush"), BorderBrush = ThemePalette.Brush("SeparatorBrush"), BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(12, 8, 4, 8), Child = footer };
        DockPanel.SetDock(footerBar, Dock.Bottom);
        rootPanel.Children.Add(footerBar);
        // During a batch the button pauses it rather than cancelling, and outside a batch it
        // cancels the single running request, if any.
        _cancelButton = AiDialogUi.Button("取消当前生成", (_, _) => { if (_batchActive) PauseBatch(); else _request?.Cancel(); }, "SecondaryButton");
        DockPanel.SetDock(_cancelButton, Dock.Right);
        footer.Children.Add(_cancelButton);
        _status.FontSize = 12;
        _status.Foreground = ThemePalette.Brush("MutedTextBrush");
        footer.Children.Add(_status); _cancelButton.Visibility = Visibility.Collapsed;
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        DockPanel.SetDock(header, Dock.Top);
        rootPanel.Children.Add(header);
        var back = AiBackgroundWindows.BackgroundButton(this);
        DockPanel.SetDock(back, Dock.Right);
        header.Children.Add(back);
        var left = new StackPanel();
        left.Children.Add(AiDialogUi.Heading(_title + " · 设计工作台"));
        var guide = AiDialogUi.Label("剧本资料 → 设计Cue → 设计图 · 当前项目自动保存");
        guide.Foreground = ThemePalette.Brush("MutedTextBrush");
        left.Children.Add(guide);
        header.Children.Add(left);
        DockPanel.SetDock(_actions, Dock.Top);
        rootPanel.Children.Add(_actions);
        _analyzeButton = AiDialogUi.Button("AI生成Cue表", async (_, _) => await Analyze(), "PrimaryButton");
        _actions.Children.Add(_analyzeButton);
        _missingButton = AiDialogUi.Button("生成缺少的设计图", async (_, _) => await GenerateMissing(false), "SecondaryButton");
        _actions.Children.Add(_missingButton);
        // Analysis and bulk-generation buttons are visible only on the first two tabs, the set and
        // costume plans.
        _tabs.SelectionChanged += (_, _) => { _analyzeButton.Visibility = _tabs.SelectedIndex >= 2 ? Visibility.Collapsed : Visibility.Visible; _missingButton.Visibility = _tabs.SelectedIndex >= 2 ? Visibility.Collapsed : Visibility.Visible; _missingButton.Content = _tabs.SelectedIndex == 2 ? "批量生成三视图" : "生成缺少的设计图"; };
        _actions.Children.Add(AiDialogUi.Button("重新确认上次初稿", async (_, _) => await ReviewLast(), "SecondaryButton"));
        _resultButton = AiDialogUi.Button("查看生成结果", async (_, _) => await ReviewGeneratedResult(), "PrimaryButton");
        _resultButton.IsEnabled = false;
        _actions.Children.Add(_resultButton);
        _actions.Children.Add(AiDialogUi.Button("AI 设置", (_, _) => Guard(() => new AiSettingsDialog(false) { Owner = this }.ShowDialog()), "SecondaryButton"));
        rootPanel.Children.Add(_tabs);
        Refresh();
        Closing += (_, e) =>
        {
            // Queued edits run before the save so the saved file includes them. If either step
            // fails, closing is cancelled and the design stays open instead of being lost.
            try
            {
                foreach (var edit in _tableEdits) edit();
                _store.Save();
            }
            catch (Exception ex)
            {
                e.Cancel = true;
                ThemedMessageBox.Show(this, "设计未保存：" + ex.Message, "保存设计表", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        };
        // Cancelling the request on close stops pending work from updating a window that is gone;
        // _closed marks that state.
        Closed += (_, _) => { _closed = true; _request?.Cancel(); };
    }

    private void Guard(Action action)
    {
        // A running request blocks the action with a status message. Exceptions from the action
        // show in the status bar instead of propagating.
        try { if (_request is not null) { _status.Text = "请等待或取消当前生成后再修改。"; return; } action(); }
        catch (Exception ex) { _status.Text = ex.Message; }
    }
    private void Save() { _store.Save(); _status.Text = "设计已保存到项目；关联场次后续生成使用新方案，已有 Cue 图片保持不变。"; }
    private BitmapSource? Image(string imageRef)
    {
        // An empty reference, a missing file, or any decode error all yield null, so callers only
        // need to handle null for "no image".
        if (imageRef.Length == 0) return null;
        try
        {
            var path = new CueImageAssetStore(_store.Root).FullPath(imageRef);
            if (!File.Exists(path)) return null;
            using var stream = File.OpenRead(path);
            // OnLoad reads all pixels before the stream is disposed, and Freeze makes the frame
            // immutable so it can be shared across threads. Only the first frame is used.
            var frame = BitmapDecoder.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
            frame.Freeze(); return frame;
        }
        catch (Exception) { return null; }
    }
    private void Refresh()
    {
        // Before the first rebuild SelectedIndex is -1, and the clamp below turns it into 0, the
        // first tab.
        int selected = _tabs.SelectedIndex;
        _tableEdits.Clear();
        _tabs.Items.Clear();
        _tabs.Items.Add(new TabItem { Header = "舞美换景表", Content = PlanPage(false) });
        _tabs.Items.Add(new TabItem { Header = "服装Cue管理", Content = PlanPage(true) });
        _tabs.Items.Add(new TabItem { Header = "角色与演员管理", Content = ActorPage() });
        _tabs.Items.Add(new TabItem { Header = "剧本资料", Content = ScriptInfoPage() });
        // During a batch only the actor tab stays enabled.
        foreach (TabItem item in _tabs.Items) item.IsEnabled = !_batchActive || item.Header?.ToString() == "角色与演员管理";
        _tabs.SelectedIndex = Math.Clamp(selected, 0, 3);
    }

    private void ValidateRow(AiSetPlan row)
    {
        if (row.Name.Length == 0) throw new IOException("请填写方案名称。");
        // A costume plan may use a scene only if that scene lists no people or lists its
        // character. For example, scene people [A, B] with character C throws.
        if (row is AiCostumePlan costume && row.SceneKeys.Any(k => _scenes.First(x => x.Key == k).People.Length > 0 && !_scenes.First(x => x.Key == k).People.Contains(costume.Character))) throw new IOException("该人物未在所选场次出场，请重新选择共用场次。");
    }

}
