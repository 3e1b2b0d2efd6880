/*
 * Implements ICueConsoleAdapter by forwarding each call to one CueMonitorService; the adapter
 * holds no state besides that service. Some names differ between the two: ReadCueAsync maps to
 * ReadInfoAsync, AssignWbidAsync to WriteIdAsync and ReassignWbidAsync to
 * ReassignDuplicateWbidAsync.
 */
using MA2Workbench.Models;

namespace MA2Workbench.Services;

/// <summary>The grandMA2 console as Cue Core's console: each call goes to the CueMonitorService call of the same job.</summary>
public sealed class Ma2CueAdapter : ICueConsoleAdapter
{
    private readonly CueMonitorService _service;
    public Ma2CueAdapter(CueMonitorService service) => _service = service;

    /// <summary>
    /// The backup callback is handed to the service unchanged; when and whether it runs is up to
    /// the service.
    /// </summary>
    public Task<ExecutorPublishTarget> PreparePublishExecutorAsync(string executor, CueCoreRecord firstCue, Func<CueInfo, Task> backup, CancellationToken ct = default) =>
        _service.PreparePublishExecutorAsync(executor, firstCue, backup, ct);
    public Task<CurrentCue> ReadPublishExecutorAsync(string executor, CancellationToken ct = default) => _service.ReadPublishExecutorAsync(executor, ct);
    public Task<IReadOnlyList<SequenceCueIndexItem>> ReadSequenceIndexAsync(string sequence, CancellationToken ct = default) => _service.ReadSequenceIndexAsync(sequence, ct);
    public Task<CueInfo> ReadCueAsync(string sequence, string cue, CancellationToken ct = default) => _service.ReadInfoAsync(sequence, cue, ct);
    public Task<CueInfo> AssignWbidAsync(string sequence, string cue, Func<CueInfo, Task> backup, CancellationToken ct = default, CurrentCue? expectedSelection = null, CueInfo? expectedInfo = null) =>
        _service.WriteIdAsync(sequence, cue, backup, unique: true, ct, expectedSelection, expectedInfo);
    public Task<CueInfo> ReassignWbidAsync(CueInfo expected, string duplicateId, string replacementId, Func<CueInfo, Task> backup, CancellationToken ct = default) =>
        _service.ReassignDuplicateWbidAsync(expected, duplicateId, replacementId, backup, ct);
    public Task<CueInfo> CreateCueAsync(string sequence, string cue, string label, string wbid, Func<CueInfo, Task> backup, CancellationToken ct = default) =>
        _service.CreateCueAsync(sequence, cue, label, wbid, backup, ct);
    /// <summary>
    /// Move, rename and delete take the CueInfo the caller read beforehand, pass it through as is,
    /// and take no backup callback.
    /// </summary>
    public Task<CueInfo> MoveCueAsync(CueInfo before, string targetCue, CancellationToken ct = default) => _service.MoveCueAsync(before, targetCue, ct);
    public Task<CueInfo> RenameCueAsync(CueInfo before, string label, CancellationToken ct = default) => _service.RenameCueAsync(before, label, ct);
    public Task DeleteCueAsync(CueInfo before, CancellationToken ct = default) => _service.DeleteCueAsync(before, ct);
}
