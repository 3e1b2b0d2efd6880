/*
 * Immutable log line whose time text keeps only hours, minutes and seconds.
 */
namespace MA2Workbench.Models;

public sealed record LogEntry(DateTime Timestamp, string Category, string Message)
{
    public string TimeText => Timestamp.ToString("HH:mm:ss");
}
