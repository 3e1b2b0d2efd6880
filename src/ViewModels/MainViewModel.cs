using System.Collections.ObjectModel;
using System.Net;
using System.Windows;
using System.Windows.Input;
using MA2Workbench.Core;
using MA2Workbench.Models;
using MA2Workbench.Services;
using MA2Workbench.Views;

namespace MA2Workbench.ViewModels;

/// <summary>The main window's state: the project, the console connection, the modules and the home page.</summary>
public sealed class MainViewModel : ObservableObject, IAsyncDisposable
{
    public const string HomeModule = "工作台", ScriptModule = "剧本分析", CueMonitorModule = "Cue 监控", ShowControlModule = "演出集控", FixtureModule = "灯库中心";
    private readonly Ma2TelnetClient _telnet = new();
    private readonly ConnectionSettings _settings = ConnectionSettingsStore.Load();
    private string _password = "";
    private bool _isConnected;
    private string _connectionStatus = "未连接";
    private string _projectRoot = "";
    private string _projectDisplayName = "";
    private string _selectedModule = HomeModule;
    private string _scriptWorkspacePage = "剧本信息";
    private bool _isModulePanelOpen = true;
    private HomeSlide? _currentSlide;
    private int _unreadMessages;
    private GridLength _commandPanelHeight = new(140);

    public MainViewModel()
    {
        // A newly chosen prompt file is written to settings at once, so a later restart restores
        // it.
        CueMonitor = new CueMonitorViewModel(_telnet, () => IsConnected, () => $"Host={Host}:{Port}; User={Username}; Project={ProjectRoot}", Log,
            promptFileChanged: path => { _settings.CuePromptFile = path; SaveSettings(); });
        ScriptAnalysis = new ScriptAnalysisViewModel(CueMonitor, () => IsConnected, () => Directory.Exists(WorkbenchProjectService.Ensure(ProjectRoot)),
            canWriteConsole: () => CueMonitor.CanWriteScriptCue);
        ScriptAnalysis.NavigateProfessional = page => SelectModule(page);
        ScriptAnalysis.ConsoleConnectionRequired += message => { Log(message); IsModulePanelOpen = true; ThemedMessageBox.Show(message + "\n请在左侧“控台连接”中连接 MA2。", "需要连接控台", MessageBoxButton.OK, MessageBoxImage.Information); };
        ScriptAnalysis.ShowImageFullscreenRequested += ShowImageFullscreen;
        ShowControl = new ShowControlViewModel(() => IsConnected, (command, ct) => _telnet.SendCommandAsync(command, ct), Log);
        // The client can raise this off the UI thread, so the handler is marshalled through Ui.
        _telnet.ConnectionClosed += (_, reason) => Ui(() =>
        {
            // This event may arrive after Disconnect has already cleared the flag, or more than
            // once. Only the first report while connected is acted on.
            if (!IsConnected) return;
            IsConnected = false;
            ConnectionStatus = "连接已断开：" + reason;
            CueMonitor.Disconnected();
            Log(ConnectionStatus);
        });
        ConnectCommand = new AsyncRelayCommand(_ => ConnectAsync(), _ => !IsConnected);
        DisconnectCommand = new RelayCommand(_ => Disconnect(), _ => IsConnected);
        // A missing or non-string parameter falls back to the home page.
        SelectModuleCommand = new RelayCommand(value => SelectModule(value as string ?? HomeModule));
        NextHomeSlideCommand = new RelayCommand(_ => NextSlide());
        OpenProjectCommand = new RelayCommand(_ => OpenProject());
        NewProjectCommand = new RelayCommand(_ => NewProject());
        SaveProjectCommand = new RelayCommand(_ => SaveProject());
        SaveProjectAsCommand = new RelayCommand(_ => SaveProjectAs());
        PackProjectCommand = new RelayCommand(_ => PackProject());
        ClearLogCommand = new RelayCommand(_ => Logs.Clear());
    }

