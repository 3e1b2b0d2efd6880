/*
 * Reads and rewrites a script's metadata, held as a dictionary of JSON elements. Preserve builds
 * the new metadata in a fixed order: it copies the payload's entries and overlays the prior ones.
 * It then stores the source text and front matter, pulls labelled fields out of the front matter
 * and fills "characters" from Cast. Finally it writes the whole dictionary into the payload's JSON
 * under "script" and rehashes the result. ExtractFrontMatter finds where the front matter ends,
 * and Cast and Describe read the stored metadata back into a cast list and a labelled text
 * summary.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace MA2Workbench.Services;

public sealed record ScriptCastMember(string Name, string Description);

public static class ScriptContextService
{
    /// <summary>
    /// Yields "" when the key is missing or its value is not a JSON string.
    /// </summary>
    public static string FrontMatter(IReadOnlyDictionary<string, JsonElement> metadata) =>
        metadata.TryGetValue("front_matter", out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";

    /// <summary>Extract the play's front matter from the source itself:
    /// the text before the first act heading or the first cue, or the stored
    /// front matter when the source contains it exactly.
    /// </summary>
    public static string ExtractFrontMatter(string source, EventScriptPayload payload)
    {
        // The (?m) flag makes ^ and $ match at each line, so the whole line must be a heading: 第
        // plus Chinese or Arabic numerals plus 幕, or "ACT" plus Roman or Arabic numerals, ignoring
        // case.
        var firstAct = Regex.Match(source, @"(?m)^[ \t]*(?:第[一二三四五六七八九十百零〇0-9]+幕|ACT\s+[IVX0-9]+)(?:[^\r\n]*)\r?$", RegexOptions.IgnoreCase);
        // This can be empty when the source opens with the heading.
        if (firstAct.Success) return source[..firstAct.Index];
        var firstText = payload.Cues.FirstOrDefault()?.Text;
        if (!string.IsNullOrWhiteSpace(firstText))
        {
            var index = source.IndexOf(firstText, StringComparison.Ordinal);
            // Requiring index > 0 means a first cue at the very start gives no front matter and
            // falls through. For example, the source "Title\nLine one" with first cue "Line one"
            // gives index 6 and returns "Title\n".
            if (index > 0) return source[..index];
        }
        var full = FrontMatter(payload.Metadata);
        // Stored front matter is only used if it appears verbatim in the source.
        return full.Length > 0 && source.Contains(full, StringComparison.Ordinal) ? full : "";
    }

    public static EventScriptPayload Preserve(EventScriptPayload payload, string source, IReadOnlyDictionary<string, JsonElement>? prior = null)
    {
        // Cloning makes each element independent of the JsonDocument it came from.
        var metadata = payload.Metadata.ToDictionary(x => x.Key, x => x.Value.Clone());
        if (prior is not null)
            foreach (var (key, value) in prior)
                if (key is not ("title" or "source_text" or "front_matter"))
                    metadata[key] = value.Clone();
        var extracted = ExtractFrontMatter(source, payload);
        // Freshly extracted text wins, and the prior front matter is only a fallback.
        var frontMatter = extracted.Length > 0 ? extracted : prior is null ? "" : FrontMatter(prior);
        metadata["source_text"] = JsonSerializer.SerializeToElement(source);
        if (frontMatter.Length > 0) metadata["front_matter"] = JsonSerializer.SerializeToElement(frontMatter);
        // 原作 and 作者 both map to "author", so when both are present the later 作者 value overwrites.
        foreach (var (label, key) in new[] { ("原作", "author"), ("作者", "author"), ("中文文本", "text_note"), ("类型", "genre"), ("结构", "structure") })
        {
            // The label is followed by an ASCII or full-width colon, and the rest of that line is
            // captured.
            var match = Regex.Match(frontMatter, @"(?m)^\s*" + label + @"\s*[:：]\s*([^\r\n]+)");
            if (match.Success) metadata[key] = JsonSerializer.SerializeToElement(match.Groups[1].Value.Trim());
        }
        var people = Cast(metadata);
        // An existing "characters" entry is never replaced; Cast has already merged it into the
        // list.
        if (people.Length > 0 && !metadata.ContainsKey("characters")) metadata["characters"] = JsonSerializer.SerializeToElement(people.Select(x => new { name = x.Name, description = x.Description }));
        // The original payload JSON is re-parsed after stripping a BOM, and the root must be a
        // JSON object.
        var root = JsonNode.Parse(Encoding.UTF8.GetString(payload.SourceBytes).TrimStart('\uFEFF'))!.AsObject();
        root["script"] = JsonSerializer.SerializeToNode(metadata);
        var bytes = Encoding.UTF8.GetBytes(root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        // The hash is the uppercase hex SHA-256 of the rewritten bytes.
        return payload with { Metadata = metadata, SourceBytes = bytes, Hash = Convert.ToHexString(SHA256.HashData(bytes)) };
    }

    /// <summary>Collect characters from the original front-matter dramatis
    /// personae and from preserved cast metadata.</summary>
    public static ScriptCastMember[] Cast(IReadOnlyDictionary<string, JsonElement> metadata)
    {
        var people = new List<ScriptCastMember>();
        void Add(string name, string description)
        {
            // One entry may name several people separated by 、 ， or ,. Each becomes its own member
            // with the shared description, and the first occurrence of a name wins.
            foreach (var part in name.Split(['、', '，', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var clean = part.Trim().TrimEnd('等');
                if (clean.Length > 0 && !people.Any(x => x.Name == clean)) people.Add(new(clean, description));
            }
        }
        var front = FrontMatter(metadata);
        var cast = Regex.Match(front, @"(?m)^\s*人物(?:表|名单)?\s*[:：]?\s*$");
        if (cast.Success)
            foreach (var raw in front[(cast.Index + cast.Length)..].Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
            {
                var line = raw.Trim();
                if (line.Length == 0) continue;
                // Splits on dash or colon separators, with a one-second regex timeout.
                var parts = Regex.Split(line, @"\s*(?:——|—|--|：|:)\s*", RegexOptions.None, TimeSpan.FromSeconds(1));
                // Later parts are joined with "；", so "甲——乙：丙" gives the name 甲 and the
                // description "乙；丙". Lines without a separator count as bare names only if they
                // are short and have no 。.
                if (parts.Length > 1) Add(parts[0], string.Join("；", parts.Skip(1)));
                else if (line.Length < 45 && !line.Contains('。')) Add(line, "");
            }
        // Metadata characters come after the front-matter cast, so front-matter descriptions win
        // for duplicate names.
        if (metadata.TryGetValue("characters", out var json) && json.ValueKind == JsonValueKind.Array)
            foreach (var x in json.EnumerateArray())
                if (x.ValueKind == JsonValueKind.String) Add(x.GetString() ?? "", "");
                else if (x.ValueKind == JsonValueKind.Object && x.TryGetProperty("name", out var name) && name.ValueKind == JsonValueKind.String)
                    Add(name.GetString() ?? "", x.TryGetProperty("description", out var desc) && desc.ValueKind == JsonValueKind.String ? desc.GetString() ?? "" : "");
        return people.ToArray();
    }

    public static string Describe(IReadOnlyDictionary<string, JsonElement> metadata)
    {
        // Non-string values are written as raw JSON text.
        var lines = metadata.Where(x => x.Key is not ("source_text" or "front_matter" or "characters")).Select(x => Label(x.Key) + "：" + (x.Value.ValueKind == JsonValueKind.String ? x.Value.GetString() : x.Value.GetRawText()));
        var front = FrontMatter(metadata);
        var cast = string.Join("\n", Cast(metadata).Select(x => x.Name + "——" + x.Description));
        // The cast section is always appended, even when it is empty.
        return string.Join("\n", lines) + (front.Length > 0 ? "\n\n剧本前置信息与人物表（原文）：\n" + front : "") + "\n\n完整人物资料：\n" + cast;
    }

    /// <summary>
    /// Unknown keys are returned unchanged as their own label.
    /// </summary>
    internal static string Label(string key) => key switch
    {
        "title" => "剧本名称", "author" => "原作／作者", "language" => "语言",
        "genre" => "类型", "structure" => "结构", "text_note" => "中文文本说明", "scope" => "范围", _ => key,
    };
}
