/*
 * Loads and saves ConnectionSettings as indented JSON, by default at ShowNexa/settings.json under
 * the local application data folder, though callers can pass another path.
 */
using MA2Workbench.Models;
using System.Text.Json;

namespace MA2Workbench.Services;

/// <summary>The connection, recent projects, last project and prompt file, kept per user beside the AI settings.</summary>
public static class ConnectionSettingsStore
{
    public static string PathName => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ShowNexa", "settings.json");

    public static ConnectionSettings Load(string? file = null)
    {
        file ??= PathName;
        // A missing file, a JSON null or malformed JSON all yield default settings; read errors
        // other than JsonException still reach the caller.
        try { return File.Exists(file) ? JsonSerializer.Deserialize<ConnectionSettings>(File.ReadAllText(file)) ?? new() : new(); }
        catch (JsonException) { return new(); }
    }

    public static void Save(ConnectionSettings settings, string? file = null)
    {
        file ??= PathName;
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // The JSON is written to a .tmp sibling and then moved over the target with overwrite, so
        // an interrupted write does not leave a half-written settings file.
        var temp = file + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temp, file, true);
    }
}
