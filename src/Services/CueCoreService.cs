/*
 * Holds the project's cue records in a CueCoreStore and provides every read and edit on them.
 * Reads go through _store.Snapshot(). Each change runs as a callback passed to _store.Update,
 * which mutates the document's Cues dictionary and its TombstoneOrder list. Most edits end with
 * Touch, which sets the change source and sync status, stamps ModifiedUtc and increments Revision.
 * Deletion is soft: records become DELETED_PENDING and are queued in TombstoneOrder, and once that
 * queue grows past TombstoneLimit the oldest ids are removed from Cues outright.
 */
using System.Text.Json;
using MA2Workbench.Models;

namespace MA2Workbench.Services;

public sealed class CueCoreService
{
    /// <summary>
    /// Caps the number of ids kept in TombstoneOrder. MarkDeleted and MarkMissing evict from the
    /// front once the list is longer than this, so a 51st tombstone permanently removes the oldest
    /// record from Cues.
    /// </summary>
    public const int TombstoneLimit = 50;
    private readonly CueCoreStore _store;

    public string FilePath => _store.FilePath;
    /// <summary>
    /// Read from the store's live document rather than a snapshot. NewRecord stamps this value into
    /// every record it creates.
    /// </summary>
    public Guid ProjectId => _store.Document.ProjectId;
    /// <summary>
    /// Subscribing here subscribes directly on the store's Changed event, so handlers fire for
    /// every store update, not only those made through this service.
    /// </summary>
    public event Action Changed { add => _store.Changed += value; remove => _store.Changed -= value; }
    public CueCoreService(CueCoreStore store) => _store = store;

    public CueCoreRecord? Find(string wbid)
    {
        // Blank or whitespace ids return null without touching the store.
        if (string.IsNullOrWhiteSpace(wbid)) return null;
        return _store.Snapshot().Cues.TryGetValue(wbid, out var cue) ? cue : null;
    }

