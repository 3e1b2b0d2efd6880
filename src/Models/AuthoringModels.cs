/*
 * Enumerations for design disciplines, task states, AI design targets, script workflow stages,
 * script sources, paragraph kinds, anchor placement, and the origin, sync state and lifecycle of
 * cues. None sets explicit values, so each member's number is its declaration position.
 */
using System.Text.Json.Serialization;

namespace MA2Workbench.Models;

/// <summary>
/// Scenery is 0, Costume 1 and Lighting 2; inserting or reordering members here or in any enum
/// below shifts these numbers.
/// </summary>
public enum DesignDiscipline
{
    Scenery,
    Costume,
    Lighting,
}

public enum DesignTaskState
{
    Waiting,
    Running,
    Completed,
    Failed,
    NeedsAttention,
}

public enum AiDesignTarget
{
    All,
    Scenery,
    Costume,
}

public enum ScriptWorkflowStage
{
    Design,
    Performance,
}

public enum ScriptSourceType
{
    DOCX,
    PDF,
    Blank,
    EventJson,
}

public enum ScriptParagraphKind
{
    Normal,
    StageDirection,
    Dialogue,
    Heading,
    Divider,
    Note,
}

public enum ScriptAnchorPosition
{
    BEFORE,
    AFTER,
}

public enum CueChangeSource
{
    SHOW_NEXA,
    MA2,
}

public enum CueSyncStatus
{
    SYNCED,
    PENDING,
    CONFLICT,
    ERROR,
}

public enum CueLifecycleStatus
{
    ACTIVE,
    DELETED_PENDING,
    RESTORED,
}
