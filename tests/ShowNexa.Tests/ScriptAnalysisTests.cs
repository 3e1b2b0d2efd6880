/*
 * Tests script storage, the bundled script guide and AI analysis of an imported script, each
 * working inside its own TempFolder. ScriptProjectStore keeps one JSON file under the project
 * root, bound to a project id; changes go through Update and are read back through Snapshot. The
 * analysis test runs the full chain: ScriptImportService.Import reads a .docx,
 * ScriptAnalysisService.BuildSource turns it into text, AiApiClient.AnalyzeAsync sends it to a
 * local service, and AiScriptResponse.Parse, ScriptContextService.Preserve and
 * EventScriptImportService.Build turn the reply into a script bundle with cues.
 */
using System.Text;
using System.Text.RegularExpressions;
using AiServiceStandIn;
using MA2Workbench.Models;
using MA2Workbench.Services;

namespace ShowNexa.Tests;

public class ScriptAnalysisTests
{
    [Fact]
    public void OpenUpdateReopenKeepsScriptsAndReturnsToDesign()
    {
        using var temp = new TempFolder();
        var id = Guid.NewGuid();
        var store = ScriptProjectStore.Open(temp.Root, id);
        // The script starts published, at the Performance stage and with a sequence number, so
        // that ReturnToDesign has fields to clear.
        var script = new ScriptDocumentRecord { Name = "雷雨", SequenceNumber = "3", WorkflowStage = ScriptWorkflowStage.Performance, PublishedUtc = DateTimeOffset.UtcNow };
        store.Update(d => { d.Scripts.Add(script); d.Anchors.Add(new ScriptAnchorRecord { ScriptId = script.Id, Wbid = "ABC" }); });
        // Changing the caller's object after Update must not reach the store, so the snapshot
        // still shows the name given at Update time.
        script.Name = "changed after the update";
        Assert.Equal("雷雨", store.Snapshot().Scripts.Single().Name);
        store.ReturnToDesign(script.Id);

        // Opening a fresh store from disk with the same id shows that the ReturnToDesign change
        // was written to the file.
        var reopened = ScriptProjectStore.Open(temp.Root, id).Snapshot();
        Assert.Equal(Path.Combine(temp.Root, "Scripts", "scripts.json"), store.FilePath);
        var stored = Assert.Single(reopened.Scripts);
        // ReturnToDesign keeps the name but sets the stage to Design, the sequence number to ""
        // and the publish time to null.
        Assert.Equal(("雷雨", ScriptWorkflowStage.Design, "", null), (stored.Name, stored.WorkflowStage, stored.SequenceNumber, stored.PublishedUtc));
        Assert.Equal("ABC", Assert.Single(reopened.Anchors).Wbid);
    }

    [Fact]
    public void OtherProjectIdIsRefusedAndFileKept()
    {
        using var temp = new TempFolder();
        var store = ScriptProjectStore.Open(temp.Root, Guid.NewGuid());
        store.Update(d => d.Scripts.Add(new ScriptDocumentRecord { Name = "a" }));
        var before = File.ReadAllText(store.FilePath);
        // A second Open with another id on the same root, and an Update that changes ProjectId,
        // both throw IOException, and the file text must be left as it was.
        Assert.Throws<IOException>(() => ScriptProjectStore.Open(temp.Root, Guid.NewGuid()));
        Assert.Throws<IOException>(() => store.Update(d => d.ProjectId = Guid.NewGuid()));
        Assert.Equal(before, File.ReadAllText(store.FilePath));
    }

    [Fact]
    public void LegacyRecordWithoutStageOpensWithNoStage()
    {
        using var temp = new TempFolder();
        var id = Guid.NewGuid();
        Directory.CreateDirectory(Path.Combine(temp.Root, "Scripts"));
        // A hand-written FormatVersion 1 file whose script has no WorkflowStage key; the $$ raw
        // string keeps single braces as JSON and interpolates only {{id}}.
        File.WriteAllText(Path.Combine(temp.Root, "Scripts", "scripts.json"),
            $$"""{"FormatVersion":1,"ProjectId":"{{id}}","Scripts":[{"Id":"OLD","Name":"旧剧本","SequenceNumber":"2"}],"Anchors":[],"CueColumns":[],"CueHeaderFields":[]}""");
        var store = ScriptProjectStore.Open(temp.Root, id);
        // A missing stage reads as null, not as a default stage, and can then be set and saved.
        Assert.Null(Assert.Single(store.Snapshot().Scripts).WorkflowStage);
        store.Update(d => d.Scripts[0].WorkflowStage = ScriptWorkflowStage.Performance);
        Assert.Equal(ScriptWorkflowStage.Performance, ScriptProjectStore.Open(temp.Root, id).Snapshot().Scripts[0].WorkflowStage);
    }

