/*
 * Keeps a project's cue document as one JSON file under the project root. Open creates and saves
 * an empty document when none exists; otherwise it checks the file's size, parses the file and
 * validates it. Update applies a mutation to a deep copy, validates the copy and writes it, and
 * only then makes it the current document and raises Changed. Snapshot hands out copies, so
 * callers never hold the live instance. AdoptProjectId and PrepareDesignVersion rewrite an
 * existing file with a new project identity or with fresh cue ids.
 */
using MA2Workbench.Models;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MA2Workbench.Services;

public sealed class CueCoreStore
{
    public const string FolderName = "CueCore";
    public const string FileName = "cue-core.json";
    /// <summary>
    /// Enums are written by name rather than by number, so stored values stay readable and do not
    /// depend on the numeric order of enum members.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };
    /// <summary>
    /// Serializes Update, Save and Snapshot, so no thread reads or writes the document while
    /// another thread is replacing it.
    /// </summary>
    private readonly object _gate = new();
    private CueCoreStore(string filePath, CueCoreDocument document) { FilePath = filePath; Document = document; }
    public string FilePath { get; }
    public event Action? Changed;
    internal CueCoreDocument Document { get; private set; }

    public static CueCoreStore Open(string projectRoot, Guid projectId)
    {
        if (projectId == Guid.Empty) throw new ArgumentException("项目 ID 无效。", nameof(projectId));
        var folder = Path.Combine(Path.GetFullPath(projectRoot), FolderName);
        Directory.CreateDirectory(folder);
        var file = Path.Combine(folder, FileName);
        CueCoreDocument document;
        if (!File.Exists(file))
        {
            document = new CueCoreDocument { ProjectId = projectId };
            var created = new CueCoreStore(file, document); created.Save(); return created;
        }
        // The length is checked before reading, so an oversized file is rejected without being
        // loaded into memory.
        if (new FileInfo(file).Length > 50_000_000) throw new IOException("Cue Core 文件过大，未加载。");
        // A parse failure is rethrown as an IOException and the existing file is left unwritten.
        // Only the missing-file branch above creates a file.
        try { document = JsonSerializer.Deserialize<CueCoreDocument>(File.ReadAllText(file), JsonOptions) ?? throw new IOException("Cue Core 文件为空。"); }
        catch (JsonException ex) { throw new IOException("Cue Core 文件内容损坏，未覆盖原文件。", ex); }
        Validate(document, projectId);
        return new CueCoreStore(file, document);
    }

    /// <summary>
    /// Does nothing when no file exists. It builds the store through the constructor rather than
    /// Open, because Open's validation would reject the old project id still stored in the file.
    /// </summary>
    public static void AdoptProjectId(string projectRoot, Guid projectId)
    {
        var file = Path.Combine(Path.GetFullPath(projectRoot), FolderName, FileName);
        if (!File.Exists(file)) return;
        CueCoreDocument document;
        try { document = JsonSerializer.Deserialize<CueCoreDocument>(File.ReadAllText(file), JsonOptions) ?? throw new IOException("Cue Core 文件为空。"); }
        catch (JsonException ex) { throw new IOException("复制后的 Cue Core 文件损坏。", ex); }
        document.ProjectId = projectId;
        foreach (var cue in document.Cues.Values) cue.ProjectId = projectId;
        document.UpdatedUtc = DateTimeOffset.UtcNow;
        Validate(document, projectId);
        var store = new CueCoreStore(file, document);
        store.Save();
    }

    /// <summary>
    /// Each cue with a non-blank ScriptId gets a new 32-character uppercase hex Wbid. The method
    /// returns an old-to-new map so that callers can remap their references.
    /// </summary>
    public static IReadOnlyDictionary<string, string> PrepareDesignVersion(string projectRoot, Guid projectId)
    {
        var store = Open(projectRoot, projectId);
        var replacements = store.Snapshot().Cues.Values.Where(static x => !string.IsNullOrWhiteSpace(x.ScriptId))
            .ToDictionary(x => x.Wbid, _ => Guid.NewGuid().ToString("N").ToUpperInvariant(), StringComparer.OrdinalIgnoreCase);
        store.Update(document =>
        {
            foreach (var (oldId, newId) in replacements)
            {
                // The record is removed and re-added under the new key because Validate requires
                // every key to equal its record's Wbid.
                var record = document.Cues[oldId]; document.Cues.Remove(oldId);
                // Console-side fields are cleared and the sync state is reset, so the record
                // behaves like a new cue that has not yet been synced.
                record.Wbid = newId; record.SequenceNumber = ""; record.SequenceId = ""; record.Info = "";
                record.SyncStatus = CueSyncStatus.PENDING; record.Source = CueChangeSource.SHOW_NEXA; record.LastSyncedUtc = null;
                record.ModifiedUtc = DateTimeOffset.UtcNow; record.Revision++;
                document.Cues.Add(newId, record);
            }
            // Tombstone entries are remapped as well; otherwise Validate would not find them in
            // Cues and the whole update would throw.
            for (var i = 0; i < document.TombstoneOrder.Count; i++)
                if (replacements.TryGetValue(document.TombstoneOrder[i], out var newId)) document.TombstoneOrder[i] = newId;
        });
        return replacements;
    }

