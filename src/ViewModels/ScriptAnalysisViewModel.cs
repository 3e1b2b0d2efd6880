/*
 * Backs a script analysis screen: it holds the imported scripts, their sections, paragraphs and
 * cues, plus the cue editor fields, cue images and cue boards. Selection drives loading: setting
 * SelectedScript reloads the script, and setting SelectedCue fills the editor, selects the
 * anchored paragraph and refreshes images and boards. In timeline mode, setting SelectedCue can
 * also switch to another script. Cue rows come from the shared CueCueMonitorViewModel's CueCore,
 * filtered by script in design stage, by sequence number in performance stage, or taken from the
 * whole project in timeline mode. Scrolling, searching, fullscreen images and edit flushing are
 * requested from the view through events, and commands gate on IsBusy and the current selection.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using MA2Workbench.Core;
using MA2Workbench.Models;
using MA2Workbench.Services;

namespace MA2Workbench.ViewModels;

public sealed partial class ScriptAnalysisViewModel : ObservableObject
{
    private readonly ScriptImportService _importer = new();
    private readonly CueMonitorViewModel _cueMonitor;
    private readonly Func<bool> _isConnected;
    /// <summary>
    /// Falls back to the connection check when the constructor receives no separate console-write
    /// delegate.
    /// </summary>
    private readonly Func<bool> _canWriteConsole;
    private readonly Func<bool>? _ensurePersistentProject;
    private CueCoreService? _sharedCore;
    private ScriptProjectStore? _store;
    private ScriptDocumentRecord? _selectedScript;
    /// <summary>
    /// Non-null only while an undo is possible; UndoDeleteScriptCommand is enabled exactly when
    /// this is set.
    /// </summary>
    private DeletedScriptSnapshot? _lastDeletedScript;
    private string _projectRoot = "";
    private string _scriptSearch = "";
    private string _cueSearch = "";
    private string _status = "请导入 DOCX 或 PDF 剧本。";
    private ScriptSectionRecord? _selectedSection;
    private ScriptParagraphRecord? _selectedParagraph;
    private string _cueNumber = "";
    private string _cueName = "";
    /// <summary>
    /// Defaults match the first entries of CueTypes and CueColors.
    /// </summary>
    private string _cueType = "LQ";
    private string _cueColor = "青色";
    private string _prompt = "";
    private string _notes = "";
    private string _designNotes = "";
    private string _sequence = "1";
    /// <summary>
    /// Editable draft of a sequence binding, kept apart from SequenceNumber, which is the cue
    /// editor's field.
    /// </summary>
    private string _boundSequenceDraft = "";
    private ScriptCueItem? _selectedCue;
    private bool _followCueImage = true;
    private CueImageItem? _selectedCueImage;
    private CueBoardRecord? _selectedCueBoard;
    private bool _followCurrentCue;
    private bool _columnSettingsOpen;
    private bool _headerSettingsOpen;
    private bool _busy;
    private int _mediaModeIndex;
    /// <summary>
    /// Cleared, along with every cue's IsExecuting flag, when the monitor stops being active.
    /// </summary>
    private string? _executingCueId;
    private bool _useProjectTimeline;
    /// <summary>
    /// True only inside SelectCueFromScript, so the SelectedCue setter does not ask the view to
    /// scroll back to the cue the user just clicked.
    /// </summary>
    private bool _selectingFromScript;
    private string? _lastObservedScriptId;
    private string? _lastObservedWbid;

    /// <summary>
    /// Keys compare case-insensitively, so paragraph ids that differ only in letter case share one
    /// entry.
    /// </summary>
    private readonly Dictionary<string, CancellationTokenSource> _paragraphSaveTimers = new(StringComparer.OrdinalIgnoreCase);

    public ObservableCollection<ScriptDocumentRecord> Scripts { get; } = new();
    public ObservableCollection<ScriptSectionRecord> Sections { get; } = new();
    public ObservableCollection<ScriptLineItem> Lines { get; } = new();
    public ObservableCollection<ScriptCueItem> Cues { get; } = new();
    public ObservableCollection<ScriptCueColumnRecord> CueColumns { get; } = new();
    public ObservableCollection<ScriptCueColumnRecord> CueHeaderFields { get; } = new();
    public ObservableCollection<ScriptCueItem> CueImageStrip { get; } = new();
    public ObservableCollection<CueImageItem> CueImages { get; } = new();
    public ObservableCollection<CueImageItem> VisibleCueImages { get; } = new();
    public ObservableCollection<CueBoardRecord> CueBoards { get; } = new();
    public ObservableCollection<string> CueTypes { get; } = new() { "LQ", "SQ", "VQ", "MQ", "MARK" };
    public ObservableCollection<string> CueColors { get; } = new() { "青色", "蓝色", "紫色", "黄色", "红色", "绿色" };

    /// <summary>
    /// When mediaOnly is true, all commands are still built, but the constructor returns before it
    /// subscribes to the monitor or attaches shared content. Such an instance never reacts to cue
    /// observations or CueCore changes.
    /// </summary>
    public ScriptAnalysisViewModel(CueMonitorViewModel cueMonitor, Func<bool> isConnected, Func<bool>? ensurePersistentProject = null, bool mediaOnly = false, Func<bool>? canWriteConsole = null)
    {
        _cueMonitor = cueMonitor;
        _isConnected = isConnected;
        _canWriteConsole = canWriteConsole ?? isConnected;
        _ensurePersistentProject = ensurePersistentProject;
        // CanExecute predicates read IsBusy and the current selection; setters call RaiseCommands
        // so that buttons re-evaluate after a selection change.
        ToggleFollowCurrentCueCommand = new RelayCommand(_ =>
        {
            ToggleFollowCurrentCue();
        }, _ => !IsBusy);
        NewScriptCommand = new RelayCommand(_ => CreateBlankScript(), _ => !IsBusy);
        DeleteScriptCommand = new RelayCommand(_ => DeleteScript(), _ => SelectedScript != null && !IsBusy);
        UndoDeleteScriptCommand = new RelayCommand(_ => UndoDeleteScript(), _ => _lastDeletedScript != null && !IsBusy);
        BindSequenceCommand = new RelayCommand(_ => BindSelectedScriptSequence(), _ => SelectedScript != null && !IsBusy);
        PublishScriptCommand = new AsyncRelayCommand(_ => TogglePublishModeAsync(), _ => SelectedScript != null && !IsBusy);
        // Validation is offered only in the Performance stage. The move-up and move-down commands
        // need Design stage and a selected cue, and they ignore IsBusy.
        ValidatePerformanceSequenceCommand = new AsyncRelayCommand(_ => ValidatePerformanceSequenceAsync(), _ => SelectedScript?.WorkflowStage == ScriptWorkflowStage.Performance && !IsBusy);
        MoveDesignCueUpCommand = new RelayCommand(_ => MoveDesignCue(-1), _ => SelectedScript?.WorkflowStage == ScriptWorkflowStage.Design && SelectedCue != null);
        MoveDesignCueDownCommand = new RelayCommand(_ => MoveDesignCue(1), _ => SelectedScript?.WorkflowStage == ScriptWorkflowStage.Design && SelectedCue != null);
        DownloadAiGuideCommand = new RelayCommand(_ =>
        {
            // Status changes only when Download reports success; a cancelled or failed save leaves
            // the old message.
            if (ScriptSpecificationService.Download(ImportOwner)) Status = "AI 分析规范已保存。";
        });
        OpenDesignWorkbenchCommand = new RelayCommand(_ => OpenDesignWorkbench(), _ => SelectedScript != null && !IsBusy);
        AnalyzeScriptCommand = new AsyncRelayCommand(_ => AnalyzeScriptAsync(), _ => SelectedScript != null && !IsBusy);
        GenerateCueImageCommand = new RelayCommand(_ => GenerateCueImage(), _ => SelectedCue != null && !IsBusy);
        ImportScriptCommand = new AsyncRelayCommand(_ => ImportScriptAsync(), _ => !IsBusy);
        AddCueCommand = new AsyncRelayCommand(_ => AddCueAsync(), _ => SelectedScript != null && SelectedParagraph != null && !IsBusy);
        // Selects the paragraph passed as the argument first, so AddCueAsync works on that
        // paragraph; CanExecute checks the argument instead of SelectedParagraph.
        AddCueAtCommand = new AsyncRelayCommand(
            async value =>
            {
                if (value is ScriptParagraphRecord paragraph)
                {
                    SelectParagraph(paragraph);
                }
                await AddCueAsync();
            },
            value => value is ScriptParagraphRecord && SelectedScript != null && !IsBusy);
        SaveCueCommand = new AsyncRelayCommand(_ => SaveCueAsync(), _ => SelectedCue != null && !IsBusy);
        DeleteCueCommand = new AsyncRelayCommand(_ => DeleteSelectedCueAsync(), _ => SelectedCue != null && !IsBusy);
        DuplicateCueCommand = new AsyncRelayCommand(_ => DuplicateCueAsync(), _ => SelectedCue != null && SelectedParagraph != null && !IsBusy);
        LinkCueCommand = new RelayCommand(_ => LinkSelectedCue(), _ => SelectedCue != null && SelectedParagraph != null && !IsBusy);
        RefreshCommand = new RelayCommand(_ => RefreshAll());
        // Enabled only when the selected script has a non-blank stored source path.
        OpenSourceCommand = new RelayCommand(_ => OpenStoredSource(), _ => !string.IsNullOrWhiteSpace(SelectedScript?.ProjectSourcePath));
        // Section navigation needs at least two sections; with one or none, both buttons stay
        // disabled.
        PreviousSectionCommand = new RelayCommand(_ => MoveSection(-1), _ => Sections.Count > 1);
        NextSectionCommand = new RelayCommand(_ => MoveSection(1), _ => Sections.Count > 1);
        ToggleHeaderSettingsCommand = new RelayCommand(_ => IsHeaderSettingsOpen = !IsHeaderSettingsOpen);
        ApplyHeaderSettingsCommand = new RelayCommand(_ => SaveHeaderSettings());
        ToggleColumnSettingsCommand = new RelayCommand(_ => IsColumnSettingsOpen = !IsColumnSettingsOpen);
        ApplyColumnSettingsCommand = new RelayCommand(_ => SaveColumnSettings(true));
        ResetColumnSettingsCommand = new RelayCommand(_ => ResetColumnSettings());
        AddCueImageCommand = new RelayCommand(_ => AddCueImage(), _ => SelectedCue != null && !IsBusy);
        RemoveCueImageCommand = new RelayCommand(_ => RemoveCueImage(), _ => SelectedCueImage != null && !IsBusy);
        ShowCueImageCommand = new RelayCommand(_ =>
        {
            if (!string.IsNullOrWhiteSpace(CurrentImagePath))
                ShowImageFullscreenRequested?.Invoke(CurrentImagePath);
        }, _ => !string.IsNullOrWhiteSpace(CurrentImagePath));
        SelectParagraphCommand = new RelayCommand(value => SelectParagraph(value as ScriptParagraphRecord));
        // Accepts either a list item or a raw core record. A record is matched by Wbid within
        // Cues, and no match sets SelectedCue to null.
        SelectCueCommand = new RelayCommand(value =>
        {
            if (value is ScriptCueItem item)
                SelectedCue = item;
            else if (value is CueCoreRecord record)
                SelectedCue = Cues.FirstOrDefault(x => x.Record.Wbid == record.Wbid);
        });
        if (mediaOnly)
            return;
        _cueMonitor.CueObserved += OnCueObserved;
        // A CueCore change reattaches shared content and stops. Otherwise only IsActive turning
        // false matters: it clears the executing id and every cue's executing flag.
        _cueMonitor.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(CueMonitorViewModel.CueCore))
            {
                AttachSharedContent();
                return;
            }
            if (e.PropertyName != nameof(CueMonitorViewModel.IsActive) || _cueMonitor.IsActive) return;
            _executingCueId = null;
            foreach (var cue in Cues) cue.IsExecuting = false;
        };
        // Attaches once up front, so content is present before the monitor raises any change.
        AttachSharedContent();
    }

    public int MediaModeIndex
    {
        get => _mediaModeIndex;
        set
        {
            // Reloads visible images only on an actual change, passing the current image's
            // ImageRef, or null when no image is selected.
            if (SetProperty(ref _mediaModeIndex, value))
                RefreshVisibleCueImages(SelectedCueImage?.ImageRef);
        }
    }

    public CueBoardRecord? SelectedCueBoard
    {
        get => _selectedCueBoard;
        set => SetProperty(ref _selectedCueBoard, value);
    }

    public CueImageItem? SelectedCueImage
    {
        get => _selectedCueImage;
        set
        {
            // An unchanged value stops here. Otherwise the derived image properties are notified
            // and commands re-evaluated, because the remove and show commands depend on this
            // selection.
            if (!SetProperty(ref _selectedCueImage, value))
                return;
            OnPropertyChanged(nameof(CurrentImagePath));
            OnPropertyChanged(nameof(CurrentImageSource));
            RaiseCommands();
        }
    }

    public event Action<string>? FocusLineRequested;
    public event Action? ScriptChanged;
    public event Action? SavePendingEditsRequested;
    public Func<string>? DesignSelectionTextProvider { get; set; }
    public event Action? ScriptLayoutChanged;
    public event Action<string>? SearchRequested;
    public event Action? CueColumnsChanged;
    public event Action<string>? ShowImageFullscreenRequested;

    /// <summary>
    /// Only raises the event; with no subscriber, nothing is saved.
    /// </summary>
    public void FlushPendingEdits() => SavePendingEditsRequested?.Invoke();

    public ICommand DownloadAiGuideCommand { get; }
    public ICommand OpenDesignWorkbenchCommand { get; }

    public ICommand AnalyzeScriptCommand { get; }
    public ICommand GenerateCueImageCommand { get; }

    public ICommand ImportScriptCommand { get; }
    public ICommand NewScriptCommand { get; }
    public ICommand DeleteScriptCommand { get; }
    public ICommand UndoDeleteScriptCommand { get; }
    public ICommand BindSequenceCommand { get; }
    public ICommand PublishScriptCommand { get; }
    public ICommand ValidatePerformanceSequenceCommand { get; }
    public ICommand MoveDesignCueUpCommand { get; }
    public ICommand MoveDesignCueDownCommand { get; }
    public ICommand AddCueCommand { get; }
    public ICommand AddCueAtCommand { get; }
    public ICommand SaveCueCommand { get; }
    public ICommand DeleteCueCommand { get; }
    public ICommand DuplicateCueCommand { get; }
    public ICommand LinkCueCommand { get; }
    public ICommand RefreshCommand { get; }
    public ICommand OpenSourceCommand { get; }
    public ICommand PreviousSectionCommand { get; }
    public ICommand NextSectionCommand { get; }
    public ICommand ToggleHeaderSettingsCommand { get; }
    public ICommand ApplyHeaderSettingsCommand { get; }
    public ICommand ToggleColumnSettingsCommand { get; }
    public ICommand ApplyColumnSettingsCommand { get; }
    public ICommand ResetColumnSettingsCommand { get; }
    public ICommand AddCueImageCommand { get; }
    public ICommand RemoveCueImageCommand { get; }
    public ICommand ShowCueImageCommand { get; }
    public ICommand SelectParagraphCommand { get; }
    public ICommand SelectCueCommand { get; }
    public ICommand ToggleFollowCurrentCueCommand { get; }
    /// <summary>
    /// Go and monitor start/stop are forwarded from the shared monitor, so both screens drive the
    /// same commands.
    /// </summary>
    public ICommand GoPlusCommand => _cueMonitor.GoPlusCommand;
    public ICommand GoMinusCommand => _cueMonitor.GoMinusCommand;
    public ICommand StartMa2MonitorCommand => _cueMonitor.StartCommand;
    public ICommand StopMa2MonitorCommand => _cueMonitor.StopCommand;

    public bool UseProjectTimeline
    {
        get => _useProjectTimeline;
        set
        {
            // Switching between script view and project timeline rebuilds the cue list.
            if (SetProperty(ref _useProjectTimeline, value))
                RefreshCues();
        }
    }

    /// <summary>
    /// Builds the rows to show. In timeline mode every cue passing the search is kept. Otherwise a
    /// cue needs a selected script: in Design stage its ScriptId must match, and in any other stage
    /// its SequenceNumber must match. With no script and timeline off, the result is empty, and
    /// with no CueCore it is always empty.
    /// </summary>
    private CueCoreRecord[] DisplayCueRecords()
    {
        var core = _cueMonitor.CueCore;
        if (core == null)
            return [];
        var items = core.All(false)
            .Where(x => UseProjectTimeline
                || (SelectedScript != null && (SelectedScript.WorkflowStage == ScriptWorkflowStage.Design
                    ? x.ScriptId == SelectedScript.Id
                    : x.SequenceNumber == SelectedScript.SequenceNumber))
                ? MatchesCueSearch(x)
                : false);
        if (UseProjectTimeline)
        {
            // Sorts by position in the project's CueOrder, and Wbids missing from it get
            // int.MaxValue and go last. OrderBy is stable, so for order [B, A] and cues A, B, C,
            // the result is B, A, C. The workflow store is opened on every call.
            var order = ProductionWorkflowStore.Open(_projectRoot).Snapshot().CueOrder;
            items = items.OrderBy(x =>
            {
                var index = order.IndexOf(x.Wbid);
                return index >= 0 ? index : int.MaxValue;
            });
        }
        return items.ToArray();
    }

    public void RefreshProjectTimeline()
    {
        // Compares Wbids in order, so a pure reordering of the timeline also triggers a rebuild;
        // with timeline mode off, nothing happens.
        if (UseProjectTimeline && !Cues.Select(x => x.Record.Wbid)
            .SequenceEqual(DisplayCueRecords().Select(x => x.Wbid)))
            RefreshCues();
    }

    public ScriptDocumentRecord? SelectedScript
    {
        get => _selectedScript;
        set
        {
            // LoadScript runs only when a different script is assigned, so re-selecting the same
            // script does not reload it.
            if (!SetProperty(ref _selectedScript, value)) return;
            LoadScript();
        }
    }

    public ScriptSectionRecord? SelectedSection
    {
        get => _selectedSection;
        set
        {
            // A null section changes nothing else. Otherwise the paragraph with the section's
            // ParagraphId is selected, or null if none exists, and the view is asked to focus the
            // key "P:" plus that id.
            if (!SetProperty(ref _selectedSection, value) || value == null) return;
            SelectedParagraph = SelectedScript?.Paragraphs.FirstOrDefault(x => x.Id == value.ParagraphId);
            FocusLineRequested?.Invoke($"P:{value.ParagraphId}");
        }
    }

    public ScriptParagraphRecord? SelectedParagraph
    {
        get => _selectedParagraph;
        // Private setter: outside code changes the paragraph through SelectParagraphCommand or by
        // selecting a section or cue.
        private set
        {
            if (!SetProperty(ref _selectedParagraph, value)) return;
            RaiseCommands();
        }
    }

    public ScriptCueItem? SelectedCue
    {
        get => _selectedCue;
        set
        {
            // In the project timeline a cue can live in another script of the same project.
            if (UseProjectTimeline && value != null && value.Record.ScriptId != SelectedScript?.Id)
            {
                // Pending edits are flushed before the script switch, because the switch reloads
                // the script. The value is then swapped for the reloaded row with the same Wbid,
                // or kept if none is found. A cue whose script is not in Scripts is selected
                // without switching.
                var otherScript = Scripts.FirstOrDefault(x => x.Id == value.Record.ScriptId);
                if (otherScript != null)
                {
                    SavePendingEditsRequested?.Invoke();
                    SelectedScript = otherScript;
                    value = Cues.FirstOrDefault(x => x.Record.Wbid == value.Record.Wbid) ?? value;
                }
            }
            // Re-selecting the same cue returns here, so unsaved editor fields are not overwritten
            // by LoadCueEditor.
            if (!SetProperty(ref _selectedCue, value)) return;
            LoadCueEditor(value?.Record);
            // A cue without an anchor leaves the selected paragraph as it was. Cue focus keys use
            // "C:" plus the Wbid, while paragraph keys use "P:".
            if (value?.Anchor is { } anchor)
            {
                SelectedParagraph = SelectedScript?.Paragraphs.FirstOrDefault(x => x.Id == anchor.ParagraphId);
                if (!_selectingFromScript)
                    FocusLineRequested?.Invoke($"C:{value.Record.Wbid}");
            }
            // Images and boards are refreshed with null, so no previous image or board selection
            // is carried over to the new cue.
            RefreshCueImageStrip();
            RefreshCueImages(null);
            RefreshCueBoards(null);
            OnPropertyChanged(nameof(CurrentImagePath));
            OnPropertyChanged(nameof(CurrentCueImageTitle));
            RaiseCommands();
        }
    }

    /// <summary>Selects a cue because the script view was clicked, not the other way round.</summary>
    public void SelectCueFromScript(string wbid)
    {
        var cue = Cues.FirstOrDefault(x => x.Record.Wbid == wbid);
        // An unknown Wbid does nothing. The finally block resets the flag even if the setter
        // throws, so later selections still scroll the view.
        if (cue == null) return;
        _selectingFromScript = true;
        try { SelectedCue = cue; }
        finally { _selectingFromScript = false; }
    }

    public string ScriptSearch
    {
        get => _scriptSearch;
        set
        {
            if (!SetProperty(ref _scriptSearch, value))
                return;
            // The view receives the new text on every change, including an empty string.
            SearchRequested?.Invoke(value);
        }
    }

    public string CueSearch
    {
        get => _cueSearch;
        set
        {
            // Every change rebuilds the cue rows through the search filter.
            if (SetProperty(ref _cueSearch, value))
                RefreshCues();
        }
    }

    public string Status
    {
        get => _status;
        private set => SetProperty(ref _status, value);
    }

    public string CueNumber
    {
        get => _cueNumber;
        set => SetProperty(ref _cueNumber, value);
    }

    public string CueName
    {
        get => _cueName;
        set => SetProperty(ref _cueName, value);
    }

    public string CueType
    {
        get => _cueType;
        set => SetProperty(ref _cueType, value);
    }

    public string CueColor
    {
        get => _cueColor;
        set => SetProperty(ref _cueColor, value);
    }

    public string PromptText
    {
        get => _prompt;
        set => SetProperty(ref _prompt, value);
    }

    public string Notes
    {
        get => _notes;
        set => SetProperty(ref _notes, value);
    }

    public string DesignNotes
    {
        get => _designNotes;
        set => SetProperty(ref _designNotes, value);
    }

    public string SequenceNumber
    {
        get => _sequence;
        set => SetProperty(ref _sequence, value);
    }

    public string BoundSequence
    {
        get => _boundSequenceDraft;
        set => SetProperty(ref _boundSequenceDraft, value);
    }

    /// <summary>
    /// Both labels switch on the Performance stage; any other stage, or no selected script, gives
    /// the design-mode text.
    /// </summary>
    public string PublishModeButtonText => SelectedScript?.WorkflowStage == ScriptWorkflowStage.Performance ? "退回设计模式" : "发布到控台";
    public string PublishModeToolTip => SelectedScript?.WorkflowStage == ScriptWorkflowStage.Performance ? "解除本地 Sequence 绑定，后续同步可能异常，请谨慎使用" : "选择执行器，回读校验后进入演出编辑模式";
    /// <summary>
    /// For a performance-stage script bound to sequence 5, this shows the performance label
    /// followed by "Sequence 5"; otherwise it shows the offline design label.
    /// </summary>
    public string WorkflowStageText => SelectedScript?.WorkflowStage == ScriptWorkflowStage.Performance
        ? $"演出编辑 · Sequence {SelectedScript.SequenceNumber}"
        : "前期设计 · 离线";
    /// <summary>
    /// Live monitoring applies only to scripts in the Performance stage.
    /// </summary>
    public bool CanMonitorScript => SelectedScript?.WorkflowStage == ScriptWorkflowStage.Performance;

    public event Action<string>? ConsoleConnectionRequired;
}
