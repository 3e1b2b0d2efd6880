/*
 * Defines the data kept for a show's shared workflow: one document holds cue order, characters,
 * director notes and a list of per-discipline changes. Each change refers to its cue and
 * characters by string ids rather than object references. It keeps image versions in two lists,
 * live and deleted, and names the adopted version by id. New objects get a fresh id, and image
 * versions also get a creation time, when constructed.
 */
namespace MA2Workbench.Models;

/// <summary>角色作为跨专业共同参考保存。</summary>
public sealed class ProductionCharacter
{
    /// <summary>
    /// Guid format "N" gives 32 hex digits without hyphens, so each new character starts with its
    /// own id; assigning Id replaces it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string Actor { get; set; } = "";
    public string Appearance { get; set; } = "";
    public string PortraitRef { get; set; } = "";
    public string SourceKey { get; set; } = "";
}

/// <summary>专业版本保留完整修改路径；采用哪一版由用户明确选择。</summary>
public sealed class DesignImageVersion
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string ImageRef { get; set; } = "";
    public string Label { get; set; } = "";
    /// <summary>
    /// Defaults to the UTC time at construction.
    /// </summary>
    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>一个 Cue 中一个专业的一项改动；图片和参考不会互相覆盖。</summary>
public sealed class ProfessionalChange
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string CueId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Space { get; set; } = "";
    public DesignDiscipline Discipline { get; set; }
    public string Description { get; set; } = "";
    public List<string> CharacterIds { get; set; } = new();
    public List<DesignImageVersion> Images { get; set; } = new();
    public List<DesignImageVersion> DeletedImages { get; set; } = new();
    public string AdoptedImageId { get; set; } = "";
    /// <summary>
    /// Only Images is searched, so an adopted id that is empty, unknown or now found only in
    /// DeletedImages yields an empty string. If ids repeat, the first match wins.
    /// </summary>
    public string AdoptedImageRef =>
        Images.FirstOrDefault(x => x.Id == AdoptedImageId)?.ImageRef ?? "";
    public List<string> ReferenceRefs { get; set; } = new();
    /// <summary>
    /// Starts at 1 for a new change; nothing in this class increments it.
    /// </summary>
    public long Revision { get; set; } = 1;
}

/// <summary>整场 Show 共用的本地工作台数据。</summary>
public sealed class ProductionWorkflowDocument
{
    public int FormatVersion { get; set; } = 1;
    public List<string> CueOrder { get; set; } = new();
    public List<ProductionCharacter> Characters { get; set; } = new();
    public string DirectorNotes { get; set; } = "";
    public List<ProfessionalChange> Changes { get; set; } = new();
    public Dictionary<string, bool> DisplayOptions { get; set; } = new();
    public List<string> ImportedSources { get; set; } = new();
}
