/*
 * Plain data models for saved connection settings, a per-project cue document, the drawing boards
 * attached to cues, design-area entries and fixture library files. The types hold no logic:
 * property initializers supply the defaults, and the JSON deserializer keeps those defaults for
 * any field missing from the input. A CueCoreDocument owns its CueCoreRecord entries by key, and
 * each record owns its boards and their shapes. The two Extensions dictionaries hold unrecognised
 * JSON members as raw JsonElement values, so those members can be written back without a matching
 * typed property.
 */
using System.Text.Json;

namespace MA2Workbench.Models;

public sealed class ConnectionSettings
{
    public string Host { get; set; } = "192.168.0.10";
    public int Port { get; set; } = 30000;
    public string LocalAddress { get; set; } = "";
    public string MonitorLocalAddress { get; set; } = "";
    public string Username { get; set; } = "administrator";
    public string CuePromptFile { get; set; } = "";
    public string ProjectRoot { get; set; } = "";
    /// <summary>
    /// These lists start empty rather than null, so code reading settings that lack these fields
    /// can enumerate them directly.
    /// </summary>
    public List<string> RecentProjectRoots { get; set; } = [];
    public List<NetworkProfile> NetworkProfiles { get; set; } = [];
    public List<SavedNetworkDevice> SavedNetworkDevices { get; set; } = [];
}

// ---------- Cue 核心记录 ----------

/// <summary>
/// 一条效果（cue）的最小跨平台可编辑核心：身份、名称、状态、Prompt / Notes / 引用关系、
/// 板画摘要、更新时间戳、Lifecycle Status，以及不过滤不重排的原始扩展字段。
/// </summary>
public sealed class CueCoreRecord
{
    public Guid ProjectId { get; set; }
    public string Wbid { get; set; } = "";
    public string CueNumber { get; set; } = "";
    public string CueName { get; set; } = "";
    public string LocalName { get; set; } = "";
    /// <summary>PC 本地确认的名称（对应旧版 ConsoleNameManual）；MA2 同步可覆盖 CueName，
    /// 不得清除此标记。</summary>
    public bool ConsoleNameManual { get; set; }
    public string Info { get; set; } = "";
    public string PromptText { get; set; } = "";
    /// <summary>Prompt 的富文本 RTF 源；为真源而非纯投影。<c>null</c> 表示无已存 RTF，
    /// 载入时按需派生一次。</summary>
    public string? PromptRtf { get; set; }
    public string PromptNext { get; set; } = "";
    public List<string> PromptImageRefs { get; set; } = [];
    /// <summary>删除图片可作用于预览/画板，但真实文件进入回收站直到保存。</summary>
    public List<string> RecycledImageRefs { get; set; } = [];
    public List<CueBoardRecord> CueBoards { get; set; } = [];
    public List<CueBoardRecord> RecycledBoards { get; set; } = [];
    public string Notes { get; set; } = "";
    public string StoryTime { get; set; } = "";
    public string Environment { get; set; } = "";
    public string Characters { get; set; } = "";
    public string EventSummary { get; set; } = "";
    public List<string> CharacterNames { get; set; } = [];
    public string Act { get; set; } = "";
    public string Scene { get; set; } = "";
    public string ScriptText { get; set; } = "";
    public string CueType { get; set; } = "LQ";
    public string ColorTag { get; set; } = "青色";
    public string DesignNotes { get; set; } = "";
    public string ScriptId { get; set; } = "";
    public string ScriptAnchorId { get; set; } = "";
    public CueSyncStatus SyncStatus { get; set; } = CueSyncStatus.PENDING;
    /// <summary>
    /// Both timestamps default to the moment the object is constructed, so a record built in code
    /// starts with equal created and modified times; values read from JSON overwrite them.
    /// </summary>
    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset ModifiedUtc { get; set; } = DateTimeOffset.UtcNow;
    public CueChangeSource Source { get; set; } = CueChangeSource.MA2;
    /// <summary>
    /// A new record starts at revision 1, not 0.
    /// </summary>
    public long Revision { get; set; } = 1;
    public string SequenceId { get; set; } = "";
    public string SequenceNumber { get; set; } = "";
    /// <summary>
    /// Unlike most fields here it has no initializer, so it takes the enum's zero value unless the
    /// JSON supplies one.
    /// </summary>
    public CueLifecycleStatus LifecycleStatus { get; set; }
    public DateTimeOffset? LastSyncedUtc { get; set; }
    public DateTimeOffset? DeletedUtc { get; set; }
    /// <summary>未登记的 cue 顶层字段/属性，按序列化时原状写回、不过滤不重排。</summary>
    public Dictionary<string, JsonElement> Extensions { get; set; } = new(StringComparer.Ordinal);
}

