// The AI service stand-in's answer to ShowNexa's script analysis (system prompt: ScriptSpecificationService.Read()),
// built from the material the user messages carry.
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace AiServiceStandIn;

/// <summary>An event script ("ShowNexa Script" 1.0) of the material after "材料原文：": act and scene headings (第…幕, 第…场)
/// set act, scene and place; text before the first heading is the front matter; a cue starts at each heading and each stage
/// direction (【…】 or （…）), or at each paragraph when the last instruction asks for 段落; its text is the material's lines
/// verbatim, its characters the speakers ("名字："). Material with no heading, stage direction or speaker and no instruction
/// gets the question the guide asks for instead of a file.</summary>
internal static class ScriptAnswer
{
    private const string NoInstruction = "未指定划分方式，请按规范分析。";
    private static readonly Regex Act = new(@"^\s*(第[一二三四五六七八九十百零〇0-9]+幕)"), Scene = new(@"(第[一二三四五六七八九十百零〇0-9]+场)");
    private static readonly Regex Speaker = new(@"^\s*([^\s：:（【(]{1,8})[：:]"), Direction = new(@"^\s*[【（(]");
    private static readonly Regex Time = new("(清晨|早晨|上午|中午|下午|傍晚|黄昏|深夜|午夜|夜晚|夜里|夜)");

    private sealed class Cue { public string Act = "", Scene = "", Place = "", Heading = ""; public List<string> Lines = []; }

    public static string? Answer(ChatRequest request)
    {
        if (!request.System.Contains("\"ShowNexa Script\"", StringComparison.Ordinal)) return null;
        var first = request.UserMessages.FirstOrDefault(x => x.Contains("材料原文：", StringComparison.Ordinal));
        if (first is null) return null;
        var title = Regex.Match(first, @"作品名称：([^\n]*)").Groups[1].Value.Trim();
        var material = first[(first.IndexOf("材料原文：", StringComparison.Ordinal) + "材料原文：".Length)..].Split('\n').Select(x => x.TrimEnd('\r')).ToArray();
        var instruction = request.UserMessages.Count > 1 ? request.UserMessages[^1] : NoInstruction;
        var byParagraph = instruction != NoInstruction && instruction.Contains('段');

        var lines = material.Where(x => x.Trim().Length > 0).ToArray();
        var firstHeading = Array.FindIndex(lines, IsHeading);
        var front = firstHeading > 0 ? string.Join("\n", lines[..firstHeading]) : "";
        var body = firstHeading > 0 ? lines[firstHeading..] : lines;
        if (!byParagraph && instruction == NoInstruction && !body.Any(x => IsHeading(x) || Direction.IsMatch(x) || Speaker.IsMatch(x)))
            return "材料中没有可按剧情划分的幕场、舞台提示或台词。请说明希望如何划分 Cue：按段落、按指定的切分点，或给出 Cue 数量？";

        var cues = new List<Cue>();
        string act = "", scene = "", place = "";
        foreach (var line in body)
        {
            if (IsHeading(line))
            {
                if (Act.Match(line) is { Success: true } a) { act = a.Groups[1].Value; scene = ""; }
                if (Scene.Match(line) is { Success: true } s) scene = s.Groups[1].Value;
                place = Regex.Replace(Scene.Replace(Act.Replace(line, ""), ""), @"^[\s／/·]+", "").Trim();
                cues.Add(new Cue { Act = act, Scene = scene, Place = place, Heading = line.Trim(), Lines = [line] });
                continue;
            }
            if (cues.Count == 0 || byParagraph || Direction.IsMatch(line) && cues[^1].Lines.Any(x => !IsHeading(x)))
                cues.Add(new Cue { Act = act, Scene = scene, Place = place });
            cues[^1].Lines.Add(line);
        }

        var answer = new JsonObject
        {
            ["format"] = "ShowNexa Script",
            ["version"] = "1.0",
            ["script"] = front.Length > 0 ? new JsonObject { ["title"] = title, ["front_matter"] = front } : new JsonObject { ["title"] = title },
            ["cues"] = new JsonArray([.. cues.Select((cue, i) =>
            {
                var text = string.Join("\n", cue.Lines);
                var plain = string.Join(" ", cue.Lines.Where(x => !IsHeading(x)).Select(x => x.Trim().Trim('【', '】', '（', '）', '(', ')')));
                if (plain.Trim('。', ' ').Length == 0) plain = cue.Heading.Length > 0 ? cue.Heading : text;
                var script = new JsonObject { ["text"] = text };
                if (cue.Act.Length > 0) script["act"] = cue.Act;
                if (cue.Scene.Length > 0) script["scene"] = cue.Scene;
                return (JsonNode)new JsonObject
                {
                    ["cue_name"] = $"{i + 1:00} " + string.Concat((cue.Heading.Length > 0 ? cue.Heading : plain).Take(16)),
                    ["time"] = Time.Match(text).Value,
                    ["environment"] = cue.Place,
                    ["characters"] = new JsonArray([.. cue.Lines.Select(x => Speaker.Match(x)).Where(x => x.Success && !IsHeading(x.Value)).Select(x => x.Groups[1].Value).Distinct().Select(x => (JsonNode)x)]),
                    ["event"] = string.Concat(plain.Split('。').First(x => x.Trim().Length > 0).Take(40)),
                    ["script"] = script,
                };
            })]),
        };
        return "```json\n" + answer.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }) + "\n```";
    }

    private static bool IsHeading(string line) => line.Trim().Length <= 30 && (Act.IsMatch(line) || Regex.IsMatch(line, @"^\s*第[一二三四五六七八九十百零〇0-9]+场"));
}
