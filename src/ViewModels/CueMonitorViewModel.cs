/*
 * Follows whichever cue the console's selected executor is running and shows that cue's Info, WBID
 * and next cue. For each cue it also keeps a prompt that the operator edits and that is stored in
 * the project's Cue Core. Console work runs through RunAsync and RunCoreAsync, which own one
 * cancellation source, one transcript and the IsActive flag at a time. Follow mode polls the
 * current cue and, alongside it, refreshes the next cue every four seconds. Writes that change
 * cues on the console first pause following, run with _cueWriteBusy set, and then restart
 * following if it is still requested. Edits start a short auto-save timer, and fields touched from
 * telnet events or background continuations are guarded by _gate.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using MA2Workbench.Core;
using MA2Workbench.Models;
using MA2Workbench.Services;

namespace MA2Workbench.ViewModels;

/// <summary>
/// Disposed through DisposeAsync, which saves any bound prompt, stops the running operation and
/// detaches from the telnet client before releasing the service and transcript.
/// </summary>
public sealed class CueMonitorViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Follow mode owns CONSOLE exclusively. A bind or push just asks the
    /// follow loop to pause, modifies the Cue, and then lets it resume.
    /// Polling can never be interleaved with Store/Move/Rename/Label/List.
    /// </summary>
    public bool IsFollowing => _following;

    /// <summary>
    /// True when the connection is usable, no write is already running, and the console is either
    /// idle or only being followed, because a follow loop can be paused for the write.
    /// </summary>
    public bool CanWriteScriptCue => _canUse() && (!IsActive || _following) && !_cueWriteBusy;

    /// <summary>
    /// The request flag is set even when the loop cannot start now, so a later pause/resume cycle
    /// or FollowActionAsync can restart following once the console is free.
    /// </summary>
    public void EnsureFollowing()
    {
        // Only Stop clears this flag again, so following survives writes that pause it.
        _followRequested = true;
        if (CanRun && !_cueWriteBusy) RunAsync("监听中", MonitorAsync);
    }

    /// <summary>
    /// Runs before every console write. It stops the debounce timer and saves the bound prompt, and
    /// throws if that save fails. It then cancels any in-flight NEXT read, cancels the current
    /// operation and awaits it, so the write never overlaps a poll.
    /// </summary>
    private async Task PauseForCueWriteAsync()
    {
        // Stop any timer before it can enqueue a second write while Store/Move/label is in flight.
        _autoSaveTimer.Stop();
        if (!FlushBoundPrompt()) throw new InvalidOperationException("提示尚未保存，请等待保存完成后重试。");
        CancelBackgroundCueQuery();
        _cancellation?.Cancel();
        if (_operation != null) await _operation;
    }

    /// <summary>
    /// Hands the coordinator five delegates: one reports whether following is running, one reports
    /// whether the console is idle and usable, one pauses following, one restarts following if it
    /// is still requested, and one runs the write with the busy flags held.
    /// </summary>
    private Task<T> WithCueConsoleAccessAsync<T>(
        Func<Task<T>> action,
        CancellationToken cancellationToken = default) =>
        _cueOperations.ExecuteAsync(
            () => _following,
            () => _canUse() && !IsActive,
            PauseForCueWriteAsync,
            () =>
            {
                if (_followRequested) EnsureFollowing();
            },
            async () =>
            {
                // _cueWriteBusy is set before IsActive so CanRun is already false when the
                // IsActive setter refreshes the commands.
                _cueWriteBusy = true;
                IsActive = true;
                // An explicit refresh is needed because changing _cueWriteBusy raises no
                // notification of its own.
                RefreshAvailability();
                try { return await action(); }
                finally
                {
                    // Resetting in finally re-enables the commands even when the write throws or
                    // is cancelled.
                    _cueWriteBusy = false;
                    IsActive = false;
                    RefreshAvailability();
                }
            },
            cancellationToken);

    /// <summary>
    /// Adapts a void write to the generic overload by returning a dummy true.
    /// </summary>
    private async Task WithCueConsoleAccessAsync(Func<Task> action, CancellationToken cancellationToken = default) =>
        await WithCueConsoleAccessAsync(async () => { await action(); return true; }, cancellationToken);


	private readonly Ma2TelnetClient _client;

	private readonly CueMonitorService _service;

	/// <summary>
	/// _cueCore and _syncEngine stay null until SwitchProjectRoot succeeds, and most write paths
	/// throw while they are null.
	/// </summary>
	private readonly Ma2CueAdapter _adapter; private CueCoreService? _cueCore; private CueSyncEngine? _syncEngine;

	/// <summary>
	/// Predicate that reports whether the connection can be used; it is evaluated on every
	/// availability check rather than cached.
	/// </summary>
	private readonly Func<bool> _canUse;

	/// <summary>
	/// Its result is written into the header of every transcript that RunCoreAsync creates.
	/// </summary>
	private readonly Func<string> _context;

	private readonly Action<string> _log;

	private readonly Action<string> _promptFileChanged;
	/// <summary>
	/// Defaults to an MA2Workbench folder under local application data and is replaced by the
	/// project folder in SwitchProjectRoot.
	/// </summary>
	private string _dataRoot;

	/// <summary>
	/// Guards _transcript, _raw, _rawDirty, _captureRaw, the disposal of _cancellation and
	/// _backgroundCueQueryCancellation, all of which are touched from telnet event threads.
	/// </summary>
	private readonly object _gate = new();

	/// <summary>
	/// Every 200 ms this copies the raw buffer to RawText, so bursts of received text cause at most
	/// five UI updates a second.
	/// </summary>
	private readonly DispatcherTimer _displayTimer;

	/// <summary>
	/// A 180 ms debounce: Edited restarts it on each keystroke, and the tick stops it before saving
	/// so each tick saves only once.
	/// </summary>
	private readonly DispatcherTimer _autoSaveTimer;
	/// <summary>
	/// Serialises RefreshNextAsync between the poll callback and the four-second loop so only one
	/// NEXT read runs at a time.
	/// </summary>
	private readonly SemaphoreSlim _nextReadLock = new(1, 1);

	/// <summary>
	/// Re-entrancy guard: AutoSaveAsync returns at once while it is set, and Edited does not
	/// restart the timer during a save.
	/// </summary>
	private bool _autoSaving;

	private bool _disposed;

	/// <summary>
	/// The last console text received, capped at 64000 characters by AppendRaw.
	/// </summary>
	private readonly StringBuilder _raw = new();

	private CueTranscript? _transcript;

	private CancellationTokenSource? _cancellation;

	/// <summary>
	/// The task of the last RunAsync call, awaited by PauseForCueWriteAsync and StopAsync so they
	/// return only once the operation has cleaned up.
	/// </summary>
	private Task? _operation;

	/// <summary>
	/// A transcript write failure recorded by the event handlers; RunCoreAsync turns an otherwise
	/// successful run into an IOException when it is set.
	/// </summary>
	private string? _logError;

	private bool _rawDirty;



	private bool _active;

	/// <summary>
	/// Set by Disconnected and reset at the start of each run; it selects the status text when a
	/// run ends by cancellation.
	/// </summary>
	private bool _connectionLost;

	/// <summary>
	/// OnRaw ignores received text while this is false, even when a transcript exists.
	/// </summary>
	private bool _captureRaw;

	private int _pollCount;

	private int _infoCount;

	/// <summary>
	/// The resolved WBID of the displayed cue, or null when ResolveId finds no single usable ID.
	/// </summary>
	private string? _liveId;

	private string? _nextCueId;

	private string _nextCue = "——";

	private string _orderStatus = "尚未同步 Sequence 顺序";

	/// <summary>
	/// The "sequence|cue" pair whose next cue is shown; an empty value makes the next read show a
	/// loading placeholder first.
	/// </summary>
	private string _nextSourceKey = "";

	/// <summary>
	/// Together with _autoError, this remembers the last auto-save failure for one editor key so
	/// LoadEditor can show that message again when the draft is restored.
	/// </summary>
	private string _autoErrorKey = "";

	private string _autoError = "";
	public string? CurrentCueId => _liveId;

	public string? NextCueId { get => _nextCueId; private set => SetProperty(ref _nextCueId, value); }

	public string InfoSaveStatus { get => _infoSaveStatus; private set => SetProperty(ref _infoSaveStatus, value); }
	private bool _dirty;
	/// <summary>
	/// Incremented on every edit and every programmatic editor change. AutoSaveAsync compares it
	/// with the value it captured to decide whether what it saved is still the latest text.
	/// </summary>
	private long _editRevision;

	private bool _following;

	/// <summary>
	/// Survives the pauses made for writes; only Stop clears it.
	/// </summary>
	private bool _followRequested;

	private bool _cueWriteBusy;

	private bool _editorCollapsed;
	private GridLength _editorWidth = new(1, GridUnitType.Star);
	/// <summary>
	/// The cue the editor is bound to; while it is null, prompt editing is disabled and edits are
	/// not saved.
	/// </summary>
	private CueInfo? _editingInfo;

	private CurrentCue? _lastCurrent;

	/// <summary>
	/// A snapshot of the console selection taken when the editor was loaded. Auto-save refuses to
	/// write unless the console still points at this same position.
	/// </summary>
	private CurrentCue? _editorSelection;

	/// <summary>
	/// A generation counter for NEXT reads. Each read takes a new value and applies its result only
	/// if no later read, position change or ClearPrompt has bumped it since.
	/// </summary>
	private int _nextRevision;

	/// <summary>
	/// The linked cancellation source of the NEXT read now in flight, so a console write can cancel
	/// it.
	/// </summary>
	private CancellationTokenSource? _backgroundCueQueryCancellation; public bool CanEditPrompt => _editingInfo is not null;

	private string _sequence = "——";
	private string _sequenceName = "——";
	private string _executor = "——";
	private string _testCue = "——";
	private string _status = "等待连接。GO+ / GO− 按钮会真实播放当前选中执行器；软件不会自动保存 Show。";
	private string _current = "——";
	private string _currentName = "——";
	private string _info = "——";
	private string _wbid = "——";
	private string _selected = "——";
	private string _source = "尚未读取";
	private string _rawText = "";
	private string _transcriptPath = "尚未开始测试";
	private string _lastUpdate = "——";

	private CuePromptDocument _document = new();

	private string _documentPath = "";

	/// <summary>
	/// The resolved WBID of the edited cue; it is empty for an unbound cue, which is then saved by
	/// writing a WBID to the console.
	/// </summary>
	private string _editId = "";

	private string _editSource = "尚未载入 Cue";

	private string _editText = "";

	private string _editNext = "";

	private string _editRtf = "";

	private string _liveText = "";

	private string _liveRtf = "";

	private string _liveNext = "";

	private string _liveNextRtf = "";

	private string _nextCueName = "——";

	private string _promptStatus = "请选择工程，Cue Core 会自动载入。";

	private string _liveConsoleText = "";

	private string _newCueSequence = "";

	private string _newCueNumber = "";

	private string _newCueName = "";

	private string _coreCueNumber = "";

	private string _coreCueName = "";

	/// <summary>
	/// Prefers the Cue Core file. It falls back to the legacy prompt document path and then to a
	/// not-ready message.
	/// </summary>
	public string PromptFile => _cueCore?.FilePath ?? (_documentPath.Length == 0 ? "Cue Core 尚未就绪" : _documentPath);
	public string DataRoot => _dataRoot;
	public CueCoreService? CueCore => _cueCore;

	/// <summary>
	/// The "sequence/handle" of the edited cue. It keys _drafts, so a draft follows the cue's
	/// handle rather than its number.
	/// </summary>
	private string _editKey = "";

	/// <summary>
	/// Unsaved prompts for cues the operator has left, restored by LoadEditor when that cue is
	/// shown again.
	/// </summary>
	private readonly Dictionary<string, CuePrompt> _drafts = new(); private string _infoSaveStatus = "等待当前 Cue";

	public string EditSource { get => _editSource; private set => SetProperty(ref _editSource, value); }

	public string EditText
	{
		get => _editText;
		set
		{
			// The value is mirrored into LiveText so the live view updates at once. Edited runs
			// only when the text really changed, which keeps programmatic sets of the same value
			// from starting a save.
			if (SetProperty(ref _editText, value))
			{
				LiveText = value;
				Edited();
			}
		}
	}

	public string EditRtf
	{
		get => _editRtf;
		set
		{
			if (SetProperty(ref _editRtf, value))
			{
				LiveRtf = value;
				Edited();
			}
		}
	}

	public string EditNext
	{
		get => _editNext;
		set
		{
			// Unlike text and RTF, the next-cue note is not mirrored into a live property.
			if (SetProperty(ref _editNext, value)) Edited();
		}
	}

	public string LiveText
	{
		get => _liveText; private set => SetProperty(ref _liveText, value);
	}

	public string LiveRtf
	{
		get => _liveRtf; private set => SetProperty(ref _liveRtf, value);
	}

	public string LiveNext
	{
		get => _liveNext; private set => SetProperty(ref _liveNext, value);
	}

	public string LiveNextRtf
	{
		get => _liveNextRtf; private set => SetProperty(ref _liveNextRtf, value);
	}

	public string NextCueName { get => _nextCueName; private set => SetProperty(ref _nextCueName, value); }

	public string NextCue { get => _nextCue; private set => SetProperty(ref _nextCue, value); }

	public string OrderStatus { get => _orderStatus; private set => SetProperty(ref _orderStatus, value); }

	public string PromptStatus { get => _promptStatus; private set => SetProperty(ref _promptStatus, value); }

	public ICommand BindCurrentCueCommand { get; }
	public ICommand ReadInfoCommand { get; }
	public ICommand ReadCurrentCommand { get; }
	public ICommand StartCommand { get; }
	public ICommand StopCommand { get; }
	public ICommand ValidateCueTableCommand { get; }
	public ICommand CreateCoreCueCommand { get; }
	public ICommand SyncCurrentCueCommand { get; }
	private readonly CueOperationCoordinator _cueOperations = new();
	public ICommand GoPlusCommand { get; }
	public ICommand GoMinusCommand { get; }
	public ICommand ToggleEditorCommand { get; }
	public ICommand OpenLogCommand { get; }
	public ICommand OpenPromptCommand { get; }
	public ICommand SavePromptCommand { get; }

	/// <summary>
	/// Both IsActive and _cueWriteBusy must be false, because a script write sets the busy flag
	/// around its own IsActive period.
	/// </summary>
	public bool CanRun => !IsActive && _canUse() && !_cueWriteBusy;


	public bool CanEditSource => !IsActive;

	public bool IsActive
	{
		get => _active;
		private set
		{
			// Only a real change notifies, so setting the same value twice does not refresh the
			// commands twice.
			if (SetProperty(ref _active, value))
			{
				OnPropertyChanged(nameof(CanEditSource));
				RefreshAvailability();
			}
		}
	}

	public string Sequence { get => _sequence; set => SetProperty(ref _sequence, value); }

	public string SequenceName { get => _sequenceName; private set => SetProperty(ref _sequenceName, value); }

	public string Executor { get => _executor; set => SetProperty(ref _executor, value); }

	public string TestCue { get => _testCue; set => SetProperty(ref _testCue, value); }

	public string Status { get => _status; private set => SetProperty(ref _status, value); }

	public string CurrentCueText { get => _current; private set => SetProperty(ref _current, value); }
	/// <summary>
	/// Reports the live ID only while an operation runs and the executor is on a cue, so observers
	/// can tell a stale display from a running cue.
	/// </summary>
	public string? ExecutingCueId => IsActive && _lastCurrent is { IsOff: false } ? _liveId : null;
	public string CurrentCueName { get => _currentName; private set => SetProperty(ref _currentName, value); }

	public string Info { get => _info; private set => SetProperty(ref _info, value); }

	public string Wbid { get => _wbid; private set => SetProperty(ref _wbid, value); }

	public string SelectedExecutor { get => _selected; private set => SetProperty(ref _selected, value); }

	public string InfoSource { get => _source; private set => SetProperty(ref _source, value); }

	public string RawText { get => _rawText; private set => SetProperty(ref _rawText, value); }

	public string TranscriptPath { get => _transcriptPath; private set => SetProperty(ref _transcriptPath, value); }

	public string LastUpdate { get => _lastUpdate; private set => SetProperty(ref _lastUpdate, value); }

	public string NewCueSequence { get => _newCueSequence; set => SetProperty(ref _newCueSequence, value); }

	public string NewCueNumber { get => _newCueNumber; set => SetProperty(ref _newCueNumber, value); }

	public string NewCueName { get => _newCueName; set => SetProperty(ref _newCueName, value); }

	public string CoreCueNumber { get => _coreCueNumber; set => SetProperty(ref _coreCueNumber, value); }

	public string CoreCueName { get => _coreCueName; set => SetProperty(ref _coreCueName, value); }
	public int PollCount { get => _pollCount; private set => SetProperty(ref _pollCount, value); }
	public int InfoCount { get => _infoCount; private set => SetProperty(ref _infoCount, value); }

	public bool IsEditorCollapsed
	{
		get => _editorCollapsed;
		set
		{
			// Collapsing reports both widths so the column and the gap vanish together, while
			// _editorWidth keeps the width to restore.
			if (!SetProperty(ref _editorCollapsed, value)) return;
			OnPropertyChanged(nameof(EditorColumnWidth));
			OnPropertyChanged(nameof(EditorGapWidth));
		}
	}

	// Two-way: the column splitter's drag sets it, and the editor comes back at that width after it is hidden.
	public GridLength EditorColumnWidth
	{
		get => IsEditorCollapsed ? new GridLength(0) : _editorWidth;
		// Writes made while collapsed are ignored, so the zero width shown when hidden never
		// replaces the stored width.
		set { if (!IsEditorCollapsed) _editorWidth = value; }
	}

	public GridLength EditorGapWidth => IsEditorCollapsed ? new GridLength(0) : new GridLength(12);

	/// <summary>
	/// Subscribes to the service's command and note events and to the client's raw text.
	/// DisposeAsync detaches only the raw-text handler and then disposes the service.
	/// </summary>
	public CueMonitorViewModel(Ma2TelnetClient client, Func<bool> canUse, Func<string> context,

		Action<string> log, string? dataRoot = null, Action<string>? promptFileChanged = null,
		Func<string>? consoleHost = null, Func<System.Net.IPAddress>? localAddress = null)
	{
		_client = client;
		_canUse = canUse;
		_context = context;
		_log = log;
		_promptFileChanged = promptFileChanged; _dataRoot = dataRoot ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MA2Workbench"); _service = new CueMonitorService(client);
		_adapter = new Ma2CueAdapter(_service);
		_service.CommandSending += OnCommand;
		_service.Note += OnNote;
		client.TextReceived += OnRaw;
		// Commands that go through FollowActionAsync stay enabled while following, because that
		// path pauses the loop first.
		BindCurrentCueCommand = new AsyncRelayCommand(_ => BindAsync(), _ => CanRun || _following);
		ReadInfoCommand = new AsyncRelayCommand(_ => FollowActionAsync("载入当前 Cue", ReadInfoAsync), _ => CanRun || _following);
		// Reading the current cue uses RunAsync directly, so it is offered only while nothing
		// runs.
		ReadCurrentCommand = new AsyncRelayCommand(_ => RunAsync("读取当前 Cue", ReadCurrentAsync), _ => CanRun);
		StartCommand = new RelayCommand(_ => EnsureFollowing(), _ => CanRun && !_cueWriteBusy);
		ValidateCueTableCommand = new AsyncRelayCommand(_ => FollowActionAsync("校验 Cue 表", ValidateCueTableAsync), _ => CanRun || _following);
		CreateCoreCueCommand = new AsyncRelayCommand(_ => FollowActionAsync("创建 Cue", CreateCoreCueAsync), _ => CanRun || _following);
		SyncCurrentCueCommand = new AsyncRelayCommand(_ => FollowActionAsync("同步 Cue 编号和名称", SyncCurrentCueAsync), _ => (CanRun || _following) && _editingInfo is not null);
		StopCommand = new RelayCommand(_ => Stop(), _ => IsActive);
		GoPlusCommand = new AsyncRelayCommand(_ => SendGoAsync(true), _ => _canUse() && !_cueWriteBusy);
		GoMinusCommand = new AsyncRelayCommand(_ => SendGoAsync(false), _ => _canUse() && !_cueWriteBusy);
		ToggleEditorCommand = new RelayCommand(_ => IsEditorCollapsed = !IsEditorCollapsed);
		OpenLogCommand = new RelayCommand(_ => OpenLog(), _ => File.Exists(TranscriptPath));
		OpenPromptCommand = new RelayCommand(_ => OpenPromptFile(), _ => !IsActive);
		SavePromptCommand = new RelayCommand(_ => SavePrompt(), _ => _editId.Length > 0);
		_displayTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
		_displayTimer.Tick += (_, _) => FlushRaw();
		_autoSaveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(180) };
		// The timer is stopped before awaiting so it cannot tick again during the save;
		// AutoSaveAsync restarts it itself when newer edits arrived.
		_autoSaveTimer.Tick += async (_, _) => { _autoSaveTimer.Stop(); await AutoSaveAsync(); };
	}



	public void RefreshAvailability()
	{
		OnPropertyChanged(nameof(CanEditPrompt));
		// Replaces the initial waiting message only once, when the connection first becomes
		// usable.
		if (CanRun && Status.StartsWith("等待连接", StringComparison.Ordinal))
			Status = "已连接。点击开始跟随，自动读取控台当前执行器和 Cue，无需填写编号。";
		foreach (var command in new ICommand?[] { BindCurrentCueCommand, ReadInfoCommand, ReadCurrentCommand,
			ValidateCueTableCommand })
			(command as AsyncRelayCommand)?.RaiseCanExecuteChanged();
		(CreateCoreCueCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
		(SyncCurrentCueCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
		(GoPlusCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
		(GoMinusCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
		(StartCommand as RelayCommand)?.RaiseCanExecuteChanged();
		(StopCommand as RelayCommand)?.RaiseCanExecuteChanged();
		(OpenLogCommand as RelayCommand)?.RaiseCanExecuteChanged();
		(OpenPromptCommand as RelayCommand)?.RaiseCanExecuteChanged();
		(SavePromptCommand as RelayCommand)?.RaiseCanExecuteChanged();
	}

	/// <summary>
	/// Returns false without changes when the bound prompt cannot be saved, while an operation
	/// runs, or when the operator keeps unsaved drafts. After that point drafts are discarded and
	/// any failure is reported in PromptStatus.
	/// </summary>
	public bool SwitchProjectRoot(string? root)
	{
		if (!FlushBoundPrompt()) return false;
		if (IsActive || !ConfirmDiscard()) return false;
		_dirty = false; _drafts.Clear();
		try
		{
			_dataRoot = WorkbenchProjectService.Ensure(root);
			var manifest = WorkbenchProjectService.ReadManifest(_dataRoot) ?? throw new IOException("项目清单无法读取。");
			// Detaches from the old store before replacing it, so change events of the previous
			// project no longer reach the editor.
			if (_cueCore != null) _cueCore.Changed -= CoreContentChanged;
			_cueCore = new CueCoreService(CueCoreStore.Open(_dataRoot, manifest.ProjectId));
			_cueCore.Changed += CoreContentChanged;
			OnPropertyChanged(nameof(CueCore)); OnPropertyChanged(nameof(DataRoot));
			_syncEngine = new CueSyncEngine(_cueCore, _adapter, m => Ui(() => _log(m)));
			var folder = Path.Combine(_dataRoot, "CuePromptFiles");
			Directory.CreateDirectory(folder);
			// The most recently written prompt file becomes the current document; an empty file is
			// created when the folder has none.
			var latest = Directory.EnumerateFiles(folder, "*.wbprompts.json", SearchOption.TopDirectoryOnly)
				.OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();
			if (latest is null) { latest = Path.Combine(folder, "工程提示.wbprompts.json"); new CuePromptDocument().Save(latest); }
			SetDocument(CuePromptDocument.Load(latest), latest);
			// Runs after SetDocument so the merge across all prompt files is imported into the new
			// Cue Core after the current file's own import.
			ImportLegacyPrompts(folder, latest);
			PromptStatus = "Cue Core 已就绪：" + _cueCore.FilePath; return true;
		}
		catch (Exception ex) { PromptStatus = "切换工程目录失败：" + ex.Message; return false; }
	}

	private void Edited()
	{
		// A fresh edit clears the remembered auto-save error; a failure is recorded again only by
		// the next failed save.
		_autoErrorKey = "";
		_autoError = "";
		_dirty = true; _editRevision++; _autoSaveTimer.Stop(); CancelBackgroundCueQuery();
		// Without both a bound cue and a matching console selection the text stays dirty but no
		// save is scheduled.
		if (_editingInfo is null || _editorSelection is null)
		{
			PromptStatus = "请先开始跟随或读取当前 Cue，再输入提示。";
			return;
		}
		InfoSaveStatus = "保存中…";
		PromptStatus = "内容已实时更新，正在自动保存。";
		// While a save runs the timer is not restarted here; AutoSaveAsync's finally restarts it
		// when the revision moved during the save.
		if (!_autoSaving && !_disposed) _autoSaveTimer.Start();
	}

	/// <summary>
	/// Writes the backing fields through SetProperty so the UI updates without calling Edited. The
	/// revision bump makes any save already running see that its captured text is outdated.
	/// </summary>
	private void SetEditorText(string text, string next, string rtf, bool dirty)
	{
		_autoSaveTimer.Stop(); _editRevision++; SetProperty(ref _editText, text, nameof(EditText));
		SetProperty(ref _editNext, next, nameof(EditNext)); SetProperty(ref _editRtf, rtf, nameof(EditRtf)); _dirty = dirty;
	}

	/// <summary>
	/// Saves the editor text. Bound cues are saved locally through FlushBoundPrompt. For unbound
	/// cues the method re-reads the console selection and Info, writes a WBID after backing up the
	/// old Info, checks the selection again, and then stores the cue and prompt in Cue Core.
	/// </summary>
	private async Task AutoSaveAsync()
	{
		if (_disposed || _autoSaving || !_dirty || _editingInfo is null || _editorSelection is null) return;
		if (_cueCore == null) { PromptStatus = "Cue Core 尚未就绪，草稿已保留。"; return; }
		// A cue with a resolved ID needs no console write.
		if (_editId.Length > 0) { FlushBoundPrompt(); return; }
		if (!CanRun && !_following) { PromptStatus = "暂时无法自动保存，草稿已保留；连接后请继续编辑重试。"; return; }
		// The target, selection, key and text are captured up front so edits or cue changes during
		// the awaits cannot redirect the write.
		var target = _editingInfo; var selected = _editorSelection; var key = _editKey;
		var prompt = new CuePrompt(EditText, "", EditRtf); var revision = _editRevision;
		// An empty prompt on an unbound cue is not worth writing a WBID to the console, so nothing
		// happens.
		if (_editId.Length == 0 && string.IsNullOrWhiteSpace(prompt.Text) && string.IsNullOrWhiteSpace(prompt.Next)) return;
		_autoSaving = true; RefreshAvailability();
		try
		{
			// All console reads and the write share one 10 second budget.
			using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
			var ct = timeout.Token;
			var currentSelection = await _service.ReadSelectedAsync(ct);
			if (!CueMonitorService.SameSelectedPosition(currentSelection, selected))
				throw new InvalidOperationException("SELECTION_CHANGED");
			var beforeWrite = await _service.ReadInfoAsync(target.Sequence, target.Cue, ct);
			var boundId = ResolveId(target);
			var currentId = ResolveId(beforeWrite);
			// The write goes ahead only if the cue still carries the same resolved ID, or, for an
			// unbound cue, if sequence, cue number, handle and Info text are all unchanged since
			// the editor loaded it.
			bool sameBoundCue = boundId != null && currentId == boundId;
			if (!sameBoundCue && !SameUnboundWriteTarget(beforeWrite, target))
				throw new InvalidOperationException("CUE_CHANGED / INFO_CHANGED");
			// When the ID already matches, the Info just read is reused and nothing is written to
			// the console.
			CueInfo bound = sameBoundCue ? beforeWrite : await _service.WriteIdAsync(target.Sequence, target.Cue, info =>
			{
				lock (_gate) return _transcript!.BackupAsync(info);
			}, true, ct, selected, beforeWrite);
			// The selection is checked again after the write, so a cue change that happened during
			// the write stops the local save.
			var selectedAfterWrite = await _service.ReadSelectedAsync(ct);
			if (!CueMonitorService.SameSelectedPosition(selectedAfterWrite, selected))
				throw new InvalidOperationException("SELECTION_CHANGED");
			var id = ResolveId(bound) ?? throw new InvalidOperationException("无法取得唯一 WBID，未保存提示。");
			_cueCore!.UpsertFromMa2(bound, CueSyncStatus.SYNCED);
			_cueCore.SavePrompt(id, prompt);
			// The editor is updated only if it still shows the same cue. The dirty flag is cleared
			// only when no keystroke arrived after the text was captured; for example, revision 7
			// saved while the editor is at 8 stays dirty and is saved again.
			if (_editKey == key)
			{
				_editingInfo = bound; _editId = id;
				EditSource = $"Sequence {bound.Sequence} / Cue {bound.Cue} · {id}";
				if (_editRevision == revision) { _dirty = false; _drafts.Remove(key); }
				InfoSaveStatus = _dirty ? "保存中…" : "已保存";
			}
			// The display is refreshed only if the console still points at the saved cue, so it
			// never shows another cue's data.
			if (CueMonitorService.SameSelectedPosition(await _service.ReadSelectedAsync(ct), selected))
				ShowInfo(bound, "自动绑定 / 回读");
			PromptStatus = sameBoundCue
				? "Cue " + target.Cue + " 的本地提示已保存；控台 Info 未修改。"
				: "Cue " + target.Cue + " 已写入 WBID，提示内容已保存到本地。";
		}
		catch (Exception ex) { PromptStatus = "自动保存未完成，草稿已保留：" + Explain(ex.Message); _autoErrorKey = key; _autoError = PromptStatus; InfoSaveStatus = "保存失败 · 草稿已保留"; _log(PromptStatus); }
		finally { _autoSaving = false; RefreshAvailability(); if (_dirty && _editKey == key && _editRevision != revision) _autoSaveTimer.Start(); }
	}

	/// <summary>
	/// Saves the editor straight into Cue Core when the cue has a resolved ID. It returns true when
	/// nothing is dirty or the cue is unbound, and false only when Cue Core is missing or the save
	/// throws. An unbound draft therefore stays dirty after a true result.
	/// </summary>
	public bool FlushBoundPrompt()
	{
		if (!_dirty || _editId.Length == 0) return true;
		try
		{
			if (_cueCore == null) return false;
			_cueCore.SavePrompt(_editId, new CuePrompt(EditText, "", EditRtf)); _dirty = false; _drafts.Remove(_editKey);
			InfoSaveStatus = "已保存";
			PromptStatus = "已保存 · 提示已自动存入当前项目。"; return true;
		}
		catch (Exception ex) { InfoSaveStatus = "保存失败 · 草稿已保留"; PromptStatus = ex.Message; return false; }
	}

	/// <summary>
	/// Before a GO the prompt must be saved. An unbound dirty draft is auto-saved first, which may
	/// write its WBID, and anything still dirty after that aborts the GO.
	/// </summary>
	private async Task SendGoAsync(bool forward)
	{
		try
		{
			_autoSaveTimer.Stop();
			if (_dirty && _editId.Length == 0) await AutoSaveAsync();
			if (!FlushBoundPrompt() || _dirty)
				throw new InvalidOperationException("提示尚未保存，请等待保存完成后再走 Cue。");
			CancelBackgroundCueQuery();
			using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
			// Targets the executor last reported by the console; when none is known, the service
			// overload without an executor is used.
			var executor = _lastCurrent?.SelectedExecutor;
			var result = string.IsNullOrWhiteSpace(executor)
				? await _service.SendGoAsync(forward, timeout.Token)
				: await _service.SendGoAsync(forward, executor, timeout.Token);
			Status = $"已发送 {(forward ? "GO+" : "GO−")} → Executor {result}。";
		}
		catch (Exception ex)
		{
			Status = (forward ? "GO+" : "GO−") + " 发送失败：" + Explain(ex.Message);
			_log(Status);
		}
	}

	/// <summary>
	/// Does nothing while another operation, a script write or a lost connection blocks CanRun;
	/// otherwise it stores the task so pause and stop can await it.
	/// </summary>
	private Task RunAsync(string title, Func<CancellationToken, Task> action)
	{
		if (!CanRun) return Task.CompletedTask;
		_operation = RunCoreAsync(title, action);
		return _operation;
	}

	/// <summary>
	/// Each run gets a new cancellation source and transcript. The inner catches turn cancellation
	/// and errors into Status text. The outer catch holds any exception those handlers themselves
	/// throw, and rethrows it with its original stack only after cleanup has finished.
	/// </summary>
	private async Task RunCoreAsync(string title, Func<CancellationToken, Task> action)
	{
		IsActive = true; _cancellation = new CancellationTokenSource(); _connectionLost = false; _logError = null; Exception? fault = null;
		try
		{
			try
			{
				var directory = Path.Combine(_dataRoot, "CueMonitorLogs");
				// The old transcript is disposed and the buffer cleared under the lock, so telnet
				// events never write into a disposed transcript.
				lock (_gate)
				{
					_transcript?.Dispose();
					_transcript = null;
					_raw.Clear();
					_rawDirty = true;
					_transcript = new CueTranscript(
						directory,
						_context() + "; Operation=" + title +
						"; Sequence=" + Sequence + "; Executor=" + Executor +
						"; TestCue=" + TestCue);
					_captureRaw = true;
					TranscriptPath = _transcript.FilePath;
				}
				RefreshAvailability();
				_displayTimer.Start();
				Status = title + "…";
				await action(_cancellation.Token);
				// A transcript write failure during an otherwise successful run is reported as a
				// failed test.
				if (_logError != null) throw new IOException(_logError);
				Status = title + "完成（当前显示为最后一次结果）";
			}
			catch (OperationCanceledException)
			{
				// A plain operator stop keeps the last results on screen; a lost connection or log
				// failure clears them.
				if (_connectionLost || _logError != null) ClearResult();
				Status = _connectionLost
					? "连接中断，监听已停止，请重新连接后手动开始。"
					: _logError ?? "已停止（最后一次结果，非实时）。若写入期间停止，请重新读取 Info 核对。";
			}
			catch (Exception ex) { ClearResult(); Status = "测试未通过：" + Explain(ex.Message); _log(Status); }
		}
		catch (Exception ex) { fault = ex; }
		// Following always clears the live prompt when it ends, and any cancelled run does too, so
		// no stale prompt stays visible.
		if (title == "监听中" || _cancellation.IsCancellationRequested) ClearPrompt();
		await _service.CleanupAsync(); FlushRaw();
		// Disposed under the lock because PauseForCueWriteAsync, Stop and OnRaw read _cancellation
		// to cancel it.
		lock (_gate) { _cancellation.Dispose(); _cancellation = null; }
		IsActive = false;
		if (fault != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(fault).Throw();
	}

	/// <summary>
	/// Pauses following only when it was running. After the action, following restarts only if Stop
	/// was not called in the meantime and the console is free again.
	/// </summary>
	private async Task FollowActionAsync(string title, Func<CancellationToken, Task> action)
	{
		bool resume = _following;
		if (resume) await PauseForCueWriteAsync();
		await RunAsync(title, action);
		if (resume && _followRequested && CanRun) EnsureFollowing();
	}

	private Task BindAsync()
	{
		if (_cueCore == null) { PromptStatus = "请先选择工程并载入 Cue Core。"; return Task.CompletedTask; }
		return FollowActionAsync("绑定当前 Cue", WriteAsync);
	}

	/// <summary>
	/// Reads the selection, asks the operator to confirm, then reads the selection again and aborts
	/// if it moved while the dialog was open. The old Info is backed up to the transcript before
	/// the WBID is written, and the cue read back is stored as synced.
	/// </summary>
	private async Task WriteAsync(CancellationToken ct)
	{
		var current = await _service.ReadSelectedAsync(ct);
		ShowCurrent(current);
		if (current.IsOff) throw new InvalidOperationException("执行器当前没有运行 Cue，未绑定。");
		if (ThemedMessageBox.Show(
			$"绑定控台当前选择：Executor {current.SelectedExecutor}\nSequence {current.Sequence} / Cue {current.Cue}\n已有正式 ID 将保留；TEST001 会换成独立 ID。\n先备份并核验原 Info，不保存 Show、不触发播放。",
			"绑定当前 Cue", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
		var selectedBeforeBind = await _service.ReadSelectedAsync(ct);
		if (!CueMonitorService.SameSelectedPosition(selectedBeforeBind, current))
			throw new InvalidOperationException("SELECTION_CHANGED");
		var bound = await _service.WriteIdAsync(current.Sequence, current.Cue, before =>
		{
			lock (_gate) return _transcript!.BackupAsync(before);
		}, true, ct, current);
		_cueCore?.UpsertFromMa2(bound, CueSyncStatus.SYNCED);
		ShowInfo(bound, "绑定 / 回读"); LoadEditor(bound);
	}

	private async Task ReadInfoAsync(CancellationToken ct)
	{
		var current = await _service.ReadSelectedAsync(ct); ShowCurrent(current);
		// An executor with no running cue clears both the live prompt and the editor instead of
		// reading Info.
		if (current.IsOff) { ClearPrompt(); ClearEditor(); return; }
		var raw = await _service.ReadInfoAsync(current.Sequence, current.Cue, ct);
		// The selection is read again after the Info read, so Info fetched while the cue was
		// changing is never shown.
		var selectedAfterRead = await _service.ReadSelectedAsync(ct);
		if (!CueMonitorService.SameSelectedPosition(selectedAfterRead, current))
			throw new InvalidOperationException("SELECTION_CHANGED");
		// Without a sync engine the raw Info is shown; otherwise the engine may update the Info,
		// backing it up first through BackupCueAsync.
		var info = _syncEngine is null ? raw : await _syncEngine.ObserveCurrentAsync(current, raw, BackupCueAsync, ct);
		ShowInfo(info, "编辑载入"); LoadEditor(info);
	}

	private async Task ReadCurrentAsync(CancellationToken ct)
	{
		ShowCurrent(await _service.ReadSelectedAsync(ct));
		Info = "——"; Wbid = "——"; InfoSource = "本次仅读取当前 Cue；开始监听后会读取对应 Info。"; ClearPrompt();
	}

	/// <summary>
	/// Runs the service's follow loop with two callbacks. The first gets the current cue with its
	/// Info, or with null Info when the cue changed and its Info is still pending; the second gets
	/// each plain poll. A continuation cancels the NEXT loop once following ends, and WhenAll waits
	/// for all three.
	/// </summary>
	private async Task MonitorAsync(CancellationToken ct)
	{
		_following = true;
		RefreshAvailability();
		PollCount = 0;
		InfoCount = 0;
		ClearResult();
		try
		{
		// The NEXT loop ends with the follow loop, so a failed poll stops following and shows its error.
		using var nextLoop = CancellationTokenSource.CreateLinkedTokenSource(ct);
		var follow = _service.MonitorAsync("", "", async (current, info) =>
		{
			if (ct.IsCancellationRequested) return;
			// Null Info marks a cue change whose Info is not read yet, so the editor and live
			// prompt are cleared and placeholders are shown.
			if (info is null)
			{
				Ui(() =>
				{
					ShowCurrent(current); ClearPrompt(); ClearEditor();
					Info = current.IsOff ? "执行器未运行 Cue" : "正在读取新 Cue Info…"; Wbid = "——";
					InfoSource = "Sequence " + current.Sequence + " / Cue " + current.Cue;
				});
				return;
			}
			// The sync engine runs off the UI thread, and only its result is handed to Ui.
			var synced = _syncEngine is null ? info : await _syncEngine.ObserveCurrentAsync(current, info, BackupCueAsync, ct).ConfigureAwait(false);
			// The next-cue read started here is not awaited; _nextReadLock and _nextRevision keep
			// it from conflicting with the four-second loop.
			Ui(() => { if (!ct.IsCancellationRequested) { ShowCurrent(current); InfoCount++; ShowInfo(synced, "Cue Core 同步 / 回读"); LoadEditor(synced); RefreshNextAsync(current, ct); } });
		}, current =>
		{
			Ui(() => { if (!ct.IsCancellationRequested) { PollCount++; ShowCurrent(current); } });
		}, ct, true);
		await Task.WhenAll(follow, follow.ContinueWith(_ => nextLoop.Cancel(), TaskScheduler.Default), NextRefreshLoopAsync(nextLoop.Token));
		}
		finally
		{
			// Cleared in finally so commands re-enable even when the loop ends with an error or
			// cancellation.
			_following = false;
			RefreshAvailability();
		}
	}

	private async Task ValidateCueTableAsync(CancellationToken ct)
	{
		if (_syncEngine is null) throw new InvalidOperationException("Cue Core 尚未就绪。");
		var current = await _service.ReadSelectedAsync(ct);
		if (current.IsOff) throw new InvalidOperationException("执行器当前没有运行 Cue，无法确定要校验的 Sequence。");
		Ui(() => { ShowCurrent(current); OrderStatus = "正在完整校验 Sequence " + current.Sequence + "…"; });
		// Reads the whole sequence through the sync engine, which may back up cues before writing.
		var report = await _syncEngine.ValidateSequenceAsync(current.Sequence, BackupCueAsync, ct);
		Ui(() => { OrderStatus = report.Summary; Status = report.Summary; });
	}

	private async Task CreateCoreCueAsync(CancellationToken ct)
	{
		if (_syncEngine is null) throw new InvalidOperationException("Cue Core 尚未就绪。");
		// The inputs are normalised by CueProtocol before they appear in the confirmation, so the
		// dialog shows the values that will actually be written.
		var sequence = CueProtocol.Sequence(NewCueSequence);
		var number = CueProtocol.Cue(NewCueNumber);
		var name = CueProtocol.CueLabel(NewCueName);
		// The dialog defaults to Cancel, and declining returns without touching the console.
		if (ThemedMessageBox.Show($"将在 MA2 创建 Sequence {sequence} / Cue {number}。\n名称：{(name.Length == 0 ? "（空）" : name)}\n\nMA2 的 Store 会使用当前程序器内容；软件随后写入 WBID 并回读确认，不执行 SaveShow。是否继续？", "创建 Cue", MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel) != MessageBoxResult.OK) return;
		var created = await _syncEngine.CreateFromShowNexaAsync(sequence, number, name, BackupCueAsync, ct);
		Ui(() => { ShowInfo(created, "ShowNexa 创建 / 回读"); LoadEditor(created); Status = $"已创建 Sequence {sequence} / Cue {number}，WBID 与 Cue Core 已同步。"; });
	}

	private async Task SyncCurrentCueAsync(CancellationToken ct)
	{
		if (_syncEngine is null || _editingInfo is null) throw new InvalidOperationException("请先读取一个已绑定的 Cue。");
		var original = _editingInfo;
		var cue = CueProtocol.Cue(CoreCueNumber);
		var name = CueProtocol.CueLabel(CoreCueName);
		if (ThemedMessageBox.Show($"将修改 MA2 Sequence {original.Sequence}：\nCue {original.Cue} → {cue}\n名称 → {(name.Length == 0 ? "（空）" : name)}\n\n每一步都会回读 WBID、Info 和名称；不执行 SaveShow。是否继续？", "同步 Cue 编号和名称", MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel) != MessageBoxResult.OK) return;
		var updated = original;
		// The move runs first, and the rename then works on the Info returned by the move, so it
		// targets the cue's new number.
		if (updated.Cue != cue) updated = await _syncEngine.MoveFromShowNexaAsync(updated, cue, ct);
		if (updated.Name != name) updated = await _syncEngine.RenameFromShowNexaAsync(updated, name, ct);
		// The current display takes the new cue number before the editor is loaded with the
		// updated Info.
		Ui(() => { if (_lastCurrent is { } current) ShowCurrent(current with { Cue = updated.Cue }); ShowInfo(updated, "ShowNexa 修改 / 回读"); LoadEditor(updated); Status = $"Cue 已同步为 {updated.Cue} / {updated.Name}。"; });
	}

	/// <summary>
	/// Waits four seconds between reads and skips a round when no cue is running; cancelling the
	/// token during the wait ends the loop.
	/// </summary>
	private async Task NextRefreshLoopAsync(CancellationToken ct)
	{
		while (true)
		{
			try { await Task.Delay(TimeSpan.FromSeconds(4), ct).ConfigureAwait(false); }
			catch (OperationCanceledException) { return; }
			var current = _lastCurrent;
			if (current is null || current.IsOff) continue;
			await RefreshNextAsync(current, ct).ConfigureAwait(false);
		}
	}

	private async Task RefreshNextAsync(CurrentCue current, CancellationToken ct)
	{
		// Waits for any other NEXT read to finish; the linked source is then registered so
		// CancelBackgroundCueQuery can stop this read alone without ending following.
		await _nextReadLock.WaitAsync(ct).ConfigureAwait(false);
		using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
		lock (_gate) _backgroundCueQueryCancellation = linked;
		try
		{
			// Example: this read takes revision 5; if ShowCurrent or ClearPrompt bumps the counter
			// to 6 before it finishes, each result check below drops the result.
			var revision = Interlocked.Increment(ref _nextRevision);
			var sourceKey = current.Sequence + "|" + current.Cue;
			var sourceChanged = !string.Equals(_nextSourceKey, sourceKey, StringComparison.Ordinal);
			Ui(() =>
			{
				// The loading placeholder appears only when the source cue changed, so periodic
				// refreshes of the same cue do not flicker.
				if (sourceChanged) { LiveNext = "正在读取下一条 Cue…"; LiveNextRtf = ""; NextCueName = "正在读取…"; }
				OrderStatus = "NEXT 实时读取；完整 Cue 表仅在点击校验时读取";
			});
			var nextReadCompleted = false;
			try
			{
				var nextInfo = await _service.ReadNextInfoAsync(current.Sequence, current.Cue, linked.Token).ConfigureAwait(false);
				nextReadCompleted = true;
				// The result is dropped when nothing is current anymore, the console moved to
				// another position, or a newer read has started.
				if (_lastCurrent is null || !CueMonitorService.SameSelectedPosition(_lastCurrent, current) || revision != _nextRevision) return;
				// A null result means the current cue is the last in its sequence.
				if (nextInfo is null)
				{
					Ui(() =>
					{
						if (revision != _nextRevision) return;
						_nextSourceKey = sourceKey;
						NextCue = "末尾"; NextCueName = "——"; NextCueId = null; LiveNextRtf = ""; LiveNext = "已到 Sequence 最后一条 Cue";
					});
					return;
				}
				var markers = CueProtocol.MarkerPattern.Matches(nextInfo.Info);
				var name = string.IsNullOrWhiteSpace(nextInfo.Name) ? "（未命名）" : nextInfo.Name;
				string text, rtf = "";
				// A saved prompt is shown only when the next cue has exactly one marker and
				// exactly one WBID and a prompt exists for it.
				if (markers.Count == 1 && nextInfo.Wbids.Length == 1 &&
					ResolveSavedPrompt(nextInfo.Wbids[0]) is { } resolved)
				{
					text = string.IsNullOrWhiteSpace(resolved.Prompt.Text) ? "（提示为空）" : resolved.Prompt.Text;
					if (resolved.IsHistorical)
						text += "\n（来自历史提示文件）";
					rtf = resolved.Prompt.Rtf ?? "";
				}
				else text = "尚未保存提示";
				Ui(() =>
				{
					if (revision != _nextRevision) return;
					_nextSourceKey = sourceKey;
					NextCue = nextInfo.Cue;
					NextCueName = name; NextCueId = ResolveId(nextInfo); LiveNextRtf = rtf;
					LiveNext = text;
				});
			}
			catch (OperationCanceledException) { return; }
			catch (Exception ex)
			{
				Ui(() =>
				{
					// A failure after the read itself succeeded leaves LiveNext alone and only
					// reports that NEXT was read.
					if (!nextReadCompleted && revision == _nextRevision)
						LiveNext = "下一条提示读取失败：" + Explain(ex.Message);
					OrderStatus = nextReadCompleted
						? "NEXT 已读取"
						: "NEXT 读取失败：" + Explain(ex.Message);
				});
			}
		}
		finally
		{
			lock (_gate)
			{
				// Clears the registration only if no later read has replaced it. This runs in
				// finally, before the using disposes the source, so the stored source is never a
				// disposed one.
				if (ReferenceEquals(_backgroundCueQueryCancellation, linked))
					_backgroundCueQueryCancellation = null;
			}
			_nextReadLock.Release();
		}
	}

	/// <summary>
	/// Only the NEXT read is cancelled; the follow loop keeps running.
	/// </summary>
	private void CancelBackgroundCueQuery()
	{
		lock (_gate)
		{
			var query = _backgroundCueQueryCancellation;
			if (query == null) return;
			query.Cancel();
		}
	}

	/// <summary>
	/// Backs up a cue's Info before a write. While a run has a transcript the backup goes there;
	/// otherwise one JSON line is appended to a backups file in the log folder.
	/// </summary>
	private Task BackupCueAsync(CueInfo info)
	{
		lock (_gate)
		{
			if (_transcript != null) return _transcript.BackupAsync(info);
			var folder = Path.Combine(_dataRoot, "CueMonitorLogs"); Directory.CreateDirectory(folder);
			File.AppendAllText(Path.Combine(folder, "script-sync-backups.jsonl"), JsonSerializer.Serialize(new { At = DateTimeOffset.Now, Origin = "INFO_BEFORE_SCRIPT_WRITE", Info = info }) + Environment.NewLine);
			return Task.CompletedTask;
		}
	}

	private void ShowCurrent(CurrentCue current)
	{
		// A new executor position resets everything tied to the old cue: the editor is stashed and
		// cleared, the live ID dropped, pending NEXT reads invalidated and placeholders shown.
		if (_lastCurrent is null || !CueMonitorService.SameSelectedPosition(_lastCurrent, current)) { ClearEditor(); _liveId = null; OnPropertyChanged(nameof(CurrentCueId)); NextCueId = null; _nextRevision++; _nextSourceKey = ""; LiveNext = "正在读取 NEXT…"; LiveNextRtf = ""; NextCueName = "——"; NextCue = "——"; CurrentCueName = current.IsOff ? "——" : "正在读取名称…"; }
		// The sequence name is reset only when the sequence changes, so moving between cues keeps
		// the name on screen.
		if (_lastCurrent?.Sequence != current.Sequence) SequenceName = current.IsOff ? "——" : "正在读取名称…";
		_lastCurrent = current;
		CurrentCueText = current.IsOff ? "NONE · 未运行" : current.Cue;
		SelectedExecutor = current.SelectedExecutor;
		Sequence = current.Sequence; Executor = current.SelectedExecutor; TestCue = current.IsOff ? "——" : current.Cue; LastUpdate = DateTime.Now.ToString("HH:mm:ss.fff");
	}

	private void ShowInfo(CueInfo info, string origin)
	{
		CurrentCueName = string.IsNullOrWhiteSpace(info.Name) ? "（未命名）" : info.Name;
		SequenceName = string.IsNullOrWhiteSpace(info.SequenceName) ? "（未命名）" : info.SequenceName;
		Info = info.Info.Length == 0 ? "（Info 为空）" : info.Info;
		InfoSource = $"Sequence {info.Sequence} / Cue {info.Cue} / Part 0 · {origin}";
		// Shows the single WBID, a missing marker, or every WBID found when there are several.
		Wbid = info.Wbids.Length switch { 0 => "未发现 WBID", 1 => info.Wbids[0], _ => "存在多个 WBID，请人工检查：" + string.Join(", ", info.Wbids) };
		_liveConsoleText = CueProtocol.VisibleInfo(info.Info);
		// The live ID comes from ResolveId, so a cue with several markers or WBIDs shows no saved
		// prompt.
		_liveId = ResolveId(info);
		OnPropertyChanged(nameof(CurrentCueId));
		RefreshPrompt();
		// Raised after each Info display with the resolved ID, or with null when the cue has none.
		CueObserved?.Invoke(_liveId);
		LastUpdate = DateTime.Now.ToString("HH:mm:ss.fff");
	}
	public event Action<string?>? CueObserved;

	/// <summary>
	/// Uses the console path when the console is required or usable. Otherwise the core method runs
	/// directly and only creates a local pending record.
	/// </summary>
	public Task<CueCoreRecord> CreateScriptCueAsync(string sequence, string cueNumber, string cueName, CancellationToken ct = default, bool requireConsole = false) => requireConsole || _canUse()
		? WithCueConsoleAccessAsync(() => CreateScriptCueCoreAsync(sequence, cueNumber, cueName, ct, requireConsole), ct)
		: CreateScriptCueCoreAsync(sequence, cueNumber, cueName, ct, false);
	public Task PublishDesignCuesAsync(string sequence, IReadOnlyList<CueCoreRecord> cues, CancellationToken ct = default) =>
		WithCueConsoleAccessAsync(() => PublishDesignCuesCoreAsync(sequence, cues, ct), ct);
	public Task<string> PublishDesignCuesToExecutorAsync(string executor, IReadOnlyList<CueCoreRecord> cues, Action<string?> validateBinding,
		CancellationToken ct = default) =>
		WithCueConsoleAccessAsync(() => PublishDesignCuesToExecutorCoreAsync(executor, cues, validateBinding, ct), ct);
	public Task<CueCoreRecord> SyncScriptCueAsync(string wbid, string number, string name, CancellationToken ct = default) =>
		WithCueConsoleAccessAsync(() => SyncScriptCueCoreAsync(wbid, number, name, ct), ct);
	public Task DeleteScriptCueAsync(string wbid, CancellationToken ct = default) => WithCueConsoleAccessAsync(() => DeleteScriptCueCoreAsync(wbid, ct), ct);
	public Task<CueSyncReport> ValidateScriptSequenceAsync(string sequence, CancellationToken ct = default) =>
		WithCueConsoleAccessAsync(() => ValidateScriptSequenceCoreAsync(sequence, ct), ct);
	/// <summary>
	/// Checks the connection before each row and keeps each cue's stored name. A failure partway
	/// leaves the earlier rows already renumbered on the console.
	/// </summary>
	public Task BatchRenumberScriptCuesAsync(IReadOnlyList<CueRenumberRow> rows, CancellationToken ct = default) =>
		WithCueConsoleAccessAsync(async () =>
		{
			foreach (var row in rows)
			{
				if (!_canUse()) throw new IOException("控台连接中断，部分 Cue 可能已改号，请重新校验 Cue 表。");
				var old = _cueCore?.Find(row.Wbid) ?? throw new InvalidOperationException("Cue 已不存在。");
				await SyncScriptCueCoreAsync(row.Wbid, row.NewNumber, old.CueName, ct);
			}
		}, ct);
	/// <summary>
	/// When the console is usable, the cue is created there and the record is found through its
	/// single WBID. Single throws if the created cue carries none or several.
	/// </summary>
	private async Task<CueCoreRecord> CreateScriptCueCoreAsync(
		string sequence, string cueNumber, string cueName, CancellationToken ct = default, bool requireConsole = false)
	{
		if (_cueCore is null || _syncEngine is null) throw new InvalidOperationException("Cue Core 尚未就绪。");
		// A design/script operation must target the console only while CONSOLE
		// has ownership, or the operator is disconnected and only changes local data.
		CueCoreRecord record;
		if (_canUse())
		{
			var info = await _syncEngine.CreateFromShowNexaAsync(sequence, cueNumber, cueName, BackupCueAsync, ct);
			record = _cueCore.Find(info.Wbids.Single())!;
		}
		else
		{
			if (requireConsole)
				throw new InvalidOperationException("MA2 写入通道不可用，未在本地创建演出 Cue。");
			// When offline and not required, the cue exists only locally as pending; with
			// requireConsole it throws instead.
			record = await Task.Run(() => _cueCore.CreateLocalPending(sequence, cueNumber, cueName), ct);
		}
		CueObserved?.Invoke(record.Wbid);
		return record;
	}

	private async Task PublishDesignCuesCoreAsync(string sequence, IReadOnlyList<CueCoreRecord> designCues, CancellationToken ct = default)
	{
		if (_cueCore is null) throw new InvalidOperationException("Cue Core 尚未就绪。");
		// Each publish builds its own service, which receives the same connection predicate and
		// backup callback.
		var publisher = new CuePublishService(_cueCore, _adapter, _canUse, BackupCueAsync);
		await publisher.PublishAsync(sequence, designCues, ct);
		CueObserved?.Invoke(null);
	}
	private async Task<string> PublishDesignCuesToExecutorCoreAsync(string executor, IReadOnlyList<CueCoreRecord> designCues,
		Action<string?> validateBinding, CancellationToken ct = default)
	{
		if (_cueCore is null) throw new InvalidOperationException("Cue Core 尚未就绪。");
		var publisher = new CuePublishService(_cueCore, _adapter, _canUse, BackupCueAsync);
		var sequence = await publisher.PublishToExecutorAsync(executor, designCues, validateBinding, ct);
		// Shows the target executor normalised by CueProtocol; observers get null because many
		// cues may have changed.
		Executor = CueProtocol.Executor(executor); CueObserved?.Invoke(null); return sequence;
	}

	/// <summary>
	/// Before any move or rename, the console cue at the stored position must carry exactly this
	/// WBID, compared case-insensitively; otherwise it stops without changes.
	/// </summary>
	private async Task<CueCoreRecord> SyncScriptCueCoreAsync(string wbid, string cueNumber, string cueName, CancellationToken ct = default)
	{
		if (_cueCore is null || _syncEngine is null) throw new InvalidOperationException("Cue Core 尚未就绪。");
		var record = _cueCore.Find(wbid) ?? throw new InvalidOperationException("Cue Core 中找不到该 Cue。");
		if (!_canUse()) throw new InvalidOperationException("未连接 MA2；本地业务内容已保存，编号和名称将在连接后再同步。");
		var info = await _adapter.ReadCueAsync(record.SequenceNumber, record.CueNumber, ct);
		if (info.Wbids.Length != 1 || !info.Wbids[0].Equals(wbid, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("控台 Cue 的内部 ID 与项目不一致，已停止结构修改。");
		var number = CueProtocol.Cue(cueNumber); var name = CueProtocol.CueLabel(cueName);
		// Moves only if the number differs, then renames using the moved Info, so unchanged fields
		// cause no console command.
		if (info.Cue != number) info = await _syncEngine.MoveFromShowNexaAsync(info, number, ct);
		if (info.Name != name) info = await _syncEngine.RenameFromShowNexaAsync(info, name, ct);
		CueObserved?.Invoke(wbid); return _cueCore.Find(wbid)!;
	}

	/// <summary>
	/// Requires a connection and the same single-WBID check as renumbering; the local record is
	/// marked deleted only after the console delete returns.
	/// </summary>
	private async Task DeleteScriptCueCoreAsync(string wbid, CancellationToken ct = default)
	{
		if (_cueCore is null) throw new InvalidOperationException("Cue Core 尚未就绪。");
		if (!_canUse()) throw new InvalidOperationException("演出编辑模式下，删除 Cue 必须连接 MA2。");
		var record = _cueCore.Find(wbid) ?? throw new InvalidOperationException("找不到要删除的 Cue。");
		var info = await _adapter.ReadCueAsync(record.SequenceNumber, record.CueNumber, ct);
		if (info.Wbids.Length != 1 || !info.Wbids[0].Equals(wbid, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("控台 Cue 的内部 ID 不一致，已停止删除。");
		await _adapter.DeleteCueAsync(info, ct);
		_cueCore.MarkDeleted(wbid);
		CueObserved?.Invoke(null);
	}

	private async Task<CueSyncReport> ValidateScriptSequenceCoreAsync(string sequence, CancellationToken ct = default)
	{
		if (_syncEngine is null) throw new InvalidOperationException("Cue Core 尚未就绪。");
		// Validation needs the console; no local-only path exists here.
		if (!_canUse()) throw new InvalidOperationException("请连接 MA2 并停止其他控台操作后再校验 Sequence。");
		var report = await _syncEngine.ValidateSequenceAsync(sequence, BackupCueAsync, ct);
		CueObserved?.Invoke(null);
		return report;
	}
	/// <summary>
	/// Returns the WBID only when the Info holds exactly one marker and exactly one WBID and that
	/// WBID is not TEST001; otherwise null, which callers treat as unbound.
	/// </summary>
	private string? ResolveId(CueInfo info)
	{
		return CueProtocol.MarkerPattern.Matches(info.Info).Count != 1 || info.Wbids.Length != 1 || info.Wbids[0] == "TEST001" ? null : info.Wbids[0];
	}

	/// <summary>
	/// An unbound target counts as unchanged only when sequence, cue number, handle and the full
	/// Info text all match.
	/// </summary>
	private static bool SameUnboundWriteTarget(CueInfo left, CueInfo right) =>
		left.Sequence == right.Sequence && left.Cue == right.Cue && left.Handle == right.Handle && left.Info == right.Info;
	/// <summary>
	/// Bumping the revision drops any in-flight NEXT result, and every live and next field is
	/// reset.
	/// </summary>
	private void ClearPrompt() { Interlocked.Increment(ref _nextRevision); _nextSourceKey = ""; _liveId = null; OnPropertyChanged(nameof(CurrentCueId)); NextCueId = null; _liveConsoleText = ""; LiveRtf = ""; LiveText = ""; NextCue = "——"; NextCueName = "——"; LiveNextRtf = ""; LiveNext = ""; }

	/// <summary>
	/// Shows the saved prompt for the live ID, including a read-only historical one. Otherwise it
	/// shows one of two messages: the cue has a WBID but no local prompt, or it has no single WBID.
	/// </summary>
	private void RefreshPrompt()
	{
		if (_liveId != null)
		{
			var resolved = ResolveSavedPrompt(_liveId);
			if (resolved != null)
			{
				var prompt = resolved.Prompt;
				LiveText = string.IsNullOrWhiteSpace(prompt.Text) ? "（提示内容为空）" : prompt.Text;
				LiveRtf = prompt.Rtf ?? "";
				PromptStatus = resolved.IsHistorical
					? "当前文件没有非空提示；正在只读显示最近历史提示："
						+ Path.GetFileName(resolved.Path) + "。继续编辑后会保存到当前文件。"
					: "已从 Cue Core 读取提示。";
				return;
			}
		}
		if (_liveId != null)
		{
			LiveRtf = "";
			LiveText = "WBID 已存在，但当前及历史提示文件都没有对应本地提示";
			PromptStatus = "控台 WBID 正常，但本机没有找到对应提示；输入后只保存到本地库。";
		}
		else
		{
			LiveRtf = "";
			LiveText = "当前 Cue 没有唯一的正式 WBID";
			PromptStatus = "输入提示后，软件只向控台追加 WBID，提示正文保存到本地库。";
		}
	}

	/// <summary>
	/// Returns true without a dialog when nothing is dirty and no drafts are kept; otherwise only a
	/// Yes answer discards.
	/// </summary>
	public bool ConfirmDiscard(Window? owner = null) => !_dirty && _drafts.Count == 0 || (owner is null
		? ThemedMessageBox.Show("当前或其他 Cue 有未保存草稿，是否放弃这些修改？", "提示编辑", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.None)
		: ThemedMessageBox.Show(owner, "当前或其他 Cue 有未保存草稿，是否放弃这些修改？", "提示编辑", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.None)) == MessageBoxResult.Yes;

	/// <summary>
	/// A bound cue is saved first. Whatever stays dirty, such as an unbound cue or a failed save,
	/// is kept as a draft under the current key.
	/// </summary>
	private void StashDraft()
	{
		FlushBoundPrompt();
		if (_dirty && _editKey.Length > 0) _drafts[_editKey] = new CuePrompt(EditText, EditNext, EditRtf);
	}

	private sealed record HistoricalPrompt(string Path, DateTime UpdatedAt, CuePrompt Prompt);

	private sealed record ResolvedPrompt(CuePrompt Prompt, string Path, bool IsHistorical);

	private void ClearEditor()
	{
		// The editor's cue and selection are cleared before StashDraft, but _editKey only after
		// it, so the draft is still stored under the old cue's key.
		_editingInfo = null; _editorSelection = null; StashDraft(); _editKey = ""; _editId = ""; EditSource = "等待控台当前 Cue"; CoreCueNumber = ""; CoreCueName = ""; SetEditorText("", "", "", false); RefreshAvailability(); InfoSaveStatus = "等待当前 Cue";
	}

	private void LoadEditor(CueInfo info)
	{
		// Drafts are keyed by sequence and handle, so a renumbered cue finds its draft again.
		var key = info.Sequence + "/" + info.Handle;
		// Same cue and same ID: only the Info and selection are refreshed, and the operator's text
		// is kept.
		if (_editKey == key && _editingInfo is not null && _editId == (ResolveId(info) ?? "")) { _editingInfo = info; _editorSelection = _lastCurrent; return; }
		StashDraft(); _editKey = key; _editingInfo = info;
		// The selection is kept only when it points at this very cue; otherwise auto-save for this
		// cue stays blocked.
		_editorSelection = _lastCurrent is { } selected && selected.Sequence == info.Sequence && selected.Cue == info.Cue ? selected : null;
		_editId = ResolveId(info) ?? "";
		CoreCueNumber = info.Cue; CoreCueName = info.Name; if (string.IsNullOrWhiteSpace(NewCueSequence)) NewCueSequence = info.Sequence;
		EditSource = $"Sequence {info.Sequence} / Cue {info.Cue} · " + (_editId.Length > 0 ? _editId : "输入提示后自动绑定");
		var hasDraft = _drafts.TryGetValue(_editKey, out var draft);
		// A kept draft wins over the saved prompt and is loaded as dirty; without a draft, an
		// unbound cue starts empty.
		if (!hasDraft) draft = _editId.Length > 0 ? ResolveSavedPrompt(_editId)?.Prompt : null;
		SetEditorText(draft?.Text ?? "", draft?.Next ?? "", draft?.Rtf ?? "", hasDraft);
		InfoSaveStatus = hasDraft ? "待保存 · 草稿已保留" : "已保存";
		// A restored draft shows its own last auto-save error when it has one.
		if (hasDraft) PromptStatus = _autoErrorKey == _editKey ? _autoError : "已恢复此 Cue 的未保存草稿，继续编辑即可自动绑定并保存。";
		RefreshAvailability();
	}

	private void SetDocument(CuePromptDocument document, string path)
	{
		_document = document; _documentPath = path;
		OnPropertyChanged(nameof(PromptFile)); _promptFileChanged?.Invoke(path);
		// Importing hands the document's prompts to Cue Core; all drafts and the editor binding
		// are then dropped.
		_cueCore?.ImportLegacyPrompts(document.Prompts);
		_drafts.Clear(); _editKey = ""; _editId = ""; _editingInfo = null; _editorSelection = null; EditSource = "请在控台选择 Cue，点击开始跟随";
		SetEditorText("", "", "", false); ClearPrompt(); RefreshAvailability(); PromptStatus = _cueCore == null ? "旧提示文件已载入；选择工程后会导入 Cue Core。" : "旧提示文件已导入 Cue Core；后续保存统一写入 Cue Core。";
	}

	public void RestorePromptFile(string? path)
	{
		// A missing or blank path is ignored silently; only a load failure is reported.
		if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return;
		try { SetDocument(CuePromptDocument.Load(path), path); }
		catch (Exception ex) { PromptStatus = "上次提示文件无法打开，请手动选择：" + ex.Message; }
	}

	/// <summary>
	/// Order of precedence: a non-empty Cue Core record, then non-empty text in the current
	/// document, then the newest historical file with text, then an empty current-document entry,
	/// and finally the newest historical entry even if empty.
	/// </summary>
	private ResolvedPrompt? ResolveSavedPrompt(string id)
	{
		var record = _cueCore?.Find(id);
		if (record is not null)
		{
			var corePrompt = new CuePrompt(
				record.PromptText, record.PromptNext, record.PromptRtf);
			// A disposable prefill writes the current ID to the local Core before
			// the operator starts typing. Treat that empty current-file row as
			// absent so a saved historical draft/version is not shadowed.
			if (!string.IsNullOrWhiteSpace(corePrompt.Text) ||
				!string.IsNullOrWhiteSpace(corePrompt.Rtf) ||
				!string.IsNullOrWhiteSpace(corePrompt.Next))
				return new ResolvedPrompt(corePrompt, _cueCore!.FilePath, false);
		}
		_document.Prompts.TryGetValue(id, out var current);
		if (current != null && !string.IsNullOrWhiteSpace(current.Text)) return new ResolvedPrompt(current, _documentPath, false);
		if (FindLatestHistoricalPrompt(id, true) is { } latestText) return new ResolvedPrompt(latestText.Prompt, latestText.Path, true);
		// An empty current-file row must not shadow a non-empty historical draft.
		if (current != null) return new ResolvedPrompt(current, _documentPath, false);
		return FindLatestHistoricalPrompt(id, false) is { } latest
			? new ResolvedPrompt(latest.Prompt, latest.Path, true)
			: null;
	}

	/// <summary>
	/// Scans every prompt file except the current document and keeps the one written most recently
	/// that has this ID. Unreadable files are skipped; with requireText, entries with blank text
	/// are skipped too.
	/// </summary>
	private HistoricalPrompt? FindLatestHistoricalPrompt(string id, bool requireText)
	{
		var folder = Path.Combine(_dataRoot, "CuePromptFiles");
		if (!Directory.Exists(folder)) return null;
		HistoricalPrompt? best = null;
		foreach (var path in Directory.EnumerateFiles(folder, "*.wbprompts.json", SearchOption.TopDirectoryOnly))
		{
			// Paths are compared as full paths ignoring case, so a differently spelled path to the
			// current file is still skipped.
			if (_documentPath.Length > 0 && string.Equals(Path.GetFullPath(path), Path.GetFullPath(_documentPath), StringComparison.OrdinalIgnoreCase)) continue;
			try
			{
				if (!CuePromptDocument.Load(path).Prompts.TryGetValue(id, out var prompt)) continue;
				if (requireText && string.IsNullOrWhiteSpace(prompt.Text)) continue;
				var candidate = new HistoricalPrompt(path, File.GetLastWriteTimeUtc(path), prompt);
				if (best is null || candidate.UpdatedAt > best.UpdatedAt) best = candidate;
			}
			catch { }
		}
		return best;
	}

	private void ImportLegacyPrompts(string folder, string currentPath)
	{
		if (_cueCore is null) return;
		var merged = new Dictionary<string, CuePrompt>(StringComparer.OrdinalIgnoreCase);
		// Files are merged oldest first so newer ones win, but a blank entry never replaces
		// earlier text. Example: ID A is "x" in an older file and blank in a newer one, so the
		// merge keeps "x".
		foreach (var path in Directory.EnumerateFiles(folder, "*.wbprompts.json", SearchOption.TopDirectoryOnly).OrderBy(File.GetLastWriteTimeUtc))
		{
			try { foreach (var (id, prompt) in CuePromptDocument.Load(path).Prompts) if (!merged.ContainsKey(id) || !string.IsNullOrWhiteSpace(prompt.Text)) merged[id] = prompt; }
			catch { }
		}
		// The current file is merged last and so has the final say, with the same rule about blank
		// entries.
		try { foreach (var (id, prompt) in CuePromptDocument.Load(currentPath).Prompts) if (!merged.ContainsKey(id) || !string.IsNullOrWhiteSpace(prompt.Text)) merged[id] = prompt; } catch { }
		_cueCore.ImportLegacyPrompts(merged);
	}

	private void OpenPromptFile()
	{
		if (!ConfirmDiscard()) return;
		var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Cue 提示文件|*.wbprompts.json" };
		if (dialog.ShowDialog() != true) return;
		try { SetDocument(CuePromptDocument.Load(dialog.FileName), dialog.FileName); }
		catch (Exception ex) { PromptStatus = "打开失败：" + ex.Message; }
	}

	private void SavePrompt()
	{
		if (_cueCore is null || _editId.Length == 0) { PromptStatus = "请先载入已绑定的 Cue。"; return; }
		try
		{
			// This explicit save also stores the next-cue note, which the auto-save paths save as
			// an empty string.
			_cueCore.SavePrompt(_editId, new CuePrompt(EditText, EditNext, EditRtf)); _dirty = false; _drafts.Remove(_editKey); RefreshPrompt(); PromptStatus = "已保存到 Cue Core（上一版保留为 .bak）。";
		}
		catch (Exception ex) { PromptStatus = "保存失败，编辑内容仍保留：" + ex.Message; }
	}

	/// <summary>
	/// Maps error codes found in exception messages to operator text. For SEQUENCE_MISMATCH: the 18
	/// characters of the token and its colon are skipped to show the sequence that follows.
	/// </summary>
	private static string Explain(string error) => error.Contains("SELECTION_CHANGED") ? "控台当前执行器或 Cue 已改变，已取消此次绑定/载入，请重试。"
		: error.Contains("INFO_CHANGED") || error.Contains("CUE_CHANGED") ? "写入前发现 Cue 或原备注已改变，已取消写入，未覆盖最新内容。"
		: error.Contains("SELECTED_EXECUTOR_MISMATCH") ? "onPC 当前选中执行器与填写的 Executor 不同。请在 onPC 手动选择目标 Executor 后再开始。" + error
		: error.Contains("SEQUENCE_UNRESOLVED") ? "无法从 Executor 的返回对象确定 Sequence；监听已停止。"
		: error.Contains("SEQUENCE_MISMATCH") ? "该 Executor 关联的不是所填 Sequence；监听已停止。" + (error.Contains("SEQUENCE_MISMATCH:") ? "实际 Sequence：" + error[(error.IndexOf("SEQUENCE_MISMATCH:", StringComparison.Ordinal) + 18)..] : error)
		: error.Contains("CUE_NOT_FOUND") ? "指定 Cue / Part 0 不存在；未创建 Cue，也未写入 Info。"
		: error.Contains("EXECUTOR_NOT_FOUND") ? "指定 Executor 不存在。" : error;

	/// <summary>
	/// Store changes may arrive on other threads, so the work is queued to the dispatcher and then
	/// checks again whether the view model was disposed.
	/// </summary>
	private void CoreContentChanged() => Application.Current.Dispatcher.BeginInvoke(() =>
	{
		if (_disposed || _cueCore == null) return;
		// Only a clean editor is refreshed from the store, so an operator's unsaved text is never
		// overwritten.
		if (!_dirty && _editId.Length > 0)
		{
			var record = _cueCore.Find(_editId);
			if (record != null && (EditText != record.PromptText || EditRtf != (record.PromptRtf ?? ""))) { SetEditorText(record.PromptText, "", record.PromptRtf ?? "", false); LiveText = record.PromptText; LiveRtf = record.PromptRtf ?? ""; InfoSaveStatus = "已保存"; }
		}
		if (NextCueId != null) { var next = _cueCore.Find(NextCueId); if (next != null) { LiveNextRtf = next.PromptRtf ?? ""; LiveNext = next.PromptText; } }
	});

	/// <summary>
	/// Clearing the request before cancelling keeps FollowActionAsync and the write wrapper from
	/// restarting following afterwards.
	/// </summary>
	public void Stop() { _followRequested = false; FlushBoundPrompt(); _cancellation?.Cancel(); }

	public async Task StopAsync()
	{
		Stop();
		if (_operation != null) await _operation;
	}

	public void Disconnected()
	{
		// Raw capture stops before cancelling, so text arriving during teardown is not logged; the
		// flag is reset at the next run.
		_connectionLost = true;
		lock (_gate) _captureRaw = false;
		Stop();
		ClearResult();
		Status = "连接中断，监听已停止，请重新连接后手动开始。";
		RefreshAvailability();
	}

	private void ClearResult()
	{
		CancelBackgroundCueQuery();
		_lastCurrent = null;
		OrderStatus = "尚未读取下一条 Cue";
		ClearPrompt();
		ClearEditor();
		// One chained assignment resets all eight display fields to the same placeholder.
		Sequence = Executor = TestCue = CurrentCueText = CurrentCueName = SelectedExecutor = Info = Wbid = "——";
		SequenceName = "——";
		InfoSource = "没有有效结果";
		LastUpdate = "——";
	}

	private void OnCommand(object? sender, string command)
	{
		// The command goes to the transcript and into the raw view under the lock; the log
		// callback runs on the UI thread.
		lock (_gate) { _transcript?.Write("TX", command); AppendRaw($"\n>>> {DateTime.Now:HH:mm:ss.fff} {command}\n"); }
		Ui(() => _log(command));
	}

	private void OnNote(object? sender, string note)
	{
		// A failed note write is recorded in _logError, which makes the run fail when it ends.
		lock (_gate) { try { _transcript?.Write("NOTE", note); } catch (IOException ex) { _logError = ex.Message; } }
		Ui(() => _log(note));
	}

	private void OnRaw(object? sender, string text)
	{
		lock (_gate)
		{
			// Text is ignored between runs and after a disconnect.
			if (_transcript is null || !_captureRaw) return;
			try { _transcript.Write("RX", text); }
			catch (IOException ex) { _logError = ex.Message; _cancellation?.Cancel(); }
			AppendRaw(text);
		}
	}

	private void AppendRaw(string text)
	{
		_raw.Append(text);
		// Keeps only the newest 64000 characters; for example, 63990 plus 20 new characters
		// removes the 10 oldest.
		if (_raw.Length > 64000) _raw.Remove(0, _raw.Length - 64000);
		_rawDirty = true;
	}

	private void FlushRaw()
	{
		lock (_gate)
		{
			// Skips the cleaning and the property update when nothing arrived since the last tick.
			if (!_rawDirty) return;
			RawText = CueProtocol.Clean(_raw.ToString());
			_rawDirty = false;
		}
	}

	private void OpenLog()
	{
		try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"/select,\"{TranscriptPath}\"") { UseShellExecute = true }); }
		catch (Exception ex) { Status = "无法打开日志位置：" + ex.Message; }
	}


	/// <summary>
	/// Runs the action inline on the UI thread; from any other thread it is queued without waiting.
	/// </summary>
	private static void Ui(Action action)
	{
		var dispatcher = Application.Current.Dispatcher;
		if (dispatcher.CheckAccess()) action();
		else dispatcher.BeginInvoke(action);
	}
	public async ValueTask DisposeAsync()
	{
		// The prompt is saved before _disposed is set, then the timer is stopped and the store
		// detached, so no save or change event runs during shutdown.
		FlushBoundPrompt();
		_disposed = true; _autoSaveTimer.Stop();
		if (_cueCore != null) _cueCore.Changed -= CoreContentChanged;
		// Waits for the current operation to clean up before the service, the lock and the
		// transcript are disposed.
		await StopAsync();
		_displayTimer.Stop();
		_client.TextReceived -= OnRaw;
		await _service.DisposeAsync();
		_nextReadLock.Dispose();
		lock (_gate) { _transcript?.Dispose(); _transcript = null; }
	}
}
