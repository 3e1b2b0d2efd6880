/*
 * Code-behind for the main WPF window, which drives window chrome, the header menus, the module
 * panel, a workspace-only full-screen mode, drag reordering of known devices, and a confirmed
 * shutdown, all around one MainViewModel that serves as DataContext. The constructor subscribes to
 * static task events and view-model property changes and undoes each subscription on Closed.
 * Loaded starts telemetry, the update check and remote content without awaiting them, then awaits
 * view-model initialization. Whether the module panel is open lives in the view model, and
 * ApplyProjectPanelState turns it into column widths. Closing is first cancelled and confirmed,
 * then resources are released and Close runs again.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Shell;
using System.Threading.Tasks;
using MA2Workbench.Services;
using MA2Workbench.ViewModels;
using MA2Workbench.Views;

namespace MA2Workbench;

public partial class MainWindow : Window
{
    /// <summary>
    /// Single view model shared as DataContext and as the source of every command used here; it is
    /// disposed asynchronously in OnClosing.
    /// </summary>
    private readonly MainViewModel _viewModel = new();
    private readonly UpdateService _updateService = new();
    private readonly TelemetryService _telemetryService = new();
    private readonly ContentService _contentService = new();
    /// <summary>
    /// Advances the home carousel by running NextHomeSlideCommand every 8 seconds; started on
    /// Loaded and stopped during close.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _homeCarouselTimer = new()
    {
        Interval = TimeSpan.FromSeconds(8)
    };
    /// <summary>
    /// Set only after both close confirmations pass, so the second Close issued from OnClosing goes
    /// straight to the base handler without prompting again.
    /// </summary>
    private bool _isClosing;
    /// <summary>
    /// Last usable module panel width. It starts at 260 and is only overwritten by widths of at
    /// least 160, so reopening never yields a sliver.
    /// </summary>
    private double _lastModulePanelWidth = 260;
    /// <summary>
    /// Delay before the application menu gives way to the project name once the pointer leaves the
    /// top region; RestoreProjectName decides on each tick.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _menuRestoreTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(250)
    };
    /// <summary>
    /// True only when hovering the tool rail opened the panel; leaving the panel closes it only in
    /// that case, and any explicit click clears it.
    /// </summary>
    private bool _modulePanelAutoOpened;
    /// <summary>
    /// Window-relative point of the last left press in the device list, compared against the system
    /// drag thresholds in the mouse-move handler.
    /// </summary>
    private Point _deviceDragStart;
    private bool _workspaceFullScreen;
    /// <summary>
    /// Captured on entering workspace full screen and read back on leaving it.
    /// </summary>
    private WindowState _savedWindowState;
    private WindowStyle _savedWindowStyle;
    private GridLength _savedToolRailWidth;
    private GridLength _savedModulePanelWidth;
    private GridLength _savedModuleSplitterWidth;
    /// <summary>
    /// The command rows' height bindings are saved before the rows are zeroed so they can be
    /// reattached on exit; each is reattached only if one existed.
    /// </summary>
    private BindingBase? _commandSplitterBinding;
    private BindingBase? _commandPanelBinding;

    public MainWindow()
    {
        InitializeComponent();
        SourceInitialized += (_, _) =>
        {
            // タイトルバーの丸アイコンを隠した直後に、最大化サイズだけを残り作業域へ
            // 縮める。これは全体拡大ではなく、タスクバーを隠さない最大化境界を
            // DPI/モニター境界で補正するだけのための処理だ。
            WindowChromeTheme.HideCaptionIcon(this);
            WindowChromeTheme.ConstrainMaximizeToWorkArea(this);
        };
        Loaded += (_, _) => WindowChromeTheme.HideCaptionIcon(this);
        _menuRestoreTimer.Tick += RestoreProjectName;
        Closed += (_, _) => _menuRestoreTimer.Stop();
        // These are static events, so the Closed handler below unsubscribes them to stop the
        // static side from holding this window.
        AiBackgroundWindows.Changed += RefreshAiTaskStatus;
        ProductionTaskQueue.Changed += RefreshAiTaskStatus;
        Closed += (_, _) =>
        {
            AiBackgroundWindows.Changed -= RefreshAiTaskStatus;
            ProductionTaskQueue.Changed -= RefreshAiTaskStatus;
        };

        // Sizing runs in the constructor, before the window is first shown.
        ApplyInitialWindowBounds();
        DataContext = _viewModel;
        _viewModel.PropertyChanged += ProjectPanelState_OnChanged;
        Closed += (_, _) => _viewModel.PropertyChanged -= ProjectPanelState_OnChanged;
        // PasswordBox.Password is not bindable, so the initial value is copied in here and
        // PasswordBox_OnPasswordChanged copies edits back.
        PasswordBox.Password = _viewModel.Password;
        _homeCarouselTimer.Tick += (_, _) => _viewModel.NextHomeSlideCommand.Execute(null);
        Loaded += MainWindow_OnLoaded;
    }

    private void MainWorkspaceFrame_OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // 外枠の角丸とWebViewの四角さがぶつからないよう、実寸に追従する
        // 8px半径の角丸クリップを被せて画面隅を切り取る。
        if (sender is FrameworkElement element)
            element.Clip = new System.Windows.Media.RectangleGeometry(
                new Rect(0, 0, element.ActualWidth, element.ActualHeight), 8, 8);
    }

    /// <summary>
    /// Example: with a 1366×728 work area and a larger XAML size, the window shrinks to 1366×728,
    /// the offsets clamp to 0, and the window opens maximized because 1366 ≤ 1400.
    /// </summary>
    private void ApplyInitialWindowBounds()
    {
        var workArea = SystemParameters.WorkArea;
        // 拡大補正ではなく、作業領域が小さい端末で起動窓だけを可視範囲内へ収める。
        MinWidth = Math.Min(MinWidth, workArea.Width);
        MinHeight = Math.Min(MinHeight, workArea.Height);
        Width = Math.Min(Width, workArea.Width);
        Height = Math.Min(Height, workArea.Height);
        // Centres the window in the work area; Math.Max keeps the offset non-negative when the
        // window already fills an axis.
        Left = workArea.Left + Math.Max(0, (workArea.Width - Width) / 2);
        Top = workArea.Top + Math.Max(0, (workArea.Height - Height) / 2);

        // 150%拡大の環境では論理解像度が狭くなるため、起動時から作業領域いっぱいに開く。
        if (workArea.Width <= 1400 || workArea.Height <= 800)
            WindowState = WindowState.Maximized;
    }

    /// <summary>
    /// The three background tasks are discarded rather than awaited so the window stays responsive;
    /// only view-model initialization is awaited, and ConfigureAwait(true) resumes on the UI
    /// thread.
    /// </summary>
    private async void MainWindow_OnLoaded(object sender, RoutedEventArgs e)
    {
        _ = ReportAnonymousOpenAsync();
        _ = CheckForUpdatesAsync();
        _ = LoadRemoteContentAsync();
        _homeCarouselTimer.Start();
        await _viewModel.InitializeAsync(App.RequestedProjectFile).ConfigureAwait(true);
    }

    /// <summary>
    /// A null result leaves the view model's existing content unchanged.
    /// </summary>
    private async Task LoadRemoteContentAsync()
    {
        var content = await _contentService.GetAsync().ConfigureAwait(true);
        if (content is not null)
            _viewModel.ApplyRemoteContent(content);
    }
    
    /// <summary>
    /// Items needing attention are finished background windows whose status contains "完成" plus
    /// queue tasks in NeedsAttention; running counts active windows plus Running or Waiting tasks.
    /// Attention wins, so 1 finished window and 3 running tasks show the attention text.
    /// </summary>
    private void RefreshAiTaskStatus()
    {
        var managed = AiBackgroundWindows.Entries;
        var attention = managed.Count(x => !x.Running && x.Status.Contains("完成")) + ProductionTaskQueue.Tasks.Count(x => x.State == MA2Workbench.Models.DesignTaskState.NeedsAttention);
        var running = managed.Count(x => x.Running) + ProductionTaskQueue.Tasks.Count(x => x.State is MA2Workbench.Models.DesignTaskState.Running or MA2Workbench.Models.DesignTaskState.Waiting);
        AiTasksButton.Content = attention > 0 ? $"AI任务（{attention}项待查看）" : running > 0 ? $"AI任务（{running}项运行中）" : "AI 任务";
        // The tooltip lists only background-window descriptions, not queue tasks.
        AiTasksButton.ToolTip = string.Join("\n", managed.Select(x => x.Description));
    }
    
    private void AiTasks_OnClick(object sender, RoutedEventArgs e)
    {
        // Queued production tasks take precedence; the background-window list is shown only when
        // the queue is empty.
        if (ProductionTaskQueue.Tasks.Count > 0) ProductionWorkflowWorkspace.ShowTasks();
        else AiBackgroundWindows.ShowTasks(this);
    }

    private void AiSettings_OnClick(object sender, RoutedEventArgs e)
    {
        // Failures while opening the dialog are reported in a message box instead of escaping the
        // click handler.
        try { new AiSettingsDialog(false) { Owner = this }.ShowDialog(); }
        catch (Exception ex) { ThemedMessageBox.Show(this, "无法打开 AI 设置：" + ex.Message, "设置", MessageBoxButton.OK, MessageBoxImage.Information); }
    }

    private void MessagesButton_OnClick(object sender, RoutedEventArgs e)
    {
        // Messages are marked read before the modal centre opens, so the unread state is already
        // cleared while it is shown.
        _viewModel.MarkMessagesRead();
        new MessageCenterWindow(_viewModel.Messages) { Owner = this }.ShowDialog();
    }

    private void AboutMenu_OnClick(object sender, RoutedEventArgs e)
    {
        new AboutWindow { Owner = this }.ShowDialog();
    }

    private async Task ReportAnonymousOpenAsync()
    {
        try
        {
            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0, 0);
            await _telemetryService.ReportOpenAsync(version).ConfigureAwait(true);
        }
        catch
        {
            // 利用統計の送信に失敗してもアプリの起動は妨げない。
        }
    }

    /// <summary>
    /// Returns quietly when there is no result or no update. For a required update the app shuts
    /// down if the user answers No, or answers Yes and the page opens; Yes with a failed open keeps
    /// the app running.
    /// </summary>
    private async Task CheckForUpdatesAsync()
    {
        try
        {
            var current = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0, 0);
            var result = await _updateService.CheckAsync(current).ConfigureAwait(true);
            if (result is null || !result.HasUpdate)
                return;

            var info = result.Info;
            var answer = ThemedMessageBox.Show(
                $"{info.Title}\n\n当前版本：{current.Major}.{current.Minor}.{Math.Max(0, current.Build)}\n最新版本：{info.LatestVersion}\n\n{info.Notes}" +
                (result.IsRequired ? "\n\n此版本必须更新后才能继续使用。是否立即打开下载页面？" : "\n\n是否打开下载页面？"),
                result.IsRequired ? "ShowNexa 必须更新" : "ShowNexa 更新",
                MessageBoxButton.YesNo,
                result.IsRequired ? MessageBoxImage.Warning : MessageBoxImage.Information);

            // OpenDownloadPage is called only on Yes, through short-circuit evaluation.
            bool openedDownload = answer == MessageBoxResult.Yes && OpenDownloadPage(info.DownloadUrl);
            if ((answer == MessageBoxResult.No || openedDownload) && result.IsRequired)
                Application.Current.Shutdown();
        }
        catch
        {
            // 更新確認に失敗してもアプリを利用停止にしない。ネットワーク状態や一時的なサーバー障害を考慮する。
        }
    }

    /// <summary>
    /// Returns true only when a process was started for an absolute HTTPS URL; a null, relative or
    /// non-HTTPS value, or any launch exception, yields false.
    /// </summary>
    private static bool OpenDownloadPage(string? value)
    {
        try
        {
            // HTTPSの絶対URLだけを開き、それ以外のダウンロード先への誘導を防ぐ。
            if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
                return false;
            // UseShellExecute lets the shell hand the URL to the default browser.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            return true;
        }
        catch
        {
            return false;
        }
    }

    private void PasswordBox_OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        _viewModel.Password = PasswordBox.Password;
    }

    /// <summary>
    /// F10 always shows and focuses the application menu. Esc first closes a visible menu and
    /// otherwise leaves full screen only while it is active. F11 toggles full screen unless another
    /// window of the app is visible or focus sits in a different window.
    /// </summary>
    private void MainWindow_OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.F10)
        {
            SetApplicationMenuVisible(true);
            ApplicationMenu.Focus();
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Escape && ApplicationMenu.Visibility == Visibility.Visible)
        {
            SetApplicationMenuVisible(false);
            e.Handled = true;
            return;
        }
        const Key workspaceFullScreenKey = Key.F11;
        // Esc は作業画面全画面の間だけ全画面解除に使い、F11 は常に切替に使う。
        if (e.Key != workspaceFullScreenKey && (e.Key != Key.Escape || !_workspaceFullScreen))
            return;
        // Any other visible application window, such as an open dialog, blocks the toggle.
        if (Application.Current.Windows.OfType<Window>().Any(window => !ReferenceEquals(window, this) && window.IsVisible))
            return;
        if (Keyboard.FocusedElement is DependencyObject focused && Window.GetWindow(focused) != this)
            return;
        ToggleWorkspaceFullScreen();
        e.Handled = true;
    }

    /// <summary>
    /// Coalesces ScrollIntoView requests so only one deferred reveal is queued at a time.
    /// </summary>
    private bool _moduleTabRevealPending;
    public bool IsWorkspaceFullScreen => _workspaceFullScreen;

    /// <summary>
    /// Entering full screen saves the current sizes, zeroes every row and column around the
    /// workspace, and makes the window borderless and maximized. Leaving restores the saved window
    /// state, column widths and bindings. In both cases keyboard focus is returned afterwards.
    /// </summary>
    public void ToggleWorkspaceFullScreen()
    {
        var focused = Keyboard.FocusedElement;
        if (!_workspaceFullScreen)
        {
            _savedWindowState = WindowState;
            _savedWindowStyle = WindowStyle;
            _savedToolRailWidth = ToolRailColumn.Width;
            _savedModulePanelWidth = ModulePanelColumn.Width;
            _savedModuleSplitterWidth = ModuleSplitterColumn.Width;
            _commandSplitterBinding = BindingOperations.GetBindingBase(CommandSplitterRow, RowDefinition.HeightProperty);
            _commandPanelBinding = BindingOperations.GetBindingBase(CommandPanelRow, RowDefinition.HeightProperty);

            // 作業領域だけ全画面表示にする。周辺の行と列を寸法0へ落とす。
            WindowChrome.GetWindowChrome(this).CaptionHeight = 0;
            HeaderRow.Height = new GridLength(0);
            StatusRow.Height = new GridLength(0);
            ToolRailColumn.Width = new GridLength(0);
            ModulePanelColumn.Width = new GridLength(0);
            ModuleSplitterColumn.Width = new GridLength(0);
            ModuleTabsRow.Height = new GridLength(0);
            CommandSplitterRow.Height = new GridLength(0);
            CommandPanelRow.Height = new GridLength(0);
            // The window goes through Normal before the style change so that maximizing is applied
            // afresh to the borderless window.
            WindowState = WindowState.Normal;
            WindowStyle = WindowStyle.None;
            WindowState = WindowState.Maximized;
            _workspaceFullScreen = true;
        }
        else
        {
            // The same Normal step comes first on exit, before the saved style and state are
            // reapplied.
            WindowState = WindowState.Normal;
            WindowStyle = _savedWindowStyle;
            WindowState = _savedWindowState;
            WindowChrome.GetWindowChrome(this).CaptionHeight = 40;
            // Header, status and tab rows go back to fixed heights of 40, 32 and 36 rather than to
            // saved values.
            HeaderRow.Height = new GridLength(40);
            StatusRow.Height = new GridLength(32);
            ToolRailColumn.Width = _savedToolRailWidth;
            ModulePanelColumn.Width = _savedModulePanelWidth;
            ModuleSplitterColumn.Width = _savedModuleSplitterWidth;
            ModuleTabsRow.Height = new GridLength(36);
            if (_commandSplitterBinding is not null)
                BindingOperations.SetBinding(CommandSplitterRow, RowDefinition.HeightProperty, _commandSplitterBinding);
            if (_commandPanelBinding is not null)
                BindingOperations.SetBinding(CommandPanelRow, RowDefinition.HeightProperty, _commandPanelBinding);
            _workspaceFullScreen = false;
        }

        // ウィンドウ寸法変更はグリッド再レイアウト後にキーボードフォーカスが移ることがあるため、元の入力要素へ戻す。
        if (focused is not null)
            Dispatcher.BeginInvoke(() => Keyboard.Focus(focused), System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Mirrors the main password box, passing the import login password into the view model on
    /// every change.
    /// </summary>
    private void ImportPasswordBox_OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (sender is PasswordBox passwordBox)
            _viewModel.ImportLoginPassword = passwordBox.Password;
    }

    /// <summary>
    /// Rebuilds the project menu on each click so the current project, recent list and cue-monitor
    /// state are always fresh. The recent list skips the current root, compared case-insensitively,
    /// and shows a disabled placeholder when empty.
    /// </summary>
    private void ProjectMenuButton_OnClick(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu
        {
            PlacementTarget = ProjectMenuButton,
            Placement = PlacementMode.Bottom,
            MinWidth = 340,
            MaxWidth = 560
        };

        void Item(string label, ICommand command) => menu.Items.Add(new MenuItem { Header = label, Command = command });

        // Two-line entry with the title above a smaller muted path; both are trimmed with
        // ellipses, and the tooltip shows the full root.
        MenuItem ProjectEntry(string root, string title)
        {
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text = title, TextTrimming = TextTrimming.CharacterEllipsis });
            var path = new TextBlock { Text = root, FontSize = 11, Margin = new Thickness(0, 3, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis };
            path.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush");
            panel.Children.Add(path);
            return new MenuItem { Header = panel, ToolTip = root };
        }

        // プロジェクトの基本操作。
        Item("打开项目…", _viewModel.OpenProjectCommand);
        Item("新建项目", _viewModel.NewProjectCommand);
        menu.Items.Add(new Separator());
        Item("保存", _viewModel.SaveProjectCommand);
        Item("另存为…", _viewModel.SaveProjectAsCommand);
        Item("打包整个工程…", _viewModel.PackProjectCommand);
        menu.Items.Add(new Separator());
        menu.Items.Add(new MenuItem { Header = "当前项目", IsEnabled = false });
        var current = ProjectEntry(_viewModel.ProjectRoot, _viewModel.ProjectDisplayName);
        current.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x24, 0x3D, 0x56));
        menu.Items.Add(current);
        menu.Items.Add(new Separator());
        menu.Items.Add(new MenuItem { Header = "最近项目", IsEnabled = false });
        var recent = _viewModel.RecentProjectRoots.Where(x => !string.Equals(x, _viewModel.ProjectRoot, StringComparison.OrdinalIgnoreCase)).ToList();
        foreach (var root in recent)
        {
            // A recent project's name comes from its manifest when one can be read and otherwise
            // falls back to the folder name.
            var name = WorkbenchProjectService.ReadManifest(root)?.Name ?? Path.GetFileName(root);
            var item = ProjectEntry(root, name);
            // キュー監視の起動中は、作業ディレクトリを失わないよう直接のプロジェクト切替を止める。
            item.IsEnabled = !_viewModel.CueMonitor.IsActive;
            item.Click += (_, _) => _viewModel.OpenRecentProjectRoot(root, true);
            menu.Items.Add(item);
        }
        if (recent.Count == 0) menu.Items.Add(new MenuItem { Header = "暂无最近项目", IsEnabled = false });

        // The menu is attached to the button before opening so PlacementTarget positioning
        // applies.
        ProjectMenuButton.ContextMenu = menu;
        menu.IsOpen = true;
    }

    private void ApplicationMenuButton_OnClick(object sender, RoutedEventArgs e)
    {
        SetApplicationMenuVisible(ApplicationMenu.Visibility != Visibility.Visible);
    }

    /// <summary>
    /// The application menu and the project name/button are mutually exclusive. Stopping the timer
    /// keeps a pending auto-hide from undoing an explicit show or hide.
    /// </summary>
    private void SetApplicationMenuVisible(bool visible)
    {
        _menuRestoreTimer.Stop();
        ApplicationMenu.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        ProjectMenuButton.Visibility = visible ? Visibility.Collapsed : Visibility.Visible;
        HeaderProjectName.Visibility = visible ? Visibility.Collapsed : Visibility.Visible;
    }

    private void TopMenuRegion_OnMouseEnter(object sender, MouseEventArgs e)
    {
        _menuRestoreTimer.Stop();
    }

    /// <summary>
    /// The hide delay starts only when the menu is showing; entering the region again stops it.
    /// </summary>
    private void TopMenuRegion_OnMouseLeave(object sender, MouseEventArgs e)
    {
        if (ApplicationMenu.Visibility == Visibility.Visible)
            _menuRestoreTimer.Start();
    }

    /// <summary>
    /// DispatcherTimer repeats, so returning here keeps the check running every 250 ms until the
    /// pointer is away and no top-level submenu is open; the hide then stops the timer.
    /// </summary>
    private void RestoreProjectName(object? sender, EventArgs e)
    {
        if (TopMenuRegion.IsMouseOver || ApplicationMenu.Items.OfType<MenuItem>().Any(x => x.IsSubmenuOpen))
            return;
        SetApplicationMenuVisible(false);
    }

    private void WindowMinimize_OnClick(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void WindowMaximize_OnClick(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }

    private void WindowClose_OnClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Walks up the visual tree from the clicked element so buttons and menu items keep their
    /// clicks. A double click toggles maximize, and anything else starts a window drag.
    /// </summary>
    private void HeaderDrag_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // カスタムタイトルバー上のメニューとボタンはドラッグ操作を横取りしてはならない。
        for (DependencyObject? source = e.OriginalSource as DependencyObject; source != null; source = System.Windows.Media.VisualTreeHelper.GetParent(source))
        {
            if (source is ButtonBase or MenuItem)
                return;
        }
        if (e.ClickCount == 2)
        {
            WindowMaximize_OnClick(sender, e);
            return;
        }
        DragMove();
    }

    private void WorkbenchPanel_OnClick(object sender, RoutedEventArgs e)
    {
        // Going to the home module also closes the module panel.
        _viewModel.SelectModuleCommand.Execute(MainViewModel.HomeModule);
        SetModulePanelOpen(false);
    }

    private void ProjectPanel_OnClick(object sender, RoutedEventArgs e)
    {
        _modulePanelAutoOpened = false;
        // A menu item always opens the panel; other senders toggle it. Clearing the auto-open flag
        // keeps the panel from closing when the mouse leaves.
        var open = sender is MenuItem || !_viewModel.IsModulePanelOpen;
        SetModulePanelOpen(open);
    }

    private void WorkspaceFullScreen_OnClick(object sender, RoutedEventArgs e)
    {
        ToggleWorkspaceFullScreen();
    }

    private void FileMenuButton_OnClick(object sender, RoutedEventArgs e)
    {
        // Opens the button's own ContextMenu on a left click, anchored to that button; buttons
        // without one do nothing.
        if (sender is Button { ContextMenu: { } menu })
        {
            menu.PlacementTarget = (Button)sender;
            menu.IsOpen = true;
        }
    }

    /// <summary>
    /// Hovering opens the panel only temporarily, and ModulePanel_OnMouseLeave closes it again
    /// unless a click pins it first.
    /// </summary>
    private void ToolRail_OnMouseEnter(object sender, MouseEventArgs e)
    {
        if (_viewModel.IsModulePanelOpen)
            return;

        // マウスを載せただけで項目パネルを一時的に開く。
        _modulePanelAutoOpened = true;
        SetModulePanelOpen(true);
    }

    /// <summary>
    /// Pressing on the rail pins the panel open, even if hover had already opened it.
    /// </summary>
    private void ToolRail_OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        _modulePanelAutoOpened = false;
        SetModulePanelOpen(true);
    }

    private void ModulePanel_OnMouseLeave(object sender, MouseEventArgs e)
    {
        if (!_modulePanelAutoOpened)
            return;

        _modulePanelAutoOpened = false;
        SetModulePanelOpen(false);
    }

    private void CollapseModulePanel_OnClick(object sender, RoutedEventArgs e)
    {
        _modulePanelAutoOpened = false;
        SetModulePanelOpen(false);
    }

    private void ModuleTabs_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Non-string selections are ignored. The command runs only when the module differs from
        // the view model's, so a selection that already matches does not execute it again.
        if (sender is not ListBox listBox || listBox.SelectedItem is not string module)
            return;
        if (module != _viewModel.SelectedModule)
        {
            _viewModel.SelectModuleCommand.Execute(module);
            _modulePanelAutoOpened = false;
        }
        KeepSelectedModuleTabVisible();
    }

    private void ModuleTabs_OnLoaded(object sender, RoutedEventArgs e) => KeepSelectedModuleTabVisible();
    private void ModuleTabs_OnSizeChanged(object sender, SizeChangedEventArgs e) => KeepSelectedModuleTabVisible();

    /// <summary>
    /// Defers the scroll to Loaded priority, after layout has settled the wrapped tab height. It is
    /// skipped in full screen or while the tab list has zero height.
    /// </summary>
    private void KeepSelectedModuleTabVisible()
    {
        // 折り返し高さが確定してから可視化し、現在モジュールを勝手にスクロールで隠さない。
        if (_moduleTabRevealPending)
            return;
        _moduleTabRevealPending = true;
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
        {
            _moduleTabRevealPending = false;
            if (!_workspaceFullScreen && ModuleTabs.ActualHeight > 0 && ModuleTabs.SelectedItem is not null)
                ModuleTabs.ScrollIntoView(ModuleTabs.SelectedItem);
        });
    }

    /// <summary>
    /// Only widths of at least 160 are kept, so dragging the splitter nearly shut does not become
    /// the reopen width.
    /// </summary>
    private void ModuleSplitter_OnDragCompleted(object sender, DragCompletedEventArgs e)
    {
        if (ModulePanelColumn.ActualWidth >= 160)
            _lastModulePanelWidth = ModulePanelColumn.ActualWidth;
    }

    /// <summary>
    /// If the view model raises PropertyChanged for IsModulePanelOpen, ApplyProjectPanelState runs
    /// again through ProjectPanelState_OnChanged with the same widths.
    /// </summary>
    private void SetModulePanelOpen(bool open)
    {
        _viewModel.IsModulePanelOpen = open;
        ApplyProjectPanelState();
    }

    private void ProjectPanelState_OnChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainViewModel.IsModulePanelOpen))
            ApplyProjectPanelState();
    }

    /// <summary>
    /// Example: closing at an actual width of 300 stores 300 and reopening restores 300. Closing at
    /// 120 keeps the earlier value, for example 260, and Math.Max still enforces 160. Full screen
    /// skips this because its columns are managed separately.
    /// </summary>
    private void ApplyProjectPanelState()
    {
        // 作業画面だけを全画面化している間は、最小化済みの項目パネル列を再展開しない。
        if (_workspaceFullScreen)
            return;

        var open = _viewModel.IsModulePanelOpen;
        if (!open && ModulePanelColumn.ActualWidth >= 160)
            _lastModulePanelWidth = ModulePanelColumn.ActualWidth;

        ModulePanelColumn.Width = open ? new GridLength(Math.Max(160, _lastModulePanelWidth)) : new GridLength(0);
        ModuleSplitterColumn.Width = open ? new GridLength(5) : new GridLength(0);
    }

    private void KnownDevicesList_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // GetPosition(null) gives window coordinates, matching the comparison in the mouse-move
        // handler.
        _deviceDragStart = e.GetPosition(null);
    }

    /// <summary>
    /// A drag starts only while the left button is held, outside text boxes so text selection still
    /// works, and once either axis passes the system threshold. The payload is keyed by the
    /// NetworkDeviceItem type.
    /// </summary>
    private void KnownDevicesList_OnMouseMove(object sender, MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed || sender is not ListBox listBox || HasTextBoxAncestor(e.OriginalSource as DependencyObject)) return;
        var position = e.GetPosition(null);
        if (Math.Abs(position.X - _deviceDragStart.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(position.Y - _deviceDragStart.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        var item = ItemsControl.ContainerFromElement(listBox, e.OriginalSource as DependencyObject) as ListBoxItem;
        if (item?.DataContext is not MA2Workbench.Models.NetworkDeviceItem device) return;
        DragDrop.DoDragDrop(listBox, new DataObject(typeof(MA2Workbench.Models.NetworkDeviceItem), device), DragDropEffects.Move);
    }

    /// <summary>
    /// Drops are accepted only onto another device item; drops on empty list space or of other data
    /// are ignored, and the view model performs the reorder.
    /// </summary>
    private void KnownDevicesList_OnDrop(object sender, DragEventArgs e)
    {
        if (sender is not ListBox listBox || !e.Data.GetDataPresent(typeof(MA2Workbench.Models.NetworkDeviceItem))) return;
        if (e.Data.GetData(typeof(MA2Workbench.Models.NetworkDeviceItem)) is not MA2Workbench.Models.NetworkDeviceItem moved) return;
        if (ItemsControl.ContainerFromElement(listBox, e.OriginalSource as DependencyObject) is not ListBoxItem item || item.DataContext is not MA2Workbench.Models.NetworkDeviceItem target) return;
        _viewModel.MoveKnownNetworkDevice(moved, target);
    }

    /// <summary>
    /// Walks visual parents from the element, returning true at the first TextBox and false once
    /// the root passes with none found.
    /// </summary>
    private static bool HasTextBoxAncestor(DependencyObject? element)
    {
        for (; element is not null; element = System.Windows.Media.VisualTreeHelper.GetParent(element))
            if (element is TextBox)
                return true;
        return false;
    }

    /// <summary>
    /// The first pass cancels synchronously because the awaited cleanup finishes after Closing
    /// returns. Declining either prompt, checked in order with the second skipped on decline,
    /// leaves the window open. Once both are confirmed, _isClosing lets the final Close reach
    /// base.OnClosing.
    /// </summary>
    protected override async void OnClosing(CancelEventArgs e)
    {
        if (_isClosing)
        {
            base.OnClosing(e);
            return;
        }

        // 確認ダイアログが背面に隠れないよう、閉じる操作の時点で本ウィンドウを
        // 一時的に最前面へ上げ、表示・アクティブ化を強制してから確認する。
        // 確認が終わったら最前面指定は解除し、通常の Z 順へ戻す。
        e.Cancel = true;
        var wasTopmost = Topmost;
        // A minimized window is restored first so the confirmation dialog can be seen.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Topmost = true;
        Activate();
        Focus();
        try
        {
            if (!_viewModel.CueMonitor.ConfirmDiscard(this)
                || !_viewModel.ConfirmProjectClose(this))
                return;
        }
        finally
        {
            // Runs even when a confirmation throws, so the window never stays topmost.
            Topmost = wasTopmost;
        }

        _isClosing = true;
        // Disposal of the view model finishes before the timer and services are released and the
        // window closes again.
        await _viewModel.DisposeAsync().ConfigureAwait(true);
        _homeCarouselTimer.Stop();
        _contentService.Dispose();
        _updateService.Dispose();
        Close();
    }
}
