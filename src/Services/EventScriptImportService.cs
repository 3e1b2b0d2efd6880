/*
 * Reads a UTF-8 JSON event script from disk, checks its fixed layout, and turns the data into a
 * payload of cues. It then converts that payload into a script document with sections, paragraphs,
 * cue records and anchors. Read and Build are used in that order: Read keeps the raw bytes and
 * their SHA-256 hex hash, and Build copies the hash and metadata onto the script record.
 * Validation failures are raised as IOException, with a dotted location such as a cue's position
 * and key. Str and Obj are the shared helpers that check whether a property exists and what JSON
 * kind it has.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MA2Workbench.Models;

namespace MA2Workbench.Services;

public sealed record EventScriptCue(
    string Name,
    string Time,
    string Environment,
    string[] Characters,
    string Event,
    string Text,
    string Act,
    string Scene)
{
    /// <summary>
    /// Joins only the non-empty parts with a full-width slash: act "1" and scene "2" give "1／2",
    /// act "1" alone gives "1", and both empty give "", which Build replaces with the cue name.
    /// </summary>
    public string ActScene => string.Join("／", new[] { Act, Scene }.Where(x => x.Length > 0));
}

public sealed record EventScriptPayload(
        string Title,
        Dictionary<string, JsonElement> Metadata,
        EventScriptCue[] Cues,
        byte[] SourceBytes,
        string Hash);

public sealed record EventScriptBundle(
        ScriptDocumentRecord Script,
        CueCoreRecord[] Cues,
        ScriptAnchorRecord[] Anchors);

public static class EventScriptImportService
{
    public static EventScriptPayload Read(string path)
    {
        FileInfo file = new(path);
        // The size limit of 20,000,000 bytes is checked before the whole file is read into memory.
        if (file.Length > 20_000_000) throw new IOException("事件剧本文件超过20 MB。");
        byte[] source = File.ReadAllBytes(path);
        string text;
        // throwOnInvalidBytes is true, so malformed UTF-8 raises an exception instead of being
        // silently replaced, and a leading BOM character is removed before parsing.
        try { text = new UTF8Encoding(false, true).GetString(source).TrimStart('\uFEFF'); }
        catch (DecoderFallbackException) { throw new IOException("文件必须采用UTF-8编码。"); }
        // JsonException line and byte positions are zero-based, and the catch below reports them
        // one-based.
        try
        {
            using JsonDocument doc = JsonDocument.Parse(text);
            JsonElement root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) throw new IOException("根对象：必须是JSON对象。");
            if (Str(root, "format", "根对象") != "ShowNexa Script") throw new IOException("format：必须为ShowNexa Script。");
            if (Str(root, "version", "根对象") != "1.0") throw new IOException("version：当前支持1.0。");
            JsonElement script = Obj(root, "script", "根对象", JsonValueKind.Object);
            string title = Str(script, "title", "script");
            if (string.IsNullOrWhiteSpace(title)) throw new IOException("script.title：名称不能为空。");
            JsonElement arr = Obj(root, "cues", "根对象", JsonValueKind.Array);
            // An empty cue list and a list of more than 10000 cues are both rejected.
            if (arr.GetArrayLength() == 0 || arr.GetArrayLength() > 10000) throw new IOException("cues：需要1至10000个事件Cue。");
            List<EventScriptCue> cues = new();
            foreach (JsonElement o in arr.EnumerateArray())
            {
                // Any invalid cue throws, so cues.Count equals the current index: the third entry
                // is labelled "第3个Cue (cues[2])".
                string tag = $"第{cues.Count + 1}个Cue (cues[{cues.Count}])";
                if (o.ValueKind != JsonValueKind.Object) throw new IOException($"{tag}：必须是对象。");
                string name = Str(o, "cue_name", tag);
                if (string.IsNullOrWhiteSpace(name)) throw new IOException($"{tag}.cue_name：不能为空。");
                JsonElement list = Obj(o, "characters", tag, JsonValueKind.Array);
                List<string> who = new();
                foreach (JsonElement x in list.EnumerateArray())
                {
                    if (x.ValueKind != JsonValueKind.String) throw new IOException($"{tag}.characters[{who.Count}]：必须是字符串。");
                    who.Add(x.GetString() ?? "");
                }
                JsonElement body = Obj(o, "script", tag, JsonValueKind.Object);
                string ev = Str(o, "event", tag), t = Str(body, "text", tag + ".script");
                if (string.IsNullOrWhiteSpace(ev)) throw new IOException($"{tag}.event：不能为空。");
                if (string.IsNullOrWhiteSpace(t)) throw new IOException($"{tag}.script.text：不能为空。");
                // Time and environment must be present as strings but may be blank, while act and
                // scene may be missing and then default to "".
                cues.Add(new EventScriptCue(name, Str(o, "time", tag), Str(o, "environment", tag), who.ToArray(), ev, t, Str(body, "act", tag + ".script", true), Str(body, "scene", tag + ".script", true)));
            }
            // Every script property is cloned because the JsonDocument is disposed when the using
            // block ends, and uncloned elements would no longer be readable.
            return new EventScriptPayload(title, script.EnumerateObject().ToDictionary(x => x.Name, x => x.Value.Clone()), cues.ToArray(), source, Convert.ToHexString(SHA256.HashData(source)));
        }
        catch (JsonException ex) { throw new IOException($"JSON格式错误：第{ex.LineNumber + 1}行，第{ex.BytePositionInLine + 1}字节。{ex.Message}", ex); }
    }

    /// <summary>
    /// Build creates fresh GUID-based ids, so building the same payload twice gives records with
    /// different identities.
    /// </summary>
    public static EventScriptBundle Build(EventScriptPayload payload)
    {
        ScriptDocumentRecord script = new()
        {
            Name = payload.Title,
            SourceType = ScriptSourceType.EventJson,
            WorkflowStage = ScriptWorkflowStage.Design,
            Metadata = payload.Metadata,
            SourceHash = payload.Hash
        };
        string front = ScriptContextService.FrontMatter(payload.Metadata);
        if (front.Length > 0)
        {
            // Order -1 places the front-matter paragraph before the cue paragraphs, which start at
            // 0. The section and the paragraph point to each other by id.
            ScriptParagraphRecord fp = new() { Order = -1, Text = front };
            ScriptSectionRecord fs = new() { Title = "剧本信息与人物表", Level = 1, ParagraphId = fp.Id };
            fp.SectionId = fs.Id;
            script.Paragraphs.Add(fp);
            script.Sections.Add(fs);
        }
        List<CueCoreRecord> cues = new();
        List<ScriptAnchorRecord> anchors = new();
        foreach (EventScriptCue src in payload.Cues)
        {
            // This single 32-character uppercase hex id links each cue to its paragraph and its
            // anchor.
            string wb = Guid.NewGuid().ToString("N").ToUpperInvariant();
            CueCoreRecord cue = new()
            {
                Wbid = wb,
                CueNumber = (cues.Count + 1).ToString(System.Globalization.CultureInfo.InvariantCulture),
                LocalName = src.Name,
                CueName = ConsoleCueName.Generate(src.Name),
                StoryTime = src.Time,
                Environment = src.Environment,
                Characters = string.Join("、", src.Characters),
                CharacterNames = src.Characters.ToList(),
                EventSummary = src.Event,
                ScriptText = src.Text,
                Act = src.Act,
                Scene = src.Scene,
                Source = CueChangeSource.SHOW_NEXA,
                ScriptId = script.Id
            };
            // cues.Count is read before the cue is added, so the first cue has paragraph Order 0
            // while its CueNumber is "1".
            ScriptParagraphRecord paragraph = new() { Order = cues.Count, Text = src.Text, CueWbid = wb };
            ScriptSectionRecord section = new() { Title = src.ActScene.Length > 0 ? src.ActScene : src.Name, Level = 1, ParagraphId = paragraph.Id };
            paragraph.SectionId = section.Id;
            ScriptAnchorRecord anchor = new() { ScriptId = script.Id, SectionId = section.Id, ParagraphId = paragraph.Id, Wbid = wb };
            cue.ScriptAnchorId = anchor.Id;
            script.Sections.Add(section);
            script.Paragraphs.Add(paragraph);
            cues.Add(cue);
            anchors.Add(anchor);
        }
        return new(script, cues.ToArray(), anchors.ToArray());
    }

    internal static string Str(JsonElement obj, string key, string where, bool optional = false)
    {
        // A missing optional key returns "", but a key that is present with a non-string value,
        // including null, still throws.
        if (!obj.TryGetProperty(key, out JsonElement v))
        {
            if (optional) return "";
            throw new IOException(where + "." + key + "：缺少字段。");
        }
        if (v.ValueKind != JsonValueKind.String) throw new IOException(where + "." + key + "：必须是字符串。");
        return v.GetString() ?? "";
    }

    internal static JsonElement Obj(JsonElement obj, string key, string where, JsonValueKind kind)
    {
        // A missing key and a key of the wrong kind give the same message, which says "数组" for
        // Array and "对象" for any other kind.
        if (!obj.TryGetProperty(key, out JsonElement v) || v.ValueKind != kind) throw new IOException(where + "." + key + "：必须是" + (kind == JsonValueKind.Array ? "数组。" : "对象。"));
        return v;
    }
}
