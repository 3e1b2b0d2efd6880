/*
 * Keeps the project's script documents and the cue core in step: event-script import, blank
 * creation, deletion with a one-step undo, moving design cues, batch renumbering, and returning a
 * published script to design. Most changes set IsBusy, write the project store through
 * _store.Update, then mirror the result into the Scripts collection and the cue core, and report
 * the outcome through Status instead of throwing. Design-stage scripts change only local data.
 * Performance-stage scripts are bound to a SequenceNumber, and renumbering them goes through the
 * console monitor and needs console write access. A delete keeps a single snapshot in
 * _lastDeletedScript, and undo consumes it.
 */
using System.Linq;
using System.Text.Json;
using System.Windows;
using Microsoft.Win32;
using MA2Workbench.Core;
using MA2Workbench.Models;
using MA2Workbench.Services;

namespace MA2Workbench.ViewModels;

public sealed partial class ScriptAnalysisViewModel:ObservableObject
{
    /// <summary>
    /// Returns false at once while another operation is busy. The store and cue core are captured
    /// before the await, and the bundle is built off the UI thread. The source bytes are archived
    /// under Scripts/Sources, the cues are added to the core, and only then are the script and
    /// anchors persisted.
    /// </summary>
    internal async Task<bool> ImportEventScriptAsync(string path, EventScriptPayload payload)
    {
        if (IsBusy) return false;
        try
        {
            IsBusy = true;
            SavePendingEditsRequested?.Invoke();
            EnsurePersistentProject();
            var store = _store ?? throw new IOException("请先打开项目。");
            var core = _cueMonitor.CueCore ?? throw new IOException("Cue 数据未就绪。");
            var root = _projectRoot;
            var bundle = await Task.Run(() => EventScriptImportService.Build(payload));
            // The project may have been switched while Build ran. Writing the bundle into a
            // different store than the one captured above would mix projects.
            if (!ReferenceEquals(store, _store)) throw new IOException("导入期间项目已切换。");
            var script = bundle.Script;
            // 归档源文件名只能由入口决定；供应商和外部 payload 不能参与路径或覆盖导入身份。
            script.SourceFileName = Path.GetFileName(path);
            // The archive name comes from the new script id plus the lowercased entry extension,
            // for example id abc and "Play.DOCX" give "Scripts/Sources/abc.docx".
            script.ProjectSourcePath = $"Scripts/Sources/{script.Id}{Path.GetExtension(path).ToLowerInvariant()}";
            Directory.CreateDirectory(Path.Combine(root,"Scripts","Sources"));
            // The stored relative path uses '/', so it is converted to the platform separator
            // before being combined with the project root.
            File.WriteAllBytes(Path.Combine(root,script.ProjectSourcePath.Replace('/',Path.DirectorySeparatorChar)),payload.SourceBytes);
            // Cues go into the core before the store update so that a failed store write can be
            // undone below by script id and the cues' Wbid values, rather than leaving cues with
            // no persisted script.
            core.AddEventImport(bundle.Cues);
            try
            {
                store.Update(d=>{d.Scripts.Add(script);d.Anchors.AddRange(bundle.Anchors);});
            }
            catch
            {
                core.RollbackEventImport(script.Id,bundle.Cues.Select(x=>x.Wbid).ToArray());
                throw;
            }
            // The in-memory list and selection change only after the store accepted the script.
            Scripts.Add(script);
            SelectedScript=script;
            Status=$"已按事件导入《{script.Name}》，{bundle.Cues.Length} 个 Cue，完整保留剧本文本及幕场；当前为前期设计。";
            return true;
        }
        catch(Exception exception) { Status="事件剧本导入失败："+exception.Message; return false; }
        finally { IsBusy=false; RaiseCommands(); }
    }
    /// <summary>
    /// A cancelled setup dialog returns silently. The blank document gets one empty paragraph and
    /// one level-1 section that reference each other, so both ids are linked before the record is
    /// stored. SequenceNumber stays empty because a design-stage script binds no Sequence.
    /// </summary>
    private void CreateBlankScript()
    {
        if(_store==null){ Status="请先打开项目。"; return; }
        var setup=ShowScriptSetup("未命名剧本");
        if(setup==null) return;
        try
        {
            IsBusy=true;
            EnsurePersistentProject();
            var paragraph=new ScriptParagraphRecord{Text="",Order=0};
            var section=new ScriptSectionRecord{Title="正文",Level=1,ParagraphId=paragraph.Id};
            paragraph.SectionId=section.Id;
            var script=new ScriptDocumentRecord{Name=setup.Value.name,SequenceNumber="",WorkflowStage=ScriptWorkflowStage.Design,SourceType=ScriptSourceType.Blank,Paragraphs=[paragraph],Sections=[section]};
            // 空白剧本仍是项目资源，不能只加入内存集合。
            _store.Update(d=>d.Scripts.Add(script));
            Scripts.Add(script);SelectedScript=script;
            Status="已新建《"+script.Name+"》；可离线完成前期设计，发布时再选择 Sequence。";
        }
        catch(Exception exception){ Status="新建剧本失败："+exception.Message; }
        finally { IsBusy=false; }
    }
    /// <summary>
    /// The anchor count read from a store snapshot is only shown in the confirmation. The dialog
    /// defaults to Cancel, and any result other than OK aborts.
    /// </summary>
    private void DeleteScript()
    {
        if(_store==null||SelectedScript==null) return;
        var script=SelectedScript;
        var anchorCount=_store.Snapshot().Anchors.Count(x=>x.ScriptId==script.Id);
        if(ThemedMessageBox.Show($"从当前项目删除剧本《{script.Name}》及其 {anchorCount} 个 Cue 定位？\n"+
            "只删除本地剧本和 Cue 定位，并解除剧本绑定。\n"+
            "控台 Cue、INFO、图片、画板及原始文件全部保留，不发送控台删除命令。\n"+
            "删除后可点击“撤销删除”恢复。","删除剧本",MessageBoxButton.OKCancel,MessageBoxImage.Warning,MessageBoxResult.Cancel)!=MessageBoxResult.OK) return;
        DeleteSelectedScriptConfirmed();
    }
    /// <summary>
    /// Pending edits are flushed first so the snapshot holds them. The script record, its anchors
    /// and the (Wbid, anchor id) pairs of every cue linked to it are captured before removal, which
    /// is what undo restores. With no cue core the link list is empty.
    /// </summary>
    internal void DeleteSelectedScriptConfirmed()
    {
        if(_store==null||SelectedScript==null) return;
        SavePendingEditsRequested?.Invoke();
        var script=SelectedScript;
        var snapshot=_store.Snapshot();
        // First expects the selected script to be present in the store snapshot.
        var previous=snapshot.Scripts.First(x=>x.Id==script.Id);
        var previousAnchors=snapshot.Anchors.Where(x=>x.ScriptId==script.Id).ToArray();
        var previousCueLinks=_cueMonitor.CueCore?.All(true).Where(x=>x.ScriptId==script.Id)
            .Select(x=>(x.Wbid,x.ScriptAnchorId)).ToArray()
            ?? Array.Empty<(string Wbid,string AnchorId)>();
        try
        {
            IsBusy=true;
            _store.Update(d=>{
                d.Scripts.RemoveAll(x=>x.Id==script.Id);d.Anchors.RemoveAll(x=>x.ScriptId==script.Id);
            });
            // Links are cleared by attaching empty script and anchor ids, so the cues themselves
            // stay in the core.
            foreach(var cue in previousCueLinks)
                _cueMonitor.CueCore!.AttachScript(cue.Wbid,"","");
            // Only the latest deletion is kept; deleting another script replaces this snapshot.
            _lastDeletedScript=new DeletedScriptSnapshot(previous,previousAnchors,previousCueLinks);
            Scripts.Remove(script);SelectedScript=Scripts.FirstOrDefault();
            Status="已删除《"+script.Name+"》；Cue 和原文件已保留，可撤销删除。";
        }
        catch(Exception exception) { Status="删除剧本失败："+exception.Message; }
        finally { IsBusy=false;RaiseCommands();}
    }
    /// <summary>
    /// Undo refuses when the store already holds the same id. For a performance script, it also
    /// refuses when another performance script uses the same SequenceNumber, which would leave two
    /// scripts bound to one Sequence. It refuses too when any original cue now carries a non-blank
    /// ScriptId of a different script.
    /// </summary>
    private void UndoDeleteScript()
    {
        if(_store==null||_lastDeletedScript is not {} deleted) return;
        try
        {
            IsBusy=true;
            // && binds tighter than ||, so this reads: same id, or (deleted script in performance
            // and x in performance and equal SequenceNumber).
            if(_store.Snapshot().Scripts.Any(x=>x.Id==deleted.Script.Id||
                    deleted.Script.WorkflowStage==ScriptWorkflowStage.Performance&&
                    x.WorkflowStage==ScriptWorkflowStage.Performance&&
                    x.SequenceNumber==deleted.Script.SequenceNumber))
                throw new InvalidOperationException("原剧本或绑定的 Sequence 已被其他剧本使用，不能直接撤销删除。");
            if(deleted.CueLinks.Any(link=>{
                var cue=_cueMonitor.CueCore?.Find(link.Item1);
                return cue is not null&&
                    !string.IsNullOrWhiteSpace(cue.ScriptId)&&
                    cue.ScriptId!=deleted.Script.Id;
            }))
                throw new InvalidOperationException("原 Cue 已关联其他剧本，不能覆盖新的关联。请先解除新关联后再撤销删除。");
            _store.Update(d=>{d.Scripts.Add(deleted.Script);d.Anchors.AddRange(deleted.Anchors);});
            foreach(var (wbid,anchorId) in deleted.CueLinks)
                _cueMonitor.CueCore?.AttachScript(wbid,deleted.Script.Id,anchorId);
            // The snapshot is cleared only after a successful restore, so a failed undo can be
            // retried.
            Scripts.Add(deleted.Script);SelectedScript=deleted.Script;_lastDeletedScript=null;
            Status="已恢复剧本《"+deleted.Script.Name+"》及 Cue 定位。";
        }
        catch(Exception exception) { Status="恢复剧本失败："+exception.Message; }
        finally { IsBusy=false;RaiseCommands();}
    }
    /// <summary>
    /// Returns the trimmed name with an empty sequence string, or null unless ShowDialog returns
    /// true.
    /// </summary>
    private (string name,string sequence)?ShowScriptSetup(string initialName)
    {
        var dialog=new MA2Workbench.Views.ScriptSetupDialog(initialName,"") { Owner=ImportOwner};
        return dialog.ShowDialog()==true?(dialog.ScriptName.Trim(),""):null;
    }

