/*
 * Publishes a list of designed cues to an MA2 console sequence through an adapter, then reads the
 * sequence back and, only if every cue matches, confirms each read-back cue into the core service.
 * PublishToExecutorAsync first asks the adapter to prepare the executor and report its sequence,
 * then runs the same publish path with an extra check that the executor still points at that
 * sequence. The canWrite callback is checked before each cue write and between verification
 * stages; any mismatch throws, and nothing is confirmed.
 */
using System.IO;
using MA2Workbench.Models;

namespace MA2Workbench.Services;

public sealed record CueSequenceOrder(string Sequence,IReadOnlyList<string> Cues,DateTime UpdatedAt);

public sealed class CuePublishService
{
    private readonly CueCoreService _core;
    private readonly ICueConsoleAdapter _adapter;
    private readonly Func<bool> _canWrite;
    private readonly Func<CueInfo,Task> _backup;
    public CuePublishService(CueCoreService core,ICueConsoleAdapter adapter,Func<bool> canWrite,Func<CueInfo,Task> backup){_core=core;_adapter=adapter;_canWrite=canWrite;_backup=backup;}

    /// <summary>
    /// Publishing is refused unless writing is allowed, the list is non-empty, and both Wbids and
    /// normalized cue numbers are unique ignoring case. Each name must also be non-blank printable
    /// ASCII, from space to tilde. CueLabel runs on each name first, and its result is discarded.
    /// </summary>
    private void ValidateDesign(IReadOnlyList<CueCoreRecord> designCues)
    {
        if(!_canWrite())throw new InvalidOperationException("发布需要连接 MA2，且控台写入通道空闲。");
        if(designCues.Count==0)throw new InvalidOperationException("当前剧本没有 Cue，无法发布。");
        if(designCues.Select(x=>x.Wbid).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=designCues.Count
            ||designCues.Select(x=>CueProtocol.Cue(x.CueNumber)).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=designCues.Count)throw new InvalidOperationException("Cue 内部 ID 或编号重复，请先修正。");
        foreach(var cue in designCues){CueProtocol.CueLabel(cue.CueName);if(string.IsNullOrWhiteSpace(cue.CueName)||cue.CueName.Any(c=>c<' '||c>'~'))throw new InvalidOperationException($"Cue {cue.CueNumber} 的控台名称请填写英文、数字和半角符号。");}
    }

    public Task PublishAsync(string sequence,IReadOnlyList<CueCoreRecord> designCues,CancellationToken ct=default)=>PublishSequenceAsync(sequence,designCues,false,null,ct);

    /// <summary>
    /// validateBinding receives the normalized sequence before any cue is written, so it can abort
    /// the publish. CreatedFirstCue tells the shared path that the prepare step may already have
    /// written the first cue.
    /// </summary>
    public async Task<string> PublishToExecutorAsync(string executor,IReadOnlyList<CueCoreRecord> designCues,Action<string> validateBinding,CancellationToken ct=default)
    {
        executor=CueProtocol.Executor(executor);
        ValidateDesign(designCues);
        var target=await _adapter.PreparePublishExecutorAsync(executor,designCues[0],_backup,ct);
        var sequence=CueProtocol.Sequence(target.Sequence);
        validateBinding(sequence);
        await PublishSequenceAsync(sequence,designCues,target.CreatedFirstCue,async()=>{
            if((await _adapter.ReadPublishExecutorAsync(executor,ct)).Sequence!=sequence)throw new IOException("发布后执行器关联的 Sequence 已变化，未切换演出编辑模式。");
        },ct);
        return sequence;
    }

