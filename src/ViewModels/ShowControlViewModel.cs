/*
 * Backs a canvas of show-control buttons with two modes: an edit mode where buttons are added,
 * selected (singly, by toggle or by rectangle), dragged, aligned and styled, and a locked
 * performance mode where clicking a button sends its start or stop command rows through the
 * injected send delegate. ExecuteButtonAsync moves each button through its states by pairing a
 * cancellable send run from _buttonActionRuns with an optional countdown from _buttonTimers. Both
 * are keyed by button Id, so a newer run or a manual stop can cancel an older one. Button edits
 * reach ButtonOnPropertyChanged, which copies shared settings across a multi-selection and
 * restarts a 500 ms debounce ending in SaveNow. Nothing is saved until SwitchProjectRoot sets a
 * root, cancels all runs and reloads the layout JSON.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using MA2Workbench.Core;
using MA2Workbench.Models;
using MA2Workbench.Services;

namespace MA2Workbench.ViewModels;

public sealed class ShowControlViewModel : ObservableObject
{
    /// <summary>
    /// Injected connection check; ExecuteButtonAsync and TestActionsAsync both refuse to send while
    /// it returns false.
    /// </summary>
    private readonly Func<bool> _canSend;
    /// <summary>
    /// Sends one command row; SendActionsAsync awaits it once per non-blank row, passing the run's
    /// token so a cancelled run stops at the next row.
    /// </summary>
    private readonly Func<string, CancellationToken, Task> _sendCommand;
    private readonly Action<string> _log;
    /// <summary>
    /// Confirmation prompt used only for buttons with RequireConfirmation; returning false aborts
    /// the run before any state changes.
    /// </summary>
    private readonly Func<string, bool> _confirm;
    /// <summary>
    /// Debounce timer for saving: ScheduleSave restarts it, so SaveNow runs 500 ms after the last
    /// change in a burst.
    /// </summary>
    private readonly DispatcherTimer _saveTimer;
    /// <summary>
    /// At most one countdown per button Id. RunTimerAsync removes its own entry when it ends;
    /// CancelTimer and CancelAllTimers remove and cancel entries early.
    /// </summary>
    private readonly Dictionary<Guid, CancellationTokenSource> _buttonTimers = new();
    /// <summary>
    /// At most one in-flight send per button Id. BeginActionRun cancels any earlier run before
    /// registering a new one, and ExecuteButtonAsync disposes its own source when it finishes.
    /// </summary>
    private readonly Dictionary<Guid, CancellationTokenSource> _buttonActionRuns = new();
    /// <summary>
    /// Re-entrancy guard: while ApplyPropertyToSelectedButtons sets properties on other buttons,
    /// their change events must not copy values onward again.
    /// </summary>
    private bool _isApplyingGroupProperty;
    private ShowControlButtonModel? _selectedButton;
    private bool _showGrid = true;
    private bool _snapToGrid = true;
    private double _gridSize = 20;
    private double _zoom = 1.0;
    private double _canvasWidth = 1600;
    private double _canvasHeight = 900;
    private bool _isEditMode;
    private bool _isPropertyPanelOpen;
    private double _propertyPanelWidth = 330;
    /// <summary>
    /// True during Load, so the property setters it calls (ShowGrid, GridSize, and so on) do not
    /// schedule a save of a half-built layout.
    /// </summary>
    private bool _isLoading;
    private string _status = "演出模式已锁定。点击按钮发送控制命令。";
    private string _projectRoot = "";
    /// <summary>
    /// Id of the single page this view model edits. Load replaces it with the page read from disk,
    /// and SaveNow writes it as both the page Id and ActivePageId.
    /// </summary>
    private Guid _pageId = Guid.NewGuid();

    public ShowControlViewModel(
        Func<bool> canSend,
        Func<string, CancellationToken, Task> sendCommand,
        Action<string> log,
        Func<string, bool>? confirm = null)
    {
        _canSend = canSend;
        _sendCommand = sendCommand;
        _log = log;
        // Without an injected prompt, falls back to a modal OK/Cancel box; only OK counts as
        // confirmation.
        _confirm = confirm ?? (message => ThemedMessageBox.Show(message, "确认执行", MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK);
        _saveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _saveTimer.Tick += (_, _) =>
        {
            // Stopping first makes each debounce burst produce a single save instead of one every
            // 500 ms.
            _saveTimer.Stop();
            SaveNow();
        };

        // SetModeCommand has no CanExecute predicate; its parameter string decides the mode in
        // SetMode.
        SetModeCommand = new RelayCommand(SetMode);
        TogglePropertyPanelCommand = new RelayCommand(_ => IsPropertyPanelOpen = !IsPropertyPanelOpen, _ => IsEditMode);
        AddButtonCommand = new RelayCommand(_ => AddButtonAt(80, 80), _ => IsEditMode);
        DeleteButtonCommand = new RelayCommand(_ => DeleteSelected(), _ => IsEditMode && SelectedButton is not null);
        DuplicateButtonCommand = new RelayCommand(_ => DuplicateSelected(), _ => IsEditMode && SelectedButton is not null);
        AlignSelectedCommand = new RelayCommand(AlignSelected, _ => IsEditMode && SelectedButtons.Count >= 2);
        SaveCommand = new RelayCommand(_ =>
        {
            SaveNow();
            Status = "演出集控布局已保存。";
        });
        ResetPlayedCommand = new RelayCommand(_ => ResetPlayed());
        TestStartCommand = new AsyncRelayCommand(_ => TestActionsAsync(true), _ => IsEditMode && SelectedButton is not null);
        TestStopCommand = new AsyncRelayCommand(_ => TestActionsAsync(false), _ => IsEditMode && SelectedButton?.UseStopCommand == true);
        ExecuteButtonCommand = new RelayCommand(button =>
        {
            if (button is ShowControlButtonModel model)
            {
                // Fire-and-forget: ExecuteButtonAsync catches send failures itself and reports
                // them through Status and a message box.
                _ = ExecuteButtonAsync(model);
            }
        });
    }

    public ObservableCollection<ShowControlButtonModel> Buttons { get; } = new();
    public IReadOnlyList<string> FontFamilies { get; } = new[] { "Microsoft YaHei UI", "Segoe UI", "Arial", "SimHei", "Consolas" };
    public IReadOnlyList<string> TextAlignments { get; } = new[] { "Left", "Center", "Right" };
    public IReadOnlyList<double> GridSizes { get; } = new double[] { 10, 20, 40 };

    public ICommand SetModeCommand { get; }
    public ICommand TogglePropertyPanelCommand { get; }
    public ICommand AddButtonCommand { get; }
    public ICommand DeleteButtonCommand { get; }
    public ICommand DuplicateButtonCommand { get; }
    public ICommand AlignSelectedCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand ResetPlayedCommand { get; }
    public ICommand TestStartCommand { get; }
    public ICommand TestStopCommand { get; }
    public ICommand ExecuteButtonCommand { get; }

    /// <summary>
    /// The primary selection, which the property panel and the test commands act on. Other buttons
    /// may also have IsSelected set in a multi-selection.
    /// </summary>
    public ShowControlButtonModel? SelectedButton
    {
        get => _selectedButton;
        set
        {
            // Reassigning the same button returns early, so an existing multi-selection survives.
            if (ReferenceEquals(_selectedButton, value))
            {
                return;
            }

            // Assigning through this setter always collapses the selection to at most one button.
            // Multi-select paths set _selectedButton directly and raise the notifications
            // themselves.
            foreach (var button in Buttons)
            {
                button.IsSelected = false;
            }

            _selectedButton = value;
            if (_selectedButton is not null)
            {
                _selectedButton.IsSelected = true;
            }
            OnPropertyChanged();
            OnPropertyChanged(nameof(SelectedCountText));
            RaiseCommandStates();
        }
    }

    public bool IsEditMode
    {
        get => _isEditMode;
        private set
        {
            // SetProperty returning false means the mode did not change, so the panel, status and
            // command refresh are skipped.
            if (!SetProperty(ref _isEditMode, value))
            {
                return;
            }

            OnPropertyChanged(nameof(IsPerformanceMode));
            // Entering edit mode opens the property panel and leaving closes it. That setter
            // raises the width notifications, which also depend on IsEditMode.
            IsPropertyPanelOpen = value;
            Status = value ? "编辑模式：可以添加、拖动、缩放和配置按钮。" : "演出模式已锁定。点击按钮发送控制命令。";
            RaiseCommandStates();
        }
    }

    public bool IsPerformanceMode => !IsEditMode;

    public bool IsPropertyPanelOpen
    {
        get => _isPropertyPanelOpen;
        private set
        {
            if (!SetProperty(ref _isPropertyPanelOpen, value))
            {
                return;
            }
            OnPropertyChanged(nameof(PropertyPanelWidth));
            OnPropertyChanged(nameof(PropertyPanelGap));
            OnPropertyChanged(nameof(PropertyPanelToggleText));
        }
    }

    /// <summary>
    /// Computed widths for the layout grid: both collapse to 0 unless edit mode and the open panel
    /// are both true.
    /// </summary>
    public GridLength PropertyPanelWidth => IsEditMode && IsPropertyPanelOpen ? new GridLength(_propertyPanelWidth) : new GridLength(0);
    public GridLength PropertyPanelGap => IsEditMode && IsPropertyPanelOpen ? new GridLength(6) : new GridLength(0);
    public string PropertyPanelToggleText => IsPropertyPanelOpen ? "关闭属性栏" : "打开属性栏";

    public bool ShowGrid
    {
        get => _showGrid;
        set { if (SetProperty(ref _showGrid, value)) ScheduleSave(); }
    }

    public bool SnapToGrid
    {
        get => _snapToGrid;
        set { if (SetProperty(ref _snapToGrid, value)) ScheduleSave(); }
    }

    public double GridSize
    {
        get => _gridSize;
        // Clamped before storing, so a requested size of 2 becomes 5 and 150 becomes 100; the
        // clamped value is what gets saved and used by Snap.
        set { if (SetProperty(ref _gridSize, Math.Clamp(value, 5, 100))) ScheduleSave(); }
    }

    public double Zoom
    {
        get => _zoom;
        // Zoom is clamped to 0.5–1.5 and, unlike the grid settings, never schedules a save, so it
        // is not persisted.
        set { if (SetProperty(ref _zoom, Math.Clamp(value, 0.5, 1.5))) OnPropertyChanged(nameof(ZoomText)); }
    }

    public double CanvasWidth { get => _canvasWidth; private set => SetProperty(ref _canvasWidth, value); }
    public double CanvasHeight { get => _canvasHeight; private set => SetProperty(ref _canvasHeight, value); }
    /// <summary>
    /// Whole-number percentage in the current culture's format: a zoom of 1.25 shows as 125 with a
    /// percent sign.
    /// </summary>
    public string ZoomText => $"{Zoom:P0}";
    public string Status { get => _status; private set => SetProperty(ref _status, value); }

    /// <summary>
    /// Recomputed on every read by scanning Buttons for IsSelected, in collection order rather than
    /// click order.
    /// </summary>
    public IReadOnlyList<ShowControlButtonModel> SelectedButtons => Buttons.Where(button => button.IsSelected).ToList();
    public string SelectedCountText => $"已选择 {SelectedButtons.Count} 个按钮";

    public void SetPropertyPanelWidth(double width)
    {
        // Keeps the panel between 280 and 700 px. Changes under half a pixel, such as 330 to
        // 330.3, are ignored to avoid a save per tiny drag step.
        var clamped = Math.Clamp(width, 280, 700);
        if (Math.Abs(clamped - _propertyPanelWidth) < 0.5)
        {
            return;
        }

        _propertyPanelWidth = clamped;
        OnPropertyChanged(nameof(PropertyPanelWidth));
        ScheduleSave();
    }

    /// <summary>
    /// Only acts on the primary selection in edit mode. The new row has an empty command, which
    /// SendActionsAsync skips until one is entered.
    /// </summary>
    public void AddActionRow(bool start)
    {
        if (!IsEditMode || SelectedButton is null)
        {
            return;
        }
        (start ? SelectedButton.StartActions : SelectedButton.StopActions)
            .Add(new ShowControlAction("当前 MA2", "MA2", "", 0));
    }

    public void RemoveActionRow(ShowControlAction action, bool start)
    {
        if (!IsEditMode || SelectedButton is null)
        {
            return;
        }
        (start ? SelectedButton.StartActions : SelectedButton.StopActions).Remove(action);
    }

    /// <summary>
    /// Without toggle, the clicked button becomes the only selection. With toggle, its IsSelected
    /// flips and the rest stay as they are.
    /// </summary>
    public void SelectButton(ShowControlButtonModel button, bool toggle)
    {
        if (!toggle)
        {
            foreach (var existing in Buttons)
            {
                existing.IsSelected = false;
            }
            button.IsSelected = true;
        }
        else
        {
            button.IsSelected = !button.IsSelected;
        }

        // After toggling a button off, the primary becomes the last still-selected button in
        // collection order. For example, with A, B and C selected, toggling C off makes B primary.
        _selectedButton = button.IsSelected ? button : SelectedButtons.LastOrDefault();
        OnPropertyChanged(nameof(SelectedButton));
        OnPropertyChanged(nameof(SelectedButtons));
        OnPropertyChanged(nameof(SelectedCountText));
        RaiseCommandStates();
    }

    /// <summary>
    /// Pressing an already-selected button in a multi-selection without toggle only moves the
    /// primary, so the whole group can be dragged together.
    /// </summary>
    public void PrepareButtonForDrag(ShowControlButtonModel button, bool toggle)
    {
        if (!toggle && button.IsSelected && SelectedButtons.Count > 1)
        {
            _selectedButton = button;
            OnPropertyChanged(nameof(SelectedButton));
            OnPropertyChanged(nameof(SelectedButtons));
            OnPropertyChanged(nameof(SelectedCountText));
            RaiseCommandStates();
            return;
        }

        SelectButton(button, toggle);
    }

    /// <summary>
    /// origins holds each dragged button's position from drag start. Every call repositions from
    /// those fixed points by one shared delta, so repeated mouse moves do not accumulate rounding.
    /// </summary>
    public void MoveSelectedButtons(IReadOnlyDictionary<ShowControlButtonModel, Point> origins, double requestedDx, double requestedDy)
    {
        if (!IsEditMode || origins.Count == 0)
        {
            return;
        }

        // Compute common delta constrained so no button leaves the canvas
        var minDx = origins.Min(pair => -pair.Value.X);
        // Room to the right edge is the smallest gap over all dragged buttons. For a 1600 px
        // canvas with a button at X 1400 and width 150, maxDx is 50, so a request of 200 moves the
        // whole group by 50.
        var maxDx = origins.Min(pair => CanvasWidth - pair.Value.X - pair.Key.Width);
        var minDy = origins.Min(pair => -pair.Value.Y);
        var maxDy = origins.Min(pair => CanvasHeight - pair.Value.Y - pair.Key.Height);

        var dx = Math.Clamp(requestedDx, minDx, maxDx);
        var dy = Math.Clamp(requestedDy, minDy, maxDy);

        foreach (var pair in origins)
        {
            pair.Key.X = pair.Value.X + dx;
            pair.Key.Y = pair.Value.Y + dy;
        }
    }

    /// <summary>
    /// Only reports, and only for an AwaitingStop button clicked in edit mode, where
    /// ExecuteButtonAsync would merely select it.
    /// </summary>
    public void NotifyEditModeCommandBlocked(ShowControlButtonModel button)
    {
        if (!IsEditMode || button.State != ShowControlButtonState.AwaitingStop)
        {
            return;
        }
        Status = $"{button.Name} 正在等待停止命令。当前是编辑模式，请切换到演出模式后再次点击黄色按钮。";
    }

    public void SelectButtonsInRectangle(Rect area, bool append)
    {
        if (!IsEditMode)
        {
            return;
        }

        // Without append, the rectangle replaces the selection; with append, it adds to it and
        // never deselects.
        if (!append)
        {
            foreach (var button in Buttons)
            {
                button.IsSelected = false;
            }
        }

        foreach (var button in Buttons)
        {
            var buttonRect = new Rect(button.X, button.Y, button.Width, button.Height);
            // Any overlap counts, so a button only partly inside the dragged rectangle is still
            // selected.
            if (buttonRect.IntersectsWith(area))
            {
                button.IsSelected = true;
            }
        }

        // The primary becomes the last selected button in collection order, or null if the
        // rectangle caught nothing.
        _selectedButton = SelectedButtons.LastOrDefault();
        OnPropertyChanged(nameof(SelectedButton));
        OnPropertyChanged(nameof(SelectedButtons));
        OnPropertyChanged(nameof(SelectedCountText));
        RaiseCommandStates();
    }

    public void SwitchProjectRoot(string root)
    {
        // All sends and countdowns for the old project are cancelled first, so no late completion
        // changes the state of buttons that Load is about to discard.
        CancelAllTimers();
        // Stopping the debounce means a save pending from the old project is dropped rather than
        // written under the new root once _projectRoot changes.
        _saveTimer.Stop();
        _projectRoot = Path.GetFullPath(root);
        Load();
    }

    /// <summary>
    /// Rounds to the nearest grid multiple using .NET's default midpoint-to-even rounding. With
    /// GridSize 20, 37 becomes 40, 30 becomes 40, and 50 becomes 40 because 2.5 rounds to 2.
    /// </summary>
    public double Snap(double value) => SnapToGrid ? Math.Round(value / GridSize) * GridSize : value;

    public void AddButtonAt(double x, double y)
    {
        if (!IsEditMode)
        {
            return;
        }
        // New buttons start with one start row and one stop row already filled in. Attach runs
        // before Add so later edits to the button are tracked.
        var button = new ShowControlButtonModel
        {
            X = Snap(x),
            Y = Snap(y),
            StartActions = new ObservableCollection<ShowControlAction> { new("当前 MA2", "MA2", "Go Sequence 1", 0) },
            StopActions = new ObservableCollection<ShowControlAction> { new("当前 MA2", "MA2", "Off Sequence 1", 0) }
        };
        Attach(button);
        Buttons.Add(button);
        SelectedButton = button;
        ScheduleSave();
    }

    public async Task ExecuteButtonAsync(ShowControlButtonModel button)
    {
        // In edit mode a click only selects the button and never sends.
        if (IsEditMode)
        {
            SelectedButton = button;
            return;
        }

        // Clicking a single-stage button again during its timed start phase acts as a manual stop:
        // the send run and countdown are cancelled and the button is marked Played without sending
        // anything.
        if (!button.UseStopCommand && button.RunPhase == ShowControlRunPhase.Start)
        {
            CancelActionRun(button);
            CancelTimer(button);
            button.State = ShowControlButtonState.Played;
            Status = $"{button.Name}：已手动停止，状态变为 PLAYED。";
            _log(Status);
            ScheduleSave();
            return;
        }

        // During a stop phase, clicks are ignored until the phase ends.
        if (button.RunPhase == ShowControlRunPhase.Stop)
        {
            Status = $"{button.Name} 正在执行结束阶段。";
            return;
        }

        // A two-stage button that is Running or AwaitingStop sends its stop rows. Every other
        // click, including one on a Played button, sends the start rows again.
        var stopping = button.UseStopCommand && button.State is ShowControlButtonState.Running or ShowControlButtonState.AwaitingStop;
        var starting = !stopping;
        var actions = starting ? button.StartActions : button.StopActions;
        if (actions.Count == 0)
        {
            Status = starting ? "该按钮还没有配置运行命令。" : "该按钮还没有配置停止命令。";
            return;
        }
        if (!_canSend())
        {
            Status = "请先连接 MA2 控台。";
            ThemedMessageBox.Show(Status, "演出集控", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (button.RequireConfirmation)
        {
            var operation = !button.UseStopCommand || starting ? "运行" : "停止";
            if (!_confirm($"确定要{operation}“{button.Name}”吗？\n\n确认后命令将立即发送到目标设备。"))
            {
                Status = $"已取消：{button.Name}。";
                return;
            }
        }

        // Kept so a failed start can restore the state the button had before the click.
        var previousState = button.State;
        // Only the start phase is timed. A two-stage button lands in AwaitingStop after starting
        // and every other path lands in Played. Example: with UseStopCommand and 10 s, a click
        // gives Running, then AwaitingStop after 10 s, and a second click sends the stop rows and
        // ends in Played.
        var durationSeconds = starting ? button.StartDurationSeconds : 0;
        var stateAfterCompletion = starting && button.UseStopCommand
            ? ShowControlButtonState.AwaitingStop
            : ShowControlButtonState.Played;
        var timerStarted = durationSeconds > 0;
        if (stopping)
        {
            // A stop cancels any start rows still being sent and any countdown still running
            // before the stop rows go out.
            CancelActionRun(button);
            CancelTimer(button);
            button.State = ShowControlButtonState.Running;
        }
        if (timerStarted)
        {
            CancelTimer(button);
            button.State = ShowControlButtonState.Running;
            // The countdown starts before the rows are sent, so it runs alongside them, including
            // any per-row delays. Its end, not the send completion, sets the final state.
            StartTimer(button, durationSeconds,
                starting ? ShowControlRunPhase.Start : ShowControlRunPhase.Stop,
                stateAfterCompletion);
        }
        // Registering the new run cancels any earlier run for this button, whose own cancellation
        // handler then exits quietly.
        var actionRun = BeginActionRun(button);
        button.IsBusy = true;
        try
        {
            await SendActionsAsync(actions, actionRun.Token);
            // Without a timer, the send completing is what ends the phase.
            if (!timerStarted)
            {
                button.State = stateAfterCompletion;
            }
            Status = $"{button.Name}：" + (!button.UseStopCommand
                ? "单次运行命令已发送"
                : starting ? "运行命令已发送" : "停止命令已发送") + "。";
            _log(Status);
            ScheduleSave();
        }
        catch (OperationCanceledException) when (actionRun.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Rows sent before the failure stay sent. The countdown is dropped and the state rolls
            // back, for example a Ready button failing on its second row returns to Ready, and a
            // failed stop returns to AwaitingStop.
            if (timerStarted)
            {
                CancelTimer(button);
            }
            button.State = stopping ? ShowControlButtonState.AwaitingStop : previousState;
            Status = $"{button.Name}：发送失败，{ex.Message}";
            _log(Status);
            ThemedMessageBox.Show(Status, "演出集控", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Only the newest run for this button may clear IsBusy. An older run, replaced by
            // BeginActionRun, leaves the newer run's entry and busy flag alone.
            if (!_buttonActionRuns.TryGetValue(button.Id, out var activeRun) || ReferenceEquals(activeRun, actionRun))
            {
                _buttonActionRuns.Remove(button.Id);
                button.IsBusy = false;
            }
            actionRun.Dispose();
        }
    }

    public void SaveNow()
    {
        // Skipped while loading or before a project root is set; SaveCommand still updates Status
        // in that case.
        if (_isLoading || string.IsNullOrWhiteSpace(_projectRoot))
        {
            return;
        }
        try
        {
            var folder = Path.Combine(_projectRoot, "ShowControl");
            Directory.CreateDirectory(folder);
            // The file always holds exactly one page, built from the current canvas size and the
            // live Buttons collection.
            var document = new ShowControlDocument
            {
                FormatVersion = 2,
                ActivePageId = _pageId,
                ShowGrid = ShowGrid,
                SnapToGrid = SnapToGrid,
                GridSize = GridSize,
                PropertyPanelWidth = _propertyPanelWidth,
                Pages = new List<ShowControlPageData>
                {
                    new()
                    {
                        Id = _pageId,
                        Name = "主控",
                        CanvasWidth = CanvasWidth,
                        CanvasHeight = CanvasHeight,
                        Buttons = Buttons.ToList()
                    }
                }
            };
            var path = Path.Combine(folder, "show-control.json");
            var temp = path + ".tmp";
            // Writing a temporary file first and then moving it over the target means a failure
            // during serialisation or writing leaves the previous layout file in place.
            File.WriteAllText(temp, JsonSerializer.Serialize(document, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(temp, path, true);
        }
        catch (Exception ex)
        {
            // Save errors only reach Status; they are not logged or shown in a dialog.
            Status = "布局保存失败：" + ex.Message;
        }
    }

    private void Load()
    {
        _isLoading = true;
        try
        {
            foreach (var button in Buttons)
            {
                // Handlers are detached before clearing so the discarded buttons no longer trigger
                // saves or group edits.
                button.PropertyChanged -= ButtonOnPropertyChanged;
            }
            Buttons.Clear();
            SelectedButton = null;
            var path = Path.Combine(_projectRoot, "ShowControl", "show-control.json");
            if (!File.Exists(path))
            {
                // With no layout file, grid settings go back to defaults and a fresh page Id is
                // used for the first save. Canvas size and panel width keep their current values.
                _pageId = Guid.NewGuid();
                ShowGrid = true;
                SnapToGrid = true;
                GridSize = 20;
                Status = "当前项目还没有集控按钮，请切换到编辑模式后添加。";
                return;
            }

            var document = JsonSerializer.Deserialize<ShowControlDocument>(File.ReadAllText(path));
            // Prefers the page whose Id matches ActivePageId and falls back to the first page. If
            // there are no pages, or the JSON deserialises to null, it throws into the catch
            // below.
            var page = document?.Pages.FirstOrDefault(p => p.Id == document.ActivePageId) ?? document?.Pages.FirstOrDefault();
            if (document is null || page is null)
            {
                throw new InvalidDataException("布局文件没有有效页面。");
            }
            _pageId = page.Id;
            ShowGrid = document.ShowGrid;
            SnapToGrid = document.SnapToGrid;
            GridSize = document.GridSize;
            // Zero or negative widths fall back to 330, and anything else is clamped to 280–700.
            _propertyPanelWidth = Math.Clamp(document.PropertyPanelWidth <= 0 ? 330 : document.PropertyPanelWidth, 280, 700);
            OnPropertyChanged(nameof(PropertyPanelWidth));
            // Canvas dimensions are never allowed below 800 by 500.
            CanvasWidth = Math.Max(800, page.CanvasWidth);
            CanvasHeight = Math.Max(500, page.CanvasHeight);
            foreach (var button in page.Buttons)
            {
                if (document.FormatVersion < 2)
                {
                    // Layouts written before format 2 load with confirmation switched off. This
                    // happens before Attach, so it raises no save.
                    button.RequireConfirmation = false;
                }
                Attach(button);
                Buttons.Add(button);
            }
            Status = $"已恢复 {Buttons.Count} 个演出控制按钮。";
        }
        catch (Exception ex)
        {
            // A failed read leaves whatever buttons were added before the failure and reports the
            // reason in Status.
            Status = "布局读取失败：" + ex.Message;
        }
        finally
        {
            _isLoading = false;
        }
    }

    private void SetMode(object? parameter)
    {
        // Any parameter other than "Edit" (case-insensitive), including null, selects performance
        // mode.
        IsEditMode = string.Equals(parameter?.ToString(), "Edit", StringComparison.OrdinalIgnoreCase);
        if (!IsEditMode)
        {
            // Leaving edit mode clears the selection, which unmarks every button.
            SelectedButton = null;
        }
    }

    private void DeleteSelected()
    {
        if (SelectedButton is null)
        {
            return;
        }
        // The list must be captured before the SelectedButton assignment, because that assignment
        // clears IsSelected on every button and SelectedButtons would then be empty.
        var selected = SelectedButtons.ToList();
        SelectedButton = null;
        foreach (var button in selected)
        {
            button.PropertyChanged -= ButtonOnPropertyChanged;
            Buttons.Remove(button);
        }
        ScheduleSave();
    }

    private void DuplicateSelected()
    {
        if (SelectedButton is null)
        {
            return;
        }

        // Clones are made from the current selection before the old selection is cleared. They are
        // then appended and become the new selection, with the last one as primary.
        var duplicates = SelectedButtons.Select(item => item.Clone()).ToList();
        foreach (var existing in Buttons)
        {
            existing.IsSelected = false;
        }

        foreach (var duplicate in duplicates)
        {
            Attach(duplicate);
            Buttons.Add(duplicate);
            duplicate.IsSelected = true;
        }

        _selectedButton = duplicates[^1];
        OnPropertyChanged(nameof(SelectedButton));
        OnPropertyChanged(nameof(SelectedButtons));
        OnPropertyChanged(nameof(SelectedCountText));
        RaiseCommandStates();
        ScheduleSave();
    }

    private void AlignSelected(object? parameter)
    {
        var selected = SelectedButtons;
        if (selected.Count < 2)
        {
            return;
        }

        // Unknown parameters fall through the switch but still set Status and schedule a save.
        switch (parameter?.ToString())
        {
            case "Left":
            {
                // Left, Right, Top and Bottom line edges up to the outermost selected button and
                // do not snap.
                var left = selected.Min(item => item.X);
                foreach (var item in selected) item.X = left;
                break;
            }
            case "Right":
            {
                var right = selected.Max(item => item.X + item.Width);
                foreach (var item in selected) item.X = right - item.Width;
                break;
            }
            case "Top":
            {
                var top = selected.Min(item => item.Y);
                foreach (var item in selected) item.Y = top;
                break;
            }
            case "Bottom":
            {
                var bottom = selected.Max(item => item.Y + item.Height);
                foreach (var item in selected) item.Y = bottom - item.Height;
                break;
            }
            case "Horizontal":
            {
                if (selected.Count < 3)
                {
                    return;
                }
                var items = selected.OrderBy(item => item.X).ToList();
                var totalWidth = items.Sum(item => item.Width);
                // Horizontal keeps the leftmost and rightmost edges and shares the free space
                // equally. Example: buttons at X 0, 150 and 400, each 100 wide, span 500 with 300
                // used, so the gap is 100 and they land at 0, 200 and 400.
                var gap = (items[^1].X + items[^1].Width - items[0].X - totalWidth) / (items.Count - 1);
                var x = items[0].X;
                foreach (var item in items)
                {
                    // Only the stored position is snapped. The running x stays unsnapped, so
                    // snapping error does not build up along the row.
                    item.X = Snap(x);
                    x += item.Width + gap;
                }
                break;
            }
            case "Vertical":
            {
                if (selected.Count < 3)
                {
                    return;
                }
                var items = selected.OrderBy(item => item.Y).ToList();
                var totalHeight = items.Sum(item => item.Height);
                // Same spacing rule as Horizontal, applied to Y and Height.
                var gap = (items[^1].Y + items[^1].Height - items[0].Y - totalHeight) / (items.Count - 1);
                var y = items[0].Y;
                foreach (var item in items)
                {
                    item.Y = Snap(y);
                    y += item.Height + gap;
                }
                break;
            }
        }

        Status = "已调整所选按钮。";
        ScheduleSave();
    }

    private void ResetPlayed()
    {
        if (!Buttons.Any(button => button.State == ShowControlButtonState.Played))
        {
            Status = "当前没有已播放按钮需要重置。";
            return;
        }

        if (ThemedMessageBox.Show(
            "确定重置所有已播放状态？\n\n已播放按钮将恢复为未播放状态。\n正在运行的按钮不会受到影响。",
            "重置已播放",
            MessageBoxButton.OKCancel,
            MessageBoxImage.Question) != MessageBoxResult.OK)
        {
            return;
        }

        // Only Played buttons return to Ready; Running and AwaitingStop buttons are left
        // untouched.
        foreach (var button in Buttons.Where(button => button.State == ShowControlButtonState.Played))
        {
            button.State = ShowControlButtonState.Ready;
        }
        Status = "已将全部已播放按钮恢复为 READY；运行中的按钮保持不变。";
        ScheduleSave();
    }

    /// <summary>
    /// Sends the primary button's rows without changing its state or timers. It always asks for
    /// confirmation, whatever RequireConfirmation is set to, and passes no cancellation token.
    /// </summary>
    private async Task TestActionsAsync(bool start)
    {
        if (SelectedButton is null)
        {
            return;
        }
        var actions = start ? SelectedButton.StartActions : SelectedButton.StopActions;
        if (actions.Count == 0)
        {
            Status = "没有可测试的命令。";
            return;
        }
        if (!_canSend())
        {
            ThemedMessageBox.Show("请先连接 MA2 控台。", "演出集控", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (ThemedMessageBox.Show("测试命令将立即发送到目标设备，确定继续吗？", "测试命令", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
        {
            return;
        }
        try
        {
            await SendActionsAsync(actions);
            Status = start ? "运行命令测试完成。" : "停止命令测试完成。";
            _log(Status);
        }
        catch (Exception ex)
        {
            Status = "测试失败：" + ex.Message;
            ThemedMessageBox.Show(Status, "演出集控", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async Task SendActionsAsync(IEnumerable<ShowControlAction> actions, CancellationToken cancellationToken = default)
    {
        // Rows with a blank command are dropped first, so their delays are skipped too, and the
        // last non-blank row is never followed by a wait.
        var rows = actions.Where(action => !string.IsNullOrWhiteSpace(action.Command)).ToList();
        for (var i = 0; i < rows.Count; i++)
        {
            var action = rows[i];
            // The protocol is checked row by row, so rows before an unsupported one have already
            // been sent when the exception is thrown.
            if (!string.Equals(action.Protocol, "MA2", StringComparison.OrdinalIgnoreCase))
            {
                throw new NotSupportedException($"第一版暂不支持 {action.Protocol} 协议。");
            }
            // Cancellation is checked before each send and again during the delay, which is how a
            // manual stop or a newer run halts a sequence between rows.
            cancellationToken.ThrowIfCancellationRequested();
            await _sendCommand(action.Command, cancellationToken);
            if (i < rows.Count - 1 && action.DelaySeconds > 0)
            {
                Status = $"本行命令已发送，等待 {action.DelaySeconds:0.###} 秒后执行下一行…";
                await Task.Delay(TimeSpan.FromSeconds(action.DelaySeconds), cancellationToken);
            }
        }
    }

    /// <summary>
    /// The caller disposes the returned source; CancelActionRun only cancels and unregisters it.
    /// </summary>
    private CancellationTokenSource BeginActionRun(ShowControlButtonModel button)
    {
        CancelActionRun(button);
        var source = new CancellationTokenSource();
        _buttonActionRuns[button.Id] = source;
        return source;
    }

    private void CancelActionRun(ShowControlButtonModel button)
    {
        if (_buttonActionRuns.Remove(button.Id, out var source))
        {
            source.Cancel();
        }
    }

    private void StartTimer(
        ShowControlButtonModel button,
        double durationSeconds,
        ShowControlRunPhase phase,
        ShowControlButtonState completedState)
    {
        // The caller must cancel any earlier countdown first, because this overwrites the
        // dictionary entry without cancelling the old source.
        var cts = new CancellationTokenSource();
        _buttonTimers[button.Id] = cts;
        button.RunPhase = phase;
        button.ProgressPercent = 0;
        button.ElapsedSeconds = 0;
        button.RemainingSeconds = durationSeconds;
        _ = RunTimerAsync(button, durationSeconds, completedState, cts);
    }

    private async Task RunTimerAsync(
        ShowControlButtonModel button,
        double durationSeconds,
        ShowControlButtonState completedState,
        CancellationTokenSource cts)
    {
        // Progress comes from wall-clock time rather than from counting ticks, so a slow 100 ms
        // delay does not stretch the countdown.
        var started = DateTime.UtcNow;
        try
        {
            while (true)
            {
                cts.Token.ThrowIfCancellationRequested();
                var elapsed = Math.Min(durationSeconds, (DateTime.UtcNow - started).TotalSeconds);
                button.ElapsedSeconds = elapsed;
                button.RemainingSeconds = durationSeconds - elapsed;
                // Example: with a 10 s duration and 2.5 s elapsed, progress is 25 and 7.5 s
                // remain. Elapsed time is capped at the duration, so the last update shows exactly
                // 100.
                button.ProgressPercent = durationSeconds <= 0 ? 100 : elapsed / durationSeconds * 100;
                if (elapsed >= durationSeconds)
                {
                    break;
                }
                await Task.Delay(100, cts.Token);
            }
            // Reached only when the full duration passes without cancellation; a cancelled
            // countdown leaves State to whoever cancelled it.
            button.RunPhase = ShowControlRunPhase.None;
            button.State = completedState;
            Status = completedState == ShowControlButtonState.AwaitingStop
                ? $"{button.Name}：运行时间结束，等待发送结束命令。"
                : $"{button.Name}：运行完成。";
            ScheduleSave();
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Only removes the entry if it still belongs to this countdown, so a countdown started
            // afterwards for the same button keeps its registration.
            if (_buttonTimers.TryGetValue(button.Id, out var active) && ReferenceEquals(active, cts))
            {
                _buttonTimers.Remove(button.Id);
            }
            cts.Dispose();
        }
    }

    private void CancelTimer(ShowControlButtonModel button)
    {
        if (_buttonTimers.Remove(button.Id, out var cts))
        {
            cts.Cancel();
        }
        // Phase and progress are reset even when no countdown was registered. Elapsed and
        // remaining seconds keep their last values.
        button.RunPhase = ShowControlRunPhase.None;
        button.ProgressPercent = 0;
    }

    /// <summary>
    /// Cancels every send run and countdown and clears both dictionaries. The pending tasks dispose
    /// their own sources in their finally blocks, and button States are left as they were.
    /// </summary>
    private void CancelAllTimers()
    {
        foreach (var cts in _buttonActionRuns.Values)
        {
            cts.Cancel();
        }
        _buttonActionRuns.Clear();

        foreach (var cts in _buttonTimers.Values)
        {
            cts.Cancel();
        }
        _buttonTimers.Clear();
        foreach (var button in Buttons)
        {
            button.RunPhase = ShowControlRunPhase.None;
        }
    }

    private void Attach(ShowControlButtonModel button)
    {
        button.PropertyChanged += ButtonOnPropertyChanged;
    }

    private void ButtonOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Ignore transient state flags that shouldn't be propagated or persisted.
        if (e.PropertyName is nameof(ShowControlButtonModel.IsSelected)
            or nameof(ShowControlButtonModel.StateColor)
            or nameof(ShowControlButtonModel.IsBusy)
            or nameof(ShowControlButtonModel.StateText)
            or nameof(ShowControlButtonModel.ProgressPercent)
            or nameof(ShowControlButtonModel.ElapsedSeconds)
            or nameof(ShowControlButtonModel.RemainingSeconds)
            or nameof(ShowControlButtonModel.ElapsedText)
            or nameof(ShowControlButtonModel.RemainingText)
            or nameof(ShowControlButtonModel.RunPhase)
            or nameof(ShowControlButtonModel.IsTiming))
        {
            return;
        }

        // Non-transient changes on any attached button, including State, reach this point, so a
        // finished run is saved as well as an edit.
        if (sender is ShowControlButtonModel source)
        {
            ApplyPropertyToSelectedButtons(source, e.PropertyName);
        }
        if (e.PropertyName == nameof(ShowControlButtonModel.UseStopCommand))
        {
            // TestStopCommand's availability depends on UseStopCommand, so its button must refresh
            // when that flag changes.
            RaiseCommandStates();
        }
        ScheduleSave();
    }

    private void ApplyPropertyToSelectedButtons(ShowControlButtonModel source, string? propertyName)
    {
        // Copies only from the primary selection in edit mode when at least two buttons are
        // selected; changes made on other buttons stay local.
        if (_isApplyingGroupProperty || !IsEditMode || !ReferenceEquals(source, SelectedButton) || SelectedButtons.Count < 2)
        {
            return;
        }

        // Only size, text style, confirmation and run settings are shared. Position, name and
        // command rows always stay per button.
        if (propertyName is not (nameof(ShowControlButtonModel.Width)
            or nameof(ShowControlButtonModel.Height)
            or nameof(ShowControlButtonModel.IsBold)
            or nameof(ShowControlButtonModel.FontFamily)
            or nameof(ShowControlButtonModel.FontSize)
            or nameof(ShowControlButtonModel.TextAlignment)
            or nameof(ShowControlButtonModel.ShowStateText)
            or nameof(ShowControlButtonModel.CornerRadius)
            or nameof(ShowControlButtonModel.UseStopCommand)
            or nameof(ShowControlButtonModel.RequireConfirmation)
            or nameof(ShowControlButtonModel.StartDurationSeconds)))
        {
            return;
        }

        _isApplyingGroupProperty = true;
        try
        {
            // Each assignment raises another PropertyChanged on the target, which comes back
            // through ButtonOnPropertyChanged and schedules a save, but the guard flag stops it
            // from copying again.
            foreach (var target in SelectedButtons.Where(target => !ReferenceEquals(target, source)))
            {
                switch (propertyName)
                {
                    case nameof(ShowControlButtonModel.Width):
                        target.Width = source.Width;
                        break;
                    case nameof(ShowControlButtonModel.Height):
                        target.Height = source.Height;
                        break;
                    case nameof(ShowControlButtonModel.FontFamily):
                        target.FontFamily = source.FontFamily;
                        break;
                    case nameof(ShowControlButtonModel.FontSize):
                        target.FontSize = source.FontSize;
                        break;
                    case nameof(ShowControlButtonModel.IsBold):
                        target.IsBold = source.IsBold;
                        break;
                    case nameof(ShowControlButtonModel.TextAlignment):
                        target.TextAlignment = source.TextAlignment;
                        break;
                    case nameof(ShowControlButtonModel.CornerRadius):
                        target.CornerRadius = source.CornerRadius;
                        break;
                    case nameof(ShowControlButtonModel.ShowStateText):
                        target.ShowStateText = source.ShowStateText;
                        break;
                    case nameof(ShowControlButtonModel.UseStopCommand):
                        target.UseStopCommand = source.UseStopCommand;
                        break;
                    case nameof(ShowControlButtonModel.RequireConfirmation):
                        target.RequireConfirmation = source.RequireConfirmation;
                        break;
                    case nameof(ShowControlButtonModel.StartDurationSeconds):
                        target.StartDurationSeconds = source.StartDurationSeconds;
                        break;
                }
            }
        }
        finally
        {
            _isApplyingGroupProperty = false;
        }
    }

    private void ScheduleSave()
    {
        if (_isLoading || string.IsNullOrWhiteSpace(_projectRoot))
        {
            return;
        }
        // Restarting rather than starting pushes the save back: three edits 200 ms apart produce
        // one save 500 ms after the last.
        _saveTimer.Stop();
        _saveTimer.Start();
    }

    /// <summary>
    /// Refreshes only the commands whose CanExecute depends on mode or selection; the others have
    /// no predicate.
    /// </summary>
    private void RaiseCommandStates()
    {
        (AddButtonCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (DeleteButtonCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (DuplicateButtonCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (TestStartCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (AlignSelectedCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (TestStopCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (TogglePropertyPanelCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }
}
