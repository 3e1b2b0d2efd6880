// The AI service stand-in's answer to ShowNexa's design analysis (AiDesignService.AnalysisPrompt), built from the prompt.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AiServiceStandIn;

/// <summary>Design JSON with the lists the prompt's "只返回JSON：" shape asks for (People, Sets, Costumes), covering the
/// scenes, events and people the prompt carries: one set per stage environment (scenes sharing one share the row, whole
/// scenes), one costume per person over the scenes the person appears in, every listed person described (from the
/// prompt's "完整人物资料：" lines "name——description" where given, else from the scenes the person appears in).</summary>
internal static class DesignAnswer
{
    private sealed record Event(string Key, string Name, string Text);
    private sealed record Scene(string Key, string Label, string[] People, string Environment, string Text, Event[] Events);

    public static string? Answer(ChatRequest request)
    {
        var shape = ChatAnswers.JsonAfter(request.User, "只返回JSON：") as JsonObject;
        var given = ChatAnswers.JsonAfter(request.User, "场次、事件和原文：") ?? ChatAnswers.JsonAfter(request.User, "场次、事件与原文：");
        if (shape is null || given is not JsonArray || !(shape.ContainsKey("Sets") || shape.ContainsKey("Costumes"))) return null;
        var scenes = given.Deserialize<Scene[]>()!;
        var profiles = new Dictionary<string, string>();
        if (request.User.IndexOf("完整人物资料：", StringComparison.Ordinal) is var start and >= 0)
            foreach (var line in request.User[(start + "完整人物资料：".Length)..].Split('\n').Select(x => x.Split("——", 2)).Where(x => x.Length == 2 && x[0].Trim().Length > 0))
                profiles.TryAdd(line[0].Trim(), line[1].Trim());
        var cast = (ChatAnswers.JsonAfter(request.User, "完整人物名单：")?.Deserialize<string[]>() ?? []).Concat(scenes.SelectMany(x => x.People)).Concat(profiles.Keys).Distinct().ToArray();
        string Brief(IEnumerable<Scene> group) => string.Concat(string.Join(" ", group.Select(x => x.Text)).Take(60));
        var answer = new JsonObject();
        if (shape.ContainsKey("People"))
            answer["People"] = new JsonArray([.. cast.Select(name => new JsonObject
            {
                ["Name"] = name,
                ["Description"] = profiles.GetValueOrDefault(name) is { Length: > 0 } profile ? profile : scenes.Any(x => x.People.Contains(name)) ? $"{name}，见于{string.Join("、", scenes.Where(x => x.People.Contains(name)).Select(x => x.Label))}：{Brief(scenes.Where(x => x.People.Contains(name)))}" : $"{name}，所给场次中未出场"
            })]);
        if (shape.ContainsKey("Sets"))
            answer["Sets"] = new JsonArray([.. scenes.GroupBy(x => x.Environment.Length > 0 ? x.Environment : "\0" + x.Key).Select((group, index) => new JsonObject
            {
                ["Number"] = $"SC-{index + 1:00}",
                ["ChangePoint"] = $"{group.First().Label}：{group.First().Events.FirstOrDefault()?.Name ?? "开场"}",
                ["Name"] = group.First().Environment.Length > 0 ? group.First().Environment : group.First().Label,
                ["Onstage"] = group.First().Environment.Length > 0 ? group.First().Environment : "空台",
                ["Description"] = $"{string.Join("、", group.Select(x => x.Label))}的舞台状态，依据原文：{Brief(group)}",
                ["SceneKeys"] = new JsonArray([.. group.Select(x => JsonValue.Create(x.Key))]),
                ["CueKeys"] = new JsonArray()
            })]);
        if (shape.ContainsKey("Costumes"))
            answer["Costumes"] = new JsonArray([.. cast.Where(name => scenes.Any(x => x.People.Contains(name))).Select((name, index) => new JsonObject
            {
                ["Number"] = $"C-{index + 1:00}",
                ["ChangePoint"] = $"{name}出场：{scenes.First(x => x.People.Contains(name)).Label}",
                ["Name"] = $"{name} · 基础造型",
                ["Character"] = name,
                ["Onstage"] = name,
                ["Description"] = $"{name}在{string.Join("、", scenes.Where(x => x.People.Contains(name)).Select(x => x.Label))}的服装妆发，依据原文：{Brief(scenes.Where(x => x.People.Contains(name)))}",
                ["SceneKeys"] = new JsonArray([.. scenes.Where(x => x.People.Contains(name)).Select(x => JsonValue.Create(x.Key))]),
                ["CueKeys"] = new JsonArray()
            })]);
        return answer.ToJsonString(new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
    }
}
