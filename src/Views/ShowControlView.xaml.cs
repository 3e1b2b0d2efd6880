/*
 * Code-behind for a button canvas and property panel, driven by a ShowControlViewModel held as
 * DataContext. In edit mode the preview handlers turn a left press into one of three gestures: a
 * press on a button prepares the selection for dragging, a double click on empty space adds a
 * button, and a press on empty space starts a selection box. The fields below carry that gesture
 * from down through move to up while the canvas holds the mouse. The grid brush is rebuilt
 * whenever its visibility or size changes.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using MA2Workbench.Models;
using MA2Workbench.Services;
using MA2Workbench.ViewModels;

namespace MA2Workbench.Views;

/// <summary>演出集控：按钮画布（演出模式点击发送命令；编辑模式选择、拖动、框选、双击添加）与属性栏。DataContext 为 ShowControlViewModel。</summary>
public partial class ShowControlView : UserControl
{
    private Point _pressPoint;
    private Point? _selectionStart;
    private ShowControlButtonModel? _dragButton;
    /// <summary>
    /// Each selected button's position at press time; every move is applied from these origins, so
    /// offsets do not accumulate across move events.
    /// </summary>
    private Dictionary<ShowControlButtonModel, Point>? _dragOrigins;
    /// <summary>
    /// Decides on release whether a plain click on a grouped button narrows the selection to it.
    /// </summary>
    private bool _dragMoved;

    public ShowControlView()
    {
        InitializeComponent();
        DataContextChanged += (_, e) =>
        {
            if (e.OldValue is ShowControlViewModel old) old.PropertyChanged -= ViewModel_OnPropertyChanged;
            if (e.NewValue is ShowControlViewModel current) current.PropertyChanged += ViewModel_OnPropertyChanged;
            // Runs for every new DataContext, so the grid matches the new view model without
            // waiting for a property change.
            UpdateGrid();
        };
    }

    private ShowControlViewModel? ViewModel => DataContext as ShowControlViewModel;
    private static bool Toggle => (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) != 0;

    private void ViewModel_OnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(ShowControlViewModel.ShowGrid) or nameof(ShowControlViewModel.GridSize)) UpdateGrid();
    }

    private void UpdateGrid()
    {
        if (ViewModel is not { } vm) return;
        var cell = new Rect(0, 0, vm.GridSize, vm.GridSize);
        // The brush tiles one GridSize square whose outline forms the lines, so GridSize 20 draws
        // a line every 20 units.
        GridLayer.Fill = vm.ShowGrid
            ? new DrawingBrush(new GeometryDrawing(null, new Pen(ThemePalette.Brush("SeparatorBrush"), 1), new RectangleGeometry(cell)))
            { TileMode = TileMode.Tile, Viewport = cell, ViewportUnits = BrushMappingMode.Absolute, Viewbox = cell, ViewboxUnits = BrushMappingMode.Absolute }
            : null;
    }

    // In show mode the canvas leaves the mouse to the buttons (ExecuteButtonCommand); in edit mode it takes it.
    private void CanvasHost_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Outside edit mode the press is left unhandled, so it reaches the buttons.
        if (ViewModel is not { IsEditMode: true } vm) return;
        Keyboard.ClearFocus(); // commit the property panel's pending edit to the button it belongs to
        _pressPoint = e.GetPosition(CanvasHost);
        _selectionStart = null; _dragButton = null; _dragOrigins = null; _dragMoved = false;
        if ((e.OriginalSource as FrameworkElement)?.DataContext is ShowControlButtonModel button)
        {
            vm.NotifyEditModeCommandBlocked(button);
            vm.PrepareButtonForDrag(button, Toggle);
            // If the button is not selected after PrepareButtonForDrag, no drag follows, though
            // the mouse is still captured until release.
            _dragButton = button.IsSelected ? button : null;
            _dragOrigins = vm.SelectedButtons.ToDictionary(item => item, item => new Point(item.X, item.Y));
        }
        else if (e.ClickCount == 2)
        {
            // A double click on empty space adds a button at the press point and returns before
            // capturing the mouse.
            vm.AddButtonAt(_pressPoint.X, _pressPoint.Y);
            e.Handled = true;
            return;
        }
        else
        {
            _selectionStart = _pressPoint;
            UpdateSelectionBox(_pressPoint);
            SelectionBox.Visibility = Visibility.Visible;
        }
        CanvasHost.CaptureMouse();
        e.Handled = true;
    }

    private void CanvasHost_OnPreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (ViewModel is not { } vm || !CanvasHost.IsMouseCaptured) return;
        var point = e.GetPosition(CanvasHost);
        if (_dragButton is not null && _dragOrigins is not null)
        {
            // The dragged button snaps to the grid; the rest of the selection moves with it.
            var origin = _dragOrigins[_dragButton];
            // The offset comes from snapping only the dragged button, so the others keep their
            // spacing from it rather than each snapping on its own.
            var dx = vm.Snap(origin.X + point.X - _pressPoint.X) - origin.X;
            var dy = vm.Snap(origin.Y + point.Y - _pressPoint.Y) - origin.Y;
            // Once true it stays true for the gesture, even if the pointer returns to where it
            // started.
            _dragMoved |= dx != 0 || dy != 0;
            vm.MoveSelectedButtons(_dragOrigins, dx, dy);
        }
        else if (_selectionStart is not null)
        {
            UpdateSelectionBox(point);
        }
    }

    private void CanvasHost_OnPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (ViewModel is not { } vm || !CanvasHost.IsMouseCaptured) return;
        if (_selectionStart is { } start)
        {
            // A Rect built from two points normalises the corners, so dragging up or to the left
            // still gives a valid box.
            vm.SelectButtonsInRectangle(new Rect(start, e.GetPosition(CanvasHost)), Toggle);
            SelectionBox.Visibility = Visibility.Collapsed;
        }
        else if (_dragButton is not null && !_dragMoved && !Toggle && vm.SelectedButtons.Count > 1)
        {
            vm.SelectButton(_dragButton, false); // a click on one of a group without dragging selects it alone
        }
        _selectionStart = null; _dragButton = null; _dragOrigins = null;
        CanvasHost.ReleaseMouseCapture();
        e.Handled = true;
    }

    private void UpdateSelectionBox(Point point)
    {
        var area = new Rect(_selectionStart!.Value, point);
        Canvas.SetLeft(SelectionBox, area.X);
        Canvas.SetTop(SelectionBox, area.Y);
        SelectionBox.Width = area.Width;
        SelectionBox.Height = area.Height;
    }

    private void PanelSplitter_OnDragDelta(object sender, DragDeltaEventArgs e)
    {
        // Dragging right narrows the panel: a HorizontalChange of +30 takes 30 off its width.
        if (ViewModel is { } vm) vm.SetPropertyPanelWidth(vm.PropertyPanelWidth.Value - e.HorizontalChange);
    }

    /// <summary>
    /// A sender whose Tag is "Start" adds to the start actions; any other tag, or none, passes
    /// false.
    /// </summary>
    private void AddAction_OnClick(object sender, RoutedEventArgs e) =>
        ViewModel?.AddActionRow("Start".Equals((sender as FrameworkElement)?.Tag));

    private void RemoveAction_OnClick(object sender, RoutedEventArgs e)
    {
        // Whether the action is among the button's StartActions tells the view model which list to
        // remove it from.
        if (ViewModel is { SelectedButton: { } button } vm && (sender as FrameworkElement)?.DataContext is ShowControlAction action)
            vm.RemoveActionRow(action, button.StartActions.Contains(action));
    }
}
