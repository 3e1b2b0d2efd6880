using MA2Workbench.Models;

namespace MA2Workbench.Services;

public static class ScriptAnalysisService
{
    /// <summary>The script's plain text for the AI analysis: its paragraphs in order, one a line, blank ones left out.</summary>
    public static string BuildSource(ScriptDocumentRecord script) =>
        string.Join("\n", script.Paragraphs.OrderBy(x => x.Order).Select(x => x.Text.TrimEnd()).Where(x => x.Trim().Length > 0));
}

public static class CueOrderSequences
{
    /// <summary>Whether two sequence numbers name the same sequence; "" is the design cues' (no sequence).</summary>
    public static bool SameSequence(string? first, string? second)
    {
        first = first?.Trim() ?? ""; second = second?.Trim() ?? "";
        return int.TryParse(first, out var a) && int.TryParse(second, out var b) ? a == b : first == second;
    }
}
