/*
 * Links a rich-text prompt editor to a floating selection toolbar held by SelectionTools, and
 * keeps the bound prompt in sync through RichTextBinding. Scrolling, resizing, selection changes
 * and splitter drags all run PositionToolbar. That method shows the toolbar over the current
 * selection, or clears it when the view is hidden, the editor is disabled or nothing is selected.
 * When the view unloads, the toolbar is cleared and the view model flushes its bound prompt.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Threading;
using MA2Workbench.Services;
using MA2Workbench.ViewModels;

namespace MA2Workbench.Views;

[SuppressMessage("Maintainability", "CA1515:考虑将公共类型设为内部", Justification = "XAML 根元素必须保持可从外部引用。")]
[SuppressMessage("Design", "CA1001:拥有可释放类型的类型应该也可释放", Justification = "View 的生命周期由主窗口管理，不在内部释放。")]
public partial class CueMonitorView : UserControl
{
    public CueMonitorView()
    {
        InitializeComponent();
        SelectionTools.FormattingApplied += CommitFormatting;
        // ScrollChanged is a routed event raised by the editor's inner ScrollViewer, so it is
        // attached with AddHandler; each scroll re-anchors the toolbar.
        PromptEditor.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((_, _) => PositionToolbar()));
        SizeChanged += (_, _) => PositionToolbar();
        IsVisibleChanged += (_, _) => { if (!IsVisible) SelectionTools.Clear(); };
        Unloaded += (_, _) =>
        {
            SelectionTools.Clear();
            (DataContext as CueMonitorViewModel)?.FlushBoundPrompt();
        };
        // The check is queued at Input priority so that it runs after focus has moved. A click on
        // the toolbar, or focus returning to the editor, then leaves the toolbar open.
        PromptEditor.LostKeyboardFocus += (_, _) => Dispatcher.BeginInvoke(() =>
        {
            if (!PromptEditor.IsKeyboardFocusWithin && !SelectionTools.IsInteracting) SelectionTools.Clear();
        }, DispatcherPriority.Input);
    }

    private Popup SelectionToolbar => SelectionTools.Popup;

    private void PromptEditor_SelectionChanged(object sender, RoutedEventArgs e) => PositionToolbar();

    /// <summary>
    /// The toolbar is hidden while the splitter moves and is placed again in DragCompleted, once
    /// the editor's new layout is known.
    /// </summary>
    private void Splitter_DragStarted(object sender, DragStartedEventArgs e) => SelectionTools.Clear();

    private void Splitter_DragCompleted(object sender, DragCompletedEventArgs e) => PositionToolbar();

    private void PositionToolbar()
    {
        if (SelectionToolbar is null || PromptEditor is null) return;
        if (!IsVisible || !PromptEditor.IsEnabled || PromptEditor.Selection.IsEmpty)
        {
            SelectionTools.Clear();
            return;
        }
        // The toolbar gets a TextRange spanning the current selection's start and end.
        SelectionTools.Show(PromptEditor, new TextRange(PromptEditor.Selection.Start, PromptEditor.Selection.End));
    }

    private void PromptEditor_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Every edit pushes the document back through RichTextBinding.
        if (sender is RichTextBox editor) RichTextBinding.UpdateFromDocument(editor);
    }

    /// <summary>
    /// Runs after the toolbar applies formatting: it writes the changed document to the binding and
    /// returns focus to the editor.
    /// </summary>
    private void CommitFormatting()
    {
        RichTextBinding.UpdateFromDocument(PromptEditor);
        PromptEditor.Focus();
    }
}
