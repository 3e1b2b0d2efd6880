/*
 * Holds the AI visual document stored at Scripts/AI/visuals.json under a project root, and builds
 * the inputs for a cue image. Resolve places a cue in its scene. Scene, Character and EnsurePeople
 * find or add entries in memory, and only Save writes them to disk. References and Prompt turn a
 * resolved context into image paths and prompt text, preferring a script's design plans.
 */
namespace MA2Workbench.Services;

using System.IO;
using System.Linq;
using System.Text.Json;
using MA2Workbench.Models;

public sealed class AiVisualStore
{
    private readonly string _path;
    public string Root { get; }
    public AiVisualDocument Document { get; }
    public AiVisualStore(string root)
    {
        Root = Path.GetFullPath(root);
        _path = Path.Combine(Root, "Scripts", "AI", "visuals.json");
        // A missing file or a JSON null starts an empty document; malformed JSON throws.
        Document = File.Exists(_path) ? JsonSerializer.Deserialize<AiVisualDocument>(File.ReadAllText(_path)) ?? new() : new();
    }
    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // Writing to a .tmp file and then moving it over the target means a failed write leaves
        // the previous visuals.json intact.
        var temp = _path + ".tmp"; File.WriteAllText(temp, JsonSerializer.Serialize(Document, new JsonSerializerOptions { WriteIndented = true })); File.Move(temp, _path, true);
    }
    /// <summary>
    /// Walks the cues in order. A blank act or scene inherits the last one seen, so only a real
    /// change starts a new scene, whose key is its first cue's Wbid.
    /// </summary>
    public static AiSceneContext Resolve(IReadOnlyList<CueCoreRecord> ordered, string wbid)
    {
        string sceneKey = "", actName = "", scene = "";
        string[] people = [];
        string? previous = null;
        AiSceneContext? found = null; var cues = new List<string>();
        foreach (var cue in ordered)
        {
            var a = string.IsNullOrWhiteSpace(cue.Act) ? actName : cue.Act;
            var s = string.IsNullOrWhiteSpace(cue.Scene) ? scene : cue.Scene;
            // After the target is found, the next scene change ends the walk. Clearing previous
            // means the first cue of a scene gets no previous cue.
            if (sceneKey.Length == 0 || a != actName || s != scene) { if (found != null) break; sceneKey = cue.Wbid; previous = null; cues = []; }
            actName = a; scene = s; cues.Add(cue.Wbid);
            // The latest non-empty character list carries forward to later cues; the text form is
            // split on 、, comma and full-width comma.
            if (cue.CharacterNames.Count > 0) people = [.. cue.CharacterNames];
            else if (cue.Characters.Length > 0) people = cue.Characters.Split(['、', ',', '，'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // Cues holds the same list, which keeps growing after the match, so the context ends
            // up listing every cue of the scene, not just those up to the target.
            if (cue.Wbid == wbid) { var label = string.Join("／", new[] { actName, scene }.Where(x => x.Length > 0)); found = new(sceneKey, string.IsNullOrEmpty(label) ? "未分幕／未分场" : label, people, previous, cue.ScriptId, cue.Wbid) { Cues = cues }; }
            previous = cue.Wbid;
        }
        return found ?? throw new InvalidOperationException("当前 Cue 已不在剧本中。");
    }
    public AiSceneVisual Scene(AiSceneContext context)
    {
        // Adds a scene entry when none exists, so References and Prompt also change Document.
        var scene = Document.Scenes.FirstOrDefault(x => x.Key == context.Key);
        if (scene == null) { scene = new() { Key = context.Key, Label = context.Label }; Document.Scenes.Add(scene); }
        return scene;
    }
    public string? SceneImage(AiSceneContext context) => Document.Scenes.FirstOrDefault(x => x.Key == context.Key)?.ImageRef is { Length: > 0 } image ? image : null;
    public AiCharacterVisual Character(AiSceneContext context, string name)
    {
        var person = Document.Characters.FirstOrDefault(x => x.Name == name);
        if (person == null) { person = new() { Name = name }; Document.Characters.Add(person); }
        return person;
    }
    public void EnsurePeople(IEnumerable<string> names)
    {
        foreach (var name in names.Distinct())
            if (!Document.Characters.Any(x => x.Name == name))
                Document.Characters.Add(new() { Name = name });
    }
    public string[] References(AiSceneContext context, bool previous, IReadOnlyList<CueCoreRecord>? ordered = null)
    {
        // Default references are the images of the scene's characters, then the scene image,
        // skipping empty refs.
        var references = Document.Characters.Where(x => context.Characters.Contains(x.Name)).Select(x => x.ImageRef).Where(x => x.Length > 0).ToList();
        var scene = Scene(context); if (scene.ImageRef.Length > 0) references.Add(scene.ImageRef);
        var design = Document.Designs.FirstOrDefault(x => x.ScriptId == context.ScriptId);
        // A script design with any sets, costumes or people images replaces the defaults with its
        // matching people, sets and costumes; the scene image comes back only when none of them
        // match.
        if (design != null && (design.Sets.Count > 0 || design.Costumes.Count > 0 || design.People.Any(x => x.ImageRef.Length > 0)))
        {
            references.Clear();
            references.AddRange(design.People.Where(x => context.Characters.Contains(x.Name) && x.ImageRef.Length > 0).Select(x => x.ImageRef));
            references.AddRange(design.Sets.Where(x => AiDesignService.Applies(x, context) && x.ImageRef.Length > 0).Select(x => x.ImageRef));
            references.AddRange(design.Costumes.Where(x => AiDesignService.Applies(x, context) && context.Characters.Contains(x.Character) && x.ImageRef.Length > 0).Select(x => x.ImageRef));
            if (references.Count == 0 && scene.ImageRef.Length > 0) references.Add(scene.ImageRef);
        }
        if (previous && context.PreviousWbid != null)
        {
            // The previous cue's image is added only when there is no design or no ordered list,
            // or when the same design sets apply to both cues in the same order.
            if (design == null || ordered == null || design.Sets.Where(x => AiDesignService.Applies(x, context)).Select(x => x.Id).SequenceEqual(design.Sets.Where(x => AiDesignService.Applies(x, Resolve(ordered, context.PreviousWbid))).Select(x => x.Id)))
            {
                var cue = Document.Cues.FirstOrDefault(x => x.Wbid == context.PreviousWbid && x.SceneKey == context.Key);
                // Falls back to the previous record's first prompt image when this scene has no
                // stored image for that cue.
                if (cue != null && cue.ImageRef.Length > 0) references.Add(cue.ImageRef);
                else { var image = ordered?.FirstOrDefault(x => x.Wbid == context.PreviousWbid)?.PromptImageRefs.FirstOrDefault(); if (image?.Length > 0) references.Add(image); }
            }
        }
        var store = new CueImageAssetStore(Root); return references.Distinct().Select(store.FullPath).ToArray();
    }
    public string Prompt(CueCoreRecord cue, AiSceneContext context, string changes)
    {
        var scene = Scene(context);
        var characters = Document.Characters.Where(x => context.Characters.Contains(x.Name)).Select(x => $"人物身份 {x.Name}：{x.Appearance}；默认服装：{x.Costume}");
        var design = Document.Designs.FirstOrDefault(x => x.ScriptId == context.ScriptId);
        // The design section appears only when the script has a design, and it comes before the
        // fixed instructions and scene details.
        var plans = design == null ? "" : "\n设计师保存的共用方案（优先于默认资料）：\n" + string.Join("\n", design.People.Where(x => context.Characters.Contains(x.Name)).Select(x => $"人物 {x.Name}" + (x.ActorName.Length > 0 ? $"；演员 {x.ActorName}" : "") + $"：{x.Description}")) + "\n" + string.Join("\n", design.Sets.Where(x => AiDesignService.Applies(x, context)).Select(x => $"舞美 {x.Name}；变化点：{x.ChangePoint}；台上景物：{x.Onstage}：{x.Description}")) + "\n" + string.Join("\n", design.Costumes.Where(x => AiDesignService.Applies(x, context) && context.Characters.Contains(x.Character)).Select(x => $"服化 {x.Character} · {x.Name}：{x.Description}"));
        return $"{plans}\n绘制舞台演出效果图。所有参考仅用于当前剧本的设计；保持人物身份和外貌一致。同一场景保持舞美布局、服装与造型，仅按本 Cue 改变动作、站位、灯光和气氛。换场不改变人物身份，以本场舞美与服装说明为准。\n场景：{context.Label}\n" + string.Join("\n", characters) + $"\n本场舞美：{scene.SetDescription}\n本场服装与妆发：{scene.Costumes}\nCue：{cue.LocalName}\n事件：{cue.EventSummary}\n原文：{cue.ScriptText}\n本次变化与用户要求：{changes}\n不要添加文字、水印、Cue编号。";
    }
}
