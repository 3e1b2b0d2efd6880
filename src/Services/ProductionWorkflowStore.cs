/*
 * Keeps one production workflow document per project root and saves it as JSON under
 * Scripts/Workflow/production.json. Readers get deep copies through Snapshot. Writers go through
 * Update, which works on a copy, validates it, writes it through a temporary file and only then
 * swaps it in, all under one lock. Synchronize brings cues, legacy visual designs, global people
 * and script casts into the document once per source. Effective, Context, AddChange and
 * SaveGenerated all read or change per-cue discipline records.
 */
using System.Text.Json;
using System.Text.Encodings.Web;
using MA2Workbench.Models;
namespace MA2Workbench.Services;
public sealed partial class ProductionWorkflowStore
{
    /// <summary>
    /// One store per normalized full path, case-insensitive, so every caller that opens the same
    /// root shares one lock and one in-memory document.
    /// </summary>
    private static readonly Dictionary<string, ProductionWorkflowStore> Instances = new(StringComparer.OrdinalIgnoreCase);
    private static readonly JsonSerializerOptions Options = new(){WriteIndented=true,Encoder=JavaScriptEncoder.UnsafeRelaxedJsonEscaping,Converters={new System.Text.Json.Serialization.JsonStringEnumConverter()}};
    private readonly object _gate=new();private ProductionWorkflowDocument _document;
    /// <summary>
    /// The trailing separator is trimmed so "C:\proj\" and "C:\proj" resolve to the same cached
    /// instance.
    /// </summary>
    public static ProductionWorkflowStore Open(string root){var full=Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));lock(Instances)return Instances.TryGetValue(full,out var s)?s:Instances[full]=new(full);}
    public string Root{get;}public string FilePath{get;}public event Action? Changed;
    /// <summary>
    /// A missing file starts an empty document. A file that deserializes to null, has a format
    /// version other than 1, or fails validation throws instead of being overwritten.
    /// </summary>
    private ProductionWorkflowStore(string root){Root=root;FilePath=Path.Combine(root,"Scripts","Workflow","production.json");_document=File.Exists(FilePath)?JsonSerializer.Deserialize<ProductionWorkflowDocument>(File.ReadAllText(FilePath),Options)??throw new IOException("专业工作流文件为空，未覆盖。"):new();if(_document.FormatVersion!=1)throw new IOException("专业工作流格式版本不支持。");Validate(_document);}
    public ProductionWorkflowDocument Snapshot(){lock(_gate)return Clone(_document);}
    /// <summary>
    /// The deep copy is a JSON round trip with the same options, so callers can never mutate the
    /// stored document through a returned object.
    /// </summary>
    private static ProductionWorkflowDocument Clone(ProductionWorkflowDocument doc){return JsonSerializer.Deserialize<ProductionWorkflowDocument>(JsonSerializer.Serialize(doc,Options),Options)!;}
    /// <summary>
    /// If the action or Validate throws, nothing is written and _document keeps its old value.
    /// Changed is raised after the lock is released, so handlers may call Snapshot or Update again.
    /// </summary>
    public void Update(Action<ProductionWorkflowDocument> action){lock(_gate){var next=Clone(_document);action(next);Validate(next);Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);var tmp=FilePath+".tmp";File.WriteAllText(tmp,JsonSerializer.Serialize(next,Options));File.Move(tmp,FilePath,true);_document=next;}Changed?.Invoke();}
    private static void Validate(ProductionWorkflowDocument doc)
    {
        // The rules here are unique cue IDs, non-blank unique character IDs, unique change IDs,
        // and at most one change per cue and discipline. Every change must point at a known cue
        // and known characters. An adopted image ID must be empty or match one of the change's own
        // images.
        if(doc.CueOrder.Distinct().Count()!=doc.CueOrder.Count)throw new IOException("总Cue时间线存在重复ID。");
        if(doc.Characters.Any(x=>string.IsNullOrWhiteSpace(x.Id))||doc.Characters.Select(x=>x.Id).Distinct().Count()!=doc.Characters.Count)throw new IOException("人物ID缺失或重复。");
        if(doc.Changes.Select(x=>x.Id).Distinct().Count()!=doc.Changes.Count)throw new IOException("专业记录ID重复。");
        if(doc.Changes.GroupBy(x=>(x.CueId,x.Discipline)).Any(x=>x.Count()>1))throw new IOException("同一总Cue同一专业只能有一条变化状态。");
        foreach(var change in doc.Changes)
        {
            if(!doc.CueOrder.Contains(change.CueId))throw new IOException("专业变化引用未知总Cue。");
            if(change.CharacterIds.Any(id=>!doc.Characters.Any(x=>x.Id==id)))throw new IOException("专业变化引用未知人物ID。");
            if(change.AdoptedImageId.Length>0&&!change.Images.Any(x=>x.Id==change.AdoptedImageId))throw new IOException("采用图版本已不存在。");
        }
    }
    public void Synchronize(CueCoreService core,IReadOnlyList<ScriptDocumentRecord> scripts)
    {
        // An import is needed when global people were never imported or when any cue from core is
        // missing from CueOrder.
        var cues=core.All(false);var current=Snapshot();bool import=!current.ImportedSources.Contains("global-people")||cues.Any(x=>!current.CueOrder.Contains(x.Wbid));
        foreach(var s in scripts)if(!current.ImportedSources.Contains("cast:"+s.Id))import=true;
        var visuals=new AiVisualStore(Root);
        if(visuals.Document.Designs.Any(x=>!current.ImportedSources.Contains("design:"+x.ScriptId)))import=true;
        // If nothing needs importing and no legacy designs remain, the method returns before
        // making backups or writing anything.
        if(!import&&visuals.Document.Designs.Count==0)return;
        // A backup is copied only when none exists yet, so the earliest pre-migration copy of each
        // file is kept.
        var backup=Path.Combine(Root,"Scripts","Workflow","migration-backup");Directory.CreateDirectory(backup);foreach(var file in new[]{core.FilePath,Path.Combine(Root,"Scripts","AI","visuals.json"),Path.Combine(Root,"Scripts","scripts.json")})if(File.Exists(file)){var copy=Path.Combine(backup,Path.GetFileName(file));if(!File.Exists(copy))File.Copy(file,copy);}
        Update(doc=>{
            foreach(var c in cues) if(!doc.CueOrder.Contains(c.Wbid)) doc.CueOrder.Add(c.Wbid);
            // Finds a character by SourceKey or creates one. An existing match is returned
            // unchanged, which keeps repeated imports from duplicating or overwriting people.
            ProductionCharacter Character(string source,string name,string appearance="",string actor="",string image="")
            { var x=doc.Characters.FirstOrDefault(y=>y.SourceKey==source); if(x==null){x=new(){SourceKey=source,Name=name,Appearance=appearance,Actor=actor,PortraitRef=image};doc.Characters.Add(x);} return x; }
            foreach(var legacy in visuals.Document.Designs.Where(x=>!doc.ImportedSources.Contains("design:"+x.ScriptId))){
                // Within one design, people with the same name collapse to the first entry, and
                // names listed as deleted roles are skipped.
                foreach(var p in legacy.People.GroupBy(x=>x.Name).Select(x=>x.First()).Where(x=>!legacy.DeletedActorRoles.Contains(x.Name)))
                    Character(legacy.ScriptId+":"+p.Name,p.Name,p.Description,p.ActorName,p.ImageRef);
                doc.ImportedSources.Add("design:"+legacy.ScriptId);
            }
            if(!doc.ImportedSources.Contains("global-people"))
            {
                foreach(var old in visuals.Document.Characters)
                {
                    var duplicate=doc.Characters.Count(x=>x.Name==old.Name);
                    // Exactly one existing character with this name means the legacy person is
                    // merged into it. With zero or several matches it gets its own "legacy:" entry
                    // instead.
                    var c = duplicate==1 ? doc.Characters.Single(x=>x.Name==old.Name) : Character("legacy:"+old.Id,old.Name,old.Appearance,image:old.ImageRef);
                    // Only empty portrait or appearance fields are filled, so values already in
                    // the workflow win.
                    if(c.PortraitRef.Length==0)c.PortraitRef=old.ImageRef;if(c.Appearance.Length==0)c.Appearance=old.Appearance;
                }
                doc.ImportedSources.Add("global-people");
            }
            foreach(var script in scripts.Where(x=>!doc.ImportedSources.Contains("cast:"+x.Id))){
                foreach(var m in ScriptContextService.Cast(script.Metadata))Character(script.Id+":"+m.Name,m.Name,m.Description);
                doc.ImportedSources.Add("cast:"+script.Id);
            }
        });
        // Legacy designs are cleared only after Update has saved, so a failed import leaves them
        // for the next run.
        if(visuals.Document.Designs.Count>0){visuals.Document.Designs.Clear();visuals.Save();}
    }
    public ProfessionalChange? Effective(string cueId,DesignDiscipline discipline,CueCoreService core)
    {
        // Null is returned when the cue is absent from CueOrder or no longer live in core.
        var doc=Snapshot();var live=core.All(false).Select(x=>x.Wbid).ToHashSet();var index=doc.CueOrder.IndexOf(cueId);if(index<0||!live.Contains(cueId))return null;
        // The walk goes backward through the timeline, skipping cues that are not live. Example:
        // with CueOrder [A,B,C] and a Lighting change only on A, asking for C returns A's change
        // while A is live.
        for(int i=index;i>=0;i--) if(live.Contains(doc.CueOrder[i])){var row=doc.Changes.FirstOrDefault(x=>x.Discipline==discipline&&x.CueId==doc.CueOrder[i]);if(row!=null)return row;}
        return null;
    }
    public ProfessionalChange AddChange(string cueId,DesignDiscipline discipline)
    {
        // An existing change for the same cue and discipline is reused, which matches the
        // uniqueness rule in Validate. The captured id is then used to read it back from a fresh
        // snapshot.
        string id="";Update(doc=>{var old=doc.Changes.FirstOrDefault(x=>x.CueId==cueId&&x.Discipline==discipline);if(old!=null){id=old.Id;return;}var change=new ProfessionalChange{CueId=cueId,Discipline=discipline};doc.Changes.Add(change);id=change.Id;});
        return Snapshot().Changes.Single(x=>x.Id==id);
    }
    public string Context(string cueId,DesignDiscipline discipline,CueCoreService core)
    {
        var cue=core.Find(cueId)??throw new IOException("总Cue已删除。");if(cue.LifecycleStatus==CueLifecycleStatus.DELETED_PENDING)throw new IOException("总Cue已删除。");
        var doc=Snapshot();var own=Effective(cueId,discipline,core);var costume=Effective(cueId,DesignDiscipline.Costume,core);var scenery=Effective(cueId,DesignDiscipline.Scenery,core);
        // Characters always come from the Costume change. For the Costume discipline that is its
        // own effective change.
        var ids=(discipline==DesignDiscipline.Costume?own:costume)?.CharacterIds;var chars=doc.Characters.Where(x=>ids?.Contains(x.Id)==true).Select(x=>new{x.Id,x.Name,x.Actor,x.Appearance});
        // Work metadata is added only when scripts.json exists and the manifest has a Guid project
        // ID.
        object? work=null;var globals=Path.Combine(Root,"Scripts","scripts.json");if(File.Exists(globals)){var id=WorkbenchProjectService.ReadManifest(Root)?.ProjectId;if(id is Guid guid)work=ScriptProjectStore.Open(Root,guid).Snapshot().Scripts.FirstOrDefault(x=>x.Id==cue.ScriptId)?.Metadata;}
        return JsonSerializer.Serialize(new{workMetadata=work,discipline=discipline.ToString(),cue=cue.Wbid,cue.CueNumber,cue.Act,cue.Scene,cue.StoryTime,cue.Environment,cue.LocalName,cue.EventSummary,cue.ScriptText,cue.Notes,directorNotes=doc.DirectorNotes,characters=chars,
        scenery=discipline==DesignDiscipline.Scenery?null:new{scenery?.Name,scenery?.Space,scenery?.Description},
        costume=discipline==DesignDiscipline.Lighting?new{costume?.Name,costume?.Description}:null,priorOwn=own?.Description},Options);
    }
    public void SaveGenerated(string changeId,long revision,string imageRef,bool stale=false)
    {
        // The label marks the image as pending confirmation when the caller passes stale or the
        // change's revision no longer matches the one the generation started from.
        Update(doc=>{var row=doc.Changes.FirstOrDefault(x=>x.Id==changeId)??throw new IOException("专业变化已删除，结果未覆盖。");row.Images.Add(new(){ImageRef=imageRef,Label=!stale&&row.Revision==revision?"AI生成":"生成期间设计已变化 · 待确认"});});
    }
}