    /// <summary>
    /// Sequence numbers are matched with ordinal string equality, and soft-deleted cues are
    /// skipped. Cue numbers sort as invariant decimals that allow only a decimal point, so "1.5"
    /// &lt; "2" &lt; "10". A value with a sign, spaces or letters, such as "-1" or " 3", parses to
    /// nothing and sorts last through decimal.MaxValue.
    /// </summary>
    public IReadOnlyList<CueCoreRecord> ActiveInSequence(string sequence) => _store.Snapshot().Cues.Values
        .Where(cue => cue.SequenceNumber == sequence
            && cue.LifecycleStatus != CueLifecycleStatus.DELETED_PENDING)
        .OrderBy(cue => decimal.TryParse(cue.CueNumber,
            System.Globalization.NumberStyles.AllowDecimalPoint,
            System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : decimal.MaxValue).ToArray();

    /// <summary>
    /// Sorts by sequence parsed as an int, so "2" comes before "10", and blank sequences ("") sort
    /// last via int.MaxValue. Within a sequence the cue-number ordering is the same as in
    /// ActiveInSequence. Deleted cues appear only when includeDeleted is true.
    /// </summary>
    public IReadOnlyList<CueCoreRecord> All(bool includeDeleted = false) => _store.Snapshot().Cues.Values
        .Where(cue => includeDeleted || cue.LifecycleStatus != CueLifecycleStatus.DELETED_PENDING)
        .OrderBy(cue => int.TryParse(cue.SequenceNumber, out var n) ? n : int.MaxValue)
        .ThenBy(cue => decimal.TryParse(cue.CueNumber,
            System.Globalization.NumberStyles.AllowDecimalPoint,
            System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : decimal.MaxValue).ToArray();

    public void ImportLegacyPrompts(IEnumerable<KeyValuePair<string, CuePrompt>> prompts)
    {
        // Materialises the input once, so an empty source returns before any store update happens.
        var values = prompts.ToArray();
        if (values.Length == 0) return;
        _store.Update(document =>
        {
            foreach (var (wbid, prompt) in values)
            {
                // A prompt for an unknown WBID creates a fresh PENDING record to hold it.
                if (!document.Cues.TryGetValue(wbid, out var cue))
                {
                    cue = NewRecord(wbid, CueChangeSource.SHOW_NEXA);
                    document.Cues[wbid] = cue;
                }
                // Import only fills gaps: a cue that already has non-blank text or RTF keeps it.
                // For a duplicate key, a later entry is therefore skipped once an earlier one has
                // written non-blank text or RTF.
                if (!string.IsNullOrWhiteSpace(cue.PromptText) || !string.IsNullOrWhiteSpace(cue.PromptRtf))
                    continue;
                cue.PromptText = prompt.Text;
                cue.PromptNext = prompt.Next;
                cue.PromptRtf = prompt.Rtf;
                // Passing the cue's current SyncStatus means importing prompts never changes its
                // sync state.
                Touch(cue, CueChangeSource.SHOW_NEXA, cue.SyncStatus);
            }
        });
    }

    /// <summary>
    /// Console data is recorded with source MA2 and by default counts as SYNCED.
    /// </summary>
    public CueCoreRecord UpsertFromMa2(CueInfo info, CueSyncStatus syncStatus = CueSyncStatus.SYNCED)
        => Upsert(info, CueChangeSource.MA2, syncStatus);

    public CueCoreRecord ConfirmFromShowNexa(CueInfo info)
        => Upsert(info, CueChangeSource.SHOW_NEXA, CueSyncStatus.SYNCED);

    /// <summary>
    /// The WBID is resolved before the update, so info without exactly one valid WBID throws
    /// without changing the store. result is assigned inside the callback and is only non-null if
    /// Update runs that callback.
    /// </summary>
    private CueCoreRecord Upsert(CueInfo info, CueChangeSource source, CueSyncStatus syncStatus)
    {
        var id = UniqueWbid(info);
        CueCoreRecord result = null!;
        _store.Update(document =>
        {
            if (!document.Cues.TryGetValue(id, out var cue))
            {
                cue = NewRecord(id, source);
                document.Cues[id] = cue;
            }
            // Identity fields are always overwritten from info, while prompt, notes and media
            // fields are left untouched.
            cue.SequenceNumber = info.Sequence;
            cue.SequenceId = info.SequenceName;
            cue.CueNumber = info.Cue;
            cue.CueName = info.Name;
            cue.Info = info.Info;
            // A cue that was DELETED_PENDING becomes RESTORED. Any other state, including an
            // earlier RESTORED, becomes ACTIVE.
            cue.LifecycleStatus = cue.LifecycleStatus == CueLifecycleStatus.DELETED_PENDING
                ? CueLifecycleStatus.RESTORED : CueLifecycleStatus.ACTIVE;
            cue.DeletedUtc = null;
            // Reviving a cue removes its tombstone, compared ignoring case, so a later eviction
            // cannot delete it.
            document.TombstoneOrder.RemoveAll(value => value.Equals(id, StringComparison.OrdinalIgnoreCase));
            Touch(cue, source, syncStatus);
            // LastSyncedUtc moves only when the new status is SYNCED. Other statuses keep the
            // previous stamp.
            cue.LastSyncedUtc = syncStatus == CueSyncStatus.SYNCED
                ? DateTimeOffset.UtcNow : cue.LastSyncedUtc;
            result = cue;
        });
        return result;
    }

    /// <summary>
    /// Unlike ImportLegacyPrompts, this overwrites any existing prompt. It creates the record if
    /// the WBID is unknown.
    /// </summary>
    public void SavePrompt(string wbid, CuePrompt prompt)
    {
        _store.Update(document =>
        {
            if (!document.Cues.TryGetValue(wbid, out var cue))
            {
                cue = NewRecord(wbid, CueChangeSource.SHOW_NEXA);
                document.Cues[wbid] = cue;
            }
            cue.PromptText = prompt.Text;
            cue.PromptNext = prompt.Next;
            cue.PromptRtf = prompt.Rtf;
            Touch(cue, CueChangeSource.SHOW_NEXA, cue.SyncStatus);
        });
    }

    /// <summary>
    /// Inputs are normalised through CueProtocol before the update. An existing WBID throws, so
    /// this never overwrites a record.
    /// </summary>
    public CueCoreRecord CreatePending(string wbid, string sequence, string cueNumber, string cueName)
    {
        sequence = CueProtocol.Sequence(sequence);
        cueNumber = CueProtocol.Cue(cueNumber);
        cueName = CueProtocol.CueLabel(cueName);
        CueCoreRecord result = null!;
        _store.Update(document =>
        {
            if (document.Cues.ContainsKey(wbid))
                throw new InvalidOperationException("WBID 已存在于 Cue Core。");
            result = NewRecord(wbid, CueChangeSource.SHOW_NEXA);
            result.SequenceNumber = sequence;
            result.CueNumber = cueNumber;
            result.CueName = cueName;
            result.SyncStatus = CueSyncStatus.PENDING;
            document.Cues[wbid] = result;
        });
        return result;
    }


    /// <summary>
    /// The new id is a GUID in "N" format (32 hex digits, no hyphens), converted to upper case.
    /// </summary>
    public CueCoreRecord CreateLocalPending(string sequence, string cueNumber, string cueName)
        => CreatePending(Guid.NewGuid().ToString("N").ToUpperInvariant(), sequence, cueNumber, cueName);

    /// <summary>
    /// Creates a record with no sequence assigned, keyed by a fresh upper-case GUID. It returns the
    /// record by looking it up again through Find rather than by capturing it from the callback.
    /// </summary>
    public CueCoreRecord CreateDesignCue(string cueNumber, string cueName)
    {
        cueNumber = CueProtocol.Cue(cueNumber);
        cueName = CueProtocol.CueLabel(cueName);
        var id = Guid.NewGuid().ToString("N").ToUpperInvariant();
        _store.Update(document =>
        {
            var cue = NewRecord(id, CueChangeSource.SHOW_NEXA);
            cue.CueNumber = cueNumber; cue.CueName = cueName; document.Cues.Add(id, cue);
        });
        return Find(id)!;
    }

    /// <summary>
    /// Records are stored as given, without Touch, so their source, status and Revision are kept.
    /// Only ProjectId is overwritten. The duplicate check runs cue by cue, so a clash later in the
    /// list throws after earlier cues are already in document.Cues. A WBID repeated within the list
    /// is caught too.
    /// </summary>
    public void AddEventImport(IReadOnlyList<CueCoreRecord> cues)
    {
        _store.Update(document =>
        {
            foreach (var cue in cues)
            {
                if (document.Cues.ContainsKey(cue.Wbid)) throw new InvalidOperationException("导入内部ID重复。");
                cue.ProjectId = document.ProjectId;
                document.Cues.Add(cue.Wbid, cue);
            }
        });
    }

    /// <summary>
    /// Removes only listed ids that still belong to scriptId and whose SequenceNumber is exactly
    /// "". A cue that has since been bound to a sequence is kept, and unknown ids are ignored.
    /// </summary>
    public void RollbackEventImport(string scriptId, IReadOnlyCollection<string> ids)
    {
        _store.Update(document =>
        {
            foreach (var id in ids)
                if (document.Cues.TryGetValue(id, out var cue) && cue.ScriptId == scriptId
                    && cue.SequenceNumber == "")
                    document.Cues.Remove(id);
        });
    }

    public void UnbindDesignScriptCues(string scriptId, bool includeSynced = false)
    {
        // Returns without calling Update when no non-deleted cue of this script is bound to a
        // sequence. SYNCED cues count toward this only when includeSynced is true.
        if (All().All(x => x.ScriptId != scriptId || string.IsNullOrWhiteSpace(x.SequenceNumber)
            || !includeSynced && x.SyncStatus == CueSyncStatus.SYNCED)) return;
        _store.Update(document =>
        {
            foreach (var cue in document.Cues.Values.Where(x => x.ScriptId == scriptId
                && !string.IsNullOrWhiteSpace(x.SequenceNumber)
                && (includeSynced || x.SyncStatus != CueSyncStatus.SYNCED)))
            {
                // Clearing both sequence fields unbinds the cue, and Touch marks it PENDING.
                cue.SequenceNumber = ""; cue.SequenceId = "";
                Touch(cue, CueChangeSource.SHOW_NEXA, CueSyncStatus.PENDING);
            }
        });
    }

    public void UpdateBusiness(string wbid, string cueType, string colorTag,
        string promptText, string promptNext,
        string? promptRtf, string notes, string designNotes,
        string scriptId, string anchorId)
    {
        _store.Update(document =>
        {
            if (!document.Cues.TryGetValue(wbid, out var cue))
                throw new InvalidOperationException("Cue Core 中找不到该 WBID。");
            // A blank cueType falls back to "LQ". Null strings become "", except promptRtf, which
            // may stay null. colorTag is trimmed, but the prompt fields are stored untrimmed.
            cue.CueType = string.IsNullOrWhiteSpace(cueType) ? "LQ" : cueType.Trim();
            cue.ColorTag = colorTag?.Trim() ?? "";
            cue.PromptText = promptText ?? "";
            cue.PromptNext = promptNext ?? "";
            cue.PromptRtf = promptRtf;
            cue.Notes = notes ?? "";
            cue.DesignNotes = designNotes ?? "";
            cue.ScriptId = scriptId ?? "";
            cue.ScriptAnchorId = anchorId ?? "";
            Touch(cue, CueChangeSource.SHOW_NEXA, cue.SyncStatus);
        });
    }

    public void UpdateScriptDetails(string wbid, string storyTime, string environment,
        string characters, string eventSummary)
    {
        _store.Update(document =>
        {
            if (!document.Cues.TryGetValue(wbid, out var cue))
                throw new InvalidOperationException("Cue Core 中找不到该 WBID。");
            cue.StoryTime = storyTime?.Trim() ?? "";
            cue.Environment = environment?.Trim() ?? "";
            // The comparison runs before Characters is reassigned below, so the names list is
            // rebuilt only when the trimmed text actually changes. A list set by
            // UpdateEventDetails survives saves that leave the text alone. For example, "A、B, C；"
            // splits into [A, B, C], with empty pieces dropped.
            if (cue.Characters != (characters?.Trim() ?? ""))
                cue.CharacterNames = (characters ?? "")
                    .Split(['、', ',', '，', ';', '；'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
            cue.Characters = characters?.Trim() ?? "";
            cue.EventSummary = eventSummary?.Trim() ?? "";
            Touch(cue, CueChangeSource.SHOW_NEXA, cue.SyncStatus);
        });
    }

    public void UpdateProductionEvent(string wbid, string act, string scene,
        string time, string environment, string name, string description, string notes, string text)
    {
        _store.Update(doc =>
        {
            // The indexer throws KeyNotFoundException for an unknown WBID, unlike the TryGetValue
            // checks elsewhere. Values are stored without trimming or null replacement.
            var cue = doc.Cues[wbid]; cue.Act = act; cue.Scene = scene; cue.StoryTime = time;
            cue.Environment = environment; cue.LocalName = name; cue.EventSummary = description;
            cue.Notes = notes; cue.ScriptText = text;
            Touch(cue, CueChangeSource.SHOW_NEXA, cue.SyncStatus);
        });
    }

    public void UpdateEventDetails(string wbid, string act, string scene,
        string text, IReadOnlyList<string> characters)
    {
        _store.Update(document =>
        {
            var cue = document.Cues[wbid];
            cue.Act = act; cue.Scene = scene; cue.ScriptText = text;
            // Stores a copy of the list. The Characters text field is left unchanged.
            cue.CharacterNames = characters.ToList();
            Touch(cue, CueChangeSource.SHOW_NEXA, cue.SyncStatus);
        });
    }

    public void UpdateLocalName(string wbid, string localName, bool generateConsoleName = false)
    {
        var value = localName?.Trim() ?? "";
        // Validation runs on the trimmed value before the store is touched. More than 100
        // characters, or any control character such as a newline or tab, throws.
        if (value.Length > 100 || value.Any(char.IsControl)) throw new ArgumentException("ShowNexa Cue 名称不能超过 100 字，也不能包含换行或控制字符。");
        _store.Update(document =>
        {
            if (!document.Cues.TryGetValue(wbid, out var cue))
                throw new InvalidOperationException("Cue Core 中找不到该 WBID。");
            cue.LocalName = value;
            // The console name is regenerated from the local name only when the caller asks and
            // the console name was not set manually.
            if (generateConsoleName && !cue.ConsoleNameManual)
                cue.CueName = ConsoleCueName.Generate(value);
            Touch(cue, CueChangeSource.SHOW_NEXA, cue.SyncStatus);
        });
    }

    public void UpdateConsoleName(string wbid, string consoleName, bool manual = true)
    {
        consoleName = CueProtocol.CueLabel(consoleName);
        // After normalisation, the name must be non-blank and contain only printable ASCII from
        // space to '~'. A tab or 'é' is rejected.
        if (string.IsNullOrWhiteSpace(consoleName) || consoleName.Any(c => c is < ' ' or > '~'))
            throw new ArgumentException("控台名称只能使用英文、数字和半角符号。");
        _store.Update(document =>
        {
            if (!document.Cues.TryGetValue(wbid, out var cue)) throw new InvalidOperationException("Cue Core 中找不到该 WBID。");
            cue.CueName = consoleName;
            // Recording manual = true stops UpdateLocalName from overwriting this name later.
            cue.ConsoleNameManual = manual;
            Touch(cue, CueChangeSource.SHOW_NEXA, cue.SyncStatus);
        });
    }

    public void AttachScript(string wbid, string scriptId, string anchorId)
    {
        _store.Update(document =>
        {
            if (!document.Cues.TryGetValue(wbid, out var cue))
                throw new InvalidOperationException("Cue Core 中找不到该 WBID。");
            cue.ScriptId = scriptId; cue.ScriptAnchorId = anchorId;
            Touch(cue, CueChangeSource.SHOW_NEXA, cue.SyncStatus);
        });
    }

    public void UpdatePromptImages(string wbid, IEnumerable<string> imageRefs)
    {
        // Drops blank refs, converts backslashes to forward slashes, and removes duplicates
        // ignoring case while keeping the first occurrence. For example, ["a\\b.png", "A/B.png",
        // ""] becomes ["a/b.png"]. The list is replaced whole, and recycled refs are not changed.
        var values = imageRefs.Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Replace('\\', '/')).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        _store.Update(document =>
        {
            if (!document.Cues.TryGetValue(wbid, out var cue))
                throw new InvalidOperationException("Cue Core 中找不到该 WBID。");
            cue.PromptImageRefs = values;
            Touch(cue, CueChangeSource.SHOW_NEXA, cue.SyncStatus);
        });
    }

    public void ReplaceSingleCueMedia(string wbid, string? imageRef = null, string? boardId = null)
    {
        // At most one item of media may be chosen. Passing neither clears the cue's media and
        // recycles all of it.
        if (imageRef is not null && boardId is not null) throw new ArgumentException("只能显示一张图片或一个画板。");
        _store.Update(document =>
        {
            if (!document.Cues.TryGetValue(wbid, out var cue)) throw new InvalidOperationException("Cue 不存在。");
            // The board is searched in active boards first, then recycled ones. The lookup happens
            // before any change, so a missing id throws and leaves the cue as it was.
            var selectedBoard = boardId is null ? null : cue.CueBoards.Concat(cue.RecycledBoards).FirstOrDefault(x => x.Id == boardId) ?? throw new InvalidOperationException("画板不存在，原画面已保留。");
            // Every active image other than the chosen one is moved into the recycled list,
            // without creating case-insensitive duplicates.
            foreach (var oldImage in cue.PromptImageRefs.Where(x => !string.Equals(x, imageRef, StringComparison.OrdinalIgnoreCase))) if (!cue.RecycledImageRefs.Contains(oldImage, StringComparer.OrdinalIgnoreCase)) cue.RecycledImageRefs.Add(oldImage);
            // Removing before adding leaves one copy of each board id, placed at the end, so
            // RestoreLastCueBoard brings back the most recently displaced board first.
            foreach (var oldBoard in cue.CueBoards.Where(x => x.Id != boardId).ToArray()) { cue.RecycledBoards.RemoveAll(x => x.Id == oldBoard.Id); cue.RecycledBoards.Add(oldBoard); }
            // The chosen image or board is removed from the recycled lists so it is not both shown
            // and recycled.
            if (imageRef is not null) cue.RecycledImageRefs.RemoveAll(x => string.Equals(x, imageRef, StringComparison.OrdinalIgnoreCase));
            if (boardId is not null) cue.RecycledBoards.RemoveAll(x => x.Id == boardId);
            cue.PromptImageRefs = imageRef is null ? [] : [imageRef]; cue.CueBoards = selectedBoard is null ? [] : [selectedBoard];
            Touch(cue, CueChangeSource.SHOW_NEXA, cue.SyncStatus);
        });
    }

    public void RecyclePromptImage(string wbid, string imageRef)
    {
        _store.Update(document =>
        {
            if (!document.Cues.TryGetValue(wbid, out var cue)) throw new InvalidOperationException("Cue 不存在。");
            // List.Remove matches the exact, case-sensitive string. If nothing is removed, the
            // method returns without Touch, so Revision does not change.
            if (!cue.PromptImageRefs.Remove(imageRef)) return;
            if (!cue.RecycledImageRefs.Contains(imageRef, StringComparer.OrdinalIgnoreCase)) cue.RecycledImageRefs.Add(imageRef);
            Touch(cue, CueChangeSource.SHOW_NEXA, cue.SyncStatus);
        });
    }

    public void RestorePromptImage(string wbid, string imageRef)
    {
        _store.Update(document =>
        {
            if (!document.Cues.TryGetValue(wbid, out var cue)) throw new InvalidOperationException("Cue 不存在。");
            // Same exact-match rule as RecyclePromptImage: an unknown ref is a no-op and does not
            // touch the record.
            if (!cue.RecycledImageRefs.Remove(imageRef)) return;
            if (!cue.PromptImageRefs.Contains(imageRef, StringComparer.OrdinalIgnoreCase)) cue.PromptImageRefs.Add(imageRef);
            Touch(cue, CueChangeSource.SHOW_NEXA, cue.SyncStatus);
        });
    }

    public void MovePromptImage(string wbid, int from, int to)
    {
        _store.Update(document =>
        {
            if (!document.Cues.TryGetValue(wbid, out var cue)) throw new InvalidOperationException("Cue 不存在。");
            // Out-of-range indexes are ignored silently rather than throwing.
            if (from < 0 || from >= cue.PromptImageRefs.Count || to < 0 || to >= cue.PromptImageRefs.Count) return;
            // The insert index applies to the list after removal. With [a,b,c], moving 0→2 gives
            // [b,c,a], and moving 2→0 gives [c,a,b].
            var value = cue.PromptImageRefs[from]; cue.PromptImageRefs.RemoveAt(from); cue.PromptImageRefs.Insert(to, value);
            Touch(cue, CueChangeSource.SHOW_NEXA, cue.SyncStatus);
        });
    }

    public void SaveCueBoard(string wbid, CueBoardRecord board)
    {
        _store.Update(document =>
        {
            if (!document.Cues.TryGetValue(wbid, out var cue)) throw new InvalidOperationException("Cue 不存在。");
            // The JSON round-trip stores a deep copy, so later changes to the caller's board
            // object do not reach the document. ModifiedUtc is set on the copy only.
            var copy = JsonSerializer.Deserialize<CueBoardRecord>(JsonSerializer.Serialize(board))!;
            copy.ModifiedUtc = DateTimeOffset.UtcNow;
            var index = cue.CueBoards.FindIndex(x => x.Id == board.Id);
            // A board with a matching Id is replaced in place. Otherwise the copy is appended.
            if (index >= 0) cue.CueBoards[index] = copy; else cue.CueBoards.Add(copy);
            Touch(cue, CueChangeSource.SHOW_NEXA, cue.SyncStatus);
        });
    }

    public void RecycleCueBoard(string wbid, string boardId)
    {
        _store.Update(document =>
        {
            if (!document.Cues.TryGetValue(wbid, out var cue)) throw new InvalidOperationException("Cue 不存在。");
            // An unknown board id is a no-op and does not touch the record.
            var board = cue.CueBoards.FirstOrDefault(x => x.Id == boardId);
            if (board is null) return;
            cue.CueBoards.Remove(board); cue.RecycledBoards.Add(board);
            Touch(cue, CueChangeSource.SHOW_NEXA, cue.SyncStatus);
        });
    }

    public void RestoreLastCueBoard(string wbid)
    {
        _store.Update(document =>
        {
            if (!document.Cues.TryGetValue(wbid, out var cue)) throw new InvalidOperationException("Cue 不存在。");
            if (cue.RecycledBoards.Count == 0) return;
            // Recycled boards are restored last-in, first-out, and the restored board is appended
            // to the end of CueBoards.
            var board = cue.RecycledBoards[^1]; cue.RecycledBoards.RemoveAt(cue.RecycledBoards.Count - 1); cue.CueBoards.Add(board);
            Touch(cue, CueChangeSource.SHOW_NEXA, cue.SyncStatus);
        });
    }

    public void MoveCueBoard(string wbid, int from, int to)
    {
        _store.Update(document =>
        {
            if (!document.Cues.TryGetValue(wbid, out var cue)) throw new InvalidOperationException("Cue 不存在。");
            // Same index rules and remove-then-insert behaviour as MovePromptImage.
            if (from < 0 || from >= cue.CueBoards.Count || to < 0 || to >= cue.CueBoards.Count) return;
            var board = cue.CueBoards[from]; cue.CueBoards.RemoveAt(from); cue.CueBoards.Insert(to, board);
            Touch(cue, CueChangeSource.SHOW_NEXA, cue.SyncStatus);
        });
    }

    public void UpdateLocalIdentity(string wbid, string sequence, string cueNumber, string cueName)
    {
        // A blank sequence stays "" rather than being normalised, which unbinds the cue. The cue
        // is then marked PENDING.
        sequence = string.IsNullOrWhiteSpace(sequence) ? "" : CueProtocol.Sequence(sequence);
        cueNumber = CueProtocol.Cue(cueNumber); cueName = CueProtocol.CueLabel(cueName);
        _store.Update(document =>
        {
            if (!document.Cues.TryGetValue(wbid, out var cue))
                throw new InvalidOperationException("Cue Core 中找不到该 WBID。");
            cue.SequenceNumber = sequence; cue.CueNumber = cueNumber; cue.CueName = cueName;
            Touch(cue, CueChangeSource.SHOW_NEXA, CueSyncStatus.PENDING);
        });
    }

    public void SwapDesignCueNumbers(string firstId, string secondId)
    {
        _store.Update(document =>
        {
            // Both cues must exist, share the same non-blank ScriptId, and have no sequence
            // binding.
            if (!document.Cues.TryGetValue(firstId, out var first) || !document.Cues.TryGetValue(secondId, out var second) || string.IsNullOrWhiteSpace(first.ScriptId) || first.ScriptId != second.ScriptId || !string.IsNullOrWhiteSpace(first.SequenceNumber) || !string.IsNullOrWhiteSpace(second.SequenceNumber))
                throw new InvalidOperationException("只能交换同一前期设计剧本中的 Cue。");
            (first.CueNumber, second.CueNumber) = (second.CueNumber, first.CueNumber);
            Touch(first, CueChangeSource.SHOW_NEXA, CueSyncStatus.PENDING);
            Touch(second, CueChangeSource.SHOW_NEXA, CueSyncStatus.PENDING);
        });
    }

    public void BatchRenumberDesignCues(string scriptId, IReadOnlyList<CueRenumberRow> rows)
    {
        _store.Update(document =>
        {
            // The WBID set ignores case. A count lower than the number of rows means the same cue
            // was listed twice.
            var selected = rows.Select(x => x.Wbid).ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (rows.Count < 2 || selected.Count != rows.Count) throw new InvalidOperationException("请至少选择两条不同的设计 Cue。");
            // Collects every non-deleted cue of the script, including ones bound to a sequence, so
            // new numbers are checked against the script's full set of numbers.
            var all = document.Cues.Values.Where(x => x.ScriptId == scriptId && x.LifecycleStatus != CueLifecycleStatus.DELETED_PENDING).ToArray();
            // Each row must still match its previewed old number and still be unbound. All checks
            // finish before any write, so a stale preview changes nothing.
            foreach (var row in rows)
                if (!document.Cues.TryGetValue(row.Wbid, out var cue) || cue.ScriptId != scriptId || !string.IsNullOrWhiteSpace(cue.SequenceNumber) || cue.CueNumber != row.OldNumber)
                    throw new InvalidOperationException("设计 Cue 已变化，请重新预览后再执行。");
            // Builds the final number for every cue in the script: selected cues take their new
            // number, and the rest keep theirs. With cues 1, 2, 3, swapping 1↔2 gives [2, 1, 3],
            // which is allowed. Renumbering 1→3 and 2→4 gives [3, 4, 3], which throws.
            var final = all.Select(x => selected.Contains(x.Wbid) ? rows.First(row => row.Wbid.Equals(x.Wbid, StringComparison.OrdinalIgnoreCase)).NewNumber : x.CueNumber).Select(CueProtocol.Cue).ToArray();
            if (final.Distinct(StringComparer.OrdinalIgnoreCase).Count() != final.Length) throw new InvalidOperationException("批量改号与现有 Cue 冲突。");
            foreach (var row in rows)
            {
                var cue = document.Cues[row.Wbid]; cue.CueNumber = CueProtocol.Cue(row.NewNumber);
                Touch(cue, CueChangeSource.SHOW_NEXA, CueSyncStatus.PENDING);
            }
        });
    }

    public void RenumberProductionTimeline(IReadOnlyList<string> orderedIds, string startText, string stepText)
    {
        // Parsing happens before the store is touched, so bad start or step text throws a
        // FormatException with nothing changed.
        var start = decimal.Parse(CueProtocol.Cue(startText), System.Globalization.CultureInfo.InvariantCulture);
        var step = decimal.Parse(CueProtocol.Cue(stepText), System.Globalization.CultureInfo.InvariantCulture);
        if (step <= 0) throw new ArgumentException("步长必须大于零。");
        _store.Update(doc =>
        {
            // Duplicate ids are rejected with an exact comparison. An unknown id throws
            // KeyNotFoundException from the indexer on the next line.
            if (orderedIds.Count != orderedIds.Distinct().Count()) throw new ArgumentException("总Cue身份重复。");
            var records = orderedIds.Select(id => doc.Cues[id]).ToArray();
            // If any cue in the list is bound to a sequence, the whole batch is refused.
            if (records.Any(x => x.SequenceNumber.Length > 0))
                throw new InvalidOperationException("已有控台绑定，必须通过联机同步重新编号。");
            for (var i = 0; i < records.Length; i++)
            {
                // Decimal arithmetic keeps scale: start "1" with step "0.5" produces "1.0", "1.5",
                // "2.0" and so on, before CueProtocol.Cue normalises them.
                records[i].CueNumber = CueProtocol.Cue((start + i * step).ToString(System.Globalization.CultureInfo.InvariantCulture));
                Touch(records[i], CueChangeSource.SHOW_NEXA, CueSyncStatus.PENDING);
            }
        });
    }

    public void MarkDeleted(string wbid)
    {
        _store.Update(document =>
        {
            // An unknown WBID is ignored. Touch is not used here, so SyncStatus is left as it was,
            // while source, timestamp and Revision are updated by hand.
            if (!document.Cues.TryGetValue(wbid, out var cue)) return;
            cue.LifecycleStatus = CueLifecycleStatus.DELETED_PENDING;
            cue.DeletedUtc = DateTimeOffset.UtcNow;
            cue.Source = CueChangeSource.SHOW_NEXA;
            cue.ModifiedUtc = DateTimeOffset.UtcNow;
            cue.Revision++;
            // Re-deleting a cue moves its id to the end of the queue, so it becomes the last to be
            // evicted.
            document.TombstoneOrder.RemoveAll(value => value.Equals(wbid, StringComparison.OrdinalIgnoreCase));
            document.TombstoneOrder.Add(wbid);
            // Eviction removes the record from Cues permanently. These are the only removals
            // besides rollback, clone conflicts and MarkMissing trimming.
            while (document.TombstoneOrder.Count > TombstoneLimit)
            {
                var old = document.TombstoneOrder[0]; document.TombstoneOrder.RemoveAt(0);
                document.Cues.Remove(old);
            }
        });
    }

    public void MarkError(string wbid) => _store.Update(document =>
    {
        // An unknown WBID is ignored.
        if (document.Cues.TryGetValue(wbid, out var cue)) Touch(cue, CueChangeSource.SHOW_NEXA, CueSyncStatus.ERROR);
    });

    public CueCoreRecord Clone(string sourceWbid, string replacementWbid, CueInfo target)
    {
        CueCoreRecord result = null!;
        _store.Update(document =>
        {
            // An existing replacement WBID throws. A missing source is allowed, and the clone then
            // takes default values, with CueType "LQ" and a fixed default ColorTag.
            if (document.Cues.ContainsKey(replacementWbid)) throw new InvalidOperationException("新 WBID 已存在于 Cue Core。");
            document.Cues.TryGetValue(sourceWbid, out var source);
            var now = DateTimeOffset.UtcNow;
            // Identity comes from target, and content comes from source. Lists and Extensions are
            // copied into new collections so the two records do not share mutable lists. The clone
            // starts ACTIVE, SYNCED and sourced from MA2, and the source record is not changed.
            result = new CueCoreRecord
            {
                Wbid = replacementWbid, ProjectId = document.ProjectId,
                SequenceId = target.SequenceName, SequenceNumber = target.Sequence,
                CueNumber = target.Cue, CueName = target.Name,
                LocalName = source?.LocalName ?? "",
                ConsoleNameManual = source?.ConsoleNameManual ?? false,
                Info = target.Info,
                PromptText = source?.PromptText ?? "", PromptNext = source?.PromptNext ?? "",
                PromptRtf = source?.PromptRtf, PromptImageRefs = source?.PromptImageRefs.ToList() ?? [],
                RecycledImageRefs = source?.RecycledImageRefs.ToList() ?? [],
                CueBoards = source?.CueBoards.Select(CopyBoardWithNewId).ToList() ?? [],
                RecycledBoards = source?.RecycledBoards.Select(CopyBoardWithNewId).ToList() ?? [],
                Notes = source?.Notes ?? "",
                StoryTime = source?.StoryTime ?? "", Environment = source?.Environment ?? "",
                Act = source?.Act ?? "", Scene = source?.Scene ?? "", ScriptText = source?.ScriptText ?? "",
                CharacterNames = source?.CharacterNames.ToList() ?? [],
                Characters = source?.Characters ?? "",
                EventSummary = source?.EventSummary ?? "",
                CueType = source?.CueType ?? "LQ", ColorTag = source?.ColorTag ?? "青色",
                DesignNotes = source?.DesignNotes ?? "", ScriptId = source?.ScriptId ?? "",
                ScriptAnchorId = source?.ScriptAnchorId ?? "",
                LifecycleStatus = CueLifecycleStatus.ACTIVE, SyncStatus = CueSyncStatus.SYNCED,
                CreatedUtc = now, ModifiedUtc = now, LastSyncedUtc = now, Source = CueChangeSource.MA2,
                Extensions = source is null ? new(StringComparer.Ordinal) : new(source.Extensions, StringComparer.Ordinal)
            };
            document.Cues[replacementWbid] = result;
        });
        return result;
    }

    private static CueBoardRecord CopyBoardWithNewId(CueBoardRecord source)
    {
        // A deep copy through a JSON round-trip. The new lower-case "N" GUID keeps board ids from
        // clashing between the source cue and its clone.
        var copy = JsonSerializer.Deserialize<CueBoardRecord>(JsonSerializer.Serialize(source))!;
        copy.Id = Guid.NewGuid().ToString("N");
        return copy;
    }

    public void MarkConflict(string wbid) => _store.Update(document =>
    {
        // Records the conflict with source MA2. An unknown WBID is ignored.
        if (document.Cues.TryGetValue(wbid, out var cue))
            Touch(cue, CueChangeSource.MA2, CueSyncStatus.CONFLICT);
    });

    public void MarkMissing(string sequence, IReadOnlySet<string> presentWbids)
    {
        _store.Update(document =>
        {
            var now = DateTimeOffset.UtcNow;
            // Every non-deleted cue of the sequence whose WBID is not in presentWbids, checked
            // with the set's own comparer, is tombstoned as a SYNCED deletion from MA2. ToArray
            // takes a snapshot before the records are changed.
            foreach (var cue in document.Cues.Values.Where(d =>
                d.SequenceNumber == sequence &&
                d.LifecycleStatus != CueLifecycleStatus.DELETED_PENDING &&
                !presentWbids.Contains(d.Wbid)).ToArray())
            {
                cue.LifecycleStatus = CueLifecycleStatus.DELETED_PENDING;
                cue.SyncStatus = CueSyncStatus.SYNCED;
                cue.Source = CueChangeSource.MA2;
                cue.DeletedUtc = now;
                cue.ModifiedUtc = now;
                cue.Revision++;
                document.TombstoneOrder.RemoveAll(value =>
                    value.Equals(cue.Wbid, StringComparison.OrdinalIgnoreCase));
                document.TombstoneOrder.Add(cue.Wbid);
            }
            // Trimming runs once after the loop, so a pass that leaves 60 tombstones keeps only
            // the newest 50.
            while (document.TombstoneOrder.Count > TombstoneLimit)
            {
                var old = document.TombstoneOrder[0];
                document.TombstoneOrder.RemoveAt(0);
                document.Cues.Remove(old);
            }
        });
    }

    /// <summary>
    /// Every new record starts as ACTIVE and PENDING and takes the service's current ProjectId.
    /// </summary>
    private CueCoreRecord NewRecord(string wbid, CueChangeSource source) => new()
    {
        Wbid = wbid, ProjectId = ProjectId, Source = source,
        SyncStatus = CueSyncStatus.PENDING, LifecycleStatus = CueLifecycleStatus.ACTIVE
    };

    private static string UniqueWbid(CueInfo info)
    {
        // Requires exactly one marker match in Info and exactly one parsed WBID. Zero, or two or
        // more, of either throws.
        if (CueProtocol.MarkerPattern.Matches(info.Info).Count != 1 || info.Wbids.Length != 1)
            throw new InvalidOperationException("Cue 没有唯一有效的 WBID，不能写入 Cue Core。");
        return info.Wbids[0];
    }

    /// <summary>
    /// Each call raises Revision by exactly one, so SwapDesignCueNumbers bumps each of its two
    /// records once, and BatchRenumberDesignCues bumps each row once.
    /// </summary>
    private static void Touch(CueCoreRecord cue, CueChangeSource source, CueSyncStatus status)
    {
        cue.Source = source; cue.SyncStatus = status;
        cue.ModifiedUtc = DateTimeOffset.UtcNow; cue.Revision++;
    }
}
