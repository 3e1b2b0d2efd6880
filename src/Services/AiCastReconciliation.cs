/*
 * Turns an AI costume-and-character draft into a design whose names match the script's confirmed
 * people. Read unwraps and parses the raw response and rejects incomplete drafts. NeedsReview
 * checks whether the draft's names and portraits line up with the people listed in the scenes plus
 * an optional cast. Confirm takes a name-to-roles mapping and builds a new draft: it merges
 * people, copies costumes per role, trims scene and cue links, and adds blank rows for uncovered
 * events. It returns the draft and scenes with the added names inserted, and collects every fixup
 * as a review note.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using MA2Workbench.Models;
namespace MA2Workbench.Services;

public static class AiCastReconciliation
{
    public static AiScriptDesign Read(string response)
    {
        var text = response.Trim();
        // A reply wrapped in a Markdown code fence loses its first line (for example the opening
        // fence with a language tag) and the closing three backticks; if there is no newline or no
        // closing fence, the text is parsed as is.
        if (text.StartsWith("```"))
        {
            var newline = text.IndexOf('\n');
            if (newline >= 0 && text.EndsWith("```"))
                text = text[(newline + 1)..^3].Trim();
        }
        try
        {
            var node = JsonNode.Parse(text) as JsonObject ?? throw new JsonException();
            // Keys are copied with ToArray so the object can be modified inside the loop, and Sets
            // in any casing is dropped before deserializing.
            foreach (var key in node.Select(x => x.Key).ToArray())
                if (key.Equals("Sets", StringComparison.OrdinalIgnoreCase))
                    node.Remove(key);
            var draft = node.Deserialize<AiScriptDesign>(new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? throw new JsonException();
            // Missing lists or null entries are thrown as JsonException so the catch below reports
            // them the same way as malformed JSON.
            if (draft.People is null || draft.Costumes is null ||
                draft.People.Any(x => x is null) || draft.Costumes.Any(x => x is null))
                throw new JsonException();
            return draft;
        }
        catch (JsonException) { throw new IOException("AI 服化初稿不是完整的 JSON；原设计未修改。"); }
    }

    public static string[] Names(AiScriptDesign draft)
    {
        // A null name becomes an empty string, so Confirm must also find a mapping entry for that
        // empty name.
        return draft.People.Select(x => x.Name ?? "").Concat(draft.Costumes.Select(x => x.Character ?? "")).Distinct().ToArray();
    }

    public static bool NeedsReview(AiScriptDesign draft, AiDesignScene[] scenes, IEnumerable<string>? cast = null)
    {
        // Both sides of every comparison below go through AiDesignService.PersonName.
        var names = scenes.SelectMany(x => x.People).Concat(cast ?? []).Select(AiDesignService.PersonName).ToHashSet();
        // With no scene people and no cast there is nothing to compare against, so no review is
        // asked for.
        if (names.Count == 0) return false;
        if (draft.People.Any(x => string.IsNullOrWhiteSpace(x.Description))) return true;
        if (Names(draft).Any(x => !names.Contains(AiDesignService.PersonName(x)))) return true;
        if (names.Except(draft.People.Select(x => AiDesignService.PersonName(x.Name))).Any()) return true;
        return draft.People.GroupBy(x => AiDesignService.PersonName(x.Name)).Any(g => g.Count() > 1);
    }

    public static (AiScriptDesign Draft, AiDesignScene[] Scenes) Confirm(AiScriptDesign input, AiDesignScene[] scenes, IReadOnlyDictionary<string, string[]> mapping, IReadOnlySet<string> added, IEnumerable<string>? cast = null)
    {
        // Unlike NeedsReview, names here are compared raw, without PersonName.
        var original = scenes.SelectMany(x => x.People).Concat(cast ?? []).Distinct().ToHashSet();
        var allowed = original.Union(added).ToHashSet();
        // Every draft name is checked before any output is built, so a single unmapped name or
        // unknown role aborts the whole confirmation.
        foreach (var name in Names(input))
            if (!mapping.TryGetValue(name, out var roles) || roles.Any(x => !allowed.Contains(x))) throw new IOException("人物尚未确认：" + name);
        var result = new AiScriptDesign();
        foreach (var person in input.People)
        {
            // The indexer cannot miss here because the loop above checked every people and costume
            // name.
            var roles = mapping[person.Name ?? ""];
            foreach (var name in roles)
            {
                var existing = result.People.FirstOrDefault(x => x.Name == name);
                if (existing is null) result.People.Add(new AiDesignPortrait { Name = name, Description = person.Description ?? "" });
                else { existing.Description = string.Join("\n", new[] { existing.Description, person.Description ?? "" }.Where(x => x.Length > 0).Distinct()); result.ReviewNotes.Add("合并重复人物资料：" + name); }
            }
        }
        foreach (var item in input.Costumes)
        {
            if (item.SceneKeys is null || item.SceneKeys.Count == 0 || item.SceneKeys.Any(k => !scenes.Any(s => s.Key == k)))
                throw new IOException("服化初稿包含无效场次关联：" + item.Name);
            // A cue key is only valid if it is an event of one of the costume's own scenes.
            if (item.CueKeys is not null && item.CueKeys.Any(k => !scenes.Where(s => item.SceneKeys.Contains(s.Key)).SelectMany(s => s.Events).Any(e => e.Key == k)))
                throw new IOException("服化初稿包含无效事件关联：" + item.Name);
            foreach (var name in mapping[item.Character ?? ""])
            {
                // The JSON round trip gives each target role its own copy of the costume.
                var row = System.Text.Json.JsonSerializer.Deserialize<AiCostumePlan>(System.Text.Json.JsonSerializer.Serialize(item))!;
                row.Character = name; row.Onstage = name;
                // A scene is kept if the role is newly added, the scene lists no people, or it
                // lists this role; for example, a costume for scenes A and B given to a role that
                // appears only in A keeps just A.
                row.SceneKeys = row.SceneKeys.Where(k => added.Contains(name) || scenes.First(s => s.Key == k).People.Length == 0 || scenes.First(s => s.Key == k).People.Contains(name)).Distinct().ToList();
                if (row.SceneKeys.Count == 0) { result.ReviewNotes.Add("该人物不属于原服化关联场次，请手动整理：" + name + " · " + row.Name); continue; }
                // A row that starts with no cues applies to every event in its scenes; a row whose
                // cues all fall outside the kept scenes is dropped instead.
                row.CueKeys ??= []; var hadCue = row.CueKeys.Count > 0;
                row.CueKeys = row.CueKeys.Where(k => scenes.Where(s => row.SceneKeys.Contains(s.Key)).SelectMany(s => s.Events).Any(e => e.Key == k)).ToList();
                if (hadCue && row.CueKeys.Count == 0) { result.ReviewNotes.Add("适用事件需补充：" + name + " · " + row.Name); continue; }
                // Rows count as duplicates when character, name and change point match and their
                // scene and cue keys hold the same items in any order.
                var old = result.Costumes.FirstOrDefault(x => x.Character == name && x.Name == row.Name && x.ChangePoint == row.ChangePoint && x.SceneKeys.Order().SequenceEqual(row.SceneKeys.Order()) && x.CueKeys.Order().SequenceEqual(row.CueKeys.Order()));
                if (old is null) result.Costumes.Add(row);
                else { old.Description = string.Join("\n", new[] { old.Description, row.Description }.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct()); result.ReviewNotes.Add("合并重复服化：" + name + " · " + row.Name); }
            }
        }
        foreach (var person in result.People.Where(x => string.IsNullOrWhiteSpace(x.Description))) result.ReviewNotes.Add("待补人物外貌说明：" + person.Name);
        // Added names join only the scenes where they now have a costume; the with expression
        // builds new scene values rather than changing the input array.
        var updated = scenes.Select(s => s with { People = s.People.Concat(added.Where(n => result.Costumes.Any(c => c.Character == n && c.SceneKeys.Contains(s.Key)))).Distinct().ToArray() }).ToArray();
        // Every original or added name ends up with a portrait, even if the AI gave none.
        foreach (var name in original.Union(added))
            if (!result.People.Any(x => x.Name == name)) { result.People.Add(new AiDesignPortrait { Name = name }); result.ReviewNotes.Add("待补人物外貌说明：" + name); }
        foreach (var scene in updated)
            foreach (var person in scene.People)
            {
                // A scene without events is checked as one event with an empty key, so it needs
                // just one costume covering the whole scene.
                var events = scene.Events.Length == 0
                    ? [new AiDesignEvent("", "", "")]
                    : scene.Events;
                var missing = new List<string>();
                foreach (var ev in events)
                {
                    // A costume covers an event when it is for this person, includes the scene,
                    // and either lists no cues or lists this event.
                    var matches = result.Costumes.Count(r => r.Character == person && r.SceneKeys.Contains(scene.Key) && (r.CueKeys.Count == 0 || r.CueKeys.Contains(ev.Key)));
                    if (matches == 0) missing.Add(ev.Key);
                    if (matches > 1) result.ReviewNotes.Add("需确认多套服化：" + scene.Label + " · " + person + " · " + ev.Name);
                }
                if (missing.Count > 0)
                {
                    // Empty keys are removed, so in an eventless scene the blank row has no cues
                    // and covers the whole scene.
                    result.Costumes.Add(new AiCostumePlan { Name = "待整理服化 · " + person, Character = person, Onstage = person, ChangePoint = "待设计师确认", SceneKeys = [scene.Key], CueKeys = missing.Where(x => x.Length > 0).ToList() });
                    result.ReviewNotes.Add("缺少服化，已建立空白待整理行：" + scene.Label + " · " + person);
                }
            }
        // A name mapped to an empty role list was dropped on purpose and is only noted.
        foreach (var discarded in mapping.Where(x => x.Value.Length == 0)) result.ReviewNotes.Add("经确认不采用 AI 人物：" + discarded.Key);
        // The loops can add the same note more than once, so duplicates are removed.
        result.ReviewNotes = result.ReviewNotes.Distinct().ToList();
        return (result, updated);
    }
}
