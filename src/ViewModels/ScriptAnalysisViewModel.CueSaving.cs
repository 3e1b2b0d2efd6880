/*
 * Saves and deletes cues for the script analysis view and mirrors the cue currently executing on
 * the console into the cue list. Each save compares the edited cue number and console name with
 * the stored record. Cues still in design, or without a sequence number on the project timeline,
 * are changed only locally. Other cues are first synced to the console through the cue monitor,
 * and only then are local name, business and script fields written to the cue store. Every path
 * sets IsBusy while it runs and reports its outcome through Status.
 */
using MA2Workbench.Core;
using MA2Workbench.Models;
using MA2Workbench.Services;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
namespace MA2Workbench.ViewModels;

public sealed partial class ScriptAnalysisViewModel:ObservableObject{
/// <summary>
/// Only a changed number or console name counts as a structural change. Unchanged saves skip the
/// permission, duplicate-number and console-write checks. The duplicate check spans the whole
/// project timeline, or otherwise only the selected script, and ignores the cue itself.
/// </summary>
public async Task SaveCueAsync(){if(SelectedCue==null||_cueMonitor.CueCore==null)return;var id=SelectedCue.Record.Wbid;var anchor=SelectedCue.Anchor;try{IsBusy=true;var number=CueProtocol.Cue(CueNumber);var monitoredNumberChanged=number!=SelectedCue.Record.CueNumber;var monitoredNameChanged=CueProtocol.CueLabel(CueName)!=SelectedCue.Record.CueName;if((monitoredNumberChanged||monitoredNameChanged)&&!AllowProjectStructure())return;var localStructure=UseProjectTimeline?string.IsNullOrWhiteSpace(SelectedCue.Record.SequenceNumber):SelectedScript?.WorkflowStage==ScriptWorkflowStage.Design;if(monitoredNumberChanged&&localStructure&&_cueMonitor.CueCore.All(false).Any(record=>(UseProjectTimeline||record.ScriptId==SelectedScript!.Id)&&record.Wbid!=id&&record.CueNumber==CueProtocol.Cue(CueNumber)))throw new ArgumentException($"设计 Cue 编号 {CueNumber} 已存在。");if((monitoredNumberChanged||monitoredNameChanged)&&!localStructure&&!_canWriteConsole())throw new InvalidOperationException(ConsoleWriteUnavailableReason);
// Console names must be non-empty and limited to printable ASCII 0x20–0x7E. This is checked before
// anything is written.
if(monitoredNameChanged){if(CueName.Length==0||CueName.Any(c=>c<0x20||c>0x7e))throw new ArgumentException("控台名称请使用英文、数字和常用半角符号。");}
// Console-backed cues are synced to the console first. Local cues get their identity updated in
// the store, keeping the editor's sequence number.
if((monitoredNumberChanged||monitoredNameChanged)&&!localStructure)await _cueMonitor.SyncScriptCueAsync(id,CueNumber,CueName);
else if(monitoredNumberChanged||monitoredNameChanged)_cueMonitor.CueCore.UpdateLocalIdentity(id,SequenceNumber,CueNumber,CueName);
// Stored RTF formatting is kept only when the plain prompt text is unchanged. Edited text is saved
// with a null RTF value.
if(monitoredNameChanged)_cueMonitor.CueCore.UpdateConsoleName(id,CueName,true);var currentCue=_cueMonitor.CueCore.Find(id);var promptRtf=PromptText==currentCue?.PromptText?currentCue?.PromptRtf:null;
_cueMonitor.CueCore.UpdateBusiness(id,CueType,CueColor,PromptText,currentCue?.PromptNext??"",promptRtf,Notes,DesignNotes,anchor?.ScriptId??"",anchor?.Id??"");RefreshAll();SelectedCue=Cues.FirstOrDefault(x=>x.Record.Wbid==id);Status=localStructure?"设计 Cue 已保存；发布前不会写入 MA2。":"Cue 内容已保存；结构变更已从 MA2 回读确认。";}
catch(Exception ex){Status=$"保存未完成：{ex.Message}";}finally{IsBusy=false;}}
/// <summary>
/// Returns false when the store is missing, the record is not found, structure edits are refused or
/// an exception occurs. Returns true once everything is saved.
/// </summary>
public async Task<bool> SaveCueRowAsync(ScriptCueItem item,bool preserveView=false){if(_cueMonitor.CueCore==null)return false;try{IsBusy=true;var original=_cueMonitor.CueCore.Find(item.Record.Wbid);if(original==null)return false;var number=CueProtocol.Cue(item.CueNumber);if(SelectedScript?.WorkflowStage==ScriptWorkflowStage.Design&&_cueMonitor.CueCore.All(false).Any(record=>(UseProjectTimeline||record.ScriptId==SelectedScript!.Id)&&record.Wbid!=original.Wbid&&record.CueNumber==number))throw new ArgumentException($"设计 Cue 编号 {number} 已存在。");
// The script-side name is limited to 100 characters and may contain no control characters. This is
// a separate rule from the ASCII rule for console names.
if(item.CueName.Length>100||item.CueName.Any(char.IsControl))throw new ArgumentException("ShowNexa Cue 名称不能超过 100 字，也不能包含换行或控制字符。");
bool localStructure=UseProjectTimeline?string.IsNullOrWhiteSpace(original.SequenceNumber):SelectedScript?.WorkflowStage==ScriptWorkflowStage.Design;
// An empty LocalName means the script name was never set separately, so the console name stands in
// as the original.
var originalCueName=string.IsNullOrWhiteSpace(original.LocalName)?original.CueName:original.LocalName;
var scriptNameChanged=item.CueName!=originalCueName;
// Regenerate wins first, then a console name the user edited. For example, a local cue renamed
// from "Opening" to "Storm", with an unchanged console name that is not manual, gets
// ConsoleCueName.Generate("Storm"). Otherwise the stored name stays.
var consoleName=item.RegenerateConsoleName?ConsoleCueName.Generate(item.CueName):item.ConsoleName!=original.CueName?item.ConsoleName:localStructure&&scriptNameChanged&&!original.ConsoleNameManual?ConsoleCueName.Generate(item.CueName):original.CueName;
// A manual name stays manual until regeneration is requested.
var consoleManual=!item.RegenerateConsoleName&&(item.ConsoleName!=original.CueName||original.ConsoleNameManual);
consoleName=CueProtocol.CueLabel(consoleName);
if(string.IsNullOrWhiteSpace(consoleName)||consoleName.Any(c=>c<0x20||c>0x7e))throw new ArgumentException("控台名称请使用英文、数字和半角符号。");
// The name is compared after CueLabel normalisation, so edits that only affect formatting do not
// count as changes.
var monitoredChanged=number!=original.CueNumber||consoleName!=original.CueName;
if(monitoredChanged&&!AllowProjectStructure())return false;
if(monitoredChanged&&!localStructure&&!_canWriteConsole())throw new InvalidOperationException(ConsoleWriteUnavailableReason);
if(monitoredChanged&&!localStructure)await _cueMonitor.SyncScriptCueAsync(original.Wbid,number,consoleName);
else if(monitoredChanged)_cueMonitor.CueCore.UpdateLocalIdentity(original.Wbid,original.SequenceNumber,number,consoleName);
// The script name is always stored. The console name and manual flag are rewritten only when
// something differs.
_cueMonitor.CueCore.UpdateLocalName(original.Wbid,item.CueName,false);
if(monitoredChanged||consoleManual!=original.ConsoleNameManual)_cueMonitor.CueCore.UpdateConsoleName(original.Wbid,consoleName,consoleManual);
item.ConsoleName=consoleName;item.ConsoleNameManual=consoleManual;
var promptRtf=item.Prompt==original.PromptText?original.PromptRtf:null;
_cueMonitor.CueCore.UpdateBusiness(original.Wbid,item.CueType,original.ColorTag,item.Prompt,original.PromptNext,promptRtf,item.Notes,item.DesignNotes,original.ScriptId,original.ScriptAnchorId);_cueMonitor.CueCore.UpdateScriptDetails(original.Wbid,item.StoryTime,item.Environment,item.Characters,item.EventSummary);
// With preserveView set, only the visible row is updated in place. The editor is reloaded only if
// that row is selected.
if(preserveView){var visible=Cues.FirstOrDefault(x=>x.Record.Wbid==original.Wbid);visible?.CopyValuesFrom(item,_cueMonitor.CueCore.Find(original.Wbid));if(SelectedCue?.Record.Wbid==original.Wbid){LoadCueEditor(_cueMonitor.CueCore.Find(original.Wbid));OnPropertyChanged(nameof(CurrentCueImageTitle));}}
else{RefreshAll();SelectedCue=Cues.FirstOrDefault(x=>x.Record.Wbid==original.Wbid);}
Status="Cue 表修改已保存。";return true;}
catch(Exception ex){Status=$"Cue 表保存失败：{ex.Message}";if(!preserveView)RefreshCues();return false;}
finally{IsBusy=false;}}
/// <summary>
/// Only Performance-stage scripts delete from the console, which needs a writable connection.
/// Design cues are removed only locally.
/// </summary>
public async Task DeleteSelectedCueAsync(){if(!AllowProjectStructure()||SelectedCue==null||_cueMonitor.CueCore==null)return;var toConsole=SelectedScript?.WorkflowStage.GetValueOrDefault()==ScriptWorkflowStage.Performance;if(toConsole&&!_canWriteConsole()){NotifyConsoleConnectionRequired("删除控台 Cue");return;}
var message=toConsole?"会从 MA2 控台删除该 Cue；剧本文字保留在原处。":"只删除 ShowNexa 中的设计 Cue；剧本文字保留在原处。";
if(ThemedMessageBox.Show($"删除 Cue {SelectedCue.Record.CueNumber}？\n{message}","删除 Cue",MessageBoxButton.OKCancel,MessageBoxImage.Warning,MessageBoxResult.Cancel)!=MessageBoxResult.OK)return;
// If the console delete throws, the local delete is skipped and the view is refreshed from the
// store.
try{IsBusy=true;if(toConsole)await _cueMonitor.DeleteScriptCueAsync(SelectedCue.Record.Wbid);DeleteSelectedCueConfirmed(toConsole);}
catch(Exception ex){Status=$"删除 Cue 未完成：{ex.Message}";RefreshAll();}finally{IsBusy=false;}}
private void MirrorCueMonitor(){var wbid=_cueMonitor.ExecutingCueId;var executing=string.IsNullOrWhiteSpace(wbid)?null:_cueMonitor.CueCore?.Find(wbid);
// A cue is highlighted as executing only when connected, in Performance stage, and when the cue
// belongs to the selected script's sequence.
_executingCueId=_isConnected()&&SelectedScript?.WorkflowStage.GetValueOrDefault()==ScriptWorkflowStage.Performance&&executing?.SequenceNumber==SelectedScript.SequenceNumber?wbid:null;
// If the displayed cue IDs or their order differ from the expected list, cues and lines are
// rebuilt. Otherwise only the executing flags are updated.
var desired=DisplayCueRecords();if(!Cues.Select(c=>c.Record.Wbid).SequenceEqual(desired.Select(c=>c.Wbid))){RefreshCues();BuildLines();}else foreach(var item in Cues)item.IsExecuting=_isConnected()&&SelectedScript?.WorkflowStage.GetValueOrDefault()==ScriptWorkflowStage.Performance&&item.Record.Wbid==_executingCueId;
// A change is a new script or a new executing ID (compared case-insensitively). Following
// therefore happens once per change, not on every call.
var changed=_lastObservedScriptId!=SelectedScript?.Id||!string.Equals(_lastObservedWbid,wbid,StringComparison.OrdinalIgnoreCase);_lastObservedScriptId=SelectedScript?.Id;_lastObservedWbid=wbid;
if(!changed||!FollowCurrentCue&&!FollowCueImage||string.IsNullOrWhiteSpace(wbid)||SelectedScript==null)return;
var current=_cueMonitor.CueCore?.Find(wbid);if(current?.SequenceNumber!=SelectedScript.SequenceNumber)return;
// The flag is true when only the image follows. It is reset in finally even if selection throws.
_selectingFromScript=!FollowCurrentCue;try{SelectedCue=Cues.FirstOrDefault(x=>x.Record.Wbid.Equals(wbid,StringComparison.OrdinalIgnoreCase));}finally{_selectingFromScript=false;}}
}
