/*
 * Holds a script project as one versioned document with scripts, anchors, and two lists that share
 * one record type: cue columns and cue header fields.
 */
namespace MA2Workbench.Models;

public sealed class ScriptProjectDocument
{
    public int FormatVersion { get; set; } = 1;
    public Guid ProjectId { get; set; }
    public DateTimeOffset UpdatedUtc { get; set; } = DateTimeOffset.UtcNow;
    public List<ScriptDocumentRecord> Scripts { get; set; } = new();
    public List<ScriptAnchorRecord> Anchors { get; set; } = new();
    public List<ScriptCueColumnRecord> CueColumns { get; set; } = new();
    public List<ScriptCueColumnRecord> CueHeaderFields { get; set; } = new();
}