    public CueMonitorViewModel CueMonitor { get; }
    public ScriptAnalysisViewModel ScriptAnalysis { get; }
    public ShowControlViewModel ShowControl { get; }
    public FixtureLibraryService FixtureLibrary { get; } = new();
    public ObservableCollection<LogEntry> Logs { get; } = [];
    public ObservableCollection<NetworkDeviceItem> KnownNetworkDevices { get; } = [];
    public ObservableCollection<RemoteMessage> Messages { get; } = [];
    public ObservableCollection<HomeSlide> Slides { get; } = [];
    public IReadOnlyList<string> Modules { get; } = [HomeModule, ScriptModule, CueMonitorModule, ShowControlModule, FixtureModule];
    public IReadOnlyList<string> ScriptPages { get; } = ["剧本信息", "人物信息", "总 Cue 表", "舞美设计", "服化设计", "灯光设计"];
    public IEnumerable<string> RecentProjectRoots => _settings.RecentProjectRoots;

    public ICommand ConnectCommand { get; }
    public ICommand DisconnectCommand { get; }
    public ICommand SelectModuleCommand { get; }
    public ICommand NextHomeSlideCommand { get; }
    public ICommand OpenProjectCommand { get; }
    public ICommand NewProjectCommand { get; }
    public ICommand SaveProjectCommand { get; }
    public ICommand SaveProjectAsCommand { get; }
    public ICommand PackProjectCommand { get; }
    public ICommand ClearLogCommand { get; }

    /// <summary>
    /// Connection fields are trimmed on entry. They are persisted only when SaveSettings runs, such
    /// as after a successful connect.
    /// </summary>
    public string Host { get => _settings.Host; set { _settings.Host = value.Trim(); OnPropertyChanged(); } }
    public int Port { get => _settings.Port; set { _settings.Port = value; OnPropertyChanged(); } }
    public string Username { get => _settings.Username; set { _settings.Username = value.Trim(); OnPropertyChanged(); } }
    public string LocalAddress { get => _settings.LocalAddress; set { _settings.LocalAddress = value.Trim(); OnPropertyChanged(); } }
    public string Password { get => _password; set => SetProperty(ref _password, value); }
    public string ImportLoginPassword { get; set; } = "";
    public string ConnectionStatus { get => _connectionStatus; private set => SetProperty(ref _connectionStatus, value); }

    public bool IsConnected
    {
        get => _isConnected;
        private set
        {
            // SetProperty returns false when the value is unchanged, which skips the refresh and
            // command re-evaluation.
            if (!SetProperty(ref _isConnected, value)) return;
            CueMonitor.RefreshAvailability();
            ScriptAnalysis.RefreshConnectionState();
            (ConnectCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
            (DisconnectCommand as RelayCommand)?.RaiseCanExecuteChanged();
        }
    }

    public string ProjectRoot { get => _projectRoot; private set => SetProperty(ref _projectRoot, value); }
    public string ProjectDisplayName { get => _projectDisplayName; private set => SetProperty(ref _projectDisplayName, value); }
    public string SelectedModule { get => _selectedModule; set => SetProperty(ref _selectedModule, value); }
    public string ScriptWorkspacePage { get => _scriptWorkspacePage; set => SetProperty(ref _scriptWorkspacePage, value); }
    public bool IsModulePanelOpen { get => _isModulePanelOpen; set => SetProperty(ref _isModulePanelOpen, value); }
    public HomeSlide? CurrentSlide { get => _currentSlide; private set => SetProperty(ref _currentSlide, value); }
    public int UnreadMessages { get => _unreadMessages; private set => SetProperty(ref _unreadMessages, value); }
    public GridLength CommandPanelHeight { get => _commandPanelHeight; set => SetProperty(ref _commandPanelHeight, value); }
    public GridLength CommandSplitterHeight { get; } = new(5);

    public Task InitializeAsync(string? requestedProjectFile)
    {
        // Read both values before any project opens, because OpenRoot overwrites
        // _settings.ProjectRoot with whatever root it opens.
        var (promptFile, lastProject) = (_settings.CuePromptFile, _settings.ProjectRoot);
        // An existing file stands for its containing folder. Any other non-blank argument is taken
        // as a folder path and is dropped later if that folder does not exist.
        var requested = string.IsNullOrWhiteSpace(requestedProjectFile) ? null
            : File.Exists(requestedProjectFile) ? Path.GetDirectoryName(Path.GetFullPath(requestedProjectFile)) : requestedProjectFile;
        // Any stops at the first candidate that exists and that OpenRoot accepts: the requested
        // path, then the last project. If neither works, a fresh "新项目" folder under
        // Documents\ShowNexa is opened.
        if (!new[] { requested, _settings.ProjectRoot }.Any(x => !string.IsNullOrWhiteSpace(x) && Directory.Exists(x) && OpenRoot(x)))
            OpenRoot(NewProjectFolder(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "ShowNexa")));
        // The saved prompt file belongs to the last project, so it is restored only when that same
        // project (compared case-insensitively) is the one that opened.
        if (string.Equals(ProjectRoot, lastProject, StringComparison.OrdinalIgnoreCase))
            CueMonitor.RestorePromptFile(promptFile); // after the project opens, so its prompts reach that project's Cue Core
        return Task.CompletedTask;
    }