    /// <summary>
    /// Keeps the last two dot-separated parts of the monitor's executor, for example "1.2.201"
    /// becomes "2.201", before formatting. Any exception falls back to "1.201".
    /// </summary>
    private string CurrentExecutorSuggestion()
    {
        try { return CueProtocol.Executor(string.Join('.',_cueMonitor.Executor.Split('.').TakeLast(2))); }
        catch { return "1.201"; }
    }

    /// <summary>
    /// A null delegate means no check. A false result becomes an IOException, which the callers
    /// turn into Status text.
    /// </summary>
    private void EnsurePersistentProject()
    {
        if(_ensurePersistentProject!=null&&!_ensurePersistentProject()) throw new IOException("无法将剧本项目保存到用户文档目录。");
    }

    private void BindSelectedScriptSequence()
    {
        // Sequence 是发布时的发布目标，不是设计期必填项；此处只提示，不生成或复用 Sequence。
        Status=SelectedScript?.WorkflowStage==ScriptWorkflowStage.Performance?"该剧本已发布，Sequence 永久绑定，不能更改。":"前期设计无需绑定 Sequence；请使用“发布到控台”选择目标。";
    }
    /// <summary>
    /// direction is added to the current index, so -1 moves up and +1 moves down. A move past
    /// either end returns without change. The timeline path swaps the display order. The design
    /// path swaps numbers with the neighbouring cue.
    /// </summary>
    private void MoveDesignCue(int direction)
    {
        if(!AllowProjectStructure())return;
        if(SelectedScript is not{WorkflowStage:ScriptWorkflowStage.Design}script||SelectedCue==null||_cueMonitor.CueCore==null) return;
        if(UseProjectTimeline)
        {
            var project=ProductionWorkflowStore.Open(_projectRoot);
            var order=DisplayCueRecords().Select(x=>x.Wbid).ToList();
            int index=order.IndexOf(SelectedCue.Record.Wbid),target=index+direction;
            if(index<0||target<0||target>=order.Count) return;
            string selectedId=SelectedCue.Record.Wbid;
            (order[index],order[target])=(order[target],order[index]);
            // Only the CueOrder slots holding displayed ids are rewritten, in display order, and
            // other entries keep their slots. For example, CueOrder [a,x,b,c] with display [a,b,c]
            // and b moved up becomes [b,x,a,c].
            project.Update(doc=>{ var ids=order.ToHashSet();int position=0;
                for(int i=0;i<doc.CueOrder.Count;i++) if(ids.Contains(doc.CueOrder[i])) doc.CueOrder[i]=order[position++]; });
            RefreshAll();
            // RefreshAll rebuilds Cues, so the selection is found again by Wbid.
            SelectedCue=Cues.FirstOrDefault(x=>x.Record.Wbid==selectedId);
            Status="总Cue顺序已更新；显示编号保留，可用批量改号重新整理。";
            return;
        }
        // The neighbour is chosen by cue number within this script, and swapping numbers reorders
        // the cues without touching the script text.
        var ordered=_cueMonitor.CueCore.All(false).Where(x=>x.ScriptId==script.Id).OrderBy(NumberOf).ToArray();
        int current=Array.FindIndex(ordered,x=>x.Wbid==SelectedCue.Record.Wbid),next=current+direction;
        if(current<0 || next<0 || next>=ordered.Length) return;
        var moving=ordered[current];var neighbor=ordered[next];
        try
        {
            _cueMonitor.CueCore.SwapDesignCueNumbers(moving.Wbid,neighbor.Wbid);
            RefreshAll();
            SelectedCue=Cues.FirstOrDefault(x=>x.Record.Wbid==moving.Wbid);
            Status="设计 Cue 已"+(direction<0?"上移":"下移")+"；剧本文字位置保持不变。";
        }
        catch(Exception exception){ Status="调整 Cue 顺序失败："+exception.Message;RefreshAll();}
    }

