/*
 * Loads a project folder into the script store, imports document or event scripts, creates
 * design-stage cues, decides when cue structure may change, follows the live cue, and opens the AI
 * design, analysis and image windows. SwitchProjectRoot opens _store and _projectRoot, migrates
 * and fills in missing data, then refills Scripts and selects the first one. Imports and new cues
 * are written to _store first and then mirrored into the in-memory collections. The shared cue
 * core from _cueMonitor is read by most members, and its Changed event is pushed back into the
 * visible cue items. AI windows capture the project root when they open and compare it with
 * _projectRoot before writing anything back.
 */
using MA2Workbench.Models;
using MA2Workbench.Services;
using MA2Workbench.Views;
using Microsoft.Win32;
using System.IO;
using System.Windows;

namespace MA2Workbench.ViewModels;

public sealed partial class ScriptAnalysisViewModel : Core.ObservableObject
{
    /// <summary>
    /// Status gets the operation name, the "unavailable" text and the reason, and listeners receive
    /// that same full text.
    /// </summary>
    public void NotifyConsoleConnectionRequired(string operation)
    {
        Status = operation + "暂不可用。" + ConsoleWriteUnavailableReason;
        ConsoleConnectionRequired?.Invoke(Status);
    }

    /// <summary>
    /// Being connected yet unable to write means the console is busy with another task; otherwise
    /// the user is asked to connect first.
    /// </summary>
    public string ConsoleWriteUnavailableReason => _isConnected()
        ? "控台已连接，正在执行其他控台任务，请等待任务完成后再操作。"
        : "请先连接控台后再操作。";

    /// <summary>
    /// Design-stage scripts are edited locally without a console; any other stage needs console
    /// write access.
    /// </summary>
    public bool CanEditCueStructure => SelectedScript?.WorkflowStage == ScriptWorkflowStage.Design || _canWriteConsole();

    public CueCoreRecord? CurrentCueRecord(string wbid) => _cueMonitor.CueCore?.Find(wbid);

    public string MediaContextRoot => _projectRoot;

    /// <summary>
    /// Unsubscribing from the old core before swapping avoids a double subscription when the same
    /// core is attached again, and stops an old core from driving this view.
    /// </summary>
    private void AttachSharedContent()
    {
        if (_sharedCore != null) _sharedCore.Changed -= SharedContentChanged;
        _sharedCore = _cueMonitor.CueCore;
        if (_sharedCore != null) _sharedCore.Changed += SharedContentChanged;
    }

