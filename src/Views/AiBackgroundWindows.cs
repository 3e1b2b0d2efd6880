/*
 * Tracks AI task windows in one shared static list so a task can keep running while its window is
 * hidden and be brought back later. Open creates a window only when no entry has its key,
 * registers an entry, and hooks closing so a running task hides instead of closing; the entry
 * leaves the list only when the window really closes. Task code reports progress through Update,
 * which raises property changes and the shared Changed event. ShowTasks builds a single task-list
 * window bound to the same collection, with an empty-state overlay and a button that brings the
 * chosen window back.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace MA2Workbench.Views;

/// <summary>
/// One list row per task window; Description and Status are computed from _status, so they refresh
/// only when Update raises their change events.
/// </summary>
public sealed class AiBackgroundEntry : INotifyPropertyChanged
{
    public required string Key { get; init; }
    public required Window Window { get; init; }
    public string Description => $"{Window.Title} · {_status}";
    public bool Running { get; set; }
    public string Status => _status;
    string _status = "待开始";
    /// <summary>
    /// Running has no change event of its own; the Closing handler in Open reads it, and Notify
    /// then alerts every Changed subscriber, not just bindings to this entry.
    /// </summary>
    public void Update(string status, bool running)
    {
        _status = status;
        Running = running;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Description)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Status)));
        AiBackgroundWindows.Notify();
    }
    public event PropertyChangedEventHandler? PropertyChanged;
}
public static class AiBackgroundWindows
{
    static Window? _tasks;
    public static ObservableCollection<AiBackgroundEntry> Entries { get; } = [];
    public static event Action? Changed;
    public static void Notify() => Changed?.Invoke();
    public static Window Open(string key, Func<Window> create)
    {
        // A second call with the same key never invokes create; it shows the existing window and
        // returns that instead.
        var existing = Entries.FirstOrDefault(x => x.Key == key);
        if (existing != null) { Reveal(existing.Window); return existing.Window; }
        var window = create();
        var entry = new AiBackgroundEntry { Key = key, Window = window };
        Entries.Add(entry); Notify();
        window.Closing += (_, e) =>
        {
            // A close is cancelled while running unless the owner is hidden; with no owner the
            // test is null != false, which is true, so the window is hidden as well.
            if (entry.Running && window.Owner?.IsVisible != false) { e.Cancel = true; Background(window); }
        };
        window.Closed += (_, _) => { Entries.Remove(entry); Notify(); };
        window.Show();
        return window;
    }
    /// <summary>
    /// A window not opened through Open has no entry, so its update is skipped.
    /// </summary>
    public static void Update(Window window, string status, bool running = false) =>
        Entries.FirstOrDefault(x => x.Window == window)?.Update(status, running);
    public static void Background(Window window)
    {
        window.Hide();
        window.Owner?.Activate();
    }
    public static void Reveal(Window window)
    {
        window.Show();
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Activate();
    }
    public static Button BackgroundButton(Window window)
        => AiDialogUi.Button("后台运行／返回主界面", (_, _) => Background(window), "SecondaryButton");
    public static void ShowTasks(Window owner)
    {
        // Only one task-list window exists at a time; _tasks is cleared when it closes, so the
        // next call builds a new one.
        if (_tasks != null) { Reveal(_tasks); return; }
        var window = new Window { Owner = owner };
        _tasks = window;
        AiDialogUi.Theme(window, "AI 后台任务", 760, 460);
        var root = new DockPanel { Margin = new(16) };
        window.Content = root;
        var note = AiDialogUi.Label("生成时可继续使用主界面。选中任务查看进度或结果；批量任务中可暂停。退出软件会结束未完成任务，已保存的图片保留。");
        DockPanel.SetDock(note, Dock.Top);
        root.Children.Add(note);
        var list = new ListBox { ItemsSource = Entries, Margin = new(0, 12, 0, 8) };
        var stack = new FrameworkElementFactory(typeof(StackPanel));
        stack.SetValue(FrameworkElement.MarginProperty, new Thickness(12, 10, 12, 10));
        var title = new FrameworkElementFactory(typeof(TextBlock));
        title.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Window.Title"));
        title.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        title.SetValue(TextBlock.FontSizeProperty, 14d);
        title.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        stack.AppendChild(title);
        var status = new FrameworkElementFactory(typeof(TextBlock));
        status.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Status"));
        status.SetValue(TextBlock.ForegroundProperty, MA2Workbench.Services.ThemePalette.Brush("MutedTextBrush"));
        status.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 6, 0, 0));
        status.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        stack.AppendChild(status);
        var template = new DataTemplate { VisualTree = stack };
        list.ItemTemplate = template;
        var empty = AiDialogUi.EmptyState("暂无 AI 任务", "在剧本分析或设计工作台开始生成后，可在这里查看进度与结果。");
        // The grid stacks the empty-state panel over the list, and SyncEmpty shows it only while
        // Entries is empty.
        var content = new Grid(); content.Children.Add(list); content.Children.Add(empty);
        void SyncEmpty() => empty.Visibility = Entries.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        NotifyCollectionChangedEventHandler changed = (_, _) => SyncEmpty();
        Entries.CollectionChanged += changed;
        SyncEmpty();
        // Unsubscribing stops the static collection from keeping a handler for this closed window.
        window.Closed += (_, _) => Entries.CollectionChanged -= changed;
        var open = AiDialogUi.Button("打开选中任务", (_, _) =>
        {
            // Choosing a task reveals its window and also closes the task list.
            if (list.SelectedItem is AiBackgroundEntry entry) { Reveal(entry.Window); window.Close(); }
        }, "SecondaryButton");
        open.IsEnabled = false;
        list.SelectionChanged += (_, _) => open.IsEnabled = list.SelectedItem is AiBackgroundEntry;
        DockPanel.SetDock(open, Dock.Bottom);
        root.Children.Add(open);
        // Added last so the DockPanel fills the space between the note and the button with the
        // list.
        root.Children.Add(content);
        window.Closed += (_, _) => _tasks = null;
        window.Show();
    }
}