    /// <summary>
    /// Performance scripts need console write access even to preview. The cue set depends on mode:
    /// all cues for a design script on the project timeline; otherwise this ScriptId for design, or
    /// a matching SequenceNumber for performance.
    /// </summary>
    public IReadOnlyList<CueRenumberRow> PreviewBatchRenumber(IReadOnlyCollection<string> selectedIds,string start,string step)
    {
        if(_cueMonitor.CueCore==null||SelectedScript==null)throw new InvalidOperationException("请先打开剧本。");
        // 前期设计会直接改本地库；这种情况不需要求用户先连接控台，也不能销毁未发布剧本的预览。
        if(SelectedScript.WorkflowStage==ScriptWorkflowStage.Performance&&_canWriteConsole?.Invoke()!=true)
            throw new InvalidOperationException(ConsoleWriteUnavailableReason);
        var script=SelectedScript;
        var preview=CueBatchRenumber.Preview(_cueMonitor.CueCore.All(false)
            .Where(x=>UseProjectTimeline&&script.WorkflowStage==ScriptWorkflowStage.Design||
                      (script.WorkflowStage==ScriptWorkflowStage.Design?x.ScriptId==script.Id:x.SequenceNumber==script.SequenceNumber)).ToArray(),selectedIds,start,step);
        if(script.WorkflowStage==ScriptWorkflowStage.Performance)
            CueBatchRenumber.OrderForConsole(preview);
        return preview;
    }
    public async Task<bool> ExecuteBatchRenumberAsync(IReadOnlyList<CueRenumberRow>preview)
    {
        if(!AllowProjectStructure())return false;
        if(_cueMonitor.CueCore==null||SelectedScript==null)return false;
        var script=SelectedScript;
        try
        {
            IsBusy=true;
            // The same filter as the preview is applied, so the check below compares like with
            // like.
            var currentCues=_cueMonitor.CueCore.All(false)
                .Where(x=>UseProjectTimeline&&script.WorkflowStage==ScriptWorkflowStage.Design||
                          (script.WorkflowStage==ScriptWorkflowStage.Design?x.ScriptId==script.Id:x.SequenceNumber==script.SequenceNumber)).ToArray();
            var previewIds=preview.Select(x=>x.Wbid).ToArray();
            // 必须证明等量等差输入仍会再生出原预览；静态连续性、ID 存在和对象相等都不能证明再生契约。
            string firstNumber=preview[0].NewNumber,increment=preview.Count<=1?"0":(decimal.Parse(preview[1].NewNumber,System.Globalization.CultureInfo.InvariantCulture)-decimal.Parse(preview[0].NewNumber,System.Globalization.CultureInfo.InvariantCulture)).ToString(System.Globalization.CultureInfo.InvariantCulture);
            // If regenerating from current data does not reproduce the preview row for row, the
            // cues changed after the preview.
            if(!CueBatchRenumber.Preview(currentCues,previewIds,firstNumber,increment).SequenceEqual(preview))
                throw new InvalidOperationException("Cue 数据已变化，请重新预览。");
            if(script.WorkflowStage==ScriptWorkflowStage.Design)
            {
                // 前期设计应和新建、重命名、排序一样只改本地候选库；发布才写控台 Cue。
                if(UseProjectTimeline)
                    _cueMonitor.CueCore.RenumberProductionTimeline(preview.Select(x=>x.Wbid).ToArray(),preview[0].NewNumber,preview.Count<=1?"1":(decimal.Parse(preview[1].NewNumber,System.Globalization.CultureInfo.InvariantCulture)-decimal.Parse(preview[0].NewNumber,System.Globalization.CultureInfo.InvariantCulture)).ToString(System.Globalization.CultureInfo.InvariantCulture));
                else _cueMonitor.CueCore.BatchRenumberDesignCues(script.Id,preview);
            }
            else
            {
                // 重排控台 Cue 属于控台写入；控台断开时不能执行。
                if(_canWriteConsole?.Invoke()!=true)throw new InvalidOperationException(ConsoleWriteUnavailableReason);
                var orderedForConsole=CueBatchRenumber.OrderForConsole(preview);
                await _cueMonitor.BatchRenumberScriptCuesAsync(orderedForConsole,CancellationToken.None);
            }
            // The catch also refreshes so the view matches whatever state the core now holds.
            RefreshAll();
            Status=script.WorkflowStage==ScriptWorkflowStage.Design?
                $"已在本地批量修改 {preview.Count} 条 Cue 编号；当前为前期设计，未修改控台。":
                $"已在控台批量修改 {preview.Count} 条 Cue 编号，并回读确认。";
            return true;
        }
        catch(Exception exception){ Status="批量改号未完成："+exception.Message;RefreshAll();return false;}
        finally { IsBusy=false;}
    }