    public void OpenRecentProjectRoot(string root, bool confirm)
    {
        if (confirm && !ConfirmProjectClose(null)) return;
        if (!Directory.Exists(root))
        {
            // A vanished folder is removed from the recent list, and the change is persisted right
            // away.
            _settings.RecentProjectRoots.Remove(root); SaveSettings(); OnPropertyChanged(nameof(RecentProjectRoots));
            ThemedMessageBox.Show("项目文件夹不存在：" + root, "打开项目", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        OpenRoot(root);
    }

    private bool OpenRoot(string root)
    {
        try
        {
            // The cue monitor is switched first because it is the only step that can refuse. On
            // refusal nothing else has changed yet, so the current project stays whole.
            if (!CueMonitor.SwitchProjectRoot(root)) { Log("项目未切换：Cue 监控正在运行或有未保存的提示。"); return false; }
            // Ensure may hand back a different path, so every later step uses the returned root.
            root = WorkbenchProjectService.Ensure(root);
            ScriptAnalysis.SwitchProjectRoot(root);
            ShowControl.SwitchProjectRoot(root);
            KnownNetworkDevices.Clear();
            foreach (var device in ProjectNetworkDeviceStore.Load(root))
                KnownNetworkDevices.Add(new NetworkDeviceItem { Address = device.Address, MacAddress = device.MacAddress, Alias = device.Alias, IsWatched = device.IsWatched });
            ProjectRoot = root;
            ProjectDisplayName = WorkbenchProjectService.ReadManifest(root)?.Name ?? Path.GetFileName(root);
            _settings.ProjectRoot = root;
            // This keeps the recent list unique and capped at 10, newest first. Reopening an entry
            // moves it to the front, and an 11th distinct root drops the oldest.
            _settings.RecentProjectRoots.RemoveAll(x => string.Equals(x, root, StringComparison.OrdinalIgnoreCase));
            _settings.RecentProjectRoots.Insert(0, root);
            if (_settings.RecentProjectRoots.Count > 10) _settings.RecentProjectRoots.RemoveRange(10, _settings.RecentProjectRoots.Count - 10);
            SaveSettings();
            OnPropertyChanged(nameof(RecentProjectRoots));
            Log("已打开项目：" + root);
            return true;
        }
        catch (Exception ex)
        {
            Log("打开项目失败：" + ex.Message);
            ThemedMessageBox.Show("打开项目失败：" + ex.Message, "打开项目", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }

    private static string NewProjectFolder(string parent)
    {
        // This returns the first free name, such as "新项目", "新项目 2", "新项目 3". The folder itself is
        // not created here.
        for (var i = 1; ; i++)
        {
            var folder = Path.Combine(parent, i == 1 ? "新项目" : "新项目 " + i);
            if (!Directory.Exists(folder)) return folder;
        }
    }

    private void OpenProject()
    {
        if (!ConfirmProjectClose(null)) return;
        var dialog = new Microsoft.Win32.OpenFileDialog { Title = "打开项目", Filter = "ShowNexa 项目|*" + WorkbenchProjectService.Extension };
        // The project file only selects its folder, and the folder is what opens.
        if (dialog.ShowDialog() == true) OpenRoot(Path.GetDirectoryName(dialog.FileName)!);
    }

    private void NewProject()
    {
        if (!ConfirmProjectClose(null)) return;
        var parent = Path.GetDirectoryName(ProjectRoot) ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        var dialog = new ProjectSaveDialog(Path.GetFileName(NewProjectFolder(parent)), parent) { Owner = Application.Current?.MainWindow };
        if (dialog.ShowDialog() != true) return;
        // An existing but empty folder is accepted, and so is a missing one.
        if (Directory.Exists(dialog.DestinationPath) && Directory.EnumerateFileSystemEntries(dialog.DestinationPath).Any())
        {
            ThemedMessageBox.Show("目标文件夹不是空的，请换一个名称或位置。", "新建项目", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        OpenRoot(dialog.DestinationPath);
    }

    private void SaveProject()
    {
        ScriptAnalysis.FlushPendingEdits();
        if (CueMonitor.SavePromptCommand.CanExecute(null)) CueMonitor.SavePromptCommand.Execute(null);
        ShowControl.SaveNow();
        SaveSettings();
        Log("项目已保存：" + ProjectRoot);
    }

    private void SaveProjectAs()
    {
        // Saving first makes the copy include edits still pending in the modules.
        SaveProject();
        var dialog = new ProjectSaveDialog(ProjectDisplayName + " 副本", Path.GetDirectoryName(ProjectRoot) ?? "") { Owner = Application.Current?.MainWindow };
        if (dialog.ShowDialog() != true) return;
        // The copy returned by SaveAs becomes the open project. OpenRoot reports its own failures.
        try { OpenRoot(WorkbenchProjectService.SaveAs(ProjectRoot, dialog.DestinationPath, dialog.ProjectName)); }
        catch (Exception ex) { ThemedMessageBox.Show("另存为失败：" + ex.Message, "另存为", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private void PackProject()
    {
        // Saving first makes the archive include edits still pending in the modules.
        SaveProject();
        var dialog = new Microsoft.Win32.SaveFileDialog { Title = "打包整个工程", Filter = "ZIP 压缩包|*.zip", FileName = ProjectDisplayName + ".zip" };
        if (dialog.ShowDialog() != true) return;
        try { WorkbenchProjectService.Pack(ProjectRoot, dialog.FileName); Log("工程已打包：" + dialog.FileName); }
        catch (Exception ex) { ThemedMessageBox.Show("打包失败：" + ex.Message, "打包整个工程", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    // The cue monitor's drafts are confirmed once, by the closing window or by CueMonitor.SwitchProjectRoot.
    public bool ConfirmProjectClose(Window? owner)
    {
        ScriptAnalysis.FlushPendingEdits();
        ShowControl.SaveNow();
        SaveSettings();
        return true;
    }

    private async Task ConnectAsync()
    {
        try
        {
            ConnectionStatus = $"正在连接 {Host}:{Port}…";
            // A blank or unparsable local address yields null.
            var local = IPAddress.TryParse(LocalAddress, out var address) ? address : null;
            await _telnet.ConnectAsync(Host, Port, Username, Password, local);
            // Settings are saved and IsConnected set only after a successful connect. A failure
            // leaves both untouched. The password is kept in _password and never goes into
            // _settings.
            SaveSettings();
            IsConnected = true;
            ConnectionStatus = $"已连接 {Host}:{Port}";
            Log(ConnectionStatus);
        }
        catch (Exception ex)
        {
            ConnectionStatus = "连接失败：" + ex.Message;
            Log(ConnectionStatus);
        }
    }

    private void Disconnect()
    {
        CueMonitor.Disconnected();
        // IsConnected is cleared before the socket closes, so the ConnectionClosed handler sees it
        // false and returns early. A user-initiated disconnect is then never logged as a lost
        // connection.
        IsConnected = false;
        _telnet.Disconnect();
        ConnectionStatus = "未连接";
        Log("已断开控台连接。");
    }

    private void SelectModule(string page)
    {
        // Script sub-page names open the script module on that page. Any other value is used as
        // the module name directly.
        if (ScriptPages.Contains(page)) { ScriptWorkspacePage = page; page = ScriptModule; }
        SelectedModule = page;
    }

    public void MoveKnownNetworkDevice(NetworkDeviceItem moved, NetworkDeviceItem target)
    {
        int from = KnownNetworkDevices.IndexOf(moved), to = KnownNetworkDevices.IndexOf(target);
        // Unknown items, or a drop onto the same position, change nothing and skip the save.
        if (from < 0 || to < 0 || from == to) return;
        KnownNetworkDevices.Move(from, to);
        // If the save fails, the new order stays in memory and is only logged.
        try { ProjectNetworkDeviceStore.Save(ProjectRoot, KnownNetworkDevices); }
        catch (IOException ex) { Log("设备顺序未保存：" + ex.Message); }
    }

    public void ApplyRemoteContent(RemoteContent content)
    {
        Messages.Clear();
        // Only active messages are shown, newest first. Every one of them counts as unread after
        // each refresh.
        foreach (var message in content.Messages.Where(x => x.Active).OrderByDescending(x => x.PublishedAt)) Messages.Add(message);
        Slides.Clear();
        foreach (var slide in content.Slides.Where(x => x.Active)) Slides.Add(slide);
        // The slide show restarts at the first active slide, or null when there are none.
        CurrentSlide = Slides.FirstOrDefault();
        UnreadMessages = Messages.Count;
    }

    public void MarkMessagesRead() => UnreadMessages = 0;

    private void NextSlide()
    {
        if (Slides.Count == 0) return;
        // This wraps around: with 3 slides, index 2 goes to 0. A current slide no longer in the
        // list gives IndexOf -1, which restarts at 0.
        CurrentSlide = Slides[(Slides.IndexOf(CurrentSlide!) + 1) % Slides.Count];
    }

    private static void ShowImageFullscreen(string path)
    {
        var window = new Window { Title = Path.GetFileName(path), WindowState = WindowState.Maximized, Background = System.Windows.Media.Brushes.Black, Owner = Application.Current?.MainWindow };
        window.Content = new System.Windows.Controls.Image { Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(path)), Stretch = System.Windows.Media.Stretch.Uniform };
        window.KeyDown += (_, e) => { if (e.Key == Key.Escape) window.Close(); };
        window.Show();
    }

    private void Log(string message) => Ui(() =>
    {
        Logs.Add(new LogEntry(DateTime.Now, "日志", message));
        while (Logs.Count > 500) Logs.RemoveAt(0);
    });

    private static void Ui(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        // With no dispatcher, or when already on the UI thread, the action runs inline. Otherwise
        // it is queued without waiting, so callers must not rely on it having run.
        if (dispatcher is null || dispatcher.CheckAccess()) action();
        else dispatcher.BeginInvoke(action);
    }

    private void SaveSettings()
    {
        // Only IOException is caught. Any other failure from the store propagates to the caller.
        try { ConnectionSettingsStore.Save(_settings); }
        catch (IOException ex) { Log("设置未保存：" + ex.Message); }
    }

    public async ValueTask DisposeAsync()
    {
        SaveSettings();
        // The cue monitor is disposed before the telnet client it was given.
        await CueMonitor.DisposeAsync();
        _telnet.Dispose();
    }
}
