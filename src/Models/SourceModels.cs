/*
 * Serializable records describing an imported script: the document with its metadata, its sections
 * and paragraphs, cue column settings, and anchors that point into a paragraph. Records refer to
 * each other by string Id rather than by object reference, for example a paragraph's SectionId or
 * an anchor's ScriptId, SectionId and ParagraphId. Properties marked with JsonStringEnumConverter
 * are written as enum names rather than numbers.
 */
using System.ComponentModel;
using System.Linq;
using System.Text.Json.Serialization;
using MA2Workbench.Core;

namespace MA2Workbench.Models;

public sealed class ScriptDocumentRecord
{
    /// <summary>
    /// New Ids are a GUID in N format, uppercased: 32 hexadecimal digits without hyphens, the same
    /// form the other records use.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N").ToUpperInvariant();
    public string Name { get; set; } = "";
    /// <summary>
    /// Values stay as raw JsonElement, so metadata of any JSON shape can be kept without a fixed
    /// schema.
    /// </summary>
    public Dictionary<string, System.Text.Json.JsonElement> Metadata { get; set; } = [];
    public string SourceHash { get; set; } = "";
    public string SequenceNumber { get; set; } = "";
    public string SourceFileName { get; set; } = "";
    public string ProjectSourcePath { get; set; } = "";
    [JsonConverter(typeof(JsonStringEnumConverter))] public ScriptWorkflowStage? WorkflowStage { get; set; }
    public DateTimeOffset? PublishedUtc { get; set; }
    [JsonConverter(typeof(JsonStringEnumConverter))] public ScriptSourceType SourceType { get; set; }
    public bool IsScannedPdf { get; set; }
    public DateTimeOffset ImportedUtc { get; set; } = DateTimeOffset.UtcNow;
    public List<ScriptSectionRecord> Sections { get; set; } = [];
    public List<ScriptParagraphRecord> Paragraphs { get; set; } = [];
    /// <summary>
    /// The default dictionary compares keys ordinally ignoring case, so AB and ab address the same
    /// height.
    /// </summary>
    public Dictionary<string, double> CueBoxHeights { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

public sealed class ScriptSectionRecord
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N").ToUpperInvariant();
    public string Title { get; set; } = "";
    public string? ParentId { get; set; }
    [JsonIgnore]
    public string DisplayTitle => Title
        .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
        .FirstOrDefault()?.Trim() ?? "";
    public int Level { get; set; }
    public string ParagraphId { get; set; } = "";
}

public sealed class ScriptParagraphRecord
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N").ToUpperInvariant();
    public string SectionId { get; set; } = "";
    public int Order { get; set; }
    public string Text { get; set; } = "";
    public string Rtf { get; set; } = "";
    public int? Page { get; set; }
    public double FontSize { get; set; }
    public bool IsHeading { get; set; }
    [JsonConverter(typeof(JsonStringEnumConverter))] public ScriptParagraphKind Kind { get; set; }
    public string CueWbid { get; set; } = "";
}

public sealed class ScriptCueColumnRecord
{
    public int Order { get; set; }
    public string FieldKey { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public bool IsVisible { get; set; } = true;
}
public sealed class ScriptAnchorRecord
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N").ToUpperInvariant();
    public string ScriptId { get; set; } = "";
    public string SectionId { get; set; } = "";
    public string ParagraphId { get; set; } = "";
    [JsonConverter(typeof(JsonStringEnumConverter))] public ScriptAnchorPosition Position { get; set; } = ScriptAnchorPosition.AFTER;
    public int CharacterOffset { get; set; } = -1;
    public string Context { get; set; } = "";
    public string Wbid { get; set; } = "";
}