    /// <summary>
    /// Without a performance-stage selection this publishes instead. Otherwise it asks for
    /// confirmation, defaulting to Cancel, and completes synchronously.
    /// </summary>
    private Task TogglePublishModeAsync()
    {
        var selected=SelectedScript;
        if(selected==null||selected.WorkflowStage!=ScriptWorkflowStage.Performance)
            return PublishSelectedScriptAsync();
        if(ThemedMessageBox.Show(ImportOwner,"退回设计模式会解除当前剧本的 Sequence 绑定，可能造成后续 Cue 同步或跟随异常，请谨慎使用。\n\n"+
                "仅建议在控台数据丢失或确需重新发布时使用。退回后本地修改不会同步到控台，需重新发布并完成校验才能恢复。\n\n"+
                "剧本、Cue 编号及名称、INFO、图片、画板和关联全部保留；不会删除控台 Cue。\n\n确认退回设计模式？",
                "退回设计模式 · 谨慎使用",MessageBoxButton.OKCancel,MessageBoxImage.Warning,
                MessageBoxResult.Cancel)==MessageBoxResult.OK)
            ReturnSelectedScriptToDesignConfirmed();
        return Task.CompletedTask;
    }
    /// <summary>
    /// Refuses while busy or unless the selection is in performance. Pending edits are saved first.
    /// Following and the monitor are stopped before the store and core unbind the script. The
    /// in-memory record is then set to the same design state, and the stage-dependent properties
    /// are raised.
    /// </summary>
    internal bool ReturnSelectedScriptToDesignConfirmed()
    {
        if(_store is null||SelectedScript is not{WorkflowStage:ScriptWorkflowStage.Performance}selected||IsBusy)return false;
        try
        {
            SavePendingEditsRequested?.Invoke();
            IsBusy=true;
            FollowCurrentCue=false;_cueMonitor.StopCommand.Execute(null);
            _store.ReturnToDesign(selected.Id);
            _cueMonitor.CueCore?.UnbindDesignScriptCues(selected.Id,true);
            selected.WorkflowStage=ScriptWorkflowStage.Design;selected.SequenceNumber="";selected.PublishedUtc=null;
            SequenceNumber=BoundSequence="";
            OnPropertyChanged(nameof(WorkflowStageText));OnPropertyChanged(nameof(PublishModeButtonText));OnPropertyChanged(nameof(PublishModeToolTip));OnPropertyChanged(nameof(CanMonitorScript));
            RefreshAll();
            Status="已退回设计模式；本地内容和控台 Cue 保留。本地修改不再同步控台，重新发布并校验后恢复关联。";
            return true;
        }
        catch(Exception exception){ Status="退回设计模式未完成："+exception.Message;return false;}
        finally { IsBusy=false;RaiseCommands(); }
    }
}