    [Fact]
    public void GuideExampleImports()
    {
        using var temp = new TempFolder();
        var guide = Encoding.UTF8.GetString(ScriptSpecificationService.Read());
        // Takes the first ```json fenced block from the guide; Singleline lets . span lines and
        // the lazy .*? stops at the first closing fence; with no match Groups[1].Value is "".
        var example = Regex.Match(guide, "```json\n(.*?)\n```", RegexOptions.Singleline).Groups[1].Value;
        // UTF8Encoding(false) writes the file without a byte order mark.
        File.WriteAllText(temp.PathOf("example.snscript"), example, new UTF8Encoding(false));
        var payload = EventScriptImportService.Read(temp.PathOf("example.snscript"));
        var bundle = EventScriptImportService.Build(payload);
        Assert.Equal(2, bundle.Cues.Length);
        Assert.Equal(["林母", "林远"], ScriptContextService.Cast(payload.Metadata).Select(x => x.Name));
        Assert.Contains(bundle.Script.Sections, x => x.Title == "剧本信息与人物表");
    }

    [Fact]
    public async Task AiAnalysisOfAScriptGivesAnEventScriptThatImports()
    {
        // The key "k" given to the service is the same key later passed to AnalyzeAsync.
        await using var service = await StandIn.StartAsync(0, "k");
        // The client accepts the service's certificate only when its thumbprint matches; a null
        // certificate fails the check through c?.
        using var client = new AiApiClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, c, _, _) => c?.Thumbprint == service.Certificate.Thumbprint });
        using var temp = new TempFolder();
        var script = new ScriptImportService().Import(temp.Docx("雨夜.docx", "雨夜", "人物：", "林母——五十岁", "林远——她的儿子",
            "第一幕 旧宅", "【幕启。夜，雨声。】", "林母：远儿还不回来。", "【门被推开。】", "林远：妈，我回来了。", "第二场 院子", "林母：（追出）远儿！"), temp.Root);
        var source = ScriptAnalysisService.BuildSource(script);
        var settings = new AiEndpointSettings { BaseUrl = service.BaseUrl, Model = "stand-in-text" };
        // History order: the guide as the system message, then the script name with its source
        // text, then a note that no division method was given.
        var history = new List<(string Role, string Content)>
        {
            ("system", Encoding.UTF8.GetString(ScriptSpecificationService.Read())),
            ("user", $"作品名称：{script.Name}\n已有剧本资料（须保留）：\n\n材料原文：\n{source}"),
            ("user", "未指定划分方式，请按规范分析。"),
        };
        // Parse can return null, and the ! asserts that it does not here; Preserve is given the
        // same source text that was sent.
        var payload = ScriptContextService.Preserve(AiScriptResponse.Parse(await client.AnalyzeAsync(settings, "k", history, default))!, source);
        var bundle = EventScriptImportService.Build(payload);

        Assert.Equal("雨夜", bundle.Script.Name);
        // The line after the scene heading "第二场 院子" still counts as act "第一幕", so all three cues
        // carry that act.
        Assert.Equal(["第一幕", "第一幕", "第一幕"], bundle.Cues.Select(x => x.Act));
        Assert.Equal(["林母", "林远", "林母"], bundle.Cues.Select(x => string.Join(",", x.CharacterNames)));
        // Joining the cue texts with "\n" must rebuild the source text from the first "第一幕"
        // onward, so the cast list before the act is kept out of the cues; the ordinal search
        // avoids culture rules.
        Assert.Equal(source[source.IndexOf("第一幕", StringComparison.Ordinal)..], string.Join("\n", bundle.Cues.Select(x => x.ScriptText)));
        Assert.Equal(["林母", "林远"], ScriptContextService.Cast(payload.Metadata).Select(x => x.Name));
    }
}
