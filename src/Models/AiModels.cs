/*
 * Plain data classes for the AI features, read and written as JSON. AiSettings holds separate
 * endpoint settings for text and for images. AiVisualDocument is the root of the design workbench
 * data: per-script design tables of people, set cue rows and costume cue rows, plus scene,
 * character and per-cue visuals. On construction, lists start empty, nested objects start as new
 * instances and strings start empty or at a fixed default. AiSceneContext is an immutable record
 * that describes the scene around one cue.
 */
namespace MA2Workbench.Models;

// ---------- AI 服务设置（ai-settings.json） ----------

/// <summary>一个 OpenAI 兼容服务：基础地址、模型与图片参数；密钥另存于凭据管理器。</summary>
public sealed class AiEndpointSettings
{
    /// <summary>
    /// Points at the public OpenAI API base by default; Model stays empty until one is chosen.
    /// </summary>
    public string BaseUrl { get; set; } = "https://api.openai.com/v1";
    public string Model { get; set; } = "";
    /// <summary>
    /// Kept as a single WxH text value rather than two numbers.
    /// </summary>
    public string Size { get; set; } = "1536x1024";
    /// <summary>"auto" 按地址与模型识别；"bailian" 强制百炼协议。</summary>
    public string ImageProtocol { get; set; } = "auto";
    public bool SupportsReferences { get; set; }
}

/// <summary>
/// Both endpoints start as new objects with the defaults above, so JSON that omits Text or Image
/// still yields a usable endpoint for each.
/// </summary>
public sealed class AiSettings
{
    public AiEndpointSettings Text { get; set; } = new();
    public AiEndpointSettings Image { get; set; } = new();
}

// ---------- AI 设计工作台（Scripts/AI/visuals.json） ----------

/// <summary>一个舞美 Cue 行：一种完整舞台视觉状态及其适用场次与事件。</summary>
public class AiSetPlan
{
    /// <summary>
    /// A fresh 32-digit hex GUID ("N" format, no hyphens) per new instance; a value loaded from
    /// JSON replaces it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Number { get; set; } = "";
    public string ChangePoint { get; set; } = "";
    public string Name { get; set; } = "";
    public string Onstage { get; set; } = "";
    public string Description { get; set; } = "";
    public string ApplicableScenes { get; set; } = "";
    public string ImageRef { get; set; } = "";
    /// <summary>设计板笔迹（base64）与底图引用。</summary>
    public string BoardStrokes { get; set; } = "";
    public string BoardBackground { get; set; } = "";
    /// <summary>
    /// These lists start empty, not null, and hold string keys; per AiSceneContext, a scene key is
    /// the Wbid of the scene's first cue.
    /// </summary>
    public List<string> SceneKeys { get; set; } = [];
    public List<string> CueKeys { get; set; } = [];
    public List<string> ImageHistory { get; set; } = [];
}

/// <summary>一个服化 Cue 行：某人物在所关联场次与事件中的服装妆发版本。</summary>
public sealed class AiCostumePlan : AiSetPlan
{
    /// <summary>
    /// Inherits every AiSetPlan member, Id and the key lists included, and adds only the character
    /// name.
    /// </summary>
    public string Character { get; set; } = "";
}

/// <summary>角色与演员：人物多视图设计资料。</summary>
public sealed class AiDesignPortrait
{
    public string Name { get; set; } = "";
    public string ActorName { get; set; } = "";
    public string Role { get; set; } = "";
    public string FixedTraits { get; set; } = "";
    public string Description { get; set; } = "";
    public string ImageRef { get; set; } = "";
}

/// <summary>一个剧本的设计表：人物、舞美 Cue 与服化 Cue。</summary>
public sealed class AiScriptDesign
{
    public string ScriptId { get; set; } = "";
    public List<AiDesignPortrait> People { get; set; } = [];
    public List<AiSetPlan> Sets { get; set; } = [];
    public List<AiCostumePlan> Costumes { get; set; } = [];
    public List<string> ReviewNotes { get; set; } = [];
    public List<string> DeletedActorRoles { get; set; } = [];
}

/// <summary>一个 Cue 所在的场：Key 为本场首个 Cue 的 Wbid；Cues 为本场全部 Cue 的 Wbid。</summary>
public sealed record AiSceneContext(string Key, string Label, string[] Characters, string? PreviousWbid, string ScriptId, string Wbid)
{
    /// <summary>
    /// Not a positional parameter, so it is set through an initializer and is an empty list when
    /// none is given.
    /// </summary>
    public IReadOnlyList<string> Cues { get; init; } = [];
}

public sealed class AiSceneVisual
{
    public string Key { get; set; } = "";
    public string Label { get; set; } = "";
    public string SetDescription { get; set; } = "";
    public string Costumes { get; set; } = "";
    public string ImageRef { get; set; } = "";
}

public sealed class AiCharacterVisual
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string Appearance { get; set; } = "";
    public string Costume { get; set; } = "";
    public string ImageRef { get; set; } = "";
}

public sealed class AiCueVisual
{
    public string Wbid { get; set; } = "";
    public string SceneKey { get; set; } = "";
    public string ImageRef { get; set; } = "";
    public string UserRequest { get; set; } = "";
    public bool UsePrevious { get; set; }
}

/// <summary>
/// Root object of the workbench data; all four lists start empty.
/// </summary>
public sealed class AiVisualDocument
{
    public List<AiScriptDesign> Designs { get; set; } = [];
    public List<AiSceneVisual> Scenes { get; set; } = [];
    public List<AiCharacterVisual> Characters { get; set; } = [];
    public List<AiCueVisual> Cues { get; set; } = [];
}
