/*
 * Stores user prompts as indented JSON, keyed by short alphanumeric ids. Load accepts a file of at
 * most 10,000,000 bytes and rejects the whole document if any entry breaks the format rules. Save
 * writes the new content to a separate temporary file first and only then swaps it in for the
 * target, so the target is never left half-written.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace MA2Workbench.Services;

/// <summary>User-editable cue prompt.</summary>
public sealed record CuePrompt(string Text, string Next, string? Rtf = null);

public sealed class CuePromptDocument
{
    public int FormatVersion { get; set; } = 1;
    public Dictionary<string, CuePrompt> Prompts { get; set; } = new(StringComparer.Ordinal);

    public static CuePromptDocument Load(string path)
    {
        // The size check runs before the file is read into memory.
        if (new FileInfo(path).Length > 10_000_000)
            throw new IOException("提示文件过大。");
        var json = File.ReadAllText(path);
        var document = JsonSerializer.Deserialize<CuePromptDocument>(json)
            ?? throw new IOException("提示文件为空。");
        // Keys must be 1 to 64 ASCII letters or digits, and \A...\z also refuses a trailing
        // newline. One bad entry fails the whole load.
        if (document.FormatVersion != 1 || document.Prompts == null ||
            document.Prompts.Any(p => !Regex.IsMatch(p.Key, @"\A[A-Za-z0-9]{1,64}\z") ||
                p.Value is null || p.Value.Text is null || p.Value.Next is null))
            throw new IOException("提示文件格式不支持或内容损坏，未替换当前文件。");
        return document;
    }

    public void Save(string path)
    {
        // The GUID suffix gives each save its own temporary name, and CreateNew throws rather than
        // overwrite an existing file.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, this, new JsonSerializerOptions { WriteIndented = true });
                stream.Flush(flushToDisk: true);
            }
            // Replace keeps the previous content as path.bak. The finally block removes the
            // temporary file only if the replace or move never consumed it.
            if (File.Exists(path)) File.Replace(temporary, path, path + ".bak");
            else File.Move(temporary, path);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
