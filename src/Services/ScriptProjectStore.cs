/*
 * Keeps a project's scripts document in memory and on disk at Scripts/scripts.json under the
 * project root. Open creates the file for a new project, or reads and validates an existing one,
 * refusing corrupt JSON and documents that belong to another project. Readers get deep copies from
 * Snapshot. Writers pass a mutation to Update, which runs it on a copy under a lock, validates,
 * saves, and only then swaps the in-memory document.
 */
using MA2Workbench.Models;
using System.Text.Json;

namespace MA2Workbench.Services;

/// <summary>The project's scripts, anchors and cue-table settings in <c>&lt;root&gt;/Scripts/scripts.json</c>
/// (same pattern as CueCoreStore: snapshots are clones, updates are checked and saved atomically).</summary>
public sealed class ScriptProjectStore
{
    public const string FolderName = "Scripts";
    public const string FileName = "scripts.json";
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly object _gate = new();
    /// <summary>
    /// Replaced only after a successful save and never changed in place, so Snapshot never sees a
    /// half-applied change.
    /// </summary>
    private ScriptProjectDocument _document;
    private ScriptProjectStore(string filePath, ScriptProjectDocument document) { FilePath = filePath; _document = document; }
    public string FilePath { get; }

    public static ScriptProjectStore Open(string root, Guid projectId)
    {
        // Every saved document must carry a non-empty project id, and Validate rejects Guid.Empty.
        if (projectId == Guid.Empty) throw new ArgumentException("项目 ID 无效。", nameof(projectId));
        var folder = Path.Combine(Path.GetFullPath(root), FolderName);
        Directory.CreateDirectory(folder);
        var file = Path.Combine(folder, FileName);
        // A missing file yields a new document holding this project id, saved at once so the file
        // exists after Open.
        if (!File.Exists(file))
        {
            var created = new ScriptProjectStore(file, new ScriptProjectDocument { ProjectId = projectId });
            created.SaveCore(created._document); return created;
        }
        ScriptProjectDocument document;
        // A JSON null or malformed JSON becomes IOException, and the file on disk is left
        // untouched.
        try { document = JsonSerializer.Deserialize<ScriptProjectDocument>(File.ReadAllText(file), JsonOptions) ?? throw new IOException("剧本文件为空。"); }
        catch (JsonException ex) { throw new IOException("剧本文件内容损坏，未覆盖原文件。", ex); }
        Validate(document, projectId);
        return new ScriptProjectStore(file, document);
    }

    /// <summary>
    /// Rewrites only the project id in an existing scripts file, for example after the project was
    /// copied; a missing file is ignored.
    /// </summary>
    public static void AdoptProjectId(string root, Guid projectId)
    {
        var file = Path.Combine(Path.GetFullPath(root), FolderName, FileName);
        if (!File.Exists(file)) return;
        ScriptProjectDocument document;
        try { document = JsonSerializer.Deserialize<ScriptProjectDocument>(File.ReadAllText(file), JsonOptions) ?? throw new IOException("剧本文件为空。"); }
        catch (JsonException ex) { throw new IOException("复制后的剧本文件损坏。", ex); }
        document.ProjectId = projectId;
        new ScriptProjectStore(file, document).SaveCore(document);
    }

    public ScriptProjectDocument Snapshot() { lock (_gate) return Clone(_document); }

    public void Update(Action<ScriptProjectDocument> mutation)
    {
        lock (_gate)
        {
            // The mutation runs on a copy, so an exception from it, from Validate or from the save
            // leaves _document unchanged.
            var draft = Clone(_document);
            mutation(draft);
            // Cloned again so the stored document shares no objects with anything the mutation
            // kept a reference to.
            draft = Clone(draft);
            draft.UpdatedUtc = DateTimeOffset.UtcNow;
            // Checked against the id held before the change, so a mutation cannot move the
            // document to another project.
            Validate(draft, _document.ProjectId);
            SaveCore(draft);
            _document = draft;
        }
    }

    /// <summary>
    /// Sends a script back to the design stage, clearing its sequence number and publish time. An
    /// unknown id throws inside the mutation, so nothing is saved.
    /// </summary>
    public void ReturnToDesign(string scriptId) => Update(document =>
    {
        var script = document.Scripts.FirstOrDefault(x => x.Id == scriptId) ?? throw new InvalidOperationException("找不到该剧本。");
        script.WorkflowStage = ScriptWorkflowStage.Design;
        script.SequenceNumber = "";
        script.PublishedUtc = null;
    });

    private void SaveCore(ScriptProjectDocument document)
    {
        // A GUID in the temp name keeps overlapping saves from sharing one temp file, and
        // CreateNew fails rather than overwrite an existing one.
        var temp = FilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // Flush(true) pushes the data to disk before the file is swapped in.
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            { JsonSerializer.Serialize(stream, document, JsonOptions); stream.Flush(true); }
            // Replace puts the new file in place and keeps the previous content as
            // scripts.json.bak; on the first save the temp file is simply moved.
            if (File.Exists(FilePath)) File.Replace(temp, FilePath, FilePath + ".bak");
            else File.Move(temp, FilePath);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// Deep copy by a JSON round trip with the same options used on disk, so a clone matches what
    /// saving and reloading would give.
    /// </summary>
    private static ScriptProjectDocument Clone(ScriptProjectDocument document) =>
        JsonSerializer.Deserialize<ScriptProjectDocument>(JsonSerializer.Serialize(document, JsonOptions), JsonOptions)
        ?? throw new IOException("无法创建剧本保存快照。");

    private static void Validate(ScriptProjectDocument document, Guid expectedProjectId)
    {
        // Only format version 1 is accepted. The id must be set and match the expected one, and
        // all four collections must be present; a JSON null in any of them fails.
        if (document.FormatVersion != 1 || document.ProjectId == Guid.Empty || document.ProjectId != expectedProjectId
            || document.Scripts == null || document.Anchors == null || document.CueColumns == null || document.CueHeaderFields == null)
            throw new IOException("剧本文件版本、项目身份或结构无效。");
    }
}
