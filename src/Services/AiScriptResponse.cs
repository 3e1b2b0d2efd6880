namespace MA2Workbench.Services;

using System.IO;
using System.Text;
using MA2Workbench.Models;

public static class AiScriptResponse
{
    public static EventScriptPayload? Parse(string response)
    {
        var text = response.Trim();
        if (text.StartsWith("```"))
        {
            var firstLine = text.IndexOf('\n');
            if (firstLine >= 0 && text.EndsWith("```", StringComparison.Ordinal)) text = text[(firstLine + 1)..^3].Trim();
        }
        // A reply that is not a JSON object gives null instead of an exception.
        if (!text.StartsWith("{", StringComparison.Ordinal)) return null;
        // The importer reads from a path, so the text goes to a unique temp file without a BOM,
        // which is deleted even when the import throws.
        var path = Path.Combine(Path.GetTempPath(), $"ShowNexa-AI-{Guid.NewGuid():N}.json");
        try
        {
            File.WriteAllText(path, text, new UTF8Encoding(false));
            return EventScriptImportService.Read(path);
        }
        finally
        {
            if (File.Exists(path)) File.Delete(path);
        }
    }
}
