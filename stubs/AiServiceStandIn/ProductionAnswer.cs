// The AI service stand-in's answer to ShowNexa's production analysis (ProductionAnalysisService.Prompt), built from the prompt.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AiServiceStandIn;

/// <summary>The changes JSON the prompt's "只返回JSON：" shape asks for ({"Changes":[...]}), over the cues of "总Cue资料：":
/// a change at the first cue and at every cue whose state differs from the cue before it. The state is, for 舞美 (scenery),
/// the scene and environment; for 服化 (costume), the listed people ("人物名单：") named in the cue's text; for 灯光
/// (lighting), the environment and story time. Costume changes carry those people.</summary>
internal static class ProductionAnswer
{
    public static string? Answer(ChatRequest request)
    {
        var shape = ChatAnswers.JsonAfter(request.User, "只返回JSON：") as JsonObject;
        if (shape is null || !shape.ContainsKey("Changes") || ChatAnswers.JsonAfter(request.User, "总Cue资料：") is not JsonArray cues) return null;
        var cast = ChatAnswers.JsonAfter(request.User, "人物名单：")?.Deserialize<string[]>() ?? [];
        string Text(JsonNode? cue, string name) => (string?)cue?[name] ?? "";
        var changes = new JsonArray();
        string? previous = null;
        foreach (var cue in cues)
        {
            var text = Text(cue, "LocalName") + Text(cue, "EventSummary") + Text(cue, "ScriptText");
            var people = cast.Where(text.Contains).ToArray();
            var state = Text(cue, "discipline") switch
            {
                "Scenery" => Text(cue, "Scene") + "|" + Text(cue, "Environment"),
                "Costume" => string.Join("、", people),
                _ => Text(cue, "Environment") + "|" + Text(cue, "StoryTime"),
            };
            if (state == previous) continue;
            previous = state;
            var name = Text(cue, "LocalName").Length > 0 ? Text(cue, "LocalName") : "Cue " + Text(cue, "CueNumber");
            changes.Add(new JsonObject
            {
                ["CueId"] = Text(cue, "cue"),
                ["Name"] = name,
                ["Space"] = Text(cue, "discipline") == "Scenery" ? string.Join(" · ", new[] { Text(cue, "Scene"), Text(cue, "Environment") }.Where(x => x.Length > 0)) : "",
                ["Description"] = $"{name}：{string.Join("，", new[] { Text(cue, "Environment"), Text(cue, "StoryTime"), string.Concat(text.Take(60)) }.Where(x => x.Length > 0))}",
                ["Characters"] = new JsonArray([.. (Text(cue, "discipline") == "Costume" ? people : []).Select(x => JsonValue.Create(x))]),
            });
        }
        return new JsonObject { ["Changes"] = changes }.ToJsonString(new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
    }
}
