using System.Text;
using System.Text.Json;

namespace MA2Workbench.Services;

/// <summary>The transcript of one cue monitor run: every command sent (TX), text received (RX) and note (NOTE),
/// one timestamped line each, and beside it the backup of each cue's Info taken before it is overwritten.</summary>
public sealed class CueTranscript : IDisposable
{
    private readonly StreamWriter _writer;
    private readonly string _backupPath;
    public string FilePath { get; }

    public CueTranscript(string directory, string header)
    {
        Directory.CreateDirectory(directory);
        FilePath = Path.Combine(Path.GetFullPath(directory), $"cue-monitor-{DateTime.Now:yyyyMMdd-HHmmss-fff}.log");
        _backupPath = Path.ChangeExtension(FilePath, ".backup.jsonl");
        _writer = new StreamWriter(new FileStream(FilePath, FileMode.Append, FileAccess.Write, FileShare.Read), new UTF8Encoding(false)) { AutoFlush = true };
        Write("NOTE", header);
    }

    public void Write(string kind, string text)
    {
        lock (_writer) _writer.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {kind} {text.Replace("\r", "\\r").Replace("\n", "\\n")}");
    }

    public Task BackupAsync(CueInfo info) =>
        File.AppendAllTextAsync(_backupPath, JsonSerializer.Serialize(new { At = DateTimeOffset.Now, Origin = "INFO_BEFORE_WRITE", Info = info }) + Environment.NewLine);

    public void Dispose()
    {
        lock (_writer) _writer.Dispose();
    }
}