public sealed class CueBoardRecord
{
    /// <summary>
    /// Each new instance gets a fresh GUID in "N" format, which is 32 hex digits with no hyphens; a
    /// deserialized Id replaces it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "新画板";
    public string BackgroundImageRef { get; set; } = "";
    public string StrokesIsf { get; set; } = "";
    public List<CueBoardShapeRecord> Shapes { get; set; } = [];
    public DateTimeOffset ModifiedUtc { get; set; } = DateTimeOffset.UtcNow;
}

public sealed class CueBoardShapeRecord
{
    /// <summary>
    /// The shape is stored as two endpoints (X1,Y1) and (X2,Y2), with Kind defaulting to "Line".
    /// </summary>
    public string Kind { get; set; } = "Line";
    public double X1 { get; set; }
    public double Y1 { get; set; }
    public double X2 { get; set; }
    public double Y2 { get; set; }
    public string Color { get; set; } = "#FFFFFF";
    public double Thickness { get; set; } = 4;
    public string Text { get; set; } = "";
}

/// <summary>效果核心文档根：一个项目的 cue 记录字典加 tombstone 序。</summary>
public sealed class CueCoreDocument
{
    public Guid ProjectId { get; set; }
    public int FormatVersion { get; set; } = 1;
    public DateTimeOffset UpdatedUtc { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// Populate makes the deserializer fill the dictionary created by the initializer instead of
    /// replacing it. That keeps the OrdinalIgnoreCase comparer after loading, so "A1" and "a1"
    /// resolve to one cue. Without Populate the loaded dictionary would use the default
    /// case-sensitive comparer.
    /// </summary>
    [System.Text.Json.Serialization.JsonObjectCreationHandling(System.Text.Json.Serialization.JsonObjectCreationHandling.Populate)]
    public Dictionary<string, CueCoreRecord> Cues { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<string> TombstoneOrder { get; set; } = [];
    /// <summary>未登记的根级顶层字段/属性，按序列化时原状写回、不过滤不重排。</summary>
    public Dictionary<string, JsonElement> Extensions { get; set; } = new(StringComparer.Ordinal);
}

// ---------- 设计工作台 ----------

/// <summary>设计事件：一个 15 字符 AI 设计区条目（AiSceneEvent）。</summary>
public sealed record AiDesignEvent(string Key, string Name, string Text);

/// <summary>设计场景小节：一个 50 字符 AI 设计区条目（AiSceneSummary）。</summary>
public sealed record AiDesignScene(string Key, string Label, string[] People, string Environment, string Text)
{
    /// <summary>
    /// Events defaults to an empty array and can be set only in an object initializer. Record
    /// equality compares the People and Events array references, not their contents, so two scenes
    /// with equal but separately built arrays are unequal.
    /// </summary>
    public AiDesignEvent[] Events { get; init; } = Array.Empty<AiDesignEvent>();
}

// ---------- 器材库 ----------

/// <summary>一个可导入的 .xml 器材文件及其解析/版本校准信息。</summary>
public sealed record FixtureLibraryInfo(
    string FilePath,
    string FileName,
    string FileType,
    string LongName,
    string ShortName,
    string Manufacturer,
    string ShortManufacturer,
    string Mode,
    int DmxFootprint,
    int Instances,
    string Compatibility,
    string XmlVersion,
    string TransferXmlVersion,
    bool VersionAdjusted,
    long FileSize,
    string Sha256);