    public void Update(Action<CueCoreDocument> mutation)
    {
        lock (_gate)
        {
            var draft = Clone(Document);
            mutation(draft);
            draft.UpdatedUtc = DateTimeOffset.UtcNow;
            // Validation uses the current ProjectId, so a mutation cannot change the project's
            // identity.
            Validate(draft, Document.ProjectId);
            SaveCore(draft);
            // The document is swapped only after the save succeeds. If the mutation, validation or
            // write throws, the previous document stays current.
            Document = draft;
        }
        // Raised after the lock is released, so handlers do not run while holding the gate.
        Changed?.Invoke();
    }
    public void Save() { lock (_gate) SaveCore(Document); }
    public CueCoreDocument Snapshot() { lock (_gate) return Clone(Document); }
    private void SaveCore(CueCoreDocument document)
    {
        // A unique temp name per write means concurrent or leftover temp files never collide.
        var temp = FilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // CreateNew refuses to overwrite an existing file, and Flush(true) forces the data to
            // disk before the swap.
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            { JsonSerializer.Serialize(stream, document, JsonOptions); stream.Flush(true); }
            // File.Replace keeps the previous content as a .bak file; the very first save simply
            // moves the temp file into place.
            if (File.Exists(FilePath)) File.Replace(temp, FilePath, FilePath + ".bak");
            else File.Move(temp, FilePath);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    /// <summary>
    /// Deep-copies by a JSON round trip, so only members that serialize are carried over.
    /// </summary>
    private static CueCoreDocument Clone(CueCoreDocument document)
    {
        var cloned = JsonSerializer.Deserialize<CueCoreDocument>(JsonSerializer.Serialize(document, JsonOptions), JsonOptions);
        return cloned ?? throw new IOException("无法创建 Cue Core 保存快照。");
    }
    /// <summary>
    /// The file is rejected unless the format version is 1, the project id is non-empty and
    /// matches, and every collection is non-null. Each key must be 1 to 64 ASCII letters or digits,
    /// must match its cue's Wbid ignoring case, and must belong to the same project. Tombstones
    /// must name existing DELETED_PENDING cues with no duplicates ignoring case.
    /// </summary>
    private static void Validate(CueCoreDocument document, Guid expectedProjectId)
    {
        if (document.FormatVersion != 1 || document.ProjectId == Guid.Empty || document.ProjectId != expectedProjectId ||
            document.Cues == null || document.TombstoneOrder == null || document.Extensions == null)
            throw new IOException("Cue Core 文件版本、项目身份或结构无效。");
        foreach (var pair in document.Cues)
        {
            var cue = pair.Value;
            if (!System.Text.RegularExpressions.Regex.IsMatch(pair.Key, @"\A[A-Za-z0-9]{1,64}\z") || cue == null
                || !pair.Key.Equals(cue.Wbid, StringComparison.OrdinalIgnoreCase) || cue.ProjectId != expectedProjectId
                || cue.PromptImageRefs == null || cue.Extensions == null)
                throw new IOException("Cue Core 中存在无效 Cue 记录。");
        }
        if (document.TombstoneOrder.Any(id => !document.Cues.TryGetValue(id, out var cue) || cue.LifecycleStatus != CueLifecycleStatus.DELETED_PENDING) ||
            document.TombstoneOrder.Distinct(StringComparer.OrdinalIgnoreCase).Count() != document.TombstoneOrder.Count)
            throw new IOException("Cue Core 最近删除队列无效。");
    }
}