    private void SharedContentChanged()
    {
        // The handler work is queued onto the UI dispatcher because it updates bound properties;
        // with no running Application nothing is done.
        Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            if (_sharedCore == null || Cues.Count == 0) return;
            // All(true) is keyed by Wbid, and ToDictionary throws if two records share one.
            var changes = _sharedCore.All(true).ToDictionary(x => x.Wbid);
            foreach (var cue in Cues)
            {
                if (!changes.TryGetValue(cue.Record.Wbid, out var next)) continue;
                var previousPrompt = cue.Record.PromptText;
                // This is computed before the record fields are overwritten below; boards count as
                // changed when their (Id, ModifiedUtc) sequence differs in order or content.
                var mediaChanged = !cue.Record.PromptImageRefs.SequenceEqual(next.PromptImageRefs)
                    || !cue.Record.CueBoards.Select(x => (x.Id, x.ModifiedUtc)).SequenceEqual(next.CueBoards.Select(x => (x.Id, x.ModifiedUtc)));
                // Local prompt edits are kept: with Prompt "A", the stored text "A" and the
                // incoming "B", Prompt becomes "B"; if the user typed "C", it stays "C".
                if (cue.Prompt == previousPrompt) cue.Prompt = next.PromptText;
                if (ReferenceEquals(SelectedCue, cue) && PromptText == previousPrompt) PromptText = next.PromptText;
                cue.Record.PromptText = next.PromptText;
                cue.Record.PromptRtf = next.PromptRtf;
                cue.Record.PromptImageRefs = next.PromptImageRefs;
                cue.Record.CueBoards = next.CueBoards;
                cue.Record.RecycledImageRefs = next.RecycledImageRefs;
                cue.Record.RecycledBoards = next.RecycledBoards;
                // Images and boards are reloaded only for the selected cue, and only when the
                // media really differed.
                if (ReferenceEquals(SelectedCue, cue) && mediaChanged) { RefreshCueImages(); RefreshCueBoards(); }
            }
        });
    }

    /// <summary>
    /// The root is set before the item is built, so the new ScriptCueItem resolves media under it;
    /// an unknown wbid or a missing core clears the selection.
    /// </summary>
    public void SetMediaContext(string root, string wbid)
    {
        _projectRoot = root;
        var current = _cueMonitor.CueCore?.Find(wbid);
        SelectedCue = current == null ? null : new ScriptCueItem(current, null, root);
    }
    public bool FollowCurrentCue
    {
        get => _followCurrentCue;
        set
        {
            // The button text is re-raised only when the value actually changed.
            if (SetProperty(ref _followCurrentCue, value))
                OnPropertyChanged(nameof(FollowCurrentCueButtonText));
        }
    }

    public string FollowCurrentCueButtonText => FollowCurrentCue ? "关闭跟随" : "跟随当前 Cue";

    /// <summary>
    /// Switching off needs no checks; switching on checks connection, publication and write access
    /// in that order, and any failure leaves following off.
    /// </summary>
    private void ToggleFollowCurrentCue()
    {
        if (FollowCurrentCue)
        {
            FollowCurrentCue = false;
            return;
        }
        if (!_isConnected()) { NotifyConsoleConnectionRequired("跟随当前 Cue"); return; }
        if (!CanMonitorScript)
        {
            Status = "请先将剧本发布到控台，再开启跟随。";
            return;
        }
        if (!_canWriteConsole())
        {
            NotifyConsoleConnectionRequired("跟随当前 Cue");
            return;
        }
        FollowCurrentCue = true;
        // Clearing the last seen wbid makes the next cue the monitor reports count as new.
        _lastObservedWbid = null;
        _cueMonitor.EnsureFollowing();
    }

    public void RefreshConnectionState()
    {
        // A lost connection turns following off, but reconnecting does not turn it back on.
        if (!_isConnected()) FollowCurrentCue = false;
        RaiseCommands();
    }

    public bool FollowCueImage
    {
        get => _followCueImage;
        set => SetProperty(ref _followCueImage, value);
    }

    public bool IsHeaderSettingsOpen
    {
        get => _headerSettingsOpen;
        set => SetProperty(ref _headerSettingsOpen, value);
    }

    public bool IsColumnSettingsOpen
    {
        get => _columnSettingsOpen;
        set => SetProperty(ref _columnSettingsOpen, value);
    }

    public bool IsBusy
    {
        get => _busy;
        // Commands are re-evaluated only on a real change, so their enabled state matches the busy
        // flag.
        private set { if (SetProperty(ref _busy, value)) RaiseCommands(); }
    }

    public string ScanWarning => SelectedScript?.IsScannedPdf == true ? "当前为扫描版 PDF，暂不支持精确文本锚点。" : "";
    public string AnchorSummary => SelectedCue?.Anchor is { } anchor ? BuildAnchorSummary(anchor) : "未关联剧本";
    public string Wbid => SelectedCue?.Record.Wbid ?? "——";
    /// <summary>
    /// With no LastSyncedUtc the text after the dot is empty.
    /// </summary>
    public string SyncSummary => SelectedCue is { } cueItem ? $"{cueItem.Record.SyncStatus} · {cueItem.Record.LastSyncedUtc?.ToLocalTime():yyyy-MM-dd HH:mm:ss}" : "——";
    public string CurrentCueImageTitle => SelectedCue == null ? "尚未选择 Cue" : $"Cue {SelectedCue.CueNumber} · {SelectedCue.CueName}";
    /// <summary>
    /// An empty or missing file yields "", which LoadBitmap then receives for CurrentImageSource.
    /// </summary>
    public string CurrentImagePath => SelectedCueImage?.FullPath is { Length: > 0 } path && File.Exists(path) ? path : "";
    public System.Windows.Media.Imaging.BitmapSource? CurrentImageSource => CueImageItem.LoadBitmap(CurrentImagePath);

    public bool SwitchProjectRoot(string root)
    {
        try
        {
            var projectRoot = WorkbenchProjectService.Ensure(root);
            // A missing manifest ends the load here: the catch sets Status and returns false
            // before _store is replaced.
            var manifest = WorkbenchProjectService.ReadManifest(root) ?? throw new IOException("项目清单无法读取。");
            _store = ScriptProjectStore.Open(root, manifest.ProjectId);
            // The root path returned by Ensure is stored, not the argument.
            _projectRoot = projectRoot;
            _lastDeletedScript = null;
            var document = _store.Snapshot();
            // Legacy stage migration runs only when some script has no workflow stage.
            if (document.Scripts.Any(x => !x.WorkflowStage.HasValue))
                _store.Update(MigrateLegacyWorkflowStages);
            document = _store.Snapshot();
            // Scripts still in design have their cue bindings removed from the shared core.
            foreach (var script in document.Scripts.Where(x => x.WorkflowStage == ScriptWorkflowStage.Design))
                _cueMonitor.CueCore?.UnbindDesignScriptCues(script.Id, true);
            // Sequence numbers already taken, compared without case, so no inferred number can be
            // given twice.
            var usedSequences = document.Scripts
                .Select(x => x.SequenceNumber)
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var inferred = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var oldScript in document.Scripts.Where(x =>
                x.WorkflowStage == ScriptWorkflowStage.Performance
                && string.IsNullOrWhiteSpace(x.SequenceNumber)))
            {
                var sequences = _cueMonitor.CueCore?
                    .All()
                    .Where(x => x.ScriptId == oldScript.Id)
                    .Select(x => x.SequenceNumber)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray()
                    ?? [];
                // A number is inferred only when the script's cues use exactly one distinct
                // sequence that no other script holds: if two unsequenced scripts both point at
                // "3", the first in document order gets it and the second stays empty.
                if (sequences is [var sequence] && usedSequences.Add(sequence))
                    inferred.Add(oldScript.Id, sequence);
            }
            if (inferred.Count > 0)
                _store.Update(document =>
                {
                    foreach (var script in document.Scripts)
                        if (inferred.TryGetValue(script.Id, out var sequence))
                            script.SequenceNumber = sequence;
                });
            // A fresh snapshot is taken so the collections reflect the migration and inference
            // writes.
            document = _store.Snapshot();
            Scripts.Clear();
            foreach (var item in document.Scripts) Scripts.Add(item);
            LoadColumnSettings(document.CueColumns);
            LoadHeaderSettings(document.CueHeaderFields);
            // The first script, if any, is selected before the cue list is rebuilt.
            SelectedScript = Scripts.FirstOrDefault();
            RefreshCues();
            Status = Scripts.Count == 0 ? "当前项目还没有剧本，可新建空白剧本或导入 DOCX/PDF。" : $"已载入 {Scripts.Count} 个剧本。";
            return true;
        }
        catch (Exception ex) { Status = "剧本项目载入失败：" + ex.Message; return false; }
    }

    /// <summary>
    /// The active window owns dialogs; failing that, the main window; with no Application it is
    /// null.
    /// </summary>
    private static Window? ImportOwner => Application.Current?.Windows.OfType<Window>()
        .FirstOrDefault(x => x.IsActive) ?? Application.Current?.MainWindow;

    private async Task ImportScriptAsync()
    {
        try
        {
            if (_store == null) throw new IOException("请先打开项目，再导入剧本。");
            Status = "请选择 DOCX、PDF、JSON 或 .snscript 剧本。";
            var dialog = new OpenFileDialog { Title = "导入剧本", Filter = "所有剧本 (*.docx;*.pdf;*.json;*.snscript)|*.docx;*.pdf;*.json;*.snscript|事件剧本 (*.json;*.snscript)|*.json;*.snscript|文档剧本 (*.docx;*.pdf)|*.docx;*.pdf", Multiselect = false };
            var owner = ImportOwner;
            // The dialog is owned only by a visible window; a null result counts as cancel.
            if (!((owner?.IsVisible == true ? dialog.ShowDialog(owner) : dialog.ShowDialog()) ?? false)) { Status = "已取消导入剧本。"; return; }
            var extension = Path.GetExtension(dialog.FileName).ToLowerInvariant();
            // Event scripts are read on a worker thread; a conflict is flagged when an existing
            // script has the same source hash or name, and the preview dialog lets the user
            // confirm or cancel.
            if (extension is ".json" or ".snscript")
            {
                var payload = await Task.Run(() => EventScriptImportService.Read(dialog.FileName));
                var conflict = Scripts.Any(x => x.SourceHash == payload.Hash || x.Name == payload.Title);
                if (new EventScriptPreviewDialog(payload, conflict) { Owner = owner }.ShowDialog() != true) { Status = "已取消事件剧本导入。"; return; }
                if (!await ImportEventScriptAsync(dialog.FileName, payload))
                    ThemedMessageBox.Show(owner, Status, "事件剧本导入失败", icon: MessageBoxImage.Error);
                return;
            }
            // Documents go through the setup dialog, which offers the file name without extension
            // as the script name.
            var setup = ShowScriptSetup(Path.GetFileNameWithoutExtension(dialog.FileName));
            if (setup is not { } selected) { Status = "已取消导入剧本。"; return; }
            if (!await ImportScriptFileAsync(dialog.FileName, selected.name))
                ThemedMessageBox.Show(ImportOwner, Status, "导入剧本失败", icon: MessageBoxImage.Error);
        }
        catch (Exception ex) { Status = "导入失败：" + ex.Message; ThemedMessageBox.Show(ImportOwner, Status, "导入剧本失败", icon: MessageBoxImage.Error); }
    }

    internal async Task<bool> ImportScriptFileAsync(string sourcePath, string name)
    {
        // A second import while one is running returns false at once, without a message.
        if (IsBusy) return false;
        try
        {
            IsBusy = true;
            // Pending edits are flushed before the project is made persistent and the store is
            // captured.
            SavePendingEditsRequested?.Invoke();
            Status = "正在准备剧本工程…";
            EnsurePersistentProject();
            var store = _store ?? throw new IOException("剧本工程尚未打开。");
            var root = _projectRoot;
            Status = "正在读取《" + Path.GetFileName(sourcePath) + "》，请稍候…";
            var script = await Task.Run(() => _importer.Import(sourcePath, root));
            // The store was captured before the await; if the project switched meanwhile, the
            // parsed script is thrown away.
            if (!ReferenceEquals(store, _store)) throw new IOException("导入期间工程已切换，请在当前工程重新导入。");
            script.Name = name;
            // Every imported document starts in design stage with no sequence number.
            script.SequenceNumber = "";
            script.WorkflowStage = ScriptWorkflowStage.Design;
            Status = "正在保存导入的剧本…";
            // The script is persisted before it appears in Scripts, so the list never shows an
            // unsaved script.
            store.Update(document => document.Scripts.Add(script));
            Scripts.Add(script);
            SelectedScript = script;
            Status = script.IsScannedPdf ? "PDF 已保存到项目；当前为扫描版 PDF，暂不支持精确文本锚点。" : $"已导入《{script.Name}》，共 {script.Paragraphs.Count} 个段落。";
            return true;
        }
        catch (Exception ex) { Status = "导入失败：" + ex.Message; return false; }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Returns the new cue's wbid; a duplicate number is checked after CueProtocol.Cue formats it,
    /// so the comparison uses the core's cue number form.
    /// </summary>
    public string CreateProductionEvent(string number, string name, string afterId)
    {
        if (_store == null || _cueMonitor.CueCore == null || SelectedScript == null)
            throw new InvalidOperationException("请先导入或新建剧本。");
        if (ProjectInPerformance) throw new InvalidOperationException("演出阶段请通过联机新增Cue操作。");
        if (_cueMonitor.CueCore.All().Any(x => x.CueNumber == CueProtocol.Cue(number))) throw new ArgumentException("总Cue编号已存在。");
        var core = _cueMonitor.CueCore;
        var created = core.CreateDesignCue(number, ConsoleCueName.Generate(name));
        core.UpdateLocalName(created.Wbid, name);
        // The cue at afterId supplies act and scene; if it is not found both become empty.
        var successor = core.Find(afterId);
        // The paragraph goes after the last one: orders 1, 4, 2 give 5, and an empty script gives
        // 1.
        var paragraph = new ScriptParagraphRecord { Text = name, CueWbid = created.Wbid, Order = SelectedScript.Paragraphs.Select(x => x.Order).DefaultIfEmpty(0).Max() + 1 };
        var anchor = new ScriptAnchorRecord { ScriptId = SelectedScript.Id, ParagraphId = paragraph.Id, Wbid = created.Wbid, Position = ScriptAnchorPosition.AFTER };
        // Paragraph and anchor are written in one update; Single throws if the stored document
        // does not hold exactly one script with this id.
        _store.Update(doc =>
        {
            doc.Scripts.Single(x => x.Id == SelectedScript.Id).Paragraphs.Add(paragraph);
            doc.Anchors.Add(anchor);
        });
        // The in-memory script gets the same paragraph so the view matches the store without
        // reloading.
        SelectedScript.Paragraphs.Add(paragraph);
        core.AttachScript(created.Wbid, SelectedScript.Id, anchor.Id);
        core.UpdateProductionEvent(created.Wbid, successor?.Act ?? "", successor?.Scene ?? "", "", "", name, "", "", name);
        RefreshAll();
        return created.Wbid;
    }

    /// <summary>
    /// The project counts as performing once any stored script is in Performance; with no store it
    /// is false.
    /// </summary>
    public bool ProjectInPerformance => _store?.Snapshot().Scripts.Any(x => x.WorkflowStage == ScriptWorkflowStage.Performance) == true;
    private bool AllowProjectStructure()
    {
        // In timeline mode, a console cue that has a sequence but no script cannot be
        // restructured.
        if (UseProjectTimeline && SelectedCue?.Record is { ScriptId: "", SequenceNumber.Length: > 0 })
        {
            Status = "该控台Cue尚未关联剧本，请先关联再修改结构。";
            return false;
        }
        // Before any script is published, structure edits need neither a console nor a binding.
        if (!ProjectInPerformance) return true;
        if (!_canWriteConsole())
        {
            NotifyConsoleConnectionRequired("修改总Cue结构");
            return false;
        }
        if (SelectedScript?.WorkflowStage != ScriptWorkflowStage.Performance)
        {
            Status = "项目已发布；当前剧本未建立控台绑定，请先发布并校验后修改结构。";
            return false;
        }
        return true;
    }

    public Action<string>? NavigateProfessional { get; set; }

    /// <summary>
    /// When a navigation handler is set, it takes over and no window is opened here.
    /// </summary>
    private void OpenDesignWorkbench()
    {
        if (NavigateProfessional is not null) { NavigateProfessional("舞美设计"); return; }
        if (SelectedScript == null) return;
        try
        {
            var selection = DesignSelectionTextProvider?.Invoke() ?? "";
            SavePendingEditsRequested?.Invoke();
            EnsurePersistentProject();
            var root = _projectRoot;
            var script = SelectedScript;
            var source = AiDesignService.Source(script, Cues.Select(x => x.Record).ToArray());
            var signature = BuildVisualSignature();
            // The key matches the one GenerateCueImage uses for the same project root.
            var key = "visual:" + root;
            // The window can tell whether the project, script or cue list changed since it opened,
            // and whether its script still exists.
            AiBackgroundWindows.Open(key, () => new AiDesignWorkbench(root, script.Id, script.Name, source, selection, SelectedCue?.Record.Wbid ?? "", script.Metadata)
            { SourceStillCurrent = () => BuildVisualSignature() == signature, TargetStillExists = () => Scripts.Any(x => x.Id == script.Id) });
        }
        catch (Exception ex) { Status = "设计工作台：" + ex.Message; ThemedMessageBox.Show(ImportOwner, Status, "舞美与人物服化", icon: MessageBoxImage.Information); }
    }

    /// <summary>What the design workbench was opened on: project, script and its cues.</summary>
    private string BuildVisualSignature() => string.Join("|", new[] { _projectRoot, SelectedScript?.Id ?? "" }.Concat(Cues.Select(x => x.Record.Wbid)));

    /// <summary>
    /// Opens the window synchronously and always returns a completed task.
    /// </summary>
    private Task AnalyzeScriptAsync()
    {
        if (SelectedScript == null) return Task.CompletedTask;
        SavePendingEditsRequested?.Invoke();
        EnsurePersistentProject();
        var root = _projectRoot;
        var script = SelectedScript;
        var key = "analysis:" + root + ":" + script.Id;
        AiBackgroundWindows.Open(key, () =>
        {
            var dialog = new AiScriptAnalysisDialog(script.Name, ScriptAnalysisService.BuildSource(script), payload => Scripts.Any(x => x.SourceHash == payload.Hash || x.Name == payload.Title), script.Metadata);
            // Import runs only if the project is unchanged and the dialog holds a payload, named
            // after the script with the .snscript extension; otherwise it reports false.
            dialog.ImportRequested = () => root == _projectRoot && dialog.Payload is { } payload ? ImportEventScriptAsync(script.Name + ".snscript", payload) : Task.FromResult(false);
            return dialog;
        });
        return Task.CompletedTask;
    }

    /// <summary>
    /// The navigation handler, when set, replaces the image window.
    /// </summary>
    private void GenerateCueImage()
    {
        if (NavigateProfessional is not null) { NavigateProfessional("灯光设计"); return; }
        if (SelectedCue == null) return;
        try
        {
            EnsurePersistentProject();
            var root = _projectRoot;
            var core = _cueMonitor.CueCore ?? throw new IOException("Cue数据未就绪。");
            var cue = SelectedCue.Record;
            var target = cue.Wbid;
            // The whole cue record is serialized as a snapshot for the check made on apply.
            var originalMedia = System.Text.Json.JsonSerializer.Serialize(cue);
            AiBackgroundWindows.Open("visual:" + root, () =>
            {
                // The dialog sees the cues of the same script, ordered by NumberOf.
                var ordered = core.All(false).Where(x => x.ScriptId == cue.ScriptId).OrderBy(NumberOf).ToArray();
                var store = new AiVisualStore(root);
                var context = AiVisualStore.Resolve(ordered, target);
                // An existing visual entry for this cue is reused; otherwise a new one is keyed to
                // the resolved scene.
                var visual = store.Document.Cues.FirstOrDefault(x => x.Wbid == target) ?? new AiCueVisual { Wbid = target, SceneKey = context.Key };
                var dialog = new AiVisualDialog(cue, ordered, store, context, visual);
                dialog.ApplyRequested = () =>
                {
                    // The picture replaces the cue's media only while the cue is as it was when the window opened.
                    var current = core.Find(target);
                    // Any changed field in the cue record, a switched project, a deleted cue or no
                    // chosen picture rejects the apply.
                    if (root != _projectRoot || current is null || dialog.SelectedBitmap is null || System.Text.Json.JsonSerializer.Serialize(current) != originalMedia) return false;
                    var reference = new CueImageAssetStore(root).AddBitmap(dialog.SelectedBitmap);
                    core.ReplaceSingleCueMedia(target, reference);
                    visual.ImageRef = reference; visual.SceneKey = context.Key;
                    // A new entry is added only once, so saving again does not duplicate it.
                    if (!store.Document.Cues.Contains(visual)) store.Document.Cues.Add(visual);
                    store.Save();
                    // The media panel is refreshed only if the same cue is still selected.
                    if (SelectedCue?.Record.Wbid == target) RefreshSelectedMedia(reference);
                    Status = $"AI效果图已用于 Cue {current.CueNumber}；原图片已移入回收区。";
                    return true;
                };
                return dialog;
            });
        }
        catch (Exception ex) { Status = "AI效果图：" + ex.Message; }
    }
}
