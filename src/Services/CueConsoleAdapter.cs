/*
 * Declares the asynchronous console operations on cues: reading an executor, a sequence index or
 * one cue, and creating, moving, renaming, deleting or identifier-assigning cues. The creating and
 * identifier-assigning calls take a backup callback that receives a CueInfo. Moves, renames and
 * deletes take the cue's prior CueInfo instead of sequence and cue strings.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace MA2Workbench.Services;

public interface ICueConsoleAdapter
{
    Task<ExecutorPublishTarget> PreparePublishExecutorAsync(string executor, MA2Workbench.Models.CueCoreRecord firstCue, Func<CueInfo, Task> backup, CancellationToken ct = default);
    Task<CurrentCue> ReadPublishExecutorAsync(string executor, CancellationToken ct = default);
    Task<IReadOnlyList<SequenceCueIndexItem>> ReadSequenceIndexAsync(string sequence, CancellationToken ct = default);
    Task<CueInfo> ReadCueAsync(string sequence, string cue, CancellationToken ct = default);
    /// <summary>
    /// The expected selection and cue info default to null, so callers that have neither can leave
    /// them out.
    /// </summary>
    Task<CueInfo> AssignWbidAsync(string sequence, string cue, Func<CueInfo, Task> backup, CancellationToken ct = default, CurrentCue? expectedSelection = null, CueInfo? expectedInfo = null);
    Task<CueInfo> ReassignWbidAsync(CueInfo expected, string duplicateId, string replacementId, Func<CueInfo, Task> backup, CancellationToken ct = default);
    Task<CueInfo> CreateCueAsync(string sequence, string cue, string label, string wbid, Func<CueInfo, Task> backup, CancellationToken ct = default);
    Task<CueInfo> MoveCueAsync(CueInfo before, string targetCue, CancellationToken ct = default);
    Task<CueInfo> RenameCueAsync(CueInfo before, string label, CancellationToken ct = default);
    Task DeleteCueAsync(CueInfo before, CancellationToken ct = default);
}