    private async Task PublishSequenceAsync(string sequence,IReadOnlyList<CueCoreRecord> designCues,bool createdFirstCue,Func<Task>? verifyExecutor,CancellationToken ct)
    {
        ValidateDesign(designCues);
        sequence=CueProtocol.Sequence(sequence);
        var existing=await _adapter.ReadSequenceIndexAsync(sequence,ct);
        // The sequence counts as already written when the console holds exactly the designed Wbids
        // in the same order. In that case nothing is written, and cue numbers are not compared
        // later.
        bool alreadyWritten=existing.Count==designCues.Count&&existing.Zip(designCues).All(pair=>pair.First.Wbid.Equals(pair.Second.Wbid,StringComparison.OrdinalIgnoreCase));
        // For example, with three designed cues, the prepare step may have created only cue one
        // with a matching number and Wbid. Writing then resumes from the second cue.
        bool partialFirstCue=createdFirstCue&&existing.Count==1&&existing[0].Cue==designCues[0].CueNumber&&existing[0].Wbid.Equals(designCues[0].Wbid,StringComparison.OrdinalIgnoreCase);
        // Any other non-empty sequence is refused rather than overwritten.
        if(existing.Count!=0&&!alreadyWritten&&!partialFirstCue)throw new InvalidOperationException("目标 Sequence 已有 Cue，或上次发布只写入了一部分。请先在控台核对并清空目标 Sequence；项目仍处于前期设计。此操作不会覆盖控台内容。");
        if(!alreadyWritten){
            foreach(var cue in designCues.Skip(partialFirstCue?1:0)){
                if(!_canWrite())throw new IOException("发布期间与 MA2 断开；请核对控台已写入的 Cue，项目仍处于前期设计。");
                await _adapter.CreateCueAsync(sequence,cue.CueNumber,cue.CueName,cue.Wbid,_backup,ct);
            }
        }
        if(!_canWrite())throw new IOException("发布后连接已中断，未能校验控台；项目仍处于前期设计。");
        var written=await _adapter.ReadSequenceIndexAsync(sequence,ct);
        if(written.Count!=designCues.Count)throw new IOException("控台 Cue 数量与发布预览不一致；项目仍处于前期设计。");
        // 顺序比较前面的索引摘要；最终新建和详情校验仍必须完整读取。
        if(!written.Zip(designCues).All(pair=>(alreadyWritten||pair.First.Cue==pair.Second.CueNumber)&&pair.First.Wbid.Equals(pair.Second.Wbid,StringComparison.OrdinalIgnoreCase)))throw new IOException("控台 Cue 顺序、编号或内部 ID 与发布预览不一致；项目仍处于前期设计。");
        // Read-back cues are held here and passed to the core only after every check, including
        // the executor check, has passed. A failure therefore confirms none of them.
        var verified=new List<CueInfo>(designCues.Count);
        foreach(var expected in designCues){
            // SingleOrDefault throws if two indexed entries share a Wbid.
            var idx=written.SingleOrDefault(x=>x.Wbid.Equals(expected.Wbid,StringComparison.OrdinalIgnoreCase));
            if(idx==null||(!alreadyWritten&&idx.Cue!=expected.CueNumber))throw new IOException($"Cue {expected.CueNumber} 的编号或内部 ID 校验失败；项目仍处于前期设计。");
            var cue=await _adapter.ReadCueAsync(sequence,idx.Cue,ct);
            if(cue.Name!=expected.CueName||cue.Wbids.Length!=1||!cue.Wbids[0].Equals(expected.Wbid,StringComparison.OrdinalIgnoreCase))throw new IOException($"Cue {expected.CueNumber} 的名称或内部 ID 校验失败；项目仍处于前期设计。");
            verified.Add(cue);
        }
        if(!_canWrite())throw new IOException("最终校验时 MA2 连接中断；项目仍处于前期设计。");
        // verifyExecutor is null when the call comes from PublishAsync.
        if(verifyExecutor!=null)await verifyExecutor();
        if(!_canWrite())throw new IOException("执行器最终校验时断线，未切换演出编辑模式。");
        foreach(var exact in verified)_core.ConfirmFromShowNexa(exact);
    }
}
