using MA2Workbench.Models;

namespace MA2Workbench.Services;

public static class ScriptAnalysisService
{
    /// <summary>The script's plain text for the AI analysis: paragraphs in order, each section title that is not
    /// already its first paragraph's text on its own line before it.</summary>
    public static string BuildSource(ScriptDocumentRecord script)
    {
        var lines = new List<string>();
        foreach (var paragraph in script.Paragraphs.OrderBy(x => x.Order))
        {
            var title = script.Sections.FirstOrDefault(x => x.ParagraphId == paragraph.Id)?.DisplayTitle ?? "";
            if (title.Length > 0 && title != paragraph.Text.Trim()) lines.Add(title);
            if (!string.IsNullOrWhiteSpace(paragraph.Text)) lines.Add(paragraph.Text.TrimEnd());
        }
        return string.Join("\n", lines);
    }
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
